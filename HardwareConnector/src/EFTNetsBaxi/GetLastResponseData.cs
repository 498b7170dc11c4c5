/*
 * Holds the result of a last-transaction query as plain settable properties, with no logic of its
 * own. Its card and authorisation fields have the same names as the ones TransactionListener
 * copies from a local-mode event. It adds request and response flags, error details, receipts,
 * display text, the running assembly version and a separate GetLastResult code. Response carries
 * it in its GetLastResultResponse slot.
 */
namespace HardwareConnector.EFTNetsBaxi
{
    public class GetLastResponseData{
        /// <summary>
        /// Both flags start false, so a reply built before any terminal contact shows that nothing
        /// was sent or received.
        /// </summary>
        public bool ExternalRequestSent { get; set; } = false;   
        public bool ExternalResponseReceived { get; set; } = false;   
        public int ErrorCode { get; set; }
        public string ErrorMessage { get; set; } = "";
        public string ExecutingAssemblyVersion { get; set; } = "";
        public int SurchargeAmount { get; set; }
        public int TipAmount { get; set; }
        public int RejectionSource { get; set; }
        /// <summary>
        /// String members start as an empty string rather than null, so a serialized reply carries
        /// empty strings for values that were never set.
        /// </summary>
        public string Receipt1 { get; set; } = "";
        public string Receipt2 { get; set; } = "";
        public string DisplayText { get; set; } = "";
        public string LocalModeResultData { get; set; } = "";
        public int TotalAmount { get; set; }
        public int VerificationMethod { get; set; }
        public int IssuerId { get; set; }
        public string OptionalData { get; set; } = "";
        public string AccountType { get; set; } = "";
        public string EncryptedPAN { get; set; } = "";
        public string BankAgent { get; set; } = "";
        public string OrganisationNumber { get; set; } = "";
        public string IAC { get; set; } = "";
        public string AED { get; set; } = "";
        public string ATC { get; set; } = "";
        public string TSI { get; set; } = "";
        public string TVR { get; set; } = "";
        public string AID { get; set; } = "";
        public int AccumulatorUpdate { get; set; }
        public string TCC { get; set; } = "";
        public string ResponseCode { get; set; } = "";
        public string CardIssuerName { get; set; } = "";
        public string XZCounter { get; set; } = "";
        public string AcquirerMerchantID { get; set; } = "";
        public string RejectionReason { get; set; } = "";
        public string SequenceNumber { get; set; } = "";
        public string StanAuth { get; set; } = "";
        public string SessionNumber { get; set; } = "";
        public string Timestamp { get; set; } = "";
        public string TruncatedPan { get; set; } = "";
        public string TerminalID { get; set; } = "";
        public int Result { get; set; }
        public int GetLastResult { get; set; }
    }
}
