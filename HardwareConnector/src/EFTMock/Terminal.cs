/*
 * Simulates a payment terminal in memory through static state that every caller shares: an open
 * flag, the active transaction, a pending-cancel flag, the last receipt and two indexes of
 * completed transactions. Apart from OpenTerminal and RequestCancelTransaction, every operation
 * throws TerminalNotOpenException while the terminal is closed. PerformTransaction runs each
 * payment on a background task, and its continuation applies any pending cancel, records the
 * result, raises OnTransactionDone and frees the active slot.
 */
using Serilog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace HardwareConnector.EFTMock
{
    public static class Terminal
    {
        /// <summary>
        /// Keyed by the terminal reference that each transaction creates for itself when it
        /// completes.
        /// </summary>
        static ConcurrentDictionary<string, Transaction> _transactions = new ConcurrentDictionary<string, Transaction>();
        /// <summary>
        /// Keyed by customer reference; a transaction recorded again under the same customer
        /// reference replaces the earlier one.
        /// </summary>
        static ConcurrentDictionary<string, Transaction> _customerIndexedTransactions = new ConcurrentDictionary<string, Transaction>();

        static bool _open = false;
        /// <summary>
        /// Set by RequestCancelTransaction and consumed by the completion continuation;
        /// PerformTransaction and CloseTerminal reset it.
        /// </summary>
        static bool _cancelRequested = false;
        static string _lastReceipt = null;
        static Transaction _activeTransaction = null;

        public static event EventHandler<TransactionDoneEventArgs> OnTransactionDone;

        /// <summary>
        /// Returns the started transaction at once and finishes it on a background task, raising
        /// OnTransactionDone when done; the caller must subscribe before calling.
        /// </summary>
        public static Transaction PerformTransaction(int amount, string customerRef)
        {
            if (!_open)
                throw new TerminalNotOpenException();

            _cancelRequested = false;
            var transaction = new Transaction();
            _activeTransaction = transaction;
            
            Task.Run(() =>
            {
                transaction.Process(customerRef, amount);
            }).ContinueWith((TrxTask) =>
            {
                // This is the same lock RequestCancelTransaction takes on the transaction object,
                // so a cancel is either seen here or refused there once the slot is cleared.
                lock (transaction)
                {
                    if (_cancelRequested)
                    {
                        // For example, a default purchase cancelled after one second: CancelEvent
                        // ends Create's five-second wait early, Create fills in an approval, and
                        // Cancel then turns it into Successful false with ResultCode 30.
                        transaction.Cancel();
                        _cancelRequested = false;
                    }                    

                    _transactions[transaction.ReferenceNo] = transaction;
                    _customerIndexedTransactions[transaction.CustomerReference] = transaction;
                    _lastReceipt = transaction.Receipt;

                    // Raised with a null sender; a request that already gave up has unsubscribed,
                    // and the terminal must still become free.
                    OnTransactionDone?.Invoke(null, new TransactionDoneEventArgs() { Transaction = transaction });
                    // A transaction started meanwhile stays the active one.
                    if (_activeTransaction == transaction)
                        _activeTransaction = null;
                }
            });

            return transaction;
        }

        public static Transaction LookupTransactionViaTerminalReference(string referenceNo)
        {
            if (!_open)
                throw new TerminalNotOpenException();

            if (_transactions.TryGetValue(referenceNo, out Transaction trx))
                return trx;

            return null;
        }

        public static Transaction LookupTransactionViaCustomerReference(string referenceNo)
        {
            if (!_open)
                throw new TerminalNotOpenException();

            if (_customerIndexedTransactions.TryGetValue(referenceNo, out Transaction trx))
                return trx;

            return null;
        }

        public static int BalanceEnquiry()
        {
            if (!_open)
                throw new TerminalNotOpenException();

            return 10;
        }

        public static bool OpenTerminal()
        {
            if (_open)
                throw new Exception("Terminal is already open");

            _open = true;
            return true;
        }

        public static bool CloseTerminal()
        {
            if (!_open)
                throw new TerminalNotOpenException();

            // A close succeeds only with no transaction in flight; false leaves the terminal open.
            if (_activeTransaction == null)
            {
                _open = false;
                _cancelRequested = false;
                _activeTransaction = null;
                _transactions.Clear();
                return true;
            }

            return false;
        }

        public static bool RequestCancelTransaction()
        {
            // Read once outside the lock because the lock object is the transaction itself. The
            // null check is repeated inside, since the continuation may have cleared the slot in
            // between.
            var transaction = _activeTransaction;
            if (transaction == null)
                return false;

            lock (transaction)
            {
                if (_activeTransaction == null)
                    return false;

                // A second cancel for the same transaction returns false, so only the first caller
                // shows cancel progress.
                if (_cancelRequested)
                    return false;

                _cancelRequested = true;
                _activeTransaction.CancelEvent.Set();
                return true;
            }
        }

        public static string ReprintLastReceipt()
        {
            if (!_open)
                throw new TerminalNotOpenException();

            return _lastReceipt;
        }
    }
}
