/*
 * Runs one payment on the mock terminal for a socket request, sending display-line updates along
 * the way and a single final response. It subscribes to Terminal's static completion event, starts
 * the transaction and blocks on _completedEvent. The wait ends when the handler copies the result
 * in, or when the request timeout passes, which triggers a cancel attempt. RequestAbort and
 * ForceAbort can arrive from other messages during that wait. SendResult lets only the first final
 * send through, so a force close answers at once and the later normal result is dropped.
 */
using Newtonsoft.Json.Linq;
using Serilog;
using System;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace HardwareConnector.EFTMock
{
    public class TransactionRequest
    {
        public string Context { get; set; }

        /// <summary>
        /// True once PerformTransaction has returned, which tells the catch whether there is a
        /// terminal transaction to cancel.
        /// </summary>
        bool _requestSend = false;
        bool _responseSend = false;

        Request _request;
        Response _response;
        Transaction _transaction;
        ISocketResponseManager _socketResponseManager;
        object _responseLock = new object();

        /// <summary>
        /// Set by the completion handler; the main wait and a cancel's wait both block on it.
        /// </summary>
        ManualResetEvent _completedEvent = new ManualResetEvent(false);

        public async Task ExecuteAsync(Request request, ISocketResponseManager socketResponseManager, string context)
        {
            Context = context;
            _socketResponseManager = socketResponseManager;
            _request = request;
            _response = new Response() { Type = ResponseType.Transaction };

            try
            {
                await StartTransaction(request, context);
            }
            catch (Exception ex)
            {
                _response.Success = false;
                _response.ResultString = ex.Message;
                SendResult();
            }
        }

        async Task StartTransaction(Request request, string context)
        {
            try
            {
                _response.AddToLog($"Initializing EFT Mock Transaction with amount {request.AmountIn}");
            
                // Subscribed before the transaction starts, because completion is raised from a
                // background task and could otherwise fire before anyone listens.
                Terminal.OnTransactionDone += Terminal_OnTransactionDone;
                _transaction = Terminal.PerformTransaction(request.AmountIn, request.EntryNo.ToString());
                _requestSend = true;

                // Send display message that we are awaiting response
                UpdateDisplay(request.Captions.TransactionStarted);

                var success = _completedEvent.WaitOne(request.Timeout);

                if (!success)
                {
                    UpdateDisplay(request.Captions.TimeoutReached);
                    // The abort outcome is not used further: SendResult below sends whatever the
                    // handler has filled in, or the initial response if nothing completed.
                    success = await RequestAbort(context);
                }
            }
            catch (Exception ex)
            {
                Terminal.OnTransactionDone -= Terminal_OnTransactionDone;

                // If PerformTransaction threw, nothing was started and the failure itself is the
                // answer; otherwise the running transaction is asked to stop.
                if (_requestSend)
                    Terminal.RequestCancelTransaction();
                else
                    _response.ExternalResultReceived = true;

                if (ex is TerminalNotOpenException)
                {
                    _response.ResultCode = -100;
                    UpdateDisplay(request.Captions.TerminalIsClosed);
                }

                _response.Success = false;
                _response.AddToLog($"EFT Mock Transaction Exception ({_response.ResultCode})");
            }

            Terminal.OnTransactionDone -= Terminal_OnTransactionDone;
            SendResult();
        }

        void Terminal_OnTransactionDone(object sender, TransactionDoneEventArgs e)
        {
            // The event is static: another request's transaction is not this one's result.
            if (e.Transaction != _transaction)
                return;

            Terminal.OnTransactionDone -= Terminal_OnTransactionDone;

            if (e.Transaction.Successful)
                UpdateDisplay(_request.Captions.TransactionSuccess);

            _response.Receipt = e.Transaction.Receipt;
            _response.ResultCode = e.Transaction.ResultCode;
            _response.ResultString = e.Transaction.ResultString;
            _response.Success = e.Transaction.Successful;
            _response.ExternalReferenceNo = e.Transaction.ReferenceNo;
            _response.ExternalResultReceived = true;

            // Only an approved transaction reports an amount, so a declined or cancelled one
            // leaves AmountOut unset.
            if (_response.Success)
                _response.AmountOut = e.Transaction.Amount;

            _response.AddToLog($"EFT Mock Transaction completed, receiptNo: {_request.ReceiptNo}, extRefNo: {_response.ExternalReferenceNo}, amount: {_response.AmountOut}");
            // Releases whichever wait is active, either the main Timeout wait or a cancel's
            // CancelTimeout wait.
            _completedEvent.Set();
        }

        void UpdateDisplay(string text)
        {
            var response = new Response() { Type = ResponseType.UpdateDisplay, DisplayLine = text };
            _socketResponseManager?.InvokeSocket(JObject.FromObject(response));
        }

        void SendResult()
        {
            // The outer test skips the lock once a response has been sent. The inner test stops a
            // force close and the normal finish from both sending.
            if (!_responseSend)
            {
                lock (_responseLock)
                {
                    if (!_responseSend)
                    {
                        _response.ExecutingAssemblyVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                        _socketResponseManager.InvokeSocket(JObject.FromObject(_response));
                        _responseSend = true;
                    }
                }
            }
        }

        public async Task<bool> RequestAbort(string context)
        {
            // An abort whose context differs from the one this transaction started with is ignored
            // and reported as not aborted.
            if (context != Context)
            {
                Log.Warning("Skipping abort request. Mismatch in context id");
                return false;
            }

            // Runs on the thread pool because waiting for confirmation blocks for up to
            // CancelTimeout.
            return await Task.Run<bool>(() =>
            {
                // Try to abort transaction
                if (Terminal.RequestCancelTransaction())
                {
                    UpdateDisplay(_request.Captions.CancelStarted);

                    // Wait for confirmation if cancel succeeded will result will contain transaction result (successful, declined or failed)
                    var cancelSuccess = _completedEvent.WaitOne(_request.CancelTimeout);
                    UpdateDisplay(cancelSuccess ? _request.Captions.CancelSuccess : _request.Captions.CancelError);

                    return cancelSuccess;
                }

                return false;
            });
        }

        public async Task ForceAbort(string context)
        {
            if (context != Context)
            {
                Log.Warning("Skipping force abort. Mismatch in context id");
                return;
            }

            await Task.Run(() =>
            {
                // The response is sent at once without waiting for the terminal; the result that
                // arrives later is dropped by SendResult.
                _response.ForceClosed = true;
                UpdateDisplay(_request.Captions.ForceClosing);
                SendResult();
            });
        }
    }
}
