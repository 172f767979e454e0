/*
 * Mirrors the trading activity of NinjaTrader accounts onto Collective2 strategies as market
 * signals sent over HTTP. Position and execution events only queue changes and raise flags. A
 * timer thread later turns them into order records and create commands, then sends one command per
 * tick, oldest first. In executions mode each sent signal is polled until the remote side reports
 * it traded, and after a timeout the user can force a one-time position sync. Responses are read
 * line by line with string searches rather than a JSON parser. The constructor sets up paths and
 * symbol maps, startTimers begins processing and stopTimers ends it.
 */
#region Using declarations
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Windows.Forms;

using System.Net;
using System.IO;
using System.Runtime.CompilerServices;

using NinjaTrader.Cbi;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
#endregion


#region C2BridgeAlgo


namespace C2BridgeAlgo
{
    /// <summary>
    /// Holds the per-account trade records in mTradesData, a queue of pending create-order
    /// commands, and the flags that coordinate the timer thread with the event handlers.
    /// </summary>
    public class ATBridgeMultiTradeManager
    {
        // private variables 
        private static int mnSyncState_NotSent = 0;
        /// <summary>
        /// Sync states stored in an order record's mnSyncState. NotSent (0, above) means no remote
        /// order exists or its remote state is unknown. Pending is set as soon as a create command
        /// is queued. Completed means every remote order matches the local state and total
        /// quantity. NeedAction marks a state or quantity mismatch, and Rejected means any remote
        /// order was rejected. computeSyncState picks among them.
        /// </summary>
        private static int mnSyncState_Pending = 1;
        private static int mnSyncState_Completed = 2;
        private static int mnSyncState_NeedAction = 3;
        private static int mnSyncState_Rejected = 4;

        /// <summary>
        /// These are static, so every instance shares them and the latest constructor call sets
        /// them for all. While the errors log path is still empty, appending to it fails and the
        /// failure is swallowed by writeToLogErrors.
        /// </summary>
        internal static string msFilePathNameBridgeSettings = "";
        internal static string msFilePathNameBridgeErrorsLog = "";

        /// <summary>
        /// Forex quantities are kept locally in units and sent remotely in lots of this size. 25000
        /// units become round(2.5), which is 2 under the default to-even rounding, and a remote 3
        /// becomes 30000 units.
        /// </summary>
        private static int mnFXLotFactor = 10000;

        /// <summary>
        /// The two month arrays are index-aligned. Only the code letters in msMonthsC2 are used,
        /// chosen by the numeric month minus one, so month 3 gives H.
        /// </summary>
        private static string[] msMonths = new string[] { "JAN", "FEB", "MAR", "APR", "MAY", "JUN", "JUL", "AUG", "SEP", "OCT", "NOV", "DEC" };
        private static string[] msMonthsC2 = new string[] { "F", "G", "H", "J", "K", "M", "N", "Q", "U", "V", "X", "Z" };
        /// <summary>
        /// These are written into the typeofsymbol field of a signal, one for each supported
        /// instrument type.
        /// </summary>
        private static string msSymbolTypeName_Forex = "forex";
        private static string msSymbolTypeName_Futures = "future";
        private static string msSymbolTypeName_Stocks = "stock";

        /// <summary>
        /// Flat pairs of a local root symbol followed by its remote root symbol. getSymbolsMap
        /// splits them into two index-aligned lists, so the array must keep an even length with
        /// each local root at an even index.
        /// </summary>
        private static string[] msSymbolsMapDefault = new string[] {
                        "XT", "HXS", 
                        "L", "LL", 
                        "YT", "HTS", 
                        "FTI", "AEX", 
                        "6A", "@AD", 
                        "BRN", "EB", 
                        "6B", "@BP", 
                        "CAC40", "MT",
                        "CGB", "CB",
                        "6C", "@CD",
                        "VX", "@VX",
                        "ZI", "@ZI",		
                        "C", "QC",
                        "CC", "@CC",
                        "CF", "LRC",
                        "KC", "@KC",
                        "HG", "QHG",
                        "ZC", "@C",
                        "CT", "@CT",
                        "CL", "QCL",
                        "FDAX", "XG",
                        "FESX", "EX",
                        "M6A", "@M6A",
                        "M6C", "@MCD",
                        "M6E", "@M6E",
                        "M6B", "@M6B",
                        "MGC", "QMGC",
                        "M6J", "@M6J",
                        "E7", "@ME",
                        "J7", "@JE",
                        "NQ", "@NQ",
                        "ES", "@ES",
                        "TF", "@TFS",
                        "ZE", "@AC",
                        "FGBM", "BL",
                        "FGBL", "BD",
                        "FGBS", "EZ",
                        "I", "EBE",
                        "FGBX", "BX",
                        "S", "LS",
                        "ED", "@ED",
                        "6E", "@EU",
                        "J", "@EJ",
                        "GF", "@GF",
                        "Z", "LF",
                        "G", "EPI",
                        "R", "LG",
                        "ZG", "@ZG",
                        "GC", "QGC",
                        "HSI", "HSI",
                        "SW", "@MW",
                        "KW", "@KW",
                        "HO", "QHO",
                        "IBEX35", "IB",
                        "6J", "@JY",
                        "HE", "@HE",
                        "GLB", "@EM",
                        "W", "QW",
                        "LE", "@LE",
                        "MDAX", "MXE",
                        "6M", "@PX",
                        "YC", "@YC",
                        "YM", "@YM",
                        "YG", "@QO",
                        "MHI", "MHI", 
                        "EMD", "@EMD",
                        "YI", "@QI",
                        "YK", "@YK",
                        "YW", "@YW",
                        "QM", "@QM",
                        "QH", "@QH",
                        "QG", "@QG",
                        "QU", "@QU",
                        "NG", "QNG",
                        "6N", "@NE",
                        "NKD", "@NKD",  
                        "NK", "NN",
                        "ZO", "@O",
                        "OJ", "@OJ", 
                        "PA", "QPA", 
                        "PL", "QPL",
                        "LB", "@LB", 
                        "RB", "QRB",
                        "ZR", "@RR",
                        "SI", "QSI",
                        "6Z", "@RA",
                        "ZM", "@SM", 
                        "ZL", "@BO",
                        "ZS", "@S",
                        "IN", "IN", 
                        "SXF", "SXM",
                        "SPI", "AP",
                        "SB", "@SB",
                        "6S", "@SF",
                        "FTDX", "TD",
                        "DX", "@DX",
                        "UB", "@US",
                        "ZN", "@TY",
                        "ZT", "@TU",
                        "ZF", "@FV",
                        "ZW", "@W"};


        /// <summary>
        /// One record per configured account and strategy. refreshExtData walks all of them, and
        /// each event handler receives one of them.
        /// </summary>
        internal List<ATBridgeTradeData> mTradesData = new List<ATBridgeTradeData>();
        /// <summary>
        /// Periodic worker. Every outgoing create command is sent from its callback, at most one
        /// per tick outside a forced sync.
        /// </summary>
        private System.Threading.Timer mTimerOutputCommands;
        /// <summary>
        /// Queue of create-order commands, filled by addC2CreateMarketOrder. Each tick removes the
        /// entry with the earliest mExtModifyTime, and addOneTimeOnlyPositionUpdate clears the
        /// queue before and after its own sends.
        /// </summary>
        private List<ATBridgeC2CommandData> mCommandsData;
        /// <summary>
        /// Set when the user declines forced sync or when forced sync fails. While it is set, ticks
        /// and event handlers do nothing until resetCommandDataCache clears it.
        /// </summary>
        private bool mbBridgeBlocked;
        /// <summary>
        /// Raised by the event handlers and consumed by the next tick, which then calls
        /// refreshExtData.
        /// </summary>
        private bool mbRefreshingExtDataNeeded;
        /// <summary>
        /// Guard against overlapping ticks. A tick that starts while another is still running
        /// returns at once, since timer callbacks can overlap when one takes longer than the
        /// period.
        /// </summary>
        private bool mbExecutingCommand;
        private bool mbRefreshingC2Data;
        /// <summary>
        /// True in executions mode between sending an order and seeing it traded remotely. The
        /// counter below counts the ticks spent waiting, and the two fields after it hold the
        /// awaited order and its trade record.
        /// </summary>
        private bool mbOrderFillingExpected;
        private int mnOrderFillingExpectationCounter = 0;
        private ATBridgeTradeData mOrderFillingExpectedTradeData;
        private ATBridgeC2DataOrder mOrderFillingExpectedData;
        private string msC2RequestsResponses;

        /// <summary>
        /// Selects the pipeline. Positions mode diffs whole positions against the remote open
        /// trades. Executions mode turns each local fill into signals and then waits for the remote
        /// fill.
        /// </summary>
        internal TradingType meTradingType = TradingType.BasedOnExecutions;
        private int mnTimerOutputCommandsCallbackMilliSeconds = 3000;
        /// <summary>
        /// Pause after each accepted signal in positions mode, taken on the sending thread before
        /// the result is recorded.
        /// </summary>
        private int mnPositionCreationDelay = 3000;
        /// <summary>
        /// Number of waiting ticks allowed before the user is asked about forced sync. With the
        /// 3000 ms period this is about 30 seconds.
        /// </summary>
        private int mnOrderFillingExpectationCycles = 10;
        private double mdPendingOrderPriceOffsetForFill = 5;
        /// <summary>
        /// Index-aligned lists built from msSymbolsMapDefault: the local root at index i maps to
        /// the remote root at index i.
        /// </summary>
        private List<string> msSymbolsNT = new List<string>();
        private List<string> msSymbolsC2 = new List<string>();



