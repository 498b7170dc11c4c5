/*
 * Holds the result of an administration operation for the socket response: the sent and received
 * flags, error code and text, receipts, display text, and the transaction values copied from the
 * terminal's local-mode event.
 */
namespace HardwareConnector.EFTNetsBaxi
{
  public class AdministrationResponseData 
  {
    public bool ExternalRequestSent { get; set; } // Implies that listener.Execute() as called
    public bool ExternalResponseReceived { get; set; } // Implies that listener.Execute() has received an external response
    /// <summary>
    /// Set from the BAXI error event; it stays 0 when no such event arrives.
    /// </summary>
    public int ErrorCode { get; set; }
    public string ErrorMessage { get; set; }  = "";

    /// <summary>
    /// Filled in by the request classes just before the response is sent.
    /// </summary>
    public string ExecutingAssemblyVersion { get; set; } = "";

    // From BaxiPI.dll Callback Definitions.
    public string Receipt1 { get; set; } = "";
    /// <summary>
    /// Receives every print text after the first, so only the last of them remains.
    /// </summary>
    public string Receipt2 { get; set; } = "";
    /// <summary>
    /// All display texts of the operation, joined together.
    /// </summary>
    public string DisplayText { get; set; } = "";
    public string LocalModeResultData { get; set; } = "";
    public string OptionalData { get; set; } = "";
    /// <summary>
    /// String members default to empty, so they serialize as empty strings unless an event assigns
    /// a different value.
    /// </summary>
    public string AccountType { get; set; } = "";    
    public int SurchargeAmount { get; set; } 
    public string EncryptedPAN { get; set; } = "";
    public string BankAgent { get; set; } = "";
    public string OrganisationNumber { get; set; } = "";
    public int TipAmount { get; set; } 
    public int RejectionSource { get; set; } 
    public string IAC { get; set; } = "";
    public string AED { get; set; } = "";
    public int TotalAmount { get; set; } 
    public string ATC { get; set; } = "";
    public string TSI { get; set; } = "";
    public string TVR { get; set; } = "";
    public string AID { get; set; } = "";
    public string TCC { get; set; } = "";
    public string ResponseCode { get; set; } = "";
    public string CardIssuerName { get; set; } = "";
    public int VerificationMethod { get; set; }
    public string XZCounter { get; set; } = "";
    public string AcquirerMerchantID { get; set; } = "";
    public int IssuerId { get; set; } 
    public int AccumulatorUpdate { get; set; }
    public string RejectionReason { get; set; } = "";
    public string SequenceNumber { get; set; } = "";
    public int Result { get; set; }
    public string StanAuth { get; set; } = "";
    public string SessionNumber { get; set; } = "";
    public string Timestamp { get; set; } = "";
    public string TruncatedPan { get; set; } = "";
    public string TerminalID { get; set; } = "";
  }
}
