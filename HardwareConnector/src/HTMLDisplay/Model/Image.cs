/*
 * JSON-mapped pair of an image's name and its Base64-encoded content for media requests.
 */
using Newtonsoft.Json;
using System.Web;

namespace HardwareConnector.HTMLDisplay.Model
{
    public class Image
    {
        [JsonProperty("Name")]
        public string Name { get; set; }

        [JsonProperty("Base64Content")]
        public string Base64Content { get; set; }
    }
}
