/*
 * A NinjaTrader add-on that starts the bridge when configured, stops it on termination, and adds a
 * Control Center Tools menu entry that opens a connection window. startBridge creates a data
 * folder under the user's application data and a trade manager with running timers. The first
 * click with an empty record list loads connection records from the settings file, and endBridge
 * stops the timers and writes those records back. The click handler relies on startBridge having
 * set the shared manager field. C2BWindowTabPage takes its content from an embedded XAML resource,
 * and C2BWindowFactory creates the parent window.
 */
#region Using declarations
using System.Windows;
using NinjaTrader.NinjaScript;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Tools;
using System.Windows.Controls;
using System;
using System.IO;
using NinjaTrader.Core;
using C2BridgeAlgo;
using NinjaTrader.Cbi;
using System.Xml.Linq;
using NinjaTrader.Data;
#endregion


namespace NinjaTrader.Custom.AddOns
{
    public class C2Bridge : AddOnBase
    {
        /// <summary>
        /// Kept so OnWindowDestroyed can detach the click handler and remove the same item.
        /// </summary>
        private	NTMenuItem			               mpC2MenuItem             = null;
        private NTMenuItem			                existingMenuItem		= null;
        private ATBridgeMultiTradeManager           mpC2TradeManager        = null;
        /// <summary>
        /// Set in startBridge and reused by checkFolder, including when endBridge runs.
        /// </summary>
        private string                              msAppDataPath           = "";

        protected override void OnStateChange()
        {
            if (State == State.SetDefaults)
            {
                Description							= "NinjaTrader 8 Add-On";
                Name								= "C2Bridge";
            }
            else if (State == State.Configure)
            {
                // Configure starts the bridge and Terminated saves and stops it, so these two
                // calls bracket the manager's lifetime.
                startBridge();
            }
            else if (State == State.Terminated)
            {
                endBridge();
            }
        }

        protected override void OnWindowCreated(Window window)
        {
            // Only the Control Center window gets the menu entry.
            if (!(window is ControlCenter cc))
                return;

            existingMenuItem = cc.FindFirst("ControlCenterMenuItemTools") as NTMenuItem;

            if (existingMenuItem == null) 
                return;

            mpC2MenuItem = new NTMenuItem
            {
                Header = "C2Bridge (Collective2)",
                Style = Application.Current.TryFindResource("MainMenuItem") as Style
            };
            // Inserted seven places before the end of the Tools items; with 20 items it lands at
            // index 13.
            existingMenuItem.Items.Insert(existingMenuItem.Items.Count - 7, mpC2MenuItem);
            mpC2MenuItem.Click  += mpC2MenuItem_Click;
        }

        protected override void OnWindowDestroyed(Window window)
        {
            if (mpC2MenuItem == null || !(window is ControlCenter)) 
                return;

            // Removal happens only while the item is still in the menu, so a repeated destroy does
            // nothing.
            if (existingMenuItem == null || !existingMenuItem.Items.Contains(mpC2MenuItem)) 
                return;
            mpC2MenuItem.Click -= mpC2MenuItem_Click;
            existingMenuItem.Items.Remove(mpC2MenuItem);
            mpC2MenuItem = null;
        }

        private void mpC2MenuItem_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Records are loaded only while the list is empty, so edits made in the window are
                // not overwritten by later clicks. Each loaded record then gets a back-reference
                // to the manager.
                if (mpC2TradeManager.mTradesData.Count == 0)
                {
                    ATBridgeXMLFiler.getC2ConnectionData(
                                   mpC2TradeManager.mTradesData,
                                   ATBridgeMultiTradeManager.msFilePathNameBridgeSettings);

                    foreach (var acct in mpC2TradeManager.mTradesData)
                    {
                        acct.mpC2TradeManager = mpC2TradeManager; // Add a reference to the TradeManager, which has a reference to Add on.
                    }
                }

