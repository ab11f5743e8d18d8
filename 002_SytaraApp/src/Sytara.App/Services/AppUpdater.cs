/*
 * Reads the update manifest from AppConfig's address, which can be an http(s) URL or a local file
 * URI. It compares the manifest version with the current one and hands installation to
 * WindowsUpdater. CheckAsync must run first and return an update, because it stores the manifest
 * that ApplyAsync then uses. ApplyAsync uses that stored manifest whatever AppUpdateInfo it is
 * given.
 */
using System.Reflection;
using System.Text.Json;
using Sytara.App.WinUI;
using Sytara.UI.Services;
using Velopack;

namespace Sytara.App.Services;

/// <summary>Manifest aktualizacji: wersja, opis zmian i źródło Velopacka dla Windows.</summary>
public sealed class UpdateManifest
{
    public string Version { get; set; } = "";
    public string Notes { get; set; } = "";
    public WindowsRelease Windows { get; set; } = new();

    public sealed class WindowsRelease
    {
        public string Feed { get; set; } = "";
        public string? Setup { get; set; }
    }
}

/// <summary>Sprawdza manifest aktualizacji i przekazuje instalację do WindowsUpdater (Velopack).</summary>
public sealed class AppUpdater(AppConfig config) : IAppUpdater
{
    private static readonly HttpClient Http = new();
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private UpdateManifest? _manifest;

    public bool IsSupported => true;

    /// <summary>
    /// The version reported by WindowsUpdater wins. When it is null, the assembly's informational
    /// version is used instead.
    /// </summary>
    public string CurrentVersion => WindowsUpdater.InstalledVersion
        ?? typeof(AppUpdater).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()!.InformationalVersion;

    public async Task<AppUpdateInfo?> CheckAsync(CancellationToken ct = default)
    {
        var uri = new Uri(config.UpdateManifestUrl);
        var json = uri.IsFile ? await File.ReadAllTextAsync(uri.LocalPath, ct) : await Http.GetStringAsync(uri, ct);
        var m = JsonSerializer.Deserialize<UpdateManifest>(json, Json)!;
        // Only a strictly newer version is reported; an equal or older one returns null and leaves
        // any previously stored manifest unchanged. Read and network errors are not caught here.
        if (SemanticVersion.Parse(m.Version) <= SemanticVersion.Parse(CurrentVersion)) return null;
        _manifest = m;
        return new AppUpdateInfo(m.Version, m.Notes);
    }

    public Task ApplyAsync(AppUpdateInfo update, IProgress<int> progress, CancellationToken ct = default) =>
        WindowsUpdater.ApplyAsync(_manifest!, progress, ct);
}
