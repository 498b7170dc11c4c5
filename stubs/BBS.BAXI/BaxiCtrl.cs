// Stand-in for BBS.BAXI.BaxiCtrl, the BAXI .NET control that drives a card payment terminal. It
// plays the terminal itself: a call returns 1 when accepted, otherwise 0 with MethodRejectCode and
// MethodRejectInfo set (not open, busy, ...). The answer to an accepted call arrives afterwards as
// events raised on a thread of its own, computed from the call's input and the terminal's state.
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;

namespace BBS.BAXI
{
    public class BaxiCtrl
    {
        // Administration codes this terminal answers.
        private const int AdmCancel = 0x3132;         // cancel the running transaction
        private const int AdmPrintLast = 0x313C;      // print the receipts of the last transaction again
        private const int AdmLastResult = 0x313D;     // send the last financial result
        private const int AdmReconciliation = 0x3130; // reconcile: print the totals, then reset them

        private const int RejectNotOpen = 1, RejectBusy = 2, RejectAlreadyOpen = 3, RejectUnknownCode = 4, RejectNothingToCancel = 5;
        private const int ErrorNoConnection = 1001;
        private const int ResultApproved = 1, ResultRejected = 2;

        private const int StepMs = 50;      // time between two terminal events
        private const int CardWaitMs = 3000; // time the card takes to be presented; a cancel ends it early

        private readonly object _sync = new object();
        private bool _open, _busy;
        private ManualResetEventSlim _cancel;
        private int _session, _stan, _xzCounter, _batchCount, _batchTotal;
        private LocalModeEventArgs _last;
        private string[] _lastReceipts;
        private string _storeToken;

        // Settings the program copies from its open request before Open.
        public int AlwaysUseTotalAmountInExtendedLM { get; set; }
        public int AutoGetCustomerInfo { get; set; }
        public int BaudRate { get; set; }
        public int BluetoothTunnel { get; set; }
        public string ClientID { get; set; } = "";
        public int ComPort { get; set; }
        public string CurrencyCode { get; set; } = "";
        public int CutterSupport { get; set; }
        public int DelegateCommunication { get; set; }
        public string DeviceString { get; set; } = "";
        public int DisplayWidth { get; set; }
        public int EnableStoreBox { get; set; }
        public string HostIpAddress { get; set; } = "";
        public int HostPort { get; set; }
        public int IndicateEotTransaction { get; set; }
        public int LinkControlTimeout { get; set; }
        public int LogAutoDeleteDays { get; set; }
        public string LogFilePath { get; set; } = "";
        public string LogFilePrefix { get; set; } = "";
        public string MsgRouterIpAddress { get; set; } = "";
        public int MsgRouterOn { get; set; }
        public int MsgRouterPort { get; set; }
        public string MultiCurrencyPath { get; set; } = "";
        public string MultiInstanceConfigFile { get; set; } = "";
        public int PinByPass { get; set; }
        public int PowerCycleCheck { get; set; }
        public int PreventLoyaltyFromPurchase { get; set; }
        public int PrinterWidth { get; set; }
        public string SerialDriver { get; set; } = "";
        public int SocketListener { get; set; }
        public int SocketListenerPort { get; set; }
        public int SplitAcquiring { get; set; }
        public string StoreBoxAPIHost { get; set; } = "";
        public string StoreBoxAuthToken { get; set; } = "";
        public string TerminalID { get; set; } = "";
        public int TerminalReady { get; set; }
        public int TidSupervision { get; set; }
        public int TraceLevel { get; set; }
        public int Use2KBuffer { get; set; }
        public int UseDisplayTextID { get; set; }
        public int UseExtendedLocalMode { get; set; }
        public int UseMultiCurrency { get; set; }
        public int UseMultiInstance { get; set; }
        public int UseSplitDisplayText { get; set; }
        public string VendorInfoExtended { get; set; } = "";
        public bool BaxiPropertiesManuallySet { get; set; }

        public int MethodRejectCode { get; private set; }
        public string MethodRejectInfo { get; private set; } = "";
        public string Version => typeof(BaxiCtrl).Assembly.GetName().Version?.ToString() ?? "";
        public string TerminalSwVersion => IsOpen() ? "stand-in " + Version : "";

