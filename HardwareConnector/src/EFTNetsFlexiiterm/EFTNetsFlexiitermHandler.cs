using System;
using System.Threading;
using System.Threading.Tasks;
using Serilog;

namespace HardwareConnector.EFTNetsFlexiiterm
{
    /// <summary>
    /// Routes each till request to the FlexiiTerm transaction. A handler instance is made per
    /// message, so the running transaction, which holds the answer it waits for, is kept
    /// statically; the till's answers and aborts reach it by Context or entry number.
    /// </summary>
    public class EFTNetsFlexiitermHandler : IHandler
    {
        static readonly object _lock = new object();
        static TransactionRequest _activeTransaction;

        public async Task InvokeAsync(SocketMessage socketMessage, ISocketResponseManager socketResponseManager, CancellationToken cancellationToken)
        {
            var request = socketMessage.DeserializeHandlerContent<Request>();
            switch (request.Type)
            {
                case RequestType.StartTransaction:
                    // A new transaction replaces any earlier one, so answers and aborts always reach
                    // the most recent transaction.
                    var transaction = new TransactionRequest(request, socketResponseManager, socketMessage.Context);
                    lock (_lock)
                        _activeTransaction = transaction;
                    await transaction.ExecuteAsync();
                    lock (_lock)
                    {
                        if (_activeTransaction == transaction)
                            _activeTransaction = null;
                    }
                    break;
                case RequestType.RequestAbort:
                    var active = Find(request, socketMessage.Context);
                    if (active != null)
                        active.RequestAbort();
                    else
                        Log.Error("No active transaction to request cancellation for");
                    break;
                case RequestType.ReceiptCheckResult:
                case RequestType.CardDataResult:
                case RequestType.GenericConfirmResult:
                case RequestType.PhoneApprovalResult:
                case RequestType.TransactionResultCommitted:
                case RequestType.RecheckReceiptConfirmResult:
                case RequestType.ReceiptDataCommitted:
                    var waiting = Find(request, socketMessage.Context);
                    if (waiting != null)
                        waiting.Answer(request);
                    else
                        Log.Error($"No active transaction waits for {request.Type}");
                    break;
                default:
                    throw new InvalidOperationException("Unknown RequestType");
            }
        }

        static TransactionRequest Find(Request request, string context)
        {
            lock (_lock)
            {
                if (_activeTransaction != null &&
                    (_activeTransaction.Context == context || _activeTransaction.EntryNo == request.EntryNo))
                    return _activeTransaction;
                return null;
            }
        }

        /// <summary>
        /// Nothing to release; the terminal is a program of its own.
        /// </summary>
        public Task Finalize()
        {
            return Task.CompletedTask;
        }
    }
}
