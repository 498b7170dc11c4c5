namespace HardwareConnector.RawPrint;

/// <summary>
/// Returns whether the bytes were sent and, on failure, the last Win32 error code.
/// </summary>
public interface IPrintSpooler
{
    (bool success, int errorCode) SendBytesToPrinter(string szPrinterName, byte[] bytes, int nLength);
}