        // constructors 
        public ATBridgeMultiTradeManager(NinjaTrader.Custom.AddOns.C2Bridge pAddOn, string sAppDataFolder)
        {
            // Both paths are built by plain concatenation, so sAppDataFolder must already end with
            // a path separator.
            msFilePathNameBridgeSettings = sAppDataFolder + "C2Settings.xml";
            msFilePathNameBridgeErrorsLog = sAppDataFolder + "C2BridgeErrorsLogs.txt";

            mCommandsData = new List<ATBridgeC2CommandData>();

            // Fills the symbol lists before any order can need a remote symbol.
            getSymbolsMap();
        }


        /// <summary>
        /// Returns the manager to its idle state. It drops queued commands and clears every flag,
        /// including the block set after a declined or failed forced sync. The trading mode and the
        /// trade records are left as they are.
        /// </summary>
        internal void resetCommandDataCache()
        {
            mCommandsData.Clear();
            mbBridgeBlocked = false;
            mbRefreshingExtDataNeeded = false;
            mbExecutingCommand = false;
            mbRefreshingC2Data = false;
            mbOrderFillingExpected = false;
            mnOrderFillingExpectationCounter = 0;
        }

        /// <summary>
        /// Starts ticking at once (due time 0) and then every
        /// mnTimerOutputCommandsCallbackMilliSeconds.
        /// </summary>
        internal void startTimers()
        {
            mTimerOutputCommands = new System.Threading.Timer(new System.Threading.TimerCallback(onTimerOutputCommandsCallback), null, 0, mnTimerOutputCommandsCallbackMilliSeconds);
        }

        /// <summary>
        /// Disposing the timer stops future ticks. A tick already running may still complete, so
        /// flags can change shortly after this returns.
        /// </summary>
        internal void stopTimers()
        {
            if (mTimerOutputCommands != null)
                mTimerOutputCommands.Dispose();
            mTimerOutputCommands = null;
        }

        #region Timers

        /// <summary>
        /// Each tick does at most three things, in order: checks the awaited fill, turns queued
        /// local changes into commands, and sends the single oldest command. mbExecutingCommand is
        /// set first and cleared on every return path. If a return skipped the clear, every later
        /// tick would exit at the guard.
        /// </summary>
        private void onTimerOutputCommandsCallback(object state)
        {
            // A blocked bridge skips the whole tick, including the fill wait.
            if (mbBridgeBlocked || mbExecutingCommand || mbRefreshingC2Data)
                return;

            mbExecutingCommand = true;

            // Fill wait: the counter grows once per tick. Until it reaches the limit, the signal
            // list is queried. A failed query or an order not yet traded ends this tick early, so
            // no new command is sent while an earlier one is unconfirmed.
            if (meTradingType == TradingType.BasedOnExecutions && mbOrderFillingExpected)
            {
                mnOrderFillingExpectationCounter++;
                // Limit reached: the wait ends and the user chooses. No blocks the bridge. Yes
                // runs one forced position sync, which blocks the bridge only if it fails. The
                // counter is not reset here.
                if (mnOrderFillingExpectationCounter >= mnOrderFillingExpectationCycles)
                {
                    mbOrderFillingExpected = false;
                    // The dialog blocks this tick until it is answered. Meanwhile other ticks exit
                    // at the mbExecutingCommand guard.
                    DialogResult dr = MessageBox.Show("Your NinjaTrader and Collective Positions are not synced!\nDo you want to enable the forced Positions Sync?", "Alert", MessageBoxButtons.YesNo);
                    if (dr == DialogResult.No)
                    {
                        mbBridgeBlocked = true;
                        mbExecutingCommand = false;
                        return;
                    }
                    mbBridgeBlocked = !addOneTimeOnlyPositionUpdate();
                    mbExecutingCommand = false;
                    return;
                }

                if (!executeOutputCommandGetOrderInfo(mOrderFillingExpectedTradeData, mOrderFillingExpectedData))
                {
                    mbExecutingCommand = false;
                    return;
                }

                if (mOrderFillingExpectedData.meOrderState != OrderState.Filled)
                {
                    mbExecutingCommand = false;
                    return;
                }

                mbOrderFillingExpected = false;
                // The confirmed fill completes the sync state that the send left waiting.
                computeSyncState(mOrderFillingExpectedData.mOwnerExtOrderData);
            }

            // Local changes become order records and queued commands only here, on the timer
            // thread; the event handlers only set flags.
            if (mbRefreshingExtDataNeeded)
            {
                mbRefreshingExtDataNeeded = false;
                refreshExtData();
            }

            // Chooses the command with the smallest mExtModifyTime. On a tie the earlier list
            // entry wins because the comparison is strict. Only one command is sent per tick, so a
            // burst of four commands takes four ticks.
            if (mCommandsData.Count > 0)
            {
                ATBridgeC2CommandData cmdData = mCommandsData[0];
                for (int nIndex = 0; nIndex < mCommandsData.Count; nIndex++)
                    if (cmdData.mExtModifyTime > mCommandsData[nIndex].mExtModifyTime)
                        cmdData = mCommandsData[nIndex];
                mCommandsData.Remove(cmdData);
                if (cmdData.metCommandType == etCommandType.CreateOrder)
                {
                    // Sends the order, recomputes the owner's sync state from the remote order's
                    // new state, and copies the response comment onto the owner record.
                    executeOutputCommandCreateOrder(cmdData.mTradeData, cmdData.mOrderData);
                    computeSyncState(cmdData.mOrderData.mOwnerExtOrderData);
                    cmdData.mOrderData.mOwnerExtOrderData.msSyncComment = cmdData.mOrderData.msSyncComment;
                    // This order is awaited only when the counter is below the limit, and the
                    // counter is then reset so the next wait starts fresh. After a timeout the
                    // counter sits at the limit, so exactly one created order goes unawaited
                    // before waiting resumes.
                    if (meTradingType == TradingType.BasedOnExecutions)
                    {
                        if (mnOrderFillingExpectationCounter < mnOrderFillingExpectationCycles)
                        {
                            mbOrderFillingExpected = true;
                            mOrderFillingExpectedTradeData = cmdData.mTradeData;
                            mOrderFillingExpectedData = cmdData.mOrderData;
                        }
                        mnOrderFillingExpectationCounter = 0;
                    }
                }
            }

            mbExecutingCommand = false;
            return;
        }

        /// <summary>
        /// Forced sync for the awaited order's instrument. It finds the local position (or treats
        /// the instrument as flat), fetches the remote open trade, computes the correcting market
        /// orders and sends them at once rather than through the timer. It returns false when no
        /// instrument can be found or the remote query fails, which blocks the bridge.
        /// </summary>
        private bool addOneTimeOnlyPositionUpdate()
        {
            Position ntPosition = null;
            // Matches by full instrument name; the first match is used.
            foreach (Position ntPos in mOrderFillingExpectedTradeData.mNTAccount.Positions)
            {
                if (ntPos.Instrument.FullName == mOrderFillingExpectedData.msInstrument)
                {
                    ntPosition = ntPos;
                    break;
                }
            }
            ATBridgeExtDataPosition ntPosData = new ATBridgeExtDataPosition();
            // A flat instrument has no local position. It is synced as flat, with the instrument
            // of its executions, so the remote position gets closed.
            if (ntPosition == null)
            {
                // The last matching execution in the list supplies the instrument. With no
                // execution for that name there is nothing to sync.
                foreach (Execution ntExecution in mOrderFillingExpectedTradeData.mNTAccount.Executions)
                    if (ntExecution.Instrument.FullName == mOrderFillingExpectedData.msInstrument)
                        ntPosData.mInstrument = ntExecution.Instrument;
                if (ntPosData.mInstrument == null)
                    return false;
                ntPosData.meMarketPosition = MarketPosition.Flat;
            }
            else
            {
                ntPosData.mInstrument = ntPosition.Instrument;
                ntPosData.meMarketPosition = ntPosition.MarketPosition;
                ntPosData.mnQuantity = ntPosition.Quantity;
            }

            ATBridgeC2DataPosition c2PosData = new ATBridgeC2DataPosition();
            c2PosData.meInstrumentType = ntPosData.mInstrument.MasterInstrument.InstrumentType;
            // The remote symbol must be set before the position query, because that query matches
            // remote trades by it.
            getC2SymbolFromNTInstrument(ntPosData.mInstrument.FullName, c2PosData.meInstrumentType, ref c2PosData.msC2Symbol, ref c2PosData.msC2Instrument);

            bool bSuccess = executeOutputCommandGetPositionInfo(mOrderFillingExpectedTradeData, c2PosData);
            if (!bSuccess)
                return false;

            // Queued commands are dropped so that only the corrections computed next are sent.
            // refreshNTData_basedOnPos appends them to mCommandsData, and the loop sends them with
            // positions mode switched on, so each accepted signal is followed by the creation
            // delay. The queue is then cleared again and executions mode restored.
            mCommandsData.Clear();
            refreshNTData_basedOnPos(mOrderFillingExpectedTradeData, ntPosData, c2PosData);
            // Pending execution updates of this record are marked done, so fills already covered
            // by the position diff are not turned into signals a second time. The pending refresh
            // is cancelled for the same purpose.
            foreach (ATBridgeExtDataExecution extData in mOrderFillingExpectedTradeData.mpUpdatedExtExecutionsData)
                extData.mbUpdateNeeded = false;
            mbRefreshingExtDataNeeded = false;
            meTradingType = TradingType.BasedOnPositions;
            for (int nIndex = 0; nIndex < mCommandsData.Count; nIndex++)
                executeOutputCommandCreateOrder(mCommandsData[nIndex].mTradeData, mCommandsData[nIndex].mOrderData);
            mCommandsData.Clear();
            meTradingType = TradingType.BasedOnExecutions;

            return true;
        }

