// Stand-in for the argument and event-argument types of BBS.BAXI, the BAXI .NET terminal control:
// only the members the program sets or reads.
using System;

namespace BBS.BAXI
{
    public class AdministrationArgs
    {
        public string OperID { get; set; } = "";
        public int AdmCode { get; set; }
        public string OptionalData { get; set; } = "";
    }

    public class TransferAmountArgs
    {
        public string OperID { get; set; } = "";
        public int Type1 { get; set; }
        public int Type2 { get; set; }
        public int Type3 { get; set; }
        public int Amount1 { get; set; }
        public int Amount2 { get; set; }
        public int Amount3 { get; set; }
        public string HostData { get; set; } = "";
        public string PaymentConditionCode { get; set; } = "";
        public string OptionalData { get; set; } = "";
        public string AuthCode { get; set; } = "";
        public string ArticleDetails { get; set; } = "";
    }

    public class SendJsonArgs
    {
        public string JsonData { get; set; } = "";
    }

    public class BaxiErrorEventArgs : EventArgs
    {
        public int ErrorCode { get; set; }
        public string ErrorString { get; set; } = "";
    }

    public class DisplayTextEventArgs : EventArgs
    {
        public string DisplayText { get; set; } = "";
        public int DisplaytextID { get; set; }
        public int DisplaytextSourceID { get; set; }
    }

    public class PrintTextEventArgs : EventArgs
    {
        public string PrintText { get; set; } = "";
    }

    public class TerminalReadyEventArgs : EventArgs
    {
    }

    public class JsonReceivedArgs : EventArgs
    {
        public string JsonString { get; set; } = "";
    }

    /// <summary>Result fields shared by the local mode and last financial result events.</summary>
    public abstract class ResultEventArgs : EventArgs
    {
        public int Result { get; set; }
        public int TotalAmount { get; set; }
        public int SurchargeAmount { get; set; }
        public int TipAmount { get; set; }
        public int VerificationMethod { get; set; }
        public int IssuerId { get; set; }
        public int AccumulatorUpdate { get; set; }
        public int RejectionSource { get; set; }
        public string RejectionReason { get; set; } = "";
        public string ResponseCode { get; set; } = "";
        public string TerminalID { get; set; } = "";
        public string Timestamp { get; set; } = "";
        public string StanAuth { get; set; } = "";
        public string SequenceNumber { get; set; } = "";
        public string SessionNumber { get; set; } = "";
        public string TruncatedPan { get; set; } = "";
        public string EncryptedPAN { get; set; } = "";
        public string CardIssuerName { get; set; } = "";
        public string AccountType { get; set; } = "";
        public string AcquirerMerchantID { get; set; } = "";
        public string BankAgent { get; set; } = "";
        public string OrganisationNumber { get; set; } = "";
        public string OptionalData { get; set; } = "";
        public string IAC { get; set; } = "";
        public string AED { get; set; } = "";
        public string ATC { get; set; } = "";
        public string TSI { get; set; } = "";
        public string TVR { get; set; } = "";
        public string AID { get; set; } = "";
        public string TCC { get; set; } = "";
    }

    public class LocalModeEventArgs : ResultEventArgs
    {
        public string LocalModeResultData { get; set; } = "";
        public string XZCounter { get; set; } = "";
    }

    public class LastFinancialResultEventArgs : ResultEventArgs
    {
        public string ResultData { get; set; } = "";
    }
}
