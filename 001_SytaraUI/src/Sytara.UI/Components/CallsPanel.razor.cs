/*
 * Shows the call history as a hand-built Blazor render tree: a header with refresh and new-call
 * buttons, a notice when calls are unavailable, two tabs (all or missed only), and one row per
 * call with avatar, title, direction icon, time, duration and audio/video call buttons.
 * OnInitializedAsync subscribes to Calls.Changed and calls Load, which fetches up to 100 history
 * entries into _items. Each row's direction comes from KindOf, which compares the call's caller
 * and participants with the current user's id. Dispose removes the event subscription.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Sytara.Shared;
using Sytara.UI.Services;

namespace Sytara.UI.Components;

public class CallsPanel : ComponentBase, IDisposable
{
    /// <summary>
    /// Added as an attribute to every element and written into the raw markup strings, so selectors
    /// carrying this scope attribute match the panel's elements.
    /// </summary>
    const string Scope = "b-talu7xhq1x";

    [Inject] AccountManager Accounts { get; set; } = null!;
    [Inject] UiState Ui { get; set; } = null!;
    [Inject] ICallService Calls { get; set; } = null!;
    [Inject] IChatService Chat { get; set; } = null!;

    /// <summary>
    /// Load replaces this list as a whole. Visible returns it directly when the filter is off.
    /// </summary>
    List<CallInfo> _items = new();
    bool _loading;
    bool _missedOnly;
    /// <summary>
    /// Id of the current call as of the previous Changed event. A change from non-null to null
    /// means a call has finished.
    /// </summary>
    string? _lastCallId;

    enum CallKind { Incoming, Outgoing, Missed }

    /// <summary>
    /// Recomputed on every access. When the missed filter is on, BuildRenderTree reads it twice,
    /// once for the empty check and once for the loop, so KindOf runs twice for each item.
    /// </summary>
    List<CallInfo> Visible => _missedOnly
        ? _items.Where(c => KindOf(c) == CallKind.Missed).ToList()
        : _items;

    /// <summary>
    /// Sequence numbers are fixed literals tied to source positions, which Blazor's diff uses to
    /// match elements between renders. They must stay unique and constant per position, and gaps
    /// are left where AddIcon uses seq to seq+2.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "calls");
        builder.AddAttribute(2, Scope);

        builder.OpenElement(3, "header");
        builder.AddAttribute(4, "class", "v-panel-header");
        builder.AddAttribute(5, Scope);
        builder.AddMarkupContent(6, $"<h2 {Scope}>Połączenia</h2>");

        builder.OpenElement(7, "button");
        builder.AddAttribute(8, "class", "v-icon-btn");
        builder.AddAttribute(9, "title", "Odśwież");
        builder.AddAttribute(10, "aria-label", "Odśwież historię połączeń");
        builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Load));
        builder.AddAttribute(12, Scope);
        // AddIcon uses 13, 14 and 15, so the next button starts at 17.
        AddIcon(builder, 13, "calls", 20);
        builder.CloseElement();

        builder.OpenElement(17, "button");
        builder.AddAttribute(18, "class", "v-icon-btn");
        builder.AddAttribute(19, "title", "Nowe połączenie");
        builder.AddAttribute(20, "aria-label", "Nowe połączenie");
        builder.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NewCall));
        builder.AddAttribute(22, Scope);
        AddIcon(builder, 23, "phone", 20);
        builder.CloseElement();
        builder.CloseElement();

        if (!Calls.IsAvailable)
        {
            builder.OpenElement(26, "div");
            builder.AddAttribute(27, "class", "note");
            builder.AddAttribute(28, Scope);
            AddIcon(builder, 29, "info", 16);
            builder.AddMarkupContent(32, " Połączenia audio/wideo wymagają połączenia z serwerem SYTARA.");
            builder.CloseElement();
        }

        builder.OpenElement(33, "div");
        builder.AddAttribute(34, "class", "filters");
        builder.AddAttribute(35, "role", "tablist");
        builder.AddAttribute(36, "aria-label", "Filtr połączeń");
        builder.AddAttribute(37, Scope);

        builder.OpenElement(38, "button");
        builder.AddAttribute(39, "class", "v-chip " + (_missedOnly ? "" : "active"));
        builder.AddAttribute(40, "role", "tab");
        builder.AddAttribute(41, "aria-selected", !_missedOnly);
        // Assigning the field is enough, because an EventCallback created with this as the
        // receiver re-renders the component after the handler runs.
        builder.AddAttribute(42, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _missedOnly = false));
        builder.AddAttribute(43, Scope);
        builder.AddContent(44, "Wszystkie");
        builder.CloseElement();

        builder.OpenElement(46, "button");
        builder.AddAttribute(47, "class", "v-chip " + (_missedOnly ? "active" : ""));
        builder.AddAttribute(48, "role", "tab");
        builder.AddAttribute(49, "aria-selected", _missedOnly);
        builder.AddAttribute(50, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _missedOnly = true));
        builder.AddAttribute(51, Scope);
        builder.AddContent(52, "Nieodebrane");
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(54, $"<div class=\"v-section-label\" {Scope}>Ostatnie</div>");

        builder.OpenElement(55, "div");
        builder.AddAttribute(56, "class", "list v-scroll");
        builder.AddAttribute(57, Scope);
        // The loading text appears only when nothing is loaded yet. During a refresh the previous
        // list stays visible until Load replaces it.
        if (_loading && _items.Count == 0)
        {
            builder.AddMarkupContent(58, $"<div class=\"v-empty\" {Scope}>Wczytywanie…</div>");
        }
        else if (Visible.Count == 0)
        {
            builder.OpenElement(59, "div");
            builder.AddAttribute(60, "class", "v-empty");
            builder.AddAttribute(61, Scope);
            builder.AddContent(62, _missedOnly ? "Brak nieodebranych połączeń" : "Brak połączeń");
            builder.CloseElement();
        }

        // When Visible is empty the loop renders nothing, so only the empty message above is
        // shown.
        foreach (var c in Visible)
        {
            var chat = Chat.GetChat(c.ChatId);
            var kind = KindOf(c);
            // A row can place a call only if the chat still exists, allows calls, no call is in
            // progress, and the service is available.
            bool canCall = chat is not null && chat.CallsEnabled
                        && Calls.CurrentCall is null && Calls.IsAvailable;

            builder.OpenElement(63, "div");
            builder.AddAttribute(64, "class", "row");
            builder.AddAttribute(65, Scope);
            // Keying by call id keeps each row's identity across reloads, even when new calls are
            // inserted above it.
            builder.SetKey(c.Id);

            if (chat is not null)
            {
                builder.OpenComponent<Avatar>(66);
                builder.AddComponentParameter(67, "Chat", chat);
                builder.AddComponentParameter(68, "Size", 46);
                builder.AddComponentParameter(69, "ShowPresence", true);
                builder.CloseComponent();
            }

            builder.OpenElement(70, "div");
            builder.AddAttribute(71, "class", "meta");
            // The lambda captures this iteration's c. A foreach variable is fresh on each pass, so
            // each row opens its own chat.
            builder.AddAttribute(72, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenChat(c.ChatId)));
            builder.AddAttribute(73, "title", "Otwórz czat");
            builder.AddAttribute(74, Scope);

            builder.OpenElement(75, "div");
            builder.AddAttribute(76, "class", "name " + (kind == CallKind.Missed ? "missed" : ""));
            builder.AddAttribute(77, Scope);
            builder.AddContent(78, chat?.Title ?? "Usunięty czat");
            builder.AddContent(79, " ");
            builder.OpenComponent<OrgBadge>(80);
            builder.AddComponentParameter(81, "Id", c.ChatId);
            builder.AddComponentParameter(82, "Compact", true);
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(84, "div");
            builder.AddAttribute(85, "class", "sub");
            builder.AddAttribute(86, Scope);
            builder.OpenElement(87, "span");
            builder.AddAttribute(88, "class", "dir " + kind.ToString().ToLowerInvariant());
            builder.AddAttribute(89, "title", KindLabel(kind));
            builder.AddAttribute(90, Scope);
            AddIcon(builder, 91, kind switch
            {
                CallKind.Missed => "close",
                CallKind.Outgoing => "forward",
                _ => "reply",
            }, 14);
            builder.CloseElement();
            builder.AddContent(95, c.IsVideo ? "Wideo · " : "");
            builder.AddContent(96, Format.ChatTime(c.StartedAt));
            builder.AddContent(97, Dur(c));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(99, "button");
            builder.AddAttribute(100, "class", "v-icon-btn");
            builder.AddAttribute(101, "title", "Zadzwoń");
            builder.AddAttribute(102, "aria-label", "Zadzwoń: " + chat?.Title);
            builder.AddAttribute(103, "disabled", !canCall);
            builder.AddAttribute(104, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Calls.StartAsync(c.ChatId, false)));
            builder.AddAttribute(105, Scope);
            AddIcon(builder, 106, "phone", 19);
            builder.CloseElement();

            builder.OpenElement(110, "button");
            builder.AddAttribute(111, "class", "v-icon-btn");
            builder.AddAttribute(112, "title", "Połączenie wideo");
            builder.AddAttribute(113, "aria-label", "Połączenie wideo: " + chat?.Title);
            // && binds tighter than ||, so the button is disabled when calling is impossible or
            // the existing chat has video turned off. A missing chat already makes canCall false.
            builder.AddAttribute(114, "disabled", !canCall || chat is not null && !chat.VideoEnabled);
            builder.AddAttribute(115, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Calls.StartAsync(c.ChatId, true)));
            builder.AddAttribute(116, Scope);
            AddIcon(builder, 117, "video", 19);
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    static void AddIcon(RenderTreeBuilder builder, int seq, string name, int size)
    {
        builder.OpenComponent<Icon>(seq);
        builder.AddComponentParameter(seq + 1, "Name", name);
        builder.AddComponentParameter(seq + 2, "Size", size);
        builder.CloseComponent();
    }

    CallKind KindOf(CallInfo c)
    {
        // The user id comes from the chat's own service first and falls back to the global current
        // user.
        var me = Chat.ServiceForChat(c.ChatId)?.CurrentUser?.Id
              ?? Chat.CurrentUser?.Id;
        // When SecondaryOf returns an entry, the id is combined with its Key through
        // AccountManager.Compose, so it matches the form of the ids stored in CallerId and
        // ParticipantIds.
        var org = me is null ? null : Accounts.SecondaryOf(c.ChatId);
        var mine = me is null
            ? null
            : org is null
                ? me
                : AccountManager.Compose(org.Key, me);
        // A call placed by this user counts as outgoing whatever its final state.
        if (c.CallerId == mine) return CallKind.Outgoing;
        // A call is missed if its state is Missed. It is also missed if it ended, was declined or
        // was cancelled without this user among the participants, meaning it finished while others
        // answered or no one did.
        bool missed = c.State == CallState.Missed
                   || ((c.State == CallState.Ended
                     || c.State == CallState.Declined
                     || c.State == CallState.Cancelled)
                    && mine is not null && !c.ParticipantIds.Contains(mine));
        return missed ? CallKind.Missed : CallKind.Incoming;
    }

    static string KindLabel(CallKind k) => k switch
    {
        CallKind.Incoming => "Przychodzące",
        CallKind.Outgoing => "Wychodzące",
        _ => "Nieodebrane",
    };

    static string Dur(CallInfo c)
    {
        // A duration is shown only for ended calls that have an end time.
        if (c.State != CallState.Ended || c.EndedAt is null) return "";
        // For example, a start at 10:00:00 and an end at 10:02:05 give 125 seconds, which becomes
        // " · " plus Format.Duration(125). Anything under one second yields an empty string.
        var d = ((DateTimeOffset)c.EndedAt - c.StartedAt).TotalSeconds;
        return d < 1 ? "" : " · " + Format.Duration((int)d);
    }

    async Task Load()
    {
        // The first StateHasChanged renders the loading state before the await, and the second
        // renders the result.
        _loading = true; StateHasChanged();
        _items = (await Calls.GetHistoryAsync(100)).ToList();
        _loading = false; StateHasChanged();
    }

    void NewCall()
    {
        // Starts no call itself; it only switches to the chats section and opens the new-chat
        // panel.
        Ui.ShowSection(NavSection.Chats);
        Ui.ShowLeft(LeftPanel.NewChat);
    }

    void OpenChat(string chatId)
    {
        // Rows for deleted chats still show, but clicking them does nothing.
        if (Chat.GetChat(chatId) is null) return;
        Ui.ShowSection(NavSection.Chats);
        Ui.OpenChat(chatId);
    }

    protected override async Task OnInitializedAsync()
    {
        // The handler is attached before the first await, and Dispose detaches it.
        Calls.Changed += OnCallsChanged;
        await Load();
    }

    // Zakończenie połączenia przenosi je do historii.
    void OnCallsChanged() => InvokeAsync(async () =>
    {
        // Runs through InvokeAsync so the reload and re-render happen on the component's
        // dispatcher. For example, a current id of "x" followed by null triggers Load, while a new
        // call appearing only re-renders.
        var id = Calls.CurrentCall?.Id;
        if (_lastCallId is not null && id is null) await Load();
        _lastCallId = id;
        StateHasChanged();
    });

    /// <summary>
    /// Without unsubscribing, the service would keep calling into a disposed component.
    /// </summary>
    public void Dispose() => Calls.Changed -= OnCallsChanged;
}
