/*
 * Version 1 request model; ToUniversal maps one DisplayAction to an ordered list of display
 * operations in a UnifiedRequest and copies only the fields that action uses. Open and LoadWebsite
 * can add a call to the page's entry function with an InitMedia parameter. That parameter comes
 * from this request's media info, which also refreshes the static caches in LocalMediaInfo, or
 * from those caches when no media is given. The cached form lets the local media page be set up
 * again after navigating away. LoadWebsite can also append generated plugin code to the user's
 * script. ToString(true) logs a shortened form.
 */
using HardwareConnector.Handlers.Built_in.HTMLDisplay;
using HardwareConnector.Handlers.Built_in.HTMLDisplay.Model;
using HardwareConnector.HTMLDisplay;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace HardwareConnector.HTMLDisplay.Model
{
    public class RequestV1
    {
        /// <summary>
        /// Required.Always makes deserialization fail when the JSON lacks DisplayAction, instead of
        /// silently using the enum's default value.
        /// </summary>
        [JsonProperty("DisplayAction", Required = Required.Always)]
        public DisplayActionV1 DisplayAction { get; set; }

        [JsonProperty("Website")]
        public string? Website { get; set; }

        [JsonProperty("Plugins")]
        public List<Plugin>? Plugins { get; set; }

        [JsonProperty("JsParameter")]
        public string? JsParameter { get; set; }

        [JsonProperty("JsScript")]
        public string? JsScript { get; set; }

        [JsonProperty("WindowScreenNo")]
        public int WindowScreenNo { get; set; }

        /**
         * Used for RequestVersion 1
         * */
        [JsonProperty("LocalMediaInfo")]
        public LocalMediaInfo LocalMediaInfo { get; set; }

        /**
         * Used for RequetsVersion 1
         * Not yet Implemented
         * */
        [JsonProperty("JsTimeoutMs")]
        public int JsTimeoutMs { get; set; }

        /// <summary>
        /// Operations are added straight to result.DisplayOperationSequence, so this relies on the
        /// constructor creating that list. An action not matched by the switch leaves the sequence
        /// empty.
        /// </summary>
        public UnifiedRequest ToUniversal()
        {
            var result = new UnifiedRequest();

            result.RequestVersion = 1;
            // Process in specific Order
            switch (DisplayAction)
            {
                case DisplayActionV1.Open:
                    result.DisplayOperationSequence.Add(DisplayOperation.OpenDisplay);
                    result.DisplayOperationSequence.Add(DisplayOperation.LoadUri);
                    result.WindowScreenNo = WindowScreenNo;
                    result.Website = new Uri("file://" + MediaHandler.MediaLocalHtml);
                    if (this.LocalMediaInfo != null)
                    {
                        // The download goes first so the media files exist before the display
                        // opens and loads the page. The final order is DownloadMedia, OpenDisplay,
                        // LoadUri, ExecuteNpHwcEntry.
                        result.DisplayOperationSequence.Insert(0, DisplayOperation.DownloadMedia);
                        result.DisplayOperationSequence.Add(DisplayOperation.ExecuteNpHwcEntry);
                        result.LocalMediaInfo = this.LocalMediaInfo;
                        var param = new
                        {
                            functionName = "InitMedia",
                            type = this.LocalMediaInfo.GetMediaType(),
                            files = this.LocalMediaInfo.GetMediaFiles(),
                            website = this.LocalMediaInfo.IframeWebsiteUrl
                        };
                        result.NpHwcJsParameter = Newtonsoft.Json.JsonConvert.SerializeObject(param);
                    } else if (!String.IsNullOrEmpty(LocalMediaInfo.CachedMediaType))
                    {
                        // Send Cache Base64's
                        result.DisplayOperationSequence.Add(DisplayOperation.ExecuteNpHwcEntry);

                        // Nothing is downloaded in this branch. The page is only set up again with
                        // the type, file names and iframe URL last cached when a request's media
                        // info was turned into a parameter.
                        var param = new {
                            functionName = "InitMedia",
                            type = LocalMediaInfo.CachedMediaType,
                            files = LocalMediaInfo.CachedMediaFileList,
                            website = LocalMediaInfo.CachedIframe
                        };
                        result.NpHwcJsParameter = Newtonsoft.Json.JsonConvert.SerializeObject(param);
                    }
                    break;
                case DisplayActionV1.Close:
                    result.DisplayOperationSequence.Add(DisplayOperation.CloseDisplay);
                    break;
                // Cancel becomes its own operation; the executor sends it to the page as an
                // entry-function call whose only field is functionName Cancel.
                case DisplayActionV1.Cancel:
                    result.DisplayOperationSequence.Add(DisplayOperation.Cancel);
                    break;
                case DisplayActionV1.SendJs:
                    result.DisplayOperationSequence.Add(DisplayOperation.ExecuteNpHwcEntry);
                    // Passes the caller's parameter on unchanged; a null JsParameter is forwarded
                    // as null.
                    result.NpHwcJsParameter = JsParameter;
                    break;
                case DisplayActionV1.ExeJs:
                    result.DisplayOperationSequence.Add(DisplayOperation.ExecuteJsScript);
                    result.JsScript = JsScript;
                    break;

                case DisplayActionV1.LoadWebsite:
                    result.DisplayOperationSequence.Add(DisplayOperation.LoadUri);
                    // The user script runs after the page loads. The ExecuteJsScript step is added
                    // here only when a script is given.
                    result.JsScript = JsScript;
                    if (!String.IsNullOrEmpty(result.JsScript)) {
                        result.DisplayOperationSequence.Add(DisplayOperation.ExecuteJsScript);
                    }
                    // An empty Website falls back to the local media page path; otherwise the
                    // given string must parse as a Uri.
                    result.Website = String.IsNullOrEmpty(Website) ? new Uri(MediaHandler.MediaLocalHtml) : new Uri(Website);
                    // Case where user switches from side with media back to side without.
                    // The __hwc.js script must be always called. In this case the cached from the last land on the media site is used.
                    if((String.IsNullOrEmpty(Website) && !String.IsNullOrEmpty(LocalMediaInfo.CachedMediaType))){
                        result.DisplayOperationSequence.Add(DisplayOperation.ExecuteNpHwcEntry);
                        var param = new
                        {
                            functionName = "InitMedia",
                            type = LocalMediaInfo.CachedMediaType,
                            files = LocalMediaInfo.CachedMediaFileList,
                            website = LocalMediaInfo.CachedIframe
                        };
                        result.NpHwcJsParameter = Newtonsoft.Json.JsonConvert.SerializeObject(param);
                    }
                    result.Plugins = this.Plugins;
                    // With no script, cached media and plugins, the order is LoadUri,
                    // ExecuteNpHwcEntry, ExecuteJsScript. With a script it is LoadUri,
                    // ExecuteJsScript, ExecuteNpHwcEntry. In that case the plugin code joins the
                    // existing script step and adds no new one.
                    if (result.Plugins != null && result.Plugins.Count > 0)
                    {
                        // The plugin code runs after the user script, in the same script operation.
                        if (String.IsNullOrEmpty(result.JsScript)) {
                            result.DisplayOperationSequence.Add(DisplayOperation.ExecuteJsScript);
                        }
                        // The newline and semicolon separate plugin code from the user script. If
                        // there is no user script, += on null yields just the separator followed
                        // by the plugin code.
                        result.JsScript += "\n;" + JavascriptCodeGenerator.CreatePluginCode(result.Plugins);
                    }
                    break;
            }

            return result;
        }

        public override string ToString()
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(this);
        }
        /// <summary>
        /// Serialises the Object while hiding Content that could be very long such as Base64
        /// </summary>
        /// <returns>A String Representiaton of the object</returns>
        public string ToString(bool hideBase64)
        {
            // Placeholders are written into this LocalMediaInfo instance and restored right after
            // serializing, so it is only changed for the duration of the call.
            if (hideBase64 && this.LocalMediaInfo != null)
            {
                var backupImages = this.LocalMediaInfo.Images;
                var backupHtml = this.LocalMediaInfo.Base64Html;

                if (backupImages != null)
                {
                    this.LocalMediaInfo.Images = new Image[] { new Image { Name = "[Content omittet] Images: " + backupImages.Length } };
                }

                if (!String.IsNullOrEmpty(backupHtml))
                {
                    // Keeps the first ten characters of the HTML and appends an ellipsis.
                    this.LocalMediaInfo.Base64Html = backupHtml.Substring(0, 10) + "...";
                }

                var result = Newtonsoft.Json.JsonConvert.SerializeObject(this);
                this.LocalMediaInfo.Images = backupImages;
                this.LocalMediaInfo.Base64Html = backupHtml;

                return result;
            }

            return ToString();
        }
    }
}