        #endregion

        #region event handlers

        /// <summary>
        /// Records the latest local position for an instrument. Each instrument keeps one queued
        /// entry, found by reference, so a later update overwrites the earlier quantity and
        /// direction rather than adding another entry. Updates are ignored while the bridge is
        /// blocked, while the record has an error, or when it is unlicensed.
        /// </summary>
        internal void onPositionUpdate(PositionEventArgs e, ATBridgeTradeData tradeData)
        {
            if (mbBridgeBlocked)
                return;
            if (tradeData.meErrorStatus != eErrorStatus.OK)
                return;
            if (tradeData.meLicenseType == LicenseStatus.NotLicensed)
                return;

            tradeData.mbUpdateNeeded = true;
            ATBridgeExtDataPosition extData = null;
            foreach (ATBridgeExtDataPosition queuedData in tradeData.mpUpdatedExtPositionsData)
            {
                if (queuedData.mInstrument == e.Position.Instrument)
                {
                    extData = queuedData;
                    break;
                }
            }
            if (extData == null)
            {
                extData = new ATBridgeExtDataPosition();
                extData.mInstrument = e.Position.Instrument;
                tradeData.mpUpdatedExtPositionsData.Add(extData);
            }

            extData.meMarketPosition = e.MarketPosition;
            extData.mnQuantity = e.Quantity;
            extData.mbUpdateNeeded = true;

            mbRefreshingExtDataNeeded = true;
        }

        /// <summary>
        /// Queues a local fill once per execution id; later updates with the same id leave the
        /// first recorded values in place. Executions without an order are skipped, because the
        /// order supplies the action and the time in force.
        /// </summary>
        internal void onExecutionUpdate(ExecutionEventArgs e, ATBridgeTradeData tradeData)
        {
            if (mbBridgeBlocked)
                return;
            if (tradeData.meErrorStatus != eErrorStatus.OK)
                return;
            if (tradeData.meLicenseType == LicenseStatus.NotLicensed)
                return;


            if (e.Execution == null || e.Execution.Order == null)
                return;

            // The record is flagged even when the id is already queued. Only a new id requests a
            // refresh.
            tradeData.mbUpdateNeeded = true;
            ATBridgeExtDataExecution extData = null;
            foreach (ATBridgeExtDataExecution queuedData in tradeData.mpUpdatedExtExecutionsData)
            {
                if (queuedData.msExecutionId == e.ExecutionId)
                {
                    extData = queuedData;
                    break;
                }
            }

            if (extData == null)
            {
                extData = new ATBridgeExtDataExecution();
                extData.msExecutionId = e.ExecutionId;
                extData.mInstrument = e.Execution.Instrument;

                tradeData.mpUpdatedExtExecutionsData.Add(extData);

                extData.meMarketPosition = e.MarketPosition;
                extData.mnQuantity = e.Execution.Quantity;
                extData.mnPosition = e.Execution.Position;
                extData.mbIsEntry = e.Execution.IsEntry;
                extData.mbIsExit = e.Execution.IsExit;

                extData.meOrderAction = e.Execution.Order.OrderAction;
                extData.meTimeInForce = e.Execution.Order.TimeInForce;

                extData.mbUpdateNeeded = true;

                mbRefreshingExtDataNeeded = true;
            }
        }
        #endregion

        #region external and notification data processing

        /// <summary>
        /// Consumes the flags set by the handlers. Each eligible record's queued entries that still
        /// need work are processed once and unflagged, and they stay in their lists afterwards.
        /// Only the list matching the current mode is read; the other mode's entries keep their
        /// flags.
        /// </summary>
        private void refreshExtData()
        {
            foreach (ATBridgeTradeData tradeData in mTradesData)
                if (tradeData.meErrorStatus == eErrorStatus.OK && tradeData.meLicenseType != LicenseStatus.NotLicensed && tradeData.mbUpdateNeeded)
                {
                    tradeData.mbUpdateNeeded = false;
                    if (meTradingType == TradingType.BasedOnPositions)
                    {
                        for (int nIndex = 0; nIndex < tradeData.mpUpdatedExtPositionsData.Count; nIndex++)
                        {
                            ATBridgeExtDataPosition ntPositionData = tradeData.mpUpdatedExtPositionsData[nIndex];
                            if (ntPositionData.mbUpdateNeeded)
                            {
                                ntPositionData.mbUpdateNeeded = false;

                                ATBridgeC2DataPosition c2PositionData = new ATBridgeC2DataPosition();

                                // Only Forex, future and stock positions are compared. A failed
                                // remote query skips the diff for that entry, whose flag is
                                // already cleared.
                                if ((ntPositionData.mInstrument.MasterInstrument.InstrumentType == InstrumentType.Forex)
                                    || (ntPositionData.mInstrument.MasterInstrument.InstrumentType == InstrumentType.Future)
                                    || (ntPositionData.mInstrument.MasterInstrument.InstrumentType == InstrumentType.Stock))
                                {
                                    c2PositionData.meInstrumentType = ntPositionData.mInstrument.MasterInstrument.InstrumentType;
                                    getC2SymbolFromNTInstrument(ntPositionData.mInstrument.FullName, c2PositionData.meInstrumentType, ref c2PositionData.msC2Symbol, ref c2PositionData.msC2Instrument);

                                    bool bSuccess = executeOutputCommandGetPositionInfo(tradeData, c2PositionData);
                                    if (bSuccess)
                                    {
                                        refreshNTData_basedOnPos(tradeData, ntPositionData, c2PositionData);
                                    }
                                }
                            }
                        }
                    }
                    if (meTradingType == TradingType.BasedOnExecutions)
                    {
                        for (int nIndex = 0; nIndex < tradeData.mpUpdatedExtExecutionsData.Count; nIndex++)
                        {
                            ATBridgeExtDataExecution ntExecutionData = tradeData.mpUpdatedExtExecutionsData[nIndex];
                            if (ntExecutionData.mbUpdateNeeded)
                            {
                                ntExecutionData.mbUpdateNeeded = false;
                                refreshNTData_basedOnExe(tradeData, ntExecutionData);
                            }
                        }
                    }
                }
        }

        /// <summary>
        /// Turns the gap between the signed local quantity and the signed remote quantity into at
        /// most two market orders, one to close and one to open. Long and flat count as positive,
        /// short as negative.
        /// </summary>
        private void refreshNTData_basedOnPos(ATBridgeTradeData tradeData, ATBridgeExtDataPosition ntPositionData, ATBridgeC2DataPosition c2PositionData)
        {
            if (tradeData.mNTAccount == null || tradeData.mNTAccount.Connection == null)
                return;

            // check quantity integrity when positions are synced
            int nNTQuantity = Math.Abs(ntPositionData.mnQuantity) * (ntPositionData.meMarketPosition == MarketPosition.Short ? -1 : 1);
            int nC2Quantity = Math.Abs(c2PositionData.mnQuantity) * (c2PositionData.meDirection == Direction.Short ? -1 : 1);
            // Equal signed quantities need no action.
            if (nNTQuantity == nC2Quantity)
                return;

            int nTradeQuantity_Open = 0;
            int nTradeQuantity_Close = 0;
            // Opposite signs mean a reversal: close the whole remote side and open the whole local
            // side. Example: local long 3 and remote short 2 give nNT 3 and nC2 -2, so close is 2
            // (positive, a buy) and open is 3 (a buy).
            if ((nNTQuantity > 0 && nC2Quantity < 0) || (nNTQuantity < 0 && nC2Quantity > 0))
            {
                nTradeQuantity_Open = nNTQuantity;
                nTradeQuantity_Close = -nC2Quantity;
            }
            else if (Math.Abs(nNTQuantity) > Math.Abs(nC2Quantity))
            {
                nTradeQuantity_Open = nNTQuantity - nC2Quantity;
            }
            else
            {
                nTradeQuantity_Close = nNTQuantity - nC2Quantity;
            }

            // The close order is built and queued before the open order.
            if (nTradeQuantity_Close != 0)
            {
                ATBridgeExtDataOrder extOrderData = new ATBridgeExtDataOrder();
                // Each correction is recorded as an already filled market order, since locally it
                // has happened. Its sync state then follows the remote order.
                extOrderData.mTime = System.DateTime.Now;
                extOrderData.mModifyTime = System.DateTime.Now;
                extOrderData.mnQuantity = Math.Abs(nTradeQuantity_Close);

                extOrderData.meOrderPurpose = OrderPurpose.ToClose;
                extOrderData.msInstrument = ntPositionData.mInstrument.FullName;
                extOrderData.meInstrumentType = ntPositionData.mInstrument.MasterInstrument.InstrumentType;

                if (nTradeQuantity_Close > 0)
                    extOrderData.meOrderAction = OrderAction.Buy;
                else
                    extOrderData.meOrderAction = OrderAction.Sell;
                extOrderData.meOrderType = OrderType.Market;

                // Time in force comes from the newest execution on this instrument that has an
                // order, scanning from the end. With none, meTIF keeps its default.
                for (int nIndex = tradeData.mNTAccount.Executions.Count - 1; nIndex >= 0; nIndex--)
                    if (tradeData.mNTAccount.Executions[nIndex].Instrument == ntPositionData.mInstrument && tradeData.mNTAccount.Executions[nIndex].Order != null)
                    {
                        extOrderData.meTIF = tradeData.mNTAccount.Executions[nIndex].Order.TimeInForce;
                        break;
                    }

                extOrderData.meOrderState = OrderState.Filled;
                extOrderData.mbUpdated = true;

                // The record is kept in mExtOrdersDataTraded, the list that findOCOinOrders scans.
                tradeData.mExtOrdersDataTraded.Add(extOrderData);
                addC2CreateMarketOrder(tradeData, extOrderData, extOrderData.mnQuantity, extOrderData.meOrderPurpose);
            }

            if (nTradeQuantity_Open != 0)
            {
                ATBridgeExtDataOrder extOrderData = new ATBridgeExtDataOrder();
                extOrderData.mTime = System.DateTime.Now;
                extOrderData.mModifyTime = System.DateTime.Now;
                extOrderData.mnQuantity = Math.Abs(nTradeQuantity_Open);

                extOrderData.meOrderPurpose = OrderPurpose.ToOpen;
                extOrderData.msInstrument = ntPositionData.mInstrument.FullName;
                extOrderData.meInstrumentType = ntPositionData.mInstrument.MasterInstrument.InstrumentType;

                if (nTradeQuantity_Open > 0)
                    extOrderData.meOrderAction = OrderAction.Buy;
                else
                    extOrderData.meOrderAction = OrderAction.Sell;
                extOrderData.meOrderType = OrderType.Market;

                for (int nIndex = tradeData.mNTAccount.Executions.Count - 1; nIndex >= 0; nIndex--)
                    if (tradeData.mNTAccount.Executions[nIndex].Instrument == ntPositionData.mInstrument && tradeData.mNTAccount.Executions[nIndex].Order != null)
                    {
                        extOrderData.meTIF = tradeData.mNTAccount.Executions[nIndex].Order.TimeInForce;
                        break;
                    }

                extOrderData.meOrderState = OrderState.Filled;
                extOrderData.mbUpdated = true;

                tradeData.mExtOrdersDataTraded.Add(extOrderData);
                addC2CreateMarketOrder(tradeData, extOrderData, extOrderData.mnQuantity, extOrderData.meOrderPurpose);
            }
        }

