/*
 * Lists the steps and outcomes of an auxiliary operation under EFTPepper.
 */
namespace HardwareConnector.EFTPepper
{
    public enum AuxiliaryOperations
    {
        BeginAuxiliary,
        PerformOperation,
        Success,
        Failure,
        AuxiliaryComplete
    }
}
