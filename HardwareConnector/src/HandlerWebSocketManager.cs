using System.Net.WebSockets;
using System.Text;
using System.Threading.Channels;
using Newtonsoft.Json;
using Serilog;

namespace HardwareConnector;

[Serializable]
public class HandlerContent
{
    /// <summary>
    /// JsonExtensionData gathers every property of the handler content object, so handlers receive
    /// whatever fields the client sent without a fixed schema.
    /// </summary>
    [JsonExtensionData] public Newtonsoft.Json.Linq.JObject Content { get; set; }
}

[Serializable]
public class SocketMessage
{
    /// <summary>
    /// Ids must be positive; zero is treated as missing and rejects the incoming message.
    /// </summary>
    public int Id { get; set; }

    public string Context { get; set; }

    public string Handler { get; set; }

    public int AcknowledgeId { get; set; }

    public HandlerContent HandlerContent { get; set; }

    [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    public MessageType Type { get; set; }

    public string SentryTraceId { get; set; }

    public string SentrySpanId { get; set; }

    /// <summary>
    /// Throws if HandlerContent or its Content is null, so only call this on messages that carried
    /// a payload.
    /// </summary>
    public T DeserializeHandlerContent<T>()
    {
        var serializer = new JsonSerializer();
        return serializer.Deserialize<T>(this.HandlerContent.Content.CreateReader());
    }
}

public class SocketSession
{
    /// <summary>
    /// This is the main thread for each incoming WS connection.
    ///
    ///               _________________________________
    ///              |                                 |
    /// TCP data ----|-> Receive loop ->              |
    ///              |       |         |              |
    ///              |       V         V              |
    ///              |       H         A              |
    ///              |       a         c              |
    ///              |       n         k              |
    ///              |       d         |              |
    ///              |       l         |              |
    ///              |       e         |              |---> Send loop --> TCP data
    ///              |       r         |              |
    ///              |------------> Send Channel <----|
    ///              |_________________________________|
    ///
    /// Receive loop:
    /// - Receives any data from the websocket
    /// - If the message is a handler message (rather than an ack)... ...and if it has a higher id
    ///   than the last one, relies it to the handler loop. The ids make sure we only process a
    ///   message once even if it's sent twice by the client.
    /// - Always sends an ack message to ackChannel in response to handler messages
    ///
    /// Handle loop:
    /// - Invokes the handler for incoming handler messages
    ///
    /// Send loop - there are two loops operating here, one concurrent for the main sendChannel, and
    /// one synchronous loop for the ackChannels, to make sure acks are always sent while possible
    ///
    /// - Reads, serializes and sends messages while they are in the sendChannel
    /// - Resends the current message every 200 milliseconds until an ack has been received from the client
    /// - Messages are appended to the channel by the handler that is currently being executed (in
    ///   HandlerManager) by way of SocketResponseManager
    ///
    /// </summary>
    private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();

    private IClientSocket _socket;

    /// <summary>
    /// Highest id the client has acknowledged; read by the send loop and written by the receive
    /// loop, always under _ackLock.
    /// </summary>
    private int _lastAcknowledgedId = 0;

    /// <summary>
    /// Id of last message we've sent. Whenever we send a message, we send it with the next id.
    /// </summary>
    private int _lastSendMessageId = 0;

    /// <summary>
    /// _sendLock keeps id assignment and channel write together, so messages enter the send channel
    /// in id order, which the cumulative ack check depends on.
    /// </summary>
    private object _sendLock = new();
    private object _ackLock = new();

    public SocketSession(IClientSocket socket)
    {
        _socket = socket;
    }

