/*
 * Reads and writes the bridge settings file as XML: a C2Settings root holding C2ConnectionData
 * elements, each with Itemlist children that carry Name and Value attributes. The constructor
 * loads the document in read or write mode. A call to close must follow, which releases the reader
 * or, in write mode, saves the document back to the same path. getC2ConnectionData turns each
 * C2ConnectionData element into one trade record in the caller's list, and setC2ConnectionData
 * replaces the whole C2Settings content with one element per record. Exceptions in the constructor
 * and in all three methods are passed to ATBridgeMultiTradeManager.showException instead of being
 * thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Xml;

namespace C2BridgeAlgo
{ 
public class ATBridgeXMLFiler
    {
        /// <summary>
        /// Used both to load and, in write mode, as the target of the save in close.
        /// </summary>
        private string                          msFileName = "";
        private XmlDocument                     mDoc;
        /// <summary>
        /// Only set in read mode when the file exists; it stays open after loading until close
        /// releases it.
        /// </summary>
        private XmlTextReader                   mXmlTextReader;
        /// <summary>
        /// Fixed in the constructor; it decides whether close saves the document or only releases
        /// the reader.
        /// </summary>
        private bool                            mbOpenForRead;

        public ATBridgeXMLFiler(string filePath, bool bOpenForRead)
        {
            msFileName = filePath;
            mbOpenForRead = bOpenForRead;
            try
            {
                // Create XMLDocument
                mDoc = new XmlDocument();
                // With no resolver, external DTDs or entities referenced by the file are not
                // fetched while loading.
                mDoc.XmlResolver = null;
                if (mbOpenForRead)
                {
                    // A missing file leaves mDoc as an empty document with no root, so a later
                    // search for C2Settings finds nothing and the read yields an empty list.
                    if (File.Exists(msFileName) == false)
                        return;
                    // Let XmlTextReader handle Namespace issue - it should be ignored.
                    mXmlTextReader = new XmlTextReader(msFileName);
                    mXmlTextReader.XmlResolver = null;
                    mDoc.Load(mXmlTextReader);
                }
                else
                {
                    // Create a new Document if not exists
                    if (File.Exists(msFileName))
                        mDoc.Load(msFileName);
                    else
                    {
                        // A new file gets only the declaration here; setC2ConnectionData then
                        // appends the C2Settings root after it.
                        XmlDeclaration declaration = mDoc.CreateXmlDeclaration("1.0", "utf-8", null);
                        mDoc.AppendChild(declaration);
                    }
                }
            }
            catch (Exception ex)
            {
                // The error is reported and swallowed, so the object can still exist with an empty
                // or partly loaded document.
                ATBridgeMultiTradeManager.showException(ex, true);
            }
        }

        // Closes the File and Saves Data if Opened for Write
        public void close()
        {
            try
            {
                if (mbOpenForRead)
                {
                    if (mXmlTextReader != null)
                        mXmlTextReader.Close();
                    mXmlTextReader = null;
                }
                else //Write Mode
                {
                    // Writes the whole document back over the file at msFileName.
                    mDoc.Save (msFileName);
                }
                // Dropping the document means the object cannot be used again after close.
                mDoc = null;
            }
            catch (Exception ex)
            {
                ATBridgeMultiTradeManager.showException(ex, true);
            }
        }


        /// <summary>
        /// The caller's list is cleared first, so a missing file or missing root gives an empty
        /// list. Each C2ConnectionData child yields one record in document order, even when none of
        /// its items match. For example, &lt;Itemlist Name="C2SystemId" Value="123"/&gt; sets
        /// msC2StrategyID to "123", and an item without Value leaves the field unchanged.
        /// </summary>
        public static void getC2ConnectionData(List<ATBridgeTradeData> tradesData, string sConfigFileName)
        {
            ATBridgeXMLFiler xmlFiler = null;
            try
            {
                ATBridgeTradeData trade = null;
                tradesData.Clear();

                xmlFiler = new ATBridgeXMLFiler(sConfigFileName, true);
                XmlAttribute attr = null;
                // A path relative to the document node matches only a root element named
                // C2Settings.
                XmlNode C2Settings = xmlFiler.mDoc.SelectSingleNode("C2Settings");
                if (C2Settings != null)
                {
                    // Start for each C2ConnectionData
                    foreach (XmlNode connectionNode in C2Settings.ChildNodes)
                    {
                        // Whitespace, comments and other elements under the root are skipped
                        // without creating a record.
                        if (connectionNode == null || connectionNode.Name != "C2ConnectionData") continue;
                        trade = new ATBridgeTradeData();
                        // Start for each Itemlist
                        foreach (XmlNode node in connectionNode.ChildNodes)
                        {
                            // Text and comment nodes, and Itemlist entries without a Name
                            // attribute, are ignored. Unknown names fall through the checks below
                            // and are ignored as well.
                            if (node.Attributes == null || (attr = node.Attributes["Name"]) == null) continue;
                            // Switch depending on Name Attribute
                            if (attr.Value == "NTAccount")
                            {
                                if ((attr = node.Attributes["Value"]) != null)
                                    trade.msNTAccount = attr.Value;
                                continue; // ==> next node
                            }
                            else if (attr.Value == "NTStrategy")
                            {
                                if ((attr = node.Attributes["Value"]) != null)
                                    trade.msNTStrategy = attr.Value;
                                continue; // ==> next node
                            }
                            else if (attr.Value == "C2APIKey")
                            {
                                if ((attr = node.Attributes["Value"]) != null)
                                    trade.msC2APIKey = attr.Value;
                                continue; // ==> next node
                            }
                            else if (attr.Value == "C2SystemId")
                            {
                                if ((attr = node.Attributes["Value"]) != null)
                                    trade.msC2StrategyID = attr.Value;
                                continue; // ==> next node
                            }
                        }  // End next  foreach (XmlNode node in connectionNode.ChildNodes)
                        // add it to list
                        tradesData.Add(trade);
                    }
                }
                xmlFiler.close();
            }
            catch (Exception ex)
            {
                ATBridgeMultiTradeManager.showException(ex, true);
                // The reader is closed on this path too, so the file is not held open.
                if (xmlFiler != null)
                    xmlFiler.close();
            }
        }

        /// <summary>
        /// Opens in write mode, so any existing file is loaded and everything outside C2Settings is
        /// kept. Only the root's content is rebuilt from tradesData, and close saves it.
        /// </summary>
        public static void setC2ConnectionData(List<ATBridgeTradeData> tradesData, string sConfigFileName)
        {
            // The order here fixes both the Itemlist order in the file and the index into data.
            // For example, index 3 pairs the name C2SystemId with msC2StrategyID.
            List<string> parm = new List<string>();
            parm.Add("NTAccount"); //0
            parm.Add("NTStrategy"); //1
            parm.Add("C2APIKey"); //2
            parm.Add("C2SystemId"); //3

            // Prefilled with one empty string per name, so indices 0 to 3 exist before each
            // trade's values are assigned.
            List<string> data = new List<string>();
            for (int i = 0, n = parm.Count; i < n; i++)
                data.Add("");

            try
            {
                ATBridgeXMLFiler xmlFiler = new ATBridgeXMLFiler(sConfigFileName, false);
                XmlAttribute attr = null;
                XmlNode C2Settings = xmlFiler.mDoc.SelectSingleNode("C2Settings");
                if (C2Settings == null)
                {
                    C2Settings = xmlFiler.mDoc.CreateElement("C2Settings");
                    xmlFiler.mDoc.AppendChild(C2Settings);
                }
                if (C2Settings != null)
                {
                    // Clears all existing children and attributes of the root, so the file ends up
                    // holding exactly the records in tradesData. An empty list leaves an empty
                    // root.
                    C2Settings.RemoveAll();
                    foreach (var trade in tradesData)
                    {
                        data[0] = trade.msNTAccount;
                        data[1] = trade.msNTStrategy;
                        data[2] = trade.msC2APIKey;
                        data[3] = trade.msC2StrategyID;

                        XmlNode connectionNode = xmlFiler.mDoc.CreateElement("C2ConnectionData");
                        if (connectionNode != null)
                        {
                            for (int i = 0, n = parm.Count; i < n; i++) // etc. NTAccount, NTStrategy, ...
                            {
                                XmlNode node = xmlFiler.mDoc.CreateElement("Itemlist");
                                if (node != null)
                                {
                                    attr = xmlFiler.mDoc.CreateAttribute("Name");
                                    attr.Value = parm[i];
                                    node.Attributes.Append(attr);
                                    // The Value attribute is appended empty, then looked up by
                                    // name and given the field value for index i.
                                    attr = xmlFiler.mDoc.CreateAttribute("Value");
                                    node.Attributes.Append(attr);
                                    if ((attr = node.Attributes["Value"]) != null)
                                        attr.Value = data[i];

                                    connectionNode.AppendChild(node);
                                }
                            }
                            C2Settings.AppendChild(connectionNode);
                        }
                    }
                }
                
                xmlFiler.close();
            }
            catch (Exception ex)
            {
                ATBridgeMultiTradeManager.showException(ex, true);
            }
        }
    }
}
