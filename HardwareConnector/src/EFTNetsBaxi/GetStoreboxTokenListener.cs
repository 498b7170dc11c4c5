/*
 * Asks the terminal for a storebox asset by sending a fixed JSON document through
 * BaxiCtrl.SendJson, and turns the terminal's JSON reply into a task. Execute creates a fresh
 * completion source, hooks the static JsonReceived event, then sends. The first JSON event
 * completes the task with its raw text, while a SendJson return other than 1 fails it with the
 * control's reject code and text. Either outcome unhooks the handler. No timer is started here, so
 * the task stays pending until one of those two things happens.
 */
using BBS.BAXI;
using BSIS.SDM;
using System.Threading.Tasks;



namespace HardwareConnector.EFTNetsBaxi
{
    internal class GetStoreboxTokenListener
    {
        /// <summary>
        /// Replaced on each Execute and read by the handler, so one instance serves one request at
        /// a time.
        /// </summary>
        TaskCompletionSource<GetStoreboxTokenResponseData>? _taskSource;

        public Task<GetStoreboxTokenResponseData> Execute(TransactionRequest req, TransactionRequestData reqData, BaxiCtrl baxi)
        {
            _taskSource = new TaskCompletionSource<GetStoreboxTokenResponseData>();

            SubscribeToBaxiInstance();
            _taskSource.Task.ContinueWith(_ => DesubscribeFromBaxiInstance());

            SendJsonArgs sendJsonArgs = BuildSendJsonArgs(reqData);
            LoggerHelper.LogBAXIInvocation(nameof(GetStoreboxTokenListener), nameof(baxi.SendJson), req.ToString());
            int result = baxi.SendJson(sendJsonArgs);
            if (result != 1)
            {
                _taskSource.TrySetException(new TerminalOperationErrorException($"({baxi.MethodRejectCode}) {baxi.MethodRejectInfo}"));
            }

            return _taskSource.Task;
        }

        private SendJsonArgs BuildSendJsonArgs(TransactionRequestData req)
        {
            // Amount1 is inserted as decimal text and Type1 as hexadecimal text; every other value
            // in the JSON is fixed.
            return new SendJsonArgs
            {
                JsonData = "{\r\n    \"da\": {\r\n        \"ver\": \"1.0\",\r\n        \"type\": 101,\r\n        \"action\": 192,\r\n        \"ra2t\": { \"ver\": \"1.0\", \"query\": [ { \"mode\": 4, \"amount\":\"" + req.Amount1.ToString() + "\",\"txntype\":\"" + req.Type1.ToString("X") + "\" } ] },\r\n        \"ra2dam\": {\r\n            \"ver\": \"2.0\",\r\n            \"requestid\": \"1231231230\",\r\n            \"getasset\": {\r\n                \"asset\": {\r\n                    \"template\": { \"name\": \"storebox\" },\r\n                    \"keys\": [\r\n                        {\r\n                            \"cardref\": \"<cardref.001>\"\r\n                        }\r\n                    ]\r\n                }\r\n            }\r\n        }\r\n    }\r\n}"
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
            GetStoreboxTokenResponseData response = new GetStoreboxTokenResponseData()
            {
                StoreboxPayload = e.JsonString,
            };

            _taskSource!.TrySetResult(response);
        }
    }
}
