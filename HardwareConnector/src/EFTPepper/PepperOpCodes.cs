/*
 * Lists one-byte EFTPepper operation codes; apart from NoOp, each value is the ASCII code of the
 * character in its trailing comment.
 */
using System;

namespace HardwareConnector.EFTPepper
{
    public enum PepperOpCodes : Byte
    {
        NoOp = 0x00,
        Abort = 0x30,           // '0'
        EjectCard = 0x31,       // '1'
        Commit = 0x63,          // 'c'
        PanSuppressionOn = 0x64,    // 'd'
        PanSuppressionOff = 0x65,   // 'e'
        DisplayWithNumbericalInput = 0x66,    // 'f'
        CustomMenu = 0x6b,      // 'k'
        PepperMachineState = 0x73,    // 's'
        TicketReprint = 0x23,   // '#'
        SummaryReport = 0x2b,   // '+'
        Diagnostics = 0x25,     // '%'
        SystemInfo = 0x40,      // '@'
        TinaActivation = 0x74,   // 't'
        /// <summary>
        /// Shares 0x74 with TinaActivation, so the two names are one value and ToString cannot tell
        /// them apart.
        /// </summary>
        TinaQuery = 0x74        // 't'
    }
}
