/*
 * Renders a side panel listing a chat's media, documents or links, or media from every chat,
 * grouped by month and split into three tabs. Each tab keeps its own message list in _data.
 * LoadMore fills that list 60 messages at a time, using the last loaded message as the anchor for
 * the next request. OnScroll asks JavaScript whether the scroll box is near its bottom and then
 * calls LoadMore. When a single chat's server history returns nothing on the first page, messages
 * the chat service already holds are filtered locally instead. Clicks either open a media item or
 * jump to the message in its chat and close the panel.
 */
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Sytara.Shared;
using Sytara.Shared.Contracts;
using Sytara.UI.Services;

namespace Sytara.UI.Components;

/// <summary>
/// Galeria mediów czatu — multimedia, dokumenty albo linki. Działa dla jednego
/// czatu (AllChats = false) oraz dla wszystkich czatów ("Wszystkie multimedia").
///
/// Listy ładują się porcjami po 60 pozycji (kotwica = najstarszy załadowany),
/// kolejne porcje dociągane są przy przewijaniu. Przy pustej historii serwera
/// multimedia pokazywane są z wiadomości już załadowanych w czacie.
/// </summary>
public class MediaGallery : ComponentBase
{
    /// <summary>
    /// Added as a bare attribute to every element so scoped CSS applies. The same literal is
    /// written inside the raw markup strings for the loading text and the GIF badge, so those must
    /// change with it.
    /// </summary>
    private const string Scope = "b-3nztjl5u4i";

    /// <summary>True = multimedia ze wszystkich czatów zamiast jednego.</summary>
    [Parameter] public bool AllChats { get; set; }
    /// <summary>
    /// Used for the count badges, the per-chat media requests, the local fallback and the history
    /// date. It is not used for loading when AllChats is true.
    /// </summary>
    [Parameter] public string ChatId { get; set; } = "";
    /// <summary>Zakładka startowa — "media", "docs" albo "links".</summary>
    [Parameter] public string InitialTab { get; set; } = "media";
    [Parameter] public EventCallback OnClose { get; set; }
    /// <summary>Wywoływane po przejściu do wiadomości w czacie, przed zamknięciem panelu.</summary>
    [Parameter] public EventCallback OnNavigated { get; set; }

    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private UiState Ui { get; set; } = null!;
    [Inject] private IChatService Svc { get; set; } = null!;

    private static readonly (string Key, string Label)[] Tabs =
    {
        ("media", "Multimedia"),
        ("docs", "Dokumenty"),
        ("links", "Linki")
    };

    /// <summary>
    /// One list per tab key, built up across pages. The last element is sent as the before anchor
    /// for the next page, so its order decides where paging resumes.
    /// </summary>
    private readonly Dictionary<string, List<Message>> _data = new();
    /// <summary>
    /// Tab keys whose most recent page held fewer than 60 messages. Such a tab stops paging and
    /// shows the history footer.
    /// </summary>
    private readonly HashSet<string> _done = new();
    /// <summary>
    /// Fetched only for a single chat and left null when AllChats is set or the request fails. A
    /// null value hides the tab badges and makes HistoryFrom fall back to the chat's own date.
    /// </summary>
    private MediaCounts? _counts;
    private string _tab = "media";
    private bool _loading;
    private bool _showAll;
    private ElementReference _scroll;

    /// <summary>
    /// A tab that has never been loaded yields a fresh empty list that is not stored. Rendering
    /// therefore does not create entries in _data.
    /// </summary>
    private List<Message> Items => _data.TryGetValue(_tab, out var l) ? l : new();

    /// <summary>Data, od której dostępna jest historia — z liczników albo z czatu.</summary>
    private DateTimeOffset? HistoryFrom => _counts?.VisibleFrom ?? Svc.GetChat(ChatId)?.HistoryFrom;

    /// <summary>
    /// Callers must have checked that _counts is not null, as RenderTabs does. Any key other than
    /// media or docs reads the link count.
    /// </summary>
    private int Count(string k) => k switch
    {
        "media" => _counts.Media,
        "docs" => _counts.Docs,
        _ => _counts.Links
    };

    private string EmptyTitle => _tab switch
    {
        "media" => "Brak multimediów",
        "docs" => "Brak dokumentów",
        _ => "Brak linków"
    };

    private string EmptyAllLabel => _tab switch
    {
        "media" => "multimedia",
        "docs" => "dokumenty",
        _ => "linki"
    };

