/*
 * Describes how to end a workshift: the operation, two handling flags that default to true, an
 * end-of-day op code, XML parameters and a timeout. Only part of it is passed on through
 * GetEftEndOfDayParam.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using PepperAssembly;

namespace HardwareConnector.EFTPepper;

public class EndWorkshiftRequest
{
    [JsonConverter(typeof(StringEnumConverter))] public EndWorkshiftOperations Operation               { get; set; }
    public                                              bool                   WithEndOfDayHandling    { get; set; } = true;
    public                                              bool                   WithFinalizeLibrary     { get; set; } = true;
    public                                              byte                   EndOfDayOpCode          { get; set; } = 45;
    public                                              string                 XmlAdditionalParameters { get; set; } = string.Empty;
    public                                              int                    Timeout                 { get; set; }

    /// <summary>
    /// Copies only the op code (45 unless set) and the XML parameters into a new param object;
    /// Operation, both flags and Timeout stay on this request.
    /// </summary>
    public EftEndOfDayParam GetEftEndOfDayParam()
    {
        var ret = new EftEndOfDayParam();
        ret.setOpCode(EndOfDayOpCode);
        ret.setXmlAdditionalParameters(XmlAdditionalParameters);
        return ret;
    }
}
