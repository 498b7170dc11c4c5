/*
 * Defines the JSON shape of an incoming EFT mock request. The request type and connection method
 * are written as enum member names rather than numbers. Most string fields default to empty rather
 * than null. A nested Captions object carries display texts, and those strings have no defaults,
 * so they stay null unless the JSON supplies them.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace HardwareConnector.EFTMock
{
    public class Request
    {
        /// <summary>
        /// StringEnumConverter writes Type as its enum member name and reads it back from that
        /// name.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public RequestType Type { get; set; }
        public int EntryNo { get; set; }
        public int AmountIn { get; set; }
        public int COMPort { get; set; }
        public string IPAddr { get; set; } = "";
        public string ReceiptNo { get; set; } = "";
        public string OriginalExternalReferenceNo { get; set; } = "";
        public string OriginalReceiptNo { get; set; } = "";
        public Captions Captions { get; set; }
        public int Timeout { get; set; }
        public int CancelTimeout { get; set; }
        public int OriginalRequestEntryNo { get; set; }
        [JsonConverter(typeof(StringEnumConverter))]
        public Connection ConnectionMethod { get; set; }
    }

    public class Captions
    {
        public string TimeoutReached { get; set; }
        public string CancelStarted { get; set; } 
        public string CancelError { get; set; }   
        public string CancelSuccess { get; set; } 
        public string TransactionSuccess { get; set; }  
        public string TransactionStarted { get; set; }  
        public string TerminalIsClosed { get; set; }             
        public string ForceClosing { get; set; }        
    }
}
