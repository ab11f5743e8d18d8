/*
 * Keeps the app running in the background behind a notification-area icon. Attach subclasses the
 * window's native handle so that icon callbacks and the shell's "TaskbarCreated" broadcast reach
 * WndProc, adds the icon, and turns the close button into a hide unless Exit has set _exiting.
 * Clicking the icon restores the window through ShowWindow; a right click opens a two-item menu
 * whose returned command either shows the window or calls Exit, which removes the icon and quits.
 * Every Shell_NotifyIcon call gets its data from Data, with uID 1 and the same handle, so add,
 * modify and delete all address one icon. Balloon tips reuse NIM_MODIFY, and a flag file keeps the
 * background hint to a single showing across runs.
 */
using System.Runtime.InteropServices;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Sytara.App.Services;
using WinRT.Interop;

namespace Sytara.App.WinUI;

// SYTARA działa w tle: zamknięcie okna (X) tylko je chowa, a proces dalej obsługuje
// połączenia i powiadomienia (klasyczna ikona w zasobniku Shell_NotifyIcon).
internal static class TrayIcon
{
    /// <summary>
    /// The shell posts this callback message to the subclassed window for icon mouse events;
    /// WndProc matches on it and reads the event from the low word of lParam.
    /// </summary>
    private const int WM_APP_TRAY = 0x8001;       // WM_APP + 1
    private const int WM_LBUTTONUP = 0x0202, WM_LBUTTONDBLCLK = 0x0203;
    private const int WM_RBUTTONUP = 0x0205, WM_CONTEXTMENU = 0x007B;
    private const uint NIM_ADD = 0, NIM_MODIFY = 1, NIM_DELETE = 2;
    private const uint NIF_MESSAGE = 0x1, NIF_ICON = 0x2, NIF_TIP = 0x4, NIF_INFO = 0x10;
    private const uint NIIF_INFO = 0x1;
    private const uint MF_STRING = 0x0, MF_SEPARATOR = 0x800;
    private const uint TPM_RIGHTBUTTON = 0x2, TPM_RETURNCMD = 0x100;
    /// <summary>
    /// Command ids come back from TrackPopupMenuEx because of TPM_RETURNCMD; a dismissed menu
    /// returns 0, so the ids start at 1.
    /// </summary>
    private const int CMD_OPEN = 1, CMD_EXIT = 2;

    private static nint _hwnd, _icon;
    /// <summary>
    /// Id of the registered "TaskbarCreated" message; it stays 0 if registration fails, and WndProc
    /// checks for that.
    /// </summary>
    private static uint _taskbarCreated;
    private static bool _exiting;
    private static bool _hintShown;
    private static Microsoft.UI.Xaml.Window? _window;
    /// <summary>
    /// Holds the delegate in a static field because native code keeps only a function pointer to
    /// it; a collected delegate would leave the subclass callback invalid.
    /// </summary>
    private static SubclassProc? _proc;

