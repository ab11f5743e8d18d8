/*
 * Renders a hand-built Blazor panel for starting a one-to-one chat. On init it loads contacts and
 * keeps the IDs of those flagged as Sytara users. It then lists active users from the chat
 * service, limited to that ID set and to the search text, without the current user, under
 * department headings. Clicking a user opens a direct chat and switches the left panel back to the
 * chat list. The component subscribes to the service's Changed event on init and unsubscribes in
 * Dispose.
 */
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Sytara.Shared;
using Sytara.Shared.Contracts;
using Sytara.UI.Services;

namespace Sytara.UI.Components;

public class NewChatPanel : ComponentBase, IDisposable
{
    /// <summary>
    /// Added as a bare attribute on every rendered element, so styles scoped by that attribute
    /// apply to this markup.
    /// </summary>
    private const string Scope = "b-56f9fhnjxp";

    [Inject] private UiState Ui { get; set; } = default!;
    [Inject] private IChatService Chat { get; set; } = default!;

    private string query = string.Empty;
    /// <summary>
    /// Stays null until contacts load, and People() shows nobody while it is null. A failed load
    /// sets it to an empty set, which also shows nobody.
    /// </summary>
    private HashSet<string>? allowed;

    protected override async Task OnInitializedAsync()
    {
        // Subscribing before the await means service changes made while contacts are loading still
        // trigger a re-render.
        Chat.Changed += Refresh;
        try
        {
            var contacts = await Chat.GetContactsAsync();
            // Contacts without a UserId or not flagged as Sytara users are dropped. For example,
            // contacts (u1, user), (null, user) and (u2, not user) yield {u1}.
            allowed = contacts.Where(c => c.IsSytaraUser && c.UserId is not null)
                              .Select(c => c.UserId!).ToHashSet();
        }
        catch { allowed = new HashSet<string>(); }  // brak listy kontaktów – nikogo nie pokazuj
    }

    /// <summary>
    /// InvokeAsync moves StateHasChanged onto the renderer's context, since Changed may be raised
    /// from another thread.
    /// </summary>
    private void Refresh() => InvokeAsync(StateHasChanged);
    public void Dispose() => Chat.Changed -= Refresh;

    /// <summary>
    /// Runs lazily each time it is enumerated. Name and department match ignoring case. The phone
    /// match is ordinal after removing spaces from both sides, so query " 12 34 " becomes "1234"
    /// and matches phone "+48 123 456" through "+48123456". A null department never matches.
    /// </summary>
    private IEnumerable<SytaraUser> People()
    {
        var q = query.Trim();
        var me = Chat.CurrentUser?.Id;
        return Chat.Users
            .Where(u => u.IsActive && u.Id != me)
            // ograniczenia: tylko to, co wolno znaleźć (null = lista jeszcze niewczytana)
            .Where(u => allowed != null && allowed.Contains(u.Id))
            // wyszukiwanie po imieniu, dziale i numerze
            .Where(u => q.Length == 0
                     || u.DisplayName.Contains(q, StringComparison.OrdinalIgnoreCase)
                     || (u.Department?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false)
                     || u.Phone.Replace(" ", "").Contains(q.Replace(" ", "")))
            .OrderBy(u => u.DisplayName);
    }

