/*
 * Lists EFTNetsBaxi reply kinds; DisplayUpdate has no matching request kind.
 */
namespace HardwareConnector.EFTNetsBaxi
{
    public enum ResponseType
    {
        Transaction,
        Open,
        Close,
        GetLastResult,
        Administration,
        DisplayUpdate
    }
}
