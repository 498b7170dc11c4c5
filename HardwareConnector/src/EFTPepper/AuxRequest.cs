/*
 * Carries one operation, serialized as its enum name rather than a number, plus an XML parameter
 * string.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using PepperAssembly;

namespace HardwareConnector.EFTPepper;

public class AuxRequest
{
    [JsonConverter(typeof(StringEnumConverter))]
    public PepperOpCodes Operation { get; set; }
    public string XmlAdditionalParameters { get; set; } = string.Empty;
}
