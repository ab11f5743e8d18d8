/*
 * Renders an administrator panel with three cards (public API tokens, outgoing webhooks, incoming
 * webhooks) from the Overview parameter, plus modal dialogs for creating each kind, a one-time
 * secret display and a webhook delivery history. Form state lives in private fields that the Open*
 * methods reset, the render tree binds inputs to, and the Create* methods read. Every server call
 * goes through Run, which sets busy, catches AdminOperationException and routes its message either
 * into the open dialog or to a Panel toast. After a successful change the component raises
 * OnChanged so the parent can supply a fresh Overview; creations close their dialog and then show
 * the returned secret exactly once.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Sytara.Shared;
using Sytara.Shared.Contracts;
using Sytara.UI.Services;

namespace Sytara.UI.Components;

/// <summary>Panel administratora: tokeny publicznego API, webhooki wychodzące i przychodzące.</summary>
public class AdminApiWebhooks : ComponentBase
{
    /// <summary>
    /// Attribute name added with no value to every element built here, so that the component's
    /// scoped stylesheet selectors match; the literal markup strings below carry the same attribute
    /// inline, so both places must stay identical.
    /// </summary>
    private const string CssScope = "b-rwoa7vb3gc";

    /// <summary>
    /// Scope identifiers sent to the server, each paired with the Polish label shown beside its
    /// checkbox; array order is checkbox order in the token dialog, and OpenToken preselects
    /// "messages:send".
    /// </summary>
    private static readonly (string Scope, string Label)[] ScopeLabels =
    {
        ("messages:send", "wysyłanie wiadomości"),
        ("chats:read", "lista kanałów i grup"),
        ("users:read", "lista użytkowników"),
    };

    /// <summary>
    /// Expiry choices whose values are day counts as strings; "0" is labelled as no expiry.
    /// CreateToken parses the selected value with int.TryParse, so "90" becomes ExpiresInDays = 90
    /// and anything unparsable becomes 0.
    /// </summary>
    private static readonly IReadOnlyList<VSelect.Opt> ExpiryOpts = new VSelect.Opt[]
    {
        new("0", "Bezterminowo", null),
        new("30", "30 dni", null),
        new("90", "90 dni", null),
        new("365", "1 rok", null),
    };

    /// <summary>
    /// Which creation dialog is open: "token", "webhook", "incoming" or null. BuildRenderTree
    /// compares against these exact literals, and Run uses null to choose a toast over the inline
    /// error box.
    /// </summary>
    private string? dialog;
    /// <summary>
    /// Message from the last failed Run; shown in whichever creation dialog is open. Cleared at the
    /// start of each Run, by Close and by each Open* method.
    /// </summary>
    private string? error;
    /// <summary>
    /// True only while Run awaits an operation; disables the create, revoke, test and delete
    /// buttons so a second request can't start from them meanwhile.
    /// </summary>
    private bool busy;

    /// <summary>
    /// Token dialog fields. tName is bound on every keystroke so the Create button enables as soon
    /// as a non-blank name is typed; tExpiry holds one of the ExpiryOpts values.
    /// </summary>
    private string tName = "";
    private string tBot = "";
    private string tExpiry = "365";
    /// <summary>
    /// Selected scope identifiers; a HashSet so repeated checkbox events can't add duplicates, and
    /// replaced by a new set each time the dialog opens.
    /// </summary>
    private HashSet<string> tScopes = new();
    /// <summary>
    /// Chat ids the token is limited to; an empty set is sent as an empty list, which the row
    /// rendering shows as all channels and groups.
    /// </summary>
    private HashSet<string> tChats = new();

    /// <summary>
    /// Outgoing webhook dialog fields; wUrl is bound on input because it gates the Create button,
    /// wName only on change because it is optional.
    /// </summary>
    private string wName = "";
    private string wUrl = "";
    /// <summary>
    /// Selected event names; "message.created" also reveals the chat picker, and wChats is only
    /// sent while that event is selected.
    /// </summary>
    private HashSet<string> wEvents = new();
    private HashSet<string> wChats = new();

    /// <summary>
    /// Incoming webhook dialog fields; iChat is the id picked in the chat VSelect and stays null
    /// until a choice is made, which keeps Create disabled.
    /// </summary>
    private string iName = "";
    private string? iChat;

    /// <summary>
    /// One-time secret dialog state. The dialog renders while secretTitle is non-null; each Create*
    /// method fills all three after success, and the Gotowe button clears title and value.
    /// </summary>
    private string? secretTitle;
    private string? secretValue;
    private string? secretNote;

    /// <summary>
    /// Webhook whose delivery history dialog is open, or null when closed. deliveries is null while
    /// loading and becomes a list, possibly empty, once ShowDeliveries finishes.
    /// </summary>
    private WebhookInfo? deliveriesFor;
    private List<WebhookDeliveryInfo>? deliveries;

    /// <summary>
    /// Cascaded from the enclosing admin panel; supplies the Api service used by Run (Run does
    /// nothing when it is null) and the Toast method for short notices.
    /// </summary>
    [CascadingParameter] public AdminPanel Panel { get; set; } = default!;

    /// <summary>
    /// Read-only snapshot the cards and dialogs are built from. The component doesn't fetch it;
    /// after each successful change it invokes OnChanged so the parent can pass a new one.
    /// </summary>
    [Parameter, EditorRequired] public IntegrationsOverview Overview { get; set; } = default!;

    [Parameter] public EventCallback OnChanged { get; set; }

    /// <summary>
    /// Used to call the browser's confirm before destructive actions and the clipboard API in
    /// CopySecret.
    /// </summary>
    [Inject] private IJSRuntime Js { get; set; } = default!;

    /// <summary>
    /// Rebuilt on every access from Overview.Chats: each chat becomes an option whose value is its
    /// id, with "# " prefixed to channel titles, e.g. a channel "ogólny" is listed as "# ogólny".
    /// </summary>
    private IReadOnlyList<VSelect.Opt> ChatOpts =>
        Overview.Chats.Select(c => new VSelect.Opt(c.Id, (c.Kind == ChatKind.Channel ? "# " : "") + c.Title, null)).ToList();

    /// <summary>
    /// Builds the three cards first, then appends at most one creation dialog (dialog holds a
    /// single value), the secret dialog and the history dialog after them. The integer passed to
    /// each builder call is a fixed sequence number the renderer uses to diff trees; each call site
    /// must keep its own constant number, and loops reuse the same numbers per item, relying on
    /// SetKey to tell rows apart.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // --- Publiczne API ---
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "aw-card v-card");
        // Each element opened here gets CssScope as a valueless attribute right after its other
        // attributes, which is how the scoped styles reach dynamically built elements.
        builder.AddAttribute(2, CssScope);
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "aw-head");
        builder.AddAttribute(5, CssScope);
        builder.OpenElement(6, "span");
        builder.AddAttribute(7, "class", "aw-ic");
        builder.AddAttribute(8, CssScope);
        builder.OpenComponent<Icon>(9);
        builder.AddComponentParameter(10, "Name", "link");
        builder.AddComponentParameter(11, "Size", 20);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(12, "\r\n        ");
        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "aw-t");
        builder.AddAttribute(15, CssScope);
        builder.AddMarkupContent(16, "<strong b-rwoa7vb3gc>Publiczne API</strong>\r\n            ");
        builder.OpenElement(17, "small");
        builder.AddAttribute(18, CssScope);
        // The text states limits and capabilities for readers of the panel; nothing in this
        // component enforces them.
        builder.AddMarkupContent(19, "Tokeny dla systemów zewnętrznych: wysyłanie wiadomości do kanałów i grup (jako bot), lista czatów, lista użytkowników. Limit 120 żądań/min na token. Adres: ");
        builder.OpenElement(20, "code");
        builder.AddAttribute(21, CssScope);
        // Base URL and "/api/v1" are written as two adjacent text nodes with no separator, so the
        // shown address is exactly the base followed by /api/v1.
        builder.AddContent(22, Overview.ApiBaseUrl);
        builder.AddContent(23, "/api/v1");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(24, "\r\n        ");
        builder.OpenElement(25, "button");
        builder.AddAttribute(26, "class", "v-btn v-btn-mint sm");
        // Creating the callback with this as receiver makes the component re-render after
        // OpenToken returns, which is what makes the dialog appear.
        builder.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenToken));
        builder.AddAttribute(28, CssScope);
        builder.OpenComponent<Icon>(29);
        builder.AddComponentParameter(30, "Name", "plus");
        builder.AddComponentParameter(31, "Size", 16);
        builder.CloseComponent();
        builder.AddContent(32, " Nowy token");
        builder.CloseElement();
        builder.CloseElement();

        // With no tokens only the empty-state paragraph is rendered, no list container.
        if (Overview.Tokens.Count == 0)
        {
            builder.AddMarkupContent(33, "<p class=\"aw-empty\" b-rwoa7vb3gc>Brak tokenów.</p>");
        }
        else
        {
            builder.OpenElement(34, "div");
            builder.AddAttribute(35, "class", "aw-list");
            builder.AddAttribute(36, CssScope);
            foreach (var t in Overview.Tokens)
            {
                builder.OpenElement(37, "div");
                // A row is greyed with "off" when the token is revoked or already expired; active
                // rows get the class string "aw-row " with a trailing space, which browsers
                // ignore.
                builder.AddAttribute(38, "class", "aw-row " + (t.RevokedAt.HasValue || Expired(t) ? "off" : ""));
                builder.AddAttribute(39, CssScope);
                // Keys the row by token id so that when Overview changes the renderer matches rows
                // by id instead of position; ids must be unique within the list.
                builder.SetKey(t.Id);
                builder.OpenElement(40, "div");
                builder.AddAttribute(41, "class", "aw-row-t");
                builder.AddAttribute(42, CssScope);
                builder.OpenElement(43, "strong");
                builder.AddAttribute(44, CssScope);
                builder.AddContent(45, t.Name);
                builder.CloseElement();
                builder.AddMarkupContent(46, "\r\n                        ");
                builder.OpenElement(47, "small");
                builder.AddAttribute(48, CssScope);
                builder.OpenElement(49, "code");
                builder.AddAttribute(50, CssScope);
                builder.AddContent(51, t.Prefix);
                builder.CloseElement();
                builder.AddMarkupContent(52, " · bot „");
                builder.AddContent(53, t.BotName);
                builder.AddMarkupContent(54, "” · ");
                // Scopes are shown as their raw identifiers, e.g. "messages:send, users:read", not
                // the labels from ScopeLabels.
                builder.AddContent(55, string.Join(", ", t.Scopes));
                builder.CloseElement();
                builder.AddMarkupContent(56, "\r\n                        ");
                builder.OpenElement(57, "small");
                builder.AddAttribute(58, CssScope);
                // An empty ChatIds list means the token isn't limited to particular chats;
                // otherwise each id is resolved through ChatTitle, so an id missing from
                // Overview.Chats shows as "(usunięty)".
                builder.AddContent(59, t.ChatIds.Count == 0
                    ? "Wszystkie kanały i grupy"
                    : "Czaty: " + string.Join(", ", t.ChatIds.Select(ChatTitle)));
                builder.AddMarkupContent(60, "\r\n                            · utworzono ");
                // Timestamps are converted with ToLocalTime, i.e. to the time zone of the machine
                // running this component, and formatted day-first.
                builder.AddContent(61, t.CreatedAt.ToLocalTime().ToString("dd.MM.yyyy"));
                builder.AddMarkupContent(62, "\r\n                            ");
                // ExpiresAt is optional; a token without expiry gets no validity text at all.
                builder.AddContent(63, t.ExpiresAt is { } expires
                    ? " · ważny do " + expires.ToLocalTime().ToString("dd.MM.yyyy")
                    : "");
                builder.AddMarkupContent(64, "\r\n                            · ");
                builder.AddContent(65, t.LastUsedAt is { } used
                    ? "ostatnio użyty " + used.ToLocalTime().ToString("dd.MM.yyyy HH:mm")
                    : "nieużywany");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(66, "\r\n                    ");
                builder.OpenElement(67, "div");
                builder.AddAttribute(68, "class", "aw-row-a");
                builder.AddAttribute(69, CssScope);
                // Status precedence: revoked wins over expired, and only a token that is neither
                // gets the revoke button.
                if (t.RevokedAt.HasValue)
                {
                    builder.AddMarkupContent(70, "<span class=\"ig-pill off\" b-rwoa7vb3gc>Unieważniony</span>");
                }
                else if (Expired(t))
                {
                    builder.AddMarkupContent(71, "<span class=\"ig-pill off\" b-rwoa7vb3gc>Wygasł</span>");
                }
                else
                {
                    builder.OpenElement(72, "button");
                    builder.AddAttribute(73, "class", "v-btn v-btn-ghost sm danger");
                    builder.AddAttribute(74, "disabled", busy);
                    // The lambda captures the loop variable t; each foreach iteration has its own
                    // variable, so every button revokes its own token.
                    builder.AddAttribute(75, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Revoke(t)));
                    builder.AddAttribute(76, CssScope);
                    builder.AddMarkupContent(77, "Unieważnij");
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(78, "\r\n\r\n");

        // --- Webhooki wychodzące ---
        builder.OpenElement(79, "section");
        builder.AddAttribute(80, "class", "aw-card v-card");
        builder.AddAttribute(81, CssScope);
        builder.OpenElement(82, "div");
        builder.AddAttribute(83, "class", "aw-head");
        builder.AddAttribute(84, CssScope);
        builder.OpenElement(85, "span");
        builder.AddAttribute(86, "class", "aw-ic");
        builder.AddAttribute(87, CssScope);
        builder.OpenComponent<Icon>(88);
        builder.AddComponentParameter(89, "Name", "send");
        builder.AddComponentParameter(90, "Size", 20);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(91, "\r\n        ");
        // Static header text is emitted as a single markup string, so its inline CssScope
        // attributes must be edited by hand if the scope changes.
        builder.AddMarkupContent(92, "<div class=\"aw-t\" b-rwoa7vb3gc><strong b-rwoa7vb3gc>Webhooki wychodzące</strong>\r\n            <small b-rwoa7vb3gc>SYTARA wysyła POST (JSON) przy zdarzeniach <code b-rwoa7vb3gc>message.created</code> (w wybranych kanałach/grupach) i <code b-rwoa7vb3gc>user.created</code>. Podpis w nagłówku <code b-rwoa7vb3gc>X-Sytara-Signature</code> (HMAC-SHA256), ponowienia do 6 prób.</small></div>\r\n        ");
        builder.OpenElement(93, "button");
        builder.AddAttribute(94, "class", "v-btn v-btn-mint sm");
        builder.AddAttribute(95, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenWebhook));
        builder.AddAttribute(96, CssScope);
        builder.OpenComponent<Icon>(97);
        builder.AddComponentParameter(98, "Name", "plus");
        builder.AddComponentParameter(99, "Size", 16);
        builder.CloseComponent();
        builder.AddContent(100, " Nowy webhook");
        builder.CloseElement();
        builder.CloseElement();

        if (Overview.Webhooks.Count == 0)
        {
            builder.AddMarkupContent(101, "<p class=\"aw-empty\" b-rwoa7vb3gc>Brak webhooków.</p>");
        }
        else
        {
            builder.OpenElement(102, "div");
            builder.AddAttribute(103, "class", "aw-list");
            builder.AddAttribute(104, CssScope);
            foreach (var w in Overview.Webhooks)
            {
                builder.OpenElement(105, "div");
                // Inactive webhooks are greyed with "off"; unlike tokens there is no separate
                // status pill.
                builder.AddAttribute(106, "class", "aw-row " + (w.IsActive ? "" : "off"));
                builder.AddAttribute(107, CssScope);
                builder.SetKey(w.Id);
                builder.OpenElement(108, "div");
                builder.AddAttribute(109, "class", "aw-row-t");
                builder.AddAttribute(110, CssScope);
                builder.OpenElement(111, "strong");
                builder.AddAttribute(112, CssScope);
                builder.AddContent(113, w.Name);
                builder.CloseElement();
                builder.AddMarkupContent(114, "\r\n                        ");
                builder.OpenElement(115, "small");
                builder.AddAttribute(116, "class", "aw-url");
                builder.AddAttribute(117, CssScope);
                builder.AddContent(118, w.Url);
                builder.CloseElement();
                builder.AddMarkupContent(119, "\r\n                        ");
                builder.OpenElement(120, "small");
                builder.AddAttribute(121, CssScope);
                builder.AddContent(122, string.Join(", ", w.Events));
                // The chat list is appended only when the webhook is limited to chats; e.g. Events
                // ["message.created"] with two chat ids renders "message.created · A, B".
                builder.AddContent(123, w.ChatIds.Count > 0 ? " · " + string.Join(", ", w.ChatIds.Select(ChatTitle)) : "");
                builder.CloseElement();
                builder.AddMarkupContent(124, "\r\n                        ");
                builder.OpenElement(125, "small");
                // Red styling is applied as soon as at least one consecutive failure is reported;
                // zero gives an empty class attribute.
                builder.AddAttribute(126, "class", w.ConsecutiveFailures > 0 ? "aw-err" : "");
                builder.AddAttribute(127, CssScope);
                // Short day.month format without year; LastStatus is printed as delivered by the
                // server.
                builder.AddContent(128, w.LastDeliveryAt is { } last
                    ? $"Ostatnio: {last.ToLocalTime():dd.MM HH:mm} – {w.LastStatus}"
                    : "Jeszcze nie wysłano");
                builder.AddMarkupContent(129, "\r\n                            ");
                // The queue count only appears when something is pending, e.g. " · w kolejce: 3".
                builder.AddContent(130, w.Pending > 0 ? $" · w kolejce: {w.Pending}" : "");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(131, "\r\n                    ");
                builder.OpenElement(132, "div");
                builder.AddAttribute(133, "class", "aw-row-a");
                builder.AddAttribute(134, CssScope);
                builder.OpenElement(135, "label");
                builder.AddAttribute(136, "class", "aw-sw");
                builder.AddAttribute(137, "title", w.IsActive ? "Aktywny" : "Wyłączony");
                builder.AddAttribute(138, CssScope);
                builder.OpenElement(139, "input");
                builder.AddAttribute(140, "type", "checkbox");
                builder.AddAttribute(141, "checked", w.IsActive);
                builder.AddAttribute(142, "aria-label", "Aktywny");
                // e.Value is true maps the checkbox event to a bool; any value that isn't the
                // boxed true counts as off.
                builder.AddAttribute(143, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetActive(w, e.Value is true)));
                builder.AddAttribute(144, CssScope);
                builder.CloseElement();
                builder.AddMarkupContent(145, "<span b-rwoa7vb3gc></span>");
                builder.CloseElement();
                builder.AddMarkupContent(146, "\r\n                        ");
                builder.OpenElement(147, "button");
                builder.AddAttribute(148, "class", "v-btn v-btn-ghost sm");
                builder.AddAttribute(149, "disabled", busy);
                builder.AddAttribute(150, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Test(w)));
                builder.AddAttribute(151, CssScope);
                builder.AddContent(152, "Test");
                builder.CloseElement();
                builder.AddMarkupContent(153, "\r\n                        ");
                builder.OpenElement(154, "button");
                builder.AddAttribute(155, "class", "v-btn v-btn-ghost sm");
                // The history button isn't tied to busy, so history can be opened while another
                // operation runs.
                builder.AddAttribute(156, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowDeliveries(w)));
                // Delete asks for confirmation inside DeleteHook before calling the server.
                builder.AddAttribute(157, CssScope);
                builder.AddContent(158, "Historia");
                builder.CloseElement();
                builder.AddMarkupContent(159, "\r\n                        ");
                builder.OpenElement(160, "button");
                builder.AddAttribute(161, "class", "v-btn v-btn-ghost sm danger");
                builder.AddAttribute(162, "disabled", busy);
                builder.AddAttribute(163, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteHook(w)));
                builder.AddAttribute(164, CssScope);
                builder.AddMarkupContent(165, "Usuń");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(166, "\r\n\r\n");

        // --- Webhooki przychodzące ---
        builder.OpenElement(167, "section");
        builder.AddAttribute(168, "class", "aw-card v-card");
        builder.AddAttribute(169, CssScope);
        builder.OpenElement(170, "div");
        builder.AddAttribute(171, "class", "aw-head");
        builder.AddAttribute(172, CssScope);
        builder.OpenElement(173, "span");
        builder.AddAttribute(174, "class", "aw-ic");
        builder.AddAttribute(175, CssScope);
        builder.OpenComponent<Icon>(176);
        builder.AddComponentParameter(177, "Name", "archive");
        builder.AddComponentParameter(178, "Size", 20);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(179, "\r\n        ");
        builder.AddMarkupContent(180, "<div class=\"aw-t\" b-rwoa7vb3gc><strong b-rwoa7vb3gc>Webhooki przychodzące</strong>\r\n            <small b-rwoa7vb3gc>Adres, pod który system zewnętrzny wysyła <code b-rwoa7vb3gc>POST {\"text\": \"…\"}</code> – wiadomość pojawia się w wybranym kanale lub grupie jako bot. Limit 30 wiadomości/min.</small></div>\r\n        ");
        builder.OpenElement(181, "button");
        builder.AddAttribute(182, "class", "v-btn v-btn-mint sm");
        // Opens the incoming dialog after resetting its fields.
        builder.AddAttribute(183, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenIncoming));
        builder.AddAttribute(184, CssScope);
        builder.OpenComponent<Icon>(185);
        builder.AddComponentParameter(186, "Name", "plus");
        builder.AddComponentParameter(187, "Size", 16);
        builder.CloseComponent();
        builder.AddContent(188, " Nowy adres");
        builder.CloseElement();
        builder.CloseElement();

        if (Overview.Incoming.Count == 0)
        {
            builder.AddMarkupContent(189, "<p class=\"aw-empty\" b-rwoa7vb3gc>Brak webhooków przychodzących.</p>");
        }
        else
        {
            builder.OpenElement(190, "div");
            builder.AddAttribute(191, "class", "aw-list");
            builder.AddAttribute(192, CssScope);
            // Incoming entries have no active/inactive state; each row shows its target chat title
            // and can only be deleted.
            foreach (var h in Overview.Incoming)
            {
                builder.OpenElement(193, "div");
                builder.AddAttribute(194, "class", "aw-row");
                builder.AddAttribute(195, CssScope);
                builder.SetKey(h.Id);
                builder.OpenElement(196, "div");
                builder.AddAttribute(197, "class", "aw-row-t");
                builder.AddAttribute(198, CssScope);
                builder.OpenElement(199, "strong");
                builder.AddAttribute(200, CssScope);
                builder.AddContent(201, h.Name);
                builder.CloseElement();
                builder.AddMarkupContent(202, "\r\n                        ");
                builder.OpenElement(203, "small");
                builder.AddAttribute(204, CssScope);
                builder.AddMarkupContent(205, "→ ");
                builder.AddContent(206, h.ChatTitle);
                builder.AddMarkupContent(207, " · utworzono ");
                builder.AddContent(208, h.CreatedAt.ToLocalTime().ToString("dd.MM.yyyy"));
                builder.AddMarkupContent(209, " · ");
                // LastUsedAt is optional; null shows "nieużywany" (unused).
                builder.AddContent(210, h.LastUsedAt is { } used
                    ? "ostatnio " + used.ToLocalTime().ToString("dd.MM HH:mm")
                    : "nieużywany");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(211, "\r\n                    ");
                builder.OpenElement(212, "div");
                builder.AddAttribute(213, "class", "aw-row-a");
                builder.AddAttribute(214, CssScope);
                builder.OpenElement(215, "button");
                builder.AddAttribute(216, "class", "v-btn v-btn-ghost sm danger");
                builder.AddAttribute(217, "disabled", busy);
                builder.AddAttribute(218, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteIncoming(h)));
                builder.AddAttribute(219, CssScope);
                builder.AddMarkupContent(220, "Usuń");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();

        // --- Dialog: nowy token ---
        if (dialog == "token")
        {
            // Clicking the backdrop calls Close, which hides the dialog but keeps typed values
            // until the next Open* resets them.
            builder.OpenElement(221, "div");
            builder.AddAttribute(222, "class", "v-modal-backdrop");
            builder.AddAttribute(223, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
            builder.AddAttribute(224, CssScope);
            builder.OpenElement(225, "div");
            builder.AddAttribute(226, "class", "v-modal adm-dialog wide");
            builder.AddAttribute(227, "role", "dialog");
            builder.AddAttribute(228, "aria-modal", "true");
            builder.AddAttribute(229, "aria-label", "Nowy token API");
            // Stops clicks inside the modal from bubbling to the backdrop, which would otherwise
            // close the dialog on every click in the form.
            builder.AddEventStopPropagationAttribute(230, "onclick", true);
            builder.AddAttribute(231, CssScope);
            builder.AddMarkupContent(232, "<h2 b-rwoa7vb3gc>Nowy token API</h2>\r\n            ");
            builder.OpenElement(233, "label");
            builder.AddAttribute(234, "class", "dlg-field");
            builder.AddAttribute(235, CssScope);
            builder.AddMarkupContent(236, "<span b-rwoa7vb3gc>Nazwa *</span>");
            builder.OpenElement(237, "input");
            builder.AddAttribute(238, "class", "v-input");
            builder.AddAttribute(239, "maxlength", "100");
            builder.AddAttribute(240, "placeholder", "np. System CRM");
            // Two-way binding by hand: the value is formatted with BindConverter, the binder
            // writes each input back to tName, and SetUpdatesAttributeName tells the renderer that
            // this handler updates the value attribute so the DOM stays in step.
            builder.AddAttribute(241, "value", BindConverter.FormatValue(tName));
            builder.AddAttribute(242, "oninput", EventCallback.Factory.CreateBinder(this, value => tName = value, tName));
            builder.SetUpdatesAttributeName("value");
            builder.AddAttribute(243, CssScope);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(244, "\r\n            ");
            builder.OpenElement(245, "label");
            builder.AddAttribute(246, "class", "dlg-field");
            builder.AddAttribute(247, CssScope);
            builder.AddMarkupContent(248, "<span b-rwoa7vb3gc>Nazwa nadawcy wiadomości (bot)</span>");
            builder.OpenElement(249, "input");
            builder.AddAttribute(250, "class", "v-input");
            builder.AddAttribute(251, "maxlength", "80");
            builder.AddAttribute(252, "placeholder", "domyślnie jak nazwa tokenu");
            builder.AddAttribute(253, "value", BindConverter.FormatValue(tBot));
            // Bound on change rather than input; the bot name doesn't gate any button, so updating
            // it on commit is enough.
            builder.AddAttribute(254, "onchange", EventCallback.Factory.CreateBinder(this, value => tBot = value, tBot));
            builder.SetUpdatesAttributeName("value");
            builder.AddAttribute(255, CssScope);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(256, "\r\n            ");
            builder.OpenElement(257, "div");
            builder.AddAttribute(258, "class", "dlg-field");
            builder.AddAttribute(259, CssScope);
            builder.AddMarkupContent(260, "<span b-rwoa7vb3gc>Zakresy *</span>");
            // One checkbox per entry of ScopeLabels, checked from tScopes; toggling adds or
            // removes the scope in place.
            foreach (var (scope, label) in ScopeLabels)
            {
                builder.OpenElement(261, "label");
                builder.AddAttribute(262, "class", "chk-line");
                builder.AddAttribute(263, CssScope);
                builder.OpenElement(264, "input");
                builder.AddAttribute(265, "type", "checkbox");
                builder.AddAttribute(266, "checked", tScopes.Contains(scope));
                // The captured scope is the tuple element of this iteration, so each checkbox
                // toggles its own identifier.
                builder.AddAttribute(267, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => Toggle(tScopes, scope, e.Value is true)));
                builder.AddAttribute(268, CssScope);
                builder.CloseElement();
                builder.AddContent(269, " ");
                builder.OpenElement(270, "code");
                builder.AddAttribute(271, CssScope);
                builder.AddContent(272, scope);
                builder.CloseElement();
                builder.AddMarkupContent(273, " – ");
                builder.AddContent(274, label);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(275, "\r\n            ");
            builder.OpenElement(276, "div");
            builder.AddAttribute(277, "class", "dlg-field");
            builder.AddAttribute(278, CssScope);
            builder.AddMarkupContent(279, "<span b-rwoa7vb3gc>Czaty (puste = wszystkie kanały i grupy)</span>\r\n                ");
            builder.OpenElement(280, "div");
            builder.AddAttribute(281, "class", "aw-pick");
            builder.AddAttribute(282, CssScope);
            // Same chat list for the token limit; leaving every box unchecked means all channels
            // and groups, as the field label says.
            foreach (var c in Overview.Chats)
            {
                builder.OpenElement(283, "label");
                builder.AddAttribute(284, "class", "chk-line");
                builder.AddAttribute(285, CssScope);
                builder.OpenElement(286, "input");
                builder.AddAttribute(287, "type", "checkbox");
                builder.AddAttribute(288, "checked", tChats.Contains(c.Id));
                builder.AddAttribute(289, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => Toggle(tChats, c.Id, e.Value is true)));
                builder.AddAttribute(290, CssScope);
                builder.CloseElement();
                builder.AddContent(291, " ");
                builder.AddContent(292, KindIcon(c));
                builder.AddContent(293, " ");
                builder.AddContent(294, c.Title);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(295, "\r\n            ");
            builder.OpenElement(296, "label");
            builder.AddAttribute(297, "class", "dlg-field");
            builder.AddAttribute(298, CssScope);
            builder.AddMarkupContent(299, "<span b-rwoa7vb3gc>Ważność</span>");
            builder.OpenComponent<VSelect>(300);
            builder.AddComponentParameter(301, "Options", ExpiryOpts);
            builder.AddComponentParameter(302, "AriaLabel", "Ważność");
            // VSelect is driven through Value and ValueChanged, the pair that makes tExpiry follow
            // the chosen option.
            builder.AddComponentParameter(303, "Value", tExpiry);
            builder.AddComponentParameter(304, "ValueChanged", EventCallback.Factory.Create<string>(this, value => tExpiry = value));
            builder.CloseComponent();
            builder.CloseElement();
            // The error box appears inside the dialog only after a failed Run while this dialog is
            // open.
            if (error != null)
            {
                builder.OpenElement(305, "div");
                builder.AddAttribute(306, "class", "adm-error");
                builder.AddAttribute(307, "style", "margin-top:12px");
                builder.AddAttribute(308, CssScope);
                builder.OpenComponent<Icon>(309);
                builder.AddComponentParameter(310, "Name", "info");
                builder.AddComponentParameter(311, "Size", 16);
                builder.CloseComponent();
                builder.AddContent(312, error);
                builder.CloseElement();
            }
            builder.OpenElement(313, "div");
            builder.AddAttribute(314, "class", "adm-dialog-foot");
            builder.AddAttribute(315, CssScope);
            builder.OpenElement(316, "button");
            builder.AddAttribute(317, "class", "v-btn v-btn-ghost");
            builder.AddAttribute(318, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
            builder.AddAttribute(319, CssScope);
            builder.AddContent(320, "Anuluj");
            builder.CloseElement();
            builder.AddMarkupContent(321, "\r\n                ");
            builder.OpenElement(322, "button");
            builder.AddAttribute(323, "class", "v-btn v-btn-primary");
            // Create needs a non-blank name and at least one scope, and is off while a request
            // runs; e.g. a name of only spaces keeps it disabled.
            builder.AddAttribute(324, "disabled", busy || string.IsNullOrWhiteSpace(tName) || tScopes.Count == 0);
            builder.AddAttribute(325, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CreateToken));
            builder.AddAttribute(326, CssScope);
            builder.AddMarkupContent(327, "Utwórz");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // --- Dialog: nowy webhook wychodzący ---
        if (dialog == "webhook")
        {
            builder.OpenElement(328, "div");
            builder.AddAttribute(329, "class", "v-modal-backdrop");
            builder.AddAttribute(330, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
            builder.AddAttribute(331, CssScope);
            builder.OpenElement(332, "div");
            builder.AddAttribute(333, "class", "v-modal adm-dialog wide");
            builder.AddAttribute(334, "role", "dialog");
            builder.AddAttribute(335, "aria-modal", "true");
            builder.AddAttribute(336, "aria-label", "Nowy webhook");
            builder.AddEventStopPropagationAttribute(337, "onclick", true);
            builder.AddAttribute(338, CssScope);
            builder.AddMarkupContent(339, "<h2 b-rwoa7vb3gc>Nowy webhook wychodzący</h2>\r\n            ");
            builder.OpenElement(340, "label");
            builder.AddAttribute(341, "class", "dlg-field");
            builder.AddAttribute(342, CssScope);
            builder.AddMarkupContent(343, "<span b-rwoa7vb3gc>Nazwa</span>");
            builder.OpenElement(344, "input");
            builder.AddAttribute(345, "class", "v-input");
            builder.AddAttribute(346, "maxlength", "100");
            builder.AddAttribute(347, "placeholder", "np. Archiwum zgłoszeń");
            builder.AddAttribute(348, "value", BindConverter.FormatValue(wName));
            // The name is optional in this dialog; CreateWebhook sends it trimmed, possibly as an
            // empty string.
            builder.AddAttribute(349, "onchange", EventCallback.Factory.CreateBinder(this, value => wName = value, wName));
            builder.SetUpdatesAttributeName("value");
            builder.AddAttribute(350, CssScope);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(351, "\r\n            ");
            builder.OpenElement(352, "label");
            builder.AddAttribute(353, "class", "dlg-field");
            builder.AddAttribute(354, CssScope);
            builder.AddMarkupContent(355, "<span b-rwoa7vb3gc>Adres URL (https) *</span>");
            builder.OpenElement(356, "input");
            builder.AddAttribute(357, "class", "v-input");
            builder.AddAttribute(358, "maxlength", "2048");
            builder.AddAttribute(359, "placeholder", "https://system.example/sytara/webhook");
            builder.AddAttribute(360, "value", BindConverter.FormatValue(wUrl));
            // Bound on input so the Create button reacts immediately to the URL becoming
            // non-blank.
            builder.AddAttribute(361, "oninput", EventCallback.Factory.CreateBinder(this, value => wUrl = value, wUrl));
            builder.SetUpdatesAttributeName("value");
            builder.AddAttribute(362, CssScope);
            builder.CloseElement();
            builder.AddMarkupContent(363, "\r\n                ");
            // Informational note about which addresses are accepted; no URL check is made in this
            // component.
            builder.AddMarkupContent(364, "<span class=\"dlg-note\" b-rwoa7vb3gc>Tylko publiczne adresy – sieci prywatne, localhost i porty niestandardowe są blokowane.</span>");
            builder.CloseElement();
            builder.AddMarkupContent(365, "\r\n            ");
            builder.OpenElement(366, "div");
            builder.AddAttribute(367, "class", "dlg-field");
            builder.AddAttribute(368, CssScope);
            builder.AddMarkupContent(369, "<span b-rwoa7vb3gc>Zdarzenia *</span>\r\n                ");
            builder.OpenElement(370, "label");
            builder.AddAttribute(371, "class", "chk-line");
            builder.AddAttribute(372, CssScope);
            builder.OpenElement(373, "input");
            builder.AddAttribute(374, "type", "checkbox");
            // Event names are hard-coded here and must match the strings CreateWebhook and the
            // chat-picker condition test for.
            builder.AddAttribute(375, "checked", wEvents.Contains("message.created"));
            builder.AddAttribute(376, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => Toggle(wEvents, "message.created", e.Value is true)));
            builder.AddAttribute(377, CssScope);
            builder.CloseElement();
            builder.AddContent(378, " ");
            builder.AddMarkupContent(379, "<code b-rwoa7vb3gc>message.created</code> – nowa wiadomość w wybranych czatach");
            builder.CloseElement();
            builder.AddMarkupContent(380, "\r\n                ");
            builder.OpenElement(381, "label");
            builder.AddAttribute(382, "class", "chk-line");
            builder.AddAttribute(383, CssScope);
            builder.OpenElement(384, "input");
            builder.AddAttribute(385, "type", "checkbox");
            builder.AddAttribute(386, "checked", wEvents.Contains("user.created"));
            builder.AddAttribute(387, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => Toggle(wEvents, "user.created", e.Value is true)));
            builder.AddAttribute(388, CssScope);
            builder.CloseElement();
            builder.AddContent(389, " ");
            builder.AddMarkupContent(390, "<code b-rwoa7vb3gc>user.created</code> – nowe konto");
            builder.CloseElement();
            builder.CloseElement();
            // The chat picker is shown only while "message.created" is selected; unchecking it
            // hides the picker but keeps wChats, which CreateWebhook then ignores.
            if (wEvents.Contains("message.created"))
            {
                builder.OpenElement(391, "div");
                builder.AddAttribute(392, "class", "dlg-field");
                builder.AddAttribute(393, CssScope);
                builder.AddMarkupContent(394, "<span b-rwoa7vb3gc>Kanały i grupy *</span>\r\n                    ");
                builder.OpenElement(395, "div");
                builder.AddAttribute(396, "class", "aw-pick");
                builder.AddAttribute(397, CssScope);
                foreach (var c in Overview.Chats)
                {
                    builder.OpenElement(398, "label");
                    builder.AddAttribute(399, "class", "chk-line");
                    builder.AddAttribute(400, CssScope);
                    builder.OpenElement(401, "input");
                    builder.AddAttribute(402, "type", "checkbox");
                    builder.AddAttribute(403, "checked", wChats.Contains(c.Id));
                    builder.AddAttribute(404, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => Toggle(wChats, c.Id, e.Value is true)));
                    builder.AddAttribute(405, CssScope);
                    builder.CloseElement();
                    builder.AddContent(406, " ");
                    builder.AddContent(407, KindIcon(c));
                    builder.AddContent(408, " ");
                    builder.AddContent(409, c.Title);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }
            if (error != null)
            {
                builder.OpenElement(410, "div");
                builder.AddAttribute(411, "class", "adm-error");
                builder.AddAttribute(412, "style", "margin-top:12px");
                builder.AddAttribute(413, CssScope);
                builder.OpenComponent<Icon>(414);
                builder.AddComponentParameter(415, "Name", "info");
                builder.AddComponentParameter(416, "Size", 16);
                builder.CloseComponent();
                builder.AddContent(417, error);
                builder.CloseElement();
            }
            builder.OpenElement(418, "div");
            builder.AddAttribute(419, "class", "adm-dialog-foot");
            builder.AddAttribute(420, CssScope);
            builder.OpenElement(421, "button");
            builder.AddAttribute(422, "class", "v-btn v-btn-ghost");
            builder.AddAttribute(423, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
            builder.AddAttribute(424, CssScope);
            builder.AddContent(425, "Anuluj");
            builder.CloseElement();
            builder.AddMarkupContent(426, "\r\n                ");
            builder.OpenElement(427, "button");
            builder.AddAttribute(428, "class", "v-btn v-btn-primary");
            // Create requires a non-blank URL and at least one event; the chat selection isn't
            // part of this condition.
            builder.AddAttribute(429, "disabled", busy || string.IsNullOrWhiteSpace(wUrl) || wEvents.Count == 0);
            builder.AddAttribute(430, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CreateWebhook));
            builder.AddAttribute(431, CssScope);
            builder.AddMarkupContent(432, "Utwórz");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // --- Dialog: nowy webhook przychodzący ---
        if (dialog == "incoming")
        {
            builder.OpenElement(433, "div");
            builder.AddAttribute(434, "class", "v-modal-backdrop");
            builder.AddAttribute(435, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
            builder.AddAttribute(436, CssScope);
            builder.OpenElement(437, "div");
            builder.AddAttribute(438, "class", "v-modal adm-dialog");
            builder.AddAttribute(439, "role", "dialog");
            builder.AddAttribute(440, "aria-modal", "true");
            builder.AddAttribute(441, "aria-label", "Nowy webhook przychodzący");
            builder.AddEventStopPropagationAttribute(442, "onclick", true);
            builder.AddAttribute(443, CssScope);
            builder.AddMarkupContent(444, "<h2 b-rwoa7vb3gc>Nowy webhook przychodzący</h2>\r\n            ");
            builder.OpenElement(445, "label");
            builder.AddAttribute(446, "class", "dlg-field");
            builder.AddAttribute(447, CssScope);
            builder.AddMarkupContent(448, "<span b-rwoa7vb3gc>Nazwa nadawcy *</span>");
            builder.OpenElement(449, "input");
            builder.AddAttribute(450, "class", "v-input");
            builder.AddAttribute(451, "maxlength", "80");
            builder.AddAttribute(452, "placeholder", "np. Monitoring");
            builder.AddAttribute(453, "value", BindConverter.FormatValue(iName));
            builder.AddAttribute(454, "oninput", EventCallback.Factory.CreateBinder(this, value => iName = value, iName));
            builder.SetUpdatesAttributeName("value");
            builder.AddAttribute(455, CssScope);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(456, "\r\n            ");
            builder.OpenElement(457, "label");
            builder.AddAttribute(458, "class", "dlg-field");
            builder.AddAttribute(459, CssScope);
            builder.AddMarkupContent(460, "<span b-rwoa7vb3gc>Kanał lub grupa *</span>");
            builder.OpenComponent<VSelect>(461);
            // ChatOpts is rebuilt on each render of this dialog, so it always reflects the current
            // Overview.Chats.
            builder.AddComponentParameter(462, "Options", ChatOpts);
            builder.AddComponentParameter(463, "AriaLabel", "Czat");
            builder.AddComponentParameter(464, "Placeholder", "Wybierz czat");
            builder.AddComponentParameter(465, "Value", iChat);
            builder.AddComponentParameter(466, "ValueChanged", EventCallback.Factory.Create<string>(this, value => iChat = value));
            builder.CloseComponent();
            builder.CloseElement();
            if (error != null)
            {
                builder.OpenElement(467, "div");
                builder.AddAttribute(468, "class", "adm-error");
                builder.AddAttribute(469, "style", "margin-top:12px");
                builder.AddAttribute(470, CssScope);
                builder.OpenComponent<Icon>(471);
                builder.AddComponentParameter(472, "Name", "info");
                builder.AddComponentParameter(473, "Size", 16);
                builder.CloseComponent();
                builder.AddContent(474, error);
                builder.CloseElement();
            }
            builder.OpenElement(475, "div");
            builder.AddAttribute(476, "class", "adm-dialog-foot");
            builder.AddAttribute(477, CssScope);
            builder.OpenElement(478, "button");
            builder.AddAttribute(479, "class", "v-btn v-btn-ghost");
            builder.AddAttribute(480, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
            builder.AddAttribute(481, CssScope);
            builder.AddContent(482, "Anuluj");
            builder.CloseElement();
            builder.AddMarkupContent(483, "\r\n                ");
            builder.OpenElement(484, "button");
            builder.AddAttribute(485, "class", "v-btn v-btn-primary");
            // Create requires a non-blank sender name and a chosen chat; iChat starts null on each
            // OpenIncoming.
            builder.AddAttribute(486, "disabled", busy || string.IsNullOrWhiteSpace(iName) || string.IsNullOrEmpty(iChat));
            builder.AddAttribute(487, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CreateIncoming));
            builder.AddAttribute(488, CssScope);
            builder.AddMarkupContent(489, "Utwórz");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // --- Jednorazowe pokazanie sekretu ---
        if (secretTitle != null)
        {
            builder.OpenElement(490, "div");
            builder.AddAttribute(491, "class", "v-modal-backdrop");
            builder.AddAttribute(492, CssScope);
            builder.OpenElement(493, "div");
            builder.AddAttribute(494, "class", "v-modal adm-dialog wide");
            builder.AddAttribute(495, "role", "dialog");
            builder.AddAttribute(496, "aria-modal", "true");
            builder.AddAttribute(497, "aria-label", secretTitle);
            builder.AddAttribute(498, CssScope);
            builder.OpenElement(499, "h2");
            builder.AddAttribute(500, CssScope);
            builder.AddContent(501, secretTitle);
            builder.CloseElement();
            builder.AddMarkupContent(502, "\r\n            ");
            builder.AddMarkupContent(503, "<p class=\"aw-warn\" b-rwoa7vb3gc>Skopiuj teraz – ze względów bezpieczeństwa nie będzie można go wyświetlić ponownie.</p>\r\n            ");
            builder.OpenElement(504, "div");
            builder.AddAttribute(505, "class", "aw-secret");
            builder.AddAttribute(506, CssScope);
            builder.OpenElement(507, "code");
            builder.AddAttribute(508, CssScope);
            // secretValue is rendered as plain text inside a code element so it can be selected
            // and copied manually when CopySecret fails.
            builder.AddContent(509, secretValue);
            builder.CloseElement();
            builder.CloseElement();
            if (secretNote != null)
            {
                builder.OpenElement(510, "p");
                builder.AddAttribute(511, "class", "dlg-note");
                builder.AddAttribute(512, CssScope);
                builder.AddContent(513, secretNote);
                builder.CloseElement();
            }
            builder.OpenElement(514, "div");
            builder.AddAttribute(515, "class", "adm-dialog-foot");
            builder.AddAttribute(516, CssScope);
            builder.OpenElement(517, "button");
            builder.AddAttribute(518, "class", "v-btn v-btn-ghost");
            // Copy goes through CopySecret, which reports success or failure by toast without
            // closing the dialog.
            builder.AddAttribute(519, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CopySecret));
            builder.AddAttribute(520, CssScope);
            builder.OpenComponent<Icon>(521);
            builder.AddComponentParameter(522, "Name", "copy");
            builder.AddComponentParameter(523, "Size", 16);
            builder.CloseComponent();
            builder.AddContent(524, " Kopiuj");
            builder.CloseElement();
            builder.AddMarkupContent(525, "\r\n                ");
            builder.OpenElement(526, "button");
            builder.AddAttribute(527, "class", "v-btn v-btn-primary");
            builder.AddAttribute(528, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
            {
                // Clearing secretTitle hides the dialog and clearing secretValue drops the secret
                // from component state.
                secretTitle = null;
                secretValue = null;
            }));
            builder.AddAttribute(529, CssScope);
            builder.AddContent(530, "Gotowe");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // --- Historia dostarczeń webhooka ---
        if (deliveriesFor != null)
        {
            builder.OpenElement(531, "div");
            builder.AddAttribute(532, "class", "v-modal-backdrop");
            builder.AddAttribute(533, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { deliveriesFor = null; }));
            builder.AddAttribute(534, CssScope);
            builder.OpenElement(535, "div");
            builder.AddAttribute(536, "class", "v-modal adm-dialog wide");
            builder.AddAttribute(537, "role", "dialog");
            builder.AddAttribute(538, "aria-modal", "true");
            builder.AddAttribute(539, "aria-label", "Historia dostarczeń");
            builder.AddEventStopPropagationAttribute(540, "onclick", true);
            builder.AddAttribute(541, CssScope);
            builder.OpenElement(542, "h2");
            builder.AddAttribute(543, CssScope);
            builder.AddMarkupContent(544, "Historia – ");
            builder.AddContent(545, deliveriesFor.Name);
            builder.CloseElement();
            // Three states: null while ShowDeliveries is loading, an empty list when nothing was
            // returned or the request failed, otherwise one row per delivery.
            if (deliveries == null)
            {
                builder.AddMarkupContent(546, "<p class=\"aw-empty\" b-rwoa7vb3gc>Wczytywanie…</p>");
            }
            else if (deliveries.Count == 0)
            {
                builder.AddMarkupContent(547, "<p class=\"aw-empty\" b-rwoa7vb3gc>Brak dostarczeń (ostatnie 14 dni).</p>");
            }
            else
            {
                builder.OpenElement(548, "div");
                builder.AddAttribute(549, "class", "aw-list aw-deliv");
                builder.AddAttribute(550, CssScope);
                // Delivery rows have no SetKey; each refresh replaces the list, and rows are
                // matched by position.
                foreach (var x in deliveries)
                {
                    builder.OpenElement(551, "div");
                    builder.AddAttribute(552, "class", "aw-row");
                    builder.AddAttribute(553, CssScope);
                    builder.OpenElement(554, "div");
                    builder.AddAttribute(555, "class", "aw-row-t");
                    builder.AddAttribute(556, CssScope);
                    builder.OpenElement(557, "strong");
                    builder.AddAttribute(558, CssScope);
                    builder.AddContent(559, x.Event);
                    builder.CloseElement();
                    builder.AddMarkupContent(560, "\r\n                                ");
                    builder.OpenElement(561, "small");
                    builder.AddAttribute(562, CssScope);
                    builder.AddContent(563, x.CreatedAt.ToLocalTime().ToString("dd.MM HH:mm:ss"));
                    builder.AddMarkupContent(564, " · prób: ");
                    builder.AddContent(565, x.Attempts);
                    // HttpStatus is optional; when present it is appended, e.g. " · HTTP 500".
                    builder.AddContent(566, x.HttpStatus is { } code ? " · HTTP " + code : "");
                    builder.CloseElement();
                    if (x.Error != null)
                    {
                        builder.OpenElement(567, "small");
                        builder.AddAttribute(568, "class", "aw-err");
                        builder.AddAttribute(569, CssScope);
                        builder.AddContent(570, x.Error);
                        builder.CloseElement();
                    }
                    // The next attempt time is shown only for deliveries that have one scheduled,
                    // as time of day without a date.
                    if (x.NextAttemptAt is { } next)
                    {
                        builder.OpenElement(571, "small");
                        builder.AddAttribute(572, CssScope);
                        builder.AddMarkupContent(573, "Następna próba: ");
                        builder.AddContent(574, next.ToLocalTime().ToString("HH:mm:ss"));
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.AddMarkupContent(575, "\r\n                            ");
                    builder.OpenElement(576, "span");
                    // Status strings map to pill styles and labels: "delivered" is ok, "failed" is
                    // a warning, and any other status is shown as pending with no extra class.
                    builder.AddAttribute(577, "class", "ig-pill " + (x.Status == "delivered" ? "ok" : x.Status == "failed" ? "warn" : ""));
                    builder.AddAttribute(578, CssScope);
                    builder.AddContent(579, x.Status switch
                    {
                        "delivered" => "Dostarczono",
                        "failed" => "Błąd",
                        _ => "Oczekuje",
                    });
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.OpenElement(580, "div");
            builder.AddAttribute(581, "class", "adm-dialog-foot");
            builder.AddAttribute(582, CssScope);
            builder.OpenElement(583, "button");
            builder.AddAttribute(584, "class", "v-btn v-btn-ghost");
            // Refresh reloads the same webhook; the null-forgiving operator holds because this
            // button only renders while deliveriesFor is set.
            builder.AddAttribute(585, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowDeliveries(deliveriesFor!)));
            builder.AddAttribute(586, CssScope);
            builder.AddMarkupContent(587, "Odśwież");
            builder.CloseElement();
            builder.AddMarkupContent(588, "\r\n                ");
            builder.OpenElement(589, "button");
            builder.AddAttribute(590, "class", "v-btn v-btn-primary");
            builder.AddAttribute(591, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { deliveriesFor = null; }));
            builder.AddAttribute(592, CssScope);
            builder.AddContent(593, "Zamknij");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Linear search over Overview.Chats per id; ids of chats no longer in the overview resolve to
    /// "(usunięty)".
    /// </summary>
    private string ChatTitle(string id) =>
        Overview.Chats.FirstOrDefault(c => c.Id == id)?.Title ?? "(usunięty)";

    /// <summary>
    /// Plain-text prefix for chat checkboxes: "#" for channels, a group emoji for every other kind.
    /// </summary>
    private static string KindIcon(IntegrationChatRef c) => c.Kind == ChatKind.Channel ? "#" : "👥";

    /// <summary>
    /// A token counts as expired when ExpiresAt is at or before now; DateTimeOffset compares
    /// instants, so the stored offset doesn't matter. A token with no ExpiresAt never expires here.
    /// </summary>
    private static bool Expired(ApiTokenInfo t) => t.ExpiresAt is { } exp && exp <= DateTimeOffset.UtcNow;

    /// <summary>
    /// HashSet.Add and Remove are no-ops for an already present or absent value, so repeated events
    /// leave the set consistent.
    /// </summary>
    private static void Toggle(HashSet<string> set, string value, bool on)
    {
        if (on) set.Add(value);
        else set.Remove(value);
    }

    /// <summary>
    /// Hides any creation dialog and its error; form fields are kept and only reset by the matching
    /// Open* method.
    /// </summary>
    private void Close()
    {
        dialog = null;
        error = null;
    }

    /// <summary>
    /// Fresh defaults each time: empty names, one year validity and the "messages:send" scope
    /// preselected, so Create is enabled as soon as a name is typed. New set instances are created
    /// instead of clearing the old ones.
    /// </summary>
    private void OpenToken()
    {
        tName = "";
        tBot = "";
        tExpiry = "365";
        tScopes = new HashSet<string> { "messages:send" };
        tChats = new HashSet<string>();
        error = null;
        dialog = "token";
    }

    /// <summary>
    /// Preselects "message.created", which also makes the chat picker visible when the dialog first
    /// renders.
    /// </summary>
    private void OpenWebhook()
    {
        wName = "";
        wUrl = "";
        wEvents = new HashSet<string> { "message.created" };
        wChats = new HashSet<string>();
        error = null;
        dialog = "webhook";
    }

    /// <summary>
    /// The incoming dialog has no preselected chat, so the user must pick one before Create
    /// enables.
    /// </summary>
    private void OpenIncoming()
    {
        iName = "";
        iChat = null;
        error = null;
        dialog = "incoming";
    }

    /// <summary>Wykonuje operację administracyjną; błąd trafia do okna dialogowego albo do komunikatu.</summary>
    private async Task<bool> Run(Func<ApiChatService, Task> op)
    {
        if (Panel.Api == null) return false;
        busy = true;
        error = null;
        try
        {
            await op(Panel.Api);
            return true;
        }
        catch (AdminOperationException ex)
        {
            error = ex.Message;
            if (dialog == null) Panel.Toast(ex.Message, true);
            return false;
        }
        finally
        {
            busy = false;
        }
    }

    private async Task CreateToken()
    {
        // Filled inside the lambda passed to Run; Run returns true only after that assignment has
        // run, which is what the later created! relies on.
        ApiTokenCreated? created = null;
        if (!await Run(async api => created = await api.CreateApiTokenAsync(new ApiTokenCreate
            {
                Name = tName.Trim(),
                BotName = string.IsNullOrWhiteSpace(tBot) ? null : tBot.Trim(),
                Scopes = tScopes.ToList(),
                ChatIds = tChats.ToList(),
                ExpiresInDays = int.TryParse(tExpiry, out var days) ? days : 0,
            })))
            return;
        // The creation dialog is closed before the secret is set so the two modals are not shown
        // together.
        dialog = null;
        secretTitle = "Token API utworzony";
        secretValue = created!.Token;
        // The note embeds the current ApiBaseUrl into an example request for the new token.
        secretNote = "Użyj nagłówka Authorization: Bearer <token>. Przykład: POST " + Overview.ApiBaseUrl + "/api/v1/chats/{chatId}/messages z treścią {\"text\":\"…\"}.";
        await OnChanged.InvokeAsync();
    }

    private async Task Revoke(ApiTokenInfo t)
    {
        // Uses the browser's confirm; Cancel returns false and nothing is sent to the server.
        if (!await Js.InvokeAsync<bool>("confirm", "Unieważnić token „" + t.Name + "”? Systemy, które go używają, stracą dostęp."))
            return;
        if (await Run(api => api.RevokeApiTokenAsync(t.Id)))
        {
            // The toast and OnChanged happen only after a successful revoke; failures are reported
            // by Run.
            Panel.Toast("Token unieważniony", false);
            await OnChanged.InvokeAsync();
        }
    }

    private async Task CreateWebhook()
    {
        WebhookCreated? created = null;
        if (!await Run(async api => created = await api.CreateWebhookAsync(new WebhookCreate
            {
                Name = wName.Trim(),
                Url = wUrl.Trim(),
                Events = wEvents.ToList(),
                ChatIds = wEvents.Contains("message.created") ? wChats.ToList() : new List<string>(),
            })))
            return;
        dialog = null;
        secretTitle = "Sekret podpisu webhooka";
        secretValue = created!.Secret;
        // Shown with the secret so the receiver knows how the signature over timestamp and body is
        // formed.
        secretNote = "Weryfikuj nagłówek X-Sytara-Signature = sha256=HMAC_SHA256(sekret, X-Sytara-Timestamp + \".\" + treść). Szczegóły: docs/INTEGRATIONS.md.";
        await OnChanged.InvokeAsync();
    }

    private async Task SetActive(WebhookInfo w, bool on)
    {
        if (await Run(api => api.SetWebhookActiveAsync(w.Id, on)))
        {
            // Updates the local WebhookInfo in place after success so the toggle's title and row
            // style reflect the new state before a new Overview arrives.
            w.IsActive = on;
            await OnChanged.InvokeAsync();
        }
    }

    private async Task Test(WebhookInfo w)
    {
        // Success only means the test event was submitted; its delivery result appears in the
        // history dialog.
        if (await Run(api => api.TestWebhookAsync(w.Id)))
            Panel.Toast("Wysłano zdarzenie testowe – wynik w historii", false);
    }

    private async Task ShowDeliveries(WebhookInfo w)
    {
        // Opening the history resets deliveries to null and forces a render before the await, so
        // the dialog shows the loading text while the request runs.
        deliveriesFor = w;
        deliveries = null;
        StateHasChanged();
        await Run(async api => deliveries = await api.GetWebhookDeliveriesAsync(w.Id));
        // After a failure deliveries is still null; replacing it with an empty list ends the
        // loading state, and the error itself arrives as a toast when no creation dialog is open.
        deliveries ??= new List<WebhookDeliveryInfo>();
    }

    private async Task DeleteHook(WebhookInfo w)
    {
        // Confirmation text warns that delivery history is deleted together with the webhook.
        if (!await Js.InvokeAsync<bool>("confirm", "Usunąć webhook „" + w.Name + "” razem z historią dostarczeń?"))
            return;
        if (await Run(api => api.DeleteWebhookAsync(w.Id)))
        {
            Panel.Toast("Webhook usunięty", false);
            await OnChanged.InvokeAsync();
        }
    }

    private async Task CreateIncoming()
    {
        IncomingWebhookCreated? created = null;
        // The chat id and trimmed sender name are passed directly; the Create button only enables
        // once both are set.
        if (!await Run(async api => created = await api.CreateIncomingWebhookAsync(iChat, iName.Trim())))
            return;
        dialog = null;
        secretTitle = "Adres webhooka przychodzącego";
        // For incoming webhooks the secret shown is the full URL, since the address itself grants
        // access.
        secretValue = created!.Url;
        secretNote = "Wyślij POST z nagłówkiem Content-Type: application/json i treścią {\"text\": \"Treść wiadomości\"}. Adres zawiera sekret – traktuj go jak hasło.";
        await OnChanged.InvokeAsync();
    }

    private async Task DeleteIncoming(IncomingWebhookInfo h)
    {
        // Cancelling the browser confirm returns before any request is made.
        if (!await Js.InvokeAsync<bool>("confirm", "Usunąć webhook „" + h.Name + "”? Adres przestanie działać."))
            return;
        if (await Run(api => api.DeleteIncomingWebhookAsync(h.Id)))
        {
            Panel.Toast("Webhook usunięty", false);
            await OnChanged.InvokeAsync();
        }
    }

    /// <summary>
    /// The clipboard call can be rejected by the browser, e.g. without permission; any exception is
    /// turned into an error toast telling the user to copy by hand, and the dialog stays open.
    /// </summary>
    private async Task CopySecret()
    {
        try
        {
            await Js.InvokeVoidAsync("navigator.clipboard.writeText", secretValue);
            Panel.Toast("Skopiowano", false);
        }
        catch
        {
            Panel.Toast("Nie udało się skopiować – zaznacz i skopiuj ręcznie", true);
        }
    }
}
