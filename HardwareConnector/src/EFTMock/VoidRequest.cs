/*
 * Voids an earlier mock transaction, found by terminal reference or failing that by customer
 * reference, and reports the outcome over the socket. The void rewrites the stored Transaction
 * object itself, so a later lookup returns it as unsuccessful with result VOID and code 40.
 */
using System;
using System.Reflection;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace HardwareConnector.EFTMock
{
    public class VoidRequest
    {
        public Task ExecuteAsync(Request request, ISocketResponseManager socketResponseManager)
        {
            var response = new Response() { Type = ResponseType.Void };

            try
            {
                var trx = Terminal.LookupTransactionViaTerminalReference(request.OriginalExternalReferenceNo);

                if (trx == null)
                    trx = Terminal.LookupTransactionViaCustomerReference(request.OriginalRequestEntryNo.ToString());

                // When neither lookup finds a transaction, no result fields are filled, but the
                // reply still marks an external result as received.
                if (trx != null)
                {
                    trx.Void();
                    response.Success = true;
                    // The original amount is still reported, because Void leaves Amount unchanged.
                    response.AmountOut = trx.Amount;
                    response.ResultCode = 10;
                    response.ResultString = "VOIDED";
                }

                response.ExternalResultReceived = true;
            }
            catch (Exception ex)
            {
                response.Success = false;
                response.ResultString = ex.Message;
            }

            response.AddToLog($"EFT Mock Integration Transaction Void: {response.Success}, {request.OriginalExternalReferenceNo}, {request.OriginalRequestEntryNo}");
            response.ExecutingAssemblyVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
            socketResponseManager.InvokeSocket(JObject.FromObject(response));

            return Task.CompletedTask;
        }
    }
}
