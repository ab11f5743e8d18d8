/*
 * Renders the settings panel and switches between three local views held in _view: the main menu,
 * the font-size subview, and the advanced settings panel. The menu rows read state from UserPrefs,
 * UiState, AccountManager and the chat service, and each switch writes straight back to the
 * service that owns that setting. Search picks, whether from this menu or from inside the advanced
 * panel, all go through Pick, which opens the profile, switches view, or scrolls to a row and
 * highlights it through Flash. OnInitializedAsync subscribes to the Changed events of the chat
 * service, UI state and prefs, and Dispose removes those handlers; they re-render through Refresh.
 * Auto-reply settings are loaded once at start, and ToggleAuto saves them optimistically.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Sytara.Shared;
using Sytara.UI.Services;

namespace Sytara.UI.Components;

/// <summary>
/// The markup is built by hand in BuildRenderTree, so every element and component carries a literal
/// sequence number that Blazor's diffing matches between renders. When adding or moving rows, keep
/// each number unique and keep it tied to the same place in the tree.
/// </summary>
public class SettingsPanel : ComponentBase, IDisposable
{
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private UserPrefs Prefs { get; set; } = default!;
    [Inject] private UiState Ui { get; set; } = default!;
    [Inject] private AccountManager Accounts { get; set; } = default!;
    /// <summary>
    /// Used only in Unsub, and only when the injected instance is the concrete PushService.
    /// </summary>
    [Inject] private IPushService PushSvc { get; set; } = default!;
    [Inject] private IChatService Chat { get; set; } = default!;

    /// <summary>Atrybut izolacji stylów panelu.</summary>
    private const string Scope = "b-jf9z4o0vmg";

    /// <summary>Lokalny widok wewnątrz panelu: null = menu, "font" = rozmiar
    /// tekstu, "adv" = pełne ustawienia zaawansowane.</summary>
    private string? _view;

    /// <summary>Wyróżnia wiersz, na który prowadziła wyszukiwarka —
    /// „lądowanie w wierszu”.</summary>
    private string? _flash;
    /// <summary>
    /// Gives the "st-flash" class to the one row whose id matches _flash. Each searchable row
    /// passes its own id, for example FlashClass("row-dnd"), so Flash("row-dnd") highlights exactly
    /// that row.
    /// </summary>
    private string FlashClass(string id) => _flash == id ? "st-flash" : "";

    private AdvancedSettingsPanel.NavRequest? _advNav;       // drill z wyszukiwarki → wiersz w ustawieniach zaawansowanych

    /// <summary>
    /// Resolved through SoundService.For with the current JS runtime and prefs on every access.
    /// Both the DND label and SetDnd go through it.
    /// </summary>
    private SoundService Sound => SoundService.For(JS, Prefs);

    /// <summary>
    /// True when at least one of the three notification flags is on. For example, messages on and
    /// groups off still shows the switch as on, and toggling the switch then sets all three flags
    /// to the same value.
    /// </summary>
    private bool NotifyAll => Prefs.Data.MessageNotify || Prefs.Data.GroupNotify || Prefs.Data.MentionNotify;
    private bool Working
    {
        get
        {
            var me = Chat.CurrentUser;
            // With no current user the status is "not working". If the user has a WorkSchedule, it
            // is evaluated at the current UTC time; if not, the stored IsWorkingNow flag is used.
            // The value is read during render, so the icon and label only change when the panel
            // re-renders.
            return me is null ? false : me.WorkSchedule?.IsWorkingAt(DateTimeOffset.UtcNow) ?? me.IsWorkingNow;
        }
    }

    /// <summary>
    /// Returns early for the "font" and "adv" views, so the menu below is built only when _view is
    /// null.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (_view == "font")
        {
            builder.OpenComponent<FontSizeSettings>(0);
            // The callback is created with this component as receiver, so Blazor re-renders this
            // panel after _view is cleared, and the menu comes back.
            builder.AddComponentParameter(1, "OnBack", EventCallback.Factory.Create(this, () => { _view = null; }));
            builder.CloseComponent();
            return;
        }
        if (_view == "adv")
        {
            builder.OpenComponent<AdvancedSettingsPanel>(2);
            builder.AddComponentParameter(3, "OnBack", EventCallback.Factory.Create(this, () => { _view = null; }));
            // _advNav gets a new Guid on each OpenAdv call, so two requests for the same sub and
            // row are still different values.
            builder.AddComponentParameter(4, "Nav", _advNav);
            // Searches made inside the advanced panel come back through Pick. A "basic" target
            // therefore leaves the advanced view and flashes the row in the menu.
            builder.AddComponentParameter(5, "OnPickBasic", EventCallback.Factory.Create<SettingsSearch.SettingEntry>(this, PickFromAdvanced));
            builder.CloseComponent();
            return;
        }

        builder.OpenElement(6, "section");
        builder.AddAttribute(7, "class", "sp v-slide-in");
        // The scope is added as a valueless attribute on every element, and the raw markup strings
        // embed it literally, so that scoped styles match them.
        builder.AddAttribute(8, Scope);

        builder.OpenElement(9, "header");
        builder.AddAttribute(10, "class", "v-panel-header");
        builder.AddAttribute(11, Scope);
        builder.OpenElement(12, "button");
        builder.AddAttribute(13, "class", "v-icon-btn");
        builder.AddAttribute(14, "title", "Wstecz");
        builder.AddAttribute(15, "aria-label", "Wstecz");
        builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Back));
        builder.AddAttribute(17, Scope);
        builder.OpenComponent<Icon>(18);
        builder.AddComponentParameter(19, "Name", "back");
        builder.AddComponentParameter(20, "Size", 22);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(21, "\n");
        builder.AddMarkupContent(22, $"<h2 {Scope}>Ustawienia</h2>");
        builder.CloseElement();
        builder.AddMarkupContent(23, "\n");

        builder.OpenComponent<SettingsSearch>(24);
        builder.AddComponentParameter(25, "OnPick", EventCallback.Factory.Create<SettingsSearch.SettingEntry>(this, Pick));
        builder.CloseComponent();
        builder.AddMarkupContent(26, "\n");

        builder.OpenElement(27, "div");
        builder.AddAttribute(28, "class", "sp-body v-scroll st");
        builder.AddAttribute(29, Scope);

        // Karta profilu
        var me = Chat.CurrentUser;
        // The profile card is rendered only when a current user is known.
        if (me is not null)
        {
            builder.OpenElement(30, "button");
            builder.AddAttribute(31, "id", "st-me");
            builder.AddAttribute(32, "class", "v-card st-me " + FlashClass("st-me"));
            builder.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenProfile));
            builder.AddAttribute(34, "title", "Profil i konta");
            builder.AddAttribute(35, Scope);
            builder.OpenComponent<Avatar>(36);
            builder.AddComponentParameter(37, "User", me);
            builder.AddComponentParameter(38, "Size", 56);
            builder.AddComponentParameter(39, "ShowPresence", true);
            builder.CloseComponent();
            builder.AddMarkupContent(40, "\n");
            builder.OpenElement(41, "span");
            builder.AddAttribute(42, "class", "st-me-txt");
            builder.AddAttribute(43, Scope);
            builder.OpenElement(44, "strong");
            builder.AddAttribute(45, Scope);
            builder.AddContent(46, me.DisplayName);
            builder.CloseElement();
            builder.OpenElement(47, "small");
            builder.AddAttribute(48, Scope);
            builder.AddContent(49, string.IsNullOrWhiteSpace(me.About) ? "Dodaj opis" : me.About);
            builder.CloseElement();
            builder.OpenElement(50, "small");
            builder.AddAttribute(51, Scope);
            // With several organisation accounts, one compact badge is shown per account. With a
            // single account, the formatted phone number is shown instead.
            if (Accounts.IsMulti)
            {
                builder.OpenElement(52, "span");
                builder.AddAttribute(53, "class", "st-orgs");
                builder.AddAttribute(54, Scope);
                foreach (OrgAccount account in Accounts.Accounts)
                {
                    builder.OpenComponent<OrgBadge>(55);
                    builder.AddComponentParameter(56, "Account", account);
                    builder.AddComponentParameter(57, "Compact", true);
                    builder.CloseComponent();
                }
                builder.CloseElement();
            }
            else
            {
                builder.AddContent(58, Format.Phone(me.Phone));
            }
            builder.AddMarkupContent(59, " · Profil i konta");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(60, "\n");
            builder.OpenComponent<Icon>(61);
            builder.AddComponentParameter(62, "Name", "chevron-right");
            builder.AddComponentParameter(63, "Size", 20);
            builder.CloseComponent();
            builder.CloseElement();
        }

        // Na co dzień
        builder.AddMarkupContent(64, $"<div class=\"v-section-label\" {Scope}>Na co dzień</div>\n");
        builder.OpenElement(65, "div");
        builder.AddAttribute(66, "class", "v-card st-group");
        builder.AddAttribute(67, Scope);

        builder.OpenElement(68, "div");
        builder.AddAttribute(69, "id", "row-dnd");
        builder.AddAttribute(70, "class", "st-row st-col " + FlashClass("row-dnd"));
        builder.AddAttribute(71, Scope);
        builder.OpenElement(72, "span");
        builder.AddAttribute(73, "class", "st-head");
        builder.AddAttribute(74, Scope);
        builder.OpenElement(75, "span");
        // The tile is highlighted only while DND is active.
        builder.AddAttribute(76, "class", "st-tile " + (Prefs.Data.IsDndActive ? "st-tile-on" : ""));
        builder.AddAttribute(77, Scope);
        builder.OpenComponent<Icon>(78);
        builder.AddComponentParameter(79, "Name", "bell-off");
        builder.AddComponentParameter(80, "Size", 18);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(81, "\n");
        builder.OpenElement(82, "span");
        builder.AddAttribute(83, "class", "st-txt");
        builder.AddAttribute(84, Scope);
        builder.AddMarkupContent(85, "Nie przeszkadzać");
        builder.OpenElement(86, "small");
        builder.AddAttribute(87, Scope);
        builder.AddContent(88, Sound.DndLabel() ?? "Wyłączone");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(89, "\n");
        builder.OpenElement(90, "div");
        builder.AddAttribute(91, "class", "st-chips");
        builder.AddAttribute(92, "role", "group");
        builder.AddAttribute(93, "aria-label", "Nie przeszkadzać");
        builder.AddAttribute(94, Scope);
        builder.OpenElement(95, "button");
        // The "off" chip is lit when DND is inactive. This is the only chip in the group that also
        // sets aria-pressed.
        builder.AddAttribute(96, "class", "st-chip " + (Prefs.Data.IsDndActive ? "" : "on"));
        builder.AddAttribute(97, "aria-pressed", !Prefs.Data.IsDndActive);
        // SetDnd(null) is the call that switches DND off.
        builder.AddAttribute(98, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetDnd(null)));
        builder.AddAttribute(99, Scope);
        builder.AddMarkupContent(100, "Wył.");
        builder.CloseElement();
        builder.AddMarkupContent(101, "\n");
        builder.OpenElement(102, "button");
        // DndIs decides which timed chip is lit. At most one of "1h" and "8h" can match, because
        // their ranges do not overlap and both give way to "tomorrow".
        builder.AddAttribute(103, "class", "st-chip " + (DndIs("1h") ? "on" : ""));
        builder.AddAttribute(104, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetDnd("1h")));
        builder.AddAttribute(105, Scope);
        builder.AddContent(106, "1 godz.");
        builder.CloseElement();
        builder.AddMarkupContent(107, "\n");
        builder.OpenElement(108, "button");
        builder.AddAttribute(109, "class", "st-chip " + (DndIs("8h") ? "on" : ""));
        builder.AddAttribute(110, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetDnd("8h")));
        builder.AddAttribute(111, Scope);
        builder.AddContent(112, "8 godz.");
        builder.CloseElement();
        builder.AddMarkupContent(113, "\n");
        builder.OpenElement(114, "button");
        builder.AddAttribute(115, "class", "st-chip " + (DndIs("tomorrow") ? "on" : ""));
        builder.AddAttribute(116, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetDnd("tomorrow")));
        builder.AddAttribute(117, Scope);
        builder.AddContent(118, "Do jutra");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(119, "\n");

        builder.OpenElement(120, "div");
        builder.AddAttribute(121, "id", "row-auto");
        builder.AddAttribute(122, "class", "st-row " + FlashClass("row-auto"));
        builder.AddAttribute(123, Scope);
        builder.OpenElement(124, "span");
        builder.AddAttribute(125, "class", "st-tile");
        builder.AddAttribute(126, Scope);
        builder.OpenComponent<Icon>(127);
        builder.AddComponentParameter(128, "Name", "reply");
        builder.AddComponentParameter(129, "Size", 18);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(130, "\n");
        builder.OpenElement(131, "span");
        builder.AddAttribute(132, "class", "st-txt");
        builder.AddAttribute(133, Scope);
        builder.AddMarkupContent(134, "Autoodpowiedź");
        builder.OpenElement(135, "small");
        builder.AddAttribute(136, Scope);
        // Shows three states: unavailable when loading failed, otherwise enabled or disabled.
        builder.AddContent(137, _auto is null ? "Niedostępna" : _auto.Enabled ? "Włączona" : "Wyłączona");
        builder.AddMarkupContent(138, " · ");
        builder.OpenElement(139, "button");
        builder.AddAttribute(140, "class", "st-inline");
        builder.AddAttribute(141, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenAdv("auto", null)));
        builder.AddAttribute(142, Scope);
        builder.AddMarkupContent(143, "Edytuj ›");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(144, "\n");
        builder.OpenElement(145, "input");
        builder.AddAttribute(146, "type", "checkbox");
        builder.AddAttribute(147, "class", "st-switch");
        builder.AddAttribute(148, "checked", _auto?.Enabled ?? false);
        // The switch is disabled when auto-reply could not be loaded, and also while a save is in
        // flight, so a second toggle cannot start before SaveAutoReplyAsync returns.
        builder.AddAttribute(149, "disabled", _auto is null || _autoBusy);
        builder.AddAttribute(150, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ToggleAuto));
        builder.AddAttribute(151, "aria-label", "Autoodpowiedź");
        builder.AddAttribute(152, Scope);
        builder.CloseElement();
        builder.CloseElement();

        // Shows the message returned by the last failed save. The next toggle clears it.
        if (_autoErr is not null)
        {
            builder.OpenElement(153, "div");
            builder.AddAttribute(154, "class", "st-err");
            builder.AddAttribute(155, Scope);
            builder.AddContent(156, _autoErr);
            builder.CloseElement();
        }

        builder.OpenElement(157, "button");
        builder.AddAttribute(158, "id", "row-work");
        builder.AddAttribute(159, "class", "st-row st-link " + FlashClass("row-work"));
        builder.AddAttribute(160, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenAdv("work", null)));
        builder.AddAttribute(161, Scope);
        builder.OpenElement(162, "span");
        builder.AddAttribute(163, "class", "st-tile");
        builder.AddAttribute(164, Scope);
        builder.OpenComponent<Icon>(165);
        // Working is evaluated twice per render, once for the icon and once for the label.
        builder.AddComponentParameter(166, "Name", Working ? "building" : "moon");
        builder.AddComponentParameter(167, "Size", 18);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(168, "\n");
        builder.OpenElement(169, "span");
        builder.AddAttribute(170, "class", "st-txt");
        builder.AddAttribute(171, Scope);
        builder.AddContent(172, "Status pracy");
        builder.OpenElement(173, "small");
        builder.AddAttribute(174, Scope);
        builder.AddContent(175, Working ? "W pracy" : "Poza pracą");
        builder.AddMarkupContent(176, " · wg harmonogramu");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(177, "\n");
        builder.OpenComponent<Icon>(178);
        builder.AddComponentParameter(179, "Name", "chevron-right");
        builder.AddComponentParameter(180, "Size", 20);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(181, "\n\n");

        // Powiadomienia i wygląd
        builder.AddMarkupContent(182, $"<div class=\"v-section-label\" {Scope}>Powiadomienia i wygląd</div>\n");
        builder.OpenElement(183, "div");
        builder.AddAttribute(184, "class", "v-card st-group");
        builder.AddAttribute(185, Scope);

        builder.OpenElement(186, "label");
        builder.AddAttribute(187, "id", "row-notify");
        builder.AddAttribute(188, "class", "st-row " + FlashClass("row-notify"));
        builder.AddAttribute(189, Scope);
        builder.OpenElement(190, "span");
        builder.AddAttribute(191, "class", "st-tile");
        builder.AddAttribute(192, Scope);
        builder.OpenComponent<Icon>(193);
        builder.AddComponentParameter(194, "Name", "bell");
        builder.AddComponentParameter(195, "Size", 18);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(196, "\n");
        builder.OpenElement(197, "span");
        builder.AddAttribute(198, "class", "st-txt");
        builder.AddAttribute(199, Scope);
        builder.AddContent(200, "Powiadomienia");
        builder.OpenElement(201, "small");
        builder.AddAttribute(202, Scope);
        builder.AddContent(203, NotifyAll ? "Wiadomości, grupy i wzmianki" : "Wyłączone");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(204, "\n");
        builder.OpenElement(205, "input");
        builder.AddAttribute(206, "type", "checkbox");
        builder.AddAttribute(207, "class", "st-switch");
        builder.AddAttribute(208, "checked", NotifyAll);
        builder.AddAttribute(209, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => Prefs.UpdateAsync(p =>
        {
            // Anything other than a boxed boolean true counts as off. The same value is written to
            // all three flags, which matches how NotifyAll reads them.
            var on = e.Value is true;
            p.MessageNotify = p.GroupNotify = p.MentionNotify = on;
        })));
        builder.AddAttribute(210, "aria-label", "Powiadomienia");
        builder.AddAttribute(211, Scope);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(212, "\n");

        builder.OpenElement(213, "label");
        builder.AddAttribute(214, "id", "row-sounds");
        builder.AddAttribute(215, "class", "st-row " + FlashClass("row-sounds"));
        builder.AddAttribute(216, Scope);
        builder.OpenElement(217, "span");
        builder.AddAttribute(218, "class", "st-tile");
        builder.AddAttribute(219, Scope);
        builder.OpenComponent<Icon>(220);
        builder.AddComponentParameter(221, "Name", Prefs.Data.SoundsEnabled ? "volume" : "volume-off");
        builder.AddComponentParameter(222, "Size", 18);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(223, "\n");
        builder.OpenElement(224, "span");
        builder.AddAttribute(225, "class", "st-txt");
        builder.AddAttribute(226, Scope);
        builder.AddMarkupContent(227, "Dźwięki");
        builder.OpenElement(228, "small");
        builder.AddAttribute(229, Scope);
        builder.AddContent(230, Prefs.Data.SoundsEnabled ? $"Głośność {Prefs.Data.Volume}%" : "Wyciszone");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(231, "\n");
        builder.OpenElement(232, "input");
        builder.AddAttribute(233, "type", "checkbox");
        builder.AddAttribute(234, "class", "st-switch");
        builder.AddAttribute(235, "checked", Prefs.Data.SoundsEnabled);
        builder.AddAttribute(236, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => Prefs.UpdateAsync(p =>
        {
            p.SoundsEnabled = e.Value is true;
        })));
        builder.AddAttribute(237, "aria-label", "Dźwięki");
        builder.AddAttribute(238, Scope);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(239, "\n");

        builder.OpenElement(240, "label");
        builder.AddAttribute(241, "id", "row-dark");
        builder.AddAttribute(242, "class", "st-row " + FlashClass("row-dark"));
        builder.AddAttribute(243, Scope);
        builder.OpenElement(244, "span");
        builder.AddAttribute(245, "class", "st-tile");
        builder.AddAttribute(246, Scope);
        builder.OpenComponent<Icon>(247);
        builder.AddComponentParameter(248, "Name", Ui.DarkMode ? "moon" : "sun");
        builder.AddComponentParameter(249, "Size", 18);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(250, "\n");
        builder.OpenElement(251, "span");
        builder.AddAttribute(252, "class", "st-txt");
        builder.AddAttribute(253, Scope);
        builder.AddContent(254, "Tryb ciemny");
        builder.OpenElement(255, "small");
        builder.AddAttribute(256, Scope);
        builder.AddContent(257, Ui.DarkMode ? "Włączony" : "Wyłączony");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(258, "\n");
        builder.OpenElement(259, "input");
        builder.AddAttribute(260, "type", "checkbox");
        builder.AddAttribute(261, "class", "st-switch");
        builder.AddAttribute(262, "checked", Ui.DarkMode);
        // Dark mode is held by UiState, not by prefs. The label, icon and switch follow
        // Ui.DarkMode on the next render, triggered by Ui.Changed.
        builder.AddAttribute(263, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => Ui.SetDark(e.Value is true)));
        builder.AddAttribute(264, "aria-label", "Tryb ciemny");
        builder.AddAttribute(265, Scope);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(266, "\n");

        builder.OpenElement(267, "button");
        builder.AddAttribute(268, "class", "st-row st-link");
        // Only switches the local view. FontSizeSettings is shown on the next render, and its
        // OnBack returns to this menu.
        builder.AddAttribute(269, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _view = "font"; }));
        builder.AddAttribute(270, Scope);
        builder.AddMarkupContent(271, $"<span class=\"st-tile st-tile-aa\" aria-hidden=\"true\" {Scope}>Aa</span>\n");
        builder.OpenElement(272, "span");
        builder.AddAttribute(273, "class", "st-txt");
        builder.AddAttribute(274, Scope);
        builder.AddContent(275, "Rozmiar tekstu");
        builder.OpenElement(276, "small");
        builder.AddAttribute(277, Scope);
        // The subtitle comes from the static FontSizeSettings.Label for the current FontScale, so
        // it matches what the subview shows.
        builder.AddContent(278, FontSizeSettings.Label(Prefs.Data.FontScale));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(279, "\n");
        builder.OpenComponent<Icon>(280);
        builder.AddComponentParameter(281, "Name", "chevron-right");
        builder.AddComponentParameter(282, "Size", 20);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(283, "\n\n");

        // Ustawienia zaawansowane
        builder.OpenElement(284, "button");
        builder.AddAttribute(285, "class", "v-card st-adv");
        // Opens the advanced panel on its top level, with no sub or row to drill into.
        builder.AddAttribute(286, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenAdv(null, null)));
        builder.AddAttribute(287, Scope);
        builder.OpenElement(288, "span");
        builder.AddAttribute(289, "class", "st-tile");
        builder.AddAttribute(290, Scope);
        builder.OpenComponent<Icon>(291);
        builder.AddComponentParameter(292, "Name", "settings");
        builder.AddComponentParameter(293, "Size", 18);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(294, "\n");
        builder.AddMarkupContent(295, $"<span class=\"st-txt\" {Scope}>Ustawienia zaawansowane<small {Scope}>Dźwięki, multimedia, czat, czas pracy, konto, pomoc</small></span>\n");
        builder.OpenComponent<Icon>(296);
        builder.AddComponentParameter(297, "Name", "chevron-right");
        builder.AddComponentParameter(298, "Size", 20);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(299, "\n\n");

        // Wylogowanie
        builder.OpenElement(300, "button");
        builder.AddAttribute(301, "id", "row-logout");
        builder.AddAttribute(302, "class", "v-btn v-btn-danger st-logout " + FlashClass("row-logout"));
        builder.AddAttribute(303, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Logout));
        builder.AddAttribute(304, Scope);
        builder.OpenComponent<Icon>(305);
        builder.AddComponentParameter(306, "Name", "logout");
        builder.AddComponentParameter(307, "Size", 18);
        builder.CloseComponent();
        builder.AddContent(308, " ");
        // With several accounts the label gets an ellipsis, because Logout then only opens the
        // profile, where accounts are signed out one by one.
        builder.AddContent(309, Accounts.IsMulti ? "Wyloguj…" : "Wyloguj");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>Chip z 'ON' (kropka + ciemniejszy tekst; nie sam kolor). „1 godz./8 godz.” dopasowuje się do szablonu z pasującym wyborem czasu.</summary>
    private bool DndIs(string preset)
    {
        // No chip matches when DND is off or has no end time. "tomorrow" matches when the end time
        // is within one minute of the preset computed now. "8h" matches a remaining time above
        // 1.01 h and up to 8.01 h; any other preset matches up to 1.01 h. Both give way to
        // "tomorrow". For example, DND set for 8 h shows 7.5 h left after 30 minutes, which lights
        // "8h"; with 0.9 h left, "1h" lights instead.
        if (!Prefs.Data.IsDndActive || Prefs.Data.DndUntil is not { } cur) return false;
        var target = SoundService.DndPreset(preset, DateTimeOffset.Now);
        return preset switch
        {
            "tomorrow" => Math.Abs((cur - target).TotalMinutes) < 1,
            "8h" => (cur - DateTimeOffset.Now).TotalHours is > 1.01 and <= 8.01 && !DndIs("tomorrow"),
            _ => (cur - DateTimeOffset.Now).TotalHours <= 1.01 && !DndIs("tomorrow"),
        };
    }
    /// <summary>
    /// A null preset switches DND off. Presets such as "1h", "8h" and "tomorrow" are turned into an
    /// end time by SoundService.
    /// </summary>
    private Task SetDnd(string? preset) => Sound.SetDndAsync(preset);

    protected override async Task OnInitializedAsync()
    {
        // Handlers are attached before the await, so changes raised while auto-reply is loading
        // still re-render the panel.
        Chat.Changed += Refresh;
        Ui.Changed += Refresh;
        Prefs.Changed += Refresh;
        // Any failure leaves _auto null. That disables the switch and shows the unavailable label,
        // and the rest of the panel still renders.
        try { _auto = await Chat.GetAutoReplyAsync(); } catch { _auto = null; }   // autoodpowiedź nie awarię panelu
    }

    /// <summary>
    /// Loaded once in OnInitializedAsync. ToggleAuto changes it in place, and the save sends this
    /// same instance.
    /// </summary>
    private Sytara.Shared.AutoReplySettings? _auto;
    private bool _autoBusy;
    private string? _autoErr;

    /// <summary>
    /// Flips Enabled before saving, then rolls back if the save returns an error string; a null
    /// return counts as success. For example, with Enabled false the user checks the box, the save
    /// returns a message, Enabled goes back to false, and the message is shown under the row.
    /// </summary>
    private async Task ToggleAuto(ChangeEventArgs e)               // szybki przełącznik
    {
        if (_auto is null) return;
        _autoBusy = true; _autoErr = null;
        var prev = _auto.Enabled;
        _auto.Enabled = e.Value is true;
        var err = await Chat.SaveAutoReplyAsync(_auto);
        if (err is not null) { _auto.Enabled = prev; _autoErr = err; }
        _autoBusy = false;
    }

    // ── Wiersze nowego ugrupowania ──────────────────────────

    private void OpenProfile() { Ui.ShowSection(NavSection.Chats); Ui.ShowLeft(LeftPanel.Profile); }

    private async Task Logout()
    {
        // With several accounts nothing is signed out here. The user is sent to the profile, where
        // each organisation is logged out separately.
        if (Accounts.IsMulti) { OpenProfile(); return; }                     // wyjdź z …w profilu (per-organizacja)
        if (Chat is MultiOrgChatService multi)
        {
            // The multi-organisation service runs the logout and is handed Unsub as a callback
            // that takes an ApiChatService, so push unsubscribe happens inside its flow.
            await multi.LogoutAccountAsync(null, s => Unsub(s));
            return;
        }
        if (Chat is ApiChatService api)
        {
            // Push is unsubscribed for this server before LogoutAsync runs. Other chat service
            // types skip push cleanup and only call SignOut.
            await Unsub(api);
            await api.LogoutAsync();                                         // cały serwer wylogowany — wraca do logowania
        }
        else Chat.SignOut();
    }

    /// <summary>Wypisuje z aktywnych przypominań WebPush konta na danym serwerze.</summary>
    private async Task Unsub(ApiChatService s)
    {
        // Does nothing unless the push service is the concrete PushService type.
        if (PushSvc is PushService p) await p.UnsubscribeAccountAsync(s);
    }
    private void OpenAdv(string? sub, string? row)
    {
        // The new Guid makes each request distinct, even when sub and row repeat an earlier
        // request.
        _advNav = new AdvancedSettingsPanel.NavRequest(sub, row, Guid.NewGuid());
        _view = "adv";
    }

    /// <summary>
    /// Routes a search result by its Target. For example, Target "sound" with an empty Row becomes
    /// OpenAdv("sound", null), which opens that subsection without a row, while Target "adv" passes
    /// the row with no sub.
    /// </summary>
    private async Task Pick(SettingsSearch.SettingEntry e)
    {
        switch (e.Target)
        {
            case "profile":                                            // zakładka Profil (dane konta)
                OpenProfile();
                break;
            case "font":                                               // rozmiar tekstu
                _view = "font";
                break;
            case "basic":                                              // na co dzień → scrolluj + wyróżnij wiersz
                // The menu view is restored before Flash, because Flash renders and then scrolls
                // to an element that exists only in the menu.
                _view = null;
                await Flash(e.Row);
                break;
            case "adv":                                                // zaawansowane → pokazuje cel (drill)
                OpenAdv(null, e.Row);
                break;
            default:                                                   // sub w zaawansowanych (sound/…)
                OpenAdv(e.Target, e.Row.Length == 0 ? null : e.Row);
                break;
        }
    }

    /// <summary>Przejście z wyszukiwarki (w ustawieniach zaawansowanych) → drill do sub/wiersza.</summary>
    private Task PickFromAdvanced(SettingsSearch.SettingEntry e) => Pick(e);

    /// <summary>Scrolluje do wiersza i na chwilę go wyróżnia.</summary>
    private async Task Flash(string row)
    {
        _flash = row;
        // Renders at once, and the 50 ms wait gives the menu time to reach the DOM before the
        // scroll looks up the element.
        StateHasChanged();
        await Task.Delay(50);
        try
        {
            // The row id is JSON-serialized, so it lands in the script as a quoted and escaped
            // string literal. If the element is missing, the optional call skips the scroll.
            await JS.InvokeVoidAsync("eval",
                $"document.getElementById({JsonSerializer.Serialize(row)})?.scrollIntoView({{behavior:'smooth',block:'center'}})");
        }
        catch { /* eval niedostępny/graf nie załadowany — bez scrolla */ }
        await Task.Delay(1600);
        // The highlight is cleared only if no later Flash has replaced it. For example, if
        // Flash("row-dnd") is followed 1 s later by Flash("row-dark"), the first call ends at
        // about 1.65 s, sees "row-dark", and leaves that highlight alone.
        if (_flash == row) { _flash = null; StateHasChanged(); }
    }
    /// <summary>
    /// The re-render is marshalled through InvokeAsync, because the service events can be raised
    /// outside the renderer's context. The returned task is not awaited.
    /// </summary>
    private void Refresh() => InvokeAsync(StateHasChanged);
    public void Dispose()
    {
        // Removes the same three handlers added in OnInitializedAsync, so the services stop
        // calling into this component after it is gone.
        Chat.Changed -= Refresh;
        Ui.Changed -= Refresh;
        Prefs.Changed -= Refresh;
    }

    // ← z sekcji Ustawienia wraca do sekcji Czaty, w innym razie do listy czatów.
    private void Back()
    {
        if (Ui.Section == NavSection.Settings) Ui.ShowSection(NavSection.Chats);
        else Ui.ShowLeft(LeftPanel.Chats);
    }
}
