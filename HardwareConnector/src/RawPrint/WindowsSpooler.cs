using System;
using System.Runtime.InteropServices;

namespace HardwareConnector.RawPrint
{
    /// <summary>
    /// Sends raw bytes to a Windows print queue through the winspool API.
    /// </summary>
    public class WindowsSpooler : IPrintSpooler
    {// Structure and API declarions: 

        // When using structures on DLIMPORT, these have to be set as [StructLayout(LayoutKind.Sequential]
        [StructLayout(LayoutKind.Sequential)]
        public class DOCINFOA
        {
            /// <summary>
            /// The ANSI entry points below need single-byte strings, so each field is marshalled as
            /// LPStr.
            /// </summary>
            [MarshalAs(UnmanagedType.LPStr)]
            public string pDocName;
            [MarshalAs(UnmanagedType.LPStr)]
            public string pOutputFile;
            [MarshalAs(UnmanagedType.LPStr)]
            public string pDataType;
        }

        #region Wrapper functions

        // SendBytesToPrinter()
        // When the function is given a printer name and an unmanaged array of
        // bytes, the function sends those bytes to the print queue.
        // Returns whether it succeeded and, on failure, the last Win32 error code.

        [DllImport("winspool.Drv", EntryPoint = "OpenPrinterA", SetLastError = true, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        internal static extern bool OpenPrinter([MarshalAs(UnmanagedType.LPStr)] string szPrinter, out IntPtr hPrinter, IntPtr pd);

        /// <summary>
        /// Every successful OpenPrinter must be paired with one ClosePrinter, or the printer handle
        /// leaks.
        /// </summary>
        [DllImport("winspool.Drv", EntryPoint = "ClosePrinter", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        internal static extern bool ClosePrinter(IntPtr hPrinter);

        /// <summary>
        /// Level 1 means the DOCINFOA above is passed as a DOC_INFO_1 structure.
        /// </summary>
        [DllImport("winspool.Drv", EntryPoint = "StartDocPrinterA", SetLastError = true, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        internal static extern bool StartDocPrinter(IntPtr hPrinter, Int32 level, [In, MarshalAs(UnmanagedType.LPStruct)] DOCINFOA di);

        [DllImport("winspool.Drv", EntryPoint = "EndDocPrinter", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        internal static extern bool EndDocPrinter(IntPtr hPrinter);

        [DllImport("winspool.Drv", EntryPoint = "StartPagePrinter", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        internal static extern bool StartPagePrinter(IntPtr hPrinter);

        [DllImport("winspool.Drv", EntryPoint = "EndPagePrinter", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        internal static extern bool EndPagePrinter(IntPtr hPrinter);

        /// <summary>
        /// dwWritten reports how many bytes were actually written, which can be fewer than dwCount.
        /// </summary>
        [DllImport("winspool.Drv", EntryPoint = "WritePrinter", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        internal static extern bool WritePrinter(IntPtr hPrinter, IntPtr pBytes, Int32 dwCount, out Int32 dwWritten);

        /// <summary>
        /// Copies the managed bytes into unmanaged memory so WritePrinter can read them, then
        /// always frees that memory.
        /// </summary>
        public (bool success, int errorCode) SendBytesToPrinter(string szPrinterName, byte[] bytes, int nLength)
        {
            // nLength must not exceed bytes.Length, or the copy on the next line throws.
            IntPtr pUnmanagedBytes = Marshal.AllocCoTaskMem(nLength);
            Marshal.Copy(bytes, 0, pUnmanagedBytes, nLength);
            try {
                return SendBytesToPrinter(szPrinterName, pUnmanagedBytes, nLength);
            } finally {
                Marshal.FreeCoTaskMem(pUnmanagedBytes);
            }
        }

        /// <summary>
        /// Opens the printer, starts a document and a page, writes, then closes page, document and
        /// printer in reverse order.
        /// </summary>
        private (bool success, int errorCode) SendBytesToPrinter(string szPrinterName, IntPtr pBytes, Int32 dwCount)
        {
            IntPtr hPrinter;
            DOCINFOA di = new DOCINFOA();
            bool success = false;
            int errorCode = 0;
            di.pDocName = "ValvaVo Hardware Connector Job";
            // RAW makes the spooler pass the bytes straight to the printer without rendering them.
            di.pDataType = "RAW";

            // Normalize applies Unicode form C to the printer name before it is marshalled as
            // ANSI.
            if (OpenPrinter(szPrinterName.Normalize(), out hPrinter, IntPtr.Zero))
            {// Start a document, start a page, write bytes, end page, end document
                if (StartDocPrinter(hPrinter, 1, di))
                {
                    if (StartPagePrinter(hPrinter))
                    {
                        success = WritePrinter(hPrinter, pBytes, dwCount, out _);
                        if (!success)
                            errorCode = Marshal.GetLastWin32Error();
                        // Each End or Close call runs only if its matching Start or Open
                        // succeeded.
                        EndPagePrinter(hPrinter);
                    }
                    else
                        errorCode = Marshal.GetLastWin32Error();
                    EndDocPrinter(hPrinter);
                }
                else
                    errorCode = Marshal.GetLastWin32Error();
                ClosePrinter(hPrinter);
            }
            // The error is read straight after the call that failed, before the cleanup calls run;
            // a printer that did not open leaves it as the last error.
            if (!success && errorCode == 0) {
                errorCode = Marshal.GetLastWin32Error();
            }
            return (success, errorCode);
        }

        #endregion Wrapper functions
    }
}
