using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Sytara.Shared;
using Sytara.UI.Services;

namespace Sytara.UI.Components;

/// <summary>Single chat list row. The context menu opens from the `.cli-chev` button or a right-click.</summary>
public class ChatListItem : ComponentBase, IDisposable
{
    const string Scope = "b-8q875ove04";

    [Inject] UiState Ui { get; set; } = default!;
    [Inject] IChatService Svc { get; set; } = default!;
    /// <summary>The chat being displayed in the row.</summary>
    [Parameter, EditorRequired] public Chat Chat { get; set; } = default!;
    /// <summary>Text search query — when it matches the chat title or the text of recent messages, it is highlighted.</summary>
    [Parameter] public string? Highlight { get; set; }

    Message? last;
    bool IsActive => Ui.ActiveChatId == Chat.Id;
    bool Unread => Chat.Unread > 0 || Chat.MarkedUnread;

    protected override void OnInitialized() { Ui.Changed += Refresh; Svc.Changed += Refresh; }
    protected override void OnParametersSet() => last = Svc.LastMessage(Chat.Id);
    void Refresh() => InvokeAsync(() => { last = Svc.LastMessage(Chat.Id); StateHasChanged(); });
    public void Dispose() { Ui.Changed -= Refresh; Svc.Changed -= Refresh; }

    void Open() => Ui.OpenChat(Chat.Id);
    void OnKey(KeyboardEventArgs e) { if (e.Key is "Enter" or " ") Open(); }

    bool menuOpen;
    double? menuX, menuY;
    void ToggleMenu() { menuX = menuY = null; menuOpen = !menuOpen; }
    void OnContext(MouseEventArgs e) { menuX = e.ClientX; menuY = e.ClientY; menuOpen = true; }
    void CloseMenu() => menuOpen = false;

    string FirstName(string userId) => Svc.GetUser(userId)?.DisplayName.Split(' ')[0] ?? "Ktoś";

    /// <summary>Icon shown before the message preview. Only files get one; other kinds are described by <see cref="PreviewText"/>.</summary>
    public static string? KindIcon(Message m) => m.Kind switch
    {
        MessageKind.File => "file",
        _ => null
    };

    /// <summary>How many files does the message belong to an album — 1 for ordinary attachments, more for selections (<see cref="Message.AlbumId"/>).</summary>
    int AlbumCount(Message m) => m.AlbumId is null
        ? 1
        : Math.Max(1, Svc.GetMessages(m.ChatId).Count(x => x.AlbumId == m.AlbumId && !x.Deleted));

    /// <summary>Shortens the message text for the chat list.</summary>
    public static string PreviewText(Message m, int albumCount = 1)
    {
        if (m.Deleted) return "Wiadomość została usunięta";
        return m.Kind switch
        {
            MessageKind.Image => "📷 " + (string.IsNullOrEmpty(m.Text) ? albumCount > 1 ? $"{albumCount} {Format.Plural(albumCount, "zdjęcie", "zdjęcia", "zdjęć")}" : "Zdjęcie" : m.Text),
            MessageKind.Video => "🎥 " + (string.IsNullOrEmpty(m.Text) ? albumCount > 1 ? $"{albumCount} {Format.Plural(albumCount, "plik", "pliki", "plików")}" : "Film" : m.Text),
            MessageKind.Gif => string.IsNullOrEmpty(m.Text) ? "GIF" : $"GIF {m.Text}",
            MessageKind.File => m.Attachment?.FileName ?? "Plik",
            MessageKind.Voice => "🎤 Wiadomość głosowa" + (m.Attachment?.DurationSeconds is { } d ? $" ({Format.Duration(d)})" : ""),
            MessageKind.Poll => "📊 Ankieta: " + m.Text,
            _ => m.Text,
        };
    }

