/*
 * Lists the two end-of-workshift operations under EFTPepper: begin and abort.
 */
namespace HardwareConnector.EFTPepper
{
    public enum EndWorkshiftOperations
    {
        BeginEndWorkshift,
        AbortEndWorkshift
    }
}
