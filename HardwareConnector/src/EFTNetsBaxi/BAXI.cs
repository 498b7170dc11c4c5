/*
 * Wraps one BaxiCtrl for the whole process. Construct creates it and starts a consumer thread,
 * GetBaxiCtrlReference and ReleaseBaxiCtrlReference pass it to one caller at a time, and Destruct
 * stops the consumer and drops it. Control callbacks copy each library event into a local
 * EventArgs class and add it to a blocking queue, and the consumer thread takes the items in
 * order, logs them through LoggerHelper and raises the matching static event. _baxiCtrlRefLock
 * guards the control and its held flag, while _eventConsumerLock guards the starting and stopping
 * of the consumer.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Windows.Forms;
using BBS.BAXI;
using Serilog;

namespace HardwareConnector.EFTNetsBaxi
{
    /// <summary>
    /// Process-wide owner of the single BAXI control. It allows one request at a time to hold the
    /// control and moves control events onto one background thread before raising them to
    /// listeners.
    /// </summary>
    public static class BAXIInstance
    {
        /// <summary>
        /// Null before Construct and again after Destruct. Every read and write of it outside the
        /// consumer setup and teardown is under _baxiCtrlRefLock.
        /// </summary>
        private static BaxiCtrl? _baxiCtrl;
        /// <summary>
        /// Construct takes this lock while already holding _baxiCtrlRefLock, and Destruct takes it
        /// without holding that lock, so the two locks are never taken in the opposite order.
        /// </summary>
        private static readonly object _eventConsumerLock = new object();
        /// <summary>
        /// A new collection is made on each start, and the control handlers add to whichever
        /// instance is current when they run.
        /// </summary>
        private static BlockingCollection<EventArgs> _eventQueue;

        /// <summary>
        /// Set when the consumer is started and cleared only after it has been joined. The start
        /// and stop methods use it as their 'already running' test.
        /// </summary>
        private static Thread _eventConsumer;
        /// <summary>
        /// Its token is handed to ConsumerWork, and cancelling it ends the consuming loop.
        /// </summary>
        private static CancellationTokenSource _eventConsumerCancellationTokenSource;

        private static readonly object _baxiCtrlRefLock = new object();
        /// <summary>
        /// Exclusive-use flag for the control reference. It is only written under _baxiCtrlRefLock.
        /// </summary>
        private static volatile bool _baxiCtrlRefHeld;

        /// <summary>
        /// Listeners are called on the consumer thread, not on the control's callback thread, and
        /// they always receive a null sender.
        /// </summary>
        public static event EventHandler<BaxiErrorEventArgs>? BaxiErrorEventHandler;
        public static event EventHandler<DisplayTextEventArgs>? DisplayTextEventHandler;
        public static event EventHandler<LastFinancialResultEventArgs>? LastFinancialResultEventHandler;
        public static event EventHandler<LocalModeEventArgs>? LocalModeEventHandler;
        public static event EventHandler<PrintTextEventArgs>? PrintTextEventHandler;
        public static event EventHandler<TerminalReadyEventArgs>? TerminalReadyEventHandler;
        public static event EventHandler<JsonReceivedEventArgs>? JsonReceivedEventHandler;

        /// <summary>
        /// Tells only whether Construct has run without a later Destruct. The control may still be
        /// closed.
        /// </summary>
        public static bool IsInitialized()
        {
            lock (_baxiCtrlRefLock)
            {
                return _baxiCtrl != null;
            }
        }

        /// <summary>
        /// The lock keeps Destruct from clearing the field between the null test and the IsOpen
        /// call.
        /// </summary>
        public static bool IsOpen()
        {
            lock (_baxiCtrlRefLock)
            {
                return _baxiCtrl != null && _baxiCtrl.IsOpen();
            }
        }

        /// <summary>
        /// Throws if the control already exists, so callers must check IsInitialized first. It also
        /// resets the held flag and starts the event consumer.
        /// </summary>
        public static void Construct()
        {
            lock (_baxiCtrlRefLock)
            {
                if (_baxiCtrl != null)
                {
                    throw new InvalidOperationException("Instance already constructed");
                }

                // Clears any hold left over, so the first GetBaxiCtrlReference after construction
                // succeeds.
                _baxiCtrlRefHeld = false;
                _baxiCtrl = new BaxiCtrl();

                // Called inside the lock so the handlers are attached to the control just stored,
                // before any other thread can read the field.
                StartEventConsumer();
            }
        }

        /// <summary>
        /// Stops the consumer before dropping the control, because unsubscribing in
        /// StopEventConsumer needs the control to still be set.
        /// </summary>
        public static void Destruct()
        {
            // The consumer is stopped outside _baxiCtrlRefLock: a listener on the consumer thread
            // may take that lock, and the join below would then wait on it forever.
            StopEventConsumer();
            // Taken only after the consumer has been joined, so no queued event is raised once the
            // field is cleared.
            lock (_baxiCtrlRefLock)
            {
                _baxiCtrl = null;
                // A reference handed out before Destruct and never released then no longer blocks
                // later callers.
                _baxiCtrlRefHeld = false;
            }
        }

        /// <summary>
        /// Hands out the control to one caller at a time. A second caller gets
        /// TerminalReferenceLockedException until ReleaseBaxiCtrlReference runs. If Construct has
        /// not run, null is returned.
        /// </summary>
        public static BaxiCtrl GetBaxiCtrlReference()
        {
            // Example: caller A gets the control and the flag becomes true. Caller B then gets
            // TerminalReferenceLockedException. After A calls ReleaseBaxiCtrlReference, the next
            // caller succeeds.
            lock (_baxiCtrlRefLock)
            {
                if (_baxiCtrlRefHeld)
                {
                    throw new TerminalReferenceLockedException();
                }

                // The test and the set happen under one lock, so two threads cannot both see the
                // flag false and both take the control.
                _baxiCtrlRefHeld = true;

                // The null-forgiving operator only silences the compiler. The flag has already
                // been set even when the field is null, so that caller must still release.
                return _baxiCtrl!;
            }
        }

        /// <summary>
        /// Does not check who holds the reference, so only the current holder should call it.
        /// </summary>
        public static void ReleaseBaxiCtrlReference()
        {
            lock (_baxiCtrlRefLock)
            {
                // Releasing when nothing is held changes nothing, because the flag simply stays
                // false.
                _baxiCtrlRefHeld = false;
            }
        }

        /// <summary>
        /// Subscribes to the control events and starts the consumer thread. It is only called with
        /// _baxiCtrl set, inside Construct's lock.
        /// </summary>
        private static void StartEventConsumer()
        {
            // The unlocked test is a quick exit. It is repeated under the lock because another
            // thread may start the consumer in between.
            if (_eventConsumer != null) return;
            lock (_eventConsumerLock)
            {
                if (_eventConsumer != null) return;

                // Subscribe to events
                _baxiCtrl!.OnDisplayText += BaxiCtrl_OnDisplayText;
                _baxiCtrl!.OnError += BaxiCtrl_OnError;
                _baxiCtrl!.OnLastFinancialResult += BaxiCtrl_OnLastFinancialResult;
                _baxiCtrl!.OnPrintText += BaxiCtrl_OnPrintText;
                _baxiCtrl!.OnLocalMode += BaxiCtrl_OnLocalMode;
                _baxiCtrl!.OnTerminalReady += BaxiCtrl_OnTerminalReady;
                _baxiCtrl!.OnJsonReceived += BaxiCtrl_OnJsonReceived;

                // The queue is created after the handlers are attached. An event raised in between
                // would hit a null queue on the first construct.
                _eventQueue = new BlockingCollection<EventArgs>();
                // Each start gets a new token source, so a source cancelled by an earlier stop
                // cannot end the new consumer at once.
                _eventConsumerCancellationTokenSource = new CancellationTokenSource();
                // The lambda reads the token source from the static field when the thread runs.
                // The token it gets is then used for the whole loop.
                _eventConsumer = new Thread(() => ConsumerWork(_eventConsumerCancellationTokenSource.Token));
                // Background thread, so a running consumer does not keep the process alive at
                // exit.
                _eventConsumer.IsBackground = true;
                // Started last, once the queue and token source exist, because ConsumerWork uses
                // both as soon as it runs.
                _eventConsumer.Start();
            }
        }

        /// <summary>
        /// Unsubscribes first so no new events are queued, then cancels and waits for the consumer
        /// to finish the handler it is running.
        /// </summary>
        private static void StopEventConsumer()
        {
            // Returns without touching the control when no consumer is running, so a Destruct
            // before Construct, or a second Destruct, does nothing here.
            if (_eventConsumer == null) return;
            lock (_eventConsumerLock)
            {
                if (_eventConsumer == null) return;

                // Removes the same handler methods that StartEventConsumer attached, using the
                // control that is still set at this point.
                _baxiCtrl!.OnDisplayText -= BaxiCtrl_OnDisplayText;
                _baxiCtrl!.OnError -= BaxiCtrl_OnError;
                _baxiCtrl!.OnLastFinancialResult -= BaxiCtrl_OnLastFinancialResult;
                _baxiCtrl!.OnPrintText -= BaxiCtrl_OnPrintText;
                _baxiCtrl!.OnLocalMode -= BaxiCtrl_OnLocalMode;
                _baxiCtrl!.OnTerminalReady -= BaxiCtrl_OnTerminalReady;
                _baxiCtrl!.OnJsonReceived -= BaxiCtrl_OnJsonReceived;

                // Cancelling also wakes a consumer that is blocked waiting for an item, so the
                // join below does not wait for a new event.
                _eventConsumerCancellationTokenSource.Cancel();
                // Join blocks until the current listener callback returns. A listener that calls
                // Destruct from the consumer thread would wait on itself.
                _eventConsumer.Join();
                // Cleared only after the join, so a later Construct passes the running test and
                // builds a fresh thread, queue and token.
                _eventConsumer = null;
            }
        }

        /// <summary>
        /// Raises every event to listeners on this single thread, in arrival order. A slow listener
        /// delays all later events.
        /// </summary>
        private static void ConsumerWork(CancellationToken cancellationToken)
        {
            try
            {
                // Cancellation ends the enumeration with OperationCanceledException, even if items
                // are still queued; those items are dropped.
                foreach (var eventArgs in _eventQueue.GetConsumingEnumerable(cancellationToken))
                {
                    // The inner try keeps one failing listener from ending the loop. The outer
                    // catches see only cancellation or a failure outside a single event.
                    try
                    {
                    // Matching is done on the local EventArgs classes. These are the only types
                    // the handlers below add, so any other type would pass through with no log and
                    // no event.
                    switch (eventArgs)
                    {
                        // Each case logs before invoking, so the event is recorded even if a
                        // listener then throws.
                        case BaxiErrorEventArgs args:
                            LoggerHelper.LogEvent("BaxiError", args.ToString());
                            BaxiErrorEventHandler?.Invoke(null, args);
                            break;
                        case DisplayTextEventArgs args:
                            LoggerHelper.LogEvent("DisplayText", args.ToString());
                            DisplayTextEventHandler?.Invoke(null, args);
                            break;
                        case LastFinancialResultEventArgs args:
                            LoggerHelper.LogEvent("LastFinancialResult", args.ToString());
                            LastFinancialResultEventHandler?.Invoke(null, args);
                            break;
                        case LocalModeEventArgs args:
                            LoggerHelper.LogEvent("LocalMode", args.ToString());
                            LocalModeEventHandler?.Invoke(null, args);
                            break;
                        case PrintTextEventArgs args:
                            LoggerHelper.LogEvent("PrintText", args.ToString());
                            PrintTextEventHandler?.Invoke(null, args);
                            break;
                        case TerminalReadyEventArgs args:
                            // TerminalReadyEventArgs has no properties and no ToString override,
                            // so an empty detail string is logged instead.
                            LoggerHelper.LogEvent("TerminalReady", "");
                            TerminalReadyEventHandler?.Invoke(null, args);
                            break;
                        case JsonReceivedEventArgs args:
                            LoggerHelper.LogEvent("JsonReceived", args.ToString());
                            JsonReceivedEventHandler?.Invoke(null, args);
                            break;
                    }
                    }
                    catch (Exception ex)
                    {
                        // A listener exception is logged and the loop goes on with the next event.
                        LoggerHelper.LogException("BAXIListener", "queue loop", ex);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // This is the normal end after StopEventConsumer cancels, so it is logged at info
                // level and not as an exception.
                LoggerHelper.LogInfo("BAXIListener: queue loop -> cancelled");
            }
            catch (Exception ex)
            {
                // Any other failure ends this thread. _eventConsumer stays set until
                // StopEventConsumer joins and clears it, so a new consumer starts only after
                // Destruct and Construct.
                LoggerHelper.LogException("BAXIListener", "queue loop", ex);
            }
        }

        /// <summary>
        /// Each control handler copies the library event into this namespace's own EventArgs type
        /// and queues it, so listeners depend only on these types and run off the control's
        /// callback thread.
        /// </summary>
        private static void BaxiCtrl_OnLocalMode(object sender, BBS.BAXI.LocalModeEventArgs args)
        {
            // Add runs on the thread that raised the control event and returns without waiting for
            // listeners, because a BlockingCollection made without a bound never blocks on Add.
            _eventQueue.Add(new HardwareConnector.EFTNetsBaxi.LocalModeEventArgs()
            {
                AccountType = args.AccountType,
                AccumulatorUpdate = args.AccumulatorUpdate,
                AcquirerMerchantID = args.AcquirerMerchantID,
                AED = args.AED,
                AID = args.AID,
                ATC = args.ATC,
                BankAgent = args.BankAgent,
                CardIssuerName = args.CardIssuerName,
                EncryptedPAN = args.EncryptedPAN,
                IAC = args.IAC,
                IssuerId = args.IssuerId,
                LocalModeResultData = args.LocalModeResultData,
                OptionalData = args.OptionalData,
                OrganisationNumber = args.OrganisationNumber,
                RejectionReason = args.RejectionReason,
                RejectionSource = args.RejectionSource,
                ResponseCode = args.ResponseCode,
                Result = args.Result,
                SequenceNumber = args.SequenceNumber,
                SessionNumber = args.SessionNumber,
                StanAuth = args.StanAuth,
                SurchargeAmount = args.SurchargeAmount,
                TCC = args.TCC,
                TerminalID = args.TerminalID,
                Timestamp = args.Timestamp,
                TipAmount = args.TipAmount,
                TotalAmount = args.TotalAmount,
                TruncatedPan = args.TruncatedPan,
                TSI = args.TSI,
                TVR = args.TVR,
                VerificationMethod = args.VerificationMethod,
                XZCounter = args.XZCounter
            });
        }

        /// <summary>
        /// Only the text is copied. The sender is dropped because listeners are always raised with
        /// a null sender.
        /// </summary>
        private static void BaxiCtrl_OnPrintText(object sender, BBS.BAXI.PrintTextEventArgs args)
        {
            _eventQueue.Add(new HardwareConnector.EFTNetsBaxi.PrintTextEventArgs()
            {
                PrintText = args.PrintText
            });
        }

        /// <summary>
        /// Copies the same fields as the local-mode handler, except that it takes ResultData where
        /// that one takes LocalModeResultData, and it has no XZCounter.
        /// </summary>
        private static void BaxiCtrl_OnLastFinancialResult(object sender, BBS.BAXI.LastFinancialResultEventArgs args)
        {
            _eventQueue.Add(new HardwareConnector.EFTNetsBaxi.LastFinancialResultEventArgs()
            {
                AccountType = args.AccountType,
                AccumulatorUpdate = args.AccumulatorUpdate,
                AcquirerMerchantID = args.AcquirerMerchantID,
                AED = args.AED,
                AID = args.AID,
                ATC = args.ATC,
                BankAgent = args.BankAgent,
                CardIssuerName = args.CardIssuerName,
                EncryptedPAN = args.EncryptedPAN,
                IAC = args.IAC,
                IssuerId = args.IssuerId,
                OptionalData = args.OptionalData,
                OrganisationNumber = args.OrganisationNumber,
                RejectionReason = args.RejectionReason,
                RejectionSource = args.RejectionSource,
                ResponseCode = args.ResponseCode,
                Result = args.Result,
                SequenceNumber = args.SequenceNumber,
                SessionNumber = args.SessionNumber,
                StanAuth = args.StanAuth,
                SurchargeAmount = args.SurchargeAmount,
                TCC = args.TCC,
                TerminalID = args.TerminalID,
                Timestamp = args.Timestamp,
                TipAmount = args.TipAmount,
                TotalAmount = args.TotalAmount,
                TruncatedPan = args.TruncatedPan,
                TSI = args.TSI,
                TVR = args.TVR,
                VerificationMethod = args.VerificationMethod,
                ResultData = args.ResultData
            });
        }

        /// <summary>
        /// The code and string are copied as given, with no translation or lookup at this point.
        /// </summary>
        private static void BaxiCtrl_OnError(object sender, BBS.BAXI.BaxiErrorEventArgs args)
        {
            _eventQueue.Add(new HardwareConnector.EFTNetsBaxi.BaxiErrorEventArgs()
            {
                ErrorCode = args.ErrorCode,
                ErrorString = args.ErrorString
            });
        }

        /// <summary>
        /// All three display fields are copied, and the consumer later logs them through ToString.
        /// </summary>
        private static void BaxiCtrl_OnDisplayText(object sender, BBS.BAXI.DisplayTextEventArgs args)
        {
            _eventQueue.Add(new HardwareConnector.EFTNetsBaxi.DisplayTextEventArgs()
            {
                DisplayText = args.DisplayText,
                DisplaytextID = args.DisplaytextID,
                DisplaytextSourceID = args.DisplaytextSourceID
            });
        }

        /// <summary>
        /// The library arguments are not read. A fresh empty instance is queued so the signal keeps
        /// its place in the event order.
        /// </summary>
        private static void BaxiCtrl_OnTerminalReady(object sender, BBS.BAXI.TerminalReadyEventArgs args)
        {
            _eventQueue.Add(new HardwareConnector.EFTNetsBaxi.TerminalReadyEventArgs());
        }

        /// <summary>
        /// The library's JsonReceivedArgs is mapped to JsonReceivedEventArgs, and the JSON text is
        /// passed along unparsed.
        /// </summary>
        private static void BaxiCtrl_OnJsonReceived(object sender, BBS.BAXI.JsonReceivedArgs args)
        {
            _eventQueue.Add (new HardwareConnector.EFTNetsBaxi.JsonReceivedEventArgs()
            {
                JsonString = args.JsonString
            });
        }
    }

    /// <summary>
    /// Local copy of the control's error event, built in BaxiCtrl_OnError and raised through
    /// BaxiErrorEventHandler.
    /// </summary>
    public class BaxiErrorEventArgs : EventArgs
    {
        public int ErrorCode { get; set; }
        public string ErrorString { get; set; }

        public override string ToString()
        {
            // Shared reflection dump used for event logging. Null properties print as "(null)" and
            // each property goes on its own line.
            var props = this.GetType().GetProperties();
            var sb = new System.Text.StringBuilder();
            foreach (var p in props)
            {
                // Example: ErrorCode 5 with a null ErrorString gives a line 'ErrorCode: 5' and a
                // line 'ErrorString: (null)'.
                var value = p.GetValue(this, null) ?? "(null)";
                sb.AppendLine(p.Name + ": " + value.ToString());
            }
            // AppendLine adds a newline after every property, so the result always ends with a
            // line break.
            return sb.ToString();
        }
    }
    /// <summary>
    /// Filled by BaxiCtrl_OnDisplayText and raised through DisplayTextEventHandler.
    /// </summary>
    public class DisplayTextEventArgs : EventArgs
    {
        public string DisplayText { get; set; }
        public int DisplaytextSourceID { get; set; }
        public int DisplaytextID { get; set; }

        public override string ToString()
        {
            // Same reflection dump as in BaxiErrorEventArgs. The two int IDs are boxed values, so
            // they are never shown as '(null)'.
            var props = this.GetType().GetProperties();
            var sb = new System.Text.StringBuilder();
            foreach (var p in props)
            {
                var value = p.GetValue(this, null) ?? "(null)";
                sb.AppendLine(p.Name + ": " + value.ToString());
            }
            return sb.ToString();
        }
    }

    /// <summary>
    /// Filled by BaxiCtrl_OnPrintText and raised through PrintTextEventHandler.
    /// </summary>
    public class PrintTextEventArgs : EventArgs
    {
        public string PrintText { get; set; }

        public override string ToString()
        {
            // With one property the dump is a single line, 'PrintText: ' followed by the text, or
            // '(null)' when the text is null.
            var props = this.GetType().GetProperties();
            var sb = new System.Text.StringBuilder();
            foreach (var p in props)
            {
                var value = p.GetValue(this, null) ?? "(null)";
                sb.AppendLine(p.Name + ": " + value.ToString());
            }
            return sb.ToString();
        }
    }

    /// <summary>
    /// Filled field by field in BaxiCtrl_OnLastFinancialResult. Its string fields may be null, and
    /// in ToString they print as '(null)', while the int fields always print a number.
    /// </summary>
    public class LastFinancialResultEventArgs : EventArgs
    {
        public string ResultData { get; set; }
        public string? AccountType { get; set; }
        public string? EncryptedPAN { get; set; }
        public string? BankAgent { get; set; }
        public string? OrganisationNumber { get; set; }
        public string? IAC { get; set; }
        public string? AED { get; set; }
        public string? ATC { get; set; }
        public string? TSI { get; set; }
        public string? TVR { get; set; }
        public string? AID { get; set; }
        public string? TCC { get; set; }
        public string? ResponseCode { get; set; }
        public string? CardIssuerName { get; set; }
        public string? AcquirerMerchantID { get; set; }
        public string? TerminalID { get; set; }
        public int SurchargeAmount { get; set; }
        public int TipAmount { get; set; }
        public string? RejectionReason { get; set; }
        public int RejectionSource { get; set; }
        public int TotalAmount { get; set; }
        public string? SequenceNumber { get; set; }
        public string? StanAuth { get; set; }
        public string? SessionNumber { get; set; }
        public int VerificationMethod { get; set; }
        public string? Timestamp { get; set; }
        public string? TruncatedPan { get; set; }
        public int IssuerId { get; set; }
        public int AccumulatorUpdate { get; set; }
        public int Result { get; set; }
        public string? OptionalData { get; set; }

        public override string ToString()
        {
            // Every public property is written on its own line, so one such event adds a long
            // block to the log.
            var props = this.GetType().GetProperties();
            var sb = new System.Text.StringBuilder();
            foreach (var p in props)
            {
                var value = p.GetValue(this, null) ?? "(null)";
                sb.AppendLine(p.Name + ": " + value.ToString());
            }
            return sb.ToString();
        }
    }

    /// <summary>
    /// Has the same fields as LastFinancialResultEventArgs plus XZCounter, with LocalModeResultData
    /// in place of ResultData. There is no shared base class, so a listener handles each type
    /// separately.
    /// </summary>
    public class LocalModeEventArgs : EventArgs
    {
        public string LocalModeResultData { get; set; }
        public string? OptionalData { get; set; }
        public string? AccountType { get; set; }
        public string? EncryptedPAN { get; set; }
        public string? BankAgent { get; set; }
        public string? OrganisationNumber { get; set; }
        public string? IAC { get; set; }
        public string? AED { get; set; }
        public string? ATC { get; set; }
        public string? TSI { get; set; }
        public string? TVR { get; set; }
        public string? AID { get; set; }
        public string? TCC { get; set; }
        public string? ResponseCode { get; set; }
        public string? CardIssuerName { get; set; }
        public string? XZCounter { get; set; }
        public string? AcquirerMerchantID { get; set; }
        public int SurchargeAmount { get; set; }
        public int TipAmount { get; set; }
        public string? RejectionReason { get; set; }
        public int RejectionSource { get; set; }
        public int TotalAmount { get; set; }
        public string? SequenceNumber { get; set; }
        public string? StanAuth { get; set; }
        public string? SessionNumber { get; set; }
        public int VerificationMethod { get; set; }
        public string? Timestamp { get; set; }
        public string? TruncatedPan { get; set; }
        public int IssuerId { get; set; }
        public int AccumulatorUpdate { get; set; }
        public int Result { get; set; }
        public string? TerminalID { get; set; }

        public override string ToString()
        {
            // The dump comes from reflection, so a property added to this class shows up in the
            // log without any change here.
            var props = this.GetType().GetProperties();
            var sb = new System.Text.StringBuilder();
            foreach (var p in props)
            {
                var value = p.GetValue(this, null) ?? "(null)";
                sb.AppendLine(p.Name + ": " + value.ToString());
            }
            return sb.ToString();
        }
    }

    /// <summary>
    /// Filled by BaxiCtrl_OnJsonReceived and raised through JsonReceivedEventHandler.
    /// </summary>
    public class JsonReceivedEventArgs : EventArgs
    {
        public string JsonString { get; set; }

        public override string ToString()
        {
            // With one property the dump is a single line, 'JsonString: ' followed by the whole
            // text.
            var props = this.GetType().GetProperties();
            var sb = new System.Text.StringBuilder();
            foreach (var p in props)
            {
                var value = p.GetValue(this, null) ?? "(null)";
                sb.AppendLine(p.Name + ": " + value.ToString());
            }
            return sb.ToString();
        }
    }

    /// <summary>
    /// Carries no data; the event itself is the signal.
    /// </summary>
    public class TerminalReadyEventArgs : EventArgs
    {
    }
}
