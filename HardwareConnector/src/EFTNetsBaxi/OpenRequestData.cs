/*
 * Carries the settings for opening the terminal. OpenListener copies nearly every property onto
 * the BaxiCtrl property of the same name. The timeout, the registration switch and the store token
 * steer the open flow itself. ToString lists the properties for the log, with the auth token
 * masked.
 */
using System.Reflection;
using System.Text;

namespace HardwareConnector.EFTNetsBaxi
{
    public class OpenRequestData
    {
        /// <summary>
        /// Milliseconds before OpenListener and RegisterStoreboxStoreListener give up with a
        /// timeout; it is not passed to the control.
        /// </summary>
        public int OpenTimeoutMs { get; set; }
        public int UseMultiInstance { get; set; }
        public int AlwaysUseTotalAmountInExtendedLM { get; set; }
        public int LogAutoDeleteDays { get; set; }
        public int SocketListenerPort { get; set; }
        public int SocketListener { get; set; }
        public int Use2KBuffer { get; set; }
        public int UseSplitDisplayText { get; set; }
        public int MsgRouterPort { get; set; }
        public int MsgRouterOn { get; set; }
        public int UseExtendedLocalMode { get; set; }
        public int UseDisplayTextID { get; set; }
        public int BluetoothTunnel { get; set; }
        public int SplitAcquiring { get; set; }
        public int EnableStoreBox { get; set; }
        public int DelegateCommunication { get; set; }
        public int LinkControlTimeout { get; set; }
        public int PinByPass { get; set; }
        public int PreventLoyaltyFromPurchase { get; set; }
        public int UseMultiCurrency { get; set; }
        public int TerminalReady { get; set; }
        public int TidSupervision { get; set; }
        public int TraceLevel { get; set; }
        public int BaudRate { get; set; }
        public int ComPort { get; set; }
        public int CutterSupport { get; set; }
        public int PrinterWidth { get; set; }
        public int DisplayWidth { get; set; }
        public int PowerCycleCheck { get; set; }
        public int HostPort { get; set; }
        public int AutoGetCustomerInfo { get; set; }
        public int IndicateEotTransaction { get; set; }
        public string MultiInstanceConfigFile { get; set; } = "";
        public string ClientID { get; set; } = "";
        public string MsgRouterIpAddress { get; set; } = "";
        public string SerialDriver { get; set; } = "";
        public string TerminalID { get; set; } = "";
        public string StoreBoxAuthToken { get; set; } = "";
        public string StoreBoxAPIHost { get; set; } = "";
        public string MultiCurrencyPath { get; set; } = "";
        public string CurrencyCode { get; set; } = "";
        public string LogFilePrefix { get; set; } = "";
        public string LogFilePath { get; set; } = "";
        public string HostIpAddress { get; set; } = "";
        public string DeviceString { get; set; } = "";
        public string VendorInfoExtended { get; set; } = "";
        /// <summary>
        /// When true and the open succeeds, OpenRequest registers the store using
        /// StoreboxStoreToken.
        /// </summary>
        public bool RegisterStoreboxStoreAfterOpen { get; set; }

        /// <summary>
        /// A public field rather than a property, so ToString never lists it, even though it is
        /// sent to the terminal during store registration.
        /// </summary>
        public string StoreboxStoreToken = "";

        public override string ToString()
        {
            // GetProperties returns public properties only, and each one is printed as a "Name:
            // value" line.
            var properties = GetType().GetProperties();
            StringBuilder sb = new StringBuilder();

            foreach (var p in properties)
            {
                // Null values print as "(null)", and StoreBoxAuthToken is replaced by "***"
                // whatever its value.
                object v = p.GetValue(this, null) ?? "(null)";
                if (p.Name == nameof(StoreBoxAuthToken))
                {
                    v = "***";
                }
                sb.AppendLine($"{p.Name}: {v}");
            }

            return sb.ToString();
        }
    }
}
