/*
 * Groups the state of one bridge link: the trading account and strategy name, C2 key and strategy
 * lists, license and error status, and the trade manager. Its two event handlers pass position and
 * execution events to that manager together with this object. The lists of updated positions and
 * executions and mbUpdateNeeded hold pending changes.
 */
#pragma warning disable
using System;
using System.Collections.Generic;
using System.Xml.XPath;
using NinjaTrader.Cbi;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.AddOns;
using NinjaTrader.Gui;
using NinjaTrader.Gui.NinjaScript;
using NinjaTrader.Gui.Chart;
using NinjaTrader.Tools;

namespace C2BridgeAlgo
{
    public class ATBridgeTradeData
    {
        internal List<ATBridgeExtDataOrder>          mExtOrdersDataTraded;
        internal string                              msNTAccount;
        internal Account                             mNTAccount;
        internal string                              msNTStrategy;
        internal string                              msC2APIKey = "";
        internal string                              msC2StrategyID = "";
        /// <summary>
        /// Starts at LoginNoConnection, so a new instance reads as not connected until this is
        /// changed.
        /// </summary>
        internal eErrorStatus                        meErrorStatus = eErrorStatus.LoginNoConnection;
        internal LicenseStatus                       meLicenseType;
        internal string                              msLicenseExpiry = "";
        internal string                              msAutoLaunchURL = "";
        internal List<string>                        msC2SStrategyIDs = new List<string>();
        internal List<string>                        msC2SStrategyNames = new List<string>();
        internal DateTime                            mStartTime;
        internal string                              msTabName = "";
        internal ATBridgeMultiTradeManager           mpC2TradeManager;
        internal List<ATBridgeExtDataPosition>       mpUpdatedExtPositionsData = new List<ATBridgeExtDataPosition>();
        internal List<ATBridgeExtDataExecution>      mpUpdatedExtExecutionsData = new List<ATBridgeExtDataExecution>();
        internal bool                                mbUpdateNeeded = false;
        internal static string                       msNTStrategyAny = "*all Strategies*";

        /// <summary>
        /// Only mExtOrdersDataTraded is created here; the other lists come from their initializers,
        /// so no list starts null.
        /// </summary>
        public ATBridgeTradeData()
        {
            mExtOrdersDataTraded = new List<ATBridgeExtDataOrder>();
        }

        /// <summary>
        /// mpC2TradeManager must be assigned before an event arrives, or this call throws
        /// NullReferenceException.
        /// </summary>
        internal void OnPositionUpdate(object sender, PositionEventArgs e)
        {
            mpC2TradeManager.onPositionUpdate(e, this);
        }

        internal void OnExecutionUpdate(object sender, ExecutionEventArgs e)
        {
            mpC2TradeManager.onExecutionUpdate(e, this);
        }
    }
}
