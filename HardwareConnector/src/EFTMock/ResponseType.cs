/*
 * Lists EFTMock reply kinds; it has no cancel kinds but adds UpdateDisplay.
 */
namespace HardwareConnector.EFTMock
{
    public enum ResponseType
    {
        Transaction,
        BalanceEnquiry,
        Open,
        Close,
        Lookup,
        Reprint,
        VerifySetup,
        UpdateDisplay,
        Void
    }
}
