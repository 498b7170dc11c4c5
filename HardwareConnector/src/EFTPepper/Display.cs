/*
 * Describes a display update, with its type serialized by enum name and defaulting to
 * UpdateDisplay.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace HardwareConnector.EFTPepper;

public class Display
{
    [JsonConverter(typeof(StringEnumConverter))]
    public ResponseTypes Type    { get; set; } = ResponseTypes.UpdateDisplay;
    public string        Message { get; set; } = string.Empty;
}
