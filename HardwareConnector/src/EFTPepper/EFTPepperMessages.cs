/*
 * Defines the JSON payloads exchanged with the socket client and their conversion to and from
 * Pepper library objects. Request classes default their strings to empty and build EftOpenParam or
 * EftTrxParam. TrxResult copies an EftTrxResult field by field. The Workflow classes describe
 * teller prompts sent to the client and turn the client's answer into the InputCallbackResponse
 * XML that the library takes. Operation and type enums travel as names through
 * StringEnumConverter, and the workflow classes use lowercase JSON property names.
 */
using HardwareConnector.EFTPepper;
using PepperAssembly;

namespace HardwareConnector.EFTPepper;

public class StartWorkshiftRequest
{
    [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    public StartWorkshiftOperations Operation { get; set; }

    public uint PepperConfigInstanceId { get; set; }

    public ConfigDriverRequest ConfigDriver { get; set; }
    
    public string LicenseId { get; set; } = string.Empty;
    
    public string CustomerId { get; set; } = string.Empty;
    
    public string XmlConfigurationString { get; set; } = string.Empty;

    public string XmlLicenseString { get; set; } = string.Empty;

    public string XmlAdditionalParameters { get; set; } = string.Empty;

    public short OperatorNbr { get; set; }

    public string ConfigurationFileFolder { get; set; } = string.Empty;

    public string TrxHeaderData { get; set; } = string.Empty;
    
    public string TrxFooterData { get; set; } = string.Empty;

    public string CcTrxHeaderData { get; set; } = string.Empty;
    
    public string CcTrxFooterData { get; set; } = string.Empty;
    
    public string AdministrationHeaderData { get; set; } = string.Empty;
    
    public string AdministrationFooterData { get; set; } = string.Empty;

    public bool OverwriteClientHeaderAndFooterFiles { get; set; }

    /// <summary>
    /// Default folder used when the client supplies no path.
    /// </summary>
    public string DllPath { get; set; } = @"C:\pepper";

    public int Timeout { get; set; }

    /// <summary>
    /// Copies only the operator number and the additional XML into the open parameters; none of the
    /// license, configuration or header/footer fields go into EftOpenParam.
    /// </summary>
    public EftOpenParam GetEftOpenParam()
    {
        var openParam = new EftOpenParam();
        openParam.setOperatorNbr(OperatorNbr);
        openParam.setXmlAdditionalParameters(XmlAdditionalParameters);
        return openParam;
    }
}

public class StartWorkshiftResponse
{
    public string XmlLicenseString { get; set; } = string.Empty;

    public bool RecoveryRequired { get; set; }

    public string OpenReceipt { get; set; } = string.Empty;

    public string PepperVersion { get; set; } = string.Empty;
}

public class TellerInputRequest
{
    [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    public TellerInputType Type { get; set; }
    /// <summary>
    /// These are public fields rather than properties; Json.NET serializes them the same way.
    /// </summary>
    public WorkflowNumpad NumPad;
    public WorkflowStringpad StringPad;
    public WorkflowOptionsMenu OptionMenu;
}

public class TransactionRequest
{
    [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    public TransactionOperations Operation { get; set; }

    public uint TrxType { get; set; }

    /// <summary>
    /// Passed to EftTrxParam as the raw string, with no parsing or formatting here.
    /// </summary>
    public string Amount { get; set; } = "";

    public string Currency { get; set; } = "";
    
    public ushort TrackPresence { get; set; }

    public string CardInformation { get; set; } = "";

    public string TrxRefNbrIn { get; set; } = "";

    public string MbxPosRefNbr { get; set; } = "";

    public decimal OriginalDecimalAmount { get; set; }

    public string XmlAdditionalParameters { get; set; } = string.Empty;

    /// <summary>
    /// The constructor is positional and several arguments are strings, so a change in this order
    /// would swap values without a compile error.
    /// </summary>
    public EftTrxParam GetEftTrxParam()
    {
        var trxParam = new EftTrxParam(TrxType, Amount, Currency, TrackPresence, CardInformation, TrxRefNbrIn,
            MbxPosRefNbr);
        trxParam.setXmlAdditionalParameters(XmlAdditionalParameters);
        return trxParam;
    }
}

public class TransactionResponse
{
    public TrxResult TrxResult { get; set; }

