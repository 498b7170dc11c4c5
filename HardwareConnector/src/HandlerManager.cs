/*
 * Runs the handler named by an incoming SocketMessage. The Handler string is looked up in a fixed
 * name-to-type table, and a fresh instance is created for each call. That instance's InvokeAsync
 * gets a SocketResponseManager that writes replies into the session's send channel. Each
 * invocation carries Handler and Context as log properties and runs in its own Sentry scope and
 * transaction, continuing the client's trace when both trace ids are usable. FinalizeHandlers
 * creates one more instance of every registered type and awaits all their Finalize tasks together.
 */
using System.Threading.Channels;
using HardwareConnector.BelgianEid;
using HardwareConnector.Display;
using HardwareConnector.EFTNetsBaxi;
using HardwareConnector.EFTNetsFlexiiterm;
using HardwareConnector.EFTPepper;
using HardwareConnector.Echo;
using HardwareConnector.FileOperation;
using HardwareConnector.FilePrint;
using HardwareConnector.HTMLDisplay;
using HardwareConnector.OPOSCashDrawer;
using HardwareConnector.RawPrint;
using Sentry;
using Serilog;
using Serilog.Context;

namespace HardwareConnector;

using EFTMock;
using Mock;

internal static class HandlerManager
{
    /// <summary>
    /// Keys are the exact Handler strings that clients send, compared with the default
    /// case-sensitive comparer. An unknown name makes the indexer in InvokeHandlerAsync throw
    /// KeyNotFoundException.
    /// </summary>
    private static readonly Dictionary<string, Type> _knownHandlers =
        new Dictionary<string, Type>
        {
            { "Echo", typeof(EchoHandler) },
            { "RawPrint", typeof(RawPrintHandler) },
            { "File", typeof(FileHandler) },
            { "Display", typeof(DisplayHandler) },
            { "HTMLDisplay", typeof(HTMLDisplayHandler) },
            { "FilePrint", typeof(FilePrintHandler) },
            { "EFTNetsBaxi", typeof(EFTNetsBaxiHandler) },
            { "OPOSCashDrawer", typeof(OPOSCashDrawerHandler) },
            { "EFTPepper", typeof(EFTPepperHandler) },
            { "EFTMock", typeof(EFTMockHandler) },
            { "Mock", typeof(MockHandler) },
            { "EFTNetsFlexiiterm", typeof(EFTNetsFlexiitermHandler) },
            { "BelgianEid", typeof(BeIdHandler) }
        };

    public static async Task InvokeHandlerAsync(
        SocketMessage socketMessage, SocketSession socketSession,
        CancellationToken cancellationToken, ChannelWriter<SocketMessage> sendChannelWriter)
    {
        // All three disposables are released when the method exits, so the log properties and the
        // Sentry scope cover only this invocation, including the error log in the catch block.
        using var _ = LogContext.PushProperty("Handler", socketMessage.Handler);
        using var __ = LogContext.PushProperty("Context", socketMessage.Context);
        using var ___ = SentrySdk.PushScope();
        try
        {
            ITransactionTracer sentryTransaction;
            // The client's trace is continued only when SentryTraceId parses as a Guid and a span
            // id is present; otherwise a new root transaction is started.
            if ((Guid.TryParse(socketMessage.SentryTraceId, out var sentryTraceId)) &&
                (!string.IsNullOrEmpty(socketMessage.SentrySpanId)))
            {
                sentryTransaction = SentrySdk.StartTransaction(
                    $"InvokeHandler: {socketMessage.Handler}",
                    $"InvokeHandler",
                    new SentryTraceHeader(
                        new(sentryTraceId),
                        new(socketMessage.SentrySpanId),
                        null));
            }
            else
            {
                sentryTransaction = SentrySdk.StartTransaction(
                    $"InvokeHandler: {socketMessage.Handler}",
                    $"InvokeHandler");
            }

            SentrySdk.ConfigureScope(s => s.Transaction = sentryTransaction);
            Log.Information("Invoking handler");
            // Handlers are built through their parameterless constructors, so no instance is
            // shared between invocations. A missing name throws here and is logged and rethrown
            // below.
            var handler = (IHandler)Activator.CreateInstance(_knownHandlers[socketMessage.Handler]);
            await handler.InvokeAsync(
                socketMessage,
                new SocketResponseManager(
                    socketMessage.Handler, socketMessage.Context, socketSession, sendChannelWriter, cancellationToken),
                cancellationToken);
            // This is reached only when the handler returns normally; an exception skips Finish.
            sentryTransaction.Finish();
            Log.Information("Handler invocation done");
        }
        catch (Exception e)
        {
            Log.Error(e, "Caught exception from handler");
            // Rethrowing lets the OnlyOnFaulted continuation in SocketSession.HandleLoopAsync see
            // the fault and cancel the whole session.
            throw;
        }
    }

    public static async Task FinalizeHandlers()
    {
        List<Task> tasks = new();
        foreach (var handlerType in _knownHandlers.Values)
        {
            // Finalize runs on new instances, not on those used for invocations. Every task is
            // started before any is awaited, so the handlers finalize concurrently.
            var handler = (IHandler)Activator.CreateInstance(handlerType);
            tasks.Add(handler.Finalize());
        }

        await Task.WhenAll(tasks);
    }
}
