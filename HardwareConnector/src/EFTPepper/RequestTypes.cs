/*
 * Lists the EFTPepper request kinds, from connection check through install and display update.
 */
namespace HardwareConnector.EFTPepper
{
    public enum RequestTypes
    {
        VerifyHwcConnection,
        StartWorkshift,
        EndWorkshift,
        Transaction,
        AuxiliaryOperation,
        InstallPepper,
        UpdateDisplay
    }
}
