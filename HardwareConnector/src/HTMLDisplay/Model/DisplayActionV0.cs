/*
 * Numbered display action sets V0 and V1, plus a separate list of display operations.
 */
namespace HardwareConnector.HTMLDisplay.Model;

public enum DisplayActionV0
{
    Open = 0,
    Close = 1,
    SendJS = 2
}

/// <summary>
/// V1 keeps the values 0 to 2 of V0 and adds 3 to 5.
/// </summary>
public enum DisplayActionV1
{
    Open = 0,
    Close = 1,
    SendJs = 2,
    ExeJs = 3,
    LoadWebsite = 4,
    Cancel = 5
}

public enum DisplayOperation
{
    Version = 0,
    DownloadMedia = 1,
    OpenDisplay = 2,
    LoadUri = 3,
    ExecuteJsScript = 4,
    ExecuteNpHwcEntry = 5,
    CloseDisplay = 6,
    Cancel = 7
}
