// Stand-in for WinRT.Interop.WindowNative (CsWinRT's Windows App SDK interop is not served for this machine).
namespace WinRT.Interop;

public static class WindowNative
{
    /// <summary>The native window behind the stand-in window: the process's own main window.</summary>
    public static nint GetWindowHandle(object target) =>
        System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
}
