/*
 * Defines the JSON shape of a card request: CardAction picks the operation, the POS fields are
 * copied into replies by BeIdResponse, and CancelTimeout is the card wait in seconds, where 0 or
 * less keeps the listener's 180-second default.
 */
using Newtonsoft.Json;

namespace HardwareConnector.BelgianEid
{
    public enum CardAction
    {
        Unknown,
        Read,
        RequestCancel
    }

    public class BeIdRequest
    {
        [JsonProperty("CardAction")]
        public CardAction CardAction { get; set; }

        /// <summary>
        /// Computed from CardAction and without a setter, so it is written to JSON but not read
        /// from it.
        /// </summary>
        [JsonProperty("StrCardAction")]
        public string StrCardAction { get { return CardAction.ToString(); } }

        [JsonProperty("PosStoreCode")]
        public string PosStoreCode { get; set; }
        [JsonProperty("PosUnitNo")]
        public string PosUnitNo { get; set; }
        [JsonProperty("SalePosRegisterNo")]
        public string SalePosRegisterNo { get; set; }
        [JsonProperty("SalePosSalesTicketNo")]
        public string SalePosSalesTicketNo { get; set; }
        [JsonProperty("SalespersonCode")]
        public string SalespersonCode { get; set; }
        [JsonProperty("CancelTimeout")]
        public int CancelTimeout { get; set; }


    }
}
