/*
 * Defines the JSON message sent back for each stage of a card request, from progress notices
 * through the final card data. Only Type needs setting; RspType and Success are computed from it
 * whenever they are read, so they always agree with it.
 */
using Newtonsoft.Json;
using System;

namespace HardwareConnector.BelgianEid
{
    public enum RspType
    {
        Unknown,
        Update,
        TokenWait,
        Error,
        Cancel,
        Success
    }

    public class BeIdResponse
    {
        public BeIdResponse() {}
        /// <summary>
        /// Copies the POS identifiers and CancelTimeout from the request so the reply can be
        /// matched to it; req must not be null. The parameterless constructor leaves these null and
        /// 0.
        /// </summary>
        public BeIdResponse(BeIdRequest req) {
            PosStoreCode = req.PosStoreCode;
            PosUnitNo = req.PosUnitNo;
            SalePosRegisterNo = req.SalePosRegisterNo;
            SalePosSalesTicketNo = req.SalePosSalesTicketNo;
            SalespersonCode = req.SalespersonCode;
            CancelTimeout = req.CancelTimeout;
        }

        [JsonProperty("Type")]
        public RspType Type { get; set; }

        [JsonProperty("RspType")]
        public string RspType { get { return Type.ToString(); } }

        /// <summary>
        /// True only when Type is Success; like RspType it has no setter.
        /// </summary>
        [JsonProperty("Success")]
        public bool Success { get { return Type == HardwareConnector.BelgianEid.RspType.Success; } }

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

        [JsonProperty("Message")]
        public string Message { get; set; }
        [JsonProperty("FirstName")]
        public string FirstName { get; set; }
        [JsonProperty("LastName")]
        public string LastName { get; set; }
        [JsonProperty("IdCardNumber")]
        public string IdCardNumber { get; set; }
        [JsonProperty("Street")]
        public string Street { get; set; }
        [JsonProperty("PostalCode")]
        public string PostalCode { get; set; }
        [JsonProperty("Municipality")]
        public string Municipality { get; set; }
        /// <summary>
        /// The three file fields hold Base64 text of the raw card files; all card data fields stay
        /// null unless a read succeeds.
        /// </summary>
        [JsonProperty("IdentityFile")]
        public string IdentityFile { get; set; }
        [JsonProperty("AddressFile")]
        public string AddressFile { get; set; }
        [JsonProperty("PictureFile")]
        public string PictureFile { get; set; }


    }
}