    public async Task ProcessSocketCommunication()
    {
        Log.Information("Setting up new websocket manager");

        // Only one session is active at a time: a new connection cancels all earlier ones before
        // registering itself.
        SocketSessionCoordinator.CloseAllSockets();
        SocketSessionCoordinator.AddSocket(this);

        var receiveChannel = Channel.CreateUnbounded<SocketMessage>(new UnboundedChannelOptions
        {
            SingleWriter = true,
            SingleReader = true
        });
        // Several concurrently running handlers write responses, so this channel allows multiple
        // writers.
        var sendChannel = Channel.CreateUnbounded<SocketMessage>(new UnboundedChannelOptions
        {
            SingleWriter = false,
            SingleReader = true
        });
        var ackChannel = Channel.CreateUnbounded<SocketMessage>(new UnboundedChannelOptions
        {
            SingleWriter = true,
            SingleReader = true
        });

        try
        {
            var sendTask = Task.Run(
                async () => await SendLoopAsync(_cancellationTokenSource.Token, sendChannel.Reader),
                _cancellationTokenSource.Token);
            var sendAckTask = Task.Run(
                async () => await AckLoopAsync(_cancellationTokenSource.Token, ackChannel.Reader),
                _cancellationTokenSource.Token);
            var handleTask = Task.Run(
                async () => await HandleLoopAsync(_cancellationTokenSource.Token, receiveChannel.Reader,
                    sendChannel.Writer), _cancellationTokenSource.Token);
            var receiveTask = Task.Run(
                async () => await ReceiveLoopAsync(_cancellationTokenSource.Token, receiveChannel.Writer,
                    ackChannel.Writer), _cancellationTokenSource.Token);

            // The session lives only as long as all four loops; the first one to end, for any
            // reason, stops the rest.
            var finishedTask = await Task.WhenAny(
                sendTask, sendAckTask, handleTask, receiveTask);

            if (finishedTask.IsFaulted)
            {
                throw finishedTask.Exception.InnerException;
            }
            else if (finishedTask.IsCanceled)
            {
                Log.Information("One or more workers cancelled");
            }
            else
            {
                Log.Information("Silently returned from a worker without exception");
            }

            // Turning every normal return into a cancellation routes it through the NormalClosure
            // branch below.
            throw new OperationCanceledException("Kill websocket session, workers are stopped");
        }
        catch (OperationCanceledException e)
        {
            await TryCloseSocket(WebSocketCloseStatus.NormalClosure);
        }
        catch (InvalidOperationException e)
        {
            Log.Error(e, "Invalid operation in SocketSession");
            await TryCloseSocket(WebSocketCloseStatus.InternalServerError);
        }
        catch (WebSocketException e)
        {
            Log.Error(e, "Websocket error in SocketSession");
            await TryCloseSocket(WebSocketCloseStatus.InternalServerError);
        }
        catch (Exception e)
        {
            Log.Error(e, "Uncaught exception SocketSession");
            await TryCloseSocket(WebSocketCloseStatus.InternalServerError);
        }
        finally
        {
            // Cancelling in finally stops the remaining loops and any running handler tokens,
            // whichever way the session ended.
            _cancellationTokenSource.Cancel();
        }

        Log.Information("Releasing control from websocket manager");
    }

    public void AppendToSendQueue(SocketMessage socketMessage, ChannelWriter<SocketMessage> sendChannelWriter,
        CancellationToken cancellationToken)
    {
        if (cancellationToken.IsCancellationRequested)
        {
            Log.Error("Socket is closing or has already closed. Cannot respond.");
            // Throws OperationCanceledException so the handler stops instead of queueing a reply
            // nobody will read.
            cancellationToken.ThrowIfCancellationRequested();
        }

        lock (_sendLock)
        {
            // The ack loop takes ids from the same counter, so responses and acks never share an
            // id.
            socketMessage.Id = Interlocked.Increment(ref _lastSendMessageId);
            sendChannelWriter.WriteAsync(socketMessage, cancellationToken).AsTask().GetAwaiter().GetResult();
        }
    }

    public bool IsSocketOpen()
    {
        return _socket.State == WebSocketState.Open;
    }

    public void RequestCancellation()
    {
        this._cancellationTokenSource?.Cancel();
    }

