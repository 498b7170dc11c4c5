/*
 * Shows a tray icon with the given shutdown action on Windows; on other platforms it does nothing.
 */
using System;
using System.Runtime.InteropServices;

namespace HardwareConnector
{
    public static class TrayIcon
    {
        public static void Show(Action shutdownDelegate)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                WindowsTray.WindowsTray.ShowIcon(shutdownDelegate);
                return;
            }
        }
    }
}
