/*
 * Holds the close and end-of-day receipt texts, both empty by default.
 */
using Newtonsoft.Json;

namespace HardwareConnector.EFTPepper;

public class EndWorkshiftResponse
{
    public string CloseReceipt       { get; set; } = string.Empty;
    public string EndOfDayReceipt    { get; set; } = string.Empty;
}
