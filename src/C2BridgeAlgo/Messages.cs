/*
 * Enums for order purpose, position direction, license state and trading basis, used as plain
 * labels.
 */
using System.ComponentModel.DataAnnotations;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;

namespace C2BridgeAlgo
{
    public enum OrderPurpose
    {
        /// <summary>
        /// Unknown is set to 99 explicitly, so ToOpen is 0 and ToClose is 1, and an unset value
        /// reads as ToOpen.
        /// </summary>
        ToOpen, ToClose, Unknown = 99
    }
    public enum Direction
    {
        Flat,Long,Short
    }
    public enum LicenseStatus
    {
        NotLicensed, Trial, Valid
    }
    public enum TradingType
    {
        BasedOnPositions, BasedOnExecutions
    }
}
