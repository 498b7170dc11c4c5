/*
 * Lists EFTNetsBaxi request kinds; RequestAbort has no matching reply kind.
 */
namespace HardwareConnector.EFTNetsBaxi
{
    public enum RequestType
    {
        Transaction,
        Open,
        Close,
        GetLastResult,
        Administration,
        RequestAbort
    }
}
