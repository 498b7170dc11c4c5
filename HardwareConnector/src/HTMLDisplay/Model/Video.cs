/*
 * Holds a video's name and URL under matching JSON names.
 */
using Newtonsoft.Json;

namespace HardwareConnector.HTMLDisplay.Model;

public class Video
{
    [JsonProperty("Name")] public string Name { get; set; }
    [JsonProperty("Url")]  public string Url  { get; set; }
}
