#pragma warning disable
using System;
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
    /// One remote order placed on behalf of a local order; several may hang off the same local
    /// order in its mC2DataOrders list.
    /// </summary>
    public class ATBridgeC2DataOrder
    {
        /// <summary>
        /// Keep this in step with msID; cancels look the order up by this value, so an empty Guid
        /// leaves nothing to cancel against.
        /// </summary>
        public string    msGuid = ""; // this order's unique C2 Guid used in C2 order lookups such as cancels.  also mOrderData.mnOCAID tells us latest Guid
        public string    msID = "";
        public DateTime  mTime;
        public DateTime  mExpiry;
        public int       mnQuantity;
        public int       mnQuantityRemaining ;
        public string    msInstrument = "";
        public InstrumentType meInstrumentType = InstrumentType.Unknown;
        public OrderAction    meOrderAction ;
        public OrderPurpose   meOrderPurpose = OrderPurpose.Unknown ;
        public OrderType      meOrderType = OrderType.Unknown;
        public double    mdPrice;
        public OrderState meOrderState = OrderState.Unknown;
        public string    msOCO = "";
        public TimeInForce   meTIF ;
        public string       msC2Symbol = "";
        public string       msC2Instrument = "";  // C2 symbol - symbol@market
        /// <summary>
        /// Zero means no remote OCA id has been assigned yet.
        /// </summary>
        public ulong     mnC2OCAID = 0;        // ATBridge always uses C2 OCAIDs, except for deleting from database.xml file
        public int       mnBridgeXMLDatabaseID = 0; // each Order signifies entry of order into Databse XML Manager
        public string    msBridgeSource = "";
        /// <summary>
        /// Compared against incoming remote updates so that a fill already expected by the sync
        /// step is not treated as new.
        /// </summary>
        public string       msSyncComment = ""; // when an expect C2 update arrives from normal Sync, so any delayed fill C2 updates do not look new
                                  // ExtOrder may be out of sync with C2 Contracts, and
                                  // need to allow for sending C2 command to fix ExtOrder
        public bool         mbUpdated = false;

        /// <summary>
        /// Set before building any ATBridgeC2CommandData from this order, since those constructors
        /// read its modify time and throw if this is null.
        /// </summary>
        public ATBridgeExtDataOrder mOwnerExtOrderData = null ;  // Parent External Order

        public ATBridgeC2DataOrder()
        {
        }

        /// <summary>
        /// Field-by-field copy; the owner reference is shared with the source, not duplicated, so
        /// both copies point at the same local order.
        /// </summary>
        public ATBridgeC2DataOrder(ATBridgeC2DataOrder src)
        {
            msGuid = src.msGuid ;
            msID = src.msID ;
            mTime = src.mTime ;
            mExpiry = src.mExpiry ;
            mnQuantity = src.mnQuantity ;
            mnQuantityRemaining = src.mnQuantityRemaining ;
            msInstrument = src.msInstrument ;
            meInstrumentType = src.meInstrumentType ;
            meOrderAction = src.meOrderAction ;
            meOrderPurpose = src.meOrderPurpose ;
            meOrderType = src.meOrderType ;
            mdPrice = src.mdPrice ;
            meOrderState = src.meOrderState;
            msOCO = src.msOCO;
            meTIF = src.meTIF ;
            msC2Symbol = src.msC2Symbol;
            msC2Instrument = src.msC2Instrument ;
            mnC2OCAID = src.mnC2OCAID;
            mnBridgeXMLDatabaseID = src.mnBridgeXMLDatabaseID;
            msBridgeSource = src.msBridgeSource;
            msSyncComment = src.msSyncComment;
            mbUpdated = src.mbUpdated ;
            mOwnerExtOrderData = src.mOwnerExtOrderData;
        }

     }
}