    private string EmptyText => (_tab, AllChats) switch
    {
        ("media", false) => "Tutaj będą się pojawiały multimedia udostępniane w tym czacie.",
        ("docs", false) => "Tutaj będą się pojawiały dokumenty udostępniane w tym czacie.",
        ("links", false) => "Tutaj będą się pojawiały linki udostępniane w tym czacie.",
        ("media", true) => "Tutaj będą się pojawiały multimedia ze wszystkich Twoich czatów.",
        ("docs", true) => "Tutaj będą się pojawiały dokumenty ze wszystkich Twoich czatów.",
        _ => "Tutaj będą się pojawiały linki ze wszystkich Twoich czatów."
    };

    /// <summary>
    /// Sequence numbers are fixed literals in separate ranges: header 3–18, tabs 20–34, body 36
    /// onward. Each helper consumes a block starting at the number it is given, so new elements
    /// need numbers that fall outside these blocks.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "mg");
        b.AddAttribute(2, Scope);
        RenderHeader(b);
        RenderTabs(b);

        b.OpenElement(36, "div");
        b.AddAttribute(37, "class", "mg-body v-scroll");
        b.AddAttribute(38, "onscroll", EventCallback.Factory.Create<EventArgs>(this, OnScroll));
        b.AddAttribute(39, Scope);
        // The captured reference is what OnScroll passes to the JavaScript near-bottom check.
        b.AddElementReferenceCapture(40, r => _scroll = r);

        var items = Items;
        if (_tab == "media") RenderMedia(b, items);
        else if (_tab == "docs") RenderDocs(b, items);
        else RenderLinks(b, items);

        // The loading line appears under items already shown. The empty state appears only when
        // nothing is loading and the tab list is empty.
        if (_loading)
            b.AddMarkupContent(150, "<div class=\"mg-loading\" b-3nztjl5u4i>Wczytywanie…</div>");
        else if (items.Count == 0)
            RenderEmpty(b);

        // The footer appears only for a single chat, once the current tab has reached its last
        // page and nothing is loading.
        if (!AllChats && HistoryFrom is { } from && !_loading && _done.Contains(_tab))
        {
            b.OpenElement(175, "p");
            b.AddAttribute(176, "class", "mg-foot");
            b.AddAttribute(177, Scope);
            b.AddMarkupContent(178, "Historia dostępna od ");
            b.AddContent(179, from.ToLocalTime().ToString("dd.MM.yyyy"));
            b.CloseElement();
        }
        b.CloseElement();

