/*
 * Rebuilds a local media folder from a request. The folder is deleted and recreated, then images
 * are decoded from base64 or videos are downloaded over HTTP, and finally index.html is decoded
 * and written. Image and video names go through MediaFilePath, which rejects any name that
 * resolves outside the folder. Any exception is logged and turned into an unsuccessful
 * UnifiedResponse that carries the request version, so callers get a response instead of an
 * exception.
 */
using IO = System.IO;
using HardwareConnector.Handlers.Built_in.HTMLDisplay.Model;
using System;
using System.Linq;
using System.Net.Http;
using HardwareConnector.HTMLDisplay;

namespace HardwareConnector.HTMLDisplay
{
    public class MediaHandler
    {
        /// <summary>
        /// Evaluated once, when the type initializes, from the current directory at that time, and
        /// ends with a backslash; Combine with a single argument returns it unchanged.
        /// </summary>
        public static string MediaPath = IO.Path.Combine(IO.Directory.GetCurrentDirectory() + @"\Mediafiles\");
        /// <summary>
        /// The same file that ReconstructHTMLFile writes.
        /// </summary>
        public static string MediaLocalHtml = IO.Path.Combine(MediaPath, "index.html");


        public static UnifiedResponse CreateMedia(HardwareConnector.HTMLDisplay.Model.UnifiedRequest req)
        {
            try
            {
                // Clearing first means files from an earlier request do not remain next to the new
                // ones.
                if (IO.Directory.Exists(MediaPath)) IO.Directory.Delete(MediaPath, true);
                IO.Directory.CreateDirectory(MediaPath);

                // Images take precedence: when both arrays have items, the videos are ignored.
                if (req.LocalMediaInfo.Images != null && req.LocalMediaInfo.Images.Length > 0)
                {
                    ReconstructImages(req.LocalMediaInfo.Images);
                }
                else if (req.LocalMediaInfo.Videos != null && req.LocalMediaInfo.Videos.Length > 0)
                {
                    DownloadVideos(req.LocalMediaInfo.Videos);
                }

                // Runs even when there is no media. If decoding fails here, the folder has already
                // been cleared and refilled with the new media.
                ReconstructHTMLFile(req.LocalMediaInfo.Base64Html);

                return new UnifiedResponse()
                {
                    Successful = true,
                    Version = req.RequestVersion
                };
            }
            catch (Exception exc)
            {
                HTMLDisplayHandler.log("Media Creation Failed: " + exc.ToString(), true);
                return new UnifiedResponse()
                {
                    Successful = false,
                    ErrorMessage = "Media Creation Failed: " + exc.Message,
                    Version = req.RequestVersion
                };
            }
        }

        /// <summary>
        /// A later image with the same name overwrites the earlier file, because File.Create
        /// truncates an existing file.
        /// </summary>
        internal static void ReconstructImages(Model.Image[] images)
        {
            byte[] b64DecodedBytes = null;
            foreach (Model.Image im in images)
            {
                b64DecodedBytes = Convert.FromBase64String(im.Base64Content);
                var path = MediaFilePath(im.Name);
                var stream = IO.File.Create(path);
                stream.Write(b64DecodedBytes, 0, b64DecodedBytes.Length);
                stream.Close();
            }
        }

        private static void DownloadVideos(Model.Video[] videos)
        {
            foreach (var video in videos)
            {
                using HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, video.Url);
                using HttpClient client = new HttpClient();
                
                // The file extension is taken from the path of the URL, without its query; for
                // example, "https://a.b/clip.mp4?t=1" gives ".mp4", a path without one gives none.
                var path = MediaFilePath("video" + video.Name + IO.Path.GetExtension(request.RequestUri.AbsolutePath));

                using HttpResponseMessage res = client.Send(request);
                // The file is written before this method returns.
                IO.File.WriteAllBytes(path, res.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult());

            }
        }

        /// <summary>
        /// For example, the name "..\x.png" resolves to the folder's parent and throws
        /// ArgumentException; the prefix test ignores case.
        /// </summary>
        private static string MediaFilePath(string fileName)
        {
            var basePath = IO.Path.GetFullPath(MediaPath);
            var path = IO.Path.GetFullPath(IO.Path.Combine(basePath, fileName));
            if (!path.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("Invalid media file name: " + fileName);
            }
            return path;
        }

        internal static void ReconstructHTMLFile(string base64HTML)
        {
            var path = IO.Path.Combine(MediaPath, "index.html");
            var data = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(base64HTML));
            IO.File.WriteAllText(path, data);
        }
    }
}