        /// <summary>
        /// Splits one local fill into close and open parts, using its entry and exit flags. Each
        /// part is sent as a market order with the fill's own action and time in force.
        /// </summary>
        private void refreshNTData_basedOnExe(ATBridgeTradeData tradeData, ATBridgeExtDataExecution ntExecutionData)
        {
            if (tradeData.mNTAccount == null || tradeData.mNTAccount.Connection == null)
                return;

            int nProcessedTradeQuantity_Open = 0;
            int nProcessedTradeQuantity_Close = 0;
            if (ntExecutionData.mbIsEntry && !ntExecutionData.mbIsExit)
                nProcessedTradeQuantity_Open = ntExecutionData.mnQuantity;
            else if (!ntExecutionData.mbIsEntry && ntExecutionData.mbIsExit)
                nProcessedTradeQuantity_Close = ntExecutionData.mnQuantity;
            else if (ntExecutionData.mbIsEntry && ntExecutionData.mbIsExit)
            {
                nProcessedTradeQuantity_Open = Math.Abs(ntExecutionData.mnPosition);
                nProcessedTradeQuantity_Close = ntExecutionData.mnQuantity - Math.Abs(ntExecutionData.mnPosition);
            }

            // Close goes first, as in the position-based path. Both parts share the same action,
            // which together with the purpose picks BTC/STC or BTO/STO when the order is sent.
            if (nProcessedTradeQuantity_Close != 0)
            {
                ATBridgeExtDataOrder extOrderData = new ATBridgeExtDataOrder();
                extOrderData.mTime = System.DateTime.Now;
                extOrderData.mModifyTime = System.DateTime.Now;
                extOrderData.mnQuantity = Math.Abs(nProcessedTradeQuantity_Close);

                extOrderData.meOrderPurpose = OrderPurpose.ToClose;
                extOrderData.msInstrument = ntExecutionData.mInstrument.FullName;
                extOrderData.meInstrumentType = ntExecutionData.mInstrument.MasterInstrument.InstrumentType;

                extOrderData.meOrderAction = ntExecutionData.meOrderAction;
                extOrderData.meOrderType = OrderType.Market;

                extOrderData.meTIF = ntExecutionData.meTimeInForce;

                extOrderData.meOrderState = OrderState.Filled;
                extOrderData.mbUpdated = true;

                tradeData.mExtOrdersDataTraded.Add(extOrderData);
                addC2CreateMarketOrder(tradeData, extOrderData, extOrderData.mnQuantity, extOrderData.meOrderPurpose);
            }

            if (nProcessedTradeQuantity_Open != 0)
            {
                ATBridgeExtDataOrder extOrderData = new ATBridgeExtDataOrder();
                extOrderData.mTime = System.DateTime.Now;
                extOrderData.mModifyTime = System.DateTime.Now;
                extOrderData.mnQuantity = Math.Abs(nProcessedTradeQuantity_Open);

                extOrderData.meOrderPurpose = OrderPurpose.ToOpen;
                extOrderData.msInstrument = ntExecutionData.mInstrument.FullName;
                extOrderData.meInstrumentType = ntExecutionData.mInstrument.MasterInstrument.InstrumentType;

                extOrderData.meOrderAction = ntExecutionData.meOrderAction;
                extOrderData.meOrderType = OrderType.Market;

                extOrderData.meTIF = ntExecutionData.meTimeInForce;

                extOrderData.meOrderState = OrderState.Filled;
                extOrderData.mbUpdated = true;

                tradeData.mExtOrdersDataTraded.Add(extOrderData);
                addC2CreateMarketOrder(tradeData, extOrderData, extOrderData.mnQuantity, extOrderData.meOrderPurpose);
            }
        }

        /// <summary>
        /// Derives the order record's sync state from its remote orders; with none, it is NotSent.
        /// Otherwise the first remote order that is rejected, unknown or in another state than the
        /// local one decides Rejected, NotSent or NeedAction. If all agree, the summed remote
        /// quantities are compared to the local quantity. mbUpdated is raised only on a change,
        /// except in the quantity-mismatch branch, which always sets it.
        /// </summary>
        private void computeSyncState(ATBridgeExtDataOrder extOrderData)
        {
            if (extOrderData.mC2DataOrders.Count == 0)
            {
                if (extOrderData.mnSyncState != mnSyncState_NotSent)
                {
                    extOrderData.mnSyncState = mnSyncState_NotSent;
                    extOrderData.meC2OrderState = OrderState.Unknown;
                    extOrderData.mbUpdated = true;
                }
                return;
            }

            // Local Accepted counts as Working, the state that executeOutputCommandCreateOrder
            // gives a successfully sent remote order. Correction records are created as Filled, so
            // a just-sent order shows NeedAction until the fill check sets its remote order to
            // Filled.
            OrderState eNTOrderState = extOrderData.meOrderState == OrderState.Accepted ? OrderState.Working : extOrderData.meOrderState;
            foreach (ATBridgeC2DataOrder c2OrderData in extOrderData.mC2DataOrders)
            {
                if (c2OrderData.meOrderState == OrderState.Rejected)
                {
                    if (extOrderData.mnSyncState != mnSyncState_Rejected)
                    {
                        extOrderData.mnSyncState = mnSyncState_Rejected;
                        extOrderData.meC2OrderState = c2OrderData.meOrderState;
                        extOrderData.mbUpdated = true;
                    }
                    return;
                }
                if (c2OrderData.meOrderState == OrderState.Unknown)
                {
                    if (extOrderData.mnSyncState != mnSyncState_NotSent)
                    {
                        extOrderData.mnSyncState = mnSyncState_NotSent;
                        extOrderData.meC2OrderState = c2OrderData.meOrderState;
                        extOrderData.mbUpdated = true;
                    }
                    return;
                }

                if (c2OrderData.meOrderState != eNTOrderState)
                {
                    if (extOrderData.mnSyncState != mnSyncState_NeedAction)
                    {
                        extOrderData.mnSyncState = mnSyncState_NeedAction;
                        extOrderData.meC2OrderState = c2OrderData.meOrderState;
                        extOrderData.mbUpdated = true;
                    }
                    return;
                }
            }

            // Example: remote orders of 2 and 2 against a local quantity of 5 give 4, so the state
            // is NeedAction with mnC2Quantity 4.
            int nFilledQuantity = 0;
            foreach (ATBridgeC2DataOrder c2OrderData in extOrderData.mC2DataOrders)
                nFilledQuantity += c2OrderData.mnQuantity;

            if (nFilledQuantity != extOrderData.mnQuantity)
            {
                extOrderData.mnSyncState = mnSyncState_NeedAction;
                extOrderData.mnC2Quantity = nFilledQuantity;
                extOrderData.mbUpdated = true;
            }
            else if (extOrderData.mnSyncState != mnSyncState_Completed)
            {
                extOrderData.mnSyncState = mnSyncState_Completed;
                extOrderData.meC2OrderState = eNTOrderState;
                extOrderData.mbUpdated = true;
            }
        }

