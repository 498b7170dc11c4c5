using System.Runtime.InteropServices;

namespace HardwareConnector.EFTPepper
{
    // Import the base DLL function for reading the ANSI Code page
    public class NativeMethods
    {
        [DllImport("kernel32.dll")]
        private static extern uint GetACP();

        /// <summary>
        /// Returns the process ANSI code page; the uint result is cast to int for
        /// Encoding.GetEncoding.
        /// </summary>
        public static int GetActiveCodePage()
        {
            return (int)GetACP();
        }
    }
}
