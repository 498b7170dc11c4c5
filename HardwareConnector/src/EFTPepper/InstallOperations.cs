/*
 * Lists install stages under EFTPepper, with Unknown as the default value zero.
 */
namespace HardwareConnector.EFTPepper
{
    public enum InstallOperations
    {
        Unknown,
        BeginInstall,
        PrepareForInstall,
        InstallPepper,
        PostInstallSteps,
        OperationComplete
    }
}