        /// <summary>
        /// Builds a remote market order for an order record, links the two both ways, marks the
        /// record Pending and queues a create command. Nothing is sent here; the timer or a forced
        /// sync sends it later.
        /// </summary>
        private void addC2CreateMarketOrder(ATBridgeTradeData tradeData, ATBridgeExtDataOrder extOrderData, int nQuantity, OrderPurpose orderPurpose)
        {
            ATBridgeC2DataOrder c2OrderData = new ATBridgeC2DataOrder();
            // A fresh GUID identifies the remote order locally.
            c2OrderData.msGuid = System.Guid.NewGuid().ToString();
            c2OrderData.mnQuantity = nQuantity;

            c2OrderData.msInstrument = extOrderData.msInstrument;
            c2OrderData.meInstrumentType = extOrderData.meInstrumentType;

            c2OrderData.meOrderAction = extOrderData.meOrderAction;

            c2OrderData.meOrderPurpose = orderPurpose;
            c2OrderData.meOrderType = OrderType.Market;


            // Orders sharing an OCO string share one OCA id. findOCOinOrders reuses the id of any
            // remote order already carrying the string, or else makes a new one. The lookup runs
            // before this order is added to the record, so it cannot find itself.
            c2OrderData.msOCO = extOrderData.msOCO;
            if (!string.IsNullOrEmpty(c2OrderData.msOCO))
                c2OrderData.mnC2OCAID = findOCOinOrders(tradeData, c2OrderData.msOCO);

            c2OrderData.meTIF = extOrderData.meTIF;

            // The symbol fields stay unchanged when the instrument name cannot be mapped.
            getC2SymbolFromNTInstrument(c2OrderData.msInstrument, c2OrderData.meInstrumentType, ref c2OrderData.msC2Symbol, ref c2OrderData.msC2Instrument);

            c2OrderData.mnBridgeXMLDatabaseID = extOrderData.mnBridgeXMLDatabaseID;
            c2OrderData.msBridgeSource = "C2";

            c2OrderData.mOwnerExtOrderData = extOrderData;
            extOrderData.mC2DataOrders.Add(c2OrderData);

            extOrderData.mnSyncState = mnSyncState_Pending;
            extOrderData.mbUpdated = true;

            mCommandsData.Add(new ATBridgeC2CommandData(etCommandType.CreateOrder, tradeData, c2OrderData));
        }

        #endregion

        #region output commands


        // check external license

        public void executeOutputCommandGetLicense(ATBridgeTradeData tradeData)
        {
            // Asks the license service about this API key and sets the license status. The license
            // is valid or trial only when ok is 1, errorcode is empty and licenseCurrentlyValid is
            // 1; it is trial when freeSecondsRemaining parses above zero. Any other reply,
            // including a missing field, marks the record unlicensed. An exception leaves the
            // status as it was and is only logged.
            try
            {
                string request = "{";
                request += "\"apikey\":\"" + tradeData.msC2APIKey + "\",";
                request += "\"productID\":\"dalrovia_nt_bridge\",";
                request += "\"version\":\"C2Bridge\",";
                request += "\"user_apikey\":\"" + tradeData.msC2APIKey + "\"";
                request += "}";

                // The key is masked only in the log copy; the body that is sent keeps it.
                addLogC2RequestsResponses(hideApiKey(request, tradeData.msC2APIKey) + System.Environment.NewLine + System.Environment.NewLine, true, true);


                HttpWebRequest webRequest = System.Net.WebRequest.Create("https://www.collective2.com/world/apiv2/getLicenseStatus") as HttpWebRequest;
                webRequest.ContentType = "application/json";
                webRequest.Method = "POST";
                var streamWriter = new StreamWriter(webRequest.GetRequestStream());

                streamWriter.Write(request);
                streamWriter.Flush();
                streamWriter.Close();

                HttpWebResponse webResponse = webRequest.GetResponse() as HttpWebResponse;
                List<string> sNeededResponsesNames = new List<string>();
                sNeededResponsesNames.Add("freeSecondsRemaining");
                sNeededResponsesNames.Add("licenseValidUntil");
                sNeededResponsesNames.Add("ok");
                sNeededResponsesNames.Add("errorcode");
                sNeededResponsesNames.Add("licenseCurrentlyValid");
                sNeededResponsesNames.Add("autoLaunchURL");
                List<string> sNeededResponsesValues;
                // Values come back in the order of the names above, so indexes 0 to 5 match them.
                evaluateResponseAndGetDataObject(webResponse, sNeededResponsesNames, out sNeededResponsesValues);
                webResponse.Close();

                if (sNeededResponsesValues[2] == "1" && sNeededResponsesValues[3] == "" && sNeededResponsesValues[4] == "1")
                {
                    long nFreeSecondsRemaining = 0;
                    long.TryParse(sNeededResponsesValues[0], out nFreeSecondsRemaining);
                    if (nFreeSecondsRemaining > 0)
                        tradeData.meLicenseType = LicenseStatus.Trial;
                    else
                        tradeData.meLicenseType = LicenseStatus.Valid;
                    tradeData.msLicenseExpiry = sNeededResponsesValues[1];
                    tradeData.msAutoLaunchURL = sNeededResponsesValues[5];
                }
                else
                {
                    tradeData.meLicenseType = LicenseStatus.NotLicensed;
                    tradeData.msLicenseExpiry = "";
                    tradeData.msAutoLaunchURL = "";
                }
            }
            catch (System.Exception ex)
            {
                showException(ex, false);
            }
        }

        // populate the Collective Systems list

        private eErrorStatus executeOutputCommandGetSystemsList(ATBridgeTradeData tradeData)
        {
            // Fetches the systems owned by the API key into msC2SStrategyIDs and
            // msC2SStrategyNames, appending to both. The result is OK only when no error was seen
            // and at least one id was found. A thrown exception gives UnknownError.
            eErrorStatus eRequestError = eErrorStatus.OK;
            try
            {
                string request = "{";
                request += "\"apikey\":\"" + tradeData.msC2APIKey + "\"";
                request += "}";

                addLogC2RequestsResponses(hideApiKey(request, tradeData.msC2APIKey) + System.Environment.NewLine + System.Environment.NewLine, true, true);

                HttpWebRequest webRequest = System.Net.WebRequest.Create("https://www.collective2.com/world/apiv3/listAllSystems") as HttpWebRequest;
                webRequest.ContentType = "application/json";
                webRequest.Method = "POST";
                var streamWriter = new StreamWriter(webRequest.GetRequestStream());
                streamWriter.Write(request);
                streamWriter.Flush();
                streamWriter.Close();

                HttpWebResponse webResponse = webRequest.GetResponse() as HttpWebResponse;
                if (webResponse != null)
                {
                    // The response is closed even when reading it throws.
                    try
                    {
                        eRequestError = evaluateResponseAndGetDataAllSystems(tradeData, webResponse);
                    }
                    finally
                    {
                        webResponse.Close();
                    }
                }
                else
                    eRequestError = eErrorStatus.LoginNoConnection;
            }
            catch (System.Exception ex)
            {
                showException(ex, false);
                eRequestError = eErrorStatus.UnknownError;
            }
            if (eRequestError == eErrorStatus.OK && tradeData.msC2SStrategyIDs.Count == 0)
                eRequestError = eErrorStatus.LoginInvalidStrategyID;
            return eRequestError;
        }

        // create order

