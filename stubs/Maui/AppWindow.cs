// Stand-in for Microsoft.UI.Windowing (Windows App SDK is not served for this machine): the platform window's AppWindow
// and its presenter, as TrayIcon uses them.
using Windows.Foundation;

namespace Microsoft.UI.Windowing;

public class AppWindowPresenter { }

public enum OverlappedPresenterState { Minimized, Restored }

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

#pragma warning disable CS0067 // a browser tab cannot be kept from closing: nothing raises Closing here
    public event TypedEventHandler<AppWindow, AppWindowClosingEventArgs>? Closing;
#pragma warning restore CS0067

    public void Show() { }
    public void Hide() { }
}
