using Newtonsoft.Json;

namespace HardwareConnector.Display
{
    /// <summary>
    /// One request for the customer display on the secondary monitor.
    /// </summary>
    public class SecondaryMonitorReq
    {
        [JsonProperty("WindowScreenNo")]
        public int WindowScreenNo { get; set; }

        [JsonProperty("DisplayAction")]
        public DisplayAction DisplayAction { get; set; }

        [JsonProperty("DisplayType")]
        public DisplayType DisplayType { get; set; }

        /// <summary>
        /// Image or Video: a file name in the media folder. Html: the page address, or empty for the
        /// downloaded HTML file. DownloadHtmlFile: the HTML file as base64.
        /// </summary>
        [JsonProperty("Content")]
        public string Content { get; set; }

        [JsonProperty("ReceiptText")]
        public string ReceiptText { get; set; }

        [JsonProperty("ReceiptPlacement")]
        public RecieptPlacement ReceiptPlacement { get; set; }

        /// <summary>
        /// Files for DownloadFiles, each a name and its base64 content.
        /// </summary>
        [JsonProperty("Files")]
        public HardwareConnector.HTMLDisplay.Model.Image[] Files { get; set; }

        /// <summary>
        /// Turns the receipt's "\r\n" and "\r" line breaks into "\n", so the page splits on one kind.
        /// </summary>
        public SecondaryMonitorReq SanitiseInput()
        {
            ReceiptText = ReceiptText?.Replace("\r\n", "\n").Replace("\r", "\n");
            return this;
        }

        /// <summary>
        /// The contents in Files are left out; without preserveLineBreaks the receipt is put on one line.
        /// </summary>
        public string ToString(bool preserveLineBreaks)
        {
            var receipt = preserveLineBreaks ? ReceiptText : ReceiptText?.Replace("\n", " ");
            return $"{DisplayAction} on screen {WindowScreenNo}, {DisplayType}: {Content}, receipt ({ReceiptPlacement}): {receipt}, files: {Files?.Length ?? 0}";
        }
    }
}
