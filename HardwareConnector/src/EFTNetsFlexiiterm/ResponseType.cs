/*
 * Lists EFTNetsFlexiiterm reply kinds, ten in all, four of whose names begin with Request.
 */
namespace HardwareConnector.EFTNetsFlexiiterm
{
    public enum ResponseType
    {
        TransactionResult,
        TransactionCompleted,
        ReceiptData,
        ReceiptCheck,
        CardData,
        DisplayUpdate,
        RequestPhoneApproval,
        RequestGenericConfirm,
        RequestGenericMessage,
        RequestMissingReceiptRecheck
    }
}
