/*
 * Lists every starred, non-deleted message from all chats, newest first, under a back button that
 * returns the left panel to the chat list. Entries are rebuilt from IChatService on each render
 * through Items. The panel re-renders whenever the service raises Changed; it subscribes in
 * OnInitialized and unsubscribes in Dispose. Clicking an entry opens its chat through UiState and
 * then, after a short pause, asks the JS helper to scroll the message into view.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Sytara.Shared;
using Sytara.UI.Services;

namespace Sytara.UI.Components;

/// <summary>Lista wiadomości oznaczonych gwiazdką we wszystkich czatach. Klik → otwiera czat i przewija do wiadomości.</summary>
public class StarredPanel : ComponentBase, IDisposable
{
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private UiState Ui { get; set; } = null!;
    [Inject] private IChatService Chat { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "sp v-slide-in");
        builder.OpenElement(2, "header");
        builder.AddAttribute(3, "class", "v-panel-header");
        builder.OpenElement(4, "button");
        builder.AddAttribute(5, "class", "v-icon-btn");
        builder.AddAttribute(6, "title", "Wstecz");
        builder.AddAttribute(7, "aria-label", "Wstecz");
        builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Ui.ShowLeft(LeftPanel.Chats)));
        builder.OpenComponent<Icon>(9);
        builder.AddComponentParameter(10, "Name", "back");
        builder.AddComponentParameter(11, "Size", 22);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(12, "<h2>Oznaczone gwiazdką</h2>");
        builder.CloseElement();
        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "sp-body v-scroll");
        // Items is evaluated again below for the empty-state check, so all chats' messages are
        // walked twice per render.
        foreach (var (chat, message) in Items())
        {
            var sender = Chat.GetUser(message.SenderId);
            builder.OpenElement(15, "button");
            builder.AddAttribute(16, "class", "v-card sr");
            builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Open(chat.Id, message.Id)));
            builder.AddAttribute(18, "title", "Przejdź do wiadomości");
            // Keying by message id lets the renderer match entries by message rather than by
            // position when the starred set or its order changes.
            builder.SetKey(message.Id);
            builder.OpenElement(19, "span");
            builder.AddAttribute(20, "class", "sr-head");
            // GetUser can return null. In that case no avatar is drawn, and the name below becomes
            // null, which renders as nothing.
            if (sender is not null)
            {
                builder.OpenComponent<Avatar>(21);
                builder.AddComponentParameter(22, "User", sender);
                builder.AddComponentParameter(23, "Size", 28);
                builder.CloseComponent();
            }
            builder.OpenElement(24, "span");
            builder.AddAttribute(25, "class", "sr-who");
            // Messages from the current user are labelled "Ty". Because the comparison uses
            // CurrentUser?.Id, a missing current user does not throw.
            builder.AddContent(26, message.SenderId == Chat.CurrentUser?.Id ? "Ty" : sender?.DisplayName);
            builder.AddContent(27, " ");
            builder.OpenComponent<Icon>(28);
            builder.AddComponentParameter(29, "Name", "chevron-right");
            builder.AddComponentParameter(30, "Size", 14);
            builder.CloseComponent();
            builder.AddContent(31, " ");
            builder.AddContent(32, chat.Title);
            builder.CloseElement();
            builder.OpenElement(33, "span");
            builder.AddAttribute(34, "class", "sr-time");
            builder.AddContent(35, Format.ChatTime(message.SentAt));
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(36, "span");
            builder.AddAttribute(37, "class", "sr-text");
            var kindIcon = ChatListItem.KindIcon(message);
            // When KindIcon yields null, only the preview text is shown before the star.
            if (kindIcon != null)
            {
                builder.OpenComponent<Icon>(38);
                builder.AddComponentParameter(39, "Name", kindIcon);
                builder.AddComponentParameter(40, "Size", 15);
                builder.CloseComponent();
            }
            builder.AddContent(41, ChatListItem.PreviewText(message, 1));
            builder.OpenComponent<Icon>(42);
            builder.AddComponentParameter(43, "Name", "star");
            builder.AddComponentParameter(44, "Size", 14);
            builder.AddComponentParameter(45, "Class", "sr-star");
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
        }
        if (!Items().Any())
        {
            builder.OpenElement(46, "div");
            builder.AddAttribute(47, "class", "v-empty");
            builder.OpenComponent<Icon>(48);
            builder.AddComponentParameter(49, "Name", "star");
            builder.AddComponentParameter(50, "Size", 36);
            builder.CloseComponent();
            builder.AddMarkupContent(51, "<p>Brak wiadomości oznaczonych gwiazdką.<br>Oznacz ważne wiadomości, aby szybko do nich wrócić.</p>");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    protected override void OnInitialized()
        => Chat.Changed += Refresh;

    /// <summary>
    /// StateHasChanged goes through InvokeAsync so that a Changed event raised outside the
    /// renderer's synchronization context still re-renders correctly.
    /// </summary>
    private void Refresh() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Without this unsubscription, the service would keep a reference to the disposed panel and
    /// keep calling Refresh on it.
    /// </summary>
    public void Dispose() => Chat.Changed -= Refresh;

    /// <summary>
    /// Flattens each chat's messages into (chat, message) pairs, keeps those that are starred and
    /// not deleted, and sorts them by SentAt descending. The sort is stable, so equal timestamps
    /// keep chat order and then message order. ToList takes a fresh snapshot on each call.
    /// </summary>
    private IEnumerable<(Sytara.Shared.Chat Chat, Message Message)> Items()
        => Chat.Chats
            .SelectMany(c => Chat.GetMessages(c.Id).Where(m => m.Starred && !m.Deleted).Select(m => (Chat: c, Message: m)))
            .OrderByDescending(x => x.Message.SentAt)
            .ToList();

    /// <summary>Otwiera czat i przewija do oznaczonej wiadomości.</summary>
    private async Task Open(string chatId, string messageId)
    {
        // Switching the left panel to the chat list first means the opened chat is shown instead
        // of this starred view.
        Ui.ShowLeft(LeftPanel.Chats);
        Ui.OpenChat(chatId);
        // The scroll lookup for the element "msg-" + messageId runs 150 ms after the chat was
        // opened. Scrolling at once could find no such element yet.
        await Task.Delay(150);
        // Any interop failure is swallowed, so a missing element leaves the chat open without
        // scrolling.
        try { await JS.InvokeVoidAsync("sytara.scrollIntoView", "msg-" + messageId); }
        catch { /* scroll is best-effort */ }
    }
}
