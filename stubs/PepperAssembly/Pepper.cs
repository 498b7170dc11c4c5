// Stands in for PepperAssembly, the vendor's .NET wrapper of the native Pepper payment terminal
// driver, together with the terminal behind it. No native library is loaded: the class keeps the
// driver's state (library initialised, callback registered, driver configured, open), refuses
// calls made out of order, and computes each result, display text, ticket and teller prompt from
// the calls it receives.
using System.Text;
using System.Xml.Linq;

namespace PepperAssembly;

public class Pepper
{
    private static class Codes
    {
        public const int NoResult = 0;
        public const int Ok = 10;
        public const int NotOk = -10;
        public const int RecoveryNeeded = 20;
        public const int RecoveryOk = 30;
        public const int MissingParameter = -20;
        public const int ParameterValidation = -30;
        public const int ConfigFilePathNotFound = -43;
        public const int BadConfigFile = -48;
        public const int StateMachine = -50;
        public const int Timeout = -80;
    }

    // The terminal takes a moment to connect on open and to settle at the end of day, as a real
    // one does; an abort sent meanwhile finds the operation still running.
    private const int TerminalResponseMs = 1000;

    // Callback ids: the output options and input options are single bits, so the masks given to
    // EftRegisterCallback are ORs of them.
    private const uint EventOutput = 1;
    private const uint EventInput = 2;
    private const uint OptionDisplayText = 0x01;
    private const uint OptionTicket = 0x02;
    private const uint OptionSelectionList = 0x10;
    private const uint OptionNumericalInput = 0x20;
    private const uint OptionAlphanumericalInput = 0x40;

    private const uint TrxRecovery = 0;
    private const uint TrxPayment = 10;
    private const uint TrxVoidPayment = 20;
    private const uint TrxRefund = 60;
    private const uint TrxVoidRefund = 65;
    private const uint TrxResultRequest = 200;

    private const long PaymentLimit = 500000;

    private sealed class Trx
    {
        public uint Type;
        public string Amount = "";
        public string Currency = "";
        public string CardNbr = "";
        public string CardExpDate = "";
        public string RefIn = "";
        public string PosRef = "";
        public int Sequence;
        public int Period;
        public DateTime Time;
        public int Result;
        public string Text = "";
        public bool Committed;
        public bool Voided;
        public Trx? Voids;
    }

    // The terminal outlives a driver instance, so what it holds is kept per driver folder.
    private sealed class Terminal
    {
        public readonly List<Trx> Journal = new();
        public Trx? Pending;
        public Trx? Last;
        public int Sequence;
        public int Period = 1;
        public bool PanSuppression = true;
        public bool TinaActive;
    }

    private static readonly Dictionary<string, Terminal> Terminals = new();

    private readonly string _dllPath;
    private readonly Terminal _terminal;
    private bool _initialised;
    private uint _instanceId;
    private CallbackInterface? _callback;
    private uint _outputOptions;
    private uint _inputOptions;
    private EftConfigDriverParam? _config;
    private bool _open;
    private short _operatorNbr;
    private int _shiftCount;
    private volatile bool _busy;
    private volatile bool _abortRequested;

    public Pepper(string dllPath)
    {
        if (!Directory.Exists(dllPath))
        {
            throw new DllNotFoundException($"No driver folder at {dllPath}");
        }
        _dllPath = Path.GetFullPath(dllPath);
        lock (Terminals)
        {
            if (!Terminals.TryGetValue(_dllPath, out _terminal!))
            {
                _terminal = new Terminal();
                Terminals[_dllPath] = _terminal;
            }
        }
    }

    public EftResult EftInitializeLibrary(EftInitializeLibraryParam param)
    {
        if (_initialised) return new EftResult(Codes.StateMachine);
        var file = Environment.GetEnvironmentVariable("PEPPER_CONFIGFILE");
        if (string.IsNullOrEmpty(file)) file = Path.Combine(_dllPath, "pepper_config.xml");
        string xml;
        try
        {
            xml = File.ReadAllText(file);
        }
        catch (IOException)
        {
            return new EftResult(Codes.BadConfigFile);
        }
        return Initialise(param.InstanceId, xml, Path.GetDirectoryName(Path.GetFullPath(file))!);
    }