                // The window is created asynchronously on NinjaTrader's dispatcher, so the click
                // returns at once.
                Globals.RandomDispatcher.BeginInvoke(new Action(() =>
                {
                    var window = new C2BConnectionWindow(mpC2TradeManager);
                    window.Show();
                }));
            }
            catch (SystemException ex)
            {
                ATBridgeMultiTradeManager.showException(ex);
                MessageBox.Show(ex.Message, "C2Bridge");
            }
        }

        //------------------------------
        //--- Private bridge functions
        //------------------------------
        private void startBridge()
        {
            try
            {
                // Set folder to store files
                msAppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\C2BridgeNT8\Data";
                // The manager is created only if the folder exists after this, otherwise
                // mpC2TradeManager stays null.
                checkFolder();

                if (!Directory.Exists(msAppDataPath)) return;

                mpC2TradeManager = new ATBridgeMultiTradeManager(this, msAppDataPath + @"\"); // has to be full path
                mpC2TradeManager.startTimers();
            }
            catch (Exception ex)
            {
                 ATBridgeMultiTradeManager.showException(ex);
            }
        }

        private void endBridge()
        {
            try
            {
                if (mpC2TradeManager != null)
                {
                    mpC2TradeManager.stopTimers();
                    // Saving only happens when records exist, so an empty list never overwrites
                    // the file. checkFolder recreates the folder if it is missing.
                    if (mpC2TradeManager.mTradesData.Count > 0)
                    {
                        checkFolder();
                        ATBridgeXMLFiler.setC2ConnectionData(
                            mpC2TradeManager.mTradesData, ATBridgeMultiTradeManager.msFilePathNameBridgeSettings);
                    }
                }
                // Reached only when stopping and saving succeed, so a later Terminated call does
                // nothing.
                mpC2TradeManager = null;
            }
            catch (Exception ex)
            {
                ATBridgeMultiTradeManager.showException(ex);
            }
        }

        internal void checkFolder()
        {
            if (!Directory.Exists(msAppDataPath))
                Directory.CreateDirectory(msAppDataPath);
        }
    }

    /// <summary>
    /// Restore and Save are empty, so nothing from this tab is stored in the workspace.
    /// </summary>
    public class C2BWindowTabPage : NTTabPage
    {
        private	Instrument	                instrument;
 
        public C2BWindowTabPage()
        {
            Content		= LoadXaml();
        }

        public override void Cleanup()
        {}

        protected override string GetHeaderPart(string variable){return variable;}

        protected override void Restore(XElement element){}
        protected override void Save(XElement element){}

        public Instrument Instrument
        {
            get { return instrument; }
            set
            {
                instrument = value;
                // Setting the instrument redraws the tab header.
                RefreshHeader();
            }
        }

        public BarsPeriod BarsPeriod  { get; set; }

        /// <summary>
        /// Returns null, leaving the tab empty, when the resource is missing, its root is not a
        /// Page, its content is not a DependencyObject, or loading throws.
        /// </summary>
        private DependencyObject LoadXaml()
        {
            try
            {
                using (var stream = GetManifestResourceStream("AddOns.C2BridgeConnWndTabContent.xaml"))
                {
                    if (stream == null) return null;
                    if (!(System.Windows.Markup.XamlReader.Load(stream) is Page page)) return null;
                    if (!(page.Content is DependencyObject content)) return null;
                    return content;
                }
            }
            catch (Exception)
            {
               return null;
            }
        }
    }

    /// <summary>
    /// CreateParentWindow passes no trade manager, and both CreateTabPage overloads return null, so
    /// this factory creates no tabs.
    /// </summary>
    public class C2BWindowFactory : INTTabFactory
    {
        internal  C2BConnectionWindow  mWindow;

        public NTWindow CreateParentWindow()         { return new C2BConnectionWindow(null); }
        public NTTabPage CreateTabPage(string typeName) { return null; }
        public NTTabPage CreateTabPage(string typeName, bool b) { return null; }
    }
}
