/*
 * Lists two log levels; Normal is the default, having value zero.
 */
namespace HardwareConnector.EFTPepper
{
    public enum LogLevel
    {
        Normal,
        Verbose
    }
}
