// Stand-in for Microsoft.UI.Windowing (Windows App SDK is not served for this machine): the platform window's AppWindow
// and its presenter, as TrayIcon uses them.
using Windows.Foundation;

namespace Microsoft.UI.Windowing;

public class AppWindowPresenter { }

public enum OverlappedPresenterState { Maximized, Minimized, Restored }

public sealed class OverlappedPresenter : AppWindowPresenter
{
    public OverlappedPresenterState State { get; private set; } = OverlappedPresenterState.Restored;
    public void Restore() => State = OverlappedPresenterState.Restored;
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
}
