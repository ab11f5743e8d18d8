using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using Sytara.UI.Services;

namespace Sytara.App.Services;

/// <summary>Łącznik natywnego hosta z interfejsem: stan okna, powiadomienia systemowe, krok wstecz.</summary>
public static class NativeBridge
{
    private static IServiceProvider? _services;
    private static Func<Func<Task>, Task>? _dispatch;

    public static INativeNotifier? Notifier { get; set; }

    /// <summary>Okno na pierwszym planie; strona pyta o to przez sytaraPush.isHidden.</summary>
    public static bool IsForeground { get; set; } = true;

    /// <summary>Usługi strony i jej dyspozytor; każde przeładowanie strony zastępuje poprzednie.</summary>
    public static void Attach(IServiceProvider services, Func<Func<Task>, Task> dispatch)
    {
        _services = services;
        _dispatch = dispatch;
    }

    /// <summary>Jeden krok wstecz: kontakt, panel informacji, otwarta rozmowa, panel boczny, sekcja. False, gdy nie ma dokąd.</summary>
    public static async Task<bool> HandleBackAsync()
    {
        if (_dispatch is null || _services?.GetService<UiState>() is not { } ui) return false;
        var handled = false;
        await _dispatch(() => { handled = Back(ui); return Task.CompletedTask; });
        return handled;
    }

    private static bool Back(UiState ui)
    {
        if (ContactNav.UserId is not null) ContactNav.Close();
        else if (ui.InfoPanelOpen) ui.CloseInfo();
        else if (ui.ActiveChatId is not null) ui.OpenChat(null!);
        else if (ui.LeftPanel != LeftPanel.Chats) ui.ShowLeft(LeftPanel.Chats);
        else if (ui.Section != NavSection.Chats) ui.ShowSection(NavSection.Chats);
        else return false;
        return true;
    }

    [JSInvokable("IsHidden")]
    public static bool IsHidden() => !IsForeground;

    /// <summary>Powiadomienie systemowe; false, gdy system go nie pokazał (strona pokazuje je sama).</summary>
    [JSInvokable("Notify")]
    public static bool Notify(string title, string body, string tag, string chatId, string? icon, bool ring) =>
        Notifier?.Show(title, body, tag, chatId, icon, ring) ?? false;
}
