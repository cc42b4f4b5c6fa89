/*
 * Listens for Windows session notifications through a hidden window that runs on its own thread.
 * StartWindow spawns an STA background thread, which registers a window class, creates the window,
 * registers it for session notifications and pumps messages. The window procedure hands
 * WM_WTSSESSION_CHANGE reasons to HandleSessionChange, which logs the change and raises the
 * matching event on that same thread. ShutdownWindow destroys the window; once the message loop
 * ends, the thread unregisters the notifications.
 */
using Microsoft.Extensions.Logging;
using System.Runtime.InteropServices;
using SessionEventMonitor.Interfaces;

namespace SessionEventMonitor;
public sealed class SessionWindow : ISessionWindow
{
    public event EventHandler SessionLogin;
    public event EventHandler SessionLogout;
    public event EventHandler SessionLock;
    public event EventHandler SessionUnlock;

    private ILogger<SessionWindow> logger;

    /// <summary>
    /// Set on the window thread by CreateHiddenWindow, and read and cleared by ShutdownWindow; zero
    /// means no window exists or creation failed.
    /// </summary>
    private IntPtr windowHandle;

    private Thread windowThread;

    // Constants
    private const int WM_WTSSESSION_CHANGE = 0x02B1;
    /// <summary>
    /// Reason codes compared against the wParam of WM_WTSSESSION_CHANGE; any other code is ignored.
    /// </summary>
    private const int WTS_SESSION_LOGON = 0x5;
    private const int WTS_SESSION_LOGOFF = 0x6;
    private const int WTS_SESSION_LOCK = 0x7;
    private const int WTS_SESSION_UNLOCK = 0x8;
    /// <summary>
    /// Passed as the dwFlags of WTSRegisterSessionNotification, asking for notifications from every
    /// session rather than only the current one.
    /// </summary>
    private const int NOTIFY_FOR_ALL_SESSIONS = 1;

    // P/Invoke functions
    [DllImport("wtsapi32.dll")]
    private static extern bool WTSRegisterSessionNotification(IntPtr hWnd, int dwFlags);

