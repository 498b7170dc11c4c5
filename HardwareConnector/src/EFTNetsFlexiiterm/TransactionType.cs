/*
 * Lists whether a transaction is left open or forced online or offline.
 */
namespace HardwareConnector.EFTNetsFlexiiterm
{
    public enum TransactionType
    {
        NotForced,
        ForcedOnline,
        ForcedOffline
    }
}
