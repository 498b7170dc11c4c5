namespace HardwareConnector.RawPrint;

/// <summary>
/// The returned tuple elements are unnamed, so callers read them as Item1 and Item2.
/// </summary>
public interface IPrintSpooler
{
    (bool, int) SendBytesToPrinter(string szPrinterName, byte[] bytes, int nLength);
}
