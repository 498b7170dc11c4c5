using HardwareConnector.EFTPepper;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace HardwareConnector.EFTPepper;

/// <summary>
/// Single reply shape; Type says which nested response is filled in.
/// </summary>
public class ResponseEnvelope
{
    [JsonConverter(typeof(StringEnumConverter))]
    public ResponseTypes Type { get; set; }

    public int ResultCode { get; set; }

    public StartWorkshiftResponse StartWorkshiftResponse { get; set; }

    public TransactionResponse TransactionResponse { get; set; }

    public EndWorkshiftResponse EndWorkshiftResponse { get; set; }

    public AuxResponse AuxiliaryResponse { get; set; }

    public TellerInputRequest TellerRequest { get; set; }
    
    public InstallResponse InstallResponse { get; set; }

    public void SetLastOperation(string lastOperation)
    {
        LastOperation = lastOperation;
    }

    /// <summary>
    /// Names the step that set ResultCode, so a failure can be traced to EftClose, EftEndOfDay and
    /// so on.
    /// </summary>
    public string LastOperation { get; set; } = string.Empty;

    /// <summary>
    /// On exceptions this holds the full exception text, not only the message.
    /// </summary>
    public string ResultString { get; set; } = string.Empty;

    public string Message { get; set; } = string.Empty;
}
