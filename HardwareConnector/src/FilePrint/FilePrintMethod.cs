/*
 * Two file print methods; OSFileHandler is value zero, the default.
 */
namespace HardwareConnector.FilePrint;

public enum FilePrintMethod
{
    OSFileHandler,
    Spire
}
