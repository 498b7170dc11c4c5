/*
 * Holds the media part of a display request as read from JSON: images, videos, an iframe website
 * URL and Base64 HTML. GetMediaType and GetMediaFiles pick one media kind in the order images,
 * then videos, then iframe. GetIframe returns the URL. Each of these getters also writes its
 * result into static caches, so a later request without media info can replay the last media
 * setup.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Web;

namespace HardwareConnector.HTMLDisplay.Model
{
    public class LocalMediaInfo
    {
        /// <summary>
        /// These fields are static, so every instance and request shares them. The matching getter
        /// overwrites each one on every call, even with null or an empty list.
        /// </summary>
        public static string CachedMediaType = null;
        public static List<string> CachedMediaFileList = null;
        public static string CachedIframe = null;

        [JsonProperty("Images")]
        public Image[]? Images { get; set; }

        [JsonProperty("Videos")]
        public Video[]? Videos { get; set; }

        [JsonProperty("WebsiteUrl")]
        public string? IframeWebsiteUrl { get; set; }

        [JsonProperty("Base64Html")]
        public string? Base64Html { get; set; }

        public bool HasImages()
        {
            return Images != null && Images.Length > 0;
        }

        public bool HasVideos()
        {
            return Videos != null && Videos.Length > 0;
        }

        public bool HasIframe()
        {
            return !String.IsNullOrEmpty(IframeWebsiteUrl);
        }

        public string? GetIframe()
        {
            var ret = IframeWebsiteUrl;
            CachedIframe = ret;
            return ret;
        }

        /// <summary>
        /// With both images and videos present, the result is "image". With none of the three, null
        /// is returned and cached, which clears the cached type.
        /// </summary>
        public string? GetMediaType()
        {
            string type = null;
            if (HasImages())
            {
                type = "image";
            }
            else if (HasVideos())
            {
                type = "video";
            }
            else if (HasIframe())
            {
                type = "iframe";
            }

            CachedMediaType = type;
            return type;
        }

        /// <summary>
        /// Uses the same order as GetMediaType, so only names of one kind are listed. Iframe-only
        /// or empty info gives an empty list, not null.
        /// </summary>
        public List<string> GetMediaFiles()
        {
            List<string> files = new List<string>();

            if (HasImages())
            {
                foreach (var f in Images)
                {
                    files.Add(f.Name);
                }
            }
            else if (HasVideos())
            {
                foreach (var f in Videos)
                {
                    files.Add(f.Name);
                }
            }

            CachedMediaFileList = files;
            return files;
        }
    }
}
