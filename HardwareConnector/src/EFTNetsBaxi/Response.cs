/*
 * Outgoing message whose Type is written as the enum name and whose EntryNo echoes the request. An
 * open reply fills only OpenResponse, while display updates fill only DisplayUpdateResponse and
 * leave EntryNo at 0.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace HardwareConnector.EFTNetsBaxi
{
    public class Response
    {
        [JsonConverter(typeof(StringEnumConverter))]
        public ResponseType Type { get; set; }
        public int EntryNo { get; set; }
        public TransactionResponseData TransactionResponse { get; set; }
        public OpenResponseData OpenResponse { get; set; }
        public CloseResponseData CloseResponse { get; set; }
        public GetLastResponseData GetLastResultResponse { get; set; }
        public AdministrationResponseData AdministrationResponse { get; set; }
        public DisplayUpdateResponseData DisplayUpdateResponse { get; set; }
    }
}