        public event EventHandler<DisplayTextEventArgs> OnDisplayText;
        public event EventHandler<BaxiErrorEventArgs> OnError;
        public event EventHandler<LastFinancialResultEventArgs> OnLastFinancialResult;
        public event EventHandler<PrintTextEventArgs> OnPrintText;
        public event EventHandler<LocalModeEventArgs> OnLocalMode;
        public event EventHandler<TerminalReadyEventArgs> OnTerminalReady;
        public event EventHandler<JsonReceivedArgs> OnJsonReceived;

        public bool IsOpen()
        {
            lock (_sync) return _open;
        }

        /// <summary>Connects to the terminal named by HostIpAddress or ComPort: LocalMode, then TerminalReady.</summary>
        public int Open()
        {
            lock (_sync)
            {
                if (_open) return Reject(RejectAlreadyOpen, "Already open");
                if (_busy) return Reject(RejectBusy, "Busy");
                _busy = true;
                Start(RunOpen);
                return Accept();
            }
        }

        /// <summary>Synchronous: the terminal is closed when the call returns 1.</summary>
        public int Close()
        {
            lock (_sync)
            {
                if (!_open) return Reject(RejectNotOpen, "Not open");
                if (_busy) return Reject(RejectBusy, "Busy");
                _open = false;
                _storeToken = null;
                return Accept();
            }
        }

        public int TransferAmount(TransferAmountArgs args)
        {
            lock (_sync)
            {
                if (!_open) return Reject(RejectNotOpen, "Not open");
                if (_busy) return Reject(RejectBusy, "Busy");
                _busy = true;
                var cancel = _cancel = new ManualResetEventSlim(false);
                Start(() => RunTransfer(args, cancel));
                return Accept();
            }
        }

        /// <summary>The cancel code is accepted while a transaction runs and ends it; it raises no events of its own.</summary>
        public int Administration(AdministrationArgs args)
        {
            lock (_sync)
            {
                if (!_open) return Reject(RejectNotOpen, "Not open");
                if (args.AdmCode == AdmCancel)
                {
                    if (_cancel == null) return Reject(RejectNothingToCancel, "No transaction to cancel");
                    _cancel.Set();
                    return Accept();
                }
                if (_busy) return Reject(RejectBusy, "Busy");
                if (args.AdmCode != AdmLastResult && args.AdmCode != AdmPrintLast && args.AdmCode != AdmReconciliation)
                    return Reject(RejectUnknownCode, $"Unknown administration code 0x{args.AdmCode:X4}");
                _busy = true;
                Start(() => RunAdministration(args.AdmCode));
                return Accept();
            }
        }

        /// <summary>Answers the JSON sent with one JsonReceived.</summary>
        public int SendJson(SendJsonArgs args)
        {
            lock (_sync)
            {
                if (!_open) return Reject(RejectNotOpen, "Not open");
                if (_busy) return Reject(RejectBusy, "Busy");
                _busy = true;
                Start(() =>
                {
                    var answer = AnswerJson(args.JsonData);
                    Finish(() => OnJsonReceived?.Invoke(this, new JsonReceivedArgs { JsonString = answer }));
                });
                return Accept();
            }
        }

        /// <summary>
        /// This stub only checks that an address or COM port is set and connects to nothing,
        /// whereas the BAXI control opens a link to the terminal those settings name.
        /// </summary>
        private void RunOpen()
        {
            if (string.IsNullOrWhiteSpace(HostIpAddress) && ComPort <= 0)
            {
                Finish(() =>
                {
                    OnError?.Invoke(this, new BaxiErrorEventArgs { ErrorCode = ErrorNoConnection, ErrorString = "No terminal connection: HostIpAddress or ComPort must be set" });
                    OnTerminalReady?.Invoke(this, new TerminalReadyEventArgs());
                });
                return;
            }

            var connection = string.IsNullOrWhiteSpace(HostIpAddress) ? $"COM{ComPort}" : $"{HostIpAddress}:{HostPort}";
            var lm = NewResult();
            lm.SessionNumber = Interlocked.Increment(ref _session).ToString(CultureInfo.InvariantCulture);
            lm.Result = ResultApproved;
            lm.LocalModeResultData = "Open " + connection;
            Finish(() =>
            {
                _open = true;
                OnLocalMode?.Invoke(this, lm);
                OnTerminalReady?.Invoke(this, new TerminalReadyEventArgs());
            });
        }

