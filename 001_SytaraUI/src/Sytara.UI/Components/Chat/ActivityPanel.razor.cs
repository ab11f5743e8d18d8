/*
 * Shows the current user's activity feed (mentions, replies, reactions and pins) by building the
 * render tree by hand from the chat service's cached activity list. On initialization it
 * subscribes to the service's Changed event and loads the first page; "load older" asks for the
 * next page using the last cached item's id as the cursor. The selected filter tab narrows the
 * cached items by type, and the result is grouped into day buckets and drawn as clickable rows.
 * Marking items read and opening a row both go through the service. Disposing the component
 * removes the Changed subscription.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Sytara.Shared;
using Sytara.Shared.Contracts;
using Sytara.UI.Services;

namespace Sytara.UI.Components;

/// <summary>
/// Activity feed — who mentioned/replied/reacted to my messages, across my chats.
/// </summary>
public class ActivityPanel : ComponentBase, IDisposable
{
    /// <summary>
    /// Supplies navigation to a chat when a row is opened.
    /// </summary>
    [Inject] private UiState Ui { get; set; } = null!;
    /// <summary>
    /// Source of the cached activity list, unread counts, user and chat lookups, paging and
    /// read-marking; its Changed event drives re-rendering.
    /// </summary>
    [Inject] private IChatService Chat { get; set; } = null!;

    /// <summary>
    /// Added as a valueless attribute to every element this component emits, including inside the
    /// raw markup strings, so that scoped CSS selectors keyed on it match; child components such as
    /// Icon and Avatar do not receive it.
    /// </summary>
    private const string Scope = "b-fiw8w1ctiu";

    /// <summary>
    /// Polish culture used for the month and weekday names in the tooltip and in Relative.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Pl = new("pl-PL");
    /// <summary>
    /// Keys are matched by TypeOf, UnreadOf and EmptyTitle, so a new tab needs entries there too;
    /// array order is the order of the tabs.
    /// </summary>
    private static readonly (string Key, string Label)[] Filters =
    [
        ("all", "Wszystko"),
        ("mentions", "Wzmianki"),
        ("replies", "Odpowiedzi"),
        ("reactions", "Reakcje")
    ];
    /// <summary>
    /// Current filter key; "all" means no type restriction. Only a tab click changes it.
    /// </summary>
    private string _filter = "all";
    /// <summary>
    /// True while a LoadActivityAsync call is awaited; it replaces the list with a loading message
    /// only when nothing is cached yet, and it disables the "load older" button.
    /// </summary>
    private bool _loading;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "act");
        builder.AddAttribute(2, Scope);

        builder.OpenElement(3, "header");
        builder.AddAttribute(4, "class", "v-panel-header");
        builder.AddAttribute(5, Scope);
        builder.AddMarkupContent(6, $"<h2 {Scope}>Aktywność</h2>\n");
        builder.OpenElement(7, "button");
        builder.AddAttribute(8, "class", "v-icon-btn");
        builder.AddAttribute(9, "title", "Oznacz wszystkie jako przeczytane");
        builder.AddAttribute(10, "aria-label", "Oznacz wszystkie jako przeczytane");
        // Disabled when the service reports no unread activity at all; both this header button and
        // the larger button below call MarkAll.
        builder.AddAttribute(11, "disabled", Chat.ActivityUnread == 0);
        builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, MarkAll));
        builder.AddAttribute(13, Scope);
        builder.OpenComponent<Icon>(14);
        builder.AddComponentParameter(15, "Name", "check-double");
        builder.AddComponentParameter(16, "Size", 20);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(17, "\n");

        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "filters");
        builder.AddAttribute(20, "role", "tablist");
        builder.AddAttribute(21, "aria-label", "Filtr aktywności");
        builder.AddAttribute(22, Scope);
        foreach (var (key, label) in Filters)
        {
            var active = _filter == key;
            // UnreadOf returns 0 for "all", so the "all" tab never shows a count badge.
            var unread = UnreadOf(key);
            builder.OpenElement(23, "button");
            builder.AddAttribute(24, "class", "v-chip " + (active ? "active" : ""));
            builder.AddAttribute(25, "role", "tab");
            builder.AddAttribute(26, "aria-selected", active ? "true" : "false");
            // The lambda captures this iteration's key; because the EventCallback targets this
            // component, Blazor re-renders after the handler runs, so setting the field is enough.
            builder.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _filter = key; }));
            builder.AddAttribute(28, Scope);
            builder.AddContent(29, label);
            if (unread > 0)
            {
                builder.OpenElement(30, "b");
                builder.AddAttribute(31, "class", "cnt");
                builder.AddAttribute(32, Scope);
                // Counts above 99 are capped, e.g. 150 shows "99+" while 7 shows "7".
                builder.AddContent(33, unread > 99 ? "99+" : unread.ToString());
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();

        if (Chat.ActivityUnread > 0)
        {
            builder.OpenElement(34, "button");
            builder.AddAttribute(35, "class", "mark-all");
            builder.AddAttribute(36, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, MarkAll));
            builder.AddAttribute(37, Scope);
            builder.OpenComponent<Icon>(38);
            builder.AddComponentParameter(39, "Name", "check-double");
            builder.AddComponentParameter(40, "Size", 16);
            builder.CloseComponent();
            builder.AddContent(41, " Oznacz wszystkie jako przeczytane");
            builder.CloseElement();
        }

        builder.OpenElement(42, "div");
        builder.AddAttribute(43, "class", "list v-scroll");
        builder.AddAttribute(44, Scope);
        // The loading text appears only for an empty cache; while older pages load, the existing
        // rows stay visible.
        if (_loading && Chat.CachedActivity.Count == 0)
        {
            builder.AddMarkupContent(45, $"<div class=\"v-empty\" {Scope}>Wczytywanie…</div>");
        }
        else if (Visible.Count == 0)
        {
            builder.OpenElement(46, "div");
            builder.AddAttribute(47, "class", "empty");
            builder.AddAttribute(48, Scope);
            builder.OpenElement(49, "span");
            builder.AddAttribute(50, "class", "empty-ic");
            builder.AddAttribute(51, Scope);
            builder.OpenComponent<Icon>(52);
            builder.AddComponentParameter(53, "Name", "bell");
            builder.AddComponentParameter(54, "Size", 30);
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(55, "\n");
            builder.OpenElement(56, "b");
            builder.AddAttribute(57, Scope);
            builder.AddContent(58, EmptyTitle);
            builder.CloseElement();
            builder.AddMarkupContent(59, "\n");
            builder.AddMarkupContent(60, $"<span {Scope}>Gdy ktoś Cię oznaczy (@), odpowie na Twoją wiadomość lub zareaguje, zobaczysz to tutaj.</span>");
            builder.CloseElement();
        }

        // Visible is rebuilt on every access. GroupBy keeps groups in the order their first item
        // appears and keeps items in cache order, so headings follow the cache's ordering. An
        // empty Visible simply draws no groups.
        foreach (var group in Visible.GroupBy(a => Bucket(a.CreatedAt)))
        {
            builder.OpenElement(61, "div");
            builder.AddAttribute(62, "class", "v-section-label");
            builder.AddAttribute(63, Scope);
            builder.AddContent(64, group.Key);
            builder.CloseElement();

            foreach (var a in group)
            {
                // Either lookup may return null; the row then falls back to the name, title and
                // kind carried on the activity item itself.
                var actor = Chat.GetUser(a.ActorId);
                var chat = Chat.GetChat(a.ChatId);

                builder.OpenElement(65, "button");
                builder.AddAttribute(66, "class", "row " + (a.IsRead ? "" : "unread"));
                builder.AddAttribute(67, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Open(a)));
                builder.AddAttribute(68, Scope);
                // Keying by item id keeps each row's identity when older pages are appended or the
                // filter changes; ids must be unique among the rows of a group.
                builder.SetKey(a.Id);

                builder.OpenElement(69, "span");
                builder.AddAttribute(70, "class", "av");
                builder.AddAttribute(71, Scope);
                if (actor is not null)
                {
                    builder.OpenComponent<Avatar>(72);
                    builder.AddComponentParameter(73, "User", actor);
                    builder.AddComponentParameter(74, "Size", 42);
                    builder.AddComponentParameter(75, "ShowPresence", false);
                    builder.CloseComponent();
                }
                else
                {
                    builder.OpenElement(76, "span");
                    builder.AddAttribute(77, "class", "av-fallback");
                    builder.AddAttribute(78, Scope);
                    builder.OpenComponent<Icon>(79);
                    builder.AddComponentParameter(80, "Name", "contact");
                    builder.AddComponentParameter(81, "Size", 20);
                    builder.CloseComponent();
                    builder.CloseElement();
                }
                builder.OpenElement(82, "span");
                // The badge class is the lowercased enum name, e.g. Reaction becomes "reaction".
                builder.AddAttribute(83, "class", "badge " + TypeClass(a.Type));
                builder.AddAttribute(84, Scope);
                switch (a.Type)
                {
                    case ActivityType.Reaction:
                        // A reaction without an emoji shows a thumbs-up in the badge.
                        builder.AddContent(85, a.Emoji ?? "👍");
                        break;
                    case ActivityType.Mention:
                        builder.AddMarkupContent(86, $"<b {Scope}>@</b>");
                        break;
                    case ActivityType.Reply:
                        builder.OpenComponent<Icon>(87);
                        builder.AddComponentParameter(88, "Name", "reply");
                        builder.AddComponentParameter(89, "Size", 12);
                        builder.CloseComponent();
                        break;
                    // Pin and any other type fall through to the pin icon.
                    default:
                        builder.OpenComponent<Icon>(90);
                        builder.AddComponentParameter(91, "Name", "pin");
                        builder.AddComponentParameter(92, "Size", 12);
                        builder.CloseComponent();
                        break;
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(93, "\n");

                builder.OpenElement(94, "span");
                builder.AddAttribute(95, "class", "body");
                builder.AddAttribute(96, Scope);
                builder.OpenElement(97, "span");
                builder.AddAttribute(98, "class", "line1");
                builder.AddAttribute(99, Scope);
                builder.OpenElement(100, "b");
                builder.AddAttribute(101, Scope);
                builder.AddContent(102, actor?.DisplayName ?? a.ActorName);
                builder.CloseElement();
                builder.AddContent(103, " ");
                builder.AddContent(104, ActionText(a));
                builder.CloseElement();
                builder.AddMarkupContent(105, "\n");
                builder.OpenElement(106, "span");
                builder.AddAttribute(107, "class", "chat");
                builder.AddAttribute(108, Scope);
                builder.OpenComponent<Icon>(109);
                builder.AddComponentParameter(110, "Name", ChatIcon(a, chat));
                builder.AddComponentParameter(111, "Size", 12);
                builder.CloseComponent();
                builder.AddContent(112, " ");
                builder.AddContent(113, chat?.Title ?? a.ChatTitle);
                builder.AddContent(114, " ");
                builder.OpenComponent<OrgBadge>(115);
                builder.AddComponentParameter(116, "Id", a.ChatId);
                builder.CloseComponent();
                builder.CloseElement();
                if (!string.IsNullOrWhiteSpace(a.Preview))
                {
                    builder.OpenElement(117, "span");
                    builder.AddAttribute(118, "class", "preview");
                    builder.AddAttribute(119, Scope);
                    builder.AddContent(120, a.Preview);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.AddMarkupContent(121, "\n");

                builder.OpenElement(122, "span");
                builder.AddAttribute(123, "class", "side");
                builder.AddAttribute(124, Scope);
                builder.OpenElement(125, "span");
                builder.AddAttribute(126, "class", "time");
                builder.AddAttribute(127, "title", a.CreatedAt.ToLocalTime().ToString("d MMMM yyyy, HH:mm", Pl));
                builder.AddAttribute(128, Scope);
                builder.AddContent(129, Relative(a.CreatedAt));
                builder.CloseElement();
                if (!a.IsRead)
                    builder.AddMarkupContent(130, $"<span class=\"dot\" aria-label=\"Nieprzeczytane\" {Scope}></span>");
                builder.CloseElement();

                builder.CloseElement();
            }
        }

        // Shown only when the service reports more pages and at least one item is cached, since
        // More needs the last cached id as its cursor.
        if (Chat.ActivityHasMore && Chat.CachedActivity.Count > 0)
        {
            builder.OpenElement(131, "button");
            builder.AddAttribute(132, "class", "more");
            builder.AddAttribute(133, "disabled", _loading);
            builder.AddAttribute(134, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, More));
            builder.AddAttribute(135, Scope);
            builder.AddContent(136, _loading ? "Wczytywanie…" : "Wczytaj starsze");
            builder.CloseElement();
        }

        builder.OpenElement(137, "div");
        builder.AddAttribute(138, "class", "foot");
        builder.AddAttribute(139, Scope);
        builder.OpenComponent<Icon>(140);
        builder.AddComponentParameter(141, "Name", "info");
        builder.AddComponentParameter(142, "Size", 14);
        builder.CloseComponent();
        builder.AddMarkupContent(143, " Powiadomienia są przechowywane przez 30 dni");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Maps a filter key to an activity type; "all" and any unknown key give null, which Visible
    /// treats as "no restriction".
    /// </summary>
    private static ActivityType? TypeOf(string f) => f switch
    {
        "mentions" => ActivityType.Mention,
        "replies" => ActivityType.Reply,
        "reactions" => ActivityType.Reaction,
        _ => null
    };

    /// <summary>
    /// The pattern is true when TypeOf returns null, so every item passes; otherwise only items of
    /// the matching type pass.
    /// </summary>
    private List<ActivityItem> Visible => Chat.CachedActivity.Where(a => TypeOf(_filter) is not { } t || a.Type == t).ToList();

    /// <summary>
    /// For a key other than "all", comparing the type with the lifted nullable means an unknown key
    /// matches nothing and counts 0.
    /// </summary>
    private int UnreadOf(string f) => f == "all" ? 0 :
        Chat.CachedActivity.Count(a => !a.IsRead && a.Type == TypeOf(f));

    private string EmptyTitle => _filter switch
    {
        "mentions" => "Brak wzmianek",
        "replies" => "Brak odpowiedzi",
        "reactions" => "Brak reakcji",
        _ => "Brak aktywności"
    };

    private static string ActionText(ActivityItem a) => a.Type switch
    {
        ActivityType.Mention => "wspomina o Tobie",
        ActivityType.Reply => "odpowiada na Twoją wiadomość",
        ActivityType.Reaction => "reaguje " + a.Emoji + " na Twoją wiadomość",
        ActivityType.Pin => "przypina wiadomość",
        _ => ""
    };

    /// <summary>
    /// Produces the CSS class for the badge from the enum name.
    /// </summary>
    private static string TypeClass(ActivityType t) => t.ToString().ToLowerInvariant();

    /// <summary>
    /// Prefers the live chat's kind and falls back to the kind stored on the item; any kind other
    /// than Direct or Channel gets the group icon.
    /// </summary>
    private static string ChatIcon(ActivityItem a, Chat? c) => (c?.Kind ?? a.ChatKind) switch
    {
        ChatKind.Direct => "chat",
        ChatKind.Channel => "channel",
        _ => "users"
    };

    /// <summary>
    /// Compares local calendar dates, not elapsed time. Something three days ago gives "Ten
    /// tydzień"; exactly seven days ago is not later than today minus seven, so it gives "Starsze".
    /// A future date also lands in "Ten tydzień".
    /// </summary>
    private static string Bucket(DateTimeOffset t)
    {
        var d = t.ToLocalTime().Date;
        var today = DateTime.Today;
        if (d == today) return "Dziś";
        if (d == today.AddDays(-1)) return "Wczoraj";
        return d > today.AddDays(-7) ? "Ten tydzień" : "Starsze";
    }

    /// <summary>
    /// Checks run in order: under a minute gives "teraz", under an hour gives whole minutes, later
    /// today gives whole hours (3.5 h shows "3 godz."), yesterday gives "wczoraj", under seven days
    /// gives the weekday name, and anything older gives day and short month. Something 90 minutes
    /// old that crossed midnight skips the hours branch and shows "wczoraj".
    /// </summary>
    private static string Relative(DateTimeOffset t)
    {
        // Subtracting DateTimeOffset values compares instants, so the stored offset of the item
        // does not matter.
        var span = DateTimeOffset.Now - t;
        var d = t.ToLocalTime().Date;
        if (span.TotalMinutes < 1) return "teraz";
        if (span.TotalMinutes < 60) return $"{(int)span.TotalMinutes} min";
        if (d == DateTime.Today) return $"{(int)span.TotalHours} godz.";
        if (d == DateTime.Today.AddDays(-1)) return "wczoraj";
        return span.TotalDays < 7 ? t.ToLocalTime().ToString("dddd", Pl) : t.ToLocalTime().ToString("d MMM", Pl);
    }

    /// <summary>
    /// Subscribes before loading so changes raised during the load still trigger a render. Load
    /// errors are swallowed, so the panel shows whatever is cached, and _loading is cleared either
    /// way. Blazor renders once at the first await, which is when the loading text appears.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        Chat.Changed += OnChanged;
        _loading = true;
        try { await Chat.LoadActivityAsync(); } catch { }
        _loading = false;
    }

    private async Task More()
    {
        // Without a cached item there is no cursor to page from.
        if (Chat.CachedActivity.Count == 0) return;
        _loading = true;
        // Passes the id of the last cached item as the paging cursor. The event handler renders at
        // its first await, so the button reads "Wczytywanie…" until the load finishes or fails.
        try { await Chat.LoadActivityAsync(Chat.CachedActivity[^1].Id); } catch { }
        _loading = false;
    }

    private async Task MarkAll()
    {
        // Under "all" the parameterless overload is used; under a type filter only the visible
        // unread ids are sent, so unread items of other types stay unread.
        if (_filter == "all") await Chat.MarkActivityReadAsync();
        else await Chat.MarkActivityReadAsync(Visible.Where(a => !a.IsRead).Select(a => a.Id).ToList());
    }

    /// <summary>Jump to the message, opening its chat — a deep link.</summary>
    private async Task Open(ActivityItem a)
    {
        // Hands the chat and message ids to ChatNav.JumpTo, then opens the chat through UiState.
        // The read-marking call is skipped for items that are already read.
        ChatNav.JumpTo(a.ChatId, a.MessageId);
        Ui.OpenChat(a.ChatId);
        if (!a.IsRead) await Chat.MarkActivityReadAsync([a.Id]);
    }

    /// <summary>
    /// Changed may be raised outside the renderer's synchronization context; InvokeAsync marshals
    /// StateHasChanged onto it.
    /// </summary>
    private void OnChanged() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Removes the handler so the service no longer holds this component or calls StateHasChanged
    /// on it after disposal.
    /// </summary>
    public void Dispose() => Chat.Changed -= OnChanged;
}
