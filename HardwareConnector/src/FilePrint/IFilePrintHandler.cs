/*
 * Contract for file printing: an extension check and printing raw file bytes.
 */
namespace HardwareConnector.FilePrint;

interface IFilePrintHandler
{
    public void Print(byte[] fileData, string fileExt, string printerName, string licenseKey);

    public bool SupportedFileType(string fileExt);
}
