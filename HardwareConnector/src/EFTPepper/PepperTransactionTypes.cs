/*
 * Lists EFTPepper transaction kinds with fixed numeric codes; RecoveryTransaction is 0 and so the
 * default value.
 */
namespace HardwareConnector.EFTPepper
{
    public enum PepperTransactionTypes
    {
        RecoveryTransaction = 0,
        PaymentOfGoods = 10,
        VoidPaymentOfGoods = 20,
        Refund = 60,
        VoidRefund = 65,
        ResultRequest = 200
    }
}
