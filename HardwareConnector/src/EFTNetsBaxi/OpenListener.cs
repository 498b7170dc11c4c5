/*
 * Opens the terminal connection and reports when the terminal is ready. Execute starts a timeout
 * timer, makes sure the log folder exists, copies the request settings onto the BaxiCtrl, hooks
 * three static events and calls Open. Local-mode and error events only update a shared
 * OpenResponseData. The task completes on terminal-ready, on timeout, or when Open returns
 * anything but 1, whichever comes first, and any completion unhooks the handlers.
 */
using BBS.BAXI;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace HardwareConnector.EFTNetsBaxi
{
    internal class OpenListener
    {
        /// <summary>
        /// Filled in by the event handlers; Success starts false, so a terminal-ready event with no
        /// local-mode result reports failure.
        /// </summary>
        OpenResponseData _openResponse = new();
        TaskCompletionSource<OpenResponseData> _taskSource;

        public Task<OpenResponseData> Execute(OpenRequestData req, BaxiCtrl baxi)
        {
            _taskSource = new TaskCompletionSource<OpenResponseData>();
            // The timer always runs out and calls TrySetException, which does nothing once the
            // task has completed. With OpenTimeoutMs 0 it fires almost at once, usually before the
            // terminal can answer. A value of -1 makes Thread.Sleep wait forever; any other
            // negative value makes it throw, after which the continuation still runs and fails the
            // task.
            Task.Run(() =>
            {
                Thread.Sleep(req.OpenTimeoutMs);
            }).ContinueWith(_ =>
            {
                _taskSource.TrySetException(new TerminalOperationTimeoutException("Timeout"));
            });

            // Both steps run before the events are hooked and before Open; if either throws,
            // Execute throws instead of returning a task.
            CheckPrerequisiteFiles(req);
            SetBaxiParameters(req, baxi);

            SubscribeToBaxiInstance();
            _taskSource.Task.ContinueWith(_ => DesubscribeFromBaxiInstance());

            LoggerHelper.LogBAXIInvocation(nameof(OpenListener), nameof(BaxiCtrl.Open), req.ToString());
            int result = baxi.Open();
            // Only a return of 1 leaves the outcome to the events; any other value fails the task
            // at once with "(code) info" from the control.
            if (result != 1)
            {
                _taskSource.TrySetException(new TerminalOperationErrorException($"({baxi.MethodRejectCode}) {baxi.MethodRejectInfo}"));
            }

            return _taskSource.Task;
        }

        public void SubscribeToBaxiInstance()
        {
            BAXIInstance.LocalModeEventHandler += BAXIInstance_LocalModeEventHandler;
            BAXIInstance.BaxiErrorEventHandler += BAXIInstance_BaxiErrorEventHandler;
            BAXIInstance.TerminalReadyEventHandler += BAXIInstance_TerminalReadyEventHandler;
        }

        public void DesubscribeFromBaxiInstance()
        {
            BAXIInstance.LocalModeEventHandler -= BAXIInstance_LocalModeEventHandler;
            BAXIInstance.BaxiErrorEventHandler -= BAXIInstance_BaxiErrorEventHandler;
            BAXIInstance.TerminalReadyEventHandler -= BAXIInstance_TerminalReadyEventHandler;
        }

        private void BAXIInstance_BaxiErrorEventHandler(object? sender, BaxiErrorEventArgs e)
        {
            // Records the error but does not complete the task; a later local-mode event with
            // Result 1 sets Success back to true and leaves this message in place.
            _openResponse.ErrorMessage = $"({e.ErrorCode}) {e.ErrorString}";
            _openResponse.Success = false;
        }

        private void BAXIInstance_LocalModeEventHandler(object? sender, LocalModeEventArgs e)
        {
            // Only a Result of exactly 1 counts as success; Result 0 or 2 gives false.
            _openResponse.Success = e.Result == 1;
        }

        private void BAXIInstance_TerminalReadyEventHandler(object? sender, TerminalReadyEventArgs e)
        {
            // Completes the task with whatever the other two handlers have recorded by then.
            _taskSource.TrySetResult(_openResponse);
        }

        /// <summary>
        /// Directory.CreateDirectory does nothing for a folder that already exists and throws for
        /// an empty or invalid path. With the default empty LogFilePath, Execute therefore throws
        /// before Open is called.
        /// </summary>
        private void CheckPrerequisiteFiles(OpenRequestData req)
        {
            // Just to make sure the folder(s) exists
            // as the Open command doesn't perform
            // log clean-up or writes if the folders does not exist
            Directory.CreateDirectory(req.LogFilePath);
        }

        /// <summary>
        /// Copies every request property except OpenTimeoutMs and RegisterStoreboxStoreAfterOpen
        /// onto the control property of the same name; the StoreboxStoreToken field is not copied
        /// either.
        /// </summary>
        private void SetBaxiParameters(OpenRequestData req, BaxiCtrl baxiCtrl)
        {
            baxiCtrl.AlwaysUseTotalAmountInExtendedLM = req.AlwaysUseTotalAmountInExtendedLM;
            baxiCtrl.AutoGetCustomerInfo = req.AutoGetCustomerInfo;
            baxiCtrl.BaudRate = req.BaudRate;
            baxiCtrl.BluetoothTunnel = req.BluetoothTunnel;
            baxiCtrl.ClientID = req.ClientID;
            baxiCtrl.ComPort = req.ComPort;
            baxiCtrl.CurrencyCode = req.CurrencyCode;
            baxiCtrl.CutterSupport = req.CutterSupport;
            baxiCtrl.DelegateCommunication = req.DelegateCommunication;
            baxiCtrl.DeviceString = req.DeviceString;
            baxiCtrl.DisplayWidth = req.DisplayWidth;
            baxiCtrl.EnableStoreBox = req.EnableStoreBox;
            baxiCtrl.HostIpAddress = req.HostIpAddress;
            baxiCtrl.HostPort = req.HostPort;
            baxiCtrl.IndicateEotTransaction = req.IndicateEotTransaction;
            baxiCtrl.LinkControlTimeout = req.LinkControlTimeout;
            baxiCtrl.LogAutoDeleteDays = req.LogAutoDeleteDays;
            baxiCtrl.LogFilePath = req.LogFilePath;
            baxiCtrl.LogFilePrefix = req.LogFilePrefix;
            baxiCtrl.MsgRouterIpAddress = req.MsgRouterIpAddress;
            baxiCtrl.MsgRouterOn = req.MsgRouterOn;
            baxiCtrl.MsgRouterPort = req.MsgRouterPort;
            baxiCtrl.MultiCurrencyPath = req.MultiCurrencyPath;
            baxiCtrl.MultiInstanceConfigFile = req.MultiInstanceConfigFile;
            baxiCtrl.PinByPass = req.PinByPass;
            baxiCtrl.PowerCycleCheck = req.PowerCycleCheck;
            baxiCtrl.PreventLoyaltyFromPurchase = req.PreventLoyaltyFromPurchase;
            baxiCtrl.PrinterWidth = req.PrinterWidth;
            baxiCtrl.SerialDriver = req.SerialDriver;
            baxiCtrl.SocketListener = req.SocketListener;
            baxiCtrl.SocketListenerPort = req.SocketListenerPort;
            baxiCtrl.SplitAcquiring = req.SplitAcquiring;
            baxiCtrl.StoreBoxAPIHost = req.StoreBoxAPIHost;
            baxiCtrl.StoreBoxAuthToken = req.StoreBoxAuthToken;
            baxiCtrl.TerminalID = req.TerminalID;
            baxiCtrl.TerminalReady = req.TerminalReady;
            baxiCtrl.TidSupervision = req.TidSupervision;
            baxiCtrl.TraceLevel = req.TraceLevel;
            baxiCtrl.Use2KBuffer = req.Use2KBuffer;
            baxiCtrl.UseDisplayTextID = req.UseDisplayTextID;
            baxiCtrl.UseExtendedLocalMode = req.UseExtendedLocalMode;
            baxiCtrl.UseMultiCurrency = req.UseMultiCurrency;
            baxiCtrl.UseMultiInstance = req.UseMultiInstance;
            baxiCtrl.UseSplitDisplayText = req.UseSplitDisplayText;
            baxiCtrl.VendorInfoExtended = req.VendorInfoExtended;

            // this will make Baxi _NOT_ overwrite the above by its internal defaults
            baxiCtrl.BaxiPropertiesManuallySet = true;
        }
    }
}
