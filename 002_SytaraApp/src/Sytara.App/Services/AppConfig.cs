using System.Text.Json;

namespace Sytara.App.Services;

/// <summary>Ustawienia klienta z pliku appconfig.json obok programu: backend, serwer organizacji, manifest aktualizacji.</summary>
public sealed class AppConfig
{
    public const string FileName = "appconfig.json";

    /// <summary>Dane użytkownika (profil WebView2, znacznik wskazówki zasobnika); poza katalogiem instalacji Velopacka.</summary>
    public static string DataDirectory { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SYTARA Data");

    /// <summary>"api" (serwer organizacji) albo "mock" (tryb demonstracyjny bez serwera).</summary>
    public string Backend { get; set; } = "api";

    public string ApiBaseUrl { get; set; } = "http://localhost:5181";

    /// <summary>Adres manifestu aktualizacji (http(s) albo plik lokalny).</summary>
    public string UpdateManifestUrl { get; set; } = "https://sytara.example/download/manifest.json";

    public static AppConfig Load()
    {
        var path = Path.Combine(AppContext.BaseDirectory, FileName);
        return File.Exists(path)
            ? JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(path), new JsonSerializerOptions(JsonSerializerDefaults.Web)) ?? new()
            : new();
    }
}
