/*
 * Renders the left chat panel: a header with new-chat and overflow-menu buttons, a search box, a
 * horizontally scrolling strip of filter chips, the chat rows or global search results, a toast,
 * and popups for list actions and editors. Which chats show depends on Ui.ChatFilter (fixed keys
 * or "list:"+id), Accounts.OrgFilter and IChatService data, and Visible turns these into a sorted
 * list on each render. Private flags set by the click handlers decide which popups render, and
 * PopStyle places them at the pointer position recorded by Anchor. OnInitialized subscribes to
 * chat changes, UI changes and the static toast event, and records a snapshot of chats so
 * OnChatChanged can detect rooms that vanished and show a toast. Dispose undoes those
 * subscriptions. After renders that happen while no search is active, a JS module is imported once
 * and attaches scroll behaviour to the chip strip.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Sytara.Shared;
using Sytara.UI.Services;
using Sytara.Shared.Contracts;

namespace Sytara.UI.Components;

/// Left panel: your chats (search / filter chips).
public class ChatList : ComponentBase, IDisposable
{
    /// <summary>
    /// Added as a valueless attribute to every element rendered here; the same token is also
    /// written inline in the raw markup strings for the menu separator and the org label, so both
    /// places must change together.
    /// </summary>
    private const string Scope = "b-gr5b3lr3w0";

    /// <summary>
    /// Each Key is stored in Ui.ChatFilter and compared in Filter, EmptyText and Visible, so
    /// renaming a key means changing all of them; list chips use "list:"+id keys alongside these
    /// four.
    /// </summary>
    private static readonly (string Key, string Label)[] Filters =
    {
        ("all", "Wszystkie"), ("unread", "Nieprzeczytane"), ("favourites", "Ulubione"), ("groups", "Grupy")
    };
    /// <summary>
    /// A non-blank query replaces the chip strip and chat rows with GlobalSearch; a query of only
    /// spaces still shows the clear button but keeps the normal list.
    /// </summary>
    private string query = string.Empty;
    /// <summary>
    /// orgMenu opens the organization dropdown under the org chip; menuOpen opens the header
    /// overflow menu together with its backdrop.
    /// </summary>
    private bool orgMenu; private bool menuOpen;
    /// <summary>
    /// ListsEditor renders while this is true or editListId is non-null; ListEditorClosed resets
    /// both.
    /// </summary>
    private bool newList;
    /// <summary>
    /// Id passed to ListsEditor as ListId; setting it from a chip, the empty-state button, the
    /// context menu or CreateInline opens the editor.
    /// </summary>
    private string? editListId;
    /// <summary>
    /// Captured whenever the chip strip renders and passed to initHScroll and disposeHScroll; while
    /// searching the strip is absent and this keeps the last captured element.
    /// </summary>
    private ElementReference _chipsRef;
    /// <summary>
    /// Imported lazily on the first render that reaches the scroll setup, reused afterwards, and
    /// released in Dispose.
    /// </summary>
    private IJSObjectReference? _mod;
    private string? _toast;
    /// <summary>
    /// Cancelling this stops a pending hide, so a newer toast replaces an older one and stays up
    /// for its full delay.
    /// </summary>
    private CancellationTokenSource? _toastCts;
    /// <summary>
    /// Chat id to title and kind as of the previous change notification; OnChatChanged compares it
    /// with the current chats to find rooms that disappeared.
    /// </summary>
    private Dictionary<string, (string Title, ChatKind Kind)> _known = new();
    /// <summary>
    /// addMenu shows the lists popup; adding switches its first entry from the "new list" item to
    /// an inline name input bound to newName.
    /// </summary>
    private bool addMenu, adding; private string newName = "";
    private bool manage;
    /// <summary>
    /// When ctxListId is set, the context popup shows one of three views: the colour picker if
    /// ctxColors is set, otherwise the delete confirmation if ctxConfirm is set, otherwise the main
    /// menu.
    /// </summary>
    private bool ctxColors, ctxConfirm;
    private string? ctxListId;
    /// <summary>
    /// Viewport pixel position set by Anchor or ToggleAddMenu and read by PopStyle for both popups.
    /// </summary>
    private double popX, popY;
    /// <summary>
    /// Captured when the inline name input renders so StartInline can focus it.
    /// </summary>
    private ElementReference _newInput;

    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private AccountManager Accounts { get; set; } = default!;
    [Inject] private UiState Ui { get; set; } = default!;
    [Inject] private IChatService Chat { get; set; } = default!;

    /// <summary>
    /// Sequence numbers are fixed per source position so the diff can match elements across
    /// renders; inside loops the same number repeats for every item. The section holds the header,
    /// search, chips, list and toast; the popups and dialogs are rendered as siblings after it.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "cl");
        builder.AddAttribute(2, Scope);

        builder.OpenElement(3, "header");
        builder.AddAttribute(4, "class", "cl-head");
        builder.AddAttribute(5, Scope);
        builder.OpenComponent<SytaraLogo>(6);
        builder.AddComponentParameter(7, "Size", 30);
        builder.AddComponentParameter(8, "ShowWordmark", true);
        builder.CloseComponent();
        builder.AddMarkupContent(9, "\r\n        ");
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "cl-actions");
        builder.AddAttribute(12, Scope);
        builder.OpenElement(13, "button");
        builder.AddAttribute(14, "class", "v-icon-btn");
        builder.AddAttribute(15, "title", "Nowy czat");
        builder.AddAttribute(16, "aria-label", "Nowy czat");
        // Switches the left panel straight away, unlike the overflow-menu items, which go through
        // Go so the menu is closed first.
        builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Ui.ShowLeft(LeftPanel.NewChat)));
        builder.AddAttribute(18, Scope);
        builder.OpenComponent<Icon>(19);
        builder.AddComponentParameter(20, "Name", "plus");
        builder.AddComponentParameter(21, "Size", 22);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(22, "\r\n            ");
        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "cl-menu-wrap");
        builder.AddAttribute(25, Scope);
        builder.OpenElement(26, "button");
        builder.AddAttribute(27, "class", "v-icon-btn");
        builder.AddAttribute(28, "title", "Menu");
        builder.AddAttribute(29, "aria-label", "Menu");
        builder.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { menuOpen = !menuOpen; }));
        builder.AddAttribute(31, Scope);
        builder.OpenComponent<Icon>(32);
        builder.AddComponentParameter(33, "Name", "more");
        builder.AddComponentParameter(34, "Size", 22);
        builder.CloseComponent();
        builder.CloseElement();
        // A backdrop is rendered before the menu so any click outside the menu closes it.
        if (menuOpen)
        {
            builder.OpenElement(35, "div");
            builder.AddAttribute(36, "class", "cl-backdrop");
            builder.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { menuOpen = false; }));
            builder.AddAttribute(38, Scope);
            builder.CloseElement();
            builder.AddMarkupContent(39, "\r\n                    ");
            builder.OpenElement(40, "div");
            builder.AddAttribute(41, "class", "v-menu cl-menu");
            builder.AddAttribute(42, Scope);
            // When there is no current user the role check falls back to Member.
            if (RolePermissions.CanCreateGroup(Chat.CurrentUser?.Role ?? UserRole.Member))
            {
                builder.OpenElement(43, "button");
                builder.AddAttribute(44, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Go(LeftPanel.NewGroup)));
                builder.AddAttribute(45, Scope);
                builder.OpenComponent<Icon>(46);
                builder.AddComponentParameter(47, "Name", "users");
                builder.AddComponentParameter(48, "Size", 18);
                builder.CloseComponent();
                builder.AddContent(49, " Nowa grupa");
                builder.CloseElement();
            }
            builder.OpenElement(50, "button");
            builder.AddAttribute(51, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Go(LeftPanel.Starred)));
            builder.AddAttribute(52, Scope);
            builder.OpenComponent<Icon>(53);
            builder.AddComponentParameter(54, "Name", "star");
            builder.AddComponentParameter(55, "Size", 18);
            builder.CloseComponent();
            builder.AddMarkupContent(56, " Wiadomości oznaczone gwiazdką");
            builder.CloseElement();
            builder.AddMarkupContent(57, "\r\n                        ");
            builder.OpenElement(58, "button");
            builder.AddAttribute(59, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Go(LeftPanel.Archived)));
            builder.AddAttribute(60, Scope);
            builder.OpenComponent<Icon>(61);
            builder.AddComponentParameter(62, "Name", "archive");
            builder.AddComponentParameter(63, "Size", 18);
            builder.CloseComponent();
            builder.AddContent(64, " Zarchiwizowane");
            // archivedCount counts archived chats across every organization, ignoring the org
            // filter; a count of zero adds nothing to the label.
            builder.AddContent(65, archivedCount > 0 ? $" · {archivedCount}" : "");
            builder.CloseElement();
            // Raw markup bypasses AddAttribute, so the scope token is written inline here.
            builder.AddMarkupContent(66, "\r\n                        <div class=\"cl-menu-sep\" b-gr5b3lr3w0></div>\r\n                        ");
            builder.OpenElement(67, "button");
            builder.AddAttribute(68, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Go(LeftPanel.Settings)));
            builder.AddAttribute(69, Scope);
            builder.OpenComponent<Icon>(70);
            builder.AddComponentParameter(71, "Name", "settings");
            builder.AddComponentParameter(72, "Size", 18);
            builder.CloseComponent();
            builder.AddContent(73, " Ustawienia");
            builder.CloseElement();
            builder.CloseElement();
        }
        // Closes the menu wrapper; the next two lines close the action group and the header.
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(74, "\r\n\r\n    ");

        builder.OpenElement(75, "div");
        builder.AddAttribute(76, "class", "cl-search");
        builder.AddAttribute(77, Scope);
        builder.OpenElement(78, "label");
        builder.AddAttribute(79, "class", "v-search");
        builder.AddAttribute(80, Scope);
        builder.OpenComponent<Icon>(81);
        builder.AddComponentParameter(82, "Name", "search");
        builder.AddComponentParameter(83, "Size", 18);
        builder.CloseComponent();
        builder.AddMarkupContent(84, "\r\n            ");
        builder.OpenElement(85, "input");
        builder.AddAttribute(86, "placeholder", "Szukaj czatów i wiadomości");
        builder.AddAttribute(87, "aria-label", "Szukaj");
        builder.AddAttribute(88, "value", BindConverter.FormatValue(query));
        // Each keystroke writes query and re-renders, so the list area swaps between chat rows and
        // GlobalSearch as the user types.
        builder.AddAttribute(89, "oninput", EventCallback.Factory.CreateBinder(this, (string? value) => { query = value!; }, query));
        builder.SetUpdatesAttributeName("value");
        builder.AddAttribute(90, Scope);
        builder.CloseElement();
        if (!string.IsNullOrEmpty(query))
        {
            builder.OpenElement(91, "button");
            builder.AddAttribute(92, "class", "cl-clear");
            builder.AddAttribute(93, "title", "Wyczyść");
            builder.AddAttribute(94, "aria-label", "Wyczyść wyszukiwanie");
            builder.AddAttribute(95, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { query = string.Empty; }));
            builder.AddAttribute(96, Scope);
            builder.OpenComponent<Icon>(97);
            builder.AddComponentParameter(98, "Name", "close");
            builder.AddComponentParameter(99, "Size", 16);
            builder.CloseComponent();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        // The strip is left out of the DOM while searching, which is why OnAfterRenderAsync skips
        // the scroll setup then and runs it again once the query is cleared.
        if (string.IsNullOrWhiteSpace(query))
        {
            builder.OpenElement(100, "div");
            builder.AddAttribute(101, "class", "cl-chips-wrap v-hscroll");
            builder.AddAttribute(102, Scope);
            builder.AddElementReferenceCapture(103, r => _chipsRef = r);
            builder.OpenElement(104, "button");
            builder.AddAttribute(105, "class", "hs-arrow hs-prev");
            builder.AddAttribute(106, "tabindex", "-1");
            builder.AddAttribute(107, "aria-label", "Przewiń filtry w lewo");
            builder.AddAttribute(108, Scope);
            builder.OpenComponent<Icon>(109);
            builder.AddComponentParameter(110, "Name", "chevron-right");
            builder.AddComponentParameter(111, "Size", 16);
            builder.AddComponentParameter(112, "Class", "hs-flip");
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(113, "\r\n        ");
            builder.OpenElement(114, "div");
            builder.AddAttribute(115, "class", "cl-chips hs-track");
            builder.AddAttribute(116, "role", "tablist");
            builder.AddAttribute(117, Scope);
            // Each loop iteration has its own key variable, so every chip's click handler sets its
            // own filter.
            foreach (var (key, label) in Filters)
            {
                builder.OpenElement(118, "button");
                builder.AddAttribute(119, "class", "v-chip " + (Filter == key ? "active" : ""));
                builder.AddAttribute(120, "role", "tab");
                builder.AddAttribute(121, "aria-selected", Filter == key);
                builder.AddAttribute(122, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetFilter(key)));
                builder.AddAttribute(123, Scope);
                builder.AddContent(124, label);
                builder.CloseElement();
            }
            // List chips follow the order returned by Ui.OrderLists; their key is "list:" plus the
            // list id.
            foreach (var l in Ui.OrderLists(Chat.Lists))
            {
                var k = "list:" + l.Id;
                builder.OpenElement(125, "button");
                builder.AddAttribute(126, "class", "v-chip cl-list-chip " + (Filter == k ? "active" : ""));
                builder.AddAttribute(127, "role", "tab");
                builder.AddAttribute(128, "aria-selected", Filter == k);
                builder.AddAttribute(129, "title", "Kliknij prawym przyciskiem (lub przytrzymaj), aby edytować");
                // A left click goes through ListChip, so clicking the chip that is already active
                // opens that list's editor instead.
                builder.AddAttribute(130, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ListChip(l.Id)));
                builder.AddAttribute(131, "oncontextmenu", EventCallback.Factory.Create<MouseEventArgs>(this, e => OpenCtx(l.Id, e)));
                // Prevent-default suppresses the browser's own context menu so only the list popup
                // appears.
                builder.AddEventPreventDefaultAttribute(132, "oncontextmenu", true);
                builder.AddAttribute(133, Scope);
                if (!string.IsNullOrEmpty(l.Emoji))
                {
                    builder.OpenElement(134, "span");
                    builder.AddAttribute(135, "class", "cl-chip-emoji");
                    builder.AddAttribute(136, Scope);
                    builder.AddContent(137, l.Emoji);
                    builder.CloseElement();
                }
                builder.AddContent(138, l.Name);
                builder.CloseElement();
            }
            // Rendered only when Accounts.IsMulti; it shows an "active" chip whenever OrgFilter is
            // set.
            if (Accounts.IsMulti)
            {
                builder.OpenElement(139, "span");
                builder.AddAttribute(140, "class", "cl-org-wrap");
                builder.AddAttribute(141, Scope);
                builder.OpenElement(142, "button");
                builder.AddAttribute(143, "class", "v-chip cl-org-chip " + (Accounts.OrgFilter == null ? "" : "active"));
                builder.AddAttribute(144, "aria-haspopup", "menu");
                builder.AddAttribute(145, "aria-expanded", orgMenu);
                builder.AddAttribute(146, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { orgMenu = !orgMenu; }));
                builder.AddAttribute(147, Scope);
                // The badge appears only when the stored org key still resolves to an account; if
                // it does not, the generic label shows even though the chip is marked active.
                if (Accounts.OrgFilter is { } orgKey && Accounts.Find(orgKey) is { } current)
                {
                    builder.OpenComponent<OrgBadge>(148);
                    builder.AddComponentParameter(149, "Account", current);
                    builder.CloseComponent();
                }
                else
                {
                    builder.AddMarkupContent(150, "<span b-gr5b3lr3w0>Organizacje</span>");
                }
                builder.OpenComponent<Icon>(151);
                builder.AddComponentParameter(152, "Name", "chevron-down");
                builder.AddComponentParameter(153, "Size", 14);
                builder.CloseComponent();
                builder.CloseElement();
                if (orgMenu)
                {
                    builder.OpenElement(154, "div");
                    builder.AddAttribute(155, "class", "cl-org-menu");
                    builder.AddAttribute(156, "role", "menu");
                    builder.AddAttribute(157, Scope);
                    builder.OpenElement(158, "button");
                    builder.AddAttribute(159, "role", "menuitem");
                    builder.AddAttribute(160, "class", Accounts.OrgFilter == null ? "on" : "");
                    // Null clears the org filter and matches the "on" test on this first item.
                    builder.AddAttribute(161, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetOrg(null)));
                    builder.AddAttribute(162, Scope);
                    builder.AddContent(163, "Wszystkie organizacje");
                    builder.CloseElement();
                    // Each account gets its own menu item; the loop variable is captured per
                    // iteration, so each item sets its own key.
                    foreach (var a in Accounts.Accounts)
                    {
                        builder.OpenElement(164, "button");
                        builder.AddAttribute(165, "role", "menuitem");
                        builder.AddAttribute(166, "class", Accounts.OrgFilter == a.Key ? "on" : "");
                        builder.AddAttribute(167, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetOrg(a.Key)));
                        builder.AddAttribute(168, Scope);
                        builder.OpenComponent<OrgBadge>(169);
                        builder.AddComponentParameter(170, "Account", a);
                        builder.CloseComponent();
                        builder.AddContent(171, " ");
                        builder.OpenElement(172, "span");
                        builder.AddAttribute(173, Scope);
                        builder.AddContent(174, a.OrgName);
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.OpenElement(175, "button");
            builder.AddAttribute(176, "class", "v-chip cl-chip-add " + (addMenu ? "active" : ""));
            builder.AddAttribute(177, "title", "Listy");
            builder.AddAttribute(178, "aria-label", "Nowa lista lub zarządzanie listami");
            builder.AddAttribute(179, "aria-haspopup", "menu");
            builder.AddAttribute(180, "aria-expanded", addMenu);
            // Receives the click event so the popup can be anchored to the pointer position.
            builder.AddAttribute(181, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleAddMenu));
            builder.AddAttribute(182, Scope);
            builder.OpenComponent<Icon>(183);
            builder.AddComponentParameter(184, "Name", "plus");
            builder.AddComponentParameter(185, "Size", 16);
            builder.CloseComponent();
            builder.CloseElement();
            // Closes the chip track; the wrapper closes after the right arrow below.
            builder.CloseElement();
            builder.AddMarkupContent(186, "\r\n        ");
            builder.OpenElement(187, "button");
            builder.AddAttribute(188, "class", "hs-arrow hs-next");
            builder.AddAttribute(189, "tabindex", "-1");
            builder.AddAttribute(190, "aria-label", "Przewiń filtry w prawo");
            builder.AddAttribute(191, Scope);
            builder.OpenComponent<Icon>(192);
            builder.AddComponentParameter(193, "Name", "chevron-right");
            builder.AddComponentParameter(194, "Size", 16);
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(195, "div");
        builder.AddAttribute(196, "class", "cl-list v-scroll");
        builder.AddAttribute(197, Scope);
        // OnPicked clears the query, which brings back the chips and chat rows after a search
        // result is chosen.
        if (!string.IsNullOrWhiteSpace(query))
        {
            builder.OpenComponent<GlobalSearch>(198);
            builder.AddComponentParameter(199, "Query", query);
            builder.AddComponentParameter(200, "OnPicked", EventCallback.Factory.Create(this, () => { query = string.Empty; }));
            builder.CloseComponent();
        }
        else
        {
            // Computed once so the rows and the empty check below use the same result.
            var visible = Visible();
            foreach (var chat in visible)
            {
                builder.OpenComponent<ChatListItem>(201);
                builder.AddComponentParameter(202, "Chat", chat);
                // Keying by chat id keeps each ChatListItem instance with its chat when pins or
                // new messages reorder the list.
                builder.SetKey(chat.Id);
                builder.CloseComponent();
            }
            // The folder icon appears only for a live list key; a stale key has already fallen
            // back to "all" in Filter.
            if (visible.Count == 0)
            {
                builder.OpenElement(203, "div");
                builder.AddAttribute(204, "class", "v-empty");
                builder.AddAttribute(205, Scope);
                builder.OpenComponent<Icon>(206);
                builder.AddComponentParameter(207, "Name", Filter.StartsWith("list:") ? "folder" : "chat");
                builder.AddComponentParameter(208, "Size", 36);
                builder.CloseComponent();
                builder.AddMarkupContent(209, "\r\n                    ");
                builder.OpenElement(210, "p");
                builder.AddAttribute(211, Scope);
                builder.AddContent(212, EmptyText);
                builder.CloseElement();
                // Only an existing list offers this button, and it opens that list in the editor.
                if (CurrentList is { } cl)
                {
                    builder.OpenElement(213, "button");
                    builder.AddAttribute(214, "class", "v-btn v-btn-ghost");
                    builder.AddAttribute(215, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { editListId = cl.Id; }));
                    builder.AddAttribute(216, Scope);
                    builder.OpenComponent<Icon>(217);
                    builder.AddComponentParameter(218, "Name", "plus");
                    builder.AddComponentParameter(219, "Size", 16);
                    builder.CloseComponent();
                    builder.AddContent(220, " Dodaj czaty");
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
        }
        builder.CloseElement();

        // The toast is inside the section; ShowToast sets and clears _toast.
        if (_toast != null)
        {
            builder.OpenElement(221, "div");
            builder.AddAttribute(222, "class", "cl-toast");
            builder.AddAttribute(223, "role", "status");
            builder.AddAttribute(224, "aria-live", "polite");
            builder.AddAttribute(225, Scope);
            builder.OpenComponent<Icon>(226);
            builder.AddComponentParameter(227, "Name", "info");
            builder.AddComponentParameter(228, "Size", 18);
            builder.CloseComponent();
            builder.OpenElement(229, "span");
            builder.AddAttribute(230, Scope);
            builder.AddContent(231, _toast);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        if (addMenu)
        {
            builder.OpenElement(232, "div");
            builder.AddAttribute(233, "class", "cl-backdrop");
            builder.AddAttribute(234, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { addMenu = false; }));
            builder.AddAttribute(235, Scope);
            builder.CloseElement();
            builder.AddMarkupContent(236, "\r\n    ");
            builder.OpenElement(237, "div");
            builder.AddAttribute(238, "class", "v-menu cl-pop");
            builder.AddAttribute(239, "role", "menu");
            builder.AddAttribute(240, "style", PopStyle);
            builder.AddAttribute(241, Scope);
            // While adding, Enter and Escape are handled by NewKey, and the add button stays
            // disabled for blank names; the 40-character limit is enforced only by the input
            // element.
            if (adding)
            {
                builder.OpenElement(242, "div");
                builder.AddAttribute(243, "class", "cl-pop-new");
                builder.AddAttribute(244, Scope);
                builder.OpenElement(245, "input");
                builder.AddAttribute(246, "class", "v-input");
                builder.AddAttribute(247, "placeholder", "Nazwa listy");
                builder.AddAttribute(248, "maxlength", "40");
                builder.AddAttribute(249, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, NewKey));
                builder.AddAttribute(250, "aria-label", "Nazwa nowej listy");
                builder.AddAttribute(251, "value", BindConverter.FormatValue(newName));
                builder.AddAttribute(252, "oninput", EventCallback.Factory.CreateBinder(this, (string? value) => { newName = value!; }, newName));
                builder.SetUpdatesAttributeName("value");
                builder.AddAttribute(253, Scope);
                builder.AddElementReferenceCapture(254, r => _newInput = r);
                builder.CloseElement();
                builder.AddMarkupContent(255, "\r\n                ");
                builder.OpenElement(256, "button");
                builder.AddAttribute(257, "class", "v-btn v-btn-primary");
                builder.AddAttribute(258, "disabled", string.IsNullOrWhiteSpace(newName));
                builder.AddAttribute(259, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CreateInline));
                builder.AddAttribute(260, Scope);
                builder.AddContent(261, "Dodaj");
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(262, "button");
                builder.AddAttribute(263, "role", "menuitem");
                builder.AddAttribute(264, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartInline));
                builder.AddAttribute(265, Scope);
                builder.OpenComponent<Icon>(266);
                builder.AddComponentParameter(267, "Name", "plus");
                builder.AddComponentParameter(268, "Size", 18);
                builder.CloseComponent();
                builder.AddContent(269, " Nowa lista");
                builder.CloseElement();
            }
            builder.OpenElement(270, "button");
            builder.AddAttribute(271, "role", "menuitem");
            // Closes the popup and opens the lists dialog in one step.
            builder.AddAttribute(272, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { addMenu = false; manage = true; }));
            builder.AddAttribute(273, Scope);
            builder.OpenComponent<Icon>(274);
            builder.AddComponentParameter(275, "Name", "settings");
            builder.AddComponentParameter(276, "Size", 18);
            builder.CloseComponent();
            builder.AddMarkupContent(277, " Zarządzaj listami");
            builder.CloseElement();
            builder.CloseElement();
        }

        // The list is looked up again on every render; if it no longer exists, nothing is drawn
        // even though ctxListId stays set.
        if (ctxListId != null)
        {
            var ctxList = Chat.Lists.FirstOrDefault(l => l.Id == ctxListId);
            if (ctxList != null)
            {
                builder.OpenElement(278, "div");
                builder.AddAttribute(279, "class", "cl-backdrop");
                builder.AddAttribute(280, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseCtx));
                builder.AddAttribute(281, Scope);
                builder.CloseElement();
                builder.AddMarkupContent(282, "\r\n    ");
                builder.OpenElement(283, "div");
                builder.AddAttribute(284, "class", "v-menu cl-pop");
                builder.AddAttribute(285, "role", "menu");
                builder.AddAttribute(286, "aria-label", "Lista " + ctxList.Name);
                builder.AddAttribute(287, "style", PopStyle);
                builder.AddAttribute(288, Scope);
                if (ctxColors)
                {
                    builder.OpenElement(289, "div");
                    builder.AddAttribute(290, "class", "cl-pop-colors");
                    builder.AddAttribute(291, "role", "radiogroup");
                    builder.AddAttribute(292, "aria-label", "Kolor listy");
                    builder.AddAttribute(293, Scope);
                    // The swatch marked "on" is the one whose hex matches ListsEditor.ColorOf for
                    // this list, compared without regard to letter case.
                    foreach (var (hex, colorName) in ListsEditor.Palette)
                    {
                        var on = string.Equals(hex, ListsEditor.ColorOf(ctxList), StringComparison.OrdinalIgnoreCase);
                        builder.OpenElement(294, "button");
                        builder.AddAttribute(295, "class", "cl-pop-color " + (on ? "on" : ""));
                        builder.AddAttribute(296, "style", "--c:" + hex);
                        builder.AddAttribute(297, "role", "radio");
                        builder.AddAttribute(298, "aria-checked", on);
                        builder.AddAttribute(299, "title", colorName);
                        builder.AddAttribute(300, "aria-label", colorName);
                        // Each palette entry has its own hex variable, so each swatch applies its
                        // own colour.
                        builder.AddAttribute(301, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetCtxColor(hex)));
                        builder.AddAttribute(302, Scope);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
                else if (ctxConfirm)
                {
                    builder.OpenElement(303, "div");
                    builder.AddAttribute(304, "class", "cl-pop-confirm");
                    builder.AddAttribute(305, Scope);
                    // The list name goes through AddContent so it is text-encoded, while the fixed
                    // text around it is raw markup.
                    builder.AddMarkupContent(306, "Usunąć listę „");
                    builder.AddContent(307, ctxList.Name);
                    builder.AddMarkupContent(308, "”? Czaty pozostaną.");
                    builder.CloseElement();
                    builder.AddMarkupContent(309, "\r\n            ");
                    builder.OpenElement(310, "button");
                    builder.AddAttribute(311, "role", "menuitem");
                    builder.AddAttribute(312, "class", "danger");
                    builder.AddAttribute(313, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DeleteCtx));
                    builder.AddAttribute(314, Scope);
                    builder.OpenComponent<Icon>(315);
                    builder.AddComponentParameter(316, "Name", "trash");
                    builder.AddComponentParameter(317, "Size", 18);
                    builder.CloseComponent();
                    builder.AddMarkupContent(318, " Usuń");
                    builder.CloseElement();
                    builder.AddMarkupContent(319, "\r\n            ");
                    builder.OpenElement(320, "button");
                    builder.AddAttribute(321, "role", "menuitem");
                    builder.AddAttribute(322, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { ctxConfirm = false; }));
                    builder.AddAttribute(323, Scope);
                    builder.AddContent(324, "Anuluj");
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(325, "button");
                    builder.AddAttribute(326, "role", "menuitem");
                    builder.AddAttribute(327, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
                    {
                        // The id is copied first because CloseCtx clears ctxListId before the
                        // editor is opened with it.
                        var id = ctxListId;
                        CloseCtx();
                        editListId = id;
                    }));
                    builder.AddAttribute(328, Scope);
                    builder.OpenComponent<Icon>(329);
                    builder.AddComponentParameter(330, "Name", "edit");
                    builder.AddComponentParameter(331, "Size", 18);
                    builder.CloseComponent();
                    builder.AddContent(332, " Edytuj");
                    builder.CloseElement();
                    builder.AddMarkupContent(333, "\r\n            ");
                    builder.OpenElement(334, "button");
                    builder.AddAttribute(335, "role", "menuitem");
                    builder.AddAttribute(336, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { ctxColors = true; }));
                    builder.AddAttribute(337, Scope);
                    builder.OpenComponent<Icon>(338);
                    builder.AddComponentParameter(339, "Name", "palette");
                    builder.AddComponentParameter(340, "Size", 18);
                    builder.CloseComponent();
                    builder.AddMarkupContent(341, " Zmień kolor");
                    builder.CloseElement();
                    builder.AddMarkupContent(342, "\r\n            ");
                    builder.OpenElement(343, "button");
                    builder.AddAttribute(344, "role", "menuitem");
                    builder.AddAttribute(345, "class", "danger");
                    builder.AddAttribute(346, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { ctxConfirm = true; }));
                    builder.AddAttribute(347, Scope);
                    builder.OpenComponent<Icon>(348);
                    builder.AddComponentParameter(349, "Name", "trash");
                    builder.AddComponentParameter(350, "Size", 18);
                    builder.CloseComponent();
                    builder.AddMarkupContent(351, " Usuń");
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
        }

        // The dialog reports closing through OnClose, which only clears the flag.
        if (manage)
        {
            builder.OpenComponent<ListsManageDialog>(352);
            builder.AddComponentParameter(353, "OnClose", EventCallback.Factory.Create(this, () => { manage = false; }));
            builder.CloseComponent();
        }
        // OnClose receives the id of the saved list or null, which ListEditorClosed uses to pick
        // the filter.
        if (newList || editListId != null)
        {
            builder.OpenComponent<ListsEditor>(354);
            builder.AddComponentParameter(355, "ListId", editListId);
            builder.AddComponentParameter(356, "OnClose", EventCallback.Factory.Create<string>(this, ListEditorClosed));
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// Closes the dropdown and stores the choice, then calls Ui.Notify; null means all
    /// organizations.
    /// </summary>
    private void SetOrg(string? key) { orgMenu = false; Accounts.OrgFilter = key; Ui.Notify(); }

    /// <summary>
    /// Enumerates every chat on each read, and it is read each time the overflow menu renders.
    /// </summary>
    private int archivedCount => Chat.Chats.Count(c => c.Archived);

    /// A list key whose list no longer exists falls back to Wszystkie.
    private string Filter
    {
        // Ui.ChatFilter itself keeps the stale key; only ListEditorClosed and DeleteCtx write
        // "all" back. For example, "list:42" with no list whose id is 42 reads as "all", while
        // "unread" is returned unchanged.
        get
        {
            var f = Ui.ChatFilter;
            return f.StartsWith("list:") && Chat.Lists.All(l => "list:" + l.Id != f) ? "all" : f;
        }
    }
    /// <summary>
    /// Null for the fixed filters and for stale list keys, because it goes through Filter.
    /// </summary>
    private ChatFolder? CurrentList =>
        Filter.StartsWith("list:") ? Chat.Lists.FirstOrDefault(l => "list:" + l.Id == Filter) : null;

    /// <summary>
    /// The fixed keys are matched first; a live list key gets the list text, and "all" or any other
    /// key gets the default text.
    /// </summary>
    private string EmptyText => Filter switch
    {
        "unread" => "Wszystko przeczytane",
        "groups" => "Brak grup",
        "favourites" => "Brak ulubionych czatów – dodaj je z menu czatu",
        _ when CurrentList != null => "Ta lista jest pusta",
        _ => "Brak czatów – rozpocznij nową rozmowę",
    };

    /// Lets other components show a short notice in this panel.
    public static event Action<string>? ToastRequested;
    /// <summary>
    /// The event is static, so it reaches every subscribed ChatList instance; handlers run on the
    /// caller's thread, which is why OnToast marshals through InvokeAsync.
    /// </summary>
    public static void RequestToast(string text) => ToastRequested?.Invoke(text);
    private void OnToast(string t) => InvokeAsync(() => ShowToast(t));

    /// <summary>
    /// The snapshot taken here is the baseline, so the first change notification only reports rooms
    /// missing relative to the chats present at start-up.
    /// </summary>
    protected override void OnInitialized()
    {
        ToastRequested += OnToast;
        Chat.Changed += OnChatChanged;
        Ui.Changed += Refresh;
        Snapshot();
    }
    /// <summary>
    /// Change events can arrive off the renderer's dispatcher, so the re-render is marshalled
    /// through InvokeAsync.
    /// </summary>
    private void Refresh() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// A static event holds a reference to every handler, so unsubscribing OnToast is required to
    /// release the instance. Cancelling the toast timer makes a pending ShowToast return without
    /// touching the component. The module release is started but not awaited.
    /// </summary>
    public void Dispose()
    {
        ToastRequested -= OnToast;
        Chat.Changed -= OnChatChanged;
        Ui.Changed -= Refresh;
        _toastCts?.Cancel();
        if (_mod != null) _ = DisposeMod(_mod, _chipsRef);
    }
    /// Releases the chip strip's scroll helper and the imported module.
    private static async Task DisposeMod(IJSObjectReference m, ElementReference el)
    {
        // The scroll helper is detached from the element before the module itself is released; any
        // failure is swallowed.
        try { await m.InvokeVoidAsync("disposeHScroll", el); await m.DisposeAsync(); }
        catch
        {
            // The renderer has detached; the reference is inert on its own.
        }
    }

    /// <summary>
    /// Replaces the whole dictionary; ToDictionary throws if two chats share an id.
    /// </summary>
    private void Snapshot() => _known = Chat.Chats.ToDictionary(c => c.Id, c => (c.Title, c.Kind));

    /// Toast: a room you just left (self-cause in ChatContextMenu) is dropped
    /// silently; removal by anyone else says so.
    private void OnChatChanged() => InvokeAsync(() =>
    {
        var now = Chat.Chats.Select(c => c.Id).ToHashSet();
        // A bulk refresh names individual rooms only when few vanish at once.
        var gone = _known.Keys.Count(k => !now.Contains(k));
        // Example: known {a,b,c} and now {a} gives gone=2, so b and c are checked. Known {a,b,c}
        // and now {} gives no notices because now is empty, and three or more missing rooms also
        // give none.
        var notices = gone > 0 && gone <= 2 && now.Count > 0 ? _known : new Dictionary<string, (string Title, ChatKind Kind)>();
        foreach (var (id, (title, kind)) in notices)
            if (!now.Contains(id) && kind != ChatKind.Personal &&
                !ChatContextMenu.SelfLeft.Remove(id))
                ShowToast(kind == ChatKind.Channel
                    ? $"Usunięto Cię z kanału „{title}”" : $"Usunięto Cię z grupy „{title}”");
        // The snapshot is updated after the checks, so each vanished room is reported at most
        // once.
        Snapshot(); StateHasChanged();
    });

    /// <summary>
    /// Each call cancels the previous timer, so when two rooms are reported together only the
    /// second text stays visible.
    /// </summary>
    private async void ShowToast(string text)
    {
        _toastCts?.Cancel();
        var cts = _toastCts = new();
        _toast = text; StateHasChanged();
        // On cancellation, either by a newer toast or by Dispose, it returns without clearing, so
        // the newer text or the disposed component is left untouched.
        try { await Task.Delay(4500, cts.Token); }
        catch (TaskCanceledException) { return; }
        _toast = null; StateHasChanged();
    }

    /// <summary>
    /// The list order is loaded only on the first render, once JS interop is available. The scroll
    /// setup then runs after every render while not searching, so initHScroll is called repeatedly
    /// on the same element.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender) await Ui.LoadListOrderAsync(JS);
        if (!string.IsNullOrWhiteSpace(query)) return; // hidden while searching, re-init later
        try
        {
            // Imported at most once and kept in _mod; failures are swallowed, so the next render
            // tries the import again.
            _mod ??= await JS.InvokeAsync<IJSObjectReference>("import", "./_content/Sytara.UI/sytara-chat.js");
            await _mod.InvokeVoidAsync("initHScroll", _chipsRef);
        }
        catch
        {
            // Scroll decoration only; the surface works without it.
        }
    }

    /// <summary>
    /// Closes the overflow menu before switching panels, so the menu is not left open.
    /// </summary>
    private void Go(LeftPanel p) { menuOpen = false; Ui.ShowLeft(p); }
    /// <summary>
    /// Writes the key to UiState and notifies listeners; Filter reads it back on the next render.
    /// </summary>
    private void SetFilter(string key) { Ui.ChatFilter = key; Ui.Notify(); }

    /// The active list chip opens its editor.
    private void ListChip(string id)
    {
        // Example: with Filter "list:7", clicking chip 7 opens its editor, while clicking chip 9
        // switches the filter to "list:9".
        if (Filter == "list:" + id) { editListId = id; return; }
        SetFilter("list:" + id);
    }

    /// The editor reports the id of a created or saved list, or null.
    private void ListEditorClosed(string? id)
    {
        // Both flags are cleared first so the editor disappears no matter what it returns.
        newList = false;
        editListId = null;
        // A returned id, new or existing, becomes the selected filter.
        if (id != null) SetFilter("list:" + id);
        // The stale key reverts to Wszystkie at the next render; write it through.
        else if (Filter == "all" && Ui.ChatFilter != "all")
            SetFilter("all");
    }

    /// Popups are anchored at the pointer position.
    private string PopStyle => FormattableString.Invariant($"left:min({popX:0}px, calc(100vw - 260px));top:{popY:0}px");
    /// <summary>
    /// The popup starts 8px left of the pointer but never closer than 8px to the viewport edge, and
    /// 12px below it. Example: ClientX 5 gives popX 8.
    /// </summary>
    private void Anchor(MouseEventArgs e) { popX = Math.Max(8, e.ClientX - 8); popY = e.ClientY + 12; }
    private void ToggleAddMenu(MouseEventArgs e)
    { Anchor(e); popX = Math.Max(8, e.ClientX - 200); addMenu = !addMenu; adding = false; newName = ""; }
    /// <summary>
    /// Opening always starts on the main menu view, whatever sub-view was open before.
    /// </summary>
    private void OpenCtx(string id, MouseEventArgs e) { Anchor(e); ctxListId = id; ctxColors = ctxConfirm = false; }
    private void CloseCtx() { ctxListId = null; ctxColors = ctxConfirm = false; }

    private async Task StartInline()
    {
        // StateHasChanged followed by Task.Yield lets the input render and be captured in
        // _newInput before focus is attempted; without the yield the reference would still be
        // unset.
        adding = true; StateHasChanged(); await Task.Yield();
        try { await _newInput.FocusAsync(); }
        catch
        {
            // Focus is a convenience; the input works without it.
        }
    }
    private async Task NewKey(KeyboardEventArgs e)
    {
        // Escape goes back to the "new list" item but keeps the popup open.
        if (e.Key == "Enter") await CreateInline();
        else if (e.Key == "Escape") { adding = false; newName = ""; }
    }
    private async Task CreateInline()
    {
        // The name is trimmed before the check, so a name of only spaces does nothing and the
        // popup stays open.
        var t = newName.Trim();
        if (t.Length == 0) return;
        // The popup is closed before the await, so it disappears while the list is being created.
        addMenu = adding = false; newName = "";
        // The list is created with null as the second argument and an empty set of chat ids.
        var created = await Chat.CreateListAsync(t, null, Array.Empty<string>());
        // A created list is selected and opened in the editor right away; a null result leaves the
        // current filter unchanged.
        if (created != null) { SetFilter("list:" + created.Id); editListId = created.Id; }
    }
    /// <summary>
    /// The id is copied before CloseCtx clears it; if there is no id, the returned task is already
    /// complete.
    /// </summary>
    private Task SetCtxColor(string hex) { var id = ctxListId; CloseCtx(); return id != null ? Chat.SetListColorAsync(id, hex) : Task.CompletedTask; }
    private async Task DeleteCtx()
    {
        // The id is copied before CloseCtx clears it.
        var id = ctxListId; CloseCtx();
        if (id == null) return;
        await Chat.DeleteListAsync(id);
        // The raw Ui.ChatFilter is compared because Filter already reads "all" once the list is
        // gone; writing "all" removes the stale key.
        if (Ui.ChatFilter == "list:" + id) SetFilter("all");
    }

    // Recent activity falls back to creation, so a fresh empty chat still sorts
    // by when it was made instead of all sharing one timestamp.
    private DateTimeOffset LastTime(Chat c) =>
        Chat.LastMessage(c.Id)?.SentAt ?? c.CreatedAt;

    /// <summary>
    /// Archived chats are excluded first, then the org filter applies when Accounts.IsMulti, then
    /// the chip filter, then sorting.
    /// </summary>
    private List<Chat> Visible()
    {
        IEnumerable<Chat> r = Chat.Chats.Where(c => !c.Archived);
        if (Accounts.IsMulti)
        {
            var org = Accounts.OrgFilter;
            // A chat is kept only when the account returned by OrgOf for its id has the selected
            // key.
            if (org != null) r = r.Where(c => Accounts.OrgOf(c.Id).Key == org);
        }
        var cur = CurrentList;
        r = Filter switch
        {
            "unread" => r.Where(c => c.Unread > 0 || c.MarkedUnread || c.Id == Ui.ActiveChatId),
            "groups" => r.Where(c => c.Kind == ChatKind.Group),
            "favourites" => r.Where(c => c.Favourite),
            _ when cur != null => r.Where(c => cur.ChatIds.Contains(c.Id)),
            _ => r,
        };
        // Descending order on a bool puts pinned chats first; within each group the newest
        // LastTime comes first. Example: a pinned chat from last week comes before an unpinned
        // chat from today.
        return r.OrderByDescending(c => c.Pinned).ThenByDescending(LastTime).ToList();
    }
}
