using System.Net.WebSockets;
using System.Text;
using System.Threading.Channels;
using HardwareConnector;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

// One socket session is active at a time in the program, and handlers keep static state: tests run
// one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HardwareConnector.Tests;

/// <summary>
/// A client on a SocketSession, as the till's page is: it sends handler messages, receives what the
/// session sends, and acks each reply unless told not to.
/// </summary>
public sealed class TestSocket : IClientSocket, IAsyncDisposable
{
    private readonly Channel<byte[]> _incoming = Channel.CreateUnbounded<byte[]>();
    private readonly Channel<JObject> _replies = Channel.CreateUnbounded<JObject>();
    private readonly HashSet<int> _seenReplyIds = new();
    private byte[] _pending;
    private int _pendingOffset;
    private int _nextId;

    public List<JObject> Sent { get; } = new();
    public bool AutoAck { get; set; } = true;
    public WebSocketCloseStatus? CloseStatus { get; private set; }
    public WebSocketState State { get; private set; } = WebSocketState.Open;
    public Task Session { get; }

    public TestSocket(bool autoAck = true)
    {
        AutoAck = autoAck;
        Session = Task.Run(() => new SocketSession(this).ProcessSocketCommunication());
    }

    /// <summary>Sends a handler message with the next id and returns that id.</summary>
    public int Send(string handler, object content, string context = "c1", int? id = null)
    {
        var messageId = id ?? Interlocked.Increment(ref _nextId);
        SendRaw(new JObject
        {
            ["Id"] = messageId, ["Context"] = context, ["Handler"] = handler, ["Type"] = "Handler",
            ["HandlerContent"] = JObject.FromObject(content)
        });
        return messageId;
    }

    public void SendRaw(JObject message) =>
        _incoming.Writer.TryWrite(Encoding.UTF8.GetBytes(message.ToString(Formatting.None)));

    public void Ack(int replyId) => SendRaw(new JObject
    {
        ["Id"] = Interlocked.Increment(ref _nextId) + 100000, ["Type"] = "Acknowledgement", ["AcknowledgeId"] = replyId
    });

    /// <summary>The HandlerContent of the next reply (re-sent copies skipped) that matches.</summary>
    public async Task<JObject> NextAsync(Func<JObject, bool> match = null, int timeoutMs = 15000)
    {
        using var timeout = new CancellationTokenSource(timeoutMs);
        while (true)
        {
            var content = (JObject)(await _replies.Reader.ReadAsync(timeout.Token))["HandlerContent"];
            if (match == null || match(content))
                return content;
        }
    }

    /// <summary>The HandlerContent of the next reply whose Type is the one given.</summary>
    public Task<JObject> NextAsync(string type) => NextAsync(c => (string)c["Type"] == type);

    /// <summary>Sends a handler message and returns the content of its first reply.</summary>
    public async Task<JObject> CallAsync(string handler, object content, string context = "c1")
    {
        Send(handler, content, context);
        return await NextAsync();
    }

    public async Task<WebSocketReceiveResult> ReceiveAsync(ArraySegment<byte> buffer, CancellationToken cancellationToken)
    {
        if (_pending == null)
        {
            _pending = await _incoming.Reader.ReadAsync(cancellationToken);
            _pendingOffset = 0;
            if (_pending.Length == 0)
            {
                _pending = null;
                State = WebSocketState.CloseReceived;
                return new WebSocketReceiveResult(0, WebSocketMessageType.Close, true);
            }
        }

        var count = Math.Min(buffer.Count, _pending.Length - _pendingOffset);
        Array.Copy(_pending, _pendingOffset, buffer.Array, buffer.Offset, count);
        _pendingOffset += count;
        var end = _pendingOffset == _pending.Length;
        if (end)
            _pending = null;
        return new WebSocketReceiveResult(count, WebSocketMessageType.Text, end);
    }

    public Task SendAsync(ArraySegment<byte> buffer, WebSocketMessageType messageType, bool endOfMessage, CancellationToken cancellationToken)
    {
        var message = JObject.Parse(Encoding.UTF8.GetString(buffer.Array, buffer.Offset, buffer.Count));
        lock (Sent)
        {
            Sent.Add(message);
            if (message["Type"].ToString() != "Handler" || !_seenReplyIds.Add(message["Id"].Value<int>()))
                return Task.CompletedTask;
        }

        _replies.Writer.TryWrite(message);
        if (AutoAck)
            Ack(message["Id"].Value<int>());
        return Task.CompletedTask;
    }

    public Task CloseOutputAsync(WebSocketCloseStatus closeStatus, string statusDescription, CancellationToken cancellationToken)
    {
        CloseStatus = closeStatus;
        State = WebSocketState.Closed;
        return Task.CompletedTask;
    }

    public Task CloseAsync(WebSocketCloseStatus closeStatus, string statusDescription, CancellationToken cancellationToken) =>
        CloseOutputAsync(closeStatus, statusDescription, cancellationToken);

    public async ValueTask DisposeAsync()
    {
        _incoming.Writer.TryWrite(Array.Empty<byte>());
        await Task.WhenAny(Session, Task.Delay(5000));
    }
}
