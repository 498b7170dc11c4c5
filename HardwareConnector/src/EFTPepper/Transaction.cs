/*
 * Runs card transactions and their follow-up operations against the Pepper instance loaded when
 * the object is created, answering each call with one ResponseEnvelope over the socket. While a
 * transaction runs, handlers on Pepper's callback object sort receipts into client and merchant
 * slots and push display text as Display messages. They also forward input prompts to the host as
 * TellerRequest responses. The host answers a prompt by calling TellerResponse, which hands the
 * XML back to the callback object. Commit and AbortTransaction issue EftUtility opcodes, and a
 * timed-out transaction is checked with a follow-up ResultRequest.
 */
using Newtonsoft.Json.Linq;
using PepperAssembly;
using Serilog;

namespace HardwareConnector.EFTPepper
{
    public class Transaction
    {
        #region Public Methods
        /// <summary>
        /// Handlers are attached only when an instance exists. They are detached before the
        /// response is sent, so the receipts copied into it are final.
        /// </summary>
        public void TransmitEftTransaction(RequestEnvelope request, ISocketResponseManager socketResponseManager)
        {
            _socketResponseManager = socketResponseManager;
            _logLevel = request.LogLevel;
            var response = PrepareResponse(ResponseTypes.TransactionComplete, "EftTrx");
            try
            {
                if (CheckPepperInstance(ref response))
                {
                    RegisterCallbacks();
                    PerformTransaction(request, ref response);
                }
            }
            catch (Exception ex)
            {
                SetErrorResponse(request, ref response, ex);
            }
            UnregisterCallbacks();
            SendOperationResponse(response);
        }

        public void Commit(RequestEnvelope request)
        {
            var response = PrepareResponse(ResponseTypes.CommitComplete, "EftCommit");
            try
            {
                if (CheckPepperInstance(ref response))
                {
                    var eftUtilityResult = _pepper.EftUtility(new EftUtilityParam((byte)PepperOpCodes.Commit));
                    response.ResultCode = eftUtilityResult.getResultCode();
                }
            }
            catch (Exception ex)
            {
                SetErrorResponse(request, ref response, ex);
            }

            SendOperationResponse("Commit", response);
        }

        /// <summary>
        /// Unlike Commit, a missing instance does not need CheckPepperInstance: the
        /// null-conditional calls yield PepperIsnull.
        /// </summary>
        public void AbortTransaction(RequestEnvelope request)
        {
            var response = PrepareResponse(ResponseTypes.AbortComplete, "EftAbort");
            try
            {
                var eftUtilityResult = _pepper?.EftUtility(new EftUtilityParam((byte)PepperOpCodes.Abort));
                response.ResultCode = eftUtilityResult?.getResultCode() ?? ResponseCodes.PepperIsnull;
            }
            catch (Exception ex)
            {
                SetErrorResponse(request, ref response, ex);
            }

            SendOperationResponse("AbortRequest", response);
        }

        /// <summary>
        /// Builds the reply XML for the prompt type the host answered, or an empty string for any
        /// other type. The reply goes to the shared callback object rather than _pepper; if that
        /// object is null, the call throws inside the try and becomes a FailedWithException
        /// response.
        /// </summary>
        public void TellerResponse(RequestEnvelope request)
        {
            var response = PrepareResponse(ResponseTypes.TellerRequestComplete, "TellerResponse");
            var pepperCallback = PepperInstance.Instance.GetPepperCallback();

            var inputSelectionEvent = new InputSelectionCompletedEventArgs()
            {
                XmlResponse = request.TellerResponse.Type switch
                {
                    TellerInputType.StringPad => request.TellerResponse.StringPad.ResponseAsXml(),
                    TellerInputType.NumPad => request.TellerResponse.NumPad.ResponseAsXml(),
                    TellerInputType.OptionMenu => request.TellerResponse.OptionMenu.ResponseAsXml(),
                    _ => ""
                }
            };

            VerboseLog("Callback [TellerResponse]: " + inputSelectionEvent.XmlResponse);

            try
            {
                pepperCallback.TellerResponse(inputSelectionEvent);
                response.ResultCode = ResponseCodes.Ok;
            }
            catch (Exception ex)
            {
                SetErrorResponse(request, ref response, ex);
            }

            SendOperationResponse("TellerResponse", response);
        }
        #endregion
        #region Private Methods
        private void VerboseLog(string message)
        {
            if (_logLevel == LogLevel.Verbose)
            {
                Serilog.Log.Information(message);
            }
        }
        private static ResponseEnvelope PrepareResponse(ResponseTypes type, string operationName)
        {
            return new ResponseEnvelope()
            {
                Type = type,
                LastOperation = operationName,
                TransactionResponse = new TransactionResponse()
                {
                    TrxResult = new TrxResult()
                }
            };
        }

