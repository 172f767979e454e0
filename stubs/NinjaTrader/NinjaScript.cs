// Stand-in of the trading platform's add-on base (NinjaTrader.NinjaScript): the platform that
// loads the add-on sets State and calls these overrides. Only the members the add-on uses.
using System.Windows;

namespace NinjaTrader.NinjaScript
{
    public enum State { SetDefaults, Configure, Terminated }

    public abstract class AddOnBase
    {
        public State State { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }

        protected virtual void OnStateChange() { }
        protected virtual void OnWindowCreated(Window window) { }
        protected virtual void OnWindowDestroyed(Window window) { }
    }
}

namespace NinjaTrader.NinjaScript.AddOns
{
}
