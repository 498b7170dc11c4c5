/*
 * Sends the store token to the terminal through BaxiCtrl.SendJson and exposes the reply as a task.
 * Execute arms a timer from OpenTimeoutMs, hooks the static JsonReceived event, then sends. The
 * first JSON event, the timer or a SendJson return other than 1 settles the task, whichever comes
 * first, and any outcome unhooks the handler. OpenRequest.InvokeTerminal awaits it after a
 * successful open.
 */
using BBS.BAXI;
using BSIS.SDM;
using System.Threading;
using System.Threading.Tasks;



namespace HardwareConnector.EFTNetsBaxi
{
    /// <summary>
    /// Registers the shop for digital receipts by sending the store token to the terminal as JSON,
    /// and completes with the first JSON reply, or fails after the open timeout.
    /// </summary>
    internal class RegisterStoreboxStoreListener
    {
        /// <summary>
        /// Replaced on each Execute and read by both the timer and the handler, so one instance
        /// serves one request at a time.
        /// </summary>
        TaskCompletionSource<RegisterStoreboxStoreResponseData>? _taskSource;

        public Task<RegisterStoreboxStoreResponseData> Execute(OpenRequestData reqData, BaxiCtrl baxi)
        {
            _taskSource = new TaskCompletionSource<RegisterStoreboxStoreResponseData>();
            // Timer task for a terminal that never replies: after OpenTimeoutMs it tries to fail the
            // task; if a JSON reply came first, TrySetException does nothing.
            Task.Run(() =>
            {
                Thread.Sleep(reqData.OpenTimeoutMs);
            }).ContinueWith(_ =>
            {
                _taskSource.TrySetException(new TerminalOperationTimeoutException("Timeout"));
            });

            // Hooked before SendJson, so a reply raised during or right after the call is not
            // missed.
            SubscribeToBaxiInstance();
            _taskSource.Task.ContinueWith(_ => DesubscribeFromBaxiInstance());

            SendJsonArgs sendJsonArgs = BuildSendJsonArgs(reqData);
            // The logged text comes from OpenRequestData.ToString, which masks the auth token and
            // leaves out the store token field.
            LoggerHelper.LogBAXIInvocation(nameof(RegisterStoreboxStoreListener), nameof(baxi.SendJson), reqData.ToString());
            int result = baxi.SendJson(sendJsonArgs);
            // Any return other than 1 fails the task at once with "(code) info" from the control.
            if (result != 1)
            {
                _taskSource.TrySetException(new TerminalOperationErrorException($"({baxi.MethodRejectCode}) {baxi.MethodRejectInfo}"));
            }

            return _taskSource.Task;
        }

        private SendJsonArgs BuildSendJsonArgs(OpenRequestData req)
        {
            // The store token is placed inside the fixed JSON text; every other value is constant.
            return new SendJsonArgs
            {
                JsonData = "{\r\n    \"da\": {\r\n        \"ver\": \"1.0\",\r\n        \"type\": 101,\r\n        \"action\": 114,\r\n        \"ra2dam\": {\r\n            \"ver\": \"2.0\",\r\n            \"requestid\": \"1231231230\",\r\n            \"registerstore\": {\r\n                \"asset\": {\r\n                    \"template\": { \"name\": \"storebox\" },\r\n                    \"attributes\": [\r\n                        {\r\n                            \"token\": \"" + req.StoreboxStoreToken + "\"\r\n                        }\r\n                    ]\r\n                }\r\n            }\r\n        }\r\n    }\r\n}"
            };
        }

        private void SubscribeToBaxiInstance()
        {
            BAXIInstance.JsonReceivedEventHandler += BAXIInstance_JsonReceivedEventHandler;
        }

        private void DesubscribeFromBaxiInstance()
        {
            BAXIInstance.JsonReceivedEventHandler -= BAXIInstance_JsonReceivedEventHandler;
        }

        private void BAXIInstance_JsonReceivedEventHandler(object? sender, JsonReceivedEventArgs e)
        {
            RegisterStoreboxStoreResponseData response = new RegisterStoreboxStoreResponseData()
            {
                StoreboxResponse = e.JsonString,
            };

            _taskSource!.TrySetResult(response);
        }
    }
}
