/*
 * Sends the mock terminal's last stored receipt back over the socket. Success is false when that
 * receipt is null, as it is before any transaction has completed. It is also false when the
 * terminal is closed: ReprintLastReceipt then throws, and the exception message becomes
 * ResultString.
 */
using Newtonsoft.Json.Linq;
using Serilog;
using System;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace HardwareConnector.EFTMock
{
    public class ReprintReceiptRequest
    {
        public Task ExecuteAsync(Request request, ISocketResponseManager socketResponseManager)
        {
            var response = new Response() { Type = ResponseType.Reprint };

            try
            {
                var receipt = Terminal.ReprintLastReceipt();

                response.Success = receipt != null;
                response.Receipt = receipt;
                response.ExternalResultReceived = true;
            }
            catch (Exception ex)
            {
                response.Success = false;
                response.ResultString = ex.Message;
            }

            response.AddToLog($"EFT Mock Integration Reprint Last Receipt: {response.Success}");
            response.ExecutingAssemblyVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
            socketResponseManager.InvokeSocket(JObject.FromObject(response));

            return Task.CompletedTask;
        }
    }
}
