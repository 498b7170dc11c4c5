/*
 * Incoming command whose Type is read and written as the enum name. Each operation reads its own
 * parameter block; OpenRequest uses only EntryNo and OpenParameters.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace HardwareConnector.EFTNetsBaxi
{
    public class Request
    {
        [JsonConverter(typeof(StringEnumConverter))]
        public RequestType Type { get; set; }
        public int EntryNo { get; set; }
        public TransactionRequestData TransactionParameters { get; set; }
        public OpenRequestData OpenParameters { get; set; }
        public CloseRequestData CloseParameters { get; set; }
        public GetLastRequestData GetLastResultParameters { get; set; }
        public AdministrationRequestData AdministrationParameters { get; set; }
    }
}
