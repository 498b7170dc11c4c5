/*
 * Version 1 reply. The JsonProperty names fix the JSON keys, including the "IsSuccessfull"
 * spelling.
 */
using Newtonsoft.Json;

namespace HardwareConnector.Handlers.Built_in.HTMLDisplay.Model
{
    public class ResponseV1
    {
        [JsonProperty("IsSuccessfull")]
        public bool IsSuccessfull { get; set; }

        [JsonProperty("Error")]
        public string Error { get; set; }

        [JsonProperty("JsResult")]
        public object JsResult { get; set; }

        /// <summary>
        /// Defaults to 1, which ToV1 relies on because it does not set Version.
        /// </summary>
        [JsonProperty("Version")]
        public int Version { get; set; } = 1;



    }
}