    public EftResult EftInitializeLibraryWithConfig(EftInitializeLibraryWithConfigParam param)
    {
        if (_initialised) return new EftResult(Codes.StateMachine);
        return Initialise(param.InstanceId, param.XmlConfiguration, _dllPath);
    }

    /// <summary>
    /// The terminal holds no licence that a key could unlock, so a licence is never accepted.
    /// </summary>
    public EftResult EftInitializeLibraryWithConfigAndLicense(EftInitializeLibraryWithConfigAndLicenseParam param)
    {
        if (_initialised) return new EftResult(Codes.StateMachine);
        return new EftResult(Codes.NotOk);
    }

    private EftResult Initialise(uint instanceId, string xml, string baseFolder)
    {
        XDocument config;
        try
        {
            config = XDocument.Parse(xml);
        }
        catch (System.Xml.XmlException)
        {
            return new EftResult(Codes.BadConfigFile);
        }
        // Every folder the configuration names must be reachable, relative ones from its folder.
        foreach (var element in config.Descendants().Where(e => !e.HasElements &&
                     (e.Name.LocalName.EndsWith("Path") || e.Name.LocalName.EndsWith("Folder") || e.Name.LocalName.EndsWith("Directory"))))
        {
            var path = Environment.ExpandEnvironmentVariables(element.Value.Trim());
            if (path.Length == 0 || !Directory.Exists(Path.Combine(baseFolder, path)))
            {
                return new EftResult(Codes.ConfigFilePathNotFound);
            }
        }
        _initialised = true;
        _instanceId = instanceId;
        return new EftResult(Codes.Ok);
    }

    public EftResult EftRegisterCallback(EftRegisterCallbackParam param)
    {
        if (!_initialised || _callback != null) return new EftResult(Codes.StateMachine);
        if (param.Callback == null) return new EftResult(Codes.MissingParameter);
        _callback = param.Callback;
        _outputOptions = param.OutputOptions;
        _inputOptions = param.InputOptions;
        return new EftResult(Codes.Ok);
    }

    public EftResult EftConfigDriver(EftConfigDriverParam param)
    {
        if (!_initialised || _open) return new EftResult(Codes.StateMachine);
        if (param.ComPort == 0 && param.IPAddress.Length == 0) return new EftResult(Codes.MissingParameter);
        if (!int.TryParse(param.ReceiptFormat, out var width) || width < 20 || width > 80)
            return new EftResult(Codes.ParameterValidation);
        _config = param;
        // A transaction neither committed nor aborted before the last close waits for recovery.
        return new EftResult(_terminal.Pending == null ? Codes.Ok : Codes.RecoveryNeeded);
    }

    public EftResult EftOpen(EftOpenParam param)
    {
        if (_config == null || _open) return new EftResult(Codes.StateMachine);
        Thread.Sleep(TerminalResponseMs);
        _open = true;
        _operatorNbr = param.OperatorNbr;
        _shiftCount = 0;
        Ticket("Merchant", new[]
        {
            "SHIFT OPENED", Pair("Terminal", TerminalId), Pair("Operator", _operatorNbr.ToString()),
            Pair("Period", _terminal.Period.ToString()), Pair("Date", DateTime.Now.ToString("yyyy-MM-dd HH:mm"))
        });
        return new EftResult(Codes.Ok);
    }

    public EftVersionResult eftVersion()
    {
        if (!_initialised) return new EftVersionResult(Codes.StateMachine, "");
        // The version reported is this stub assembly's own version, whereas the wrapper reports
        // the version of the Pepper library it loaded.
        return new EftVersionResult(Codes.Ok, typeof(Pepper).Assembly.GetName().Version?.ToString() ?? "");
    }

    public EftResult EftClose()
    {
        if (!_open) return new EftResult(Codes.StateMachine);
        _open = false;
        Ticket("Merchant", new[]
        {
            "SHIFT CLOSED", Pair("Terminal", TerminalId), Pair("Operator", _operatorNbr.ToString()),
            Pair("Transactions", _shiftCount.ToString()), Pair("Date", DateTime.Now.ToString("yyyy-MM-dd HH:mm"))
        });
        return new EftResult(Codes.Ok);
    }

