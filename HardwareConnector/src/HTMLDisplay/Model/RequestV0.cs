/*
 * Version 0 request model; ToUniversal turns it into a UnifiedRequest with a fixed operation list
 * for the chosen DisplayAction. An Open with media info puts a media download first and adds a
 * call into the page's entry function at the end. The JSON parameter for that call replaces
 * JsParameter and fills the static media caches. ToString(true) gives a log form with images and
 * Base64 HTML shortened.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Web;

namespace HardwareConnector.HTMLDisplay.Model
{
    public class RequestV0
    {
        /**
         * Used for RequestVersion 0
         * */
        [JsonProperty("DisplayAction")]
        public DisplayActionV0 DisplayAction { get; set; }


        [JsonProperty("JSParameter")]
        public string? JsParameter { get; set; }

        [JsonProperty("WindowScreenNo")]
        public int WindowScreenNo { get; set; }

        [JsonProperty("LocalMediaInfo")]
        public LocalMediaInfo LocalMediaInfo { get; set; }

        public override string ToString()
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(this);
        }

        public UnifiedRequest ToUniversal()
        {
            var sequence = new List<DisplayOperation>();

            if (DisplayAction == DisplayActionV0.Close)
            {
                sequence.Add(DisplayOperation.CloseDisplay);
            } else if (DisplayAction == DisplayActionV0.Open)
            {
                sequence.Add(DisplayOperation.OpenDisplay);
                sequence.Add(DisplayOperation.LoadUri);

                if (this.LocalMediaInfo != null)
                {
                    // Inserting at index 0 makes the download run before the display opens. Open
                    // with media becomes DownloadMedia, OpenDisplay, LoadUri, ExecuteNpHwcEntry.
                    sequence.Insert(0, DisplayOperation.DownloadMedia);
                    sequence.Add(DisplayOperation.ExecuteNpHwcEntry);
                    var param = new
                    {
                        functionName = "InitMedia",
                        type = this.LocalMediaInfo.GetMediaType(),
                        files = this.LocalMediaInfo.GetMediaFiles(),
                        website = this.LocalMediaInfo.IframeWebsiteUrl
                    };
                    // Overwrites any incoming JsParameter. The page receives functionName
                    // InitMedia with the media kind, the file names and the iframe URL.
                    JsParameter = Newtonsoft.Json.JsonConvert.SerializeObject(param);
                }
            }
            else if (DisplayAction == DisplayActionV0.SendJS)
            {
                sequence.Add(DisplayOperation.ExecuteNpHwcEntry);
            }

            // Website is set to the local media page for every V0 action, including Close and
            // SendJS, and JsTimeoutMs is -1 for every V0 request.
            return new UnifiedRequest()
            {
                RequestVersion = 0,
                DisplayOperationSequence = sequence,
                NpHwcJsParameter = JsParameter,
                LocalMediaInfo = LocalMediaInfo,
                WindowScreenNo = WindowScreenNo,
                JsTimeoutMs = -1,
                Website = new Uri("file://" + MediaHandler.MediaLocalHtml)
            };
        }

        /// <summary>
        /// Serialises the Object while hiding Content that could be very long such as Base64
        /// </summary>
        /// <returns>A String Representiaton of the object</returns>
        public string ToString(bool hideBase64)
        {
            if (hideBase64 && this.LocalMediaInfo != null)
            {
                // Placeholders are written into the live object, so the original values are kept
                // here and restored after serializing.
                var backupImages = this.LocalMediaInfo.Images;
                var backupHtml = this.LocalMediaInfo.Base64Html;

                if (backupImages != null)
                {
                    // Swaps the array for one placeholder image whose name holds the count. Three
                    // images are logged as a single entry ending in 3.
                    this.LocalMediaInfo.Images = new Image[] { new Image { Name = "[Content omittet] Images: " + backupImages.Length } };
                }

                if (!String.IsNullOrEmpty(backupHtml))
                {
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
