/*
 * Answers a balance enquiry from the mock terminal and sends one response over the socket whether
 * the call succeeds or throws. On success AmountOut carries the terminal's balance; a failure,
 * such as a closed terminal, puts the exception message in ResultString instead.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Reflection;
using System.Threading.Tasks;

namespace HardwareConnector.EFTMock
{
    public class BalanceEnquiryRequest
    {
        public Task ExecuteAsync(Request request, ISocketResponseManager socketResponseManager)
        {
            var response = new Response() { Type = ResponseType.BalanceEnquiry };

            try
            {
                response.AmountOut = Terminal.BalanceEnquiry();
                response.Success = true;
                response.ExternalResultReceived = true;
            }
            catch (Exception ex)
            {
                response.Success = false;
                response.ResultString = ex.Message;
            }

            response.AddToLog($"EFT Mock Integration Balance Enquiry: {response.Success} {response.AmountOut}");
            // Stamped after the try/catch, so the success and the failure replies both carry the
            // version.
            response.ExecutingAssemblyVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
            socketResponseManager.InvokeSocket(JObject.FromObject(response));

            return Task.CompletedTask;
        }
    }
}
