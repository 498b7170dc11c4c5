using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Serilog;

namespace HardwareConnector.EFTNetsFlexiiterm
{
    /// <summary>
    /// Runs one payment through FlexiiTerm's folder: writes the transaction to the amount file,
    /// then turns each file the terminal writes back into the message its name says, until the
    /// result or the error arrives. Every reply carries the whole State and its ResponseType.
    /// </summary>
    public class TransactionRequest
    {
        public string Context { get; }
        public int EntryNo => _request.EntryNo;

        readonly Request _request;
        readonly ISocketResponseManager _socketResponseManager;
        readonly State _state;

        /// <summary>
        /// The till's answer the transaction waits for; null when it waits for none.
        /// </summary>
        RequestType? _awaitedAnswer;
        readonly object _answerLock = new object();
        readonly TaskCompletionSource _committed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        volatile bool _terminalDone;
        DateTime _lastActivity;

        /// <summary>
        /// The files the terminal writes, in the order they are taken in one pass.
        /// </summary>
        static readonly string[] _terminalFiles =
        {
            FileNames.Status, FileNames.Message, FileNames.Confirm, FileNames.VoiceApproval,
            FileNames.Card, FileNames.Receipt, FileNames.Error, FileNames.Result
        };

        public TransactionRequest(Request request, ISocketResponseManager socketResponseManager, string context)
        {
            Context = context;
            _request = request;
            _socketResponseManager = socketResponseManager;
            _state = new State
            {
                RequestEntryNo = request.EntryNo,
                Amount = request.Amount,
                RegisterNo = request.RegisterNo,
                ReceiptNo = request.ReceiptNo,
                Cashback = request.Cashback,
                VAT = request.VAT,
                Tips = request.Tips,
                Surcharge = request.Surcharge,
                VerificationMethod = request.VerificationMethod,
                TransactionType = request.TransactionType
            };
        }

        public async Task ExecuteAsync()
        {
            if (!Directory.Exists(_request.Folder))
            {
                _state.ErrorText = $"FlexiiTerm folder not found: {_request.Folder}";
                Log.Error(_state.ErrorText);
                Send(ResponseType.TransactionResult);
                return;
            }

            Log.Information($"FlexiiTerm transaction {_state.GetTransactionID()}, entry {EntryNo}, amount {_state.Amount}");
            // What an earlier transaction left in the folder would end this one.
            foreach (var name in _terminalFiles.Concat(new[] { FileNames.ConfirmResult, FileNames.CancelAll }))
                File.Delete(Path.Combine(_request.Folder, name));
            WriteFile(FileNames.Amount, _state.Serialize());
            await FollowTerminal();
            _terminalDone = true;

            // Set before sending, so a commit that comes back at once is not missed.
            Await(RequestType.TransactionResultCommitted);
            Send(ResponseType.TransactionResult);

            if (await Task.WhenAny(_committed.Task, Task.Delay(_request.Timeout)) == _committed.Task)
                Send(ResponseType.TransactionCompleted);
            else
                Log.Warning($"The till did not commit transaction {_state.GetTransactionID()}");
        }

        async Task FollowTerminal()
        {
            _lastActivity = DateTime.UtcNow;
            while (true)
            {
                foreach (var name in _terminalFiles)
                {
                    var text = ReadFile(name);
                    if (text == null)
                        continue;
                    _lastActivity = DateTime.UtcNow;
                    if (TakeFile(name, text))
                        return;
                }

                if (DateTime.UtcNow - _lastActivity > TimeSpan.FromMilliseconds(_request.Timeout))
                {
                    _state.ErrorText = "No answer from the terminal";
                    WriteFile(FileNames.CancelAll, "");
                    return;
                }

                await Task.Delay(100);
            }
        }

