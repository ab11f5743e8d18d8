/*
 * A Blazor panel that builds its render tree by hand and lists chats of kind Channel and groups
 * whose AdminIds include the current user's id, both filtered by a title search. Users whose role
 * RolePermissions accepts can also create a channel whose members are all active users. The
 * component subscribes to the Changed events of both injected services in OnInitialized and
 * unsubscribes in Dispose, re-rendering whenever either fires. Clicking a row, or creating a
 * channel, switches UiState to the Channels section and then opens that chat.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Sytara.Shared;
using Sytara.Shared.Contracts;
using Sytara.UI.Services;

namespace Sytara.UI.Components;

public class ChannelsPanel : ComponentBase, IDisposable
{
    /// <summary>
    /// The Scope attribute name is added with no value to every element, and also written into each
    /// raw markup string, so that the component's scoped CSS selectors match the output.
    /// </summary>
    private const string Scope = "b-fbcuxgg0ap";

    [Inject] private UiState Ui { get; set; } = default!;
    [Inject] private IChatService Chat { get; set; } = default!;

    /// <summary>
    /// Form and filter state lives in fields, so it survives re-renders; Create resets the two form
    /// fields to empty strings.
    /// </summary>
    private string query = "", newTitle = "", newDesc = "";
    /// <summary>
    /// Controls whether the create card is shown. The header button toggles it, while Anuluj and a
    /// successful Create clear it.
    /// </summary>
    private bool creating;

    private bool IsAdmin => Chat.CurrentUser?.Role == UserRole.Admin;
    /// <summary>
    /// Evaluates to false when there is no current user; otherwise the role check is left to
    /// RolePermissions.
    /// </summary>
    private bool CanCreateChannel => Chat.CurrentUser is { } user && RolePermissions.CanCreateChannel(user.Role);
    /// <summary>
    /// An empty or whitespace query matches every chat. Otherwise the query is a case-insensitive
    /// substring test on the title, so "ogło" matches "Ogłoszenia".
    /// </summary>
    private bool Match(Chat c) => string.IsNullOrWhiteSpace(query) || c.Title.Contains(query, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Falls back to an empty string instead of null, so the AdminIds.Contains call in AdminGroups
    /// always receives a string.
    /// </summary>
    private string Me => Chat.CurrentUser?.Id ?? "";

    // Kanały firmowe
    private List<Chat> Channels => Chat.Chats.Where(c => c.Kind == ChatKind.Channel && Match(c)).ToList();
    // Grupy firmowe, którymi zarządza bieżący admin
    private List<Chat> AdminGroups => Chat.Chats.Where(c => c.Kind == ChatKind.Group && c.AdminIds.Contains(Me) && Match(c)).ToList();

    /// <summary>
    /// Sequence numbers are fixed constants tied to source position, which is what Blazor's diffing
    /// expects. Gaps in the numbering are left where AddIcon uses three numbers.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "chp");
        builder.AddAttribute(2, Scope);

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "v-panel-header chp-head");
        builder.AddAttribute(5, Scope);
        // AddMarkupContent inserts raw HTML, so the scope attribute has to be interpolated into
        // the tag text by hand.
        builder.AddMarkupContent(6, $"<h1 {Scope}>Kanały</h1>");
        if (CanCreateChannel)
        {
            builder.OpenElement(7, "button");
            builder.AddAttribute(8, "class", "v-icon-btn");
            builder.AddAttribute(9, "title", "Utwórz kanał");
            builder.AddAttribute(10, "aria-label", "Utwórz kanał");
            builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { creating = !creating; }));
            builder.AddAttribute(12, Scope);
            // AddIcon takes sequences 13, 14 and 15, so the next call in the header continues at
            // 16.
            AddIcon(builder, 13, "plus", 22);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(16, "\n    ");

        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "chp-search");
        builder.AddAttribute(19, Scope);
        builder.OpenElement(20, "input");
        builder.AddAttribute(21, "class", "v-search");
        builder.AddAttribute(22, "placeholder", "Szukaj kanałów");
        builder.AddAttribute(23, "aria-label", "Szukaj kanałów");
        builder.AddAttribute(24, "value", BindConverter.FormatValue(query));
        // The binder runs on every input event, so the list re-filters as the user types.
        // SetUpdatesAttributeName marks "value" as the attribute this event updates, which keeps
        // the DOM value in step with query.
        builder.AddAttribute(25, "oninput", EventCallback.Factory.CreateBinder(this, value => query = value ?? "", query));
        builder.SetUpdatesAttributeName("value");
        builder.AddAttribute(26, Scope);
        builder.CloseElement();
        builder.CloseElement();

        if (creating)
        {
            builder.OpenElement(27, "div");
            builder.AddAttribute(28, "class", "v-card chp-create");
            builder.AddAttribute(29, Scope);

            builder.OpenElement(30, "div");
            builder.AddAttribute(31, "class", "chp-create-head");
            builder.AddAttribute(32, Scope);
            AddIcon(builder, 33, "channel", 18);
            builder.AddMarkupContent(36, $"<strong {Scope}>Nowy kanał</strong>");
            builder.CloseElement();
            builder.AddMarkupContent(37, "\n            ");

            builder.OpenElement(38, "label");
            builder.AddAttribute(39, "class", "chp-field");
            builder.AddAttribute(40, Scope);
            builder.AddMarkupContent(41, $"<span {Scope}>Nazwa</span>");
            builder.OpenElement(42, "input");
            builder.AddAttribute(43, "class", "v-input");
            builder.AddAttribute(44, "placeholder", "np. Ogłoszenia");
            builder.AddAttribute(45, "value", BindConverter.FormatValue(newTitle));
            builder.AddAttribute(46, "oninput", EventCallback.Factory.CreateBinder(this, value => newTitle = value ?? "", newTitle));
            builder.SetUpdatesAttributeName("value");
            builder.AddAttribute(47, Scope);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(48, "\n            ");

            builder.OpenElement(49, "label");
            builder.AddAttribute(50, "class", "chp-field");
            builder.AddAttribute(51, Scope);
            builder.AddMarkupContent(52, $"<span {Scope}>Opis <em {Scope}>(opcjonalnie)</em></span>");
            builder.OpenElement(53, "input");
            builder.AddAttribute(54, "class", "v-input");
            builder.AddAttribute(55, "placeholder", "Czego dotyczy kanał?");
            builder.AddAttribute(56, "value", BindConverter.FormatValue(newDesc));
            // Unlike the title field, this one binds on change, so newDesc updates only when the
            // input commits. The Create button's disabled state depends on newTitle alone.
            builder.AddAttribute(57, "onchange", EventCallback.Factory.CreateBinder(this, value => newDesc = value ?? "", newDesc));
            builder.SetUpdatesAttributeName("value");
            builder.AddAttribute(58, Scope);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(59, "\n            ");

            builder.OpenElement(60, "small");
            builder.AddAttribute(61, "class", "chp-hint");
            builder.AddAttribute(62, Scope);
            AddIcon(builder, 63, "users", 14);
            builder.AddMarkupContent(66, "Wszyscy aktywni pracownicy zostaną dodani.");
            builder.CloseElement();
            builder.AddMarkupContent(67, "\n            ");

            builder.OpenElement(68, "div");
            builder.AddAttribute(69, "class", "chp-create-actions");
            builder.AddAttribute(70, Scope);
            builder.OpenElement(71, "button");
            builder.AddAttribute(72, "class", "v-btn v-btn-ghost");
            builder.AddAttribute(73, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { creating = false; }));
            builder.AddAttribute(74, Scope);
            builder.AddContent(75, "Anuluj");
            builder.CloseElement();
            builder.AddMarkupContent(76, "\n                ");
            builder.OpenElement(77, "button");
            builder.AddAttribute(78, "class", "v-btn v-btn-primary");
            // Passing a bool makes Blazor render the disabled attribute only when the value is
            // true, so the button stays disabled while the title is blank or whitespace.
            builder.AddAttribute(79, "disabled", string.IsNullOrWhiteSpace(newTitle));
            builder.AddAttribute(80, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Create));
            builder.AddAttribute(81, Scope);
            builder.AddContent(82, "Utwórz kanał");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.OpenElement(83, "div");
        builder.AddAttribute(84, "class", "v-scroll chp-list");
        builder.AddAttribute(85, Scope);

        // Both properties re-run their LINQ queries on every access. Taking them once here keeps
        // the count checks and the loops working on the same lists.
        var channels = Channels;
        var adminGroups = AdminGroups;
        if (channels.Count > 0)
        {
            builder.AddMarkupContent(86, $"<div class=\"v-section-label\" {Scope}>Kanały firmowe</div>");
            // Every row reuses sequence 87, and each one is added as a separate RenderFragment.
            foreach (var c in channels)
                builder.AddContent(87, Row(c));
        }
        if (adminGroups.Count > 0)
        {
            builder.AddMarkupContent(88, $"<div class=\"v-section-label\" {Scope}>Grupy, którymi zarządzasz</div>");
            foreach (var c in adminGroups)
                builder.AddContent(89, Row(c));
        }
        // The empty state also appears when a search filters out every channel and group.
        if (channels.Count == 0 && adminGroups.Count == 0)
        {
            builder.OpenElement(90, "div");
            builder.AddAttribute(91, "class", "v-empty");
            builder.AddAttribute(92, Scope);
            AddIcon(builder, 93, "channel", 40);
            builder.AddMarkupContent(96, $"<p {Scope}>Brak kanałów</p>");
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Uses sequence, sequence + 1 and sequence + 2, so callers must leave two free numbers after
    /// the one they pass.
    /// </summary>
    private static void AddIcon(RenderTreeBuilder builder, int sequence, string name, int size)
    {
        builder.OpenComponent<Icon>(sequence);
        builder.AddComponentParameter(sequence + 1, "Name", name);
        builder.AddComponentParameter(sequence + 2, "Size", size);
        builder.CloseComponent();
    }

    /// <summary>
    /// The returned fragment captures c and reads Ui, Chat and LastMessage only when it renders,
    /// not when Row is called.
    /// </summary>
    private RenderFragment Row(Chat c) => builder =>
    {
        builder.OpenElement(97, "button");
        // Adds "active" when this chat is the one UiState reports as open; otherwise the class
        // ends with a trailing space.
        builder.AddAttribute(98, "class", "chp-item " + (Ui.ActiveChatId == c.Id ? "active" : ""));
        builder.AddAttribute(99, "title", c.Title);
        builder.AddAttribute(100, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Open(c.Id)));
        builder.AddAttribute(101, Scope);

        builder.OpenComponent<Avatar>(102);
        builder.AddComponentParameter(103, "Chat", c);
        builder.AddComponentParameter(104, "Size", 46);
        builder.CloseComponent();
        builder.AddMarkupContent(105, "\n        ");

        builder.OpenElement(106, "div");
        builder.AddAttribute(107, "class", "chp-text");
        builder.AddAttribute(108, Scope);

        builder.OpenElement(109, "div");
        builder.AddAttribute(110, "class", "chp-line");
        builder.AddAttribute(111, Scope);
        builder.OpenElement(112, "strong");
        builder.AddAttribute(113, Scope);
        builder.AddContent(114, c.Title);
        builder.CloseElement();
        // The time span is rendered only when LastMessage returns a message.
        if (Chat.LastMessage(c.Id) is { } m)
        {
            builder.OpenElement(115, "span");
            builder.AddAttribute(116, "class", "chp-time");
            builder.AddAttribute(117, Scope);
            builder.AddContent(118, Format.ChatTime(m.SentAt));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(119, "\n            ");

        builder.OpenElement(120, "div");
        builder.AddAttribute(121, "class", "chp-line");
        builder.AddAttribute(122, Scope);
        builder.OpenElement(123, "span");
        builder.AddAttribute(124, "class", "chp-sub");
        builder.AddAttribute(125, Scope);
        // Only a null description falls back to the member count, for example 12 ids give "12
        // członków"; an empty description renders as empty text.
        builder.AddContent(126, c.Description ?? $"{c.MemberIds.Count} członków");
        builder.CloseElement();
        // The unread badge appears only for a positive count.
        if (c.Unread > 0)
        {
            builder.OpenElement(127, "span");
            builder.AddAttribute(128, "class", "v-badge");
            builder.AddAttribute(129, Scope);
            builder.AddContent(130, c.Unread);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    };

    /// <summary>
    /// Switches the section before opening the chat, so the chat opens inside the Channels view.
    /// </summary>
    private void Open(string id) { Ui.ShowSection(NavSection.Channels); Ui.OpenChat(id); }

    private void Create()
    {
        // A deferred query over Chat.Users. It is enumerated only when CreateChannel iterates it,
        // so it reflects the users at that moment.
        var ids = Chat.Users.Where(u => u.IsActive).Select(u => u.Id);
        // The title is trimmed, and a blank description is passed as null so the row falls back to
        // the member count.
        var ch = Chat.CreateChannel(newTitle.Trim(), ids, string.IsNullOrWhiteSpace(newDesc) ? null : newDesc.Trim());
        newTitle = newDesc = "";
        creating = false;
        // Opens the chat returned by CreateChannel, so the new channel becomes the active one.
        Open(ch.Id);
    }

    protected override void OnInitialized() { Chat.Changed += OnChanged; Ui.Changed += OnChanged; }
    /// <summary>
    /// InvokeAsync dispatches StateHasChanged onto the renderer's synchronization context, so a
    /// Changed event raised outside it still schedules a re-render there.
    /// </summary>
    private void OnChanged() => InvokeAsync(StateHasChanged);
    /// <summary>
    /// Removes the same handler from both events, so neither service keeps calling this component
    /// after it is disposed.
    /// </summary>
    public void Dispose() { Chat.Changed -= OnChanged; Ui.Changed -= OnChanged; }
}
