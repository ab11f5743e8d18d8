using System.Runtime.InteropServices;

namespace Sytara.App.Services;

/// <summary>Powiadomienia systemowe hosta: tytuł, treść, znacznik (deduplikacja), rozmowa, ikona, dzwonek.</summary>
public interface INativeNotifier
{
    bool Show(string title, string body, string tag, string chatId, string? icon, bool ring);
}

public static class PlatformNotifier
{
    /// <summary>Powiadamiacz tego systemu; null, gdy go nie ma (powiadamia wtedy strona).</summary>
    public static INativeNotifier? Create() => OperatingSystem.IsWindows() ? new TrayBalloonNotifier() : null;

    /// <summary>Dymek ikony SYTARA w zasobniku (Shell_NotifyIcon, ta sama ikona co TrayIcon: okno główne, id 1).</summary>
    private sealed class TrayBalloonNotifier : INativeNotifier
    {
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

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern bool Shell_NotifyIcon(uint msg, ref NOTIFYICONDATA data);

        public bool Show(string title, string body, string tag, string chatId, string? icon, bool ring)
        {
            var d = new NOTIFYICONDATA
            {
                cbSize = (uint)Marshal.SizeOf<NOTIFYICONDATA>(),
                hWnd = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle, uID = 1,
                uFlags = 0x10 /*NIF_INFO*/, szTip = "SYTARA", szInfo = body, szInfoTitle = title,
                dwInfoFlags = 0x1 /*NIIF_INFO*/ | (ring ? 0u : 0x10u /*NIIF_NOSOUND*/)
            };
            return Shell_NotifyIcon(1 /*NIM_MODIFY*/, ref d);
        }
    }
}
