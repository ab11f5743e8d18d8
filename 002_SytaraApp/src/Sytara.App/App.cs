/*
 * Builds the app window around MainPage, sets its opening and minimum size, and keeps
 * NativeBridge.IsForeground in step with the window's lifecycle events.
 */
using Sytara.App.Services;

namespace Sytara.App;

// Activated/Resumed → foreground = true; Deactivated/Stopped → foreground = false.
public sealed class App : Microsoft.Maui.Controls.Application
{
    protected override Microsoft.Maui.Controls.Window CreateWindow(
        Microsoft.Maui.IActivationState? activationState)
    {
        var window = new Microsoft.Maui.Controls.Window(new MainPage())
        {
            Title = "SYTARA"
        };
        window.Activated += (_, _) => NativeBridge.IsForeground = true;
        window.Resumed += (_, _) => NativeBridge.IsForeground = true;
        window.Deactivated += (_, _) => NativeBridge.IsForeground = false;
        window.Stopped += (_, _) => NativeBridge.IsForeground = false;
        // The window cannot be resized below 380 by 560 and opens at 1280 by 820.
        window.MinimumWidth = 380;
        window.MinimumHeight = 560;
        window.Width = 1280;
        window.Height = 820;
        return window;
    }
}
