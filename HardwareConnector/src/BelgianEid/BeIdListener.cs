using Newtonsoft.Json.Linq;
using System;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Net.Sf.Pkcs11;
using System.Linq;

namespace HardwareConnector.BelgianEid
{
    /// <summary>
    /// Serves eID card requests one at a time from a channel; all reader state is static, so it is
    /// shared by every connection in the process.
    /// </summary>
    public class BeIdListener
    {
        /// <summary>
        /// The card reader thread
        /// </summary>
        private static Thread s_cardreaderThread = null;

        /// <summary>
        /// The card reader
        /// </summary>
        private static BeIdReader s_cardReader = new BeIdReader();
        /// <summary>
        /// Guards the reader during the check-then-read or check-then-start-thread sequence in
        /// ProcessReadCard, and during each check of the wait thread.
        /// </summary>
        private static object s_cardreaderLock = new object();

        /// <summary>
        /// Execution loop that uses channel associations to queue commands to execute synchonously via TaskCompletionSource
        /// </summary>
        /// <param name="reader">Channel that stores the requests until it is ready to be processed</param>
        /// <param name="msg">Tool for debugging</param>
        public static async Task StartExecutionLoop(ChannelReader<Tuple<BeIdRequest, ISocketResponseManager>> reader, string msg = "")
        {
            BeIdHandler.log($"Start:StartExecutionLoop {msg}");

            try
            {
                await foreach (var requestItem in reader.ReadAllAsync())
                {
                    var req = requestItem.Item1;
                    var rsp = requestItem.Item2;
                    
                    BeIdHandler.log($"Executing Action: {req.StrCardAction} from channel");
                    
                    // Execute returns the current TaskCompletionSource task, which completes when
                    // the handler calls TrySetResult.
                    await Execute(req, rsp);
                    // Cleared so a later failure path does not complete a source that belongs to a
                    // finished request.
                    TaskCompletionSource = null;
                }

            }
            catch (Exception ex)
            {
                // If the failure happens before Execute sets the property, it is null here and this
                // line throws from inside the catch block.
                TaskCompletionSource.TrySetResult();
                BeIdHandler.log($"Failure in request execution loop: {ex.ToString()}", true);
                // Restarts by recursion on the same reader, so each failure adds one more stack
                // frame of nested loops.
                await StartExecutionLoop(reader, " - Restarting channel reader");
                // The restarted loop has done the cleanup below when it ends.
                return;
            }

            BeIdHandler.log("End:StartExecutionLoop");
            // Reached only when the channel is completed; it clears the wait-thread reference.
            StopCardWait();
        }

        /// <summary>
        /// Completion handle for the request in progress; it is replaced at the start of each
        /// Execute.
        /// </summary>
        public static TaskCompletionSource TaskCompletionSource { get; private set; }

        /// <summary>
        /// Executes the specified value.
        /// </summary>
        /// <param name="req">The req.</param>
        /// <param name="rsp">The rsp.</param>
        /// <returns></returns>
        private static Task Execute(BeIdRequest req, ISocketResponseManager rsp)
        {
            // Must be created before dispatch, because every Process method completes this
            // instance.
            TaskCompletionSource = new TaskCompletionSource();

            BeIdHandler.log($"Start:Execute: {req.StrCardAction}");

            // Any CardAction value without a case of its own is answered as Unknown, so the source
            // is always completed.
            switch (req.CardAction)
            {
                case CardAction.Read:
                    {
                        ProcessReadCard(req, rsp);
                        break;
                    }
                case CardAction.RequestCancel:
                    {
                        ProcessCancelRequest(req, rsp);
                        break;
                    }
                case CardAction.Unknown:
                default:
                    {
                        ProcessUnknownRequest(req, rsp);
                        break;
                    }
            }

            BeIdHandler.log($"End:Execute: {req.StrCardAction}");

            return TaskCompletionSource.Task;
        }

