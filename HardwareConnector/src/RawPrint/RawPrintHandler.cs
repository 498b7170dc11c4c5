/*
 * Prints raw bytes to a named printer. The base64 PrintJob is decoded and handed to an
 * IPrintSpooler with the printer name, and the result is logged and sent back as JSON. The
 * parameterless constructor uses WindowsSpooler on Windows and throws
 * PlatformNotSupportedException on other platforms; the other constructor accepts any spooler.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Serilog;

namespace HardwareConnector.RawPrint
{
    public class RawPrintHandler : IHandler
    {
        private IPrintSpooler _spooler;
        public RawPrintHandler()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                _spooler = new WindowsSpooler();
            } else 
            {
                throw new PlatformNotSupportedException();
            }
        }
        public RawPrintHandler(IPrintSpooler spooler) 
        {
            _spooler = spooler;
        }

        public Task InvokeAsync(SocketMessage socketMessage, ISocketResponseManager socketResponseManager, CancellationToken cancellationToken)
        {
            RawPrintRequest request = socketMessage.DeserializeHandlerContent<RawPrintRequest>();
            RawPrintResponse response = new RawPrintResponse();

            byte[] printBytes = Convert.FromBase64String(request.PrintJob);
            try {
                (bool printed, int errorCode) = _spooler.SendBytesToPrinter(request.PrinterName, printBytes, printBytes.Length);
                response.success = printed;
                // The code is stored even on success, so a successful print through WindowsSpooler
                // reports "0".
                response.errorText = $"{errorCode}";
            } catch (Exception e) {
                response.success = false;
                // Exceptions from the spooler become a failure response instead of escaping.
                response.errorText = e.Message;
                Log.Warning(e, "Unhandled exception while raw printing");
            }

            Log.Information(response.success ? "Printed successfully to " + request.PrinterName : "Error when printing to " + request.PrinterName + ": " + response.errorText);
            socketResponseManager.InvokeSocket(JObject.FromObject(response));
            return Task.CompletedTask;
        }

        public Task Finalize()
        {
            // No destructor needed here, task is always completed right away
            return Task.CompletedTask;
        }
    }

    public class RawPrintRequest
    {
        public string PrinterName { get; set; }
        public string PrintJob { get; set; }
    }

    /// <summary>
    /// The lowercase property names give the JSON keys "success" and "errorText" exactly as
    /// written.
    /// </summary>
    public class RawPrintResponse
    {
        public bool success { get; set; }
        public string errorText { get; set; } = "";
    }
}
