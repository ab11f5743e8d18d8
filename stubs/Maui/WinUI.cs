// Stand-in for the WinUI surface that 002 uses (Windows App SDK is not served for this machine): the Windows-style
// start (Application.Start → MauiWinUIApplication), the platform window and its AppWindow, WindowNative.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Hosting;
using Microsoft.UI.Windowing;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace WinRT.Interop
{
    public static class WindowNative
    {
        /// <summary>The native window behind the stand-in window: the process's own main window.</summary>
        public static nint GetWindowHandle(object target) =>
            System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
    }
}

namespace Microsoft.UI.Windowing
{
    using Windows.Foundation;

    public class AppWindowPresenter { }

    public enum OverlappedPresenterState { Maximized, Minimized, Restored }

    public sealed class OverlappedPresenter : AppWindowPresenter
    {
        public OverlappedPresenterState State { get; private set; } = OverlappedPresenterState.Restored;
        public void Restore() => State = OverlappedPresenterState.Restored;
        public void Minimize() => State = OverlappedPresenterState.Minimized;
    }

    public sealed class AppWindowClosingEventArgs
    {
        public bool Cancel { get; set; }
    }

    public sealed class AppWindow
    {
        public AppWindowPresenter Presenter { get; } = new OverlappedPresenter();
        public bool IsVisible { get; private set; } = true;

        public event TypedEventHandler<AppWindow, AppWindowClosingEventArgs>? Closing;

        public void Show() => IsVisible = true;
        public void Hide() => IsVisible = false;

        /// <summary>Asks to close; a Closing handler may cancel it. True when the window closes.</summary>
        internal bool RequestClose()
        {
            var e = new AppWindowClosingEventArgs();
            Closing?.Invoke(this, e);
            return !e.Cancel;
        }
    }
}

namespace Microsoft.UI.Xaml
{
    public class Window
    {
        public AppWindow AppWindow { get; } = new();
        public void Activate() => AppWindow.Show();
    }

    public sealed class LaunchActivatedEventArgs { }

    public sealed class ApplicationInitializationCallbackParams { }

    public delegate void ApplicationInitializationCallback(ApplicationInitializationCallbackParams p);

    public class Application
    {
        protected Application() => Current = this;

        public static Application Current { get; private set; } = null!;

        protected virtual void OnLaunched(LaunchActivatedEventArgs args) { }

        internal virtual void Run() { }

        /// <summary>Creates the application through the callback, launches it and runs until it quits.</summary>
        public static void Start(ApplicationInitializationCallback callback)
        {
            callback(new ApplicationInitializationCallbackParams());
            Current.OnLaunched(new LaunchActivatedEventArgs());
            Current.Run();
        }
    }
}

namespace Microsoft.Maui
{
    /// <summary>Builds the MauiApp, opens the application's window and serves its page until the application quits.</summary>
    public abstract class MauiWinUIApplication : Microsoft.UI.Xaml.Application
    {
        private MauiApp? _app;

        protected abstract MauiApp CreateMauiApp();

        public IServiceProvider Services => _app!.Services;

        public IApplication Application { get; private set; } = null!;

        protected override void OnLaunched(Microsoft.UI.Xaml.LaunchActivatedEventArgs args)
        {
            _app = CreateMauiApp();
            var app = (Controls.Application)(Application = Services.GetRequiredService<IApplication>());
            var window = app.OpenWindow();
            app.QuitAction = _app.Stop;
            var view = (window.Page as Controls.ContentPage)?.Content as Microsoft.AspNetCore.Components.WebView.Maui.BlazorWebView
                ?? throw new InvalidOperationException("The window's page holds no BlazorWebView.");
            _app.Serve(view);
            window.Handler = new ElementHandler(new Microsoft.UI.Xaml.Window());
        }

        internal override void Run() => _app?.WaitForShutdown();
    }
}