        private void executeOutputCommandCreateOrder(ATBridgeTradeData tradeData, ATBridgeC2DataOrder orderData)
        {
            // The timestamp is taken before sending. It is stored as the remote order's time and
            // later used as the start of the signal search window.
            DateTime dtOrderPostTime = System.DateTime.Now;
            // Only market orders with a known purpose are sent; anything else returns without
            // changing the order.
            if (orderData.meOrderType == OrderType.Market && orderData.meOrderPurpose != OrderPurpose.Unknown)
                try
                {
                    string request = "{";
                    request += "\"apikey\":\"" + tradeData.msC2APIKey + "\",";
                    request += "\"systemid\":\"" + tradeData.msC2StrategyID + "\",";

                    request += "\"signal\":";
                    request += "{";

                    // The action comes from side and purpose. Buy or BuyToCover with ToOpen gives
                    // BTO, and Sell or SellShort with ToOpen gives STO. The same sides with
                    // ToClose give BTC and STC.
                    if ((orderData.meOrderAction == OrderAction.Buy && orderData.meOrderPurpose == OrderPurpose.ToOpen)
                        || (orderData.meOrderAction == OrderAction.BuyToCover && orderData.meOrderPurpose == OrderPurpose.ToOpen))
                        request += "\"action\":\"BTO\",";
                    else if ((orderData.meOrderAction == OrderAction.Sell && orderData.meOrderPurpose == OrderPurpose.ToOpen)
                        || (orderData.meOrderAction == OrderAction.SellShort && orderData.meOrderPurpose == OrderPurpose.ToOpen))
                        request += "\"action\":\"STO\",";
                    else if ((orderData.meOrderAction == OrderAction.Buy && orderData.meOrderPurpose == OrderPurpose.ToClose)
                        || (orderData.meOrderAction == OrderAction.BuyToCover && orderData.meOrderPurpose == OrderPurpose.ToClose))
                        request += "\"action\":\"BTC\",";
                    else if ((orderData.meOrderAction == OrderAction.Sell && orderData.meOrderPurpose == OrderPurpose.ToClose)
                        || (orderData.meOrderAction == OrderAction.SellShort && orderData.meOrderPurpose == OrderPurpose.ToClose))
                        request += "\"action\":\"STC\",";

                    // A Forex quantity is converted from units to lots. market is fixed at 1, and
                    // the duration is the upper-cased time-in-force name, so Day becomes DAY.
                    request += "\"quant\":" + getC2QuantityFromNTQuantity(orderData.meInstrumentType, orderData.mnQuantity).ToString() + ",";
                    request += "\"symbol\":\"" + orderData.msC2Symbol + "\",";
                    request += "\"typeofsymbol\":\"" + orderData.msC2Instrument + "\",";
                    request += "\"market\":1,";
                    request += "\"duration\":\"" + orderData.meTIF.ToString().ToUpper() + "\"";
                    request += "}";
                    request += "}";

                    addLogC2RequestsResponses(hideApiKey(request, tradeData.msC2APIKey) + System.Environment.NewLine + System.Environment.NewLine, true, true);

                    HttpWebRequest webRequest = System.Net.WebRequest.Create("https://www.collective2.com/world/apiv3/submitSignal") as HttpWebRequest;
                    webRequest.ContentType = "application/json";
                    webRequest.Method = "POST";

                    var streamWriter = new StreamWriter(webRequest.GetRequestStream());
                    streamWriter.Write(request);
                    streamWriter.Flush();
                    streamWriter.Close();

                    HttpWebResponse webResponse = webRequest.GetResponse() as HttpWebResponse;
                    string sResponseValue = "";
                    bool bAcceptedSignal;
                    // The response is closed even when reading it throws.
                    try
                    {
                        // The signal id becomes msID, which the fill check later matches. The
                        // response comment goes into msSyncComment.
                        bAcceptedSignal = evaluateResponseAndGetData(webResponse, "signalid", out sResponseValue, out orderData.msSyncComment);
                    }
                    finally
                    {
                        webResponse.Close();
                    }

                    // In positions mode an accepted signal blocks the calling thread for
                    // mnPositionCreationDelay ms before the result is recorded.
                    if (meTradingType == TradingType.BasedOnPositions)
                    {
                        if (bAcceptedSignal)
                            System.Threading.Thread.Sleep(mnPositionCreationDelay);
                    }

                    // Accepted signals become Working and others Rejected. The owner record gets
                    // the remote state and, when accepted, the send time.
                    if (bAcceptedSignal)
                        orderData.meOrderState = OrderState.Working;
                    else
                        orderData.meOrderState = OrderState.Rejected;
                    orderData.msID = sResponseValue;
                    orderData.mTime = dtOrderPostTime;
                    orderData.mbUpdated = true;

                    if (bAcceptedSignal)
                    {
                        orderData.mOwnerExtOrderData.mC2Time = orderData.mTime;
                        orderData.mOwnerExtOrderData.mdC2Price = orderData.mdPrice;
                    }
                    orderData.mOwnerExtOrderData.meC2OrderState = orderData.meOrderState;
                    orderData.mOwnerExtOrderData.mbUpdated = true;
                }
                catch (System.Exception ex)
                {
                    showException(ex, false);
                }
        }

        // get the Position data

        private bool executeOutputCommandGetPositionInfo(ATBridgeTradeData tradeData, ATBridgeC2DataPosition positionData)
        {
            // Reads all open remote trades of the strategy and fills positionData from the first
            // trade whose symbol equals msC2Symbol. With no match, the position keeps its prior
            // values and true is still returned. For Forex, quantities are converted back to local
            // units.
            try
            {
                String webRequestStr = "https://www.collective2.com/world/apiv3/requestTradesOpen";
                webRequestStr += "?apikey=" + tradeData.msC2APIKey;
                webRequestStr += "&systemid=" + tradeData.msC2StrategyID;

                addLogC2RequestsResponses(webRequestStr + System.Environment.NewLine + System.Environment.NewLine, false, true);

                WebRequest webRequest = System.Net.WebRequest.Create(webRequestStr);
                WebResponse webResponse = webRequest.GetResponse();

                List<string> sNeededResponsesNames = new List<string>();
                sNeededResponsesNames.Add("symbol");
                sNeededResponsesNames.Add("quant_opened");
                sNeededResponsesNames.Add("quant_closed");
                sNeededResponsesNames.Add("long_or_short");

                List<string> sNeededResponsesValues;
                bool bSuccess = evaluateResponseAndGetDataArray(webResponse, sNeededResponsesNames, out sNeededResponsesValues);
                webResponse.Close();

                if (bSuccess)
                {
                    // Values come in groups of four in the order of the names (symbol, opened,
                    // closed, side), so a group starts at each multiple of four.
                    int nIndex = 0;
                    int nCount = sNeededResponsesValues.Count;
                    int nResponsesCount = sNeededResponsesNames.Count;
                    while (nIndex < nCount)
                    {
                        if (positionData.msC2Symbol == sNeededResponsesValues[nIndex])
                        {
                            int nQuantityOpen = 0;
                            int nQuantityClosed = 0;

                            // An empty or unparseable count stays 0. Counts are taken as absolute
                            // values before conversion.
                            if (!string.IsNullOrEmpty(sNeededResponsesValues[nIndex + 1]))
                            {
                                int.TryParse(sNeededResponsesValues[nIndex + 1], out nQuantityOpen);
                                nQuantityOpen = Math.Abs(nQuantityOpen);
                                nQuantityOpen = getNTQuantityFromC2Quantity(positionData.meInstrumentType, nQuantityOpen);
                            }
                            if (!string.IsNullOrEmpty(sNeededResponsesValues[nIndex + 2]))
                            {
                                int.TryParse(sNeededResponsesValues[nIndex + 2], out nQuantityClosed);
                                nQuantityClosed = Math.Abs(nQuantityClosed);
                                nQuantityClosed = getNTQuantityFromC2Quantity(positionData.meInstrumentType, nQuantityClosed);
                            }

                            // Net remaining quantity: 5 opened and 2 closed give 3. The side field
                            // sets the direction; any other text leaves it Flat.
                            positionData.mnQuantity = Math.Abs(nQuantityOpen - nQuantityClosed);
                            positionData.meDirection = Direction.Flat;
                            if (sNeededResponsesValues[nIndex + 3] == "long")
                                positionData.meDirection = Direction.Long;
                            else if (sNeededResponsesValues[nIndex + 3] == "short")
                                positionData.meDirection = Direction.Short;
                            break;
                        }
                        nIndex += nResponsesCount;
                    }
                }
                return bSuccess;
            }
            catch (System.Exception ex)
            {
                showException(ex, false);
            }
            return false;
        }

        // get the Order Receipt data

        private bool executeOutputCommandGetOrderInfo(ATBridgeTradeData tradeData, ATBridgeC2DataOrder orderData)
        {
            // Looks for the order's signal id among signals posted between two hours before its
            // send time and two hours after now, both in US Eastern time. It returns true and sets
            // Filled only when that id's status is traded. Every other outcome, including a failed
            // request, returns false and leaves the state alone.
            try
            {
                String webRequestStr = "https://www.collective2.com/world/apiv3/retrieveSignalsAll";
                webRequestStr += "?apikey=" + tradeData.msC2APIKey;
                webRequestStr += "&systemid=" + tradeData.msC2StrategyID;
                webRequestStr += "&filter_type=time_posted";
                webRequestStr += "&filter_date_time_start=" + getDateTimeFormatted(orderData.mTime.AddHours(-2));
                webRequestStr += "&filter_date_time_end=" + getDateTimeFormatted(System.DateTime.Now.AddHours(2));

                addLogC2RequestsResponses(webRequestStr + System.Environment.NewLine + System.Environment.NewLine, false, true);

                WebRequest webRequest = System.Net.WebRequest.Create(webRequestStr);
                WebResponse webResponse = webRequest.GetResponse();

                List<string> sNeededResponsesNames = new List<string>();
                sNeededResponsesNames.Add("signal_id");
                sNeededResponsesNames.Add("status");

                List<string> sNeededResponsesValues;
                bool bSuccess = evaluateResponseAndGetDataArray(webResponse, sNeededResponsesNames, out sNeededResponsesValues);
                webResponse.Close();

                if (bSuccess)
                {
                    int nIndex = 0;
                    int nCount = sNeededResponsesValues.Count;
                    int nResponsesCount = sNeededResponsesNames.Count;
                    while (nIndex < nCount)
                    {
                        // Groups of two: signal id, then status.
                        if (orderData.msID == sNeededResponsesValues[nIndex] && sNeededResponsesValues[nIndex + 1] == "traded")
                        {
                            orderData.meOrderState = OrderState.Filled;
                            return true;
                        }
                        nIndex += nResponsesCount;
                    }
                }
            }
            catch (System.Exception ex)
            {
                showException(ex, false);
            }
            return false;
        }

        #endregion

        #region generic methods to handle responses

