/*
 * Collects driver configuration settings with defaults and copies them into a new
 * EftConfigDriverParam through its setters. Print file names default to fixed text file names, the
 * port to 1, and the IP address and the Mbx fields to empty strings. The ushort fields accept only
 * 0 to 65535.
 */
using PepperAssembly;

namespace HardwareConnector.EFTPepper;

public class ConfigDriverRequest
{
    public string CCTrxPrintFile          { get; set; } = "ccTrxPrintFile.txt";
    public string ClosePrintFile          { get; set; } = "closePrintFile.txt";
    public ushort CashRegisterNbr         { get; set; } = 0;
    public ushort ComPort                 { get; set; } = 1;
    public string DiffPrintFile           { get; set; } = "diffPrintFile.txt";
    public string EodPrintFile            { get; set; } = "eodPrintFile.txt";
    public string IniPrintFile            { get; set; } = "iniPrintFile.txt";
    public string IPAddress               { get; set; } = "";
    public string JourPrintFile           { get; set; } = "jourPrintFile.txt";
    public ushort LanguageCode            { get; set; } = 0;
    public string MbxCompanyId            { get; set; } = "";
    public string MbxFile                 { get; set; } = "";
    public string MbxShopId               { get; set; } = "";
    public string MbxPosId                { get; set; } = "";
    public ushort MbxFileSw               { get; set; } = 0;
    public string OpenPrintFile           { get; set; } = "openPrintFile.txt";
    public ushort PayTermType             { get; set; } = 999;
    public string ReceiptFormat           { get; set; } = "40";
    public string TrxPrintFile            { get; set; } = "trxPrintFile.txt";
    public string XmlAdditionalParameters { get; set; } = "";

    /// <summary>
    /// Builds a new parameter object on each call, with one setter call for each of the twenty
    /// properties. A property added to this class reaches the driver only if a matching setter call
    /// is added here.
    /// </summary>
    public EftConfigDriverParam GetEftConfigDriverParam() {
        var ret = new EftConfigDriverParam();
        ret.setCashRegisterNbr(CashRegisterNbr);
        ret.setCCTrxPrintFile(CCTrxPrintFile);
        ret.setClosePrintFile(ClosePrintFile);
        ret.setComPort(ComPort);
        ret.setDiffPrintFile(DiffPrintFile);
        ret.setEodPrintFile(EodPrintFile);
        ret.setIniPrintFile(IniPrintFile);
        ret.setIPAddress(IPAddress);
        ret.setJourPrintFile(JourPrintFile);
        ret.setLanguageCode(LanguageCode);
        ret.setMbxCompanyId(MbxCompanyId);
        ret.setMbxFile(MbxFile);
        ret.setMbxFileSw(MbxFileSw);
        ret.setMbxPosId(MbxPosId);
        ret.setMbxShopId(MbxShopId);
        ret.setOpenPrintFile(OpenPrintFile);
        ret.setPayTermType(PayTermType);
        ret.setReceiptFormat(ReceiptFormat);
        ret.setTrxPrintFile(TrxPrintFile);
        ret.setXmlAdditionalParameters(XmlAdditionalParameters);
        return ret;
    }
}
