/*
 * Carries the transaction parameters sent toward the terminal and the result data returned from
 * it, as plain property bags. TransactionRequest logs Amount1 and Type1 and reads GetStoreboxToken
 * to decide whether a token is fetched. On the response it sets ErrorMessage, ExternalRequestSent,
 * ReceivedExternalResponse, StoreboxPayload and ExecutingAssemblyVersion. String fields default to
 * empty, except the nullable StoreboxPayload.
 */
using System;
using BBS.BAXI;
using Serilog;

namespace HardwareConnector.EFTNetsBaxi
{
    public class TransactionRequestData
    {
        public int Amount1 { get; set; }
        public int Amount2 { get; set; }
        public int Amount3 { get; set; }
        public int Type1 { get; set; }
        public int Type2 { get; set; }
        public int Type3 { get; set; }
        public String PaymentCondition { get; set; } = "";
        public String HostData { get; set; } = "";
        public String OptionalData { get; set; } = "";
        public String PhoneAuthCode { get; set; } = "";
        /// <summary>
        /// When true, StartTransaction fetches a Storebox token before the transaction and copies
        /// its payload into the response.
        /// </summary>
        public bool GetStoreboxToken { get; set; }
    }

    public class TransactionResponseData
    {
        public int ErrorCode { get; set; }
        /// <summary>
        /// In error responses built by TransactionRequest, a session that would not open gives
        /// false for both this and ReceivedExternalResponse. An exception gives this true, and
        /// ReceivedExternalResponse is true only for TerminalOperationErrorException.
        /// </summary>
        public bool ExternalRequestSent { get; set; }
        public bool ReceivedExternalResponse { get; set; }
        public bool ForceAborted { get; set; }
        public int SurchargeAmount { get; set; }
        public int TipAmount { get; set; }
        public int RejectionSource { get; set; }
        public int TotalAmount { get; set; }
        public int VerificationMethod { get; set; }
        public int IssuerId { get; set; }
        public int AccumulatorUpdate { get; set; }
        public int Result { get; set; }
        public String ErrorMessage { get; set; } = "";
        public String TerminalID { get; set; } = "";
        public String ExecutingAssemblyVersion { get; set; } = "";
        public String Receipt1 { get; set; } = "";
        public String Receipt2 { get; set; } = "";
        public String OptionalData { get; set; } = "";
        public String AccountType { get; set; } = "";
        public String EncryptedPAN { get; set; } = "";
        public String BankAgent { get; set; } = "";
        public String OrganisationNumber { get; set; } = "";
        public String IAC { get; set; } = "";
        public String AED { get; set; } = "";
        public String ATC { get; set; } = "";
        public String TSI { get; set; } = "";
        public String TVR { get; set; } = "";
        public String AID { get; set; } = "";
        public String TCC { get; set; } = "";
        public String ResponseCode { get; set; } = "";
        public String CardIssuerName { get; set; } = "";
        public String XZCounter { get; set; } = "";
        public String AcquirerMerchantID { get; set; } = "";
        public String RejectionReason { get; set; } = "";
        public String SequenceNumber { get; set; } = "";
        public String StanAuth { get; set; } = "";
        public String SessionNumber { get; set; } = "";
        public String Timestamp { get; set; } = "";
        public String TruncatedPan { get; set; } = "";
        /// <summary>
        /// TransactionRequest sets this to empty after a completed run without a token, but leaves
        /// it null on the error responses it builds itself.
        /// </summary>
        public String? StoreboxPayload { get; set; }
    }
}
