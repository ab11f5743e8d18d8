/*
 * Wraps Velopack updates. InstalledVersion reports the version only for a Velopack install.
 * ApplyAsync opens the setup installer when the app is not a Velopack install; otherwise it checks
 * the manifest's feed, downloads with progress, and restarts into the new release. Progress ends
 * at 100 both when no update exists and after a download completes.
 */
using Velopack;
using Velopack.Sources;
using Sytara.App.Services;

namespace Sytara.App.WinUI;

// Aktualizacja aplikacji przez Velopack.
internal static class WindowsUpdater
{
    /// Wersja zainstalowana przez Velopack; null, gdy to nie jest instalacja Velopacka.
    public static string? InstalledVersion
    {
        get
        {
            var src = new SimpleWebSource("https://sytara.example/download/windows/");
            var mgr = new UpdateManager(src);
            return mgr.IsInstalled ? mgr.CurrentVersion?.ToString() : null;
        }
    }

    public static async Task ApplyAsync(UpdateManifest m, IProgress<int> progress, CancellationToken ct)
    {
        var src = new SimpleWebSource(m.Windows.Feed);
        var mgr = new UpdateManager(src);

        // Bez instalacji Velopacka otwieramy instalator.
        if (!mgr.IsInstalled)
        {
            // Trimming first avoids a double slash: a feed ending in "x/" gives
            // "x/SYTARA-win-Setup.exe".
            var setup = m.Windows.Setup ?? m.Windows.Feed.TrimEnd('/') + "/SYTARA-win-Setup.exe";
            await Microsoft.Maui.ApplicationModel.Launcher.Default.OpenAsync(new Uri(setup));
            return;
        }

        var info = await mgr.CheckForUpdatesAsync();
        // A null result means no newer release; reporting 100 still completes the progress.
        if (info is null) { progress.Report(100); return; }

        await mgr.DownloadUpdatesAsync(info, p => progress.Report(p), ct);
        progress.Report(100);
        // Applies the downloaded full release and restarts the app.
        mgr.ApplyUpdatesAndRestart(info.TargetFullRelease);
    }
}
