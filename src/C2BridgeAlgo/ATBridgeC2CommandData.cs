/*
 * Bundles one command for the bridge: a command type, the C2 order it acts on and, depending on
 * the constructor, trade context, a quantity and a price. Every constructor except the empty one
 * reads the owning external order's mModifyTime when the command is built and keeps that snapshot
 * in mExtModifyTime.
 */
#pragma warning disable
using System;
using System.Xml.XPath;
using System.Windows;
using System.Windows.Forms;
using NinjaTrader.Cbi;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.DrawingTools;
using NinjaTrader.NinjaScript.AddOns;
using NinjaTrader.Data;
using NinjaTrader.Gui;


namespace C2BridgeAlgo
{
    public class ATBridgeC2CommandData
    {
        internal etCommandType          metCommandType ;
        internal ATBridgeC2DataOrder    mOrderData;

        /// <summary>
        /// Stays 0, and mdPrice stays 0.0, when a constructor without quantity and price is used.
        /// </summary>
        internal int     mnQuantity ;
        internal double  mdPrice ;
        internal DateTime mExtModifyTime ;

        internal ATBridgeTradeData      mTradeData;

        /// <summary>
        /// Leaves every field at its default, including a null mOrderData and mTradeData.
        /// </summary>
        internal ATBridgeC2CommandData()
        {
        }

        internal ATBridgeC2CommandData(etCommandType commandType, ATBridgeC2DataOrder orderData)
        {
            metCommandType = commandType ;
            mOrderData = orderData ;
            // orderData and its mOwnerExtOrderData must both be set, because dereferencing a null
            // one here throws NullReferenceException.
            mExtModifyTime = orderData.mOwnerExtOrderData.mModifyTime;
        }

        internal ATBridgeC2CommandData(etCommandType commandType, ATBridgeC2DataOrder orderData, int nQuantity, double dPrice)
        {
            metCommandType = commandType;
            mOrderData = orderData;
            mExtModifyTime = orderData.mOwnerExtOrderData.mModifyTime;
            mnQuantity = nQuantity ;
            mdPrice = dPrice ;
        }

        /// <summary>
        /// Like the two-argument form, but also records the trade context.
        /// </summary>
        internal ATBridgeC2CommandData(etCommandType commandType, ATBridgeTradeData tradeData, ATBridgeC2DataOrder orderData)
        {
            metCommandType = commandType;
            mTradeData = tradeData;
            mOrderData = orderData;
            mExtModifyTime = orderData.mOwnerExtOrderData.mModifyTime;
        }


        internal ATBridgeC2CommandData(etCommandType commandType, ATBridgeTradeData tradeData, ATBridgeC2DataOrder orderData, int nQuantity, double dPrice)
        {
            metCommandType = commandType;
            mTradeData = tradeData;
            mOrderData = orderData;
            mExtModifyTime = orderData.mOwnerExtOrderData.mModifyTime;
            mnQuantity = nQuantity;
            mdPrice = dPrice;
        }
    }
}
