/*
 * Two plain holders of platform data, one for an execution and one for a position. Each carries
 * mbUpdateNeeded to flag a pending change.
 */
#pragma warning disable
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
     public class ATBridgeExtDataExecution
    {
        /// <summary>
        /// Defaults to Flat, so a new execution reads as no position until filled in.
        /// </summary>
        public MarketPosition   meMarketPosition = MarketPosition.Flat;
        public int              mnQuantity;
        public int              mnPosition;
        public string           msExecutionId = "";
        public bool             mbIsEntry;
        public bool             mbIsExit;
        public OrderAction      meOrderAction;
        public TimeInForce      meTimeInForce;
        public Instrument       mInstrument;
        public bool             mbUpdateNeeded;

        public ATBridgeExtDataExecution()
        {
        }
    };

    public class ATBridgeExtDataPosition
    {
        /// <summary>
        /// Defaults to Flat, as in the execution holder above.
        /// </summary>
        public MarketPosition   meMarketPosition = MarketPosition.Flat;
        public int              mnQuantity;
        public Instrument       mInstrument;
        public bool             mbUpdateNeeded;

        public ATBridgeExtDataPosition()
        {
        }
    };
}