    private async Task TryCloseSocket(WebSocketCloseStatus closeStatus)
    {
        try
        {
            // A client that sent its close frame first (CloseReceived) gets ours to complete the
            // close handshake.
            if ((this._socket != null) && (this._socket.State is WebSocketState.Open or WebSocketState.CloseReceived))
            {
                var cancelAfter = new CancellationTokenSource();

                // CloseOutputAsync is given at most 2000 ms; a timeout lands in the catch below
                // and is only logged.
                cancelAfter.CancelAfter(2000);
                // If the handler hangs, we might hang as well, since the receive loop might not abort if the
                // client is wedged. This is why we have a 2 seconds timeout on this call
                await this._socket.CloseOutputAsync(
                    closeStatus,
                    null,
                    cancelAfter.Token);
            }
        }
        catch (Exception e)
        {
            Log.Error(e, "Error closing websocket");
        }
    }

    /// <summary>
    /// The send loop takes messages from the channel and sends it over the websocket, and also resends
    /// messages every 200 milliseconds until is has been ackknowledged.
    /// </summary>
    private async Task SendLoopAsync(
        CancellationToken cancellationToken, ChannelReader<SocketMessage> sendChannelReader)
    {
        await foreach (var socketMessage in
            sendChannelReader.ReadAllAsync(cancellationToken))
        {
            var messageBytes = System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(socketMessage));
            var messageSegment = new ArraySegment<Byte>(messageBytes, 0, messageBytes.Length);
            // A message blocks the channel until acknowledged, so a client that never acks stalls
            // every later response while acks keep flowing on their own loop.
            var acknowledged = false;
            do
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }

                await this._socket.SendAsync(messageSegment,
                    WebSocketMessageType.Text, true,
                    cancellationToken);

                // A little delay every round: in case the client is not fast enough to ack
                // the message, we want to try to send it again after a short moment
                await Task.Delay(200);