    public string ReceiptOne { get; set; } = string.Empty;
    
    public string ReceiptTwo { get; set; } = string.Empty;
}

public class TrxResult
{
    public int ResultCode { get; set; }

    public string Amount { get; set; } = string.Empty;
    
    public string AuthNbr { get; set; } = string.Empty;

    public string BookkeepPeriod { get; set; } = string.Empty;

    public string CardExpDate { get; set; } = string.Empty;

    public string CardName { get; set; } = string.Empty;

    public string CardNbr { get; set; } = string.Empty;

    public string CardType { get; set; } = string.Empty;

    public string ContractNbr { get; set; } = string.Empty;

    public string DisplayText { get; set; } = string.Empty;

    public string JournalLevel { get; set; } = string.Empty;

    public string ReceiptSignature { get; set; } = "0";

    public string ReferralText { get; set; } = string.Empty;

    public string TerminalId { get; set; } = string.Empty;

    public string TrxDate { get; set; } = string.Empty;

    public string TrxRefNbrOut { get; set; } = string.Empty;

    public string TrxTime { get; set; } = string.Empty;
    
    public string AdditionalParameters { get; set; } = string.Empty;

    /// <summary>
    /// Leaves every default in place; Json.NET uses this constructor when deserializing.
    /// </summary>
    public TrxResult()
    {
        
    }

    /// <summary>
    /// Each getter is copied as returned. Only the additional XML is coalesced to empty, so any
    /// other string the library returns as null stays null.
    /// </summary>
    public TrxResult(EftTrxResult eftTrxResult)
    {
        Amount = eftTrxResult.getAmount();
        AuthNbr = eftTrxResult.getAuthNbr();
        BookkeepPeriod = eftTrxResult.getBookkeepPeriod();
        CardExpDate = eftTrxResult.getCardExpDate();
        CardName = eftTrxResult.getCardName();
        CardNbr = eftTrxResult.getCardNbr();
        CardType = eftTrxResult.getCardType();
        ContractNbr = eftTrxResult.getContractNbr();
        DisplayText = eftTrxResult.getDisplayText();
        JournalLevel = eftTrxResult.getJournalLevel();
        ReceiptSignature = eftTrxResult.getReceiptSignature();
        ReferralText = eftTrxResult.getReferralText();
        TerminalId = eftTrxResult.getTerminalId();
        TrxDate = eftTrxResult.getTrxDate();
        TrxRefNbrOut = eftTrxResult.getTrxRefNbrOut();
        TrxTime = eftTrxResult.getTrxTime();
        AdditionalParameters = eftTrxResult.getXmlAdditionalParameters() ?? string.Empty;

        ResultCode = eftTrxResult.getResultCode();
    }
}

public class WorkflowNumpad
{
    [Newtonsoft.Json.JsonProperty("caption")]
    public string Caption { get; set; } = string.Empty;

    [Newtonsoft.Json.JsonProperty("title")]
    public string Title { get; set; } = string.Empty;

    [Newtonsoft.Json.JsonProperty("value")]
    public string Value { get; set; } = string.Empty;

    [Newtonsoft.Json.JsonProperty("required")]
    public bool Required { get; set; }

    [Newtonsoft.Json.JsonProperty("min")]
    public int Min { get; set; }

    [Newtonsoft.Json.JsonProperty("max")]
    public int Max { get; set; }

