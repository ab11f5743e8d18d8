using Microsoft.AspNetCore.Components;
using Sytara.Shared;
using Sytara.UI.Services;

namespace Sytara.UI.Components;

/// <summary>
/// Okno „Przekaż" – wybór rozmów do przekazania wiadomości (Telegram: lista chatów z wyszukiwarką).
/// Wyświetlane, gdy UiState.ForwardMessageId jest ustawione.
/// </summary>
public partial class ForwardDialog : ComponentBase
{
    [Inject] private UiState Ui { get; set; } = null!;
    [Inject] private IChatService Chat { get; set; } = null!;

    private string _q = "";
    /// <summary>
    /// A set, so each destination chat receives the items only once.
    /// </summary>
    private readonly HashSet<string> _selected = new();

    // Rozmowy bez archiwalnych i bez kanałów, których nie administrujemy.
    private IEnumerable<Chat> Filtered => Chat.Chats
        .Where(c => !c.Archived)
        .Where(c => c.Kind != ChatKind.Channel || c.AdminIds.Contains(Chat.CurrentUser?.Id ?? ""))
        .Where(c => string.IsNullOrWhiteSpace(_q) || c.Title.Contains(_q, StringComparison.OrdinalIgnoreCase));

    private void Toggle(string id)
    {
        // Remove returns false when the id is absent, so one call toggles the selection.
        if (!_selected.Remove(id)) _selected.Add(id);
    }

    private void Close()
    {
        // Clearing the id hides the dialog. Notify lets listening components re-render.
        Ui.ForwardMessageId = null;
        Ui.Notify();
    }

    private void Send()
    {
        var src = Ui.ActiveChatId;
        var mid = Ui.ForwardMessageId;
        // If either id is missing, nothing is sent but the dialog still closes.
        if (src != null && mid != null)
        {
            var items = ItemsToForward(src, mid);
            foreach (var dst in _selected)
                foreach (var itemId in items) Chat.ForwardMessage(src, itemId, dst);
        }
        Close();
    }

    /// <summary>Telegram „Forward album": na rozmowę idzie CAŁY album (kolejne zdjęcia
    /// tego samego nadawcy, w tej rozmowie), nie tylko wybrane zdjęcie.</summary>
    private List<string> ItemsToForward(string chatId, string messageId)
    {
        var msg = Chat.GetMessage(chatId, messageId);
        var albumId = msg?.AlbumId;
        // A missing message or one without an album forwards only the requested id.
        if (albumId == null) return new List<string> { messageId };
        return Chat.GetMessages(chatId)
            .Where(x => x.AlbumId == albumId && x.SenderId == msg!.SenderId
                        && !x.Deleted && x.Kind != MessageKind.System)
            .OrderBy(x => x.SentAt).Select(x => x.Id).DefaultIfEmpty(messageId).ToList();
    }

    // Licznik pokazuje realną liczbę wysyłanych wiadomości (album = wszystkie zdjęcia).
    private int ItemCount => Ui.ActiveChatId is { } cid && Ui.ForwardMessageId is { } mid
        ? ItemsToForward(cid, mid).Count : 1;

    private static string KindLabel(Chat c) => c.Kind switch
    {
        ChatKind.Group => "Grupa",
        ChatKind.Channel => "Kanał",
        _ => ""
    };

}
