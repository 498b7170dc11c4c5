/*
 * Holds the JSON-serialized result of an EFT mock operation, with the response type written as its
 * enum name and strings defaulting to empty. Each line passed to AddToLog is kept in the Log list
 * and also written to the global Serilog logger. GetLogBufferString then joins the kept lines into
 * one text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Serilog;
using System.Collections.Concurrent;

namespace HardwareConnector.EFTMock
{
    public class Response
    {
        [JsonConverter(typeof(StringEnumConverter))]
        public ResponseType Type { get; set; }
        public int AmountOut { get; set; }
        public int ResultCode { get; set; }
        public bool Success { get; set; }
        public bool ExternalResultReceived { get; set; }
        public bool ForceClosed { get; set; }
        public bool OriginalSuccess { get; set; }
        public string ResultString { get; set; } = "";
        public string ExternalReferenceNo { get; set; } = "";
        public string Receipt { get; set; } = "";
        public string ExecutingAssemblyVersion { get; set; } = "";
        public List<string> Log { get; set; } = new List<string>();
        public string DisplayLine { get; set; } = "";

        public void AddToLog(string line)
        {
            Log.Add(line);
            // Serilog.Log has to be fully qualified because, inside this class, the name Log
            // refers to the list property.
            Serilog.Log.Information(line);
        }

        public string GetLogBufferString()
        {
            if (Log == null || Log.Count == 0)
            {
                return "";
            }

            // Aggregate folds from the left, so ["a","b","c"] becomes "a", newline, "b", newline,
            // "c"; the empty check above is needed because Aggregate without a seed throws on an
            // empty list.
            return Log.Aggregate((i, j) => (i + Environment.NewLine + j));
        }
    }
}
