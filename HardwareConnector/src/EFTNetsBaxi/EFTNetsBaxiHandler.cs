using System;
using System.Threading.Tasks;
using System.Threading;
using Serilog;
using System.Collections.Concurrent;

namespace HardwareConnector.EFTNetsBaxi
{
  /// <summary>
  /// Routes each socket request to the terminal operation named by its type. Only a transaction is
  /// tracked across calls, so a later transaction or abort request can reach the one still running.
  /// </summary>
  public class EFTNetsBaxiHandler : IHandler
  {
      // Lock object for synchronization
      private static readonly object _lock = new object();

      // Static variable to store the results of the active task
      private static TransactionRequest _activeTransaction;

      /// <summary>
      /// Each request object sends its own reply over the socket manager. This method only
      /// dispatches and keeps the single active transaction up to date.
      /// </summary>
      public async Task InvokeAsync(SocketMessage socketMessage, ISocketResponseManager socketResponseManager, CancellationToken cancellationToken)
      {
          var request = socketMessage.DeserializeHandlerContent<Request>();

          switch (request.Type)
          {
              case RequestType.Transaction:
              TransactionRequest transaction;
              lock (_lock)
              {
                  // If we already have an ongoing transactionn, try to gracefully cancel the local running task.
                  // As this is a blocking and non-thread safe call, we need to do this in a lock.
                  // We need a lock in order to not be able to start multiple transactions.
                  if (_activeTransaction != null) 
                    _activeTransaction.ForceAbort();

                  // Store the active transaction, so we can cancel it if we get a new transaction request
                  // the active transaction is removed at the end of this method.
                  transaction = _activeTransaction = new TransactionRequest(request, socketResponseManager, socketMessage.Context);
              }
            
              // A transaction can take a while, so we need to release the lock while waiting for the response.
              // This allows us to handle new requests while waiting for the response of the Transaction.
              await transaction.ExecuteAsync();

              // This is a bit convoluted, because we can't use a semaphore here.
              // Semaphores don't play friendly with continually awaitng tasks. It causes deadlocks.
              // Here's how this code should read; 
              // If we have an activeTransaction left AND the context of the current transaction is 
              // the same as the context of the active transaction, then we need to remove the active transaction
              // because we're done processing the last transaction and returned the response.
              // As soon as a new Transaction is received we create a new instance of the TransactionRequest class
              // and store it here for as a "cancel id" if a new transaction request is received.
              lock (_lock)
              {
                // Context is compared so that an older transaction, finishing after a newer one
                // has replaced it, does not clear the newer one's cancel handle.
                if (_activeTransaction != null && _activeTransaction.Context == socketMessage.Context)
                {
                    _activeTransaction = null;
                }
              }
              break;

              case RequestType.Open:
                await new OpenRequest(request, socketResponseManager).ExecuteAsync();
                break;

              case RequestType.Close:
                await new CloseRequest(request, socketResponseManager).ExecuteAsync();
                break;

              case RequestType.GetLastResult:
                await new GetLastRequest(request, socketResponseManager).ExecuteAsync();
                break;

              case RequestType.Administration:
                await new AdministrationRequest(request, socketResponseManager).ExecuteAsync();
                break;

              case RequestType.RequestAbort:
              // This is read without taking the lock, so the transaction may finish and be cleared
              // between the check and the call. The null-conditional call covers that case.
              if (_activeTransaction != null)
                 _activeTransaction?.RequestAbort(socketMessage.Context);
              else
                Log.Error("No active transaction to request cancellation for");
              break;

              default:
                  // Unknown request types surface as an exception to the caller, not as a socket
                  // response.
                  throw new InvalidOperationException("Unknown RequestType");
          }
      }

      /// <summary>
      /// Shuts the terminal link down on exit. A close runs only when the instance is open, with no
      /// reconciliation, and the instance is destructed whether the close ran or not.
      /// </summary>
      public async Task Finalize()
      {
          if (BAXIInstance.IsInitialized())
          {
              // close it
              if (BAXIInstance.IsOpen())
              {
                  // close it
                  var baxi = BAXIInstance.GetBaxiCtrlReference();
                  var listener = new CloseListener();
                  // A 3000 ms timeout bounds the close. Reconciliation is off, so its timeout is
                  // unused.
                  var closeData = new CloseRequestData()
                  {
                      TimeoutMs = 3000,
                      AutoReconcileBeforeClose = false,
                      AutoReconcileTimeoutMs = 0
                  };

                  await listener.Execute(closeData, baxi);
              }

              // Destruct it regardless of whether it's open or not.
              BAXIInstance.Destruct();
          }
       }
  }

  /// <summary>
  /// Raised when the terminal rejects a call. The message carries the reject code and text.
  /// </summary>
  public class TerminalOperationErrorException : Exception
  {
      public TerminalOperationErrorException() { }
      public TerminalOperationErrorException(string message) : base(message) { }
      public TerminalOperationErrorException(string message, Exception inner) : base(message, inner) { }
  }
  
  /// <summary>
  /// Raised by the listeners when no terminal-ready event arrives within the request timeout.
  /// </summary>
  public class TerminalOperationTimeoutException : Exception
  {
      public TerminalOperationTimeoutException() { }
      public TerminalOperationTimeoutException(string message) : base(message) { }
      public TerminalOperationTimeoutException(string message, Exception inner) : base(message, inner) { }
  }

  public class TerminalReferenceLockedException : Exception
  {
      public TerminalReferenceLockedException() { }
      public TerminalReferenceLockedException(string message) : base(message) { }
      public TerminalReferenceLockedException(string message, Exception inner) : base(message, inner) { }
  }
  
  public class TerminalUnknownParameterException : Exception
  {
      public TerminalUnknownParameterException() { }
      public TerminalUnknownParameterException(string message) : base(message) { }
      public TerminalUnknownParameterException(string message, Exception inner) : base(message, inner) { }
  }
}