    public EftResult EftEndOfDay(EftEndOfDayParam param)
    {
        if (_config == null || _busy) return new EftResult(Codes.StateMachine);
        if (_terminal.Pending != null) return new EftResult(Codes.StateMachine);
        Thread.Sleep(TerminalResponseMs);
        var lines = new List<string> { "END OF DAY", Pair("Terminal", TerminalId), Pair("Period", _terminal.Period.ToString()) };
        lines.AddRange(TotalLines(Totals()));
        Ticket("Merchant", lines);
        _terminal.Journal.Clear();
        _terminal.Period++;
        return new EftResult(Codes.Ok);
    }

    public EftResult EftCleanupDriver()
    {
        if (_open || _busy) return new EftResult(Codes.StateMachine);
        _initialised = false;
        _callback = null;
        _config = null;
        return new EftResult(Codes.Ok);
    }

    public EftTrxResult EftTrx(EftTrxParam param)
    {
        if (!_open || _busy) return new EftTrxResult(Codes.StateMachine);
        _busy = true;
        _abortRequested = false;
        try
        {
            return Transact(param);
        }
        finally
        {
            _busy = false;
        }
    }

    private EftTrxResult Transact(EftTrxParam p)
    {
        switch (p.TrxType)
        {
            case TrxRecovery:
                // The terminal settles the transaction left open and reports it.
                var pending = _terminal.Pending;
                if (pending == null) return new EftTrxResult(Codes.NoResult) { DisplayText = "Nothing to recover" };
                Commit(pending);
                return ResultOf(pending, Codes.RecoveryOk);
            case TrxResultRequest:
                var last = _terminal.Last;
                return last == null
                    ? new EftTrxResult(Codes.NotOk) { DisplayText = "No transaction" }
                    : ResultOf(last, last.Result);
            case TrxPayment:
            case TrxVoidPayment:
            case TrxRefund:
            case TrxVoidRefund:
                break;
            default:
                return new EftTrxResult(Codes.ParameterValidation) { DisplayText = $"Unknown transaction type {p.TrxType}" };
        }

        if (_terminal.Pending != null)
            return new EftTrxResult(Codes.StateMachine) { DisplayText = "Commit or abort the last transaction" };
        if (p.Currency.Length == 0)
            return new EftTrxResult(Codes.MissingParameter) { DisplayText = "Currency missing" };
        var amount = p.Amount.Trim();
        if (p.Currency.Length != 3 || !p.Currency.All(char.IsLetterOrDigit) || !amount.All(char.IsAsciiDigit))
            return new EftTrxResult(Codes.ParameterValidation) { DisplayText = "Invalid amount or currency" };

        var trx = new Trx
        {
            Type = p.TrxType, Amount = amount, Currency = p.Currency.ToUpperInvariant(), RefIn = p.TrxRefNbrIn,
            PosRef = p.MbxPosRefNbr, Time = DateTime.Now, Sequence = ++_terminal.Sequence, Period = _terminal.Period
        };
        Display($"{TypeName(trx.Type)} {Money(amount)} {trx.Currency}", "Present card");

        var (code, text) = Authorise(trx, p);
        if (code == Codes.Ok && _abortRequested) (code, text) = (Codes.NotOk, "Aborted");
        trx.Result = code;
        trx.Text = code == Codes.Ok ? "APPROVED" : text;
        _terminal.Last = trx;

        if (code == Codes.Ok)
        {
            _terminal.Journal.Add(trx);
            _terminal.Pending = trx;
            _shiftCount++;
        }
        if (code == Codes.Ok || code == Codes.NotOk)
        {
            Ticket("Client", Receipt(trx, "CLIENT COPY"));
            Ticket("Merchant", Receipt(trx, "MERCHANT COPY"));
        }
        Display(trx.Text);
        return ResultOf(trx, code);
    }

