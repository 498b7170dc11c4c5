using Serilog;
using System;
using System.Threading;

namespace HardwareConnector.EFTMock
{
    /// <summary>
    /// Simulated payment whose outcome and delay depend on the amount.
    /// </summary>
    public class Transaction
    {
        public int Amount;
        public string Receipt;
        public bool Successful;
        public string ReferenceNo;
        public int ResultCode;
        public string ResultString;
        public string CustomerReference;

        public ManualResetEvent CancelEvent = new ManualResetEvent(false);

        /// <summary>
        /// The amount picks the scenario: 666 throws, 667 declines, 668 approves after 60 s, 669
        /// approves and then blocks a further 60 s, anything else approves after 5 s.
        /// </summary>
        public void Process(string customerRef, int amount)
        {
            switch (amount)
            {
                case 666: //666 represent a terminal that goes dead while processing
                    throw new Exception("Unresponsive");
                // Purchase cases
                case 667: //667 represents a decline after five seconds
                    Create(amount, false, 5000, customerRef);
                    break;
                case 668: //668 represents a approval after 60 seconds
                    Create(amount, true, 60000, customerRef);
                    break;
                case 669: //669 represents an approval after a long-time (handle "going-away" condition)
                    Create(amount, true, 5000, customerRef);

                    // The cancel event is not watched here, so cancelling cannot shorten this
                    // extra minute.
                    Thread.Sleep(60000);
                    // Ignore the cancel event
                    return;
                default: //approval after five seconds
                    Create(amount, true, 5000, customerRef);
                    break;
            }
        }

        // This response is only returned if the transaction is aborted while waiting for a response... In this state receipt, result, customer is unknown.
        public void Cancel()
        {
            // Result code follows the same scheme as Create: 10 approved, 30 declined.
            Successful = false;
            ResultString = Successful ? "APPROVED" : "DECLINED";
            ResultCode = Successful ? 10 : 30;
            Receipt = $"STORE NAME {Environment.NewLine} Address {Environment.NewLine} Amount  {Amount.ToString()} {Environment.NewLine} " + $"Ref. No.  {ReferenceNo} {Environment.NewLine} {ResultString} ({ResultCode})";
        }

        /// <summary>
        /// Marks a recorded transaction as voided with result code 40 and an empty receipt.
        /// </summary>
        public void Void()
        {
            Successful = false;
            ResultString = "VOID";
            ResultCode = 40;
            Receipt = "";
        }

        void Create(int amount, bool successful, int duration, string customerRef)
        {
            // Returns early if a cancel is signalled, so a cancelled transaction gets its result
            // straight away.
            CancelEvent.WaitOne(duration);

            Amount = amount;
            Successful = successful;
            // A fresh GUID per call keeps terminal references unique in the history.
            ReferenceNo = Guid.NewGuid().ToString();
            CustomerReference = customerRef;
            ResultString = successful ? "APPROVED" : "DECLINED";
            ResultCode = successful ? 10 : 30;
            Receipt = $"STORE NAME {Environment.NewLine} Address {Environment.NewLine} Amount  {amount.ToString()} {Environment.NewLine} " + $"Ref. No.  {ReferenceNo} {Environment.NewLine} {ResultString} ({ResultCode})";
        }
    }
}
