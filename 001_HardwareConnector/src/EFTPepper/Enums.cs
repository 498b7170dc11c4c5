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
