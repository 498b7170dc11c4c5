/*
 * Carries the finished transaction to subscribers of Terminal.OnTransactionDone.
 */
using System;

namespace HardwareConnector.EFTMock
{
    public class TransactionDoneEventArgs : EventArgs
    {
        public Transaction Transaction { get; set; }
    }
}
