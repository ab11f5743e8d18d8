using System.Text.Json;
using Microsoft.JSInterop;

namespace Sytara.UI.Services;

/// <summary>Zapamiętuje ostatnio otwarty ekran (sekcję nawigacji, panel, otwartą rozmowę i sekcję panelu
/// administratora) między odświeżeniami strony (localStorage).</summary>
public sealed class ViewPersistence
{
    private const string Key = "sytara.lastView";
    private readonly IJSRuntime _js;
    private string? _saved;

    /// <summary>Link zaproszenia otwarty przed zalogowaniem – dołączenie po logowaniu.</summary>
    public static string? PendingJoinLink { get; set; }

    /// <summary>Czy próba przywrócenia już się odbyła (zapis działa dopiero po niej).</summary>
    public bool Restored { get; private set; }

    public ViewPersistence(IJSRuntime js) { _js = js; }

    /// <summary>Przywraca poprzedni zrzut widoku (jednorazowo).</summary>
    public async Task RestoreAsync(UiState ui, IChatService chat)
    {
        if (Restored) return;
        // Marked before the await, so restore runs once even if the read fails; SaveAsync writes
        // nothing until this point, so startup defaults cannot replace the stored view.
        Restored = true;
        try
        {
            // Keeping the stored JSON lets an unchanged first save skip the write.
            var json = _saved = await _js.InvokeAsync<string?>("localStorage.getItem", Key);
            if (string.IsNullOrEmpty(json)) return;
            var snap = JsonSerializer.Deserialize<Snapshot>(json);
            if (snap is null) return;
            if (!string.IsNullOrEmpty(snap.A)) ui.AdminSection = snap.A;
            if (Enum.TryParse<NavSection>(snap.S, out var section))
                // Panel administratora jest ukryty dla zwykłych użytkowników – nie wracać do niego.
                if (section != NavSection.Admin || chat.CurrentUser?.Role == Sytara.Shared.UserRole.Admin)
                    ui.ShowSection(section);
            // Only these settings panels are restored; any other stored panel leaves the current
            // one.
            if (Enum.TryParse<LeftPanel>(snap.L, out var panel) && panel is
                    LeftPanel.Security or LeftPanel.ChatSettings or LeftPanel.Design or LeftPanel.Sounds)
                ui.ShowLeft(panel);
            // otwarta rozmowa przywracana wyłącznie gdy nadal istnieje
            if (!string.IsNullOrEmpty(snap.C) && chat.GetChat(snap.C) != null)
                ui.OpenChat(snap.C);
        }
        catch { }
    }

    public async Task SaveAsync(UiState ui)
    {
        if (!Restored) return;
        var snap = new Snapshot(ui.Section.ToString(), ui.LeftPanel.ToString(), ui.ActiveChatId, ui.AdminSection);
        var json = JsonSerializer.Serialize(snap);
        if (json == _saved) return;
        // Updated before the write, so a failed write is not repeated until the view changes.
        _saved = json;
        try { await _js.InvokeVoidAsync("localStorage.setItem", Key, json); }
        catch { /* tryb prywatny itd. – pomijamy cicho */ }
    }

    /// <summary>
    /// Property names are the stored JSON keys; renaming them makes older snapshots lose those
    /// fields.
    /// </summary>
    private sealed record Snapshot(string? S, string? L, string? C, string? A);
}
