// Stands in for the parameter classes of PepperAssembly, the .NET wrapper of the native Pepper
// payment terminal driver: only the constructors and setters the program calls.
namespace PepperAssembly;

public class EftInitializeLibraryParam
{
    internal readonly uint InstanceId;

    public EftInitializeLibraryParam(uint instanceId)
    {
        InstanceId = instanceId;
    }
}

public class EftInitializeLibraryWithConfigParam
{
    internal readonly uint InstanceId;
    internal readonly string XmlConfiguration;

    public EftInitializeLibraryWithConfigParam(uint instanceId, string xmlConfiguration)
    {
        InstanceId = instanceId;
        XmlConfiguration = xmlConfiguration;
    }
}

public class EftInitializeLibraryWithConfigAndLicenseParam
{
    internal readonly uint InstanceId;
    internal readonly string XmlConfiguration;
    internal readonly string XmlLicense;

    public EftInitializeLibraryWithConfigAndLicenseParam(uint instanceId, string xmlConfiguration, string xmlLicense)
    {
        InstanceId = instanceId;
        XmlConfiguration = xmlConfiguration;
        XmlLicense = xmlLicense;
    }
}

public class EftRegisterCallbackParam
{
    internal readonly CallbackInterface Callback;
    internal readonly uint OutputOptions;
    internal readonly uint InputOptions;

    /// <summary>
    /// The two masks select which output and which input options reach the callback.
    /// </summary>
    public EftRegisterCallbackParam(CallbackInterface callback, uint outputOptions, uint inputOptions)
    {
        Callback = callback;
        OutputOptions = outputOptions;
        InputOptions = inputOptions;
    }
}

public class EftConfigDriverParam
{
    internal ushort CashRegisterNbr;
    internal ushort ComPort;
    internal string IPAddress = "";
    internal ushort LanguageCode;
    internal string MbxCompanyId = "";
    internal string MbxShopId = "";
    internal string MbxPosId = "";
    internal ushort PayTermType;
    internal string ReceiptFormat = "";

    public void setCashRegisterNbr(ushort value) => CashRegisterNbr = value;
    /// <summary>
    /// This setter and the other empty ones below discard their value in this stub, whereas the
    /// wrapper's setters keep what they are given for EftConfigDriver.
    /// </summary>
    public void setCCTrxPrintFile(string value) { }
    public void setClosePrintFile(string value) { }
    public void setComPort(ushort value) => ComPort = value;
    public void setDiffPrintFile(string value) { }
    public void setEodPrintFile(string value) { }
    public void setIniPrintFile(string value) { }
    public void setIPAddress(string value) => IPAddress = value ?? "";
    public void setJourPrintFile(string value) { }
    public void setLanguageCode(ushort value) => LanguageCode = value;
    public void setMbxCompanyId(string value) => MbxCompanyId = value ?? "";
    public void setMbxFile(string value) { }
    public void setMbxFileSw(ushort value) { }
    public void setMbxPosId(string value) => MbxPosId = value ?? "";
    public void setMbxShopId(string value) => MbxShopId = value ?? "";
    public void setOpenPrintFile(string value) { }
    public void setPayTermType(ushort value) => PayTermType = value;
    public void setReceiptFormat(string value) => ReceiptFormat = value ?? "";
    public void setTrxPrintFile(string value) { }
    public void setXmlAdditionalParameters(string value) { }
}

public class EftOpenParam
{
    internal short OperatorNbr;
    internal string XmlAdditionalParameters = "";

    public void setOperatorNbr(short value) => OperatorNbr = value;
    public void setXmlAdditionalParameters(string value) => XmlAdditionalParameters = value ?? "";
}

public class EftEndOfDayParam
{
    internal byte OpCode;
    internal string XmlAdditionalParameters = "";

    public void setOpCode(byte value) => OpCode = value;
    public void setXmlAdditionalParameters(string value) => XmlAdditionalParameters = value ?? "";
}

public class EftTrxParam
{
    internal readonly uint TrxType;
    internal readonly string Amount;
    internal readonly string Currency;
    internal readonly ushort TrackPresence;
    internal readonly string CardInformation;
    internal readonly string TrxRefNbrIn;
    internal readonly string MbxPosRefNbr;
    internal string XmlAdditionalParameters = "";

    public EftTrxParam(uint trxType, string amount, string currency, ushort trackPresence, string cardInformation,
        string trxRefNbrIn, string mbxPosRefNbr)
    {
        TrxType = trxType;
        Amount = amount ?? "";
        Currency = currency ?? "";
        TrackPresence = trackPresence;
        CardInformation = cardInformation ?? "";
        TrxRefNbrIn = trxRefNbrIn ?? "";
        MbxPosRefNbr = mbxPosRefNbr ?? "";
    }

    public void setXmlAdditionalParameters(string value) => XmlAdditionalParameters = value ?? "";
}

public class EftUtilityParam
{
    internal readonly byte OpCode;
    internal readonly string XmlAdditionalParameters;

    public EftUtilityParam(byte opCode) : this(opCode, "")
    {
    }

    public EftUtilityParam(byte opCode, string xmlAdditionalParameters)
    {
        OpCode = opCode;
        XmlAdditionalParameters = xmlAdditionalParameters ?? "";
    }
}