    /// <summary>
    /// Runs the teller prompts the transaction type needs and applies the terminal's rules.
    /// </summary>
    private (int, string) Authorise(Trx trx, EftTrxParam p)
    {
        switch (trx.Type)
        {
            case TrxPayment:
                if (trx.Amount.TrimStart('0').Length == 0)
                {
                    var reply = Ask(OptionNumericalInput, NumericalPrompt("Enter amount", 1, 9), out var entered);
                    if (reply != null) return Refused(reply.Value);
                    if (entered.Length == 0 || !entered.All(char.IsAsciiDigit) || entered.TrimStart('0').Length == 0)
                        return (Codes.ParameterValidation, "Invalid amount");
                    trx.Amount = entered;
                }
                if (long.Parse(trx.Amount) > PaymentLimit) return (Codes.NotOk, "Amount over limit");
                break;

            case TrxRefund:
                if (trx.Amount.TrimStart('0').Length == 0) return (Codes.MissingParameter, "Amount missing");
                var passwordReply = Ask(OptionAlphanumericalInput, AlphanumericalPrompt("Merchant password", 4, 8), out var password);
                if (passwordReply != null) return Refused(passwordReply.Value);
                if (password.Length < 4 || password.Length > 8) return (Codes.NotOk, "Wrong password");
                var net = Totals().Where(t => t.Currency == trx.Currency).Sum(t => t.Net);
                if (long.Parse(trx.Amount) > net) return (Codes.NotOk, "Refund exceeds takings");
                break;

            default:
                var voidedType = trx.Type == TrxVoidPayment ? TrxPayment : TrxRefund;
                var candidates = _terminal.Journal
                    .Where(t => t.Type == voidedType && t.Committed && !t.Voided && t.Currency == trx.Currency).ToList();
                Trx? original;
                if (trx.RefIn.Length > 0)
                {
                    original = candidates.FirstOrDefault(t => RefOut(t) == trx.RefIn);
                }
                else
                {
                    if (candidates.Count == 0) return (Codes.NotOk, "Transaction not found");
                    var menuReply = Ask(OptionSelectionList, SelectionPrompt("Transaction to void",
                        candidates.Select(t => (t.Sequence.ToString(), RefOut(t), $"{Money(t.Amount)} {t.Currency}"))), out var choice);
                    if (menuReply != null) return Refused(menuReply.Value);
                    original = candidates.FirstOrDefault(t => t.Sequence.ToString() == choice);
                }
                if (original == null) return (Codes.NotOk, "Transaction not found");
                if (trx.Amount.TrimStart('0').Length > 0 && long.Parse(trx.Amount) != long.Parse(original.Amount))
                    return (Codes.NotOk, "Amount does not match");
                trx.Amount = original.Amount;
                trx.CardNbr = original.CardNbr;
                trx.CardExpDate = original.CardExpDate;
                trx.Voids = original;
                break;
        }

        if (trx.CardNbr.Length == 0)
        {
            // A card number given by hand (PAN=YYMM) is used; otherwise the card read is numbered
            // from the transaction.
            var parts = p.CardInformation.Split('=');
            var pan = new string(parts[0].Where(char.IsAsciiDigit).ToArray());
            trx.CardNbr = pan.Length >= 12 ? pan : $"6703{trx.Sequence:D12}";
            trx.CardExpDate = parts.Length > 1 && parts[1].Length >= 4 ? parts[1][..4] : trx.Time.AddYears(3).ToString("yyMM");
        }
        return (Codes.Ok, "APPROVED");
    }

    private enum Reply { Cancelled, TimedOut, NotAsked }

    private static (int, string) Refused(Reply reply) => reply switch
    {
        Reply.TimedOut => (Codes.Timeout, "No answer"),
        Reply.NotAsked => (Codes.MissingParameter, "Teller input not registered"),
        _ => (Codes.NotOk, "Cancelled")
    };

    /// <summary>
    /// Asks the teller through the callback; null when an answer was given.
    /// </summary>
    private Reply? Ask(uint option, XElement request, out string choice)
    {
        choice = "";
        if (_callback == null || (_inputOptions & option) == 0) return Reply.NotAsked;
        var xml = _callback.Callback(EventInput, option, _instanceId, request.ToString(SaveOptions.DisableFormatting));
        if (string.IsNullOrEmpty(xml)) return Reply.TimedOut;
        try
        {
            var answer = XDocument.Parse(xml).Root?.Elements().FirstOrDefault();
            if (answer == null || (string?)answer.Attribute("canceled") == "true") return Reply.Cancelled;
            choice = (string?)answer.Attribute("choice") ?? "";
            return null;
        }
        catch (System.Xml.XmlException)
        {
            return Reply.Cancelled;
        }
    }

