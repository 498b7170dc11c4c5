/*
 * Lists EFTMock request kinds, including two separate cancel kinds, RequestCancel and ForceCancel.
 */
namespace HardwareConnector.EFTMock
{
    public enum RequestType
    {
        Transaction,
        BalanceEnquiry,
        Open,
        Close,
        Lookup,
        Reprint,
        VerifySetup,
        RequestCancel,
        ForceCancel,
        Void
    }
}
