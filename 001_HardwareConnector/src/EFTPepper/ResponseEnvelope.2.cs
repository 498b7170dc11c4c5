using System.ComponentModel;
using Newtonsoft.Json;
using Serilog;

namespace HardwareConnector.EFTPepper;

public class ResponseEnvelope
{
    public void SetLastOperation(string operation)
    {
        LastOperation = operation;
        Log.Information($"Operation [{LastOperation}]: returned with result code: {ResultCode}");
    }
    [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    public ResponseTypes Type { get; set; } = ResponseTypes.StartWorkshiftComplete;
    [JsonProperty(Required = Required.Default)]
    [DefaultValue("")]
    public string LastOperation { get; set; } = "";
    public int ResultCode { get; set; } = -998;
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore, DefaultValueHandling = DefaultValueHandling.Ignore)]
    public string ResultString { get; set; } = string.Empty;
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore, DefaultValueHandling = DefaultValueHandling.Ignore)]
    public InstallResponse? InstallResponse { get; set; }
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore, DefaultValueHandling = DefaultValueHandling.Ignore)]
    public StartWorkshiftResponse? StartWorkshiftResponse { get; set; }
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore, DefaultValueHandling = DefaultValueHandling.Ignore)]
    public TransactionResponse? TransactionResponse { get; set; }
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore, DefaultValueHandling = DefaultValueHandling.Ignore)]
    public string? Message { get; set; }
    public TellerInputRequest? TellerRequest { get; set; }
}
