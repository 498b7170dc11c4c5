/*
 * Routes each EFT mock socket message to a request class by its Type and tracks the transaction in
 * progress so that later cancel messages can reach it. A fresh request object is created per
 * message; only the transaction slot is shared across messages, and it is set and cleared under
 * _lock. RequestCancel and ForceCancel start nothing themselves: they pass the message's Context
 * to the active TransactionRequest, which ignores a context that differs from its own. An unknown
 * type throws out of InvokeAsync.
 */
using System;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Serilog;

namespace HardwareConnector.EFTMock
{
    public class EFTMockHandler : IHandler
    {
        static readonly object _lock = new object();
        /// <summary>
        /// The TransactionRequest currently being awaited, or null when none is; it is static so a
        /// cancel arriving on a separate message can find it.
        /// </summary>
        static TransactionRequest _activeTransaction;

        public async Task InvokeAsync(SocketMessage socketMessage, ISocketResponseManager socketResponseManager, CancellationToken cancellationToken)
        {
            var request = socketMessage.DeserializeHandlerContent<Request>();
            switch (request.Type)
            {                
                case RequestType.BalanceEnquiry:
                    await new BalanceEnquiryRequest().ExecuteAsync(request, socketResponseManager);
                    break;
                case RequestType.Transaction:
                    var transaction = new TransactionRequest();
                    // Published before ExecuteAsync is awaited, because that await lasts until the
                    // transaction finishes or times out, and cancels must reach it during that
                    // time.
                    lock(_lock)
                        _activeTransaction = transaction;
                    await transaction.ExecuteAsync(request, socketResponseManager, socketMessage.Context);
                    lock (_lock)
                    {
                        // Clears the slot only if it still holds this request's transaction, so
                        // a later transaction started meanwhile stays reachable for cancel.
                        if (_activeTransaction == transaction)
                            _activeTransaction = null;
                    }
                    break;
                case RequestType.Open:
                    await new OpenRequest().ExecuteAsync(request, socketResponseManager);
                    break;
                case RequestType.Close:
                    await new CloseRequest().ExecuteAsync(request, socketResponseManager);                  
                    break;
                case RequestType.Reprint:
                    await new ReprintReceiptRequest().ExecuteAsync(request, socketResponseManager);
                    break;
                case RequestType.Lookup:
                    await new LookupTransactionRequest().ExecuteAsync(request, socketResponseManager);
                    break;
                case RequestType.VerifySetup:
                    await new VerifySetupRequest().ExecuteAsync(request, socketResponseManager);
                    break;
                case RequestType.RequestCancel:
                    // Copied into a local so the null check and the call act on the same object,
                    // even if the finishing transaction clears the slot in between.
                    var cancelled = _activeTransaction;
                    if (cancelled != null)
                        await cancelled.RequestAbort(socketMessage.Context);
                    else
                        Log.Error("No active transaction to request cancellation for");
                    break;
                case RequestType.ForceCancel:
                    var forceCancelled = _activeTransaction;
                    if (forceCancelled != null)
                        await forceCancelled.ForceAbort(socketMessage.Context);
                    else
                        Log.Error("No active transaction to force cancellation for");
                    break;
                case RequestType.Void:
                    await new VoidRequest().ExecuteAsync(request, socketResponseManager);
                    break;
                default:
                    throw new InvalidOperationException("Unknown RequestType");
            }
        }

        public Task Finalize()
        {
            return Task.CompletedTask;
        }
    }
}
