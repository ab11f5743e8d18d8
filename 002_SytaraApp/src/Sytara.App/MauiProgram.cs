using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls.Hosting;
using Microsoft.Maui.Hosting;
using Sytara.App.Services;
using Sytara.UI.Services;

namespace Sytara.App;

public static class MauiProgram
{
    public static Microsoft.Maui.Hosting.MauiApp CreateMauiApp()
    {
        var builder = Microsoft.Maui.Hosting.MauiApp.CreateBuilder();
        builder
            .UseMauiApp<App>();

        builder.Services.AddMauiBlazorWebView();

        // WebView2 user data lives in the app's data directory; set before any
        // WebView is created.
        var webDir = System.IO.Path.Combine(AppConfig.DataDirectory, "WebView2");
        // CreateDirectory does nothing when the folder exists, so repeat launches pass.
        System.IO.Directory.CreateDirectory(webDir);
        // Process-scoped only; the variable is gone when the app exits.
        System.Environment.SetEnvironmentVariable("WEBVIEW2_USER_DATA_FOLDER", webDir);

        // One configuration for the shared Blazor client (Sytara.UI) — see AppConfig.
        var config = AppConfig.Load();
        // The same instance feeds AddSytaraClient, so injected config always matches the client's
        // base URL and backend.
        builder.Services.AddSingleton(config);
        builder.Services.AddSingleton<IAppUpdater, AppUpdater>();
        builder.Services.AddSytaraClient(config.ApiBaseUrl, config.Backend);

        NativeBridge.Notifier = PlatformNotifier.Create();

        return builder.Build();
    }
}
