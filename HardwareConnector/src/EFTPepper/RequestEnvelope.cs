/*
 * Top-level JSON request from the socket client. Type selects the handler branch, and the handler
 * reads the sub-request that matches it; the others may be null. Initialized defaults apply when
 * the JSON omits a property, and enums are read and written as names.
 */
using System.ComponentModel;
using HardwareConnector.EFTPepper;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace HardwareConnector.EFTPepper;

public class RequestEnvelope
{
    [JsonConverter(typeof(StringEnumConverter))]
    public RequestTypes Type { get; set; }

    public string PepperPath { get; set; }

    public StartWorkshiftRequest StartWorkshiftRequest { get; set; }

    public TransactionRequest TransactionRequest { get; set; }

    public EndWorkshiftRequest EndWorkshiftRequest { get; set; }

    public AuxRequest AuxiliaryRequest { get; set; }

    public TellerInputRequest TellerResponse { get; set; }
    
    public InstallRequest InstallRequest { get; set; }

    public Labels Captions { get; set; }

    public int Timeout { get; set; } = 180000;   // 3 minutes

    /// <summary>
    /// Has the same default as Timeout.
    /// </summary>
    public int CancelTimeout { get; set; } = 180000;

    public int EntryNo { get; set; }

    public string PepperReceiptEncoding { get; set; } = "UTF-8";

    [JsonProperty("LogLevel")]
    [DefaultValue(LogLevel.Normal)]
    [JsonConverter(typeof(StringEnumConverter))]
    public LogLevel LogLevel { get; set; } = LogLevel.Normal;

    /// <summary>
    /// The attribute default matches the initializer, so an omitted CashDrawer stays Microsoft.
    /// </summary>
    [JsonProperty("CashDrawer", Required = Required.Default)]
    [DefaultValue("Microsoft")]
    [JsonConverter(typeof(StringEnumConverter))]
    public CashDrawerType CashDrawer { get; set; } = CashDrawerType.Microsoft;

    /// <summary>
    /// A null path is left out when serializing.
    /// </summary>
    [JsonProperty("LogOutputPath", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore, DefaultValueHandling = DefaultValueHandling.Ignore)]
    public string LogOutputPath { get; set; } = string.Empty;
}