        /// <summary>
        /// No card, PIN or host is involved here: after a fixed wait any positive Amount1 is
        /// approved and any other is rejected, with a generated card number and authorisation, and
        /// Amount2, Amount3, Type2 and Type3 are ignored; with the BAXI control the outcome comes
        /// from the terminal and the card issuer.
        /// </summary>
        private void RunTransfer(TransferAmountArgs args, ManualResetEventSlim cancel)
        {
            Display($"Amount {Money(args.Amount1)}");
            Display("Insert card");
            bool cancelled = cancel.Wait(CardWaitMs);

            var lm = NewResult();
            int stan = Interlocked.Increment(ref _stan);
            lm.SequenceNumber = stan.ToString("D6", CultureInfo.InvariantCulture);
            lm.OptionalData = args.OptionalData;
            string[] receipts = null;
            if (cancelled)
            {
                lm.Result = ResultRejected;
                lm.RejectionReason = "Cancelled";
                Display("Cancelled");
            }
            else
            {
                lm.TruncatedPan = "************" + (1000 + stan % 9000).ToString(CultureInfo.InvariantCulture);
                if (args.Amount1 <= 0)
                {
                    lm.Result = ResultRejected;
                    lm.RejectionReason = "Invalid amount";
                    lm.ResponseCode = "13";
                    Display("Rejected");
                }
                else
                {
                    lm.Result = ResultApproved;
                    lm.TotalAmount = args.Amount1;
                    lm.ResponseCode = "00";
                    lm.StanAuth = lm.SequenceNumber + ((args.Amount1 * 7919L + stan) % 1000000).ToString("D6", CultureInfo.InvariantCulture);
                    Display("PIN OK");
                    Display("Approved");
                }
                lm.LocalModeResultData = $"{lm.Result};{lm.TotalAmount};{lm.SequenceNumber}";
                receipts = new[] { Receipt("MERCHANT COPY", args, lm), Receipt("CUSTOMER COPY", args, lm) };
                foreach (var r in receipts)
                {
                    Thread.Sleep(StepMs);
                    OnPrintText?.Invoke(this, new PrintTextEventArgs { PrintText = r });
                }
            }

            Finish(() =>
            {
                _cancel = null;
                if (receipts != null)
                {
                    _last = lm;
                    _lastReceipts = receipts;
                }
                if (lm.Result == ResultApproved)
                {
                    _batchCount++;
                    _batchTotal += lm.TotalAmount;
                }
                OnLocalMode?.Invoke(this, lm);
                OnTerminalReady?.Invoke(this, new TerminalReadyEventArgs());
            });
        }

        private void RunAdministration(int admCode)
        {
            LocalModeEventArgs last;
            string[] lastReceipts;
            lock (_sync)
            {
                last = _last;
                lastReceipts = _lastReceipts;
            }

            var lm = NewResult();
            lm.Result = last != null ? ResultApproved : ResultRejected;
            if (last == null) lm.RejectionReason = "No last transaction";
            if (admCode == AdmLastResult && last != null)
            {
                var lfr = new LastFinancialResultEventArgs { ResultData = last.LocalModeResultData };
                foreach (var p in typeof(ResultEventArgs).GetProperties())
                    p.SetValue(lfr, p.GetValue(last));
                OnLastFinancialResult?.Invoke(this, lfr);
            }
            else if (admCode == AdmPrintLast && last != null)
            {
                foreach (var r in lastReceipts)
                    OnPrintText?.Invoke(this, new PrintTextEventArgs { PrintText = r });
            }
            else if (admCode == AdmReconciliation)
            {
                int count, total;
                lock (_sync)
                {
                    count = _batchCount;
                    total = _batchTotal;
                    _batchCount = _batchTotal = 0;
                    lm.XZCounter = (++_xzCounter).ToString(CultureInfo.InvariantCulture);
                }
                Display("Reconciliation");
                OnPrintText?.Invoke(this, new PrintTextEventArgs
                {
                    PrintText = $"RECONCILIATION {lm.XZCounter}\nTerminal {TerminalID}\nTransactions {count}\nTotal {Money(total)}\n{lm.Timestamp}\n"
                });
                lm.Result = ResultApproved;
                lm.RejectionReason = "";
                lm.TotalAmount = total;
                lm.LocalModeResultData = $"{count};{total}";
            }

            Finish(() =>
            {
                OnLocalMode?.Invoke(this, lm);
                OnTerminalReady?.Invoke(this, new TerminalReadyEventArgs());
            });
        }

