/*
 * Enums for order command kinds and error outcomes, each starting with a neutral zero value.
 */
using System.Collections.Concurrent;

namespace C2BridgeAlgo
{
    public enum etCommandType { None, CreateOrder,ModifyOrder,CancelOrder }
    public enum eErrorStatus { OK, UnknownError, LoginNoConnection, LoginInvalidAPIKey, LoginInvalidStrategyID, LoginInvalidLicense }
}