    /// <summary>
    /// A null Value produces a canceled answer. An empty string is not null, so it is sent as
    /// choice=''. Escape turns XML special characters into entities, so "12&amp;3" becomes
    /// choice='12&amp;amp;3' and cannot break the single-quoted attribute.
    /// </summary>
    public string ResponseAsXml()
    {
        if (Value == null)
            return
                "<?xml version='1.0' encoding='UTF-8'?>" + "<InputCallbackResponse option='NumericalInput'>" +
                "<NumericalInput canceled='true'></NumericalInput>" + "</InputCallbackResponse>";

        return
            "<?xml version='1.0' encoding='UTF-8'?>" + "<InputCallbackResponse option='NumericalInput'>" +
            "<NumericalInput choice='" + System.Security.SecurityElement.Escape(Value) + "'></NumericalInput>" + "</InputCallbackResponse>";
    }
}

public class WorkflowOptionsMenu
{
    /// <summary>
    /// Backing field for Required; defaults to true.
    /// </summary>
    private bool required = true;

    [Newtonsoft.Json.JsonProperty("caption")]
    public string Caption { get; set; } = string.Empty;

    [Newtonsoft.Json.JsonProperty("title")]
    public string Title { get; set; } = string.Empty;

    [Newtonsoft.Json.JsonProperty("options")]
    public List<Option> Options = new();

    /// <summary>
    /// Defaults to -1 when the client sends no id, and ResponseAsXml then emits choice='-1'.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("id")]
    public int SelectedId { get; set; } = -1;

    [Newtonsoft.Json.JsonProperty("multiSelect")]
    public bool MultiSelect { get; set; }

    [Newtonsoft.Json.JsonProperty("required")]
    public bool Required
    {
        // Reports false whenever the list is empty, whatever was set. For example, Required = true
        // with 0 options reads back as false.
        get => Options.Count != 0 && required;
        set => required = value;
    }

    /// <summary>
    /// Derived from the other two flags. It is written to JSON, but an incoming value has nowhere
    /// to be stored.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("oneTouch")]
    public bool OneTouch => !MultiSelect && Required;

    public class Option
    {
        [Newtonsoft.Json.JsonProperty("id")]
        public uint Id { get; set; }

        [Newtonsoft.Json.JsonProperty("caption")]
        public string Caption { get; set; } = string.Empty;
    }

    /// <summary>
    /// Has no canceled branch. The id is an int, so it is inserted without escaping.
    /// </summary>
    public string ResponseAsXml()
    {
        return $"<?xml version='1.0' encoding='UTF-8'?>" +
            $"<InputCallbackResponse option='SelectionList'>" +
            $"<SelectionList choice='{SelectedId}'></SelectionList>" +
            $"</InputCallbackResponse>";
    }
}

public class WorkflowStringpad
{
    [Newtonsoft.Json.JsonProperty("caption")]
    public string Caption { get; set; } = string.Empty;

    [Newtonsoft.Json.JsonProperty("title")]
    public string Title { get; set; } = string.Empty;

    [Newtonsoft.Json.JsonProperty("value")]
    public string Value { get; set; } = string.Empty;

    [Newtonsoft.Json.JsonProperty("required")]
    public bool Required { get; set; }

    [Newtonsoft.Json.JsonProperty("masked")]
    public bool Masked { get; set; }

    [Newtonsoft.Json.JsonProperty("min")]
    public int Min { get; set; }

    [Newtonsoft.Json.JsonProperty("max")]
    public int Max { get; set; }

    /// <summary>
    /// Same rules as WorkflowNumpad.ResponseAsXml, using the AlphanumericalInput element.
    /// </summary>
    public string ResponseAsXml()
    {
        if (Value == null)
            return
                "<?xml version='1.0' encoding='UTF-8'?>" + "<InputCallbackResponse option='AlphanumericalInput'>" +
                "<AlphanumericalInput canceled='true'></AlphanumericalInput>" + "</InputCallbackResponse>";

        return
            "<?xml version='1.0' encoding='UTF-8'?>" + "<InputCallbackResponse option='AlphanumericalInput'>" +
            "<AlphanumericalInput choice='" + System.Security.SecurityElement.Escape(Value) + "'></AlphanumericalInput>" + "</InputCallbackResponse>";
    }
}