    /// <summary>Display text with the <see cref="Highlight"/> fragment wrapped in <c>&lt;mark&gt;</c>.</summary>
    RenderFragment Hl(string text) => b =>
    {
        if (string.IsNullOrWhiteSpace(Highlight)) { b.AddContent(0, text); return; }
        var q = Highlight.Trim();
        int i = 0;
        while (true)
        {
            var at = text.IndexOf(q, i, StringComparison.OrdinalIgnoreCase);
            if (at < 0) { b.AddContent(1, text[i..]); return; }
            b.AddContent(2, text[i..at]);
            b.OpenElement(3, "mark");
            b.AddContent(4, text.Substring(at, q.Length));
            b.CloseElement();
            i = at + q.Length;
        }
    };

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", $"cli {(IsActive ? "active" : "")} {(Unread ? "unread" : "")} {(menuOpen ? "menu-open" : "")}");
        builder.AddAttribute(2, "role", "button");
        builder.AddAttribute(3, "tabindex", "0");
        builder.AddAttribute(4, "oncontextmenu", EventCallback.Factory.Create<MouseEventArgs>(this, OnContext));
        builder.AddEventPreventDefaultAttribute(5, "oncontextmenu", true);
        builder.AddAttribute(6, "title", Chat.Title);
        builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Open));
        builder.AddAttribute(8, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKey));
        builder.AddAttribute(9, Scope);

        builder.OpenComponent<Avatar>(10);
        builder.AddComponentParameter(11, "Chat", Chat);
        builder.AddComponentParameter(12, "Size", 48);
        builder.AddComponentParameter(13, "ShowPresence", true);
        builder.CloseComponent();

        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "cli-body");
        builder.AddAttribute(17, Scope);

        // Title row
        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "cli-row");
        builder.AddAttribute(20, Scope);
        builder.OpenElement(21, "span");
        builder.AddAttribute(22, "class", "cli-title");
        builder.AddAttribute(23, Scope);
        builder.AddContent(24, Hl(Chat.Title));
        builder.CloseElement();
        builder.OpenComponent<OrgBadge>(26);
        builder.AddComponentParameter(27, "Id", Chat.Id);
        builder.AddComponentParameter(28, "Compact", true);
        builder.CloseComponent();
        if (last is not null)
        {
            builder.OpenElement(29, "span");
            builder.AddAttribute(30, "class", "cli-time");
            builder.AddAttribute(31, Scope);
            builder.AddContent(32, Format.ChatTime(last.SentAt));
            builder.CloseElement();
        }
        builder.CloseElement();

        // Preview row
        builder.OpenElement(34, "div");
        builder.AddAttribute(35, "class", "cli-row");
        builder.AddAttribute(36, Scope);
        builder.OpenElement(37, "span");
        builder.AddAttribute(38, "class", "cli-preview");
        builder.AddAttribute(39, Scope);
        if (Svc.IsTyping(Chat.Id))
        {
            builder.OpenElement(40, "span");
            builder.AddAttribute(41, "class", "cli-typing");
            builder.AddAttribute(42, Scope);
            builder.AddContent(43, TypingText.Describe(Svc, Chat, true) ?? "pisze…");
            builder.CloseElement();
        }
        else if (!IsActive && !string.IsNullOrWhiteSpace(Chat.DraftText))
        {
            builder.OpenElement(44, "span");
            builder.AddAttribute(108, "class", "cli-draft");
            builder.AddAttribute(109, Scope);
            builder.AddContent(110, "Szkic:");
            builder.CloseElement();
            builder.OpenElement(45, "span");
            builder.AddAttribute(46, Scope);
            builder.AddContent(47, Chat.DraftText);
            builder.CloseElement();
        }
        else if (last is not null)
        {
            var mine = last.SenderId == Svc.CurrentUser?.Id;
            if (mine && last.Kind != MessageKind.System)
            {
                builder.OpenComponent<Icon>(48);
                builder.AddComponentParameter(49, "Name", last.Status is MessageStatus.Delivered or MessageStatus.Read ? "check-double" : "check");
                builder.AddComponentParameter(50, "Size", 16);
                builder.AddComponentParameter(51, "Class", "cli-tick" + (last.Status == MessageStatus.Read ? " read" : ""));
                builder.CloseComponent();
            }
            if (Chat.Kind != ChatKind.Direct && last.Kind != MessageKind.System)
            {
                builder.OpenElement(52, "span");
                builder.AddAttribute(53, "class", "cli-sender");
                builder.AddAttribute(54, Scope);
                builder.AddContent(55, mine ? "Ty" : FirstName(last.SenderId));
                builder.AddContent(56, ":\u00A0");
                builder.CloseElement();
            }
            var icon = KindIcon(last);
            if (icon is not null)
            {
                builder.OpenComponent<Icon>(57);
                builder.AddComponentParameter(58, "Name", icon);
                builder.AddComponentParameter(59, "Size", 15);
                builder.AddComponentParameter(60, "Class", "cli-kind");
                builder.CloseComponent();
            }
            builder.OpenElement(61, "span");
            builder.AddAttribute(62, "class", "cli-text");
            builder.AddAttribute(63, Scope);
            builder.AddContent(64, Hl(PreviewText(last, AlbumCount(last))));
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(66, "span");
        builder.AddAttribute(67, "class", "cli-meta");
        builder.AddAttribute(68, Scope);
        if (Chat.Muted)
        {
            builder.OpenComponent<Icon>(69);
            builder.AddComponentParameter(70, "Name", "bell-off");
            builder.AddComponentParameter(71, "Size", 15);
            builder.AddComponentParameter(72, "Class", "cli-mini");
            builder.CloseComponent();
        }
        if (Chat.Pinned)
        {
            builder.OpenComponent<Icon>(73);
            builder.AddComponentParameter(74, "Name", "pin");
            builder.AddComponentParameter(75, "Size", 15);
            builder.AddComponentParameter(76, "Class", "cli-mini");
            builder.CloseComponent();
        }
        if (Chat.Favourite)
        {
            builder.OpenComponent<Icon>(77);
            builder.AddComponentParameter(78, "Name", "heart");
            builder.AddComponentParameter(79, "Size", 15);
            builder.AddComponentParameter(80, "Class", "cli-mini");
            builder.CloseComponent();
        }
        if (Chat.Unread > 0)
        {
            builder.OpenElement(81, "span");
            builder.AddAttribute(82, "class", "v-badge " + (Chat.Muted ? "muted" : ""));
            builder.AddAttribute(83, Scope);
            builder.AddContent(84, Chat.Unread);
            builder.CloseElement();
        }
        else if (Chat.MarkedUnread)
        {
            builder.OpenElement(85, "span");
            builder.AddAttribute(86, "class", "v-badge cli-dot " + (Chat.Muted ? "muted" : ""));
            builder.AddAttribute(87, "title", "Oznaczono jako nieprzeczytane");
            builder.AddAttribute(88, Scope);
            builder.CloseElement();
        }
        builder.OpenElement(89, "button");
        builder.AddAttribute(90, "class", "cli-chev");
        builder.AddAttribute(91, "title", "Opcje czatu");
        builder.AddAttribute(92, "aria-label", "Opcje czatu");
        builder.AddAttribute(93, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleMenu));
        builder.AddEventStopPropagationAttribute(94, "onclick", true);
        builder.AddAttribute(95, Scope);
        builder.OpenComponent<Icon>(96);
        builder.AddComponentParameter(97, "Name", "chevron-down");
        builder.AddComponentParameter(98, "Size", 18);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        if (menuOpen)
        {
            builder.OpenComponent<ChatContextMenu>(99);
            builder.AddComponentParameter(100, "Chat", Chat);
            builder.AddComponentParameter(101, "X", menuX);
            builder.AddComponentParameter(102, "Y", menuY);
            builder.AddComponentParameter(103, "OnClose", EventCallback.Factory.Create(this, CloseMenu));
            builder.CloseComponent();
        }
        builder.CloseElement();
    }
}
