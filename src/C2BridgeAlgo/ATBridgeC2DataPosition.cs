/*
 * Holds one position as C2 reports it, giving direction, size and average price for a C2 symbol
 * and instrument, with instrument type Unknown until set.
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
    public class ATBridgeC2DataPosition
    {
        public Direction meDirection;
        public int       mnQuantity;
        public double    mdAvgPrice;

        public string    msC2Symbol = "";
        public string    msC2Instrument = "";
        public InstrumentType meInstrumentType = InstrumentType.Unknown;

        public ATBridgeC2DataPosition()
        {
        }

    };
}
