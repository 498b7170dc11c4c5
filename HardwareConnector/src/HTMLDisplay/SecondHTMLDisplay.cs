/*
 * A borderless Windows Forms window hosting a WebView2 control that shows the display content.
 * Callers on other threads use the ThreadSafe methods, which Invoke the private implementation on
 * the form's UI thread and await the task it returns. Navigation, script calls and closing become
 * awaitable tasks through TaskCompletionSource objects completed by events. On load the window
 * moves to the requested screen and the constructor's completion source is signalled. If WebView2
 * fails to initialize, the web view is replaced by a text box showing the error.
 */
using HardwareConnector.Handlers.Built_in.HTMLDisplay;
using Microsoft.Extensions.Logging;
using Microsoft.Web.WebView2.Core;
using System;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace HardwareConnector.HTMLDisplay
{
    public class SecondHTMLDisplay : Form
    {
        private TextBox ErrorBox;
        private System.ComponentModel.IContainer components;
        private Microsoft.Web.WebView2.WinForms.WebView2 webView;

        public SecondHTMLDisplay(TaskCompletionSource<bool> startedSrc, int windowScreenNo)
        {
            // The Load handler is attached before InitializeComponent. startedSrc completes only
            // when the form's Load event fires, after the screen has been set.
            this.Load += (obj, arg) => { SetScreen(windowScreenNo); startedSrc.SetResult(true); };
            InitializeComponent();
        }
        delegate Task<bool> _dOpen(int screenNr);

        public async Task<string> ThreadSafeSendParameterToJs(string jsParameter)
        {
            // Invoke runs the delegate on the UI thread and hands back the Task it started.
            // Awaiting that task here waits for the JavaScript result without blocking the UI
            // thread.
            return await (Task<string>)Invoke(new _dToJsParam(SendParametersToJs), jsParameter);
        }
        delegate Task<string> _dToJsParam(string content);

        public async Task<string> ThreadSafeExecuteJs(string jsScript, bool awaitMessageReceivedEvent)
        {
            return await (Task<string>)Invoke(new _dExecuteJs(ExecuteScriptAsync), jsScript, awaitMessageReceivedEvent);
        }
        delegate Task<string> _dExecuteJs(string content, bool awaitmessagereceived);

        public async Task<bool> ThreadSafeClose()
        {
            return await (Task<bool>)Invoke(new _dClose(CloseDisplay));
        }
        delegate Task<bool> _dClose();

        public async Task<bool> ThreadSafeLoadUri(Uri uri)
        {
            return await (Task<bool>)Invoke(new _dLoad(LoadUri), uri);
        }
        delegate Task<bool> _dLoad(Uri uri);

        private async Task<bool> LoadUri(Uri uri)
        {
            // Completed by the first NavigationCompleted event after the handler is attached. The
            // result is true for any completed navigation, since the event's success flag is not
            // checked.
            var _loadUriSrc = new TaskCompletionSource<bool>();
            EventHandler<CoreWebView2NavigationCompletedEventArgs> handler = (obj, arg) =>
            {
                _loadUriSrc.SetResult(true);
            };
            try
            {
                // The handler is attached before navigating so that a navigation which finishes
                // quickly is not missed.
                webView.NavigationCompleted += handler;

                // If the host and local path match the current page, the page is reloaded instead
                // of setting Source. Query strings and fragments are not compared.
                if (webView.Source != null && webView.Source.Host.Equals(uri.Host) && webView.Source.LocalPath.Equals(uri.LocalPath))
                {
                    webView.Reload();
                }
                else
                {
                    webView.Source = uri;
                }                
            }
            catch (Exception e)
            {
                // An exception while starting the navigation faults the task. The await below
                // rethrows it after the handler has been removed.
                _loadUriSrc.SetException(e);
            }

            try
            {
                return await _loadUriSrc.Task;
            }
            finally
            {
                // Remove Event
                webView.NavigationCompleted -= handler;
            }
        }

        /// <summary>
        /// Puts the parameter inside a call to the page's NpHWCEntry function, so jsParameter must
        /// be a valid JavaScript expression such as a JSON object. The result is whatever message
        /// the page posts back.
        /// </summary>
        private async Task<string> SendParametersToJs(string jsParameter)
        {
            // Call JS Method from backend
            return await ExecuteScriptAsync($"NpHWCEntry({jsParameter});", true);
        }

        /// <summary>
        /// When awaitMessageReceivedEvent is true, the result is the first web message the page
        /// posts, not the script's return value. Otherwise the JSON-encoded return value from
        /// WebView2 ExecuteScriptAsync is returned.
        /// </summary>
        private async Task<string> ExecuteScriptAsync(string jsScript, bool awaitMessageReceivedEvent)
        {
            TaskCompletionSource<string> _jsTaskSrc = new TaskCompletionSource<string>();
            string eval = null;
            EventHandler<CoreWebView2WebMessageReceivedEventArgs> handler = (obj, arg) =>
            {
                try
                {
                    // Uses the JSON form of the message first and the plain string form only as a
                    // fallback. Any exception from reading it faults the task instead of escaping
                    // the event.
                    if (!String.IsNullOrEmpty(arg.WebMessageAsJson))
                    {
                        _jsTaskSrc.SetResult(arg.WebMessageAsJson);
                    }
                    else
                    {
                        _jsTaskSrc.SetResult(arg.TryGetWebMessageAsString());
                    }
                }
                catch (Exception e)
                {
                    _jsTaskSrc.SetException(e);
                }
            };

            try
            {
                // Install the callback if the JS displays the result via event

                if (awaitMessageReceivedEvent)
                {
                    // The handler subscribes before the script runs, so a message posted during
                    // the script is still caught.
                    webView.WebMessageReceived += handler;
                }

                eval = await webView.ExecuteScriptAsync(jsScript);
            }
            catch (Exception e)
            {
                // When no message is awaited, the script error is rethrown directly. Otherwise it
                // faults the completion source and comes out of the await below, after the handler
                // is removed.
                if (!awaitMessageReceivedEvent)
                {
                    throw;
                }
                _jsTaskSrc.SetException(e);
            }

            if (awaitMessageReceivedEvent)
            {
                try
                {
                    return await _jsTaskSrc.Task;
                }
                finally
                {
                    // Remove Event
                    webView.WebMessageReceived -= handler;
                }
            }
            else
            {
                return eval;
            }
            
        }

        private async Task<bool> CloseDisplay()
        {
            HTMLDisplayHandler.log("Close display");

            var _closingSrc = new TaskCompletionSource<bool>();
            // Completed from FormClosed, so the returned task finishes only after the form has
            // actually closed.
            this.FormClosed += (obj, arg) => _closingSrc.SetResult(true);

            // close window
            this.Close();
            var result = await _closingSrc.Task;
            HTMLDisplayHandler.log("Closing display...");
            return result;
        }

        private bool SetScreen(int screenNr)
        {
            // Index 0 is the fallback screen. With two screens, 1 selects the second screen, while
            // 2 or -1 fall back to index 0.
            int whereToShow = 0;
            if (screenNr > 0 && screenNr < Screen.AllScreens.Length)
            {
                // SecondScreen
                whereToShow = screenNr;
            }
            try
            {
                var _screen = Screen.AllScreens[whereToShow].Bounds;
                // Centres the window on the target screen while in normal state, then maximizes
                // it, so it maximizes on that screen.
                var _point = new Point(_screen.X + (_screen.Width / 2), _screen.Y + (_screen.Height / 2));
                WindowState = FormWindowState.Normal;
                Location = _point;
                WindowState = FormWindowState.Maximized;
            }
            catch (Exception e)
            {
                // Do not set on the selected Monitor.
            }
            // Returns whether the window's bounds end up overlapping the target screen.
            return Screen.AllScreens[whereToShow].Bounds.IntersectsWith(this.Bounds);
        }

        /// <summary>
        /// Replaces any earlier error box and removes the web view, so the window shows only the
        /// message text.
        /// </summary>
        private void DisplayError(string err)
        {
            if (ErrorBox != null)
            {
                Controls.Remove(ErrorBox);
            }
            ErrorBox = new TextBox();
            ErrorBox.Name = "ErroBox";
            ErrorBox.Text = err;
            ErrorBox.Dock = DockStyle.Fill;
            ErrorBox.ReadOnly = true;
            ErrorBox.BorderStyle = BorderStyle.None;
            ErrorBox.BackColor = BackColor;
            ErrorBox.Multiline = true;
            ErrorBox.Font = new Font(FontFamily.GenericSerif, 20);
            this.Controls.Add(ErrorBox);
            if (Controls.Contains(webView))
            {
                Controls.Remove(webView);
            }
        }

        private void WebView_CoreWebView2InitializationCompleted(object sender, CoreWebView2InitializationCompletedEventArgs e)
        {
            // On failure the web view is replaced by the error text and the settings below are
            // skipped, because no CoreWebView2 exists.
            if (!e.IsSuccess)
            {
                string expMsg = e.InitializationException.Message;

                string errorLog = $"The initialisation of the Webview2 failed. Ensure the Webview2 runtime is installed. It can be installed via: https://developer.microsoft.com/en-us/microsoft-edge/webview2/. Failed with: {expMsg}";
                DisplayError(errorLog);
                return;
            }

            // Disable Autofill
            webView.CoreWebView2.Settings.IsGeneralAutofillEnabled = false;
            webView.CoreWebView2.Settings.IsPasswordAutosaveEnabled = false;
            // Other autofill options disabled automatically if `IsGeneralAutofillEnabled` is disabled
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// A Manual StartPosition lets the Location set in SetScreen take effect. The form and
        /// accessible names come from ViewHandler.FormName, and WebView2 setup runs between
        /// BeginInit and EndInit.
        /// </summary>
        private void InitializeComponent()
        {
            this.StartPosition = FormStartPosition.Manual;
            this.Name = ViewHandler.FormName;
            this.AccessibleName = ViewHandler.FormName;
            this.webView = new Microsoft.Web.WebView2.WinForms.WebView2();
            ((System.ComponentModel.ISupportInitialize)this.webView).BeginInit();
            this.SuspendLayout();
            this.webView.DefaultBackgroundColor = Color.Gray;
            this.webView.Dock = DockStyle.Fill;
            this.webView.CoreWebView2InitializationCompleted += new EventHandler<CoreWebView2InitializationCompletedEventArgs>(this.WebView_CoreWebView2InitializationCompleted);
            this.Controls.Add(this.webView);
            this.FormBorderStyle = FormBorderStyle.None;
            ((System.ComponentModel.ISupportInitialize)this.webView).EndInit();
            this.ResumeLayout(false);
        }
    }
}
