/*
 * Holds the client's navigation state: active chat, left panel, section, info panel, theme, and
 * the message being replied to, edited or forwarded. The state-changing methods raise Changed
 * through Notify. Properties with public setters do not notify, so callers must call Notify
 * themselves. The manual order of chat lists is also kept here and saved in localStorage.
 */
using Microsoft.JSInterop;

namespace Sytara.UI.Services;

public sealed class UiState
{
    public string? ActiveChatId { get; private set; }
    public string? ReplyToMessageId { get; set; }
    public string? EditingMessageId { get; set; }
    public string? ForwardMessageId { get; set; }
    public LeftPanel LeftPanel { get; private set; }
    public NavSection Section { get; private set; }
    public bool InfoPanelOpen { get; private set; }
    public bool DarkMode { get; private set; }
    /// <summary>Ostatnio otwarta sekcja w panelu administratora.</summary>
    public string? AdminSection { get; set; }
    /// <summary>Lista otwarta w widoku „Rozmowy”.</summary>
    public string? ListsViewId { get; set; }

    /// <summary>Listy w ręcznej kolejności (trwałej w przeglądarce); nieuporządkowane idą za nimi.</summary>
    public List<Sytara.Shared.ChatFolder> OrderLists(IEnumerable<Sytara.Shared.ChatFolder> lists) =>
        lists.Select((l, i) => (l, i)).OrderBy(x => ListOrder.IndexOf(x.l.Id) is var p && p < 0 ? int.MaxValue : p).ThenBy(x => x.i).Select(x => x.l).ToList();

    /// <summary>
    /// Makes LoadListOrderAsync run only once per instance.
    /// </summary>
    private bool _listOrderLoaded;
    /// <summary>Aktywny filtr rozmów między kartami: all | unread | groups.</summary>
    public string ChatFilter { get; set; } = "all";
    /// <summary>Ręczna kolejność list.</summary>
    public List<string> ListOrder { get; private set; } = new();
    private const string ListOrderKey = "sytara.listOrder";

    public async Task LoadListOrderAsync(Microsoft.JSInterop.IJSRuntime js)
    {
        // The flag is set before the read, so a failed or empty read is not retried.
        if (_listOrderLoaded) return;
        _listOrderLoaded = true;
        try
        {
            var raw = await js.InvokeAsync<string>("localStorage.getItem", ListOrderKey);
            // An empty value, or JSON that deserializes to null, leaves the current order in
            // place; otherwise the whole list is replaced.
            if (!string.IsNullOrEmpty(raw) && System.Text.Json.JsonSerializer.Deserialize<List<string>>(raw) is { } o)
            { ListOrder = o; Notify(); }
        }
        catch { }
    }

    public async Task SetListOrderAsync(Microsoft.JSInterop.IJSRuntime js, IEnumerable<string> ids)
    {
        // The in-memory order and listeners are updated before the write, so the UI reflects the
        // new order even when storage fails.
        ListOrder = ids.ToList();
        Notify();
        try { await js.InvokeVoidAsync("localStorage.setItem", ListOrderKey, System.Text.Json.JsonSerializer.Serialize(ListOrder)); }
        catch { }
    }

    public event Action? Changed;

    /// <summary>
    /// Reply, edit and info state from the previous chat are cleared; ForwardMessageId is kept.
    /// </summary>
    public void OpenChat(string chatId)
    {
        ActiveChatId = chatId;
        ReplyToMessageId = null;
        EditingMessageId = null;
        InfoPanelOpen = false;
        Notify();
    }

    public void ShowLeft(LeftPanel panel) { LeftPanel = panel; Notify(); }

    public void ShowSection(NavSection section)
    {
        Section = section;
        // Returning to Chats also resets the left panel to the chat list; other sections leave it
        // unchanged.
        if (section == NavSection.Chats) LeftPanel = LeftPanel.Chats;
        Notify();
    }

    public void ToggleInfo() { InfoPanelOpen = !InfoPanelOpen; Notify(); }
    public void CloseInfo() { InfoPanelOpen = false; Notify(); }
    public void SetDark(bool dark) { DarkMode = dark; Notify(); }
    public void Notify() => Changed?.Invoke();
}
