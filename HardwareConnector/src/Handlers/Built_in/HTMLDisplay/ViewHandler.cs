/*
 * Controls one WinForms window of type SecondHTMLDisplay. The window runs on its own STA thread
 * and is looked up on each use through Application.OpenForms by FormName, not through a stored
 * reference. The static State records what the window shows: OPEN after a start, CUSTOMER_DISPLAY
 * or WEBSITE after a load, and CLOSED after a successful close. Each operation awaits the form's
 * ThreadSafe methods and returns a UnifiedResponse whose Successful is false when no window is
 * found.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using HardwareConnector.Handlers.Built_in.HTMLDisplay.Model;
using HardwareConnector.HTMLDisplay;

namespace HardwareConnector.Handlers.Built_in.HTMLDisplay
{
    public class ViewHandler
    {
        public static DisplayState State = DisplayState.CLOSED;
        public static string FormName = "HTMLDisplay";
        private static Thread s_guiThread = null;

        /// <summary>
        /// The form is found only if its Name equals FormName; a different form type under that
        /// name makes the cast throw.
        /// </summary>
        private static SecondHTMLDisplay s_displayInstance
        {
            get
            {
                if (Application.OpenForms[FormName] != null)
                {
                    return (SecondHTMLDisplay)Application.OpenForms[FormName];
                }
                return null;
            }
        }

        public static async Task<UnifiedResponse> SendJsParameter(string jsParameter)
        {
            if (s_displayInstance != null)
            {
                // Parameters are refused while an external website is loaded.
                if (State == DisplayState.WEBSITE)
                {
                    return new UnifiedResponse()
                    {
                        Successful = false,
                        ErrorMessage = "Cannot CustomerDisplay parameters to external website."
                    };
                }
                string jsResponse = await s_displayInstance.ThreadSafeSendParameterToJs(jsParameter);
                return new UnifiedResponse()
                {
                    Successful = true,
                    JsResponse = jsResponse
                };
            }
            return new UnifiedResponse() { Successful = false };
        }

        public static async Task<UnifiedResponse> ExecuteJsScript(string script)
        {
            if (s_displayInstance != null)
            {
                await s_displayInstance.ThreadSafeExecuteJs(script, false);
                return new UnifiedResponse() { Successful = true };
            }
            return new UnifiedResponse() { Successful = false };
        }

        public static async Task<UnifiedResponse> CloseDisplay()
        {
            bool closed = false;
            if (s_displayInstance != null)
            {
                closed = await s_displayInstance.ThreadSafeClose();
            }
            if (closed)
            {
                State = DisplayState.CLOSED;
            }
            return new UnifiedResponse() { Successful = closed };
        }

        /// <summary>
        /// Any existing window is closed first and the close result is ignored. If that window
        /// stayed open, TryStartWinForms reports true without creating a new window on
        /// windowScreenNo.
        /// </summary>
        public static async Task<UnifiedResponse> OpenDisplay(int windowScreenNo)
        {
            await CloseDisplay();
            bool started = await TryStartWinForms(windowScreenNo);
            if (started)
            {
                State = DisplayState.OPEN;
            }
            return new UnifiedResponse() { Successful = started };
        }

        public static async Task<UnifiedResponse> LoadUri(Uri uri)
        {
            bool loaded = false;
            if (s_displayInstance != null)
            {
                loaded = await s_displayInstance.ThreadSafeLoadUri(uri);
                // State is set even when loading failed. Only a URI equal to MediaLocalHtml counts
                // as customer display; any other becomes WEBSITE, which makes SendJsParameter
                // refuse.
                if (uri.Equals(MediaHandler.MediaLocalHtml))
                {
                    State = DisplayState.CUSTOMER_DISPLAY;
                }
                else
                {
                    State = DisplayState.WEBSITE;
                }
            }
            return new UnifiedResponse() { Successful = loaded };
        }

        private static Task<bool> TryStartWinForms(int windowScreenNo)
        {
            // The returned task is completed by the new form, which gets this source through its
            // constructor, or here on the two paths below.
            var startSrc = new TaskCompletionSource<bool>();
            try
            {
                if (s_displayInstance == null)
                {
                    s_guiThread = new Thread(() =>
                    {
                        Application.Run(new SecondHTMLDisplay(startSrc, windowScreenNo));
                    });
                    // WinForms needs a single-threaded apartment, and Application.Run blocks this
                    // thread until the form's message loop ends.
                    s_guiThread.SetApartmentState(ApartmentState.STA);
                    // A background thread does not keep the process alive at exit.
                    s_guiThread.IsBackground = true;
                    s_guiThread.Start();
                }
                else
                {
                    startSrc.SetResult(true);
                }
            }
            catch (Exception exc)
            {
                HTMLDisplayHandler.log("Failure, could not start win forms: " + exc.ToString(), true);
                startSrc.SetResult(false);
            }
            return startSrc.Task;
        }
    }
}