    /// <summary>
    /// The chat returned by OpenDirect supplies the ID passed to OpenChat, so the left panel is
    /// switched to Chats before that chat is opened.
    /// </summary>
    private void Start(string userId)
    {
        var chat = Chat.OpenDirect(userId);
        Ui.ShowLeft(LeftPanel.Chats);
        Ui.OpenChat(chat.Id);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "sp v-slide-in");
        builder.AddAttribute(2, Scope);
        RenderHeader(builder);
        RenderSearch(builder);
        RenderBody(builder);
        builder.CloseElement();
    }

    /// <summary>
    /// Uses sequence numbers seq, seq+1 and seq+2, so callers leave a gap of three after each call,
    /// as with 9 then 12.
    /// </summary>
    private static void AddIcon(RenderTreeBuilder builder, int seq, string name, int size)
    {
        builder.OpenComponent<Icon>(seq);
        builder.AddComponentParameter(seq + 1, "Name", name);
        builder.AddComponentParameter(seq + 2, "Size", size);
        builder.CloseComponent();
    }

    private void RenderHeader(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "header");
        builder.AddAttribute(1, "class", "v-panel-header");
        builder.AddAttribute(2, Scope);

        builder.OpenElement(3, "button");
        builder.AddAttribute(4, "class", "v-icon-btn");
        builder.AddAttribute(5, "title", "Wstecz");
        builder.AddAttribute(6, "aria-label", "Wstecz");
        builder.AddAttribute(7, "onclick",
            EventCallback.Factory.Create<MouseEventArgs>(this, () => Ui.ShowLeft(LeftPanel.Chats)));
        builder.AddAttribute(8, Scope);
        AddIcon(builder, 9, "back", 22);
        builder.CloseElement();

        builder.OpenElement(12, "h2");
        builder.AddAttribute(13, Scope);
        builder.AddContent(14, "Nowy czat");
        builder.CloseElement();

        builder.CloseElement();
    }

    private void RenderSearch(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "sp-search");
        builder.AddAttribute(2, Scope);

        builder.OpenElement(3, "label");
        builder.AddAttribute(4, "class", "v-search");
        builder.AddAttribute(5, Scope);
        AddIcon(builder, 6, "search", 18);

        builder.OpenElement(9, "input");
        builder.AddAttribute(10, "placeholder", "Szukaj osoby, działu lub numeru");
        builder.AddAttribute(11, "aria-label", "Szukaj osoby");
        // The value is written through BindConverter, and the binder assigns each input event back
        // to query. That triggers a re-render which re-filters the list.
        builder.AddAttribute(12, "value", BindConverter.FormatValue(query));
        builder.AddAttribute(13, "oninput",
            EventCallback.Factory.CreateBinder(this, value => query = value, query));
        // Tells the renderer that oninput updates the value attribute, so the DOM value and the
        // stored value stay in sync.
        builder.SetUpdatesAttributeName("value");
        builder.AddAttribute(14, Scope);
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderBody(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "sp-body v-scroll");
        builder.AddAttribute(2, Scope);

        // With no current user, the check falls back to the Employee role.
        if (RolePermissions.CanCreateGroup(Chat.CurrentUser?.Role ?? UserRole.Employee))
        {
            builder.OpenElement(3, "button");
            builder.AddAttribute(4, "class", "nc-action");
            builder.AddAttribute(5, "onclick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => Ui.ShowLeft(LeftPanel.NewGroup)));
            builder.AddAttribute(6, Scope);
            builder.OpenElement(7, "span");
            builder.AddAttribute(8, "class", "nc-ic");
            builder.AddAttribute(9, Scope);
            AddIcon(builder, 10, "users", 22);
            builder.CloseElement();
            builder.AddContent(13, " Nowa grupa");
            builder.CloseElement();
        }

        // Null or empty departments are grouped under "Inne", and groups are sorted by key. Within
        // a group, users keep the DisplayName order from People(). For example, users Ala (no
        // department) and Ola (IT) give an "IT" group and then an "Inne" group.
        var groups = People()
            .GroupBy(u => string.IsNullOrEmpty(u.Department) ? "Inne" : u.Department)
            .OrderBy(g => g.Key);
        foreach (var group in groups)
        {
            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "v-section-label");
            builder.AddAttribute(16, Scope);
            builder.AddContent(17, group.Key);
            builder.CloseElement();

            foreach (var u in group)
            {
                builder.OpenElement(18, "button");
                builder.AddAttribute(19, "class", "nc-user");
                builder.AddAttribute(20, "onclick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => Start(u.Id)));
                builder.AddAttribute(21, "title", "Napisz do: " + u.DisplayName);
                builder.AddAttribute(22, Scope);
                // Keying by user ID lets the diff reuse each user's button when filtering changes
                // the list.
                builder.SetKey(u.Id);

                builder.OpenComponent<Avatar>(23);
                builder.AddComponentParameter(24, "User", u);
                builder.AddComponentParameter(25, "Size", 44);
                builder.AddComponentParameter(26, "ShowPresence", true);
                builder.CloseComponent();

                builder.OpenElement(27, "span");
                builder.AddAttribute(28, "class", "nc-txt");
                builder.AddAttribute(29, Scope);
                builder.OpenElement(30, "span");
                builder.AddAttribute(31, "class", "nc-name");
                builder.AddAttribute(32, Scope);
                builder.AddContent(33, u.DisplayName);
                builder.CloseElement();
                builder.OpenElement(34, "span");
                builder.AddAttribute(35, "class", "nc-sub");
                builder.AddAttribute(36, Scope);
                // The subtitle falls back to About when JobTitle is null.
                builder.AddContent(37, u.JobTitle ?? u.About);
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
            }
        }

        // People() is enumerated again here. The empty-state message also shows while contacts are
        // still loading, because allowed is null then.
        if (!People().Any())
        {
            builder.OpenElement(38, "div");
            builder.AddAttribute(39, "class", "v-empty");
            builder.AddAttribute(40, Scope);
            AddIcon(builder, 41, "user", 36);
            builder.OpenElement(44, "p");
            builder.AddAttribute(45, Scope);
            builder.AddContent(46, "Nie znaleziono osób");
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
