namespace Sytara.App.Services;

/// <summary>Powiadomienia systemowe hosta: tytuł, treść, znacznik (deduplikacja), rozmowa, ikona, dzwonek.</summary>
public interface INativeNotifier
{
    bool Show(string title, string body, string tag, string chatId, string? icon, bool ring);
}

public static class PlatformNotifier
{
    /// <summary>Powiadamiacz tego systemu; null, gdy go nie ma (powiadamia wtedy strona).</summary>
    public static INativeNotifier? Create() => OperatingSystem.IsWindows() ? new TrayBalloonNotifier() : null;

    /// <summary>Dymek ikony SYTARA w zasobniku (TrayIcon).</summary>
    private sealed class TrayBalloonNotifier : INativeNotifier
    {
        public bool Show(string title, string body, string tag, string chatId, string? icon, bool ring) =>
            WinUI.TrayIcon.ShowBalloon(title, body, ring);
    }
}