    /// <summary>
    /// Field order and the fixed string sizes (128, 256, 64) must match the native layout, because
    /// cbSize is computed from this struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NOTIFYICONDATA
    {
        public uint cbSize; public nint hWnd; public uint uID; public uint uFlags;
        public uint uCallbackMessage; public nint hIcon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string szTip;
        public uint dwState; public uint dwStateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string szInfo;
        public uint uVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string szInfoTitle;
        public uint dwInfoFlags; public Guid guidItem; public nint hBalloonIcon;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct POINT { public int X, Y; }

    private delegate nint SubclassProc(nint hWnd, uint msg, nint wParam, nint lParam, nint id, nint data);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern bool Shell_NotifyIcon(uint msg, ref NOTIFYICONDATA data);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern uint ExtractIconEx(string file, int index, nint large, out nint small, uint count);

    [DllImport("comctl32.dll")]
    private static extern bool SetWindowSubclass(nint hWnd, SubclassProc proc, nuint id, nint data);

    [DllImport("comctl32.dll")]
    private static extern nint DefSubclassProc(nint hWnd, uint msg, nint wParam, nint lParam);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern uint RegisterWindowMessage(string name);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint LoadImage(nint hInst, string name, uint type, int cx, int cy, uint flags);

    [DllImport("user32.dll")]
    private static extern nint LoadIcon(nint hInst, nint name);

    [DllImport("user32.dll")]
    private static extern nint CreatePopupMenu();

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool AppendMenu(nint menu, uint flags, nuint id, string? text);

    [DllImport("user32.dll")]
    private static extern int TrackPopupMenuEx(nint menu, uint flags, int x, int y, nint hWnd, nint tpm);

    [DllImport("user32.dll")]
    private static extern bool DestroyMenu(nint menu);

    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out POINT pt);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hWnd);

    /// <summary>
    /// Only the first call takes effect. The handle and icon must be set before Add because Data
    /// reads them, and the subclass must be installed before Add so icon callbacks are caught.
    /// </summary>
    public static void Attach(Microsoft.UI.Xaml.Window window)
    {
        if (_window != null) return; // host zostaje przy zmianie strony
        _window = window;
        _hwnd = WindowNative.GetWindowHandle(window);
        _icon = LoadAppIcon();
        _taskbarCreated = RegisterWindowMessage("TaskbarCreated");
        // If the flag file exists, the hint was already shown in an earlier run.
        _hintShown = File.Exists(HintFlagPath); // wskazówkę pokazujemy tylko raz w życiu
        _proc = WndProc;
        SetWindowSubclass(_hwnd, _proc, 1, nint.Zero);

        Add();

        // Cancels the close and hides the window instead; a close is allowed through only after
        // Exit has set _exiting.
        window.AppWindow.Closing += (_, e) =>
        {
            if (_exiting) return;
            e.Cancel = true;
            window.AppWindow.Hide();
            ShowHintOnce();
        };

        // Also removes the icon when the process ends without going through Exit.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Remove();
    }

    /// <summary>
    /// Show undoes the hide from the Closing handler, Restore un-minimizes the window, and Activate
    /// plus SetForegroundWindow bring it to the front.
    /// </summary>
    public static void ShowWindow()
    {
        if (_window == null) return;
        _window.AppWindow.Show();
        if (_window.AppWindow.Presenter is OverlappedPresenter p && p.State == OverlappedPresenterState.Minimized)
            p.Restore();
        _window.Activate();
        SetForegroundWindow(_hwnd);
    }

    private static void Exit()
    {
        // Must be set before Quit, or the Closing handler would cancel the shutdown and only hide
        // the window.
        _exiting = true;
        Remove();
        Microsoft.Maui.Controls.Application.Current?.Quit();
    }

    private static nint WndProc(nint hWnd, uint msg, nint wParam, nint lParam, nint id, nint data)
    {
        if (msg == WM_APP_TRAY)
        {
            // With uVersion left at 0, the low 16 bits carry the mouse message; for example,
            // 0x0202 is a left-button release and shows the window.
            int ev = (int)(lParam.ToInt64() & 0xFFFF);
            if (ev == WM_LBUTTONUP || ev == WM_LBUTTONDBLCLK)
                ShowWindow();
            else if (ev == WM_RBUTTONUP || ev == WM_CONTEXTMENU)
                ShowMenu();
            // The icon message is handled here, so it is not passed on to DefSubclassProc.
            return nint.Zero;
        }
        if (_taskbarCreated != 0 && msg == _taskbarCreated)
            Add(); // po restarcie Explorera
        return DefSubclassProc(hWnd, msg, wParam, lParam);
    }

    /// <summary>
    /// The menu is built fresh on each call and destroyed right after tracking.
    /// </summary>
    private static void ShowMenu()
    {
        var menu = CreatePopupMenu();
        AppendMenu(menu, MF_STRING, CMD_OPEN, "Otwórz SYTARA");
        AppendMenu(menu, MF_SEPARATOR, 0, null);
        AppendMenu(menu, MF_STRING, CMD_EXIT, "Zamknij");

        GetCursorPos(out var pt);
        SetForegroundWindow(_hwnd); // bez tego menu nie znika po kliknięciu poza nim
        // Blocks until the user picks an item or dismisses the menu; the returned id is handled
        // inline, and 0 matches neither branch.
        int cmd = TrackPopupMenuEx(menu, TPM_RIGHTBUTTON | TPM_RETURNCMD, pt.X, pt.Y, _hwnd, nint.Zero);
        DestroyMenu(menu);

        if (cmd == CMD_OPEN) ShowWindow();
        else if (cmd == CMD_EXIT) Exit();
    }

    /// <summary>
    /// Builds the shared icon data; callers pass the flags that select which fields the shell
    /// reads. For example, Add passes 0x1|0x2|0x4 = 0x7.
    /// </summary>
    private static NOTIFYICONDATA Data(uint flags) => new()
    {
        cbSize = (uint)Marshal.SizeOf<NOTIFYICONDATA>(),
        hWnd = _hwnd, uID = 1, uFlags = flags, uCallbackMessage = WM_APP_TRAY,
        hIcon = _icon, szTip = "SYTARA", szInfo = "", szInfoTitle = ""
    };

    private static void Add()
    {
        var d = Data(NIF_MESSAGE | NIF_ICON | NIF_TIP);
        Shell_NotifyIcon(NIM_ADD, ref d);
    }

    private static void Remove()
    {
        // Does nothing before Attach has set the handle.
        if (_hwnd == nint.Zero) return;
        var d = Data(0);
        Shell_NotifyIcon(NIM_DELETE, ref d);
    }

    private static string HintFlagPath =>
        Path.Combine(AppConfig.DataDirectory, "tray-hint.flag");

    private static void ShowHintOnce()
    {
        if (_hintShown) return;
        // Set before the file write, so a failed or swallowed write still limits the hint to once
        // per session, though it may appear again on the next run.
        _hintShown = true;
        try { Directory.CreateDirectory(AppConfig.DataDirectory); File.WriteAllText(HintFlagPath, "1"); }
        catch { }
        var d = Data(NIF_INFO);
        d.szInfoTitle = "SYTARA działa w tle";
        d.szInfo = "Aplikacja nadal odbiera wiadomości i połączenia. Kliknij ikonę, aby ją otworzyć.";
        d.dwInfoFlags = NIIF_INFO;
        Shell_NotifyIcon(NIM_MODIFY, ref d);
    }

    /// <summary>Dymek powiadomienia przy ikonie w zasobniku; false, gdy ikony nie ma.</summary>
    internal static bool ShowBalloon(string title, string body, bool ring)
    {
        if (_hwnd == nint.Zero) return false;
        var d = Data(NIF_INFO);
        d.szInfoTitle = title;
        d.szInfo = body;
        // A silent balloon gets flags 0x1|0x10 = 0x11; a ringing one gets just 0x1.
        d.dwInfoFlags = NIIF_INFO | (ring ? 0u : 0x10u /*NIIF_NOSOUND*/);
        return Shell_NotifyIcon(NIM_MODIFY, ref d);
    }

    /// <summary>
    /// Tries the icon embedded in the executable, then appicon.ico beside it. Failures or
    /// exceptions fall through to the stock application icon, so a handle is always attempted.
    /// </summary>
    private static nint LoadAppIcon()
    {
        try
        {
            // 1) własna ikona z exe...
            var path = Environment.ProcessPath;
            // Only the small icon is requested, since the large pointer is zero and the count is
            // 1; a return value above zero means the extraction succeeded.
            if (path != null && ExtractIconEx(path, 0, nint.Zero, out var small, 1) > 0 && small != nint.Zero)
                return small;

            // 2) ...lub appicon.ico obok programu
            var ico = Path.Combine(AppContext.BaseDirectory, "appicon.ico");
            if (File.Exists(ico))
            {
                var loaded = LoadImage(nint.Zero, ico, 1 /*IMAGE_ICON*/, 16, 16, 0x10 /*LR_LOADFROMFILE*/);
                if (loaded != nint.Zero) return loaded;
            }
        }
        catch { }

        return LoadIcon(nint.Zero, 32512 /*IDI_APPLICATION*/);
    }
}
