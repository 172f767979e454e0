/*
 * Builds the connection window as a tab control with one tab per trade data entry of the manager,
 * and adds an empty entry first when the manager has none. Each tab's controls are filled from its
 * entry, and two handlers that capture the entry write back to it. Choosing a system sets the
 * entry's system id. Login copies account, strategy and key into the entry and asks the manager
 * for the key's systems. On success it also checks the licence, moves the position and execution
 * handlers onto the named account and renames the tab.
 */
#region Using declarations
using System;
using System.Windows;
using System.Windows.Controls;
using NinjaTrader.Gui.Tools;
using C2BridgeAlgo;
using NinjaTrader.Cbi;
#endregion


namespace NinjaTrader.Custom.AddOns
{
    /// <summary>
    /// Connection window: one tab per connection of the trade manager, each with the login of that
    /// connection. Built with a null manager, it shows no connection.
    /// </summary>
    public class C2BConnectionWindow : NTWindow
    {
        /// <summary>
        /// Set once in the constructor; every Login handler of every tab calls through it, so all
        /// tabs share one manager.
        /// </summary>
        private ATBridgeMultiTradeManager           mpC2TradeManager        = null;

        public C2BConnectionWindow(ATBridgeMultiTradeManager pC2TradeManager)
        {
            mpC2TradeManager = pC2TradeManager;
            Title = "C2Bridge (Collective2)";

            TabControl tabControl = new TabControl();
            // The tab control gets a factory that holds a reference back to this window.
            TabControlManager.SetFactory(tabControl, new C2BWindowFactory { mWindow = this });
            Content = tabControl;

            // Content is already set, so a null manager leaves an empty tab control rather than no
            // content.
            if (mpC2TradeManager == null)
                return;
            // A first connection is added so that it can be entered, and is saved on exit.
            if (mpC2TradeManager.mTradesData.Count == 0)
                mpC2TradeManager.mTradesData.Add(new ATBridgeTradeData { mpC2TradeManager = mpC2TradeManager });

            // Tabs follow the order of mTradesData, one per entry, including the entry added just
            // above.
            foreach (ATBridgeTradeData tradeData in mpC2TradeManager.mTradesData)
                tabControl.Items.Add(createTabPage(tradeData));
        }

        /// <summary>
        /// Both lambdas below capture tradeData, the controls and tabPage, so each tab edits only
        /// its own entry and header.
        /// </summary>
        private C2BWindowTabPage createTabPage(ATBridgeTradeData tradeData)
        {
            C2BWindowTabPage tabPage = new C2BWindowTabPage();
            tabPage.Header = tradeData.msTabName;
            DependencyObject content = tabPage.Content as DependencyObject;
            // If the content is not a DependencyObject, the tab keeps its header but gets no
            // filled controls and no handlers.
            if (content == null)
                return tabPage;

            ComboBox cbAccount = LogicalTreeHelper.FindLogicalNode(content, "cbAccount") as ComboBox;
            TextBox tbStrategy = LogicalTreeHelper.FindLogicalNode(content, "tbStrategy") as TextBox;
            TextBox tbAPIKey = LogicalTreeHelper.FindLogicalNode(content, "tbAPIKey") as TextBox;
            ComboBox cbSystem = LogicalTreeHelper.FindLogicalNode(content, "cbSystem") as ComboBox;
            Button btnLogin = LogicalTreeHelper.FindLogicalNode(content, "btnLogin") as Button;
            TextBlock tbStatus = LogicalTreeHelper.FindLogicalNode(content, "tbStatus") as TextBlock;

            // The combo lists every platform account by display name, and the entry's saved
            // account name is then selected from them.
            foreach (Account account in Account.All)
                cbAccount.Items.Add(account.DisplayName);
            cbAccount.SelectedItem = tradeData.msNTAccount;
            // A null or empty strategy is shown as msNTStrategyAny, so a Login writes that value
            // back rather than an empty string.
            tbStrategy.Text = string.IsNullOrEmpty(tradeData.msNTStrategy) ? ATBridgeTradeData.msNTStrategyAny : tradeData.msNTStrategy;
            tbAPIKey.Text = tradeData.msC2APIKey;

            // Ids and names are listed at the same index, so the chosen name gives the system id.
            cbSystem.SelectionChanged += (sender, e) =>
            {
                // Items.Clear in the Login handler drops the selection to -1 and raises this
                // event, and the guard keeps that from indexing the id list.
                if (cbSystem.SelectedIndex >= 0)
                    tradeData.msC2StrategyID = tradeData.msC2SStrategyIDs[cbSystem.SelectedIndex];
            };

            btnLogin.Click += (sender, e) =>
            {
                tradeData.msNTAccount = cbAccount.SelectedItem as string;
                tradeData.msNTStrategy = tbStrategy.Text;
                tradeData.msC2APIKey = tbAPIKey.Text;
                // Taken before the systems are read and the list rebuilt, so the earlier choice
                // can still be found. For example, saved "43" with ids ["42","43"] gives index 1.
                // That selects the second name, and the handler above sets the id back to "43".
                string sSavedStrategyID = tradeData.msC2StrategyID;
                // The list below is rebuilt from the entry's names whatever status this returns.
                // Only the steps inside the OK branch depend on it.
                tradeData.meErrorStatus = mpC2TradeManager.readC2Systems(tradeData);

                cbSystem.Items.Clear();
                foreach (string sName in tradeData.msC2SStrategyNames)
                    cbSystem.Items.Add(sName);
                // The saved system stays chosen when the key still lists it, else the first one.
                int nIndex = tradeData.msC2SStrategyIDs.IndexOf(sSavedStrategyID);
                cbSystem.SelectedIndex = nIndex >= 0 ? nIndex : (cbSystem.Items.Count > 0 ? 0 : -1);

                // The licence request, account rewiring, tab rename, start time and cache reset
                // happen only when the login status is OK.
                if (tradeData.meErrorStatus == eErrorStatus.OK)
                {
                    mpC2TradeManager.executeOutputCommandGetLicense(tradeData);

                    // Handlers come off the old account first. Without this, a second Login would
                    // leave the old account still feeding this entry. Logging in twice on the same
                    // account would also call each handler twice per event.
                    if (tradeData.mNTAccount != null)
                    {
                        tradeData.mNTAccount.PositionUpdate -= tradeData.OnPositionUpdate;
                        tradeData.mNTAccount.ExecutionUpdate -= tradeData.OnExecutionUpdate;
                    }
                    tradeData.mNTAccount = mpC2TradeManager.getAccountFromName(tradeData.msNTAccount);
                    // A name that gives no account leaves mNTAccount null and no handlers
                    // attached.
                    if (tradeData.mNTAccount != null)
                    {
                        tradeData.mNTAccount.PositionUpdate += tradeData.OnPositionUpdate;
                        tradeData.mNTAccount.ExecutionUpdate += tradeData.OnExecutionUpdate;
                    }
                    tradeData.msTabName = tradeData.msNTAccount;
                    tabPage.Header = tradeData.msTabName;
                    tradeData.mStartTime = DateTime.Now;
                    mpC2TradeManager.resetCommandDataCache();
                }

                // Written on every click, so a failed login also shows its status next to the
                // licence fields as they stand.
                tbStatus.Text = string.Format("Status: {0}   Licence: {1} {2}   {3}", tradeData.meErrorStatus,
                    tradeData.meLicenseType, tradeData.msLicenseExpiry, tradeData.msAutoLaunchURL);
            };
            return tabPage;
        }
    }
}