    [DllImport("wtsapi32.dll")]
    private static extern bool WTSUnRegisterSessionNotification(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern IntPtr CreateWindowEx(int dwExStyle, string lpClassName, string lpWindowName, int dwStyle, int x, int y, int nWidth, int nHeight, IntPtr hWndParent, IntPtr hMenu, IntPtr hInstance, IntPtr lpParam);

    [DllImport("user32.dll")]
    private static extern bool DestroyWindow(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern IntPtr DefWindowProc(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern bool GetMessage(out MSG lpMsg, IntPtr hWnd, uint wMsgFilterMin, uint wMsgFilterMax);

    [DllImport("user32.dll")]
    private static extern bool TranslateMessage(ref MSG lpMsg);

    [DllImport("user32.dll")]
    private static extern IntPtr DispatchMessage(ref MSG lpMsg);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern ushort RegisterClass(ref WNDCLASS lpWndClass);

    [StructLayout(LayoutKind.Sequential)]
    private struct MSG
    {
        public IntPtr hwnd;
        public uint message;
        public IntPtr wParam;
        public IntPtr lParam;
        public uint time;
        public int pt_x;
        public int pt_y;
    }

    /// <summary>
    /// The Unicode charset marshals both strings as wide strings, matching RegisterClass, which is
    /// declared with the same charset.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WNDCLASS
    {
        public uint style;
        public IntPtr lpfnWndProc;
        public int cbClsExtra;
        public int cbWndExtra;
        public IntPtr hInstance;
        public IntPtr hIcon;
        public IntPtr hCursor;
        public IntPtr hbrBackground;
        public string lpszMenuName;
        public string lpszClassName;
    }

    private delegate IntPtr WndProcDelegate(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam);
    /// <summary>
    /// Held in a field so the delegate stays reachable while native code holds the function pointer
    /// made from it; if the delegate were collected, the window would call freed code.
    /// </summary>
    private WndProcDelegate wndProcDelegate;

    public SessionWindow(ILogger<SessionWindow> logger)
    {
        this.logger = logger;
        // Seeding each event with an empty handler keeps it non-null even when nobody subscribes.
        this.SessionLogin ??= (sender, args) => { };
        this.SessionLogout ??= (sender, args) => { };
        this.SessionLock ??= (sender, args) => { };
        this.SessionUnlock ??= (sender, args) => { };
    }

    // Start the window in a new thread
    public void StartWindow()
    {
        // A background thread does not keep the process alive if the message loop is still running
        // at exit.
        windowThread = new Thread(CreateHiddenWindow) { IsBackground = true };
        // The apartment state must be set before Start; this thread owns the window and its
        // message queue.
        windowThread.SetApartmentState(ApartmentState.STA);
        windowThread.Start();
    }

    // Shutdown the window
    public void ShutdownWindow()
    {
        // Does nothing when no window exists, so calling it twice, or before the window is
        // created, is a no-op.
        if (windowHandle != IntPtr.Zero)
        {
            DestroyWindow(windowHandle);
            windowHandle = IntPtr.Zero;
        }
    }

    // Create hidden window to listen for session events
    public void CreateHiddenWindow()
    {
        // Define window class
        wndProcDelegate = new WndProcDelegate(WindowProc);
        WNDCLASS wndClass = new WNDCLASS
        {
            lpfnWndProc = Marshal.GetFunctionPointerForDelegate(
                wndProcDelegate),
            lpszClassName = "HiddenSessionMonitorWindow"
        };

        RegisterClass(ref wndClass);

        // Create the window
        windowHandle = CreateWindowEx(0, "HiddenSessionMonitorWindow", "Hidden Window", 0, 0, 0, 0, 0, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);

        // On failure the thread ends here without registering notifications or running the loop,
        // so no events are ever raised.
        if (windowHandle == IntPtr.Zero)
        {
            logger.LogError("Failed to create hidden window.");
            return;
        }

        logger.LogInformation("Hidden window created. Listening for session events...");

        WTSRegisterSessionNotification(windowHandle, NOTIFY_FOR_ALL_SESSIONS);

        // Message loop to keep the thread active
        while (GetMessage(out MSG msg, IntPtr.Zero, 0, 0))
        {
            TranslateMessage(ref msg);
            DispatchMessage(ref msg);
        }

        // Runs only after the loop exits, so notifications stay registered for as long as messages
        // are pumped.
        WTSUnRegisterSessionNotification(windowHandle);
        logger.LogInformation("Hidden window closed.");
    }

    // Window procedure callback to handle WM_WTSSESSION_CHANGE
    private IntPtr WindowProc(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam)
    {
        if (msg == WM_WTSSESSION_CHANGE)
        {
            // For this message, wParam carries the reason code; for example, 0x7 selects the lock
            // branch.
            int reason = wParam.ToInt32();
            HandleSessionChange(reason);
        }
        // Every message, including session changes, still goes to the default procedure so that
        // normal window behaviour continues.
        return DefWindowProc(hwnd, msg, wParam, lParam);
    }

    // Handle session change events
    private void HandleSessionChange(int reason)
    {
        switch (reason)
        {
            case WTS_SESSION_LOGOFF:
                logger.LogInformation("Session logoff.");
                this.SessionLogout?.Invoke(this, EventArgs.Empty);
                break;
            case WTS_SESSION_LOGON:
                logger.LogInformation("Session logon.");
                this.SessionLogin?.Invoke(this, EventArgs.Empty);
                break;
            case WTS_SESSION_LOCK:
                logger.LogInformation("Session Locked.");
                this.SessionLock?.Invoke(this, EventArgs.Empty);
                break;
            case WTS_SESSION_UNLOCK:
                logger.LogInformation("Session Unlocked.");
                this.SessionUnlock?.Invoke(this, EventArgs.Empty);
                break;
            default:
                break;
        }
    }
}