                lock (_ackLock)
                {
                    // Ack is cumulative: an ack for id 7 also confirms 5 and 6.
                    acknowledged = _lastAcknowledgedId >= socketMessage.Id;
                }
            } while (acknowledged == false);
        }
    }

    private async Task AckLoopAsync(
        CancellationToken cancellationToken, ChannelReader<SocketMessage> ackChannelReader)
    {
        // Acks are sent once with no retry, since they are never themselves acknowledged.
        await foreach (var socketMessage in ackChannelReader.ReadAllAsync(cancellationToken))
        {
            var messageBytes = System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(socketMessage));
            var messageSegment = new ArraySegment<Byte>(messageBytes, 0, messageBytes.Length);

            await this._socket.SendAsync(messageSegment, WebSocketMessageType.Text, true, cancellationToken);
        }
    }

    private async Task HandleLoopAsync(
        CancellationToken cancellationToken, ChannelReader<SocketMessage> receiveChannelReader,
        ChannelWriter<SocketMessage> sendChannelWriter)
    {
        await foreach (var socketMessage in receiveChannelReader.ReadAllAsync(cancellationToken))
        {
            // Fire-and-forget handler, but with catch behavior
            _ = Task.Run(
                async () =>
                {
                    // Handlers run concurrently; a slow handler does not delay receipt or
                    // acknowledgement of later messages.
                    await HandlerManager.InvokeHandlerAsync(socketMessage, this, cancellationToken, sendChannelWriter);
                }, cancellationToken)
                .ContinueWith(t =>
                {
                    // Any errors from the handler cause a websocket crash, which the client is supposed to restart
                    Log.Error("Error caught in handler job continuation");
                    // Any handler failure cancels the whole session, not just that message.
                    Log.Error(t.Exception.InnerException, "Error caught in handler job continuation");
                    this._cancellationTokenSource.Cancel();
                }, TaskContinuationOptions.OnlyOnFaulted)
                .ConfigureAwait(false);
        }
    }

    private async Task ReceiveLoopAsync(
        CancellationToken cancellationToken, ChannelWriter<SocketMessage> receiveChannelWriter,
        ChannelWriter<SocketMessage> ackChannelWriter)
    {
        // Every handler (i.e. non-ack) message is acked upon receiveal with an ack message
        // that sends back the id of the handler message.
        // This was introduced because of the JavaScript client which often sends messages twice.
        // To avoid executing a message twice, (this is important for commands such as printing as well as
        // websocket behavior), the client varifies that it has received a handler message with an id higher than the
        // previous one
        //
        // In general, acks can be received out of order but this is not implemented (i.e. keep track of set of
        // confirmed ids and discard any messages with an id below the lowest id in the set)
        //
        var lastReceivedHandlerId = 0;

        // Any malformed message throws out of this loop and closes the socket with
        // InternalServerError.
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var (shouldContinue, fullMessageSegment) = await ReceiveFullMessage(cancellationToken);
            if (!shouldContinue)
            {
                Log.Information("Client closed connection");
                this._cancellationTokenSource.Cancel();
                return;
            }

            // Deserialization returns null for a literal null body, and the property access below
            // would then throw.
            var socketMessage =
                JsonConvert.DeserializeObject<SocketMessage>(Encoding.UTF8.GetString(fullMessageSegment.Span));

            if (socketMessage.Type == MessageType.Acknowledgement)
            {
                if (socketMessage.Id == 0 || socketMessage.AcknowledgeId == 0)
                {
                    throw new InvalidOperationException(
                        "Missing one or more required elements on incoming message: id or AcknowledgeId");
                }

                lock (_ackLock)
                {
                    // Only acknowledge highest id
                    if (socketMessage.AcknowledgeId > _lastAcknowledgedId)
                    {
                        _lastAcknowledgedId = socketMessage.AcknowledgeId;
                    }
                }
            }
            else
            {
                // Handler messages need id, context and handler; Handler must also match a key in
                // HandlerManager or the invocation fails later.
                if (socketMessage.Id == 0 || socketMessage.Context == null || socketMessage.Handler == null)
                {
                    throw new InvalidOperationException(
                        "Missing one or more required elements on incoming message: id, context or handler");
                }

                // If we receive a message with an id lower than the last one, chances are the client has sent
                // it by mistake twice, and we should skip it. However, we still acknowledge it, as we don't want
                // it to be sent indefintively.
                if (socketMessage.Id > lastReceivedHandlerId)
                {
                    await receiveChannelWriter.WriteAsync(socketMessage, cancellationToken);
                    lastReceivedHandlerId = socketMessage.Id;
                }
                else
                {
                    Log.Information(
                        $"Skipping duplicate handler message with id: {socketMessage.Id}, last received id: {lastReceivedHandlerId}");
                }

                // Duplicates are still acked so the client stops resending them.
                await ackChannelWriter.WriteAsync(
                    new SocketMessage()
                    {
                        Id = Interlocked.Increment(ref this._lastSendMessageId),
                        AcknowledgeId = socketMessage.Id,
                        Type = MessageType.Acknowledgement
                    }, cancellationToken);
            }
        }
    }

    private async Task<(bool, ReadOnlyMemory<byte>)> ReceiveFullMessage(CancellationToken cancelToken)
    {
        // 10 KB is the chunk size per receive call, not a message limit; longer messages are
        // assembled across several reads.
        var chunkSize = 1024 * 10;
        var receiveBuffer = new byte[chunkSize];
        var buffer = new ArraySegment<byte>(receiveBuffer);
        var messageStream = new MemoryStream();

        WebSocketReceiveResult response;
        do
        {
            response = await this._socket.ReceiveAsync(buffer, cancelToken);
            // Every fragment is appended, so a close frame also yields its bytes before the Close
            // type is reported.
            await messageStream.WriteAsync(buffer.Array, buffer.Offset, response.Count);
        } while (!response.EndOfMessage);

        if (messageStream.TryGetBuffer(out var messageBuffer))
        {
            // Returns false when the client sent a close frame; the buffer is then unused.
            return new(
                response.MessageType != WebSocketMessageType.Close,
                messageBuffer.AsMemory());
        }
        else
        {
            throw new Exception("Could not read internal memorystream buffer");
        }
    }
}