        private void SendOperationResponse(ResponseEnvelope response) => SendOperationResponse("Response", response);

        private void UpdateDisplay(string message)
        {
            var display = new Display() { Message = message };
            VerboseLog(
                $"Update: {JObject.FromObject(display).ToString(Newtonsoft.Json.Formatting.None)}");
            _socketResponseManager?.InvokeSocket(JObject.FromObject(display));
        }

        /// <summary>
        /// _socketResponseManager is assigned only in TransmitEftTransaction, so Commit,
        /// AbortTransaction, TellerResponse and the callbacks send through the manager stored by an
        /// earlier transaction on this object.
        /// </summary>
        private void SendOperationResponse(string context, ResponseEnvelope response)
        {
            VerboseLog($"{context}: {JObject.FromObject(response).ToString(Newtonsoft.Json.Formatting.None)}");
            _socketResponseManager.InvokeSocket(JObject.FromObject(response));
        }

        /// <summary>
        /// Logs request and response as they were before overwriting the result, then makes sure
        /// TransactionResponse and its TrxResult exist on the failed response.
        /// </summary>
        private static void SetErrorResponse(RequestEnvelope request, ref ResponseEnvelope response, Exception ex)
        {
            Log.Error($"Request: {JObject.FromObject(request).ToString(Newtonsoft.Json.Formatting.None)}");
            Log.Error($"Response: {JObject.FromObject(response).ToString(Newtonsoft.Json.Formatting.None)}");
            Log.Error(ex, $"Caught exception from Transaction: {ex.Message}");
            response.ResultCode = ResponseCodes.FailedWithException;
            response.ResultString = ex.ToString();
            response.Message = ex.Message;
            response.TransactionResponse ??= new TransactionResponse()
            {
                TrxResult = new TrxResult()
            };
        }

        /// <summary>
        /// When no instance was captured, it fills a complete failure response with PepperIsnull
        /// and a fresh TransactionResponse, and returns false so no Pepper call is made.
        /// </summary>
        private bool CheckPepperInstance(ref ResponseEnvelope response)
        {
            if (_pepper != null)
            {
                return true;
            }

            response.ResultCode = ResponseCodes.PepperIsnull;
            response.ResultString = "Terminal must be opened before handling transactions.";
            response.Message = "Terminal must be opened before handling transactions.";
            response.TransactionResponse = new TransactionResponse()
            {
                TrxResult = new TrxResult()
            };
            response.LastOperation = "GetPepperInstance";
            Log.Information($"Operation [{response.LastOperation}]: returned with result code: {response.ResultCode}");

            return false;
        }

        private void RegisterCallbacks()
        {
            var pepperCallback = PepperInstance.Instance.GetPepperCallback();
            if (pepperCallback != null)
            {
                pepperCallback.RaiseOutputTicketEvent += Callback_RaiseOutputTicketEvent;
                pepperCallback.RaiseDisplayTextEvent += Callback_RaiseDisplayTextEvent;
                pepperCallback.RaiseInputSelectionEvent += Callback_RaiseInputSelectionEvent;
            }
        }

        private void UnregisterCallbacks()
        {
            var pepperCallback = PepperInstance.Instance.GetPepperCallback();
            if (pepperCallback != null)
            {
                pepperCallback.RaiseOutputTicketEvent -= Callback_RaiseOutputTicketEvent;
                pepperCallback.RaiseDisplayTextEvent -= Callback_RaiseDisplayTextEvent;
                pepperCallback.RaiseInputSelectionEvent -= Callback_RaiseInputSelectionEvent;
            }
        }