        /// <summary>
        /// Line-based scan for one string value and a readable comment. After the first line
        /// containing an error key it stops extracting but keeps reading and logging, and then
        /// returns false. The value comes from the first line holding the quoted name: four
        /// characters are skipped after it, fitting a layout like "name" : "value", and the value
        /// ends at the next quote-comma. A missing name leaves the value null.
        /// </summary>
        private bool evaluateResponseAndGetData(WebResponse response, string sNeededResponseName, out string sNeededResponseValue, out string sResponseComment)
        {
            sNeededResponseValue = null;
            sResponseComment = "";

            Stream stream = response.GetResponseStream();
            if (stream == null || stream.CanRead == false)
                return false;

            StreamReader reader = new StreamReader(stream);
            if (reader == null)
                return false;

            bool bSuccess = true;
            int nStart;
            int nStop;
            int nNeededResponseLength = 0;
            string line = "";
            string sResultString = "";
            string sNeededResponse = "";
            string sPrevLine = "";

            sNeededResponse = '"' + sNeededResponseName + '"';
            nNeededResponseLength = sNeededResponse.Length;

            while ((line = reader.ReadLine()) != null)
            {
                if (line.Length == 0)
                    continue;
                sResultString += line + System.Environment.NewLine;
                if (bSuccess)
                {
                    if ((line.IndexOf("\"error\"") >= 0))
                        bSuccess = false;
                    else
                    {
                        if (sNeededResponseValue == null)
                        {
                            nStart = line.IndexOf(sNeededResponse);
                            if (nStart >= 0)
                            {
                                // If no quote-comma follows, Substring throws and the caller's
                                // catch logs the exception.
                                nStop = line.IndexOf("\",", nStart + nNeededResponseLength);
                                sNeededResponseValue = line.Substring(nStart + nNeededResponseLength + 4, nStop - nStart - nNeededResponseLength - 4);
                            }
                        }
                        // A description is read from the previous line. It is captured only when
                        // another non-empty line follows it and no error has been seen yet.
                        if (sPrevLine.IndexOf("\"description\"") >= 0)
                        {
                            nStart = sPrevLine.IndexOf("\"description\"");
                            nStop = sPrevLine.IndexOf("\"", nStart + 17);
                            sResponseComment = sPrevLine.Substring(nStart + 17, nStop - nStart - 17);
                        }
                    }
                }

                // Title and message are read from the current line on every line, error lines
                // included. A title replaces the comment and a message is appended to it. The
                // offsets 11, 13 and 17 are each the quoted key length plus four.
                sPrevLine = line;
                if (sPrevLine.IndexOf("\"title\"") >= 0)
                {
                    nStart = sPrevLine.IndexOf("\"title\"");
                    nStop = sPrevLine.IndexOf("\"", nStart + 11);
                    sResponseComment = sPrevLine.Substring(nStart + 11, nStop - nStart - 11);
                }
                if (sPrevLine.IndexOf("\"message\"") >= 0)
                {
                    nStart = sPrevLine.IndexOf("\"message\"");
                    nStop = sPrevLine.IndexOf("\"", nStart + 13);
                    sResponseComment += sPrevLine.Substring(nStart + 13, nStop - nStart - 13);
                }
            }

            reader.Close();
            addLogC2RequestsResponses(sResultString, true, false);

            return bSuccess;
        }

        /// <summary>
        /// Collects records made of several named fields. Each non-empty line fills at most one
        /// still-empty slot: the text after the quoted name and three more characters, trimmed of
        /// spaces, colons, commas and quotes. When all slots are full the group is appended and a
        /// fresh one starts, so the output length is a multiple of the name count and a trailing
        /// partial group is dropped. Values keep the names' order.
        /// </summary>
        private bool evaluateResponseAndGetDataArray(WebResponse response, List<string> sNeededResponsesNames, out List<string> sNeededResponsesValues)
        {
            sNeededResponsesValues = new List<string>();
            List<string> sWorkingVector = new List<string>();

            int nIndex;
            int nCount;
            for (nIndex = 0, nCount = sNeededResponsesNames.Count; nIndex < nCount; nIndex++)
                sWorkingVector.Add("");

            Stream stream = response.GetResponseStream();
            if (stream == null || stream.CanRead == false)
                return false;

            StreamReader reader = new StreamReader(stream);
            if (reader == null)
                return false;

            bool bSuccess = true;
            int nStart;
            int nNeededResponsesCount = 0;
            int nFillCount = sNeededResponsesNames.Count;
            string line = "";
            string sResultString = "";
            string sNeededResponse = "";

            while ((line = reader.ReadLine()) != null)
            {
                if (line.Length == 0)
                    continue;
                sResultString += line + System.Environment.NewLine;
                if (!bSuccess)
                    continue;
                // An error key stops extraction. Groups completed before it are kept, and false is
                // returned.
                if ((line.IndexOf("\"error\"") >= 0))
                {
                    bSuccess = false;
                    continue;
                }

                nIndex = 0;
                foreach (string s in sNeededResponsesNames)
                {
                    if (!string.IsNullOrEmpty(sWorkingVector[nIndex]))
                    {
                        nIndex++;
                        continue;
                    }

                    sNeededResponse = '"' + s + '"';
                    nStart = line.IndexOf(sNeededResponse);
                    if (nStart >= 0)
                    {
                        sWorkingVector[nIndex] = line.Substring(nStart + sNeededResponse.Length + 3);
                        sWorkingVector[nIndex] = sWorkingVector[nIndex].Trim(" :,\"".ToCharArray());
                        // Counts the fields found for the current group. The group is complete
                        // when this count reaches the number of names.
                        if (++nNeededResponsesCount != nFillCount)
                            break;

                        nNeededResponsesCount = 0;
                        sNeededResponsesValues.AddRange(sWorkingVector);
                        sWorkingVector = new List<string>();
                        for (nIndex = 0, nCount = sNeededResponsesNames.Count; nIndex < nCount; nIndex++)
                            sWorkingVector.Add("");

                        break;
                    }
                    nIndex++;
                }
            }

            reader.Close();
            addLogC2RequestsResponses(sResultString, false, false);

            return bSuccess;
        }

        /// <summary>
        /// The same scan for a single object. Each name keeps the first value found, and names
        /// never found stay as empty strings rather than being absent.
        /// </summary>
        private bool evaluateResponseAndGetDataObject(WebResponse response, List<string> sNeededResponsesNames, out List<string> sNeededResponsesValues)
        {
            sNeededResponsesValues = new List<string>();

            int nIndex;
            int nCount;
            for (nIndex = 0, nCount = sNeededResponsesNames.Count; nIndex < nCount; nIndex++)
                sNeededResponsesValues.Add("");

            Stream stream = response.GetResponseStream();
            if (stream == null || stream.CanRead == false)
                return false;

            StreamReader reader = new StreamReader(stream);
            if (reader == null)
                return false;

            bool bSuccess = true;
            int nStart;
            string line = "";
            string sResultString = "";
            string sNeededResponse = "";

            while ((line = reader.ReadLine()) != null)
            {
                if (line.Length == 0)
                    continue;
                sResultString += line + System.Environment.NewLine;
                if (!bSuccess)
                    continue;
                if ((line.IndexOf("\"error\"") >= 0))
                {
                    bSuccess = false;
                    continue;
                }

                nIndex = 0;
                foreach (string s in sNeededResponsesNames)
                {
                    if (!string.IsNullOrEmpty(sNeededResponsesValues[nIndex]))
                    {
                        nIndex++;
                        continue;
                    }

                    sNeededResponse = '"' + s + '"';
                    nStart = line.IndexOf(sNeededResponse);
                    if (nStart >= 0)
                    {
                        sNeededResponsesValues[nIndex] = line.Substring(nStart + sNeededResponse.Length + 3);
                        sNeededResponsesValues[nIndex] = sNeededResponsesValues[nIndex].Trim(" :,\"".ToCharArray());
                        break;
                    }
                    nIndex++;
                }
            }

            reader.Close();
            addLogC2RequestsResponses(sResultString, false, false);

            return bSuccess;
        }

        /// <summary>
        /// Scans the systems list. Each line with the id key adds an id and each line with the name
        /// key adds a name, each cut at the next quote-comma after skipping the key plus four
        /// characters. After an error line, later lines are searched for phrases that narrow the
        /// error to an invalid key or to no owned systems.
        /// </summary>
        private eErrorStatus evaluateResponseAndGetDataAllSystems(ATBridgeTradeData tradeData, WebResponse response)
        {
            Stream stream = response.GetResponseStream();
            if (stream == null || stream.CanRead == false)
                return eErrorStatus.LoginNoConnection;

            StreamReader reader = new StreamReader(stream);
            if (reader == null)
                return eErrorStatus.LoginNoConnection;

            eErrorStatus eCheckingError = eErrorStatus.OK;
            int nStart;
            int nStop;
            int nSystemIDLength = 0;
            int nSystemNameLength = 0;
            string line = "";
            string sResultString = "";
            string sSystemID = "\"system_id\"";
            string sSystemName = "\"systemName\"";
            // These offsets are the quoted key length plus four: 15 for the id and 16 for the
            // name.
            nSystemIDLength = sSystemID.Length + 4;
            nSystemNameLength = sSystemName.Length + 4;

            while ((line = reader.ReadLine()) != null)
            {
                if (line.Length == 0)
                    continue;
                sResultString += line + System.Environment.NewLine;
                if (eCheckingError == eErrorStatus.OK)
                {
                    if ((line.IndexOf("\"error\"") >= 0))
                        eCheckingError = eErrorStatus.UnknownError;
                    else
                    {
                        nStart = line.IndexOf(sSystemID);
                        if (nStart >= 0)
                        {
                            nStop = line.IndexOf("\",", nStart + nSystemIDLength);
                            tradeData.msC2SStrategyIDs.Add(line.Substring(nStart + nSystemIDLength, nStop - nStart - nSystemIDLength));
                            continue;
                        }
                        nStart = line.IndexOf(sSystemName);
                        if (nStart >= 0)
                        {
                            nStop = line.IndexOf("\",", nStart + nSystemNameLength);
                            tradeData.msC2SStrategyNames.Add(line.Substring(nStart + nSystemNameLength, nStop - nStart - nSystemNameLength));
                        }
                    }
                }
                else if (eCheckingError == eErrorStatus.UnknownError)
                {
                    // If neither phrase appears, the result stays UnknownError.
                    if (line.Contains("invalid password"))
                        eCheckingError = eErrorStatus.LoginInvalidAPIKey;
                    else if (line.Contains("No systems owned"))
                        eCheckingError = eErrorStatus.LoginInvalidStrategyID;
                }
            }

            reader.Close();
            addLogC2RequestsResponses(sResultString, false, false);

            return eCheckingError;
        }


