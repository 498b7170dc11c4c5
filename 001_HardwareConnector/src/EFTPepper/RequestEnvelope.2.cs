using System.ComponentModel;
using Newtonsoft.Json;

namespace HardwareConnector.EFTPepper;

public partial class RequestEnvelope
{
    [JsonProperty("LogLevel")]
    [DefaultValue(LogLevel.Error)]
    [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    public LogLevel LogLevel { get; set; } = LogLevel.Error;
    [JsonProperty("PepperReceiptEncoding", Required = Required.Default)]
    [DefaultValue("ISO8859_1")]
    public string PepperReceiptEncoding { get; set; } = "ISO8859_1";
    [JsonProperty("CashDrawer", Required = Required.Default)]
    [DefaultValue("Microsoft")]
    [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    public CashDrawerType CashDrawer { get; set; } = CashDrawerType.Microsoft;
    [JsonProperty("LogOutputPath", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore, DefaultValueHandling = DefaultValueHandling.Ignore)]
    public string LogOutputPath { get; set; } = string.Empty;
    public InstallRequest? InstallRequest { get; set; }
    public StartWorkshiftRequest? StartWorkshiftRequest { get; set; }
    public TransactionRequest? TransactionRequest { get; set; }
    public TellerInputRequest? TellerResponse { get; set; }
}