        // The all-chats panel is layered inside this one. Its OnClose only hides it. Its
        // OnNavigated closes this gallery too, so jumping to a message from there dismisses both
        // panels.
        if (_showAll)
        {
            b.OpenComponent<AllMediaPanel>(180);
            b.AddComponentParameter(181, "InitialTab", _tab);
            b.AddComponentParameter(182, "OnClose", EventCallback.Factory.Create(this, () => { _showAll = false; }));
            b.AddComponentParameter(183, "OnNavigated", EventCallback.Factory.Create(this, () => OnClose.InvokeAsync()));
            b.CloseComponent();
        }
        b.CloseElement();
    }

    private void RenderHeader(RenderTreeBuilder b)
    {
        b.OpenElement(3, "header");
        b.AddAttribute(4, "class", "v-panel-header mg-head");
        b.AddAttribute(5, Scope);
        b.OpenElement(6, "button");
        b.AddAttribute(7, "class", "v-icon-btn");
        b.AddAttribute(8, "title", "Wróć");
        b.AddAttribute(9, "aria-label", "Wróć");
        b.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnClose.InvokeAsync()));
        b.AddAttribute(11, Scope);
        RenderIcon(b, 12, "back", 20);
        b.CloseElement();
        b.OpenElement(16, "h2");
        b.AddAttribute(17, Scope);
        b.AddContent(18, AllChats ? "Multimedia ze wszystkich czatów" : "Multimedia, linki i dokumenty");
        b.CloseElement();
        b.CloseElement();
    }

    private void RenderTabs(RenderTreeBuilder b)
    {
        b.OpenElement(20, "div");
        b.AddAttribute(21, "class", "mg-tabs");
        b.AddAttribute(22, "role", "tablist");
        b.AddAttribute(23, Scope);
        foreach (var (key, label) in Tabs)
        {
            b.OpenElement(24, "button");
            b.AddAttribute(25, "role", "tab");
            b.AddAttribute(26, "aria-selected", _tab == key);
            b.AddAttribute(27, "class", _tab == key ? "on" : "");
            b.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Switch(key)));
            b.AddAttribute(29, Scope);
            b.AddContent(30, label);
            // Badges are shown only when counts arrived and the tab's count is positive.
            if (_counts != null && Count(key) > 0)
            {
                b.OpenElement(31, "span");
                b.AddAttribute(32, "class", "mg-count");
                b.AddAttribute(33, Scope);
                b.AddContent(34, Count(key));
                b.CloseElement();
            }
            b.CloseElement();
        }
        b.CloseElement();
    }

    private void RenderMedia(RenderTreeBuilder b, List<Message> items)
    {
        // GroupBy puts every message of one month into one group even if those messages are not
        // adjacent. Groups come out in the order their first message appears in the list.
        foreach (var group in items.GroupBy(m => MonthKey(m.SentAt)))
        {
            // Any message in the group gives the same label, because the label depends only on
            // local year and month.
            RenderMonth(b, 41, group.First().SentAt);
            b.OpenElement(46, "div");
            b.AddAttribute(47, "class", "mg-grid");
            b.AddAttribute(48, Scope);
            foreach (var m in group)
            {
                var att = m.Attachment;
                // A message counts as video by its kind or by a video/ content type. Either one
                // also suppresses the GIF badge.
                var video = m.Kind == MessageKind.Video || att.ContentType.StartsWith("video/");
                // Video cells use only the thumbnail. Image cells fall back from thumbnail to full
                // Url, and with neither they show a placeholder icon.
                var thumb = video ? att.ThumbnailUrl
                    : !string.IsNullOrEmpty(att.ThumbnailUrl) ? att.ThumbnailUrl
                    : !string.IsNullOrEmpty(att.Url) ? att.Url
                    : null;

                b.OpenElement(49, "button");
                b.AddAttribute(50, "class", "mg-cell");
                b.AddAttribute(51, "title", CellTitle(m));
                b.AddAttribute(52, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenMedia(m)));
                b.AddAttribute(53, Scope);
                // Keying by message id keeps existing cells stable when a later page is appended
                // to the list.
                b.SetKey(m.Id);
                if (thumb != null)
                {
                    b.OpenElement(54, "img");
                    b.AddAttribute(55, "src", thumb);
                    b.AddAttribute(56, "alt", att.FileName);
                    b.AddAttribute(57, "loading", "lazy");
                    b.AddAttribute(58, "decoding", "async");
                    b.AddAttribute(59, Scope);
                    b.CloseElement();
                }
                else
                {
                    b.OpenElement(60, "span");
                    b.AddAttribute(61, "class", "mg-ph");
                    b.AddAttribute(62, Scope);
                    RenderIcon(b, 63, video ? "video" : "image", 26);
                    b.CloseElement();
                }

                if (video)
                {
                    b.OpenElement(66, "span");
                    b.AddAttribute(67, "class", "mg-dur");
                    b.AddAttribute(68, Scope);
                    RenderIcon(b, 69, "play", 12);
                    b.AddContent(72, " ");
                    // A missing duration is formatted as zero seconds.
                    b.AddContent(73, Format.Duration(att.DurationSeconds.GetValueOrDefault()));
                    b.CloseElement();
                }
                else if (m.Kind == MessageKind.Gif || att.ContentType == "image/gif")
                {
                    b.AddMarkupContent(74, "<span class=\"mg-dur\" b-3nztjl5u4i>GIF</span>");
                }

                if (AllChats)
                {
                    b.OpenElement(75, "span");
                    b.AddAttribute(76, "class", "mg-chat-tag");
                    b.AddAttribute(77, Scope);
                    b.AddContent(78, ChatName(m.ChatId));
                    b.CloseElement();
                }
                b.CloseElement();
            }
            b.CloseElement();
        }
    }

    private void RenderDocs(RenderTreeBuilder b, List<Message> items)
    {
        foreach (var group in items.GroupBy(m => MonthKey(m.SentAt)))
        {
            RenderMonth(b, 79, group.First().SentAt);
            foreach (var m in group)
            {
                b.OpenElement(83, "div");
                b.AddAttribute(84, "class", "mg-file");
                b.AddAttribute(85, Scope);
                b.SetKey(m.Id);
                b.OpenComponent<FileMessage>(86);
                b.AddComponentParameter(87, "Message", m);
                b.CloseComponent();
                RenderMeta(b, 89, m);
                b.CloseElement();
            }
        }
    }

    private void RenderLinks(RenderTreeBuilder b, List<Message> items)
    {
        foreach (var group in items.GroupBy(m => MonthKey(m.SentAt)))
        {
            RenderMonth(b, 101, group.First().SentAt);
            foreach (var m in group)
            {
                // At most five distinct links per message get their own row.
                var urls = Links(m.Text).Take(5).ToList();
                b.OpenElement(105, "div");
                b.AddAttribute(106, "class", "mg-link");
                b.AddAttribute(107, Scope);
                b.SetKey(m.Id);
                foreach (var url in urls)
                {
                    b.OpenElement(108, "a");
                    b.AddAttribute(109, "class", "mg-doc");
                    b.AddAttribute(110, "href", url);
                    b.AddAttribute(111, "target", "_blank");
                    b.AddAttribute(112, "rel", "noopener noreferrer");
                    b.AddAttribute(113, "title", url);
                    b.AddAttribute(114, Scope);
                    b.OpenElement(115, "span");
                    b.AddAttribute(116, "class", "mg-doc-ic link");
                    b.AddAttribute(117, Scope);
                    RenderIcon(b, 118, "link", 18);
                    b.CloseElement();
                    b.OpenElement(122, "span");
                    b.AddAttribute(123, "class", "mg-main");
                    b.AddAttribute(124, Scope);
                    b.OpenElement(125, "span");
                    b.AddAttribute(126, "class", "mg-title");
                    b.AddAttribute(127, Scope);
                    b.AddContent(128, Host(url));
                    b.CloseElement();
                    b.OpenElement(130, "span");
                    b.AddAttribute(131, "class", "mg-url");
                    b.AddAttribute(132, Scope);
                    b.AddContent(133, url);
                    b.CloseElement();
                    b.CloseElement();
                    b.CloseElement();
                }

                // Only the URLs shown above are removed, so a sixth link and any beyond it stay in
                // the snippet text.
                var snippet = Snippet(m.Text, urls);
                if (!string.IsNullOrEmpty(snippet))
                {
                    b.OpenElement(134, "p");
                    b.AddAttribute(135, "class", "mg-snip");
                    b.AddAttribute(136, Scope);
                    b.AddContent(137, snippet);
                    b.CloseElement();
                }
                RenderMeta(b, 138, m);
                b.CloseElement();
            }
        }
    }

    private void RenderEmpty(RenderTreeBuilder b)
    {
        b.OpenElement(151, "div");
        b.AddAttribute(152, "class", "mg-empty");
        b.AddAttribute(153, Scope);
        b.OpenElement(154, "span");
        b.AddAttribute(155, "class", "mg-empty-ic");
        b.AddAttribute(156, Scope);
        RenderIcon(b, 157, _tab == "media" ? "image" : _tab == "docs" ? "file" : "link", 34);
        b.CloseElement();
        b.OpenElement(161, "h3");
        b.AddAttribute(162, Scope);
        b.AddContent(163, EmptyTitle);
        b.CloseElement();
        b.OpenElement(165, "p");
        b.AddAttribute(166, Scope);
        b.AddContent(167, EmptyText);
        b.CloseElement();
        // The button to view all chats is offered only for a single chat, and setting _showAll
        // opens AllMediaPanel on the next render.
        if (!AllChats)
        {
            b.OpenElement(168, "button");
            b.AddAttribute(169, "class", "v-btn v-btn-ghost");
            b.AddAttribute(170, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _showAll = true; }));
            b.AddAttribute(171, Scope);
            b.AddContent(172, "Zobacz ");
            b.AddContent(173, EmptyAllLabel);
            b.AddMarkupContent(174, " ze wszystkich czatów");
            b.CloseElement();
        }
        b.CloseElement();
    }

    /// <summary>Nagłówek grupy miesięcznej.</summary>
    private static void RenderMonth(RenderTreeBuilder b, int seq, DateTimeOffset t)
    {
        // Consumes sequence numbers seq through seq+3.
        b.OpenElement(seq, "h3");
        b.AddAttribute(seq + 1, "class", "mg-month");
        b.AddAttribute(seq + 2, Scope);
        b.AddContent(seq + 3, MonthLabel(t));
        b.CloseElement();
    }

    /// <summary>Wiersz z nadawcą, datą i przejściem do wiadomości w czacie.</summary>
    private void RenderMeta(RenderTreeBuilder b, int seq, Message m)
    {
        // Consumes seq through seq+11, with seq+6 unused. For example, 89 covers 89–100 and 138
        // covers 138–149, which is why the links tab starts at 101 and the loading line at 150.
        b.OpenElement(seq, "div");
        b.AddAttribute(seq + 1, "class", "mg-meta");
        b.AddAttribute(seq + 2, Scope);
        b.OpenElement(seq + 3, "span");
        b.AddAttribute(seq + 4, Scope);
        b.AddContent(seq + 5, Meta(m));
        b.CloseElement();
        b.OpenElement(seq + 7, "button");
        b.AddAttribute(seq + 8, "class", "mg-goto");
        b.AddAttribute(seq + 9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowInChat(m)));
        b.AddAttribute(seq + 10, Scope);
        b.AddMarkupContent(seq + 11, "Pokaż w czacie");
        b.CloseElement();
        b.CloseElement();
    }

    private static void RenderIcon(RenderTreeBuilder b, int seq, string name, int size)
    {
        // Consumes seq through seq+2, so callers leave three numbers free for each icon.
        b.OpenComponent<Icon>(seq);
        b.AddComponentParameter(seq + 1, "Name", name);
        b.AddComponentParameter(seq + 2, "Size", size);
        b.CloseComponent();
    }

    protected override async Task OnInitializedAsync()
    {
        // Any value other than the three tab keys starts on media.
        _tab = InitialTab is "media" or "docs" or "links" ? InitialTab : "media";
        if (!AllChats && !string.IsNullOrEmpty(ChatId))
            try { _counts = await Svc.GetChatMediaCountsAsync(ChatId); } catch { }
        // Loads only the starting tab. Other tabs load when first selected.
        await LoadMore();
    }

    private async Task Switch(string tab)
    {
        _tab = tab;
        // Wracając do już otwartej zakładki zostaje jej wczytany stan.
        if (!_data.ContainsKey(tab)) await LoadMore();
    }

    private async Task LoadMore()
    {
        // This guard stops overlapping loads triggered by scrolling and tab switches, and skips
        // tabs that have already finished.
        if (_loading || _done.Contains(_tab)) return;
        // The tab is copied because _tab can change during the await. Results must go to the tab
        // that requested them.
        var tab = _tab;
        _loading = true;

        // The list is created before awaiting. A Switch back to this tab during the load then
        // finds the key and does not start a second first-page load.
        if (!_data.TryGetValue(tab, out var list)) _data[tab] = list = new List<Message>();
        // Null on the first page, which is also the signal that allows the local fallback.
        var before = list.LastOrDefault()?.Id;

        IReadOnlyList<Message> page;
        try
        {
            page = AllChats
                ? await Svc.GetAllMediaAsync(tab, before, 60)
                : await Svc.GetChatMediaAsync(ChatId, tab, before, 60);

            // Pusta pierwsza porcja z serwera — uzupełnienie z wiadomości, które czat już zna.
            if (page.Count == 0 && before == null && !AllChats)
                page = LocalFallback(tab);
        }
        catch
        {
            // An empty list is dropped so the tab counts as not started. The tab is not marked
            // done, so a later switch or scroll can retry.
            if (list.Count == 0) _data.Remove(tab);
            _loading = false;
            return;
        }

        // Bez duplikatów wiadomości już załadowanych.
        var known = list.Select(m => m.Id).ToHashSet();
        list.AddRange(page.Where(m => !known.Contains(m.Id)));
        // The page is measured before duplicates are removed. A page of 60 already-known messages
        // still keeps paging, while 59 new ones end it.
        if (page.Count < 60) _done.Add(tab);
        _loading = false;
    }

    /// <summary>Załadowana już część listy klasyfikowana według zakładki.</summary>
    private IReadOnlyList<Message> LocalFallback(string tab) =>
        Svc.GetMessages(ChatId)
            .Where(m => !m.Deleted && tab switch
            {
                "media" => m.Attachment != null
                    && (m.Kind == MessageKind.Image
                        || m.Kind is MessageKind.Video or MessageKind.Gif
                        || m.Attachment.ContentType.StartsWith("image/")
                        || m.Attachment.ContentType.StartsWith("video/")),
                "docs" => m.Attachment != null && m.Kind == MessageKind.File,
                _ => Links(m.Text).Any()
            })
            .OrderByDescending(m => m.SentAt)
            .ToList();

    /// <summary>Dociąga kolejną porcję, gdy widać dno listy.</summary>
    private async Task OnScroll()
    {
        // Checks the guard before the interop call, so scroll events during a load or after the
        // last page cost nothing.
        if (_loading || _done.Contains(_tab)) return;
        try
        {
            // Any interop failure is swallowed, so the next scroll event simply tries again.
            if (await JS.InvokeAsync<bool>("sytara.isNearBottom", _scroll))
                await LoadMore();
        }
        catch { }
    }

    private void OpenMedia(Message m)
    {
        // Items without an attachment URL do nothing when clicked.
        if (string.IsNullOrEmpty(m.Attachment?.Url)) return;
        ChatNav.ShowImage(m);
    }

    private async Task ShowInChat(Message m)
    {
        // Switches chats only when the target differs from the active chat. The jump is then
        // requested for the message's own chat.
        if (Ui.ActiveChatId != m.ChatId) Ui.OpenChat(m.ChatId);
        ChatNav.JumpTo(m.ChatId, m.Id);
        // OnNavigated runs before OnClose, so the parent learns of the navigation while the panel
        // is still open.
        await OnNavigated.InvokeAsync();
        await OnClose.InvokeAsync();
    }

    private string Sender(Message m) =>
        m.SenderId == Svc.CurrentUser?.Id ? "Ty" : Svc.GetUser(m.SenderId)?.DisplayName ?? "Nieznany";

    private string ChatName(string chatId) => Svc.GetChat(chatId)?.Title ?? "Czat";

    /// <summary>
    /// The chat name is added only in the all-chats view. Null entries are dropped before joining,
    /// so no empty separator appears.
    /// </summary>
    private string Meta(Message m) => string.Join(" · ",
        new[] { Sender(m), m.SentAt.ToLocalTime().ToString("d MMM yyyy, HH:mm", Pl), AllChats ? ChatName(m.ChatId) : null }
            .Where(s => s != null));

    /// <summary>Podpowiedź kafelka: nazwa pliku, nadawca i moment wysłania.</summary>
    private string CellTitle(Message m) => m.Attachment?.FileName + " · " + Meta(m);

    /// <summary>Etykieta grupy: "Ten miesiąc" albo nazwa miesiąca z rokiem.</summary>
    private static int MonthKey(DateTimeOffset t) => t.ToLocalTime().Year * 12 + t.ToLocalTime().Month;
    private static string MonthLabel(DateTimeOffset t)
    {
        var l = t.ToLocalTime();
        var now = DateTimeOffset.Now;
        // Compares the message's local date with the current local month. Older months use the
        // Polish month name with its first letter upper-cased, followed by the year.
        if (l.Year == now.Year && l.Month == now.Month) return "Ten miesiąc";
        var name = Pl.DateTimeFormat.GetMonthName(l.Month);
        return char.ToUpper(name[0], Pl) + name[1..] + " " + l.Year;
    }

    /// <summary>Adresy WWW z treści wiadomości, w kolejności wystąpień.</summary>
    public static IEnumerable<string> Links(string text) =>
        UrlRx.Matches(text ?? "").Select(m => m.Value.TrimEnd('.', ',', ')', ';', ':', '!', '?', ']'))
            .Where(u => Uri.TryCreate(u, UriKind.Absolute, out var x) && (x.Scheme == "http" || x.Scheme == "https"))
            .Distinct();

    /// <summary>Sama nazwa hosta pod linkiem, bez "www.".</summary>
    private static string Host(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var u) ? (u.Host.StartsWith("www.") ? u.Host[4..] : u.Host) : url;

    /// <summary>Towarzyszący tekst bez adresu — krótki podgląd pod nazwą w wierszu linku.</summary>
    private static string Snippet(string text, List<string> urls)
    {
        var rest = text ?? "";
        foreach (var u in urls) rest = rest.Replace(u, "");
        rest = Regex.Replace(rest, @"\s+", " ").Trim(' ', '–', '-', ':');
        return rest.Length <= 140 ? rest : rest[..140] + "…";
    }

    /// <summary>
    /// Polish culture supplies the month names and the month abbreviations in the meta line.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Pl = new("pl-PL");
    private static readonly Regex UrlRx = new(@"\bhttps?://[^\s<>""'`]+", RegexOptions.IgnoreCase);
}