    private static XElement NumericalPrompt(string text, int min, int max) =>
        new("InputCallbackRequest", new XAttribute("option", "NumericalInput"), new XAttribute("cancelable", true),
            new XElement("NumericalInput", new XAttribute("min", min), new XAttribute("max", max), text));

    private static XElement AlphanumericalPrompt(string text, int min, int max) =>
        new("InputCallbackRequest", new XAttribute("option", "AlphanumericalInput"), new XAttribute("cancelable", true),
            new XElement("AlphanumericalInput", new XAttribute("min", min), new XAttribute("max", max), text));

    private static XElement SelectionPrompt(string text, IEnumerable<(string Id, string Text, string Value)> options) =>
        new("InputCallbackRequest", new XAttribute("option", "SelectionList"),
            new XElement("SelectionList", new XAttribute("count", options.Count()), new XAttribute("explanation", text),
                options.Select(o => new XElement("Selection", new XAttribute("id", o.Id), new XAttribute("text", o.Text), o.Value))));

    public EftUtilityResult EftUtility(EftUtilityParam param)
    {
        switch (param.OpCode)
        {
            case 0x73: // machine state
                return new EftUtilityResult(Codes.Ok, $"<xml><PepperState>{MachineState()}</PepperState></xml>");
            case 0x30: // abort
                if (_busy)
                {
                    _abortRequested = true;
                    return new EftUtilityResult(Codes.Ok);
                }
                if (_terminal.Pending == null) return new EftUtilityResult(Codes.StateMachine);
                _terminal.Journal.Remove(_terminal.Pending);
                _terminal.Pending = null;
                _shiftCount--;
                return new EftUtilityResult(Codes.Ok);
            case 0x00: // no operation
                return new EftUtilityResult(_initialised ? Codes.Ok : Codes.StateMachine);
            case 0x40: // system information
                if (!_initialised) return new EftUtilityResult(Codes.StateMachine);
                return new EftUtilityResult(Codes.Ok, new XElement("xml",
                    new XElement("Version", eftVersion().getVersion()), new XElement("TerminalId", _config == null ? "" : TerminalId),
                    new XElement("Folder", _dllPath), new XElement("State", MachineState())).ToString(SaveOptions.DisableFormatting));
        }

        if (!_open || _busy) return new EftUtilityResult(Codes.StateMachine);
        switch (param.OpCode)
        {
            case 0x63: // commit
                if (_terminal.Pending == null) return new EftUtilityResult(Codes.StateMachine);
                Commit(_terminal.Pending);
                return new EftUtilityResult(Codes.Ok);
            case 0x31: // eject card
                Display("Remove card");
                return new EftUtilityResult(Codes.Ok);
            case 0x64: // PAN suppression on
            case 0x65: // PAN suppression off
                _terminal.PanSuppression = param.OpCode == 0x64;
                return new EftUtilityResult(Codes.Ok);
            case 0x23: // ticket reprint
                var last = _terminal.Last;
                if (last == null) return new EftUtilityResult(Codes.NotOk);
                Ticket("Client", Receipt(last, "CLIENT COPY (DUPLICATE)"));
                Ticket("Merchant", Receipt(last, "MERCHANT COPY (DUPLICATE)"));
                return new EftUtilityResult(Codes.Ok);
            case 0x2b: // summary report
                var totals = Totals();
                var lines = new List<string> { "SUMMARY REPORT", Pair("Terminal", TerminalId), Pair("Period", _terminal.Period.ToString()) };
                lines.AddRange(TotalLines(totals));
                Ticket("Merchant", lines);
                return new EftUtilityResult(Codes.Ok, new XElement("xml", totals.Select(t => new XElement("Total",
                    new XAttribute("currency", t.Currency), new XAttribute("count", t.Count), new XAttribute("net", t.Net))))
                    .ToString(SaveOptions.DisableFormatting));
            case 0x25: // diagnostics
                var connection = _config!.IPAddress.Length > 0 ? $"IP {_config.IPAddress}" : $"COM{_config.ComPort}";
                Ticket("Merchant", new[] { "DIAGNOSTICS", Pair("Terminal", TerminalId), Pair("Connection", connection), Pair("State", MachineState().ToString()) });
                return new EftUtilityResult(Codes.Ok, $"<xml><Connection>{connection}</Connection></xml>");
            case 0x66: // display with numerical input
                var reply = Ask(OptionNumericalInput, NumericalPrompt(param.XmlAdditionalParameters.Length > 0 ? XmlText(param.XmlAdditionalParameters) : "Enter number", 0, 20), out var number);
                if (reply != null) return new EftUtilityResult(Refused(reply.Value).Item1);
                return new EftUtilityResult(Codes.Ok, new XElement("xml", new XElement("Input", number)).ToString(SaveOptions.DisableFormatting));
            case 0x6b: // custom menu: the options come as <Option id='..'>text</Option> elements
                var options = ParseOptions(param.XmlAdditionalParameters);
                if (options.Count == 0) return new EftUtilityResult(Codes.MissingParameter);
                var menuReply = Ask(OptionSelectionList, SelectionPrompt("Menu", options.Select(o => (o.Id, o.Text, ""))), out var choice);
                if (menuReply != null) return new EftUtilityResult(Refused(menuReply.Value).Item1);
                if (options.All(o => o.Id != choice)) return new EftUtilityResult(Codes.ParameterValidation);
                return new EftUtilityResult(Codes.Ok, new XElement("xml", new XElement("Choice", choice)).ToString(SaveOptions.DisableFormatting));
            case 0x74: // activation with parameters, query without
                if (param.XmlAdditionalParameters.Length > 0) _terminal.TinaActive = true;
                return new EftUtilityResult(Codes.Ok, $"<xml><Active>{(_terminal.TinaActive ? "true" : "false")}</Active></xml>");
            default:
                return new EftUtilityResult(Codes.ParameterValidation);
        }
    }

