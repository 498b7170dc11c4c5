/*
 * Runs display requests one at a time from a channel. Each message is parsed into a UnifiedRequest
 * according to its Version field, and its operations run in order against the media and view
 * handlers. The result goes back through the message's response manager in the format that matches
 * the request version. The static cancelSrc is replaced for every item; cancelling it stops the
 * wait on the current request. After a cancel the loop reloads a profile, reports Cancel and
 * restarts reading; other errors are reported and also restart the reader.
 */
using HardwareConnector.Handlers.Built_in.HTMLDisplay;
using HardwareConnector.Handlers.Built_in.HTMLDisplay.Model;
using HardwareConnector.HTMLDisplay.Model;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace HardwareConnector.HTMLDisplay
{
    class RequestParser
    {
        /// <summary>
        /// Public and static so other code can cancel the request now being awaited. It is replaced
        /// before each item, so cancelling only affects the current request's wait.
        /// </summary>
        public static CancellationTokenSource cancelSrc;
        public static async Task StartChannelExecution(ChannelReader<Tuple<SocketMessage, ISocketResponseManager>> reader, string msg = "")
        {
            HTMLDisplayHandler.log("Start Read from channel" + msg);

            SocketMessage socketMessage = null;

            HTMLDisplay.Model.UnifiedRequest parsedRequest = null;
            ISocketResponseManager responseManager = null;

            try
            {


                await foreach (var item in reader.ReadAllAsync())
                {
                    cancelSrc = new CancellationTokenSource();

                    socketMessage = item.Item1;
                    responseManager = item.Item2;
                    parsedRequest = null;

                    parsedRequest = ParseRequest(socketMessage);
                    
                    // WaitAsync only stops the waiting when the token fires. The token is not
                    // passed into the operations, so they can keep running after a cancel.
                    var response = await Execute(parsedRequest).WaitAsync(cancelSrc.Token);
                    if (!response.Successful)
                    {
                        HTMLDisplayHandler.log("Action failed with: " + response.ErrorMessage, true);
                    }

                    // Failed responses are sent too, so every request that parses and completes
                    // gets a reply.
                    SendResponse(parsedRequest, response, responseManager);
                }
            }
            catch (OperationCanceledException e)
            {
                // Runs the request built by UnifiedRequest.ReloadProfileRequest before the client
                // is told about the cancel.
                await Execute(UnifiedRequest.ReloadProfileRequest());

                if (responseManager != null)
                {
                    var responseUni = new Handlers.Built_in.HTMLDisplay.Model.UnifiedResponse()
                    {
                        Successful = false,
                        ErrorMessage = "Cancel"
                    };
                    SendResponse(parsedRequest, responseUni, responseManager);
                }
                HTMLDisplayHandler.log("Request was canceled.", true);

                // Reading resumes in a new call on the same reader. The closing log line is
                // written once the channel completes and that call returns.
                await StartChannelExecution(reader, " - Restarting display channel reader");
            }
            catch (Exception e)
            {
                if (responseManager != null)
                {
                    var responseUni = new Handlers.Built_in.HTMLDisplay.Model.UnifiedResponse()
                    {
                        Successful = false,
                        ErrorMessage = e.Message
                    };
                    // parsedRequest is reset to null for each item, so it is still null when
                    // parsing threw. SendResponse then replies in V1 format.
                    SendResponse(parsedRequest, responseUni, responseManager);
                }
                HTMLDisplayHandler.log("Failure in request execution loop: " + e.ToString(), true);

                await StartChannelExecution(reader, " - Restarting display channel reader");
            }
            

            HTMLDisplayHandler.log("Stopped reading from channel - closing Display");
        }

        private static void SendResponse(UnifiedRequest request, Handlers.Built_in.HTMLDisplay.Model.UnifiedResponse response, ISocketResponseManager responseManager)
        {
            // Only version 0 gets the V0 response shape. A null request, for example after a parse
            // failure, falls to the default branch and is answered as V1.
            switch (request?.RequestVersion)
            {
                case 0:
                    responseManager.InvokeSocket(JObject.FromObject(response.ToV0()));
                    break;
                case 1:
                    responseManager.InvokeSocket(JObject.FromObject(response.ToV1()));
                    break;
                default:
                    responseManager.InvokeSocket(JObject.FromObject(response.ToV1()));
                    break;
            }
        }

        private static UnifiedRequest ParseRequest(SocketMessage socketMessage)
        {
            // A missing Version field means version 0. Any value other than 0 or 1 is logged and
            // parsed as V1.
            int version = 0;
            if (socketMessage.HandlerContent.Content.ContainsKey("Version"))
            {
                version = socketMessage.HandlerContent.Content.GetValue("Version").Value<int>();
            }

            if (version == 0)
            {
                return socketMessage.DeserializeHandlerContent<RequestV0>().ToUniversal();
            } else if (version == 1)
            {
                return socketMessage.DeserializeHandlerContent<RequestV1>().ToUniversal();
            } else
            {
                HTMLDisplayHandler.log("Cant Infer Version of Request. Attempting V1");
                return socketMessage.DeserializeHandlerContent<RequestV1>().ToUniversal();
            }
        }

        /// <summary>
        /// Runs the operations in order and stops at the first unsuccessful one, returning its
        /// response. If all succeed, the last operation's response is returned. Exceptions are
        /// logged and turned into a failed response instead of being thrown.
        /// </summary>
        private static async Task<Handlers.Built_in.HTMLDisplay.Model.UnifiedResponse> Execute(UnifiedRequest req)
        {
            try
            {
                // The UnifiedResponse, which is send back
                // The last available response is send back to client
                Handlers.Built_in.HTMLDisplay.Model.UnifiedResponse resp = null;

                // For DownloadMedia, OpenDisplay, LoadUri, ExecuteNpHwcEntry: if LoadUri fails,
                // the entry call is skipped and the LoadUri response goes back.
                foreach (DisplayOperation displayOperation in req.DisplayOperationSequence)
                {
                    switch (displayOperation)
                    {
                        // Media creation is called synchronously, while every view operation is
                        // awaited.
                        case DisplayOperation.DownloadMedia:
                            resp = MediaHandler.CreateMedia(req);
                            break;
                        case DisplayOperation.OpenDisplay:
                            resp = await ViewHandler.OpenDisplay(req.WindowScreenNo);
                            break;
                        case DisplayOperation.LoadUri:
                            resp = await ViewHandler.LoadUri(req.Website);
                            break;
                        case DisplayOperation.ExecuteNpHwcEntry:
                            resp = await ViewHandler.SendJsParameter(req.NpHwcJsParameter);
                            break;
                        case DisplayOperation.ExecuteJsScript:
                            resp = await ViewHandler.ExecuteJsScript(req.JsScript);
                            break;
                        case DisplayOperation.CloseDisplay:
                            resp = await ViewHandler.CloseDisplay();
                            break;
                        case DisplayOperation.Cancel:
                            // Cancel reuses the entry-function path with a parameter whose only
                            // field is functionName Cancel.
                            resp = await ViewHandler.SendJsParameter(JsonConvert.SerializeObject(new { functionName = "Cancel" }));
                            break;
                        default:
                            break;
                    }

                    // Satisfy CodeAnalysis
                    if (resp == null) {
                        throw new Exception("Programming Error. Should not be able to be null.");
                    }
                    if (!resp.Successful)
                    {
                        // Show last error
                        return resp;
                    }
                }

                // Successful
                return resp;
            }
            catch (Exception e)
            {
                // Because execution errors are caught here, the read loop's own catch only sees
                // errors from outside execution, such as parsing or a cancelled wait.
                HTMLDisplayHandler.log("Request execution failed: " + e);
                return new Handlers.Built_in.HTMLDisplay.Model.UnifiedResponse()
                {
                    Successful = false,
                    ErrorMessage = e.Message
                };
            }
        }
    }
}
