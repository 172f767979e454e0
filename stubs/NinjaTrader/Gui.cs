// Stand-in of the trading platform's windows and tabs (NinjaTrader.Gui and the namespaces beside
// it). The platform provides these; they are WPF, so they only compile here. Only the members the
// add-on uses.
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Xml.Linq;

namespace NinjaTrader.Gui
{
    public class ControlCenter : NinjaTrader.Gui.Tools.NTWindow
    {
    }
}

namespace NinjaTrader.Gui.Tools
{
    public class NTWindow : Window
    {
        public object FindFirst(string name)
        {
            return LogicalTreeHelper.FindLogicalNode(this, name);
        }
    }

    public class NTMenuItem : MenuItem
    {
    }

    public abstract class NTTabPage : TabItem
    {
        public virtual void Cleanup() { }
        protected abstract string GetHeaderPart(string variable);
        protected abstract void Restore(XElement element);
        protected abstract void Save(XElement element);

        public void RefreshHeader()
        {
            Header = GetHeaderPart(Header as string);
        }

        /// <summary>
        /// Opens an embedded resource of the add-on's assembly by its name.
        /// </summary>
        protected Stream GetManifestResourceStream(string name)
        {
            return GetType().Assembly.GetManifestResourceStream(name);
        }
    }

    public interface INTTabFactory
    {
        NTWindow CreateParentWindow();
        NTTabPage CreateTabPage(string typeName);
        NTTabPage CreateTabPage(string typeName, bool isNewWindow);
    }

    public static class TabControlManager
    {
        public static readonly DependencyProperty FactoryProperty =
            DependencyProperty.RegisterAttached("Factory", typeof(INTTabFactory), typeof(TabControlManager));

        public static void SetFactory(TabControl tabControl, INTTabFactory factory)
        {
            tabControl.SetValue(FactoryProperty, factory);
        }
    }
}

namespace NinjaTrader.Gui.Chart
{
}

namespace NinjaTrader.Gui.NinjaScript
{
}

namespace NinjaTrader.Core
{
    public static class Globals
    {
        public static Dispatcher RandomDispatcher
        {
            get { return Application.Current.Dispatcher; }
        }
    }
}

namespace NinjaTrader.Data
{
    public class BarsPeriod
    {
    }
}

namespace NinjaTrader.Tools
{
}
