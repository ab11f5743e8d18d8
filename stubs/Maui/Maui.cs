// Stand-in for Microsoft.Maui (MAUI is not served for this machine): the application interfaces, the element handler
// and MauiWinUIApplication, the Windows-style start that builds the MauiApp and serves its window's page.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Hosting;

namespace Microsoft.Maui;

public interface IActivationState { }

public interface IApplication { }

public interface IElementHandler
{
    object? PlatformView { get; }
}

internal sealed class ElementHandler(object platformView) : IElementHandler
{
    public object? PlatformView { get; } = platformView;
}

/// <summary>Builds the MauiApp, opens the application's window and serves its page until the application quits.</summary>
public abstract class MauiWinUIApplication : Microsoft.UI.Xaml.Application
{
    private MauiApp? _app;

    protected abstract MauiApp CreateMauiApp();

    public IServiceProvider Services => _app!.Services;

    protected override void OnLaunched(Microsoft.UI.Xaml.LaunchActivatedEventArgs args)
    {
        _app = CreateMauiApp();
        var app = (Controls.Application)Services.GetRequiredService<IApplication>();
        var window = app.OpenWindow();
        app.QuitAction = _app.Stop;
        var view = (window.Page as Controls.ContentPage)?.Content as Microsoft.AspNetCore.Components.WebView.Maui.BlazorWebView
            ?? throw new InvalidOperationException("The window's page holds no BlazorWebView.");
        _app.Serve(view);
        window.Handler = new ElementHandler(new Microsoft.UI.Xaml.Window());
    }

    internal override void Run() => _app?.WaitForShutdown();
}