        /// <summary>
        /// A read completes the request right away; when no card is present, the real result is
        /// sent later by a background thread.
        /// </summary>
        private static void ProcessReadCard(BeIdRequest req, ISocketResponseManager rsp)
        {
            // Default wait for a card is 180 seconds; a request value of zero or less keeps that
            // default.
            var timeoutSeconds = 180;
            if (req.CancelTimeout > 0)
                timeoutSeconds = req.CancelTimeout;

            try
            {
                lock(s_cardreaderLock)
                {
                    BeIdHandler.log($"Start:ProcessReadCard:", JObject.FromObject(req));
                    // A new read takes over from an earlier wait, which then ends without reading.
                    s_cardreaderThread = null;

                    // When a card is already present it is read synchronously under the lock, and
                    // the module is released afterwards so the next check reloads it.
                    if (s_cardReader.HasAnyToken())
                    {
                        SendUpdateResponse(req, rsp);
                        BeIdResponse resp = GetTokenData(req, rsp);
                        SendResponse(resp, rsp);
                        s_cardReader.Dispose();
                    }
                    else
                    {
                        SendTokenWaitResponse(req, rsp);
                        // Wait until token state is changed or until specified token timeout

                        var cancelSourceWait = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds));

                        // The thread polls until a card appears or the timeout fires, and disposes
                        // the timeout source when it ends. The lock is released before it finishes,
                        // so a later request can run while it is still polling.
                        s_cardreaderThread = new Thread(() => { using (cancelSourceWait) TokenWaitAndRespondThread(req, rsp, cancelSourceWait.Token); });
                        // Sets STA apartment state before Start; changing it after the thread has
                        // started is not allowed. Only Windows has apartments.
                        if (OperatingSystem.IsWindows())
                            s_cardreaderThread.SetApartmentState(ApartmentState.STA);
                        // Background, so a pending wait does not keep the process alive on
                        // shutdown.
                        s_cardreaderThread.IsBackground = true;
                        s_cardreaderThread.Start();
                    }
                    BeIdHandler.log($"End:ProcessReadCard");
                }
            }
            catch (Exception ex)
            {
                SendErrorResponse(req, rsp, "Error reading the card, please try again.");
                BeIdHandler.log($"Failure reading the card: {ex.ToString()} with request: {req}", true);
            }

