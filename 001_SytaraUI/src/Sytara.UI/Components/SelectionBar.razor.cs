/*
 * Blazor code-behind for a toolbar that acts on the messages selected in one chat. Msgs turns the
 * selected ids into that chat's live, non-deleted, non-poll messages in send order, and the
 * permission properties are recomputed from the chat service on each read. Star, delete and
 * forward end by invoking OnCancel, so the parent can leave selection mode.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Sytara.Shared;
using Sytara.UI.Services;

namespace Sytara.UI.Components;

public partial class SelectionBar
{
    [Parameter] [EditorRequired] public string ChatId { get; set; } = "";
    [Parameter] [EditorRequired] public IReadOnlyCollection<string> Selected { get; set; } = Array.Empty<string>();
    [Parameter] public EventCallback OnCancel { get; set; }

    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private IChatService Chat { get; set; } = default!;

    /// <summary>
    /// Deleted messages and polls drop out here, so Msgs.Count can be lower than the Selected.Count
    /// that CountText shows.
    /// </summary>
    private List<Message> Msgs => Chat.GetMessages(ChatId)
        .Where(m => Selected.Contains(m.Id) && !m.Deleted && m.Kind != MessageKind.Poll)
        .OrderBy(m => m.SentAt).ToList();
    private string CountText => Selected.Count switch { 0 => "Zaznacz wiadomości", 1 => "Zaznaczono 1 wiadomość", _ => $"Zaznaczono {Selected.Count} wiadomości" };
    private bool AllStarred => Msgs.Count > 0 && Msgs.All(m => m.Starred);
    private bool IsAdmin
    {
        get
        {
            var u = Chat.CurrentUser;
            if (u == null) return false;
            // Global admins always pass; anyone else needs to be in the chat's AdminIds, and a
            // missing chat counts as not admin.
            return u.Role == UserRole.Admin || (Chat.GetChat(ChatId)?.AdminIds.Contains(u.Id) ?? false);
        }
    }
    private bool CanDelete => Msgs.Count > 0
        && (IsAdmin || Msgs.All(m => m.SenderId == Chat.CurrentUser?.Id));
    private IEnumerable<Chat> Targets => Chat.Chats
        .Where(c => !c.Archived)
        .Where(c => c.Kind != ChatKind.Announcement || c.AdminIds.Contains(Chat.CurrentUser?.Id ?? ""))
        .Where(c => string.IsNullOrWhiteSpace(_q) || c.Title.Contains(_q.Trim(), StringComparison.OrdinalIgnoreCase));

    // ----- actions -----

    private Task Cancel() => OnCancel.InvokeAsync();

    private async Task Copy()
    {
        var lines = Msgs.Select(m =>
        {
            var who = Chat.GetUser(m.SenderId)?.DisplayName ?? "";
            var what = !string.IsNullOrEmpty(m.Text) && m.Kind == MessageKind.Text
                ? m.Text : MessageBubble.Preview(m);
            return $"[{m.SentAt.LocalDateTime:dd.MM.yyyy HH:mm}] {who}: {what}";
        });
        try
        {
            // Any failure in the clipboard call is caught, and the failure toast is shown instead.
            await JS.InvokeVoidAsync("navigator.clipboard.writeText", string.Join("\n", lines));
            await Toast("Skopiowano");
        }
        catch { await Toast("Nie udało się skopiować"); }
    }

    private async Task Star()
    {
        var unstar = AllStarred;
        // With a mix such as 2 starred and 1 unstarred, only the unstarred one is toggled, so all
        // 3 end up starred.
        foreach (var m in Msgs.Where(m => m.Starred == unstar))
            Chat.ToggleStar(ChatId, m.Id);
        await Cancel();
    }

    private async Task Delete()
    {
        _confirm = false;
        foreach (var m in Msgs) Chat.DeleteMessage(ChatId, m.Id);
        await Cancel();
    }

    private async Task Forward()
    {
        var ids = Msgs.Select(m => m.Id).ToList();
        // Every message goes to every target, so 2 messages and 3 chats make 6 calls.
        foreach (var t in _to)
            foreach (var id in ids) Chat.ForwardMessage(ChatId, id, t);
        _forward = false;
        await Cancel();
    }

    private async Task Toast(string t)
    {
        _toast = t;
        StateHasChanged();
        // The toast text shows for 1.6 seconds before it is cleared and the view re-rendered.
        await Task.Delay(1600);
        _toast = null;
        StateHasChanged();
    }
}
