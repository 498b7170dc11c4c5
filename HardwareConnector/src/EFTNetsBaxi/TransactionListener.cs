/*
 * Runs one transaction on the terminal and gathers its outcome into a TransactionResponseData.
 * Execute hooks five static events, builds the transfer arguments and calls TransferAmount. Print
 * events fill the receipts, errors are recorded, display text is pushed straight to the socket,
 * and the local-mode event copies the card and authorisation data. The task completes from the
 * local-mode event, or from the next terminal-ready event when the verification method is 1. A
 * TransferAmount return other than 1 fails it at once. No timer is set, and any completion unhooks
 * the handlers.
 */
using BBS.BAXI;
using System.Threading.Tasks;
using System;

namespace HardwareConnector.EFTNetsBaxi
{
    internal class TransactionListener
    {
        /// <summary>
        /// One object per listener, filled in by the handlers and returned as the task result.
        /// </summary>
        private TransactionResponseData _trxResponse = new();
        TaskCompletionSource<TransactionResponseData>? _taskSourceTransaction;
        ISocketResponseManager _socketResponseManager;

        public Task<TransactionResponseData> Execute(TransactionRequest req, TransactionRequestData reqData, BaxiCtrl baxi, ISocketResponseManager socketResponseManager)
        {
            _socketResponseManager = socketResponseManager;
            _taskSourceTransaction = new TaskCompletionSource<TransactionResponseData>();

            SubscribeToBaxiInstance();
            _taskSourceTransaction.Task.ContinueWith(_ => DesubscribeFromBaxiInstance());

            TransferAmountArgs transferArgs = BuildTransferAmountArgs(reqData);
            // Set before the call, so it is true even when TransferAmount is rejected.
            _trxResponse.ExternalRequestSent = true;
            LoggerHelper.LogBAXIInvocation(nameof(TransactionListener), nameof(baxi.TransferAmount), req.ToString());
            int result = baxi.TransferAmount(transferArgs);
            if (result != 1)
            {
                _taskSourceTransaction.TrySetException(new TerminalOperationErrorException($"({baxi.MethodRejectCode}) {baxi.MethodRejectInfo}"));
            }

            return _taskSourceTransaction.Task;
        }

        private TransferAmountArgs BuildTransferAmountArgs(TransactionRequestData req)
        {
            // Fields map across with two renames, PaymentCondition to PaymentConditionCode and
            // PhoneAuthCode to AuthCode; the operator ID is fixed and article details are always
            // empty.
            return new TransferAmountArgs
            {
                OperID = "0000",
                Type1 = req.Type1,
                Type2 = req.Type2,
                Type3 = req.Type3,
                Amount1 = req.Amount1,
                Amount2 = req.Amount2,
                Amount3 = req.Amount3,
                HostData = req.HostData,
                PaymentConditionCode = req.PaymentCondition,
                OptionalData = req.OptionalData,
                AuthCode = req.PhoneAuthCode,
                ArticleDetails = "",
            };
        }

        private void SubscribeToBaxiInstance()
        {
            BAXIInstance.LocalModeEventHandler += BAXIInstance_LocalModeEventHandler;
            BAXIInstance.BaxiErrorEventHandler += BAXIInstance_BaxiErrorEventHandler;
            BAXIInstance.DisplayTextEventHandler += BAXIInstance_DisplayTextEventHandler;
            BAXIInstance.PrintTextEventHandler += BAXIInstance_PrintTextEventHandler;
            BAXIInstance.TerminalReadyEventHandler += BAXIInstance_TerminalReadyEventHandler;
        }

        private void DesubscribeFromBaxiInstance()
        {
            BAXIInstance.LocalModeEventHandler -= BAXIInstance_LocalModeEventHandler;
            BAXIInstance.BaxiErrorEventHandler -= BAXIInstance_BaxiErrorEventHandler;
            BAXIInstance.DisplayTextEventHandler -= BAXIInstance_DisplayTextEventHandler;
            BAXIInstance.PrintTextEventHandler -= BAXIInstance_PrintTextEventHandler;
            BAXIInstance.TerminalReadyEventHandler -= BAXIInstance_TerminalReadyEventHandler;
        }

