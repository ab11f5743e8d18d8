/*
 * Builds by hand the render tree of a modal dialog for a chat's disappearing-message settings,
 * with three views chosen by _tab: a list of time options, an editor for the people exempt from
 * disappearing, and a browser of messages that have already disappeared. Picking a time either
 * calls the chat service or, when no ChatId is given, only reports the value through ValueChanged.
 * The exemption editor changes a local set and sends it in one save. The browser pages through
 * results with a before-id cursor and a stack of earlier cursors, and it can restore chosen
 * messages or all of them. _busy disables the action controls while a service call is awaited, and
 * _msg holds the status line shown under the body.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Sytara.Shared;
using Sytara.Shared.Contracts;
using Sytara.UI.Services;

namespace Sytara.UI.Components;

/// <summary>
/// Panel <em>Znikające wiadomości</em>: czas, po którym nowe wiadomości znikają z czatu,
/// wyjątki (w grupie – osoby, którym wiadomości nie znikają) oraz zakładka
/// <em>Zniknięte</em> do przeglądania i przywracania wiadomości, które już zniknęły.
/// </summary>
public class DisappearingDialog : ComponentBase, IDisposable
{
    /// <summary>
    /// Chat service used for every read and write; its Changed event is subscribed in OnInitialized
    /// and unsubscribed in Dispose.
    /// </summary>
    [Inject] IChatService Chat { get; set; } = null!;

    /// <summary>
    /// Null means the chat does not exist yet; then only the settings view is usable and a pick
    /// goes to ValueChanged.
    /// </summary>
    [Parameter] public string? ChatId { get; set; }
    /// <summary>Wartość i zmiana – gdy okno otwiera się przed utworzeniem czatu (nowy czat),
    /// wybrany czas trafia do <see cref="ValueChanged"/>.</summary>
    [Parameter] public int Value { get; set; }
    [Parameter] public EventCallback<int> ValueChanged { get; set; }
    [Parameter] public EventCallback OnClose { get; set; }
    /// <summary>Karta, od której zaczyna okno: <c>"settings"</c> (ustawianie czasu), <c>"restore"</c>
    /// (zakładka <em>Zniknięte</em> – do przywracania) lub <c>"exempt"</c> (wyjątki).</summary>
    [Parameter] public string InitialTab { get; set; } = "settings";

    /// <summary>
    /// Placeholder value only; OnInitialized replaces it with a checked copy of InitialTab before
    /// the first render.
    /// </summary>
    private string? _tab = "settings";
    /// <summary>
    /// Search text for the member list, trimmed and matched case-insensitively in Members.
    /// </summary>
    private string _q = "";
    /// <summary>
    /// Working copy of the exempt user ids, filled from the chat once in OnInitialized; chip
    /// removals and list toggles change only this set until SaveExempt sends it.
    /// </summary>
    private readonly HashSet<string> _exempt = new();

    /// <summary>
    /// Null-guarded so the service is never asked about a chat that does not exist yet.
    /// </summary>
    private bool IsAdmin => ChatId is not null && Chat.IsChatAdmin(ChatId);

    /// <summary>Czat grupowy – zakładka wyjątków tylko wtedy.</summary>
    private bool IsGroup => _chat is not null && _chat.Kind != ChatKind.Direct;

    /// <summary>Zakładki – tylko dla istniejącego czatu: gdy rola użytkownika na to pozwala
    /// albo gdy jest administratorem czatu, który nie jest rozmową 1:1.</summary>
    private bool ShowTabs => ChatId is not null
        && ((Chat.CurrentUser?.Role == UserRole.Admin)
        || (IsAdmin && _chat?.Kind != ChatKind.Direct));

    /// <summary>Czy czas można ustawiać – zawsze w nowym czacie, w istniejącym według uprawnień.</summary>
    private bool CanSet => ChatId is null || Chat.CanSetDisappearing(ChatId);
    /// <summary>
    /// Loaded in OnInitialized and loaded again in Refresh whenever the service raises Changed, so
    /// Current and IsGroup follow changes made elsewhere.
    /// </summary>
    private Chat? _chat;
    /// <summary>
    /// The chat's stored setting wins; the Value parameter is used only while no chat is loaded,
    /// for example in a new chat.
    /// </summary>
    private int Current => _chat?.DisappearSeconds ?? Value;
    /// <summary>
    /// Status text shown in the toast while it is not null; it is replaced only by the next Pick,
    /// SaveExempt or Restore.
    /// </summary>
    private string? _msg;
    /// <summary>
    /// True while a service call is awaited; the radios, the save button and the restore buttons
    /// are disabled meanwhile.
    /// </summary>
    private bool _busy;

    /// <summary>
    /// Added as a bare attribute to each element and written into each markup string so that styles
    /// scoped to this attribute apply; a new element that lacks it will not get those styles.
    /// </summary>
    private const string Scope = "b-jrevjcpb6e";

    /// <summary>
    /// Sequence numbers are fixed constants, and each section below uses its own range so the diff
    /// can match nodes between renders; keep new numbers unique and in order.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "v-modal-backdrop");
        // A click on the backdrop closes the dialog; the inner panel stops propagation of onclick,
        // so clicks inside it do not reach this handler.
        b.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        b.AddAttribute(3, Scope);
        b.OpenElement(4, "div");
        b.AddAttribute(5, "class", "v-modal dd");
        b.AddAttribute(6, "role", "dialog");
        b.AddAttribute(7, "aria-label", "Znikające wiadomości");
        b.AddEventStopPropagationAttribute(8, "onclick", true);
        b.AddAttribute(9, Scope);

        b.OpenElement(10, "header");
        b.AddAttribute(11, "class", "dd-head");
        b.AddAttribute(12, Scope);
        b.OpenElement(13, "button");
        b.AddAttribute(14, "class", "v-icon-btn");
        b.AddAttribute(15, "title", "Zamknij");
        b.AddAttribute(16, "aria-label", "Zamknij");
        b.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        b.AddAttribute(18, Scope);
        b.OpenComponent<Icon>(19);
        b.AddComponentParameter(20, "Name", "close");
        b.AddComponentParameter(21, "Size", 20);
        b.CloseComponent();
        b.CloseElement();
        b.AddMarkupContent(22, " ");
        b.AddMarkupContent(23, $"<h3 {Scope}>Znikające wiadomości</h3>");
        b.CloseElement();

        // RenderTabs uses numbers 24–48, which is why the body starts at 49.
        if (ShowTabs) RenderTabs(b);

        b.OpenElement(49, "div");
        b.AddAttribute(50, "class", "dd-body v-scroll");
        b.AddAttribute(51, Scope);
        // The exemption view also needs a loaded chat because it lists _chat's members; without a
        // chat the body stays empty for that tab.
        if (_tab == "settings") RenderSettings(b);
        else if (_tab == "exempt" && _chat is not null) RenderExempt(b);
        else if (_tab == "restore") RenderRestore(b);
        // Appears inside the scrolling body below the active view, whichever tab is shown.
        if (_msg is not null)
        {
            b.OpenElement(224, "div");
            b.AddAttribute(225, "class", "dd-toast");
            b.AddAttribute(226, "role", "status");
            b.AddAttribute(227, Scope);
            b.AddContent(228, _msg);
            b.CloseElement();
        }
        b.CloseElement();

        // Cancel only calls OnClose, so edits made to _exempt are not sent unless Zapisz runs
        // SaveExempt.
        if (_tab == "exempt")
        {
            b.OpenElement(229, "footer");
            b.AddAttribute(230, "class", "dd-foot");
            b.AddAttribute(231, Scope);
            b.OpenElement(232, "button");
            b.AddAttribute(233, "class", "v-btn v-btn-ghost");
            b.AddAttribute(234, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
            b.AddAttribute(235, Scope);
            b.AddContent(236, "Anuluj");
            b.CloseElement();
            b.AddMarkupContent(237, " ");
            b.OpenElement(238, "button");
            b.AddAttribute(239, "class", "v-btn v-btn-primary");
            b.AddAttribute(240, "disabled", _busy);
            b.AddAttribute(241, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveExempt));
            b.AddAttribute(242, Scope);
            b.AddContent(243, "Zapisz");
            b.CloseElement();
            b.CloseElement();
        }
        else if (_tab == "restore" && _page is { Total: > 0 })
        {
            // This footer is hidden while _page is null (loading) and when the current result
            // reports no disappeared messages at all.
            b.OpenElement(244, "footer");
            b.AddAttribute(245, "class", "dd-foot");
            b.AddAttribute(246, Scope);
            b.OpenElement(247, "button");
            b.AddAttribute(248, "class", "v-btn v-btn-ghost");
            // Restoring the selection needs at least one checked message; restoring all needs
            // none.
            b.AddAttribute(249, "disabled", _busy || _sel.Count == 0);
            b.AddAttribute(250, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Restore(false)));
            b.AddAttribute(251, Scope);
            b.AddMarkupContent(252, "Przywróć zaznaczone");
            b.CloseElement();
            b.AddMarkupContent(253, " ");
            b.OpenElement(254, "button");
            b.AddAttribute(255, "class", "v-btn v-btn-primary");
            b.AddAttribute(256, "disabled", _busy);
            b.AddAttribute(257, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Restore(true)));
            b.AddAttribute(258, Scope);
            b.AddMarkupContent(259, "Przywróć wszystkie");
            b.CloseElement();
            b.CloseElement();
        }

        b.CloseElement();
        b.CloseElement();
    }

    /// <summary>
    /// Switching to settings or exempt only sets _tab, and the re-render after the event shows the
    /// new view; the restore tab goes through OpenRestore because it has to load data.
    /// </summary>
    private void RenderTabs(RenderTreeBuilder b)
    {
        b.OpenElement(24, "div");
        b.AddAttribute(25, "class", "dd-tabs");
        b.AddAttribute(26, "role", "tablist");
        b.AddAttribute(27, Scope);

        b.OpenElement(28, "button");
        b.AddAttribute(29, "role", "tab");
        b.AddAttribute(30, "class", _tab == "settings" ? "on" : "");
        b.AddAttribute(31, "aria-selected", _tab == "settings");
        b.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _tab = "settings"; }));
        b.AddAttribute(33, Scope);
        b.AddContent(34, "Ustawienia");
        b.CloseElement();

        // The exemption tab is shown only for non-direct chats, which matches the check in
        // OnInitialized.
        if (IsGroup)
        {
            b.OpenElement(35, "button");
            b.AddAttribute(36, "role", "tab");
            b.AddAttribute(37, "class", _tab == "exempt" ? "on" : "");
            b.AddAttribute(38, "aria-selected", _tab == "exempt");
            b.AddAttribute(39, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _tab = "exempt"; }));
            b.AddAttribute(40, Scope);
            b.AddMarkupContent(41, "Wyjątki");
            b.CloseElement();
        }

        b.OpenElement(42, "button");
        b.AddAttribute(43, "role", "tab");
        b.AddAttribute(44, "class", _tab == "restore" ? "on" : "");
        b.AddAttribute(45, "aria-selected", _tab == "restore");
        b.AddAttribute(46, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenRestore));
        b.AddAttribute(47, Scope);
        b.AddMarkupContent(48, "Zniknięte");
        b.CloseElement();

        b.CloseElement();
    }

    private void RenderSettings(RenderTreeBuilder b)
    {
        b.AddMarkupContent(52, $"<div class=\"dd-hero\" aria-hidden=\"true\" {Scope}><svg viewBox=\"0 0 64 64\" width=\"64\" height=\"64\" {Scope}><circle cx=\"32\" cy=\"32\" r=\"26\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"4\" stroke-dasharray=\"6 5\" {Scope}></circle><path d=\"M32 18v15l9 6\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"4\" stroke-linecap=\"round\" {Scope}></path></svg></div> ");
        b.AddMarkupContent(53, $"<p class=\"dd-lead\" {Scope}>Wszystkie nowe wiadomości znikną z tego czatu po wybranym czasie.</p>");
        // The options stay visible but are disabled and get the "locked" class, so the current
        // value can still be read.
        if (!CanSet)
            b.AddMarkupContent(54, $"<p class=\"dd-note\" {Scope}>Czas znikania mogą zmieniać tylko administratorzy grupy.</p>");

        b.OpenElement(55, "div");
        b.AddAttribute(56, "class", "dd-opts");
        b.AddAttribute(57, "role", "radiogroup");
        b.AddAttribute(58, "aria-label", "Czas znikania");
        b.AddAttribute(59, Scope);
        // One radio per entry of DisappearModes.Options; sec is compared with Current to mark the
        // selected one.
        foreach (var (sec, label) in DisappearModes.Options)
        {
            b.OpenElement(60, "label");
            b.AddAttribute(61, "class", "dd-opt " + (Current == sec ? "on" : "") + " " + (CanSet ? "" : "locked"));
            b.AddAttribute(62, Scope);
            // Keys each option by its seconds value so the diff keeps the elements matched to
            // their values.
            b.SetKey(sec);
            b.OpenElement(63, "input");
            b.AddAttribute(64, "type", "radio");
            b.AddAttribute(65, "name", "dd-mode");
            b.AddAttribute(66, "checked", Current == sec);
            b.AddAttribute(67, "disabled", !CanSet || _busy);
            // The foreach variable is fresh on each pass, so each lambda captures its own sec.
            b.AddAttribute(68, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => Pick(sec)));
            b.AddAttribute(69, Scope);
            b.CloseElement();
            b.AddMarkupContent(70, $" <span class=\"dd-radio\" {Scope}></span> ");
            b.OpenElement(71, "span");
            b.AddAttribute(72, "class", "dd-opt-txt");
            b.AddAttribute(73, Scope);
            b.AddContent(74, label);
            b.CloseElement();
            b.CloseElement();
        }
        b.CloseElement();
        b.AddMarkupContent(75, " ");
        b.AddMarkupContent(76, $"<p class=\"dd-foot-note\" {Scope}>Wiadomości nie są usuwane z serwera – administrator może je przywrócić. Osoby z listy wyjątków nadal je widzą.</p>");
    }

    private void RenderExempt(RenderTreeBuilder b)
    {
        b.AddMarkupContent(77, $"<p class=\"dd-lead\" {Scope}>Wyjątki – osoby, którym wiadomości nie znikają</p> ");

        b.OpenElement(78, "div");
        b.AddAttribute(79, "class", "dd-chips");
        b.AddAttribute(80, Scope);
        // The empty hint and the loop do not exclude each other; with an empty set the loop adds
        // nothing.
        if (_exempt.Count == 0)
            b.AddMarkupContent(81, $"<span class=\"muted\" {Scope}>Brak wyjątków</span>");
        foreach (var id in _exempt)
        {
            // An exempt id whose user cannot be found still gets a chip, with no avatar and the
            // raw id as its name.
            var user = Chat.GetUser(id);
            b.OpenElement(82, "span");
            b.AddAttribute(83, "class", "dd-chip");
            b.AddAttribute(84, Scope);
            b.SetKey(id);
            if (user is not null)
            {
                b.OpenComponent<Avatar>(85);
                b.AddComponentParameter(86, "User", user);
                b.AddComponentParameter(87, "Size", 22);
                b.CloseComponent();
            }
            b.OpenElement(88, "span");
            b.AddAttribute(89, "class", "dd-chip-name");
            b.AddAttribute(90, Scope);
            b.AddContent(91, user?.DisplayName ?? id);
            b.CloseElement();
            b.AddMarkupContent(92, " ");
            b.OpenElement(93, "button");
            b.AddAttribute(94, "title", "Usuń z wyjątków");
            b.AddAttribute(95, "aria-label", "Usuń z wyjątków");
            // Only the local set changes here; the removal is sent when the user saves.
            b.AddAttribute(96, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _exempt.Remove(id); }));
            b.AddAttribute(97, Scope);
            b.OpenComponent<Icon>(98);
            b.AddComponentParameter(99, "Name", "close");
            b.AddComponentParameter(100, "Size", 14);
            b.CloseComponent();
            b.CloseElement();
            b.CloseElement();
        }
        b.CloseElement();
        b.AddMarkupContent(101, " ");

        b.OpenElement(102, "label");
        b.AddAttribute(103, "class", "v-search dd-search");
        b.AddAttribute(104, Scope);
        b.OpenComponent<Icon>(105);
        b.AddComponentParameter(106, "Name", "search");
        b.AddComponentParameter(107, "Size", 18);
        b.CloseComponent();
        b.AddMarkupContent(108, " ");
        b.OpenElement(109, "input");
        b.AddAttribute(110, "placeholder", "Szukaj członków");
        b.AddAttribute(111, "aria-label", "Szukaj członków");
        // Two-way binding: each keystroke writes _q, and the re-render runs Members again with the
        // new filter.
        b.AddAttribute(112, "value", BindConverter.FormatValue(_q));
        b.AddAttribute(113, "oninput", EventCallback.Factory.CreateBinder(this, v => _q = v ?? "", _q));
        // Tells the renderer that the oninput handler updates "value", so the input's current text
        // is not overwritten while typing.
        b.SetUpdatesAttributeName("value");
        b.AddAttribute(114, Scope);
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(115, " ");

        b.OpenElement(116, "ul");
        b.AddAttribute(117, "class", "dd-people");
        b.AddAttribute(118, Scope);
        foreach (var u in Members())
        {
            // The button's highlight, aria-pressed and check icon all come from membership in
            // _exempt.
            var on = _exempt.Contains(u.Id);
            b.OpenElement(119, "li");
            b.AddAttribute(120, Scope);
            b.SetKey(u.Id);
            b.OpenElement(121, "button");
            b.AddAttribute(122, "class", "dd-person " + (on ? "on" : ""));
            b.AddAttribute(123, "aria-pressed", on);
            b.AddAttribute(124, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleExempt(u.Id)));
            b.AddAttribute(125, Scope);
            b.OpenComponent<Avatar>(126);
            b.AddComponentParameter(127, "User", u);
            b.AddComponentParameter(128, "Size", 36);
            b.CloseComponent();
            b.AddMarkupContent(129, " ");
            b.OpenElement(130, "span");
            b.AddAttribute(131, "class", "dd-person-name");
            b.AddAttribute(132, Scope);
            b.AddContent(133, u.DisplayName);
            b.CloseElement();
            b.AddMarkupContent(134, " ");
            b.OpenElement(135, "span");
            b.AddAttribute(136, "class", "dd-check");
            b.AddAttribute(137, Scope);
            if (on)
            {
                b.OpenComponent<Icon>(138);
                b.AddComponentParameter(139, "Name", "check");
                b.AddComponentParameter(140, "Size", 14);
                b.CloseComponent();
            }
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
        }
        b.CloseElement();
    }

    /// <summary>
    /// The date filters sit above the list and stay usable while a page is loading.
    /// </summary>
    private void RenderRestore(RenderTreeBuilder b)
    {
        b.OpenElement(141, "div");
        b.AddAttribute(142, "class", "dd-filter");
        b.AddAttribute(143, Scope);

        b.OpenElement(144, "label");
        b.AddAttribute(145, Scope);
        b.AddMarkupContent(146, $"<span {Scope}>Od</span>");
        b.OpenComponent<VDateTime>(147);
        b.AddComponentParameter(148, "Mode", "date");
        b.AddComponentParameter(149, "AriaLabel", "Od");
        b.AddComponentParameter(150, "Value", _from?.ToString("yyyy-MM-dd"));
        b.AddComponentParameter(151, "OnChange", EventCallback.Factory.Create<ChangeEventArgs>(this, async e =>
        {
            // Empty or unparsable input becomes null, which leaves that side of the range open;
            // any change starts again from the first page because old cursors belong to the old
            // range.
            _from = DateTime.TryParse(e.Value?.ToString(), out var d) ? d : null;
            await ResetAndReload();
        }));
        b.CloseComponent();
        b.CloseElement();
        b.AddMarkupContent(152, " ");

        b.OpenElement(153, "label");
        b.AddAttribute(154, Scope);
        b.AddMarkupContent(155, $"<span {Scope}>Do</span>");
        b.OpenComponent<VDateTime>(156);
        b.AddComponentParameter(157, "Mode", "date");
        b.AddComponentParameter(158, "AlignRight", true);
        b.AddComponentParameter(159, "AriaLabel", "Do");
        b.AddComponentParameter(160, "Value", _to?.ToString("yyyy-MM-dd"));
        b.AddComponentParameter(161, "OnChange", EventCallback.Factory.Create<ChangeEventArgs>(this, async e =>
        {
            _to = DateTime.TryParse(e.Value?.ToString(), out var d) ? d : null;
            await ResetAndReload();
        }));
        b.CloseComponent();
        b.CloseElement();

        b.CloseElement();

        if (_page is null)
        {
            b.AddMarkupContent(162, $"<div class=\"muted dd-pad\" {Scope}>Wczytywanie…</div>");
            return;
        }
        // "No messages" is shown only on the first page; a later page that comes back empty still
        // shows the pager so the user can go back.
        if (_page.Items.Count == 0 && _cursors.Count == 0)
        {
            b.AddMarkupContent(163, $"<div class=\"muted dd-pad\" {Scope}>Brak zniknętych wiadomości.</div>");
            return;
        }

        b.OpenElement(164, "div");
        b.AddAttribute(165, "class", "dd-count");
        b.AddAttribute(166, Scope);
        b.AddContent(167, "Strona ");
        // Pages are counted from the cursor stack depth: no stored cursors is page 1, one stored
        // cursor is page 2.
        b.AddContent(168, _cursors.Count + 1);
        b.AddMarkupContent(169, " · zaznaczone: ");
        b.AddContent(170, _sel.Count);
        b.CloseElement();
        b.AddMarkupContent(171, " ");

        b.OpenElement(172, "ul");
        b.AddAttribute(173, "class", "dd-msgs");
        b.AddAttribute(174, Scope);
        foreach (var m in _page.Items)
        {
            // Selection is kept by message id in _sel, and Reload trims it to the visible page.
            var picked = _sel.Contains(m.Id);
            b.OpenElement(175, "li");
            b.AddAttribute(176, Scope);
            b.SetKey(m.Id);
            b.OpenElement(177, "label");
            b.AddAttribute(178, "class", "dd-msg " + (picked ? "on" : ""));
            b.AddAttribute(179, Scope);
            b.OpenElement(180, "input");
            b.AddAttribute(181, "type", "checkbox");
            b.AddAttribute(182, "checked", picked);
            b.AddAttribute(183, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => ToggleSel(m.Id)));
            b.AddAttribute(184, Scope);
            b.CloseElement();
            b.AddMarkupContent(185, " ");
            b.OpenElement(186, "span");
            b.AddAttribute(187, "class", "dd-msg-body");
            b.AddAttribute(188, Scope);
            b.OpenElement(189, "span");
            b.AddAttribute(190, "class", "dd-msg-meta");
            b.AddAttribute(191, Scope);
            // Falls back to "?" when the sender cannot be resolved.
            b.AddContent(192, Chat.GetUser(m.SenderId)?.DisplayName ?? "?");
            b.AddMarkupContent(193, " · ");
            // SentAt is converted to local time before formatting.
            b.AddContent(194, m.SentAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm"));
            b.CloseElement();
            b.AddMarkupContent(195, " ");
            b.OpenElement(196, "span");
            b.AddAttribute(197, "class", "dd-msg-text");
            b.AddAttribute(198, Scope);
            b.AddContent(199, Preview(m));
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
        }
        b.CloseElement();
        b.AddMarkupContent(200, " ");

        b.OpenElement(201, "div");
        b.AddAttribute(202, "class", "dd-pager");
        b.AddAttribute(203, Scope);
        b.OpenElement(204, "button");
        b.AddAttribute(205, "class", "v-btn v-btn-ghost");
        // Disabled on the first page, where no earlier cursor is stored.
        b.AddAttribute(206, "disabled", _cursors.Count == 0);
        b.AddAttribute(207, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Page(-1)));
        b.AddAttribute(208, Scope);
        b.AddMarkupContent(209, "‹ Nowsze");
        b.CloseElement();
        b.AddMarkupContent(210, " ");
        b.OpenElement(211, "span");
        b.AddAttribute(212, "class", "muted");
        b.AddAttribute(213, Scope);
        // Range of the shown items, for example on the second page with 20 items: 1·20+1 = 21 to
        // 1·20+20 = 40.
        b.AddContent(214, _cursors.Count * PageSize + 1);
        b.AddMarkupContent(215, "–");
        b.AddContent(216, _cursors.Count * PageSize + _page.Items.Count);
        b.CloseElement();
        b.AddMarkupContent(217, " ");
        b.OpenElement(218, "button");
        b.AddAttribute(219, "class", "v-btn v-btn-ghost");
        // The service's HasMore flag alone decides whether an older page exists.
        b.AddAttribute(220, "disabled", !_page.HasMore);
        b.AddAttribute(221, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Page(1)));
        b.AddAttribute(222, Scope);
        b.AddMarkupContent(223, "Starsze ›");
        b.CloseElement();
        b.CloseElement();
    }

    /// <summary>
    /// The order matters: _chat must be loaded before the tab checks, because ShowTabs and IsGroup
    /// read it.
    /// </summary>
    protected override void OnInitialized()
    {
        Chat.Changed += Refresh;
        _chat = ChatId is null ? null : Chat.GetChat(ChatId);
        if (_chat is not null)
            foreach (var id in _chat.DisappearExemptUserIds)
                _exempt.Add(id);
        _tab = InitialTab;
        // A requested tab the user cannot see falls back to settings, so a caller cannot open a
        // hidden tab.
        if (_tab != "settings" && !ShowTabs) _tab = "settings";
        if (_tab == "exempt" && !IsGroup) _tab = "settings";   // wyjątki tylko w grupie
        // The load is started without awaiting; the first render shows the loading text, and
        // Reload calls StateHasChanged itself when the page arrives.
        if (_tab == "restore") _ = Reload();                   // od razu – bez pustego starcia
    }

    /// <summary>
    /// Changed may fire outside the renderer's context, so the work is moved onto it with
    /// InvokeAsync before the chat is fetched again and a render is requested.
    /// </summary>
    private void Refresh() => InvokeAsync(() =>
    {
        if (ChatId is not null) _chat = Chat.GetChat(ChatId);
        StateHasChanged();
    });

    /// <summary>
    /// Without this the service would keep a reference to the component and try to render it after
    /// it is gone.
    /// </summary>
    public void Dispose() => Chat.Changed -= Refresh;

    private Task Close() => OnClose.InvokeAsync();

    /// <summary>
    /// Called from a radio's onchange; the awaited call leaves _busy true during the request, so
    /// the radios show as disabled until it ends.
    /// </summary>
    private async Task Pick(int sec)
    {
        // No chat yet: Value is set locally so Current reflects the pick at once, and the parent
        // is told through ValueChanged.
        if (ChatId is null) { Value = sec; await ValueChanged.InvokeAsync(sec); return; }
        _busy = true;
        // Whatever string the service returns becomes the toast; a null result shows none.
        _msg = await Chat.SetDisappearingAsync(ChatId, sec);
        _busy = false;
    }

    // ——— wyjątki ———

    /// <summary>Członkowie czatu, filtrowani wyszukiwarką i posortowani po nazwie.</summary>
    private IEnumerable<SytaraUser> Members()
    {
        // Returns chat members sorted by display name and filtered by the trimmed search text; an
        // empty query keeps everyone. Ids that GetUser cannot resolve are dropped by OfType, and
        // with no chat loaded the result is empty.
        if (_chat is null) return Enumerable.Empty<SytaraUser>();
        var q = _q.Trim();
        return _chat.MemberIds.Select(Chat.GetUser).OfType<SytaraUser>()
            .Where(u => q.Length == 0 || u.DisplayName.Contains(q, StringComparison.CurrentCultureIgnoreCase))
            .OrderBy(u => u.DisplayName);
    }

    private void ToggleExempt(string id)
    {
        // Remove reports false when the id was absent, so one call both removes and adds: present
        // ids leave, absent ones join.
        if (!_exempt.Remove(id)) _exempt.Add(id);
    }

    /// <summary>
    /// Sends the whole local set in one call; a null result counts as success and shows the
    /// confirmation text, and any other string is shown as the error.
    /// </summary>
    private async Task SaveExempt()
    {
        // Nothing can be saved before the chat exists.
        if (ChatId is null) return;
        _busy = true;
        var error = await Chat.SetDisappearExemptAsync(ChatId, _exempt);
        _busy = false;
        _msg = error ?? "Zapisano wyjątki.";
    }

    // ——— zniknięte (przywracanie) ———

    private DisappearedPage? _page;
    /// <summary>
    /// Ids of checked messages; Reload keeps only those on the page now shown.
    /// </summary>
    private readonly HashSet<string> _sel = new();
    /// <summary>
    /// The top entry is the _before value of the previous page, and null stands for the newest
    /// page, so popping returns exactly to it.
    /// </summary>
    private readonly Stack<string?> _cursors = new();   // kotwice poprzednich stron (‹ nowsze)
    /// <summary>
    /// Id passed to the service as the paging cursor; null asks for the newest page.
    /// </summary>
    private string? _before;
    /// <summary>
    /// Whole days picked in the filter; Reload turns them into local-time bounds.
    /// </summary>
    private DateTime? _from, _to;   // filtr dat: od / do

    /// <summary>
    /// The tab reloads each time it is opened but keeps the current cursor and filters, so the same
    /// page comes back up to date.
    /// </summary>
    private Task OpenRestore() { _tab = "restore"; return Reload(); }

    /// <summary>
    /// Also used in the range counter, so the numbers shown assume every earlier page held exactly
    /// this many items.
    /// </summary>
    private const int PageSize = 20;

    /// <summary>
    /// Loads one page for the current filters and cursor; it is called on opening the tab, on
    /// paging, on a filter change and after a restore.
    /// </summary>
    private async Task Reload()
    {
        // Does nothing before the chat exists.
        if (ChatId is null) return;
        // Clearing first makes the view show the loading text instead of the old result while the
        // call runs.
        _page = null;   // spinner przy każdym wejściu, nie stary wynik
        // The start bound is midnight at the start of the chosen day, with the local offset of
        // that day.
        var from = _from is { } f ? new DateTimeOffset(f.Date, TimeZoneInfo.Local.GetUtcOffset(f.Date)) : (DateTimeOffset?)null;
        // The end bound is the last tick of the chosen day, so a filter on day D covers D 00:00
        // through D 23:59:59.9999999; it uses the offset at the start of that day, not at its end.
        var to = _to is { } t ? new DateTimeOffset(t.Date.AddDays(1).AddTicks(-1), TimeZoneInfo.Local.GetUtcOffset(t.Date)) : (DateTimeOffset?)null;
        // A null result becomes a default DisappearedPage, so _page is no longer null and the view
        // leaves the loading state.
        _page = await Chat.GetDisappearedAsync(ChatId, from, to, _before, PageSize) ?? new DisappearedPage();
        // Example: three messages checked on page 1, then "Starsze" is clicked; none of them is on
        // page 2, so the count drops to 0 and "Przywróć zaznaczone" is disabled.
        _sel.RemoveWhere(id => _page.Items.All(m => m.Id != id));   // przewinięte – nie zostają zaznaczone w ukryciu
        StateHasChanged();
    }

    /// <summary>
    /// A positive dir moves to older messages and a negative one to newer messages.
    /// </summary>
    private Task Page(int dir)
    {
        // Older paging needs HasMore and at least one item, because the next cursor is taken from
        // the last item.
        if (dir > 0 && _page is { HasMore: true } p && p.Items is { Count: > 0 })
        {
            // From page 1 this pushes null, so going back later reloads the newest page.
            _cursors.Push(_before);                  // ‹ nowsze wróci dokładnie tu
            // The last item of this page becomes the cursor; with 20 items, page 2 starts after
            // the 20th message shown.
            _before = _page.Items[^1].Id;
        }
        else if (dir < 0 && _cursors.Count > 0)
        {
            _before = _cursors.Pop();
        }
        // When neither branch applies, the current page is simply reloaded with the same cursor.
        return Reload();
    }

    /// <summary>Zmiana przedziału = nowy wynik od początku (kursory starego są nieaktualne).</summary>
    private Task ResetAndReload()
    {
        // Cursors saved for the old date range would point to the wrong places, so paging starts
        // again from the newest page.
        _cursors.Clear();
        _before = null;
        return Reload();
    }

    private void ToggleSel(string id)
    {
        // Same toggle as ToggleExempt, applied to the message selection.
        if (!_sel.Remove(id)) _sel.Add(id);
    }

    /// <summary>
    /// all = true sends null as the id list, which the call treats as "all"; otherwise the checked
    /// ids are sent.
    /// </summary>
    private async Task Restore(bool all)
    {
        if (ChatId is null) return;
        _busy = true;
        var n = await Chat.RestoreDisappearedAsync(ChatId, all ? null : _sel.ToList());
        _busy = false;
        // A negative count means failure; otherwise the toast shows how many messages were
        // restored.
        _msg = n < 0 ? "Nie udało się przywrócić wiadomości." : $"Przywrócono: {n}";
        _sel.Clear();
        // Restored messages leave the list and shift later pages, so the view returns to the
        // newest page before it reloads.
        _cursors.Clear(); _before = null;
        await Reload();
    }

    /// <summary>
    /// Blank text falls back to the attachment's file name, and then to the message kind; text over
    /// 160 characters is cut, so 200 characters show as the first 160 plus "…".
    /// </summary>
    private static string Preview(Message m) => string.IsNullOrWhiteSpace(m.Text)
        ? m.Attachment?.FileName ?? m.Kind.ToString()
        : m.Text.Length > 160 ? m.Text[..160] + "…" : m.Text;
}
