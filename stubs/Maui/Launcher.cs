// Stand-in for Microsoft.Maui.ApplicationModel.Launcher (Essentials' net10.0 build only throws here): opens an address
// in the system's browser.
using System.Diagnostics;

namespace Microsoft.Maui.ApplicationModel;

public interface ILauncher
{
    Task<bool> OpenAsync(Uri uri);
}

/// <summary>Opens an address in the system's browser.</summary>
public static class Launcher
{
    public static ILauncher Default { get; } = new ShellLauncher();

    private sealed class ShellLauncher : ILauncher
    {
        public Task<bool> OpenAsync(Uri uri)
        {
            try { using var p = Process.Start(new ProcessStartInfo(uri.ToString()) { UseShellExecute = true }); return Task.FromResult(true); }
            catch (Exception ex) { Console.WriteLine($"Launcher: {uri} — {ex.Message}"); return Task.FromResult(false); }
        }
    }
}