        private void BAXIInstance_PrintTextEventHandler(object? sender, PrintTextEventArgs e)
        {
            // The first non-empty print goes to Receipt1, and every later one is appended to
            // Receipt2: prints A, B and C give Receipt1 A and Receipt2 BC. An empty first print
            // leaves Receipt1 empty, so the next print still goes there.
            if (string.IsNullOrEmpty(_trxResponse.Receipt1))
            {
                _trxResponse.Receipt1 = e.PrintText;
            }
            else
            {
                _trxResponse.Receipt2 += e.PrintText;
            }
        }

        private void BAXIInstance_DisplayTextEventHandler(object? sender, DisplayTextEventArgs e)
        {
            // Display text is not stored; each event sends its own DisplayUpdate message at once.
            // The text is trimmed and carriage returns become spaces, so "Insert\rcard" arrives as
            // "Insert card".
            var response = new Response
            {
                Type = ResponseType.DisplayUpdate,
                DisplayUpdateResponse = new DisplayUpdateResponseData
                {
                    Text = e.DisplayText.Trim().Replace('\r', ' ')
                }
            };

            _socketResponseManager.InvokeSocket(Newtonsoft.Json.Linq.JObject.FromObject(response));
        }

        private void BAXIInstance_BaxiErrorEventHandler(object? sender, BaxiErrorEventArgs e)
        {
            // Errors are recorded without completing the task; the outcome still waits for the
            // local-mode or terminal-ready event.
            _trxResponse.ErrorCode = e.ErrorCode;
            _trxResponse.ErrorMessage = e.ErrorString;
        }

        private void BAXIInstance_LocalModeEventHandler(object? sender, LocalModeEventArgs e)
        {
            _trxResponse.ReceivedExternalResponse = true;
            _trxResponse.AccountType = e.AccountType;
            _trxResponse.AccumulatorUpdate = e.AccumulatorUpdate;
            _trxResponse.AcquirerMerchantID = e.AcquirerMerchantID;
            _trxResponse.AED = e.AED;
            _trxResponse.AID = e.AID;
            _trxResponse.ATC = e.ATC;
            _trxResponse.BankAgent = e.BankAgent;
            _trxResponse.CardIssuerName = e.CardIssuerName;
            _trxResponse.EncryptedPAN = e.EncryptedPAN;
            _trxResponse.IAC = e.IAC;
            _trxResponse.IssuerId = e.IssuerId;
            _trxResponse.OptionalData = e.OptionalData;
            _trxResponse.OrganisationNumber = e.OrganisationNumber;
            _trxResponse.RejectionReason = e.RejectionReason;
            _trxResponse.RejectionSource = e.RejectionSource;
            _trxResponse.ResponseCode = e.ResponseCode;
            _trxResponse.Result = e.Result;
            _trxResponse.SequenceNumber = e.SequenceNumber;
            _trxResponse.SessionNumber = e.SessionNumber;
            _trxResponse.StanAuth = e.StanAuth;
            _trxResponse.SurchargeAmount = e.SurchargeAmount;
            _trxResponse.TCC = e.TCC;
            _trxResponse.TerminalID = e.TerminalID;
            _trxResponse.Timestamp = e.Timestamp;
            _trxResponse.TipAmount = e.TipAmount;
            _trxResponse.TotalAmount = e.TotalAmount;
            _trxResponse.TruncatedPan = e.TruncatedPan;
            _trxResponse.TSI = e.TSI;
            _trxResponse.TVR = e.TVR;
            _trxResponse.VerificationMethod = e.VerificationMethod;
            _trxResponse.XZCounter = e.XZCounter;

            // Any value other than 1 completes the task right here, with the data just copied.
            if (_trxResponse.VerificationMethod != 1)
            {
                _taskSourceTransaction!.TrySetResult(_trxResponse);
            }
        }

        private void BAXIInstance_TerminalReadyEventHandler(object? sender, TerminalReadyEventArgs e)
        {
            // Before any local-mode event, VerificationMethod is still 0, so an early
            // terminal-ready event does nothing. It completes the task only after a local-mode
            // event has set the method to 1.
            if (_trxResponse.VerificationMethod == 1)
            {
                _taskSourceTransaction!.TrySetResult(_trxResponse);
            }
        }
    }
}
