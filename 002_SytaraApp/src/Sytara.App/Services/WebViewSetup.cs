using Microsoft.AspNetCore.Components.WebView;

namespace Sytara.App.Services;

/// <summary>
/// Ustawienia widoku przed i po starcie. Profil WebView2 wskazuje już WEBVIEW2_USER_DATA_FOLDER (MauiProgram),
/// a strona hosta (wwwroot/index.html) niesie sytaraPush przez NativeBridge: tu nie zostaje nic do ustawienia.
/// </summary>
public static class WebViewSetup
{
    public static void Initializing(BlazorWebViewInitializingEventArgs e) { }

    public static void Initialized(BlazorWebViewInitializedEventArgs e) { }
}
