/*
 * Handles an open request end to end and always answers over the socket. ExecuteAsync makes sure
 * the shared BAXI session exists and skips the terminal if it is already open. Otherwise it runs
 * InvokeTerminal, which borrows the BaxiCtrl, awaits OpenListener and, when asked, registers the
 * storebox store. Any exception becomes an OpenResponseData with Success false and the exception
 * message. Every reply is stamped with the running assembly version before it is sent as JSON.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Reflection;
using System.Threading.Tasks;

namespace HardwareConnector.EFTNetsBaxi
{
    public class OpenRequest
    {
        Request _request;
        ISocketResponseManager _socketResponseManager;

        public OpenRequest(Request request, ISocketResponseManager socketResponseManager)
        {
            _request = request;
            _socketResponseManager = socketResponseManager;
        }

        public async Task ExecuteAsync()
        {
            var response = new Response
            {
                Type = ResponseType.Open,
                EntryNo = _request.EntryNo
            };

            try
            {
                LoggerHelper.LogRequest("openRequest", "Executing", $"EftEntryNo: {_request.EntryNo}");

                if (!BAXIInstance.IsInitialized())
                {
                    BAXIInstance.Construct();
                    LoggerHelper.LogRequest("openRequest", "Session Construct Done", $"EftEntryNo: {_request.EntryNo}");
                }

                // An already open session is reported as success without touching the terminal or
                // reapplying OpenParameters.
                if (BAXIInstance.IsOpen())
                {
                    response.OpenResponse = new OpenResponseData() { Success = true };
                    LoggerHelper.LogRequest("openRequest", "Already open", $"EftEntryNo: {_request.EntryNo}");
                }
                else
                {
                    response.OpenResponse = await InvokeTerminal();
                }
            }
            catch (Exception ex)
            {
                LoggerHelper.LogException("openRequest", $"EftEntryNo: {_request.EntryNo}", ex);
                // If the failure happened inside the awaited call, OpenResponse is still null
                // here. A failed or timed-out store registration also lands here, so a terminal
                // that did open is then reported with Success false.
                response.OpenResponse ??= new OpenResponseData();
                response.OpenResponse.Success = false;
                response.OpenResponse.ErrorMessage = ex.Message;
            }

            response.OpenResponse!.ExecutingAssemblyVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            _socketResponseManager.InvokeSocket(JObject.FromObject(response));
        }

        public async Task<OpenResponseData> InvokeTerminal()
        {
            // Borrowed here and always handed back in the finally block, whether the open
            // succeeds, fails or throws.
            var baxi = BAXIInstance.GetBaxiCtrlReference();
            try
            {
                // the SDM fires an error message if version is not determined here (SDK 201-2-3-0 in IL mode)
                LoggerHelper.LogInfo("BaxiVersion: " + baxi.Version);

                OpenResponseData resp = await new OpenListener().Execute(_request.OpenParameters, baxi);

                if (resp.Success)
                {
                    LoggerHelper.LogInfo("TerminalID: " + baxi.TerminalID + ", TerminalSWVersion: " + baxi.TerminalSwVersion);
                    LoggerHelper.LogRequest("openRequest", "open Done", "EftEntryNo: "+ _request.EntryNo);

                    // Registration waits three seconds after a successful open and is skipped when
                    // the open failed.
                    if (_request.OpenParameters.RegisterStoreboxStoreAfterOpen)
                    {
                        await Task.Delay(3000);

                        await new RegisterStoreboxStoreListener().Execute(_request.OpenParameters, baxi);
                    }
                }
      
                return resp;
            }
            catch
            {
                throw;
            }
            finally
            {
                BAXIInstance.ReleaseBaxiCtrlReference();
            }
        }

    }
}
