// Stand-in for Microsoft.Maui.Controls (MAUI is not served for this machine): the application, its window and pages,
// as 002 uses them. The window stands for the browser tab that shows the page: its visibility raises Activated/Deactivated.
using Microsoft.JSInterop;
using Microsoft.Maui.Graphics;

namespace Microsoft.Maui.Controls;

public class Application : IApplication
{
    private readonly List<Window> _windows = [];

    public Application() => Current = this;

    public static Application? Current { get; private set; }

    public IReadOnlyList<Window> Windows => _windows;

    internal Action? QuitAction { get; set; }

    protected virtual Window CreateWindow(IActivationState? activationState) =>
        throw new NotImplementedException("Application.CreateWindow");

    public void Quit() => QuitAction?.Invoke();

    internal Window OpenWindow()
    {
        var window = CreateWindow(null);
        _windows.Add(window);
        return window;
    }

    /// <summary>The page's visibility in the browser, reported by the stand-in host page.</summary>
    [JSInvokable("OnVisibility")]
    public static void OnVisibility(bool visible)
    {
        foreach (var w in Current?.Windows ?? []) w.SetActive(visible);
    }
}

public class Window
{
    public Window(Page page) => Page = page;

    public Page? Page { get; set; }
    public string? Title { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
    public double MinimumWidth { get; set; }
    public double MinimumHeight { get; set; }
    public IElementHandler? Handler { get; internal set; }

    public event EventHandler? Activated;
    public event EventHandler? Deactivated;
    public event EventHandler? Resumed;
    public event EventHandler? Stopped;

    internal void SetActive(bool active)
    {
        if (active) { Resumed?.Invoke(this, EventArgs.Empty); Activated?.Invoke(this, EventArgs.Empty); }
        else { Deactivated?.Invoke(this, EventArgs.Empty); Stopped?.Invoke(this, EventArgs.Empty); }
    }
}

public class VisualElement
{
    public Color? BackgroundColor { get; set; }
}

public class View : VisualElement { }

public class Page : VisualElement
{
    protected virtual bool OnBackButtonPressed() => false;
}

public class ContentPage : Page
{
    public View? Content { get; set; }
}
