/*
 * JSON reply sent back to the socket client, carrying the result code, the last operation, error
 * text and the sub-response for the operation. Properties marked NullValueHandling.Ignore are left
 * out of the JSON when null. EndWorkshiftResponse, AuxiliaryResponse and TellerRequest carry no
 * such attribute, so they appear as null when unset.
 */
using System.ComponentModel;
using HardwareConnector.EFTPepper;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Serilog;

namespace HardwareConnector.EFTPepper;

public class ResponseEnvelope
{
    [JsonConverter(typeof(StringEnumConverter))]
    public ResponseTypes Type { get; set; } = ResponseTypes.StartWorkshiftComplete;

    /// <summary>
    /// The default -998 remains in the reply whenever no step assigns a result code.
    /// </summary>
    public int ResultCode { get; set; } = -998;

    [JsonProperty(NullValueHandling = NullValueHandling.Ignore, DefaultValueHandling = DefaultValueHandling.Ignore)]
    public StartWorkshiftResponse StartWorkshiftResponse { get; set; }

    [JsonProperty(NullValueHandling = NullValueHandling.Ignore, DefaultValueHandling = DefaultValueHandling.Ignore)]
    public TransactionResponse TransactionResponse { get; set; }

    public EndWorkshiftResponse EndWorkshiftResponse { get; set; }

    public AuxResponse AuxiliaryResponse { get; set; }

    public TellerInputRequest TellerRequest { get; set; }
    
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore, DefaultValueHandling = DefaultValueHandling.Ignore)]
    public InstallResponse InstallResponse { get; set; }

    /// <summary>
    /// Logs the ResultCode current at the call. The callers shown call this before running the
    /// named operation, so the logged code comes from the previous step.
    /// </summary>
    public void SetLastOperation(string lastOperation)
    {
        LastOperation = lastOperation;
        Log.Information($"Operation [{LastOperation}]: returned with result code: {ResultCode}");
    }

    [JsonProperty(Required = Required.Default)]
    [DefaultValue("")]
    public string LastOperation { get; set; } = string.Empty;

    /// <summary>
    /// Omitted from the JSON when null.
    /// </summary>
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore, DefaultValueHandling = DefaultValueHandling.Ignore)]
    public string ResultString { get; set; } = string.Empty;

    [JsonProperty(NullValueHandling = NullValueHandling.Ignore, DefaultValueHandling = DefaultValueHandling.Ignore)]
    public string Message { get; set; } = string.Empty;
}
