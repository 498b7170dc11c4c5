/*
 * Runs one card payment transaction on the shared BAXI session and reports the result to the
 * socket response manager as a JSON Response. ExecuteAsync constructs and opens the shared
 * BAXIInstance session when needed. StartTransaction then takes a BaxiCtrl reference, fetches a
 * Storebox token if asked, awaits the transaction listener and passes the result to
 * SendTransactionResponse. A force-abort flag guarded by _forceLock lets ForceAbort suppress a
 * late result. The BaxiCtrl reference is released either in SendTransactionResponse or on that
 * suppressed path.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using BBS.BAXI;
using Serilog;

namespace HardwareConnector.EFTNetsBaxi
{
    public class TransactionRequest
    {
        /// <summary>
        /// Set once the transaction is given up, by ForceAbort or by an exception. Writes happen
        /// under _forceLock, and volatile lets ForceAbort's first check read it without the lock.
        /// </summary>
        private volatile bool _forceAborted = false;
        private readonly object _forceLock = new object();

        /// <summary>
        /// Non-null only from GetBaxiCtrlReference in StartTransaction until its release;
        /// RequestAbort reaches the terminal through it, so an abort before that point sends
        /// nothing.
        /// </summary>
        private BaxiCtrl _baxiCtrl;
        private ISocketResponseManager _socketResponseManager;

        public Request _request { get; set; }
        /// <summary>
        /// Compared by RequestAbort, so only a caller passing the same context can cancel this
        /// transaction.
        /// </summary>
        public string Context { get; set; }

        public TransactionRequest(Request request, ISocketResponseManager socketResponseManager, string context)
        {
            Context = context;
            _request = request;
            _socketResponseManager = socketResponseManager;
        }

        public async Task ExecuteAsync()
        {
            try
            {
                LoggerHelper.LogRequest("TransactionRequest", "Executing", $"EftEntryNo: {_request.EntryNo}, TrxType1: {_request.TransactionParameters.Type1}, Amount1: {_request.TransactionParameters.Amount1}");

                // BAXIInstance is shared static state, so Construct runs only when no earlier
                // request has initialized it.
                if (!BAXIInstance.IsInitialized())
                {
                    BAXIInstance.Construct();

                    LoggerHelper.LogRequest("openRequest", "Session Construct Done", $"EftEntryNo: {_request.EntryNo}");
                }

                if (!BAXIInstance.IsOpen())
                {
                    await new OpenRequest(_request, _socketResponseManager).InvokeTerminal();
                }

                // Checked again because OpenRequest can finish without opening the session; the
                // caller then gets a response reporting that no external request was sent.
                if (!BAXIInstance.IsOpen())
                {
                    LoggerHelper.LogRequest("TransactionRequest", "BAXI or terminal not initialized, skipping trx", $"EftEntryNo: {_request.EntryNo}");

                    SendTransactionResponse(new TransactionResponseData() { ReceivedExternalResponse = false, ExternalRequestSent = false, ErrorMessage = "BAXI or terminal not initialized" });
                    return;
                }

                await StartTransaction();

                LoggerHelper.LogRequest("TransactionRequest", "TrxDialog opened & trx thread started", $"EftEntryNo: {_request.EntryNo}");
            }
            catch (Exception ex)
            {
                LoggerHelper.LogException("TransactionRequest", "Exception while opening dialog & starting trx thread", ex);

                lock (_forceLock)
                {
                    _forceAborted = true;
                }

                // Any exception in this phase is reported with ExternalRequestSent true and
                // ReceivedExternalResponse false.
                SendTransactionResponse(new TransactionResponseData() { ReceivedExternalResponse = false, ExternalRequestSent = true, ErrorMessage = ex.Message });
            }
        }

        public void RequestAbort(string context)
        {
            // The context must match exactly; a different context only logs a warning.
            if (Context != context)
            {
                Log.Warning("Skipping abort request. Mismatch in context id");
                return;
            }

            LoggerHelper.LogRequest("TransactionRequest", "Requesting abort", $"EftEntryNo: {_request.EntryNo}");

            if (_baxiCtrl != null)
            {
                LoggerHelper.LogBAXIInvocation("TransactionRequest", "Admin: Cancel Trx", "");
                // The administration call uses fixed operator and admin codes, and its outcome is
                // not checked here.
                _baxiCtrl.Administration(new BBS.BAXI.AdministrationArgs() { OperID = "0000", AdmCode = 12594 });
            }
        }

        public void ForceAbort()
        {
            // Fast path without the lock; the second check inside the lock keeps two concurrent
            // callers from both logging "ForceAbort done".
            if (_forceAborted)
            {
                return;
            }

            lock (_forceLock)
            {
                if (_forceAborted)
                {
                    return;
                }

                _forceAborted = true;

                LoggerHelper.LogRequest("TransactionRequest", "ForceAbort done", $"EftEntryNo: {_request.EntryNo}");
            }
        }

        private async Task StartTransaction()
        {
            TransactionResponseData transactionResponse;

            GetStoreboxTokenResponseData? getStoreboxResponse = null;

            try
            {
                _baxiCtrl = BAXIInstance.GetBaxiCtrlReference();

                // The token is fetched before the transaction, and only its payload is copied onto
                // the transaction response; without the flag StoreboxPayload becomes an empty
                // string.
                if (_request.TransactionParameters.GetStoreboxToken)
                {
                    getStoreboxResponse = await new GetStoreboxTokenListener().Execute(this, _request.TransactionParameters, _baxiCtrl);
                }

                transactionResponse = await new TransactionListener().Execute(this, _request.TransactionParameters, _baxiCtrl, _socketResponseManager);
                transactionResponse.StoreboxPayload = getStoreboxResponse != null ? getStoreboxResponse.StoreboxPayload : "";

                LoggerHelper.LogRequest("TransactionRequest", "Transaction Task done", $"EftEntryNo: {_request.EntryNo}, Result: {transactionResponse.Result}, TotalAmount: {transactionResponse.TotalAmount}");

                // A ForceAbort that runs before this check suppresses the response. One that runs
                // after it does not, and the response is still sent.
                lock (_forceLock)
                {
                    if (_forceAborted)
                    {
                        LoggerHelper.LogRequest("TransactionRequest", "Skipping response, already force aborted", $"EftEntryNo: {_request.EntryNo}, Result: {transactionResponse.Result}, TotalAmount: {transactionResponse.TotalAmount}");
                        // Returning here skips SendTransactionResponse, so the control reference
                        // is released here.
                        _baxiCtrl = null;
                        BAXIInstance.ReleaseBaxiCtrlReference();
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                lock (_forceLock)
                {
                    _forceAborted = true;
                }

                LoggerHelper.LogException("TransactionRequest", "Exception while waiting for trx task", ex);

                transactionResponse = new TransactionResponseData();
                // Only an exception of exactly type TerminalOperationErrorException, not a
                // subclass, counts as a received terminal response.
                transactionResponse.ReceivedExternalResponse = ex.GetType() == typeof(TerminalOperationErrorException);
                transactionResponse.ExternalRequestSent = true;
                transactionResponse.ErrorMessage = ex.Message;
            }

            SendTransactionResponse(transactionResponse);
        }

        private void SendTransactionResponse(TransactionResponseData responseData)
        {
            // Every response sent through this method, error responses included, is stamped with
            // the executing assembly's version.
            responseData.ExecutingAssemblyVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();

            LoggerHelper.LogRequest("TransactionRequest", "Returning trx response via gateway", $"EftEntryNo: {_request.EntryNo}, Result: {responseData.Result}, TotalAmount: {responseData.TotalAmount}");

            try
            {
                Response response = new Response()
                {
                    EntryNo = _request.EntryNo,
                    Type = ResponseType.Transaction,
                    TransactionResponse = responseData
                };

                // If serialization or InvokeSocket throws, the exception propagates, but the
                // finally block still releases the control reference.
                _socketResponseManager.InvokeSocket(Newtonsoft.Json.Linq.JObject.FromObject(response));
            }
            finally
            {
                // The field is cleared before the release, so the reference is released at most
                // once, and a response sent before any reference was taken releases nothing.
                if (_baxiCtrl != null)
                {
                    _baxiCtrl = null;
                    BAXIInstance.ReleaseBaxiCtrlReference();
                }
            }
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine($"Amount1: {_request.TransactionParameters.Amount1}");
            sb.AppendLine($"Amount2: {_request.TransactionParameters.Amount2}");
            sb.AppendLine($"Amount3: {_request.TransactionParameters.Amount3}");
            sb.AppendLine($"Type1: {_request.TransactionParameters.Type1}");
            sb.AppendLine($"Type2: {_request.TransactionParameters.Type2}");
            sb.AppendLine($"Type3: {_request.TransactionParameters.Type3}");
            sb.AppendLine($"PaymentCondition: {_request.TransactionParameters.PaymentCondition}");
            sb.AppendLine($"HostData: {_request.TransactionParameters.HostData}");
            sb.AppendLine($"OptionalData: {_request.TransactionParameters.OptionalData}");

            return sb.ToString();
        }
    }
}
