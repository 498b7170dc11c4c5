/*
 * Shows a tray icon from a background thread that runs its own message loop. Its menu has a
 * disabled version entry and an Exit item, which hides the icon and calls the caller's shutdown
 * action, or ends the process if that action throws.
 */
using System;
using System.Windows.Forms;

namespace WindowsTray
{
    public static class WindowsTray
    {
        private static NotifyIcon _icon;

        public static void ShowIcon(Action shutdownDelegate)
        {
            // A background thread keeps the caller unblocked and will not keep the process alive
            // on its own.
            new System.Threading.Thread(() =>
            {
                // Add notification icon to Windows Notification UI
                _icon = new NotifyIcon();

                _icon.Icon = new System.Drawing.Icon(typeof(WindowsTray), "icon.ico");
                _icon.ContextMenuStrip = new ContextMenuStrip();
                _icon.ContextMenuStrip.Items.Add("Version: " + System.Windows.Forms.Application.ProductVersion, null);
                _icon.ContextMenuStrip.Items[0].Enabled = false;
                _icon.ContextMenuStrip.Items.Add("Exit", null, new EventHandler(
                    delegate (object s, EventArgs e)
                    {
                        try
                        {
                            _icon.Visible = false;
                            shutdownDelegate();
                        }
                        catch
                        {
                            Environment.Exit(0);
                        }
                    }));
                _icon.Visible = true;

                // Running the loop without a form pumps this thread's messages, so menu clicks get
                // handled.
                Application.Run();
            }){IsBackground=true}.Start();
        }
    }
}
