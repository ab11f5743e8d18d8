// Stand-in for Microsoft.UI.Xaml (Windows App SDK is not served for this machine): Application.Start, the Windows-style
// start, and the platform window.
using Microsoft.UI.Windowing;

namespace Microsoft.UI.Xaml;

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

    /// <summary>
    /// Does nothing unless overridden; WinUI's Application.Start instead runs the message loop
    /// until the app exits.
    /// </summary>
    internal virtual void Run() { }

    /// <summary>Creates the application through the callback, launches it and runs until it quits.</summary>
    public static void Start(ApplicationInitializationCallback callback)
    {
        callback(new ApplicationInitializationCallbackParams());
        Current.OnLaunched(new LaunchActivatedEventArgs());
        Current.Run();
    }
}