    private void Commit(Trx trx)
    {
        trx.Committed = true;
        if (trx.Voids != null) trx.Voids.Voided = true;
        if (_terminal.Pending == trx) _terminal.Pending = null;
    }

    private int MachineState()
    {
        if (_config == null) return 1011;
        var recovery = _terminal.Pending != null;
        return _open ? (recovery ? 1031 : 1051) : (recovery ? 1021 : 1041);
    }

    private List<(string Currency, int Count, long Net)> Totals() =>
        _terminal.Journal.Where(t => t.Committed && !t.Voided && (t.Type == TrxPayment || t.Type == TrxRefund))
            .GroupBy(t => t.Currency)
            .Select(g => (g.Key, g.Count(), g.Sum(t => t.Type == TrxPayment ? long.Parse(t.Amount) : -long.Parse(t.Amount))))
            .ToList();

    private IEnumerable<string> TotalLines(List<(string Currency, int Count, long Net)> totals) =>
        totals.Select(t => Pair($"{t.Currency} net ({t.Count})", Money(t.Net.ToString())));

    private EftTrxResult ResultOf(Trx trx, int code)
    {
        return new EftTrxResult(code)
        {
            Amount = trx.Amount,
            AuthNbr = trx.Result == Codes.Ok ? AuthNbr(trx) : "",
            BookkeepPeriod = _terminal.Period.ToString(),
            CardExpDate = trx.CardExpDate,
            CardName = CardName(trx.CardNbr),
            CardNbr = MaskedCard(trx.CardNbr),
            CardType = trx.CardNbr.Length == 0 ? "" : trx.CardNbr[..1],
            ContractNbr = _config?.MbxCompanyId ?? "",
            DisplayText = trx.Text,
            JournalLevel = trx.Committed ? "2" : "1",
            ReceiptSignature = trx.Type == TrxRefund && trx.Result == Codes.Ok ? "1" : "0",
            ReferralText = "",
            TerminalId = _config == null ? "" : TerminalId,
            TrxDate = trx.Time.ToString("yyyyMMdd"),
            TrxRefNbrOut = RefOut(trx),
            TrxTime = trx.Time.ToString("HHmmss"),
            XmlAdditionalParameters = new XElement("xml", new XElement("TrxRefNbrIn", trx.RefIn),
                new XElement("MbxPosRefNbr", trx.PosRef), new XElement("Sequence", trx.Sequence)).ToString(SaveOptions.DisableFormatting)
        };
    }