        /// <summary>
        /// Answers a store registration (action 114) or a token request for the card (action 192)
        /// with the request id, and anything else with an error.
        /// </summary>
        private string AnswerJson(string json)
        {
            var answer = new JsonObject();
            try
            {
                var da = JsonNode.Parse(json)?["da"];
                var dam = da?["ra2dam"];
                int action = (int?)da?["action"] ?? 0;
                var damAnswer = new JsonObject { ["requestid"] = dam?["requestid"]?.ToString() };
                answer["da"] = new JsonObject { ["ver"] = da?["ver"]?.ToString(), ["action"] = action, ["ra2dam"] = damAnswer };

                if (EnableStoreBox != 1)
                {
                    damAnswer["error"] = "StoreBox not enabled";
                }
                else if (action == 114)
                {
                    var token = dam?["registerstore"]?["asset"]?["attributes"]?[0]?["token"]?.ToString();
                    if (string.IsNullOrEmpty(token))
                    {
                        damAnswer["error"] = "No store token";
                    }
                    else
                    {
                        lock (_sync) _storeToken = token;
                        damAnswer["registerstore"] = new JsonObject { ["status"] = "registered", ["token"] = token };
                    }
                }
                else if (action == 192)
                {
                    var query = da?["ra2t"]?["query"]?[0];
                    var amount = query?["amount"]?.ToString() ?? "";
                    var txnType = query?["txntype"]?.ToString() ?? "";
                    var cardRef = dam?["getasset"]?["asset"]?["keys"]?[0]?["cardref"]?.ToString() ?? "";
                    string store;
                    lock (_sync) store = _storeToken ?? "";
                    var hash = SHA256.HashData(Encoding.UTF8.GetBytes($"{TerminalID}|{store}|{cardRef}|{amount}|{txnType}"));
                    damAnswer["getasset"] = new JsonObject
                    {
                        ["store"] = store,
                        ["amount"] = amount,
                        ["txntype"] = txnType,
                        ["token"] = Convert.ToHexString(hash, 0, 8)
                    };
                }
                else
                {
                    damAnswer["error"] = $"Unsupported action {action}";
                }
            }
            catch (Exception e) when (e is System.Text.Json.JsonException || e is InvalidOperationException || e is FormatException)
            {
                answer = new JsonObject { ["error"] = "Invalid request: " + e.Message };
            }

            return answer.ToJsonString();
        }

        private LocalModeEventArgs NewResult()
        {
            return new LocalModeEventArgs
            {
                TerminalID = TerminalID,
                Timestamp = DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture),
                SessionNumber = _session.ToString(CultureInfo.InvariantCulture)
            };
        }

        private string Receipt(string copy, TransferAmountArgs args, LocalModeEventArgs lm)
        {
            var sb = new StringBuilder();
            sb.Append(copy).Append('\n');
            sb.Append("Terminal ").Append(TerminalID).Append('\n');
            sb.Append("Type ").Append(args.Type1.ToString("X2", CultureInfo.InvariantCulture)).Append('\n');
            sb.Append("Card ").Append(lm.TruncatedPan).Append('\n');
            sb.Append("Amount ").Append(Money(args.Amount1)).Append('\n');
            sb.Append(lm.Result == ResultApproved ? "APPROVED " + lm.StanAuth : "REJECTED " + lm.RejectionReason).Append('\n');
            sb.Append(lm.Timestamp).Append('\n');
            return sb.ToString();
        }

        /// <summary>Amounts are in minor units: 12550 is "125.50".</summary>
        private string Money(int amount)
        {
            return ((amount / 100m).ToString("0.00", CultureInfo.InvariantCulture) + " " + CurrencyCode).TrimEnd();
        }

        private void Display(string text)
        {
            Thread.Sleep(StepMs);
            OnDisplayText?.Invoke(this, new DisplayTextEventArgs { DisplayText = text });
        }

        /// <summary>
        /// Raises the closing events and frees the terminal under one lock, so a call made once
        /// they arrive is not refused as busy and its events come after them.
        /// </summary>
        private void Finish(Action raise)
        {
            Thread.Sleep(StepMs);
            lock (_sync)
            {
                _busy = false;
                raise();
            }
        }

        private void Start(Action work)
        {
            new Thread(() => work()) { IsBackground = true }.Start();
        }

        private int Accept()
        {
            MethodRejectCode = 0;
            MethodRejectInfo = "";
            return 1;
        }

        private int Reject(int code, string info)
        {
            MethodRejectCode = code;
            MethodRejectInfo = info;
            return 0;
        }
    }
}
