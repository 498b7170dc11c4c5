/*
 * Holds a success flag, error text and a payload of any type, each under a JSON name that matches
 * its property name.
 */
using Newtonsoft.Json;

namespace HardwareConnector.HTMLDisplay.Model;

public class ResponseV0
{
    [JsonProperty("IsSuccessfull")] public bool IsSuccessfull { get; set; }
    [JsonProperty("Error")] public string Error { get; set; }
    [JsonProperty("JSON")] public object JSON { get; set; }
}
