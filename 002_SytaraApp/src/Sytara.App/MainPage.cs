using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.WebView.Maui;
using Sytara.App.Services;

namespace Sytara.App;

// The Blazor hybrid page: the host page (wwwroot/index.html) is the single
// <html> root, and components boot through <BlazorWebView>.
public sealed class MainPage : Microsoft.Maui.Controls.ContentPage
{
    public MainPage()
    {
        // Page background, also shown behind the BlazorWebView.
        BackgroundColor = Microsoft.Maui.Graphics.Color.FromArgb("#1B2A3D");

        var web = new BlazorWebView { HostPage = "wwwroot/index.html" };
        web.RootComponents.Add(new RootComponent
        {
            Selector = "#app",
            ComponentType = typeof(Components.MauiRoot)
        });
        // "head::after" makes HeadOutlet render after the existing head content.
        web.RootComponents.Add(new RootComponent
        {
            Selector = "head::after",
            ComponentType = typeof(HeadOutlet)
        });
        web.BlazorWebViewInitializing += (_, e) => WebViewSetup.Initializing(e);
        web.BlazorWebViewInitialized += (_, e) => WebViewSetup.Initialized(e);
        Content = web;
    }

    // The back button is always consumed here and handed to the native bridge.
    protected override bool OnBackButtonPressed()
    {
        // Not awaited, because the override must return synchronously. BackAsync catches its own
        // exceptions, so none escape the discarded task.
        BackAsync();
        return true;
    }

    private static async System.Threading.Tasks.Task BackAsync()
    {
        try { await NativeBridge.HandleBackAsync(); }
        catch { }
    }
}
