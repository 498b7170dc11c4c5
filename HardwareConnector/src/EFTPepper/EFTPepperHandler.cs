/*
 * Routes each socket message to the EFT Pepper worker for its request type. It deserializes a
 * RequestEnvelope, optionally logs it, then switches on Type and, for most types, on the
 * sub-request's Operation. Transaction and workshift workers are kept in static fields, shared by
 * every handler instance, so a later message such as a commit or teller response can reach an
 * object created by an earlier one. Connection checks, auxiliary and install operations use a new
 * object each time. An unknown type or operation throws InvalidOperationException out of
 * InvokeAsync.
 */
using Newtonsoft.Json.Linq;
using Serilog;

namespace HardwareConnector.EFTPepper;

public class EFTPepperHandler : IHandler
{
    /// <summary>
    /// Only the transaction outlives its message. Begin creates it, Abort clears it, and Commit
    /// leaves it in place until the next Begin replaces it.
    /// </summary>
    private static Transaction _transaction;
    private static StartWorkshift _startWorkshift;
    private static EndWorkshift _endWorkshift;

    public async Task InvokeAsync(SocketMessage socketMessage, ISocketResponseManager socketResponseManager, CancellationToken cancellationToken)
    {
        var request = socketMessage.DeserializeHandlerContent<RequestEnvelope>();

        if(request.LogLevel == LogLevel.Verbose)
            Log.Information("Request: " + JObject.FromObject(request).ToString(Newtonsoft.Json.Formatting.None));

        switch (request.Type)
        {
            case RequestTypes.VerifyHwcConnection:
                var verifyHwcConnection = new VerifyHwcConnection();
                await verifyHwcConnection.ExecuteAsync(request, socketResponseManager);
                break;
            case RequestTypes.StartWorkshift:
                // A missing sub-request is replaced by a new default object, so the switch sees
                // whatever operation value is zero.
                switch ((request.StartWorkshiftRequest ?? new StartWorkshiftRequest()).Operation)
                {
                    case StartWorkshiftOperations.BeginStartWorkshift:
                        _startWorkshift = new StartWorkshift(socketResponseManager);
                        _startWorkshift.BeginWorkshift(request);
                        // Cleared as soon as BeginWorkshift returns. An abort therefore finds the
                        // object only if it arrives while BeginWorkshift is still running;
                        // otherwise the null-conditional call does nothing and no abort reply is
                        // sent.
                        _startWorkshift = null;
                        break;

                    case StartWorkshiftOperations.AbortStartWorkshift:
                        _startWorkshift?.AbortWorkshift(request);
                        break;

                    default:
                        throw new InvalidOperationException($"{(request.StartWorkshiftRequest ?? new StartWorkshiftRequest()).Operation} has no implementation");
                }
                break;

            case RequestTypes.Transaction:
                switch ((request.TransactionRequest ?? new TransactionRequest()).Operation)
                {
                    case TransactionOperations.BeginTransaction:
                        // A new Begin replaces any earlier transaction without aborting it.
                        _transaction = new Transaction();
                        _transaction.TransmitEftTransaction(request, socketResponseManager);
                        break;

                    case TransactionOperations.TellerResponse:
                        // With no current transaction, teller responses and commits are silently
                        // ignored.
                        _transaction?.TellerResponse(request);
                        break;

                    case TransactionOperations.CommitTransaction:
                        _transaction?.Commit(request);
                        break;

                    case TransactionOperations.AbortTransaction:
                        _transaction?.AbortTransaction(request);
                        _transaction = null;
                        break;

                    default:
                        throw new InvalidOperationException($"{(request.TransactionRequest ?? new TransactionRequest()).Operation} has no implementation");
                }
                break;


            case RequestTypes.EndWorkshift:
                switch ((request.EndWorkshiftRequest ?? new EndWorkshiftRequest()).Operation)
                {
                    case EndWorkshiftOperations.BeginEndWorkshift:
                        _endWorkshift = new EndWorkshift(socketResponseManager);
                        _endWorkshift.CloseWorkshift(request);
                        // Same pattern as start workshift: the object exists only while
                        // CloseWorkshift runs.
                        _endWorkshift = null;
                        break;

                    case EndWorkshiftOperations.AbortEndWorkshift:
                        _endWorkshift?.AbortWorkshift(request);
                        break;

                    default:
                        throw new InvalidOperationException($"{(request.EndWorkshiftRequest ?? new EndWorkshiftRequest()).Operation} has no implementation");
                }
                break;

            case RequestTypes.AuxiliaryOperation:
                // A fresh worker per request starts with empty receipts and reads the Pepper
                // instance again.
                var auxWorker = new Auxiliary(socketResponseManager);
                auxWorker.PerformOperation(request);
                break;
            
            case RequestTypes.InstallPepper:
                switch ((request.InstallRequest ?? new InstallRequest()).Operation)
                {
                    case InstallOperations.PrepareForInstall:
                        new Install().PrepareForInstall(request, socketResponseManager);
                        break;
                    
                    case InstallOperations.InstallPepper:
                        new Install().InstallPepper(request, socketResponseManager);
                        break;

                    default:
                        throw new InvalidOperationException($"{(request.InstallRequest ?? new InstallRequest()).Operation} has not been implemented.");
                }
                break;

            default:
                // Thrown exceptions leave InvokeAsync, and no response envelope is sent for them
                // here.
                throw new InvalidOperationException("Unknown RequestType");
        }
    }

    /// <summary>
    /// Holds no resources to release, so it returns an already completed task.
    /// </summary>
    public Task Finalize()
    {
        return Task.CompletedTask;
    }
}
