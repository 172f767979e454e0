/*
 * Drives the bridge manager against the loopback signal service and the stub account. Fills
 * applied to the account raise the events the trade data handles, and the resulting signals are
 * read back from system 42. Signals arrive asynchronously, so tests poll through signals and
 * waitFor instead of asserting at once. xUnit builds a new instance, and so a new service and
 * manager, for each test and disposes it afterwards. Tests in the "C2Bridge" collection do not run
 * in parallel, which matters because Account.All and the service the requests reach are both
 * static.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using C2BridgeAlgo;
using C2Service;
using NinjaTrader.Cbi;
using Xunit;

namespace C2Bridge.Tests
{
    /// <summary>
    /// The manager joined to an account and to the signal service as the connection window joins
    /// them after a login, with its timer running.
    /// </summary>
    [Collection("C2Bridge")]
    public class BridgeTests : IDisposable
    {
        /// <summary>
        /// Each test starts its own service, and the add-on's requests go to the one started last,
        /// so they reach this instance.
        /// </summary>
        private readonly SignalService mService = SignalService.start();
        private readonly Account mAccount = new Account("Sim101");
        private readonly Instrument mES = new Instrument("ES 03-25", InstrumentType.Future);
        private readonly ATBridgeMultiTradeManager mManager;
        private readonly ATBridgeTradeData mTradeData;

        /// <summary>
        /// Key "key-1" owns systems 42 "Alpha" and 43 "Beta", and "key-without-systems" owns none.
        /// The account joins Account.All before the lookup by name, and the two event subscriptions
        /// copy what a successful Login does.
        /// </summary>
        public BridgeTests()
        {
            mService.addSystem("key-1", "42", "Alpha");
            mService.addSystem("key-1", "43", "Beta");
            mService.addAPIKey("key-without-systems");
            mManager = new ATBridgeMultiTradeManager(null, TestFolder.create());
            mTradeData = new ATBridgeTradeData { mpC2TradeManager = mManager, msNTAccount = "Sim101", msC2APIKey = "key-1", msC2StrategyID = "42" };
            mManager.mTradesData.Add(mTradeData);
            Account.All.Add(mAccount);
            mTradeData.mNTAccount = mManager.getAccountFromName("Sim101");
            mTradeData.mNTAccount.PositionUpdate += mTradeData.OnPositionUpdate;
            mTradeData.mNTAccount.ExecutionUpdate += mTradeData.OnExecutionUpdate;
            mManager.startTimers();
        }

        /// <summary>
        /// Timers stop before the service closes. The account leaves the static Account.All so the
        /// next test adds a single "Sim101" again.
        /// </summary>
        public void Dispose()
        {
            mManager.stopTimers();
            Account.All.Remove(mAccount);
            mService.Dispose();
        }

        /// <summary>
        /// Ids and names come back in the order the systems were added. An unknown key and a key
        /// that owns no systems give two different statuses.
        /// </summary>
        [Fact]
        public void LoginListsTheSystemsOfTheKey()
        {
            Assert.Equal(eErrorStatus.OK, mManager.readC2Systems(mTradeData));
            Assert.Equal(new[] { "42", "43" }, mTradeData.msC2SStrategyIDs);
            Assert.Equal(new[] { "Alpha", "Beta" }, mTradeData.msC2SStrategyNames);

            mTradeData.msC2APIKey = "unknown-key";
            Assert.Equal(eErrorStatus.LoginInvalidAPIKey, mManager.readC2Systems(mTradeData));
            mTradeData.msC2APIKey = "key-without-systems";
            Assert.Equal(eErrorStatus.LoginInvalidStrategyID, mManager.readC2Systems(mTradeData));
        }

        /// <summary>
        /// The licence server here always refuses, so the manager sets NotLicensed. A fixed sleep
        /// is used because the test asserts that no signal appears, which polling cannot show
        /// sooner.
        /// </summary>
        [Fact]
        public void RefusedLicenceSendsNoSignal()
        {
            mTradeData.meErrorStatus = eErrorStatus.OK;
            mTradeData.meLicenseType = LicenseStatus.Valid;
            mManager.executeOutputCommandGetLicense(mTradeData);
            Assert.Equal(LicenseStatus.NotLicensed, mTradeData.meLicenseType);

            mAccount.ApplyFill(mES, OrderAction.Buy, 1, TimeInForce.Day);
            Thread.Sleep(4000);
            Assert.Empty(mService.getSignals("42"));
        }

        /// <summary>
        /// Traced: flat, Buy 2 gives BTO 2, and Sell 2 closes with STC 2. Buy 1 then Sell 3 goes
        /// from +1 to -2, which is expected as STC 1 then STO 2, five signals in all. Skip(2) keeps
        /// the last three.
        /// </summary>
        [Fact]
        public void FillsAreCopiedAsSignals()
        {
            grantLogin();
            mAccount.ApplyFill(mES, OrderAction.Buy, 2, TimeInForce.Day);
            Assert.Equal(new[] { "BTO 2 @ESH5 future DAY" }, signals(1));
            // Waits for the first signal to be marked Filled before the next fill, so fills are
            // not sent while one is still unconfirmed.
            Assert.True(waitFor(() => mTradeData.mExtOrdersDataTraded[0].mC2DataOrders[0].meOrderState == OrderState.Filled));

            mAccount.ApplyFill(mES, OrderAction.Sell, 2, TimeInForce.Day);
            Assert.Equal("STC 2 @ESH5 future DAY", signals(2)[1]);

            mAccount.ApplyFill(mES, OrderAction.Buy, 1, TimeInForce.Day);
            mAccount.ApplyFill(mES, OrderAction.Sell, 3, TimeInForce.Day);
            Assert.Equal(new[] { "BTO 1 @ESH5 future DAY", "STC 1 @ESH5 future DAY", "STO 2 @ESH5 future DAY" }, signals(5).Skip(2));
        }

        /// <summary>
        /// 20000 forex units are expected as quantity 2, while the stock keeps its symbol,
        /// SellShort becomes STO and Gtc becomes GTC.
        /// </summary>
        [Fact]
        public void ForexIsSentInLotsAndStocksKeepTheirSymbol()
        {
            grantLogin();
            mAccount.ApplyFill(new Instrument("EURUSD", InstrumentType.Forex), OrderAction.Buy, 20000, TimeInForce.Gtc);
            mAccount.ApplyFill(new Instrument("AAPL", InstrumentType.Stock), OrderAction.SellShort, 100, TimeInForce.Day);
            Assert.Equal(new[] { "BTO 2 EURUSD forex GTC", "STO 100 AAPL stock DAY" }, signals(2));
        }

        /// <summary>
        /// The remote side holds long 3 while the account goes from flat to short 1. Position mode
        /// is expected to send STC 3, then STO 1. Skip(1) passes over the seeded BTO 3.
        /// </summary>
        [Fact]
        public void PositionSyncClosesTheRemotePositionAndOpensTheLocalOne()
        {
            holdRemoteLongInPositionMode();
            mAccount.ApplyFill(mES, OrderAction.Sell, 1, TimeInForce.Day);
            Assert.Equal(new[] { "STC 3 @ESH5 future DAY", "STO 1 @ESH5 future DAY" }, signals(3).Skip(1));
        }

        /// <summary>
        /// Remote long 3, local long 5: only the difference, BTO 2, is sent. A Sell 4 then leaves
        /// local long 1 against remote 5, so STC 4 follows.
        /// </summary>
        [Fact]
        public void PositionSyncSendsTheDifferenceOnTheSameSide()
        {
            holdRemoteLongInPositionMode();
            mAccount.ApplyFill(mES, OrderAction.Buy, 5, TimeInForce.Day);
            Assert.Equal("BTO 2 @ESH5 future DAY", signals(2)[1]);
            mAccount.ApplyFill(mES, OrderAction.Sell, 4, TimeInForce.Day);
            Assert.Equal("STC 4 @ESH5 future DAY", signals(3)[2]);
        }

        /// <summary>
        /// Timers are stopped before the closing fill. The private resync method is then called by
        /// reflection with no arguments, and the test expects it to report true and send STC 2.
        /// </summary>
        [Fact]
        public void ForcedSyncClosesTheRemotePositionWhenFlatLocally()
        {
            grantLogin();
            mAccount.ApplyFill(mES, OrderAction.Buy, 2, TimeInForce.Day);
            signals(1);
            Assert.True(waitFor(() => mTradeData.mExtOrdersDataTraded[0].mC2DataOrders[0].meOrderState == OrderState.Filled));
            mManager.stopTimers();
            mAccount.ApplyFill(mES, OrderAction.Sell, 2, TimeInForce.Day);

            // The Yes answer to the alert on an unconfirmed signal.
            object bResynced = typeof(ATBridgeMultiTradeManager).GetMethod("addOneTimeOnlyPositionUpdate", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(mManager, null);
            Assert.True((bool)bResynced);
            Assert.Equal("STC 2 @ESH5 future DAY", signals(2)[1]);
        }

        /// <summary>
        /// Key "key-1" does not own system 99, so the service refuses. The order is expected
        /// Rejected with the service's message in its sync comment. Count is checked first because
        /// the list can still be empty when polled.
        /// </summary>
        [Fact]
        public void RefusedSignalIsRejectedWithTheServiceText()
        {
            grantLogin();
            mTradeData.msC2StrategyID = "99";
            mAccount.ApplyFill(mES, OrderAction.Buy, 1, TimeInForce.Day);
            Assert.True(waitFor(() => mTradeData.mExtOrdersDataTraded.Count > 0
                && mTradeData.mExtOrdersDataTraded[0].mC2DataOrders[0].meOrderState == OrderState.Rejected));
            Assert.Contains("Unknown system id 99", mTradeData.mExtOrdersDataTraded[0].mC2DataOrders[0].msSyncComment);
        }

        private void holdRemoteLongInPositionMode()
        {
            // The long 3 is put straight into the service, bypassing the account, so the local
            // side starts flat while the remote side holds long 3.
            string sError;
            mService.submitSignal("key-1", "42", "BTO", 3, "@ESH5", "future", "DAY", out sError);
            mManager.meTradingType = TradingType.BasedOnPositions;
            grantLogin();
        }

        /// <summary>
        /// The state a granted login leaves, which the licence server here never grants.
        /// </summary>
        private void grantLogin()
        {
            // Only the status and licence fields are set. No systems are read and no account is
            // rewired, since the constructor already attached the handlers.
            mTradeData.meErrorStatus = eErrorStatus.OK;
            mTradeData.meLicenseType = LicenseStatus.Valid;
        }

        private List<string> signals(int nCount)
        {
            // On timeout the wait gives up quietly and the current list is returned, so a failing
            // assertion shows what did arrive. Called only to wait, its result can be ignored.
            waitFor(() => mService.getSignals("42").Count >= nCount);
            return mService.getSignals("42").Select(s => s.msAction + " " + s.mnQuantity + " " + s.msSymbol + " " + s.msTypeOfSymbol + " " + s.msDuration).ToList();
        }

        // Well within the ten ticks after which an unconfirmed signal raises the alert.
        private static bool waitFor(Func<bool> condition)
        {
            // Polls every 100 ms for up to 20 seconds and returns false on timeout instead of
            // throwing.
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.Elapsed > TimeSpan.FromSeconds(20))
                    return false;
                Thread.Sleep(100);
            }
            return true;
        }
    }
}
