using System;
using System.Collections.Generic;
using System.Threading.Channels;
using System.Threading.Tasks;
using HardwareConnector.Handlers.Built_in.HTMLDisplay;
using HardwareConnector.Handlers.Built_in.HTMLDisplay.Model;
using HardwareConnector.HTMLDisplay;
using Newtonsoft.Json;
using IO = System.IO;

namespace HardwareConnector.Display
{
    /// <summary>
    /// Runs the queued display requests one at a time on the customer display window that the
    /// HTMLDisplay handler uses (ViewHandler) and its media folder (MediaHandler).
    /// </summary>
    public class SecondaryMonitorReqHandler
    {
        /// <summary>
        /// Execution loop that reads the requests from the channel and executes them in order
        /// </summary>
        /// <param name="reader">Channel that stores the requests until it is ready to be processed</param>
        /// <param name="msg">Tool for debugging</param>
        public static async Task StartExecutionLoop(ChannelReader<SecondaryMonitorReq> reader, string msg = "")
        {
            DisplayHandler.log($"Start:StartExecutionLoop {msg}");

            try
            {
                await foreach (var req in reader.ReadAllAsync())
                {
                    DisplayHandler.log($"Executing Action: {req.DisplayAction} from channel");

                    var response = await Execute(req);
                    if (!response.Successful)
                    {
                        DisplayHandler.log("Action failed with: " + response.ErrorMessage, true);
                    }
                }
            }
            catch (Exception ex)
            {
                DisplayHandler.log($"Failure in request execution loop: {ex.ToString()}", true);
                await StartExecutionLoop(reader, " - Restarting channel reader");
            }

            DisplayHandler.log("End:StartExecutionLoop");
        }

        private static async Task<UnifiedResponse> Execute(SecondaryMonitorReq req)
        {
            try
            {
                switch (req.DisplayAction)
                {
                    case DisplayAction.OpenDisplay:
                        var opened = await ViewHandler.OpenDisplay(req.WindowScreenNo);
                        if (!opened.Successful)
                        {
                            return opened;
                        }
                        return await ShowContent(req);
                    case DisplayAction.CloseDisplay:
                        return await ViewHandler.CloseDisplay();
                    case DisplayAction.UpdateDisplay:
                        return await ShowContent(req);
                    case DisplayAction.ShowReceipt:
                    case DisplayAction.UpdateReceipt:
                    case DisplayAction.CloseReceipt:
                        // The page is called with the action's name, the receipt text and where to
                        // place it.
                        return await ViewHandler.SendJsParameter(JsonConvert.SerializeObject(new
                        {
                            functionName = req.DisplayAction.ToString(),
                            receipt = req.ReceiptText,
                            placement = req.ReceiptPlacement.ToString()
                        }));
                    case DisplayAction.DownloadFiles:
                        IO.Directory.CreateDirectory(MediaHandler.MediaPath);
                        MediaHandler.ReconstructImages(req.Files);
                        return new UnifiedResponse() { Successful = true };
                    case DisplayAction.DownloadHtmlFile:
                        IO.Directory.CreateDirectory(MediaHandler.MediaPath);
                        MediaHandler.ReconstructHTMLFile(req.Content);
                        return new UnifiedResponse() { Successful = true };
                    default:
                        return new UnifiedResponse() { Successful = false, ErrorMessage = "Unknown action: " + req.DisplayAction };
                }
            }
            catch (Exception e)
            {
                return new UnifiedResponse()
                {
                    Successful = false,
                    ErrorMessage = e.Message
                };
            }
        }

        /// <summary>
        /// Html loads the page (the downloaded HTML file when no address is given); Image and Video
        /// load the downloaded HTML file and hand it the media file to show.
        /// </summary>
        private static async Task<UnifiedResponse> ShowContent(SecondaryMonitorReq req)
        {
            if (req.DisplayType == DisplayType.Html)
            {
                return await ViewHandler.LoadUri(String.IsNullOrEmpty(req.Content) ? new Uri(MediaHandler.MediaLocalHtml) : new Uri(req.Content));
            }

            var loaded = await ViewHandler.LoadUri(new Uri(MediaHandler.MediaLocalHtml));
            if (!loaded.Successful)
            {
                return loaded;
            }
            return await ViewHandler.SendJsParameter(JsonConvert.SerializeObject(new
            {
                functionName = "InitMedia",
                type = req.DisplayType == DisplayType.Image ? "image" : "video",
                files = new List<string> { req.Content }
            }));
        }
    }
}
