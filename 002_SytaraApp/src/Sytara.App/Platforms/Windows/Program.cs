using Velopack;

namespace Sytara.App.WinUI;

// Start jak w MAUI na Windows: najpierw Velopack (bez tego UpdateManager nie działa), potem aplikacja z MauiProgram.
public static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        VelopackApp.Build().Run();
        Microsoft.UI.Xaml.Application.Start(_ => new App());
    }
}

public sealed class App : Microsoft.Maui.MauiWinUIApplication
{
    protected override Microsoft.Maui.Hosting.MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();

    protected override void OnLaunched(Microsoft.UI.Xaml.LaunchActivatedEventArgs args)
    {
        base.OnLaunched(args);
        // Ikona w zasobniku tam, gdzie system ją ma.
        if (OperatingSystem.IsWindows() &&
            Microsoft.Maui.Controls.Application.Current?.Windows[0].Handler?.PlatformView is Microsoft.UI.Xaml.Window window)
            TrayIcon.Attach(window);
    }
}
