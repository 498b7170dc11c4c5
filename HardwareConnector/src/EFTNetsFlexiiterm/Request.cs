using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace HardwareConnector.EFTNetsFlexiiterm
{
    /// <summary>
    /// Request from the till. StartTransaction carries the terminal's folder and the State's
    /// inputs; the answers to the terminal's prompts carry Confirmed, or PhoneAuthResult and
    /// ApprovalCode. EntryNo or the message's Context tells which transaction an answer is for.
    /// </summary>
    public class Request
    {
        [JsonConverter(typeof(StringEnumConverter))]
        public RequestType Type { get; set; }
        public int EntryNo { get; set; }
        /// <summary>
        /// The folder in which FlexiiTerm exchanges its files.
        /// </summary>
        public string Folder { get; set; }
        /// <summary>
        /// Milliseconds to wait for the next file from the terminal, or for the till's commit.
        /// </summary>
        public int Timeout { get; set; } = 120000;
        public decimal Amount { get; set; }
        public string RegisterNo { get; set; }
        public string ReceiptNo { get; set; }
        public decimal Cashback { get; set; }
        public decimal VAT { get; set; }
        public decimal Tips { get; set; }
        public decimal Surcharge { get; set; }
        [JsonConverter(typeof(StringEnumConverter))]
        public CardholderVerificationMethod VerificationMethod { get; set; }
        [JsonConverter(typeof(StringEnumConverter))]
        public TransactionType TransactionType { get; set; }
        /// <summary>
        /// The answer to RequestGenericConfirm.
        /// </summary>
        public bool Confirmed { get; set; }
        /// <summary>
        /// The answer to RequestPhoneApproval; ApprovalCode goes with Input.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public PhoneAuthResult PhoneAuthResult { get; set; }
        public string ApprovalCode { get; set; }
    }
}