        /// <summary>
        /// The receipt type picks the slot: client receipts go to _receiptOne and merchant receipts
        /// to _receiptTwo, while any other type is only logged. A later receipt of the same type
        /// overwrites the earlier one.
        /// </summary>
        private void Callback_RaiseOutputTicketEvent(object sender, OutputTicketEventArgs e)
        {
            try
            {
                var ticket = new PepperXmlTicket();
                var receipt = ticket.ParseXmlData(e.XmlRequest);
                if (ticket.ReceiptType.Equals(PepperEnvironment.ReceiptForClient))
                {
                    _receiptOne = receipt;
                }

                if (ticket.ReceiptType.Equals(PepperEnvironment.ReceiptForMerchant))
                {
                    _receiptTwo = receipt;
                }

                VerboseLog("Callback [OutputTicketEvent]: " + receipt);
            }
            catch (Exception exception)
            {
                Log.Error(exception, "OutputTicketEventArgs failed to decode the message received from Pepper. Payload:" + e.XmlRequest);
            }
        }

        /// <summary>
        /// Empty display text is logged but not forwarded to the socket.
        /// </summary>
        private void Callback_RaiseDisplayTextEvent(object sender, DisplayTextEventArgs e)
        {
            try
            {
                var displayTextXml = new PepperXmlDisplayText();
                var displayText = displayTextXml.ParseXmlData(e.XmlRequest);
                VerboseLog("Callback: [DisplayTextEvent] " + displayText);
                if (displayText.Length != 0)
                {
                    UpdateDisplay(displayText);
                }
            }
            catch (Exception exception)
            {
                Log.Error(exception, "DisplayTextEventArgs failed to decode the message received from Pepper. Payload:" + e.XmlRequest);
            }
        }

        /// <summary>
        /// Only three option ids are mapped. Any other id still sends a TellerRequest, with the
        /// default Type and no payload. The host's answer comes back through TellerResponse.
        /// </summary>
        private void Callback_RaiseInputSelectionEvent(object sender, InputSelectionEventArgs e)
        {
            VerboseLog("Callback: [InputSelectionEvent] " + JObject.FromObject(e).ToString(Newtonsoft.Json.Formatting.None));
            var tellerInputRequest = new TellerInputRequest();
            switch (e.OptionId)
            {
                case (uint)PepperEventId.OptionMenu:
                    tellerInputRequest.Type = TellerInputType.OptionMenu;
                    tellerInputRequest.OptionMenu = new PepperInputSelectionList().ParseXmlData(e.XmlRequest);
                    break;
                case (uint)PepperEventId.PasswordDataEntry:
                    tellerInputRequest.Type = TellerInputType.StringPad;
                    tellerInputRequest.StringPad = new PepperInputAlphanumeric().ParseXmlData(e.XmlRequest);
                    break;
                case (uint)PepperEventId.AmountDataEntry:
                    tellerInputRequest.Type = TellerInputType.NumPad;
                    tellerInputRequest.NumPad = new PepperInputNumeric().ParseXmlData(e.XmlRequest);
                    break;
            }

            var response = new ResponseEnvelope()
            {
                Type = ResponseTypes.TellerRequest,
                TellerRequest = tellerInputRequest
            };
            SendOperationResponse("Callback [InputSelectionEvent]", response);
        }

        private void PerformTransaction(RequestEnvelope request, ref ResponseEnvelope response)
        {
            var trxType = request.TransactionRequest.TrxType;
            // Cleared first so receipts from a previous transaction on this object are not
            // returned; the ?? below keeps null receipts out of the response.
            _receiptOne = _receiptTwo = string.Empty;

            switch (trxType)
            {
                case (uint)PepperTransactionTypes.RecoveryTransaction:
                    RecoverTransaction(request, ref response);
                    break;
                default:
                    PerformGenericTransaction(request, ref response);
                    break;
            }

            response.TransactionResponse.ReceiptOne = _receiptOne ?? string.Empty;
            response.TransactionResponse.ReceiptTwo = _receiptTwo ?? string.Empty;
        }

