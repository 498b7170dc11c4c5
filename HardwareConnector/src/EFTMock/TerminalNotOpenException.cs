/*
 * Thrown by Terminal operations that are called while the mock terminal is closed.
 */
using System;

namespace HardwareConnector.EFTMock
{
    public class TerminalNotOpenException : Exception
    {
        public TerminalNotOpenException() : base() { }
    }
}