        #endregion

        #region logging methods

        /// <summary>
        /// Writes the message, source, stack trace and full ToString text into one errors log
        /// entry.
        /// </summary>
        public static void showException(System.Exception ex, bool bShowMessage)
        {
            string sMessage = string.Empty;
            sMessage += ex.Message;
            sMessage += System.Environment.NewLine;
            sMessage += ex.Source;
            sMessage += System.Environment.NewLine;
            sMessage += ex.StackTrace;
            sMessage += System.Environment.NewLine;
            sMessage += ex.ToString();
            writeToLogErrors("C2Bridge catched the exception:" + System.Environment.NewLine + sMessage);
        }

        /// <summary>
        /// Appends a timestamped entry followed by a dashed separator. Any failure, such as an
        /// empty or unwritable path, is caught here, so logging does not throw.
        /// </summary>
        public static void writeToLogErrors(string sMessage)
        {
            try
            {
                StreamWriter writer = System.IO.File.AppendText(msFilePathNameBridgeErrorsLog);
                if (writer == null)
                    return;
                writer.Write("\r\nLog Entry : ");
                writer.WriteLine("{0} {1}", System.DateTime.Now.ToLongTimeString(), System.DateTime.Now.ToLongDateString());
                writer.WriteLine("");

                writer.WriteLine(sMessage);
                writer.WriteLine("-------------------------------");

                writer.Close();
            }
            catch
            {
            }

        }

        /// <summary>
        /// Keeps an in-memory request and response log with the newest entry first. Each entry gets
        /// a timestamped header and a trailing newline, then is prepended to msC2RequestsResponses.
        /// Calls with bAddMessage false add nothing.
        /// </summary>
        private void addLogC2RequestsResponses(string msg, bool bAddMessage, bool bRequest)
        {
            if (!bAddMessage)
                return;
            string s = System.DateTime.Now.ToString("-------- MM/dd/yyyy  HH:mm:ss  ");
            if (bRequest)
                s += "C2 REQUEST  ------------------------------------------------------------------";
            else
                s += "C2 RESPONSE ------------------------------------------------------------------";
            s += System.Environment.NewLine;
            s += msg;
            if (s.Substring(s.Length - System.Environment.NewLine.Length) != System.Environment.NewLine)
                s += System.Environment.NewLine;
            msC2RequestsResponses = s + msC2RequestsResponses;
        }

        /// <summary>
        /// Replaces every occurrence of the key with asterisks. An empty text or key returns the
        /// text unchanged.
        /// </summary>
        private static string hideApiKey(string sText, string sApiKey)
        {
            if (string.IsNullOrEmpty(sText) || string.IsNullOrEmpty(sApiKey))
                return sText;
            return sText.Replace(sApiKey, "********");
        }

        #endregion

        /// <summary>
        /// Splits the default pair array into the two lists once. Later calls find the lists filled
        /// and add nothing, so no duplicates appear.
        /// </summary>
        private void getSymbolsMap()
        {
            if (msSymbolsNT.Count == 0)
            {
                for (int nIndex = 0, nCount = msSymbolsMapDefault.Length; nIndex < nCount; nIndex += 2)
                {
                    msSymbolsNT.Add(msSymbolsMapDefault[nIndex]);
                    msSymbolsC2.Add(msSymbolsMapDefault[nIndex + 1]);
                }
            }
        }

        /// <summary>
        /// Example: 15000 units give 1.5 lots, which rounds to 2; 25000 units give 2.5, which
        /// rounds to the even 2.
        /// </summary>
        private int getC2QuantityFromNTQuantity(InstrumentType symbolType, int nQuantity)
        {
            if (symbolType == InstrumentType.Forex)
                return (int)Math.Round((double)nQuantity / mnFXLotFactor);
            return nQuantity;
        }

        private int getNTQuantityFromC2Quantity(InstrumentType symbolType, int nQuantity)
        {
            if (symbolType == InstrumentType.Forex)
                return nQuantity * mnFXLotFactor;
            return nQuantity;
        }

        private void getC2SymbolFromNTInstrument(string sNTInstrument, InstrumentType symbolType, ref string sC2Symbol, ref string sC2Instrument)
        {
            if (symbolType == InstrumentType.Forex)
            {
                sC2Instrument = msSymbolTypeName_Forex;
                sC2Symbol = sNTInstrument;
            }
            else if (symbolType == InstrumentType.Future)
            {
                int nIndexOfSpace = sNTInstrument.LastIndexOf(' ');
                if (nIndexOfSpace <= 0)
                    return;
                // The variable is reused here to hold the index of the root in msSymbolsNT.
                nIndexOfSpace = msSymbolsNT.IndexOf(sNTInstrument.Substring(0, nIndexOfSpace));
                if (nIndexOfSpace < 0)
                    return;
                sC2Symbol = msSymbolsC2[nIndexOfSpace];

                string sMaturityAbbreviation = sNTInstrument;
                nIndexOfSpace = sMaturityAbbreviation.LastIndexOf(' ');
                if (nIndexOfSpace <= 0)
                    return;
                sMaturityAbbreviation = sMaturityAbbreviation.Substring(nIndexOfSpace + 1);
                if (sMaturityAbbreviation.Length == 0)
                    return;
                
                int nIndexOfDash = sMaturityAbbreviation.LastIndexOf('-');
                if (nIndexOfDash < 0)
                    return;

                int nMonthIndex = 0;
                if (!int.TryParse(sMaturityAbbreviation.Substring(0, nIndexOfDash), out nMonthIndex))
                    return;
                // Months 1 to 12 pick the letters F to Z from msMonthsC2.
                sC2Symbol += msMonthsC2[nMonthIndex - 1];

                int nYearIndex = 0;
                if (!int.TryParse(sMaturityAbbreviation.Substring(nIndexOfDash + 1), out nYearIndex))
                    return;
                // Only the last digit of the year is kept, so 27 gives 7, as does any year ending
                // in 7.
                sC2Symbol += nYearIndex.ToString()[nYearIndex.ToString().Length - 1];

                sC2Instrument = msSymbolTypeName_Futures;
            }
            else if (symbolType == InstrumentType.Stock)
            {
                sC2Instrument = msSymbolTypeName_Stocks;
                sC2Symbol = sNTInstrument;
            }
        }

        /// <summary>
        /// Returns the OCA id already used by any remote order of this record that has the same OCO
        /// string. Otherwise it returns a new id made from the first eight hex digits of a fresh
        /// GUID, so at most 32 bits. Each call for a string not yet stored returns a new id.
        /// </summary>
        internal ulong findOCOinOrders(ATBridgeTradeData tradeData, string sOCO)
        {
            foreach (ATBridgeExtDataOrder extOrderData in tradeData.mExtOrdersDataTraded)
                foreach (ATBridgeC2DataOrder orderData in extOrderData.mC2DataOrders)
                    if (orderData.msOCO == sOCO)
                        return orderData.mnC2OCAID;

            ulong nNewOCOID = 0;
            ulong.TryParse(System.Guid.NewGuid().ToString().Substring(0, 8), System.Globalization.NumberStyles.HexNumber, null, out nNewOCOID);
            return nNewOCOID;
        }

        /// <summary>
        /// Both lists are cleared first, because the systems query only appends.
        /// </summary>
        internal eErrorStatus readC2Systems(ATBridgeTradeData tradeData)
        {
            tradeData.msC2SStrategyIDs.Clear();
            tradeData.msC2SStrategyNames.Clear();

            return executeOutputCommandGetSystemsList(tradeData);
        }

        /// <summary>
        /// Matches on display name and returns the first match, or null.
        /// </summary>
        internal Account getAccountFromName(string sAccount)
        {
            for (int nIndex = 0, nCount = Account.All.Count; nIndex < nCount; nIndex++)
                if (sAccount == Account.All[nIndex].DisplayName)
                    return Account.All[nIndex];
            return null;
        }

        /// <summary>
        /// Converts to US Eastern time for the signal query window. ToUniversalTime treats a value
        /// of unspecified kind as local time, and the zone is looked up by its Windows id.
        /// </summary>
        private string getDateTimeFormatted(DateTime dt)
        {
            TimeZoneInfo easternZone = TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time");
            DateTime easternDateTime = TimeZoneInfo.ConvertTimeFromUtc(dt.ToUniversalTime(), easternZone);
            return easternDateTime.ToString("yyyy-MM-dd HH:mm:ss");
        }

        /// <summary>
        /// Convenience overload that passes true.
        /// </summary>
        internal static void showException(Exception ex)
        {
            showException(ex, true);
        }
    }
}

#endregion
