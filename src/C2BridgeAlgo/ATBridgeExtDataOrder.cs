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
    /// <summary>
    /// A local platform order together with the remote orders made for it and the remote state
    /// found during startup sync.
    /// </summary>
    public class ATBridgeExtDataOrder
    {
        public string    msID = "";
        public DateTime  mTime;
        public DateTime  mExpiry;
        public DateTime  mModifyTime;
        public int       mnQuantity;
        public int       mnQuantityRemaining ;
        /// <summary>
        /// Starts at zero, separate from the ordered and remaining quantities.
        /// </summary>
        public int       mnQuantityPosition  = 0;
        public string    msInstrument = "";
        public InstrumentType meInstrumentType = InstrumentType.Unknown;
        public OrderAction    meOrderAction;
        public OrderPurpose   meOrderPurpose = OrderPurpose.Unknown ;
        public double    mdPrice;
        public OrderType meOrderType = OrderType.Unknown;
        public OrderState meOrderState = OrderState.Unknown;
        public string    msOCO = "";
        public TimeInForce   meTIF ;
        public string    msAccount = "";
        public int       mnBridgeXMLDatabaseID = 0;
        public string    msBridgeSource = "";
        public string    msSyncComment = ""; // when an expect C2 update arrives from normal Sync, so any delayed fill C2 updates do not look new
        public int       mnSyncState;
        public DateTime  mC2Time;   // reflects current C2 order status during order Sync at startup

        public int       mnC2Quantity;  // reflects current C2 order status during order Sync at startup
        public double    mdC2Price;   // reflects current C2 order status during order Sync at startup
        public OrderState meC2OrderState = OrderState.Unknown;    // reflects current C2 order status during order Sync at startup   
        /// <summary>
        /// Remote orders raised for this local order; each should point back here through
        /// mOwnerExtOrderData.
        /// </summary>
        public List<ATBridgeC2DataOrder> mC2DataOrders = new List<ATBridgeC2DataOrder>();
        public bool                      mbUpdated = false;

        public ATBridgeExtDataOrder()
        {
        }

        /// <summary>
        /// Copies only the fields that can change over an order's life and sets mbUpdated when at
        /// least one differed. Identity, instrument, action, type, OCO and TIF are left alone.
        /// Prices are compared exactly, so even a tiny difference counts as an update.
        /// </summary>
        public void copyFrom(ATBridgeExtDataOrder src)
        {
            // Cleared first so the flag reports only this call; an earlier, unhandled change is
            // lost if nothing differs now.
            mbUpdated = false;
            if (this.mExpiry != src.mExpiry)
            {
                this.mExpiry = src.mExpiry;
                mbUpdated = true;
            }
            if (this.mnQuantity != src.mnQuantity)
            {
                this.mnQuantity = src.mnQuantity;
                mbUpdated = true;
            }
            if (this.mnQuantityRemaining != src.mnQuantityRemaining)
            {
                this.mnQuantityRemaining = src.mnQuantityRemaining;
                mbUpdated = true;
            }
            if (this.mdPrice != src.mdPrice)
            {
                this.mdPrice = src.mdPrice;
                mbUpdated = true;
            }
            if (this.meOrderState != src.meOrderState)
            {
                this.meOrderState = src.meOrderState;
                mbUpdated = true;
            }
            if (this.meOrderPurpose != src.meOrderPurpose)
            {
                this.meOrderPurpose = src.meOrderPurpose;
                mbUpdated = true;
            }
        }
     }
}
