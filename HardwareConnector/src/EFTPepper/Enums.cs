namespace HardwareConnector.EFTPepper;

/// <summary>
/// Unknown comes first, so it is the default value of a ResponseTypes field that was never set.
/// </summary>
public enum ResponseTypes
{
    Unknown,
    VerifyHwcConnection,
    UpdateDisplay,
    UserConfirmRequest,
    StartWorkshiftComplete,
    TransactionComplete,
    AbortComplete,
    CommitComplete,
    TellerRequest,
    TellerRequestComplete,
    EndWorkshiftComplete,
    AuxiliaryComplete,
    DownloadFileRequest,
    InstallComplete
}

/// <summary>
/// Members here carry no explicit numbers, so inserting or reordering them changes the integer
/// value of every later member.
/// </summary>
public enum StartWorkshiftOperations
{
    BeginStartWorkshift,
    AbortStartWorkshift
}

public enum TellerInputType
{
    /// <summary>
    /// Unknown is value 0, the default for an unset TellerInputType.
    /// </summary>
    Unknown,
    NumPad,
    StringPad,
    OptionMenu
}

public enum TransactionOperations
{
    BeginTransaction,
    CommitTransaction,
    AbortTransaction,
    TellerResponse
}

public enum CashDrawerType
{
    Microsoft
}

/// <summary>
/// Event ids the driver passes to the callback; any other id is an input request.
/// </summary>
public enum EventIDs : uint
{
    EVENT_OUTPUT = 0x01
}

/// <summary>
/// Option ids of output events.
/// </summary>
public enum OptionIDs : uint
{
    OPTION_OUTPUT_DISPLAY_TEXT = 0x01,
    OPTION_OUTPUT_TICKET = 0x02,
    OPTION_OUTPUT_LOYALTY_INFORMATION = 0x04
}

/// <summary>
/// Option bits for callback registration (output events) and the option ids of the teller input
/// events.
/// </summary>
public enum PepperEventId : uint
{
    DisplayTextEvent = OptionIDs.OPTION_OUTPUT_DISPLAY_TEXT,
    OutputTicketEvent = OptionIDs.OPTION_OUTPUT_TICKET,
    OptionMenu = 0x10,
    AmountDataEntry = 0x20,
    PasswordDataEntry = 0x40
}
