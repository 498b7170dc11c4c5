/*
 * Holds the display texts as one string property per label: button and window captions,
 * confirmation prompts, per-step labels, numbered transaction and status labels, and install
 * messages. Every property starts as an empty string, so a label that is never set reads as empty
 * text rather than null. Nothing here chooses or formats a label; callers read the properties by
 * name.
 */
namespace HardwareConnector.EFTPepper;

public class Labels
{
    public string ButtonCloseCaption           { get; set; } = string.Empty;
    public string ConfirmAbandonTransaction    { get; set; } = string.Empty;
    public string ConfirmContinueWaitOnTimeout { get; set; } = string.Empty;
    public string EftInitialDisplayText        { get; set; } = string.Empty;
    public string LblAuxiliaryFunction         { get; set; } = string.Empty;
    public string LblCleanupDriver             { get; set; } = string.Empty;
    public string LblClose                     { get; set; } = string.Empty;
    public string LblConfigDriver              { get; set; } = string.Empty;
    public string LblEndOfDayReceipt           { get; set; } = string.Empty;
    public string LblError                     { get; set; } = string.Empty;
    public string LblHeaderFooterFiles         { get; set; } = string.Empty;
    public string LblInitializeLibrary         { get; set; } = string.Empty;
    public string LblOpen                      { get; set; } = string.Empty;
    public string LblPleaseWait                { get; set; } = string.Empty;
    public string LblRegisterCallback          { get; set; } = string.Empty;
    public string LblSuccess                   { get; set; } = string.Empty;
    /// <summary>
    /// Five transaction labels distinguished only by the numeric suffix in their names (0, 10, 20,
    /// 60, 200); the class holds no mapping from a number to a property, so a caller must pick the
    /// property itself.
    /// </summary>
    public string LblTrx_0                     { get; set; } = string.Empty;
    public string LblTrx_10                    { get; set; } = string.Empty;
    public string LblTrx_20                    { get; set; } = string.Empty;
    public string LblTrx_60                    { get; set; } = string.Empty;
    public string LblTrx_200                   { get; set; } = string.Empty;
    public string LblUnloadLibrary             { get; set; } = string.Empty;
    public string LblWaitingForReceipt         { get; set; } = string.Empty;
    public string LblWaitingEndOfDayReceipt    { get; set; } = string.Empty;
    public string WindowTitle                  { get; set; } = string.Empty;
    /// <summary>
    /// Nine status labels with consecutive suffixes 0 through 8; there is no property for any
    /// number outside that range.
    /// </summary>
    public string PepperEftStatus_0            { get; set; } = string.Empty;
    public string PepperEftStatus_1            { get; set; } = string.Empty;
    public string PepperEftStatus_2            { get; set; } = string.Empty;
    public string PepperEftStatus_3            { get; set; } = string.Empty;
    public string PepperEftStatus_4            { get; set; } = string.Empty;
    public string PepperEftStatus_5            { get; set; } = string.Empty;
    public string PepperEftStatus_6            { get; set; } = string.Empty;
    public string PepperEftStatus_7            { get; set; } = string.Empty;
    public string PepperEftStatus_8            { get; set; } = string.Empty;
    /// <summary>
    /// Install-related texts, set and read like the others.
    /// </summary>
    public string LblInstalling                { get; set; } = string.Empty;
    public string LblDownloading               { get; set; } = string.Empty;
    public string LblFolderDeleteFailed        { get; set; } = string.Empty;
    public string LblPepperIsOpen              { get; set; } = string.Empty;
    public string LblDeclineTransactionResultText { get; set; } = string.Empty;
    public string LblOkTransactionResultText { get; set; } = string.Empty;
}
