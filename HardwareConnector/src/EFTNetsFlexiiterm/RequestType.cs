/*
 * Lists EFTNetsFlexiiterm request kinds: StartTransaction and RequestAbort, then seven kinds whose
 * names end in Result or Committed.
 */
namespace HardwareConnector.EFTNetsFlexiiterm
{
    public enum RequestType
    {
        StartTransaction,
        RequestAbort,
        ReceiptCheckResult,
        CardDataResult,
        GenericConfirmResult,
        PhoneApprovalResult,
        TransactionResultCommitted,
        RecheckReceiptConfirmResult,
        ReceiptDataCommitted
    }
}