        /// <summary>
        /// The do-while runs at least once and stops early on RecoveryOk or NoResultCode. For
        /// example, with a limit of 3 and three other codes, EftTrx is called three times and the
        /// last result is kept.
        /// </summary>
        private void RecoverTransaction(RequestEnvelope request, ref ResponseEnvelope response)
        {
            int retry = ResponseCodes.RecoverTransactionRetryAttempts;
            do
            {
                PerformGenericTransaction(request, ref response);
                retry--;
                Log.Information($"Operation: RECOVERY [{response.LastOperation}] returned with result code: {response.ResultCode}");
            } while (response.ResultCode != ResponseCodes.EftTrx.RecoveryOk && response.ResultCode != ResponseCodes.EftTrx.NoResultCode && retry > 0);
        }

        /// <summary>
        /// Maps the EftTrx code to a caption. A timeout is resolved by
        /// VerifyLastTransactionInternal, whose result code and TrxResult replace this call's.
        /// </summary>
        private void PerformGenericTransaction(RequestEnvelope request, ref ResponseEnvelope response)
        {
            response.SetLastOperation("EftTransaction");

            response.TransactionResponse.TrxResult = new TrxResult(_pepper.EftTrx(request.TransactionRequest.GetEftTrxParam()));
            response.ResultCode = response.TransactionResponse.TrxResult.ResultCode;
            response.Type = ResponseTypes.TransactionComplete;

            switch (response.ResultCode)
            {
                case ResponseCodes.Ok:
                    response.ResultString = request.Captions.LblOkTransactionResultText;
                    response.ResultCode = ResponseCodes.Ok;
                    break;
                case ResponseCodes.EftOpen.TimeoutError:
                    VerifyLastTransactionInternal(request, ref response);
                    break;
                case ResponseCodes.EftTrx.RecoveryOk:
                    response.ResultString = request.Captions.LblOkTransactionResultText;
                    response.ResultCode = ResponseCodes.EftTrx.RecoveryOk;
                    break;
                default:
                    response.ResultString = request.Captions.LblDeclineTransactionResultText;
                    break;
            }
        }

        /// <summary>
        /// Sends a ResultRequest with amount "0" in the original currency to ask the terminal for
        /// the last result, and stores that TrxResult in the original response.
        /// </summary>
        private void VerifyLastTransactionInternal(RequestEnvelope originalRequest, ref ResponseEnvelope originalResponse)
        {
            var requestEnvelope = new RequestEnvelope
            {
                TransactionRequest = new TransactionRequest()
                {
                    TrxType = (uint)PepperTransactionTypes.ResultRequest,
                    Amount = "0",
                    Currency = originalRequest.TransactionRequest.Currency
                }
            };
            var expectedAmount = originalRequest.TransactionRequest.Amount;
            var trxResult = new TrxResult(_pepper.EftTrx(requestEnvelope.TransactionRequest.GetEftTrxParam()));
            originalResponse.TransactionResponse.TrxResult = trxResult;
            // Example: original Amount "1000" and a result request returning Ok with Amount "1000"
            // gives Ok; Ok with Amount "500" gives UncertainResultNegative; any non-Ok code is
            // passed through unchanged.
            originalResponse.ResultCode = trxResult.ResultCode switch
            {
                ResponseCodes.Ok => expectedAmount == trxResult.Amount ?
                    ResponseCodes.Ok
                    : ResponseCodes.EftTrx.UncertainResultNegative,
                _ => trxResult.ResultCode
            };
            originalResponse.ResultString = originalResponse.ResultCode switch
            {
                ResponseCodes.Ok => originalRequest.Captions.LblOkTransactionResultText,
                _ => originalRequest.Captions.LblDeclineTransactionResultText,
            };
        }

        #endregion
        #region Private Properties
        private ISocketResponseManager? _socketResponseManager;
        private LogLevel _logLevel;
        /// <summary>
        /// Captured once when the object is created, so a library loaded or reloaded later is not
        /// seen here; when none was loaded, CheckPepperInstance reports PepperIsnull.
        /// </summary>
        private readonly PepperAssembly.Pepper _pepper = PepperInstance.Instance.GetPepperInstance();
        private string _receiptOne = string.Empty;
        private string _receiptTwo = string.Empty;
        #endregion
    }
}
