/*
 * Sends its first command-line argument, trimmed, to a window titled "HiddenEventWindow" as a
 * WM_COPYDATA message, and logs each step to a file under the user's local application data
 * folder. Main sets up the shared static logger first and then runs the send. Each path through
 * Main, including failures it catches, waits five seconds before returning.
 */
using IXVEVO.ExternalControl.Log;
using System;
using System.Diagnostics.Tracing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace IXVEVO.ExternalDisplayControl.Scheduler
{
    class Program
    {
        /// <summary>
        /// Stays null if CreateLogger fails, so every call goes through ?. and logging is then
        /// silently skipped.
        /// </summary>
        private static ILogger logger;
        /// <summary>
        /// Win32 WM_COPYDATA message identifier.
        /// </summary>
        private const int WmCopyData = 74;
        private const string LogPath = @"\IXVEVO\IXVEVO External Control";
        private const string LogFileName = @"HPSchedulerLog.log";
        private const string ReceiverWindowName = "HiddenEventWindow";

        [DllImport("user32.dll", EntryPoint = "FindWindowEx")]
        public static extern IntPtr FindWindowEx(IntPtr hwndParent, IntPtr hwndChildAfter, string lpszClass, string lpszWindow);

        [DllImport("User32.dll", EntryPoint = "FindWindow")]
        public static extern int FindWindow(string strClassName, string strWindowName);

        [DllImport("User32.dll", EntryPoint = "SendMessage")]
        public static extern int SendMessage(int hWnd, int Msg, int wParam, ref COPYDATASTRUCT lParam);

        [DllImport("User32.dll", EntryPoint = "PostMessage")]
        public static extern int PostMessage(int hWnd, int Msg, int wParam, ref COPYDATASTRUCT lParam);

        static void Main(string[] args)
        {
            try
            {
                CreateLogger();
                if (args != null && args.Any())
                {
                    // Matches by window title only (class is null); FindWindow returns zero when
                    // no such window exists.
                    int prtWindow = FindWindow(null, ReceiverWindowName);
                    string msgToSend = args[0].Trim();
                    try
                    {
                        // Only the logged copy is filtered: any character outside letters, digits
                        // and | \ / ~ # : . and space is removed, so "a<b>" logs as "ab" while the
                        // message itself is sent unchanged.
                        string sPattern = "[^a-zA-Z0-9|\\/~#:. ]";
                        logger?.WriteLog(EventLevel.Informational, $"Scheduler::Main - Message to be send : {Regex.Replace(msgToSend, sPattern, string.Empty)}");
                    }
                    catch (Exception e)
                    {
                        logger?.LogException(e);
                    }
                    int len = System.Text.Encoding.Default.GetBytes(msgToSend).Length;
                    COPYDATASTRUCT cds;
                    cds.dwData = (IntPtr)100;
                    cds.lpData = msgToSend;
                    // LPStr marshaling adds a terminating null, so the count covers it: "abc"
                    // gives 3 bytes and cbData 4.
                    cds.cbData = len + 1;
                    int intvar = -1;
                    // SendMessage blocks until the receiving window has handled the message; its
                    // result is only logged.
                    intvar = SendMessage(prtWindow, WmCopyData, 0, ref cds);
                    logger?.WriteLog(EventLevel.Informational, $"Scheduler::Main - Successfully send the message to window : {ReceiverWindowName}, Return val : {intvar}");
                    Thread.Sleep(5000);
                }
                else
                {
                    logger?.WriteLog(EventLevel.Warning, $"Scheduler::Main - Argument is null");
                    Thread.Sleep(5000);
                }
            }
            catch (Exception ex)
            {
                logger?.LogException(ex);
                Thread.Sleep(5000);
            }
        }

        private static void CreateLogger()
        {
            try
            {
                EventLevel logLevel = EventLevel.LogAlways;
                // Uses the LogAlways level.
                logger = new FileLogger(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + LogPath, LogFileName, logLevel, true);
            }
            catch (Exception ex)
            {
                logger?.WriteLog(EventLevel.Warning, "Scheduler::CreateLogger - " + ex.Message);
            }
        }

        /// <summary>
        /// Field order must match the native COPYDATASTRUCT layout for SendMessage to read it
        /// correctly.
        /// </summary>
        public struct COPYDATASTRUCT
        {
            public IntPtr dwData;
            public int cbData;
            [MarshalAs(UnmanagedType.LPStr)]
            public string lpData;
        }
    }
}