    private List<string> Receipt(Trx trx, string copy)
    {
        var lines = new List<string>
        {
            TypeName(trx.Type), Pair("Terminal", TerminalId), Pair("Date", trx.Time.ToString("yyyy-MM-dd HH:mm:ss")),
            Pair(CardName(trx.CardNbr), MaskedCard(trx.CardNbr)), Pair("Amount", $"{Money(trx.Amount)} {trx.Currency}"),
            Pair("Reference", RefOut(trx))
        };
        if (trx.Result == Codes.Ok) lines.Add(Pair("Authorisation", AuthNbr(trx)));
        if (trx.PosRef.Length > 0) lines.Add(Pair("POS reference", trx.PosRef));
        lines.Add(trx.Text);
        if (copy.StartsWith("MERCHANT") && trx.Type == TrxRefund && trx.Result == Codes.Ok) lines.Add("Signature: ____________");
        lines.Add(copy);
        return lines;
    }

    private string TerminalId => $"{_config!.CashRegisterNbr:D4}{_config.PayTermType:D4}";

    private string RefOut(Trx trx) => $"{TerminalId}{trx.Period:D3}{trx.Sequence:D6}";

    private string AuthNbr(Trx trx)
    {
        // FNV-1a over what identifies the transaction.
        uint hash = 2166136261;
        foreach (var c in $"{RefOut(trx)}|{trx.Amount}|{trx.Currency}|{trx.CardNbr}") hash = (hash ^ c) * 16777619;
        return (hash % 1000000).ToString("D6");
    }

    private string MaskedCard(string cardNbr) =>
        !_terminal.PanSuppression || cardNbr.Length < 4 ? cardNbr : new string('*', cardNbr.Length - 4) + cardNbr[^4..];

    private static string CardName(string cardNbr) => cardNbr.Length == 0 ? "" : cardNbr[0] switch
    {
        '3' => "AMEX",
        '4' => "VISA",
        '5' => "MASTERCARD",
        '6' => "MAESTRO",
        _ => "DEBIT"
    };

    private static string TypeName(uint type) => type switch
    {
        TrxPayment => "PAYMENT",
        TrxVoidPayment => "VOID PAYMENT",
        TrxRefund => "REFUND",
        TrxVoidRefund => "VOID REFUND",
        _ => $"TRANSACTION {type}"
    };

    private static string Money(string minorUnits)
    {
        var value = long.TryParse(minorUnits, out var v) ? v : 0;
        var sign = value < 0 ? "-" : "";
        value = Math.Abs(value);
        return $"{sign}{value / 100}.{value % 100:D2}";
    }

    private int Width => int.TryParse(_config?.ReceiptFormat, out var width) ? width : 40;

    private string Pair(string label, string value)
    {
        var room = Math.Max(1, Width - label.Length);
        return label + value.PadLeft(room);
    }

    private static string XmlText(string xml)
    {
        try
        {
            return XDocument.Parse(xml).Root?.Value ?? "";
        }
        catch (System.Xml.XmlException)
        {
            return xml;
        }
    }

    private static List<(string Id, string Text)> ParseOptions(string xml)
    {
        try
        {
            return XDocument.Parse(xml).Descendants("Option")
                .Select(o => ((string?)o.Attribute("id") ?? "", o.Value)).Where(o => o.Item1.Length > 0).ToList();
        }
        catch (System.Xml.XmlException)
        {
            return new();
        }
    }

    private void Display(params string[] lines)
    {
        Output(OptionDisplayText, new XElement("OutputCallbackRequest", new XAttribute("option", "DisplayText"),
            new XElement("DisplayText", new XAttribute("count", lines.Length),
                lines.Select((l, i) => new XElement("Line", new XAttribute("count", i + 1), l)))));
    }

    private void Ticket(string type, IList<string> lines)
    {
        Output(OptionTicket, new XElement("OutputCallbackRequest", new XAttribute("option", "Ticket"),
            new XElement("Ticket", new XAttribute("type", type), new XAttribute("linecount", lines.Count), new XAttribute("width", Width),
                lines.Select((l, i) => new XElement("Line", new XAttribute("id", i + 1), l)))));
    }

    private void Output(uint option, XElement request)
    {
        if (_callback != null && (_outputOptions & option) != 0)
        {
            _callback.Callback(EventOutput, option, _instanceId, request.ToString(SaveOptions.DisableFormatting));
        }
    }
}
