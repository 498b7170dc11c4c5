/*
 * Holds two receipt texts and an XML parameter string; each starts empty rather than null.
 */
namespace HardwareConnector.EFTPepper;

public class AuxResponse
{
    public string ReceiptOne { get; set; } = string.Empty;
    public string ReceiptTwo { get; set; } = string.Empty;
    public string XmlAdditionalParameters { get; set; } = string.Empty;
}
