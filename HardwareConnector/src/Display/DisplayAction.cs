/*
 * Lists the display commands, the content kinds a display can show, and the receipt placement
 * options.
 */
using Newtonsoft.Json;

namespace HardwareConnector.Display
{
    public enum DisplayAction
    {
		OpenDisplay,
		CloseDisplay,
		UpdateDisplay,
        ShowReceipt,
        UpdateReceipt,
        CloseReceipt,
        DownloadFiles,
        DownloadHtmlFile
    }
    
    public enum DisplayType
    {
        Image,
        Video,
        Html
    }

    public enum RecieptPlacement
    {
        Left,
        Center,
        Right
    }

}