            // Runs on both the success and failure paths, so the channel loop never blocks on a
            // read that is waiting for a card.
            TaskCompletionSource.TrySetResult();
        }

        private static void ProcessCancelRequest(BeIdRequest req, ISocketResponseManager rsp)
        {
            BeIdHandler.log("ProcessCancelRequest", JObject.FromObject(req));

            // Clears the thread reference, which ends the polling thread at its next check; it
            // waits for a card read in progress, so no card data follows the cancel message.
            StopCardWait();

            SendCancelResponse(req, rsp);

            TaskCompletionSource.TrySetResult();
        }

        private static void ProcessUnknownRequest(BeIdRequest req, ISocketResponseManager rsp)
        {
            BeIdHandler.log("ProcessUnknownRequest", JObject.FromObject(req));

            SendUnknownResponse(req, rsp);

            StopCardWait();

            TaskCompletionSource.TrySetResult();
        }

        /// <summary>
        /// Polls every 500 ms under the reader lock. It stops on cancellation, on a failed send,
        /// or after sending exactly one card result.
        /// </summary>
        private static void TokenWaitAndRespondThread(BeIdRequest req, ISocketResponseManager rsp, CancellationToken cancelToken)
        {
            BeIdHandler.log("Start:TokenWaitAndRespondThread");

            bool continueLoop = true;
            while (continueLoop)
            {
                lock (s_cardreaderLock)
                {
                    try
                    {
                        // A cancel request or unknown request nulls this reference and a new read
                        // replaces it, so a thread cancelled that way stops without reading the card
                        // and sends no second cancel message.
                        if (cancelToken.IsCancellationRequested || s_cardreaderThread != Thread.CurrentThread)
                        {
                            if (s_cardreaderThread == Thread.CurrentThread)
                                SendCancelResponse(req, rsp);

                            s_cardReader.Dispose();
                            continueLoop = false;
                        }
                        else if (s_cardReader.HasAnyToken(true))
                        {
                            SendUpdateResponse(req, rsp);
                            BeIdResponse resp = GetTokenData(req, rsp);
                            SendResponse(resp, rsp);
                            s_cardReader.Dispose();
                            continueLoop = false;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Sending throws once the session has closed; the wait ends there.
                        BeIdHandler.log($"Failure waiting for the card: {ex.ToString()} with request: {req}", true);
                        s_cardReader.Dispose();
                        continueLoop = false;
                    }
                }

                Thread.Sleep(500);
            }

            BeIdHandler.log("End:TokenWaitAndRespondThread");
        }

        /// <summary>
        /// On a read failure an Error response is returned in place of the partly read card data,
        /// and the caller sends it.
        /// </summary>
        private static BeIdResponse GetTokenData(BeIdRequest req, ISocketResponseManager rsp)
        {
            BeIdHandler.log("Start:GetTokenData", JObject.FromObject(req));

            var data = new BeIdResponse(req);
            data.Type = RspType.Success;
            data.Message = "";

            try
            {
                // CreateSession returns null on failure; each getter then throws, which ends in
                // the catch below.
                using (Session session = s_cardReader.CreateSession())
                {
                    BeIdHandler.log("GetFirstName");
                    data.FirstName = s_cardReader.GetFirstName(session).Trim();
                    BeIdHandler.log("GetLastName");
                    data.LastName = s_cardReader.GetLastName(session).Trim();
                    BeIdHandler.log("GetCardNumber");
                    data.IdCardNumber = s_cardReader.GetCardNumber(session);
                    BeIdHandler.log("GetAddressStreetAndNumber");
                    data.Street = s_cardReader.GetAddressStreetAndNumber(session);
                    BeIdHandler.log("GetAddressPostalCode");
                    data.PostalCode = s_cardReader.GetAddressPostalCode(session);
                    BeIdHandler.log("GetAddressMunicipality");
                    data.Municipality = s_cardReader.GetAddressMunicipality(session);
                    BeIdHandler.log("GetIdFile");
                    // Raw files are sent Base64-encoded so they survive the JSON transport.
                    data.IdentityFile = Convert.ToBase64String(s_cardReader.GetIdFile(session));
                    BeIdHandler.log("GetAddressFile");
                    data.AddressFile = Convert.ToBase64String(s_cardReader.GetAddressFile(session));
                    BeIdHandler.log("GetPhotoFile");
                    data.PictureFile = Convert.ToBase64String(s_cardReader.GetPhotoFile(session));
                }

                // Logs only the card number, not the personal fields.
                BeIdHandler.log($"Result:GetTokenData: {data.IdCardNumber}");
            }
            catch (Exception ex)
            {
                data = new BeIdResponse(req) { Type = RspType.Error, Message = "Error reading the card, please try again." };
                BeIdHandler.log($"Failure reading the card: {ex.ToString()} with request: {req}", true);
            }

            BeIdHandler.log("End:GetTokenData");

            return data;
        }

        private static void SendTokenWaitResponse(BeIdRequest req, ISocketResponseManager rsp)
        {
            // Built without the request, so POS identifiers are absent from wait, update and
            // cancel messages.
            var data = new BeIdResponse();
            data.Type = RspType.TokenWait;
            data.Message = "Please insert the eID card";

            BeIdHandler.log("SendTokenWaitResponse:", JObject.FromObject(data));

            rsp.InvokeSocket(JObject.FromObject(data));
        }

        private static void SendUpdateResponse(BeIdRequest req, ISocketResponseManager rsp)
        {
            var data = new BeIdResponse();
            data.Type = RspType.Update;
            data.Message = "Reading the eID card";

            BeIdHandler.log("SendUpdateResponse:", JObject.FromObject(data));

            rsp.InvokeSocket(JObject.FromObject(data));
        }

        private static void SendCancelResponse(BeIdRequest req, ISocketResponseManager rsp)
        {
            var data = new BeIdResponse();
            data.Type = RspType.Cancel;
            data.Message = "The operation was canceled";

            BeIdHandler.log("SendCancelResponse:", JObject.FromObject(data));

            rsp.InvokeSocket(JObject.FromObject(data));
        }

        private static void SendUnknownResponse(BeIdRequest req, ISocketResponseManager rsp)
        {
            var data = new BeIdResponse(req)
            {
                Type = RspType.Unknown,
                Message = "The unknown error occurred"
            };

            BeIdHandler.log("SendUnknownResponse:", JObject.FromObject(data));

            rsp.InvokeSocket(JObject.FromObject(data));
        }

        private static void SendErrorResponse(BeIdRequest req, ISocketResponseManager rsp, string msg)
        {
            var data = new BeIdResponse(req)
            {
                Type = RspType.Error,
                Message = msg
            };

            BeIdHandler.log("SendErrorResponse:", JObject.FromObject(data));

            rsp.InvokeSocket(JObject.FromObject(data));
        }

        private static void SendResponse(BeIdResponse data, ISocketResponseManager rsp)
        {
            // Logs only success and card number, keeping names, address and files out of the log.
            BeIdHandler.log("SendResponse:", JObject.FromObject(new
            {
                Success = data.Success,
                CardNumber = data.IdCardNumber
            }));

            rsp.InvokeSocket(JObject.FromObject(data));
        }

        private static void StopCardWait()
        {
            lock (s_cardreaderLock)
            {
                s_cardreaderThread = null;
            }
        }

    }
}