        /// <summary>
        /// Turns one terminal file into its message; returns true once the transaction has ended.
        /// </summary>
        bool TakeFile(string name, string text)
        {
            switch (name)
            {
                case FileNames.Status:
                    _state.StatusText = text;
                    Send(ResponseType.DisplayUpdate);
                    break;
                case FileNames.Message:
                    _state.MessageText = text;
                    Send(ResponseType.RequestGenericMessage);
                    break;
                case FileNames.Confirm:
                    _state.TextConfirm = text;
                    Await(RequestType.GenericConfirmResult);
                    Send(ResponseType.RequestGenericConfirm);
                    break;
                case FileNames.VoiceApproval:
                    _state.TextConfirm = text;
                    Await(RequestType.PhoneApprovalResult);
                    Send(ResponseType.RequestPhoneApproval);
                    break;
                case FileNames.Card:
                    _state.CardPan = text;
                    Send(ResponseType.CardData);
                    break;
                case FileNames.Receipt:
                    _state.ReceiptData = text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
                    Send(ResponseType.ReceiptData);
                    break;
                case FileNames.Error:
                    _state.ErrorText = text;
                    return true;
                case FileNames.Result:
                    // The terminal hands the State back; its register and receipt number must still
                    // name this transaction.
                    var result = State.Deserialize(text);
                    if (result == null || result.GetTransactionID() != _state.GetTransactionID())
                    {
                        _state.ErrorText = "The terminal's result is for another transaction";
                        return true;
                    }
                    _state.CapturedAmount = result.CapturedAmount;
                    if (result.CardPan != null)
                        _state.CardPan = result.CardPan;
                    return true;
            }
            return false;
        }

        void Await(RequestType answer)
        {
            lock (_answerLock)
                _awaitedAnswer = answer;
        }

        /// <summary>
        /// Takes the till's answer to the prompt sent last; any other answer is only logged.
        /// </summary>
        public void Answer(Request request)
        {
            lock (_answerLock)
            {
                if (_awaitedAnswer != request.Type)
                {
                    Log.Warning($"Transaction {_state.GetTransactionID()} does not wait for {request.Type}");
                    return;
                }
                _awaitedAnswer = null;
            }

            _lastActivity = DateTime.UtcNow;
            switch (request.Type)
            {
                case RequestType.GenericConfirmResult:
                    WriteFile(FileNames.ConfirmResult, request.Confirmed ? "1" : "0");
                    break;
                case RequestType.PhoneApprovalResult:
                    WriteFile(FileNames.ConfirmResult, $"{request.PhoneAuthResult} {request.ApprovalCode}".Trim());
                    break;
                case RequestType.TransactionResultCommitted:
                    _committed.TrySetResult();
                    break;
            }
        }

        /// <summary>
        /// Asks the terminal to cancel; it answers with the error file. Once the terminal has ended
        /// the transaction there is nothing left to cancel.
        /// </summary>
        public void RequestAbort()
        {
            if (_terminalDone)
            {
                Log.Warning($"Transaction {_state.GetTransactionID()} has already ended; no abort sent");
                return;
            }
            WriteFile(FileNames.CancelAll, "");
        }

        void Send(ResponseType type)
        {
            var content = JObject.FromObject(_state);
            content["Type"] = type.ToString();
            _socketResponseManager.InvokeSocket(content);
        }

        /// <summary>
        /// Returns the trimmed text and deletes the file, or null while it is missing or still held
        /// by the terminal.
        /// </summary>
        string ReadFile(string name)
        {
            var path = Path.Combine(_request.Folder, name);
            if (!File.Exists(path))
                return null;
            try
            {
                var text = File.ReadAllText(path);
                File.Delete(path);
                return text.Trim();
            }
            catch (IOException)
            {
                return null;
            }
        }

        /// <summary>
        /// Written under a temporary name and moved in place, so the terminal never reads half a
        /// file.
        /// </summary>
        void WriteFile(string name, string text)
        {
            var path = Path.Combine(_request.Folder, name);
            File.WriteAllText(path + ".tmp", text);
            File.Move(path + ".tmp", path, true);
        }
    }
}
