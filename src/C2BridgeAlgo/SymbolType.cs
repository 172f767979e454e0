/*
 * Lists instrument categories, each fixed to an explicit integer value.
 */
namespace C2BridgeAlgo
{
    public enum SymbolType
    {
        /// <summary>
        /// Futures is zero, so it is the enum's default value.
        /// </summary>
        Futures = 0,
        Forex = 1,
        Stocks = 2,
        Options = 3,
    }
}
