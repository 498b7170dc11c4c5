/*
 * Builds text for the display page: the joined scripts of the requested plugins, and a JSON
 * InitMedia command built from the cached media info.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using HardwareConnector.Handlers.Built_in.HTMLDisplay.Model;

namespace HardwareConnector.Handlers.Built_in.HTMLDisplay
{
    public class JavascriptCodeGenerator
    {
        /// <summary>
        /// Each script is followed by "; ", so two plugins give "A; B; " and an empty list gives
        /// "".
        /// </summary>
        public static string CreatePluginCode(List<Plugin> plugins)
        {
            string code = "";
            foreach (Plugin plugin in plugins)
            {
                code = code + plugin.Script() + "; ";
            }
            return code;
        }

        public static string CachedInitMediaCode()
        {
            // Property names come from the static members, so the JSON keys are Command,
            // CachedMediaType, CachedMediaFileList and CachedIframe.
            var initMedia = new
            {
                Command = "InitMedia",
                HardwareConnector.HTMLDisplay.Model.LocalMediaInfo.CachedMediaType,
                HardwareConnector.HTMLDisplay.Model.LocalMediaInfo.CachedMediaFileList,
                HardwareConnector.HTMLDisplay.Model.LocalMediaInfo.CachedIframe
            };
            return JsonConvert.SerializeObject(initMedia);
        }
    }
}
