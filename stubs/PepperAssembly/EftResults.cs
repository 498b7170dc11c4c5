// Stands in for the result classes of PepperAssembly, the .NET wrapper of the native Pepper
// payment terminal driver: only the getters the program calls.
namespace PepperAssembly;

public class EftResult
{
    public enum ResultCode
    {
        eftTrue = 10
    }

    private readonly int _resultCode;

    internal EftResult(int resultCode)
    {
        _resultCode = resultCode;
    }

    public int getResultCode() => _resultCode;
}

public class EftVersionResult : EftResult
{
    private readonly string _version;

    internal EftVersionResult(int resultCode, string version) : base(resultCode)
    {
        _version = version;
    }

    public string getVersion() => _version;
}

public class EftUtilityResult : EftResult
{
    private readonly string _xmlAdditionalParameters;

    internal EftUtilityResult(int resultCode, string xmlAdditionalParameters = "") : base(resultCode)
    {
        _xmlAdditionalParameters = xmlAdditionalParameters;
    }

    public string getXmlAdditionalParameters() => _xmlAdditionalParameters;
}

public class EftTrxResult : EftResult
{
    internal string Amount = "";
    internal string AuthNbr = "";
    internal string BookkeepPeriod = "";
    internal string CardExpDate = "";
    internal string CardName = "";
    internal string CardNbr = "";
    internal string CardType = "";
    internal string ContractNbr = "";
    internal string DisplayText = "";
    internal string JournalLevel = "";
    internal string ReceiptSignature = "0";
    internal string ReferralText = "";
    internal string TerminalId = "";
    internal string TrxDate = "";
    internal string TrxRefNbrOut = "";
    internal string TrxTime = "";
    internal string XmlAdditionalParameters = "";

    internal EftTrxResult(int resultCode) : base(resultCode)
    {
    }

    public string getAmount() => Amount;
    public string getAuthNbr() => AuthNbr;
    public string getBookkeepPeriod() => BookkeepPeriod;
    public string getCardExpDate() => CardExpDate;
    public string getCardName() => CardName;
    public string getCardNbr() => CardNbr;
    public string getCardType() => CardType;
    public string getContractNbr() => ContractNbr;
    public string getDisplayText() => DisplayText;
    public string getJournalLevel() => JournalLevel;
    public string getReceiptSignature() => ReceiptSignature;
    public string getReferralText() => ReferralText;
    public string getTerminalId() => TerminalId;
    public string getTrxDate() => TrxDate;
    public string getTrxRefNbrOut() => TrxRefNbrOut;
    public string getTrxTime() => TrxTime;
    public string getXmlAdditionalParameters() => XmlAdditionalParameters;
}
