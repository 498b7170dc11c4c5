/*
 * Looks up an earlier mock transaction and reports its stored outcome over the socket. The
 * terminal reference is tried first; the original request entry number, as a string, is then tried
 * as a customer reference. Success means only that a record was found, while OriginalSuccess says
 * whether that payment was approved.
 */
using Serilog;
using System;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using System.Reflection;

namespace HardwareConnector.EFTMock
{
    public class LookupTransactionRequest
    {
        public Task ExecuteAsync(Request request, ISocketResponseManager socketResponseManager)
        {
            var response = new Response() { Type = ResponseType.Lookup };

            try
            {
                // Both lookups throw TerminalNotOpenException while the terminal is closed, which
                // lands in the catch with Success false.
                var trx = Terminal.LookupTransactionViaTerminalReference(request.OriginalExternalReferenceNo);

                if (trx == null)
                    trx = Terminal.LookupTransactionViaCustomerReference(request.OriginalRequestEntryNo.ToString());

                response.Success = trx != null;

                if (response.Success)
                {
                    response.Receipt = trx.Receipt;
                    response.ResultCode = trx.ResultCode;
                    response.ResultString = trx.ResultString;
                    response.ExternalReferenceNo = trx.ReferenceNo;
                    response.OriginalSuccess = trx.Successful;
                    // AmountOut is filled only for an approved original, so a found but declined
                    // transaction reports no amount.
                    if (trx.Successful)
                    {
                        response.AmountOut = trx.Amount;
                    }
                }

                response.ExternalResultReceived = true;
            }
            catch (Exception ex)
            {
                response.Success = false;
                response.ResultString = ex.Message;
            }

            response.AddToLog($"EFT Mock Integration Transaction Lookup: {response.Success}, {response.ExternalReferenceNo}, {response.AmountOut}");
            response.ExecutingAssemblyVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
            socketResponseManager.InvokeSocket(JObject.FromObject(response));

            return Task.CompletedTask;
        }
    }
}
