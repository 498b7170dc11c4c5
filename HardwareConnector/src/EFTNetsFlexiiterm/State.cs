using Newtonsoft.Json;
using System;
using System.Text;

namespace HardwareConnector.EFTNetsFlexiiterm;

/// <summary>
/// Transaction state. It is serialized and passed back and forth to FlexiiTerm after callbacks etc.
/// </summary>

[Serializable()]
public class State{
    /// <summary>
    /// The error text of the transaction handling.
    /// </summary>
    public string ErrorText { get; set; } = "";
    /// <summary>
    /// This is the top display message text when the device isn't in a transaction handling role, but the idle role.
    /// </summary>
    public string MessageText { get; set; } = "";
    /// <summary>
    /// The top text on the LCD, often used for pay at the counter.
    /// </summary>
    public string PanelText2 { get; set; } = "";
    /// <summary>
    /// This is the text which appear in status bar during the transaction handling.
    /// </summary>
    public string StatusText { get; set; } = "";
    /// <summary>
    /// Number of steps in the status bar progress during the transaction handling.
    /// </summary>
    public int NoOfSteps { get; set; } = 8;
    /// <summary>
    /// The entry number from the integration, would be used when we do card-present registrations etc.
    /// </summary>
    public int RequestEntryNo { get; set; }
    /// <summary>
    /// This would be the captured amount, could be higher than the authorized amount in case of a recurring.
    /// </summary>
    public decimal CapturedAmount { get; set; }
    /// <summary>
    /// This is 12 first digits of card's PAN. This field will not appear in some system modules
    /// (such as Poland's EFTPOS, and others), due to certification requirements.
    /// </summary>
    public string? CardPan { get; set; }
    /// <summary>
    /// This field contains the  receipt data handled by FlexiiTerm, in which the Integration auto print the receipt.
    /// </summary>
    public string[]? ReceiptData { get; set; }
    /// <summary>
    /// This is the amount part in the transaction
    /// </summary>
    public decimal Amount { get; set; }
    /// <summary>
    /// The cash-register number, which is used to identify where the request is made.
    /// Must be returned as it is in all cases, also during recursive calls to the integration to get additional data.
    /// The transaction ID is built by the GetTransactionID() method, 
    /// which concatenates the cash-register number with the receipt number value.
    /// </summary>
    public string RegisterNo { get; set; }
    /// <summary>
    /// The receipt number, which is used to identify the request made.
    /// Must be returned as it is in all cases, also during recursive calls to the integration to get additional data.
    /// The transaction ID is built by the GetTransactionID() method, 
    /// which concatenates the cash-register number with the receipt number value.
    /// </summary>
    public string ReceiptNo { get; set; }
    /// <summary>
    /// The cardholder verification method to be used in the transaction.
    /// </summary>
    public CardholderVerificationMethod VerificationMethod { get; set; }
    /// <summary>
    /// The "type" of transaction, can be used along with refunds etc to angle in which system mode EFTPOS should be.
    /// </summary>
    public TransactionType TransactionType { get; set; }
    /// <summary>
    /// An extra amount which is carved out from the Amount field and returned in cash at the POS at the same time as 
    /// the purchase is completed.  
    /// </summary>
    public decimal Cashback { get; set; }
    /// <summary>
    /// This amount is not required by most terminals, but is part of 
    /// the final settlement to their merchant. Only used in a (limited) number of countries.
    /// </summary>
    public decimal VAT { get; set; }
    /// <summary>
    /// The tips amount.
    /// </summary>
    public decimal Tips { get; set; }
    /// <summary>
    /// The amount of money the merchant chooses to add to the payment to cover 
    /// for charging the consumer credit/debit cards. You can either add a surcharge to a payment by including a part of the 
    /// amount in the cash out amount, which then lowers the consumers requested amount. Or you can simply present this amount to the 
    /// consumer as a non-requested surcharge amount, which will be approved or not along with the payment.
    /// </summary>
    public decimal Surcharge { get; set; }
    public string TextConfirm { get; set; }
    /// <summary>
    /// Only public properties go into the JSON, so these internal members are not carried through
    /// Serialize and Deserialize; a restored State has them back at their initial values, for
    /// example IndicatorText as "Open" and "Closed".
    /// </summary>
    internal string[] IndicatorText { get; set; } = new string[] { "Open", "Closed" };
    internal bool Wait { get; set; }
    internal bool WaitConfirm { get; set; }
    internal bool WaitApplication { get; set; }
    internal bool WaitVoiceApproval { get; set; }
    internal int StatusCode { get; set; }
    internal int Progress { get; set; }
    /// <summary>
    /// Sets the indicator captions by splitting the text on whitespace.
    /// </summary>
    /// <param name="text"></param>
    public void SetIndicatorCaption(string text) {
        // Split with no arguments splits on any whitespace and keeps empty entries, so "Open
        // Closed" with two spaces gives three captions. Empty text gives one empty caption, and
        // null text throws.
        IndicatorText = text.Split();
    }
    /// <summary>
    /// Appends the register number and receipt number.
    /// </summary>
    /// <returns></returns>
    internal string GetTransactionID() {
        // A null RegisterNo or ReceiptNo is joined as an empty string, so register "12" and
        // receipt "3456" give "12 | 3456". Both values must stay unchanged across callbacks, or
        // the id no longer matches.
        return this.RegisterNo + " | " + this.ReceiptNo;
    }

    public string Serialize()
    {
        return Serialize(this);
    }

    /// <summary>
    /// This takes any object, and is not limited to State. The JSON is UTF-8 encoded and then
    /// Base64 encoded, so the result holds only Base64 characters and can be passed along as plain
    /// text.
    /// </summary>
    public static string Serialize(object o)
    {
        var json = JsonConvert.SerializeObject(o);
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(json));
    }

    public static State Deserialize(string s)
    {
        // The as cast gives null instead of throwing when the input holds the JSON literal null.
        // Callers must handle a null State.
        return DeserializeAsType(s, typeof(State)) as State;
    }

    /// <summary>
    /// This reverses Serialize in the opposite order: first Base64 decoding, then UTF-8 decoding,
    /// then JSON parsing. Input that is not valid Base64 throws a FormatException before any JSON
    /// is read.
    /// </summary>
    public static object DeserializeAsType(string s, Type t)
    {
        var json = Encoding.UTF8.GetString(Convert.FromBase64String(s));
        // Properties missing from the JSON keep the values the constructor and initializers give
        // them, such as NoOfSteps set to 8.
        return JsonConvert.DeserializeObject(json, t);
    }


}
