/*
 * Renders a side panel about one user, chosen by UserId, by building the whole markup by hand with
 * a RenderTreeBuilder and wiring its buttons to handlers that call the injected chat, call and
 * UI-state services. Data arrives through OnParametersSetAsync, which resets per-user state when
 * UserId changes and loads status, common groups, the private note and media counts. Refresh
 * re-reads the user, the 1:1 chat, the block flag and the starred count from the chat service on
 * each parameter set and on each Changed event. Most handlers only flip private flags that decide
 * which dialogs or confirmation modal the next render draws, and many of them create the 1:1 chat
 * on demand through EnsureDirect. The Changed subscription made in OnInitialized is removed in
 * Dispose, and on the user's own profile only the profile information is rendered.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Sytara.Shared;
using Sytara.Shared.Contracts;
using Sytara.UI.Services;

namespace Sytara.UI.Components;

/// <summary>Panel informacji o kontakcie – samodzielny albo zagnieżdżony w innym panelu (Embedded).
/// Zakres zależny od relacji: inny użytkownik ma przyciski wiadomości/połączenia/dodaj i menu;
/// własny profil – tylko informacje.</summary>
public class ContactInfoPanel : ComponentBase, IDisposable
{
    /// <summary>
    /// Changing this value makes OnParametersSetAsync discard all per-user state and reload.
    /// Results of loads started for an earlier value are dropped by comparing against it after each
    /// await.
    /// </summary>
    [Parameter][EditorRequired] public string UserId { get; set; } = "";
    /// <summary>Gdy otwarte z konkretnego czatu (FromChatId) – do zgłoszenia trafia jego identyfikator.</summary>
    [Parameter] public string? FromChatId { get; set; }
    [Parameter] public EventCallback OnClose { get; set; }
    /// <summary>
    /// When true, the header button reads Zamknij with a close icon, and Message leaves the panel
    /// open after switching chats. When false, it shows a back icon and Message also raises
    /// OnClose.
    /// </summary>
    [Parameter] public bool Embedded { get; set; }

    [Inject] private IJSRuntime Js { get; set; } = null!;
    [Inject] private ICallService Calls { get; set; } = null!;
    [Inject] private UiState Ui { get; set; } = null!;
    [Inject] private IChatService Chat { get; set; } = null!;

    /// <summary>
    /// Added as a valueless attribute to every element this component opens. The literal markup
    /// strings below repeat the same attribute text by hand, so this constant and those literals
    /// must be changed together.
    /// </summary>
    private const string Scope = "b-xxuuoynsty";

    /// <summary>
    /// Non-null opens DisappearingDialog with this value as its initial tab, and the dialog's
    /// OnClose sets it back to null.
    /// </summary>
    private string? _disappearingTab;
    /// <summary>
    /// Raises OnClose; when the parent supplied no callback, the default EventCallback completes
    /// without doing anything.
    /// </summary>
    private async Task Close() => await OnClose.InvokeAsync();

    private SytaraUser? _user;
    private Chat? _direct;                // czat 1:1 z tą osobą (do wiadomości/połączenia)
    private UserStatusInfo? _status;
    private List<Chat>? _groups;
    private string? _note;
    private string? _toast;
    private string? _addTo;
    /// <summary>
    /// UserId for which per-user state was last reset. OnParametersSetAsync skips the reload when
    /// it equals the current UserId, so re-renders from a parent do not refetch groups, the note or
    /// media.
    /// </summary>
    private string? _loadedFor;
    private bool _editNote;
    /// <summary>
    /// Set while a note save, export, add or confirm action is awaiting. Render uses it to disable
    /// the matching buttons until the request finishes.
    /// </summary>
    private bool _busy;
    private bool _blocked;
    private bool _gallery;
    private bool _muteDialog;
    private bool _adding;
    private bool _lists;
    /// <summary>
    /// True when any of the three media tabs came back with a full page of 60, which adds a plus
    /// sign after _mediaCount.
    /// </summary>
    private bool _mediaMore;
    private int _mediaCount;
    /// <summary>
    /// At most three image, video or GIF messages shown as thumbnails. LoadMedia guarantees that
    /// each has an attachment and a non-empty picture source.
    /// </summary>
    private List<Message> _thumbs = [];
    private string _noteDraft = "";
    private string _reason = "";
    /// <summary>
    /// History access chosen in the add dialog. It is sent only when the current user administers
    /// the target chat.
    /// </summary>
    private HistoryAccess _history = HistoryAccess.Everything;
    /// <summary>
    /// Ids of the user lists ticked in the lists dialog. OpenLists seeds it, and SaveLists sends
    /// all of it to the service.
    /// </summary>
    private HashSet<string> _picked = [];
    /// <summary>
    /// Starred, non-deleted messages in the 1:1 chat, counted from messages held locally by the
    /// chat service rather than fetched from the server.
    /// </summary>
    private int _starred;
    /// <summary>
    /// Which confirmation modal is open. None hides it, and DoConfirm resets it to None in its
    /// finally block.
    /// </summary>
    private Confirm _confirm;

    /// <summary>
    /// Each non-None value selects one body text in the modal and one label in ConfirmLabel, and
    /// DoConfirm dispatches on the same value.
    /// </summary>
    private enum Confirm { None, Block, Report, Clear, Delete }

    /// <summary>
    /// Compares ids through null propagation. When the user is not found and no one is signed in,
    /// both sides are null and this is true; when only one side is missing, it is false.
    /// </summary>
    private bool IsMe => _user?.Id == Chat.CurrentUser?.Id;
    private bool IsSysAdmin => Chat.CurrentUser?.Role == UserRole.SysAdmin;
    /// <summary>
    /// First space-separated word of the display name with empty entries removed, so "  First Last"
    /// gives "First". It is empty when no user is loaded.
    /// </summary>
    private string FirstName => _user?.DisplayName.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
    /// <summary>
    /// A null _groups means the common groups are still loading, so a fixed heading is shown. Once
    /// loaded, the count is followed by the Polish noun form that Format.Plural picks for it.
    /// </summary>
    private string CommonLabel => _groups is null
        ? "Wspólne grupy"
        : $"{_groups.Count} {Format.Plural(_groups.Count, "wspólna grupa", "wspólne grupy", "wspólnych grup")}";

    /// <summary>
    /// Joins the non-blank job title, department and company name with a middle dot and prefixes a
    /// tilde. For example, job title Engineer, department Sales and no company give "~ Engineer ·
    /// Sales". The result is null when none of the three is set.
    /// </summary>
    private string? Subtitle
    {
        get
        {
            if (_user is null) return null;
            // CompanyName wins whenever it is non-null, even if blank. Only a null name triggers
            // the GetCompany lookup by CompanyId, and a blank result is removed by the Where
            // below.
            var parts = new[] { _user.JobTitle, _user.Department, _user.CompanyName ?? Chat.GetCompany(_user.CompanyId)?.Name }
                .Where(s => !string.IsNullOrWhiteSpace(s)).ToList();
            return parts.Count == 0 ? null : "~ " + string.Join(" · ", parts);
        }
    }

    /// <summary>
    /// Text for the modal's confirm button. For Block it follows the current block state, so the
    /// same modal unblocks a user who is already blocked.
    /// </summary>
    private string ConfirmLabel => _confirm switch
    {
        Confirm.Block => _blocked ? "Odblokuj" : "Zablokuj",
        Confirm.Report => "Zgłoś",
        Confirm.Clear => "Wyczyść",
        Confirm.Delete => "Usuń czat",
        _ => "OK",
    };

    /// <summary>
    /// Groups the viewed user could be added to: not 1:1, not archived, not already containing
    /// UserId, and passing CanAddTo. As a property it re-runs the query on every read, and the add
    /// dialog reads it twice per render.
    /// </summary>
    private IEnumerable<Chat> AddTargets => Chat.Chats
        .Where(c => c.Kind != ChatKind.Direct && !c.Archived && !c.MemberIds.Contains(UserId) && CanAddTo(c))
        .OrderBy(c => c.Title);

    private bool CanAddTo(Chat c)
    {
        // The current user must be signed in and a member of the chat. After that, a system admin
        // or a chat admin may add people, and an ordinary member may add only in a Group kind chat
        // whose MembersCanAddOthers is set. A plain member of any other kind of chat therefore
        // gets false.
        var me = Chat.CurrentUser;
        return me is not null && c.MemberIds.Contains(me.Id)
            && (IsSysAdmin || c.AdminIds.Contains(me.Id) || (c.Kind == ChatKind.Group && c.MembersCanAddOthers));
    }

    /// <summary>
    /// Decides whether the history picker appears and whether ConfirmAdd uses the history-aware
    /// add. It is false when the chat id is unknown or no one is signed in; otherwise a system
    /// admin counts as admin of any existing chat.
    /// </summary>
    private bool IsGroupAdmin(string chatId) => Chat.GetChat(chatId) is { } c && Chat.CurrentUser is { } me
        && (IsSysAdmin || c.AdminIds.Contains(me.Id));

    /// <summary>
    /// Emits an Icon component using three consecutive sequence numbers, seq to seq+2, so callers
    /// leave a gap. A call with 13 occupies 13, 14 and 15, and the next frame uses 17. The renderer
    /// matches frames between renders by these numbers, so each call site needs its own fixed block
    /// of them.
    /// </summary>
    private static void AddIcon(RenderTreeBuilder builder, int seq, string name, int size)
    {
        builder.OpenComponent<Icon>(seq);
        builder.AddComponentParameter(seq + 1, "Name", name);
        builder.AddComponentParameter(seq + 2, "Size", size);
        builder.CloseComponent();
    }

    /// <summary>
    /// Builds everything inside one aside: the header, then either a not-found message or the
    /// scrollable body, followed by whichever dialogs are currently flagged open. Sequence numbers
    /// are fixed literals per call site and must stay unique and stable. Loops reuse the same
    /// numbers for every item and rely on SetKey to tell the items apart.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "aside");
        builder.AddAttribute(1, "class", "ci-panel");
        builder.AddAttribute(2, "aria-label", "Informacje o kontakcie");
        builder.AddAttribute(3, Scope);

        builder.OpenElement(4, "header");
        builder.AddAttribute(5, "class", "v-panel-header ci-head");
        builder.AddAttribute(6, Scope);
        builder.OpenElement(7, "button");
        builder.AddAttribute(8, "class", "v-icon-btn");
        // The tooltip and accessible label both follow Embedded, so they match the icon chosen in
        // the AddIcon call below.
        builder.AddAttribute(9, "title", Embedded ? "Zamknij" : "Wstecz");
        builder.AddAttribute(10, "aria-label", Embedded ? "Zamknij" : "Wstecz");
        builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.AddAttribute(12, Scope);
        AddIcon(builder, 13, Embedded ? "close" : "back", 20);
        builder.CloseElement();
        builder.AddMarkupContent(17, "<h2 b-xxuuoynsty>Informacje o kontakcie</h2>");
        builder.CloseElement();

        // _user comes from Refresh and is null when the chat service has no user for UserId. In
        // that case only the header and this message are rendered.
        if (_user is null)
        {
            builder.AddMarkupContent(18, "<div class=\"v-empty\" b-xxuuoynsty>Nie znaleziono użytkownika.</div>");
        }
        else
        {
            // Captured once so the rest of this branch reads a single non-null user from a local
            // rather than the mutable field.
            var user = _user;
            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "ci-body v-scroll");
            builder.AddAttribute(21, Scope);

            // ---- Nagłówek z awatarem ----
            builder.OpenElement(22, "section");
            builder.AddAttribute(23, "class", "ci-hero v-card");
            builder.AddAttribute(24, Scope);
            builder.OpenComponent<Avatar>(25);
            builder.AddComponentParameter(26, "User", user);
            builder.AddComponentParameter(27, "Size", 132);
            builder.AddComponentParameter(28, "ShowPresence", false);
            builder.CloseComponent();
            builder.OpenElement(30, "h3");
            builder.AddAttribute(31, Scope);
            builder.AddContent(32, user.DisplayName);
            builder.CloseElement();
            builder.OpenElement(34, "div");
            builder.AddAttribute(35, "class", "ci-phone");
            builder.AddAttribute(36, Scope);
            builder.AddContent(37, Format.Phone(user.Phone));
            builder.CloseElement();
            var subtitle = Subtitle;
            if (!string.IsNullOrEmpty(subtitle))
            {
                builder.OpenElement(38, "div");
                builder.AddAttribute(39, "class", "ci-sub");
                builder.AddAttribute(40, Scope);
                builder.AddContent(41, subtitle);
                builder.CloseElement();
            }
            // The richer status block appears only for another user after GetUserStatusAsync
            // succeeded. On the own profile, while loading, or after a failed lookup, the plain
            // last-seen line is shown instead.
            if (_status is not null && !IsMe)
            {
                builder.OpenElement(42, "div");
                builder.AddAttribute(43, "class", "ci-status");
                builder.AddAttribute(44, Scope);
                builder.OpenComponent<UserStatusBlock>(45);
                builder.AddComponentParameter(46, "Status", _status);
                builder.CloseComponent();
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(47, "div");
                // The on class is added only for Presence.Online. Other states leave a trailing
                // space in the class string.
                builder.AddAttribute(48, "class", "ci-pres " + (user.Presence == Presence.Online ? "on" : ""));
                builder.AddAttribute(49, Scope);
                builder.AddContent(50, Format.LastSeen(user));
                builder.CloseElement();
            }
            if (_blocked)
            {
                builder.OpenElement(51, "div");
                builder.AddAttribute(52, "class", "ci-blocked");
                builder.AddAttribute(53, Scope);
                AddIcon(builder, 54, "lock", 14);
                builder.AddContent(57, " Zablokowany kontakt");
                builder.CloseElement();
            }
            // The action buttons are left out entirely on the own profile.
            if (!IsMe)
            {
                builder.OpenElement(58, "div");
                builder.AddAttribute(59, "class", "ci-actions");
                builder.AddAttribute(60, Scope);

                builder.OpenElement(61, "button");
                builder.AddAttribute(62, "class", "ci-act");
                builder.AddAttribute(63, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Message));
                // Messaging stays available for a blocked user but not for an inactive one, while
                // the call buttons below are disabled in both cases.
                builder.AddAttribute(64, "disabled", !user.IsActive);
                builder.AddAttribute(65, Scope);
                builder.OpenElement(66, "span");
                builder.AddAttribute(67, "class", "ci-ic");
                builder.AddAttribute(68, Scope);
                AddIcon(builder, 69, "chat", 20);
                builder.CloseElement();
                builder.AddMarkupContent(72, "<span b-xxuuoynsty>Wiadomość</span>");
                builder.CloseElement();

                builder.OpenElement(74, "button");
                builder.AddAttribute(75, "class", "ci-act");
                // Voice and video share one handler, and the boolean passed to Call selects video.
                builder.AddAttribute(76, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Call(false)));
                builder.AddAttribute(77, "disabled", _blocked || !user.IsActive);
                builder.AddAttribute(78, "title", _blocked ? "Odblokuj, aby zadzwonić" : "Połączenie głosowe");
                builder.AddAttribute(79, Scope);
                builder.OpenElement(80, "span");
                builder.AddAttribute(81, "class", "ci-ic");
                builder.AddAttribute(82, Scope);
                AddIcon(builder, 83, "phone", 20);
                builder.CloseElement();
                builder.AddMarkupContent(86, "<span b-xxuuoynsty>Głos</span>");
                builder.CloseElement();

                builder.OpenElement(88, "button");
                builder.AddAttribute(89, "class", "ci-act");
                builder.AddAttribute(90, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Call(true)));
                builder.AddAttribute(91, "disabled", _blocked || !user.IsActive);
                builder.AddAttribute(92, "title", _blocked ? "Odblokuj, aby zadzwonić" : "Rozmowa wideo");
                builder.AddAttribute(93, Scope);
                builder.OpenElement(94, "span");
                builder.AddAttribute(95, "class", "ci-ic");
                builder.AddAttribute(96, Scope);
                AddIcon(builder, 97, "video", 20);
                builder.CloseElement();
                builder.AddMarkupContent(100, "<span b-xxuuoynsty>Wideo</span>");
                builder.CloseElement();

                builder.OpenElement(102, "button");
                builder.AddAttribute(103, "class", "ci-act");
                builder.AddAttribute(104, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenAdd));
                builder.AddAttribute(105, "disabled", !user.IsActive);
                builder.AddAttribute(106, "title", "Dodaj do grupy");
                builder.AddAttribute(107, Scope);
                builder.OpenElement(108, "span");
                builder.AddAttribute(109, "class", "ci-ic");
                builder.AddAttribute(110, Scope);
                AddIcon(builder, 111, "user-plus", 20);
                builder.CloseElement();
                builder.AddMarkupContent(114, "<span b-xxuuoynsty>Dodaj</span>");
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();

            // ---- Informacje ----
            if (!string.IsNullOrWhiteSpace(user.About))
            {
                // The information card appears only when the About text is not blank. The email
                // row is nested inside it, so an email without About text is not shown.
                builder.OpenElement(115, "section");
                builder.AddAttribute(116, "class", "v-card ci-block");
                builder.AddAttribute(117, Scope);
                builder.AddMarkupContent(118, "<div class=\"v-section-label\" b-xxuuoynsty>Informacje</div>");
                builder.OpenElement(119, "p");
                builder.AddAttribute(120, "class", "ci-about");
                builder.AddAttribute(121, Scope);
                builder.AddContent(122, user.About);
                builder.CloseElement();
                if (!string.IsNullOrEmpty(user.Email))
                {
                    builder.OpenElement(123, "div");
                    builder.AddAttribute(124, "class", "ci-row");
                    builder.AddAttribute(125, Scope);
                    AddIcon(builder, 126, "link", 18);
                    builder.OpenElement(129, "span");
                    builder.AddAttribute(130, Scope);
                    builder.AddContent(131, user.Email);
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            // The note, media, common-groups and danger sections are rendered only for other
            // users.
            if (!IsMe)
            {
                // ---- Notatka ----
                builder.OpenElement(132, "section");
                builder.AddAttribute(133, "class", "v-card ci-block");
                builder.AddAttribute(134, Scope);
                builder.OpenElement(135, "div");
                builder.AddAttribute(136, "class", "ci-note-head");
                builder.AddAttribute(137, Scope);
                builder.AddMarkupContent(138, "<div class=\"v-section-label\" b-xxuuoynsty>Notatki o kontakcie</div>");
                // The pencil button shows only when not editing. While editing, the textarea and
                // its buttons replace the note text below.
                if (!_editNote)
                {
                    builder.OpenElement(139, "button");
                    builder.AddAttribute(140, "class", "v-icon-btn");
                    builder.AddAttribute(141, "title", "Edytuj notatkę");
                    builder.AddAttribute(142, "aria-label", "Edytuj notatkę");
                    builder.AddAttribute(143, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartNote));
                    builder.AddAttribute(144, Scope);
                    AddIcon(builder, 145, "edit", 16);
                    builder.CloseElement();
                }
                builder.CloseElement();
                if (_editNote)
                {
                    builder.OpenElement(148, "textarea");
                    builder.AddAttribute(149, "class", "v-input ci-note-input");
                    builder.AddAttribute(150, "rows", "3");
                    builder.AddAttribute(151, "maxlength", "2000");
                    builder.AddAttribute(152, "placeholder", "Notatka widoczna tylko dla Ciebie");
                    builder.AddAttribute(153, "aria-label", "Notatka o kontakcie");
                    // Two-way binding done by hand: value is written from _noteDraft, and oninput
                    // writes each change back. SetUpdatesAttributeName marks value as the
                    // attribute this binder updates, so the renderer treats the element's value as
                    // changed by the browser.
                    builder.AddAttribute(154, "value", BindConverter.FormatValue(_noteDraft));
                    builder.AddAttribute(155, "oninput", EventCallback.Factory.CreateBinder(this, (string? v) => _noteDraft = v!, _noteDraft));
                    builder.SetUpdatesAttributeName("value");
                    builder.AddAttribute(156, Scope);
                    builder.CloseElement();
                    builder.OpenElement(158, "div");
                    builder.AddAttribute(159, "class", "ci-edit-actions");
                    builder.AddAttribute(160, Scope);
                    builder.OpenElement(161, "button");
                    builder.AddAttribute(162, "class", "v-btn v-btn-ghost small");
                    // Cancel only leaves edit mode. _noteDraft keeps the discarded text until
                    // StartNote overwrites it.
                    builder.AddAttribute(163, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _editNote = false));
                    builder.AddAttribute(164, Scope);
                    builder.AddContent(165, "Anuluj");
                    builder.CloseElement();
                    builder.OpenElement(167, "button");
                    builder.AddAttribute(168, "class", "v-btn v-btn-primary small");
                    builder.AddAttribute(169, "disabled", _busy);
                    builder.AddAttribute(170, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveNote));
                    builder.AddAttribute(171, Scope);
                    builder.AddContent(172, "Zapisz");
                    builder.CloseElement();
                    builder.CloseElement();
                }
                else if (!string.IsNullOrWhiteSpace(_note))
                {
                    builder.OpenElement(173, "p");
                    builder.AddAttribute(174, "class", "ci-note");
                    builder.AddAttribute(175, Scope);
                    builder.AddContent(176, _note);
                    builder.CloseElement();
                }
                else
                {
                    // With no saved note, a link-styled button starts editing from an empty draft.
                    builder.OpenElement(177, "button");
                    builder.AddAttribute(178, "class", "ci-row ci-link muted");
                    builder.AddAttribute(179, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartNote));
                    builder.AddAttribute(180, Scope);
                    builder.AddMarkupContent(181, "<span b-xxuuoynsty>Dodaj prywatną notatkę – widzisz ją tylko Ty</span>");
                    builder.CloseElement();
                }
                builder.CloseElement();

                // ---- Multimedia, gwiazdki, powiadomienia, znikające ----
                builder.OpenElement(182, "section");
                builder.AddAttribute(183, "class", "v-card ci-block");
                builder.AddAttribute(184, Scope);
                builder.OpenElement(185, "button");
                builder.AddAttribute(186, "class", "ci-row ci-link");
                builder.AddAttribute(187, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenGallery));
                // Disabled when no 1:1 chat exists, matching the check in OpenGallery, because the
                // gallery needs a chat id.
                builder.AddAttribute(188, "disabled", _direct is null);
                builder.AddAttribute(189, Scope);
                AddIcon(builder, 190, "gallery", 18);
                builder.AddMarkupContent(193, "<span class=\"grow\" b-xxuuoynsty>Multimedia, linki i dokumenty</span>");
                builder.OpenElement(194, "span");
                builder.AddAttribute(195, "class", "muted");
                builder.AddAttribute(196, Scope);
                // Shows the total computed in LoadMedia, followed by a plus when any tab reached
                // its page limit.
                builder.AddContent(197, _mediaCount);
                builder.AddContent(198, _mediaMore ? "+" : "");
                builder.CloseElement();
                AddIcon(builder, 199, "chevron-right", 16);
                builder.CloseElement();
                // Thumbnails appear only after LoadMedia has found at least one suitable image,
                // video or GIF.
                if (_thumbs.Count > 0)
                {
                    builder.OpenElement(202, "div");
                    builder.AddAttribute(203, "class", "ci-thumbs");
                    builder.AddAttribute(204, Scope);
                    foreach (var m in _thumbs)
                    {
                        builder.OpenElement(205, "button");
                        builder.AddAttribute(206, "class", "ci-thumb");
                        builder.AddAttribute(207, "title", m.Attachment?.FileName);
                        builder.AddAttribute(208, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ChatNav.ShowImage(m)));
                        builder.AddAttribute(209, Scope);
                        // Keyed by message id so the renderer reuses each thumbnail button when
                        // the list changes.
                        builder.SetKey(m.Id);
                        builder.OpenElement(210, "img");
                        // Videos use their thumbnail URL and other kinds use the file URL.
                        // LoadMedia already dropped items without an attachment or with an empty
                        // chosen URL, which backs the null-forgiving accesses here.
                        builder.AddAttribute(211, "src", m.Kind == MessageKind.Video ? m.Attachment!.ThumbnailUrl : m.Attachment!.Url);
                        builder.AddAttribute(212, "alt", m.Attachment!.FileName);
                        builder.AddAttribute(213, "loading", "lazy");
                        builder.AddAttribute(214, Scope);
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
                builder.OpenElement(215, "button");
                builder.AddAttribute(216, "class", "ci-row ci-link");
                // Opens the starred panel through UiState. The number beside it is _starred, which
                // is counted for this 1:1 chat.
                builder.AddAttribute(217, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Ui.ShowLeft(LeftPanel.Starred)));
                builder.AddAttribute(218, Scope);
                AddIcon(builder, 219, "star", 18);
                builder.AddMarkupContent(222, "<span class=\"grow\" b-xxuuoynsty>Wiadomości oznaczone gwiazdką</span>");
                builder.OpenElement(223, "span");
                builder.AddAttribute(224, "class", "muted");
                builder.AddAttribute(225, Scope);
                builder.AddContent(226, _starred);
                builder.CloseElement();
                AddIcon(builder, 227, "chevron-right", 16);
                builder.CloseElement();

                // Without a 1:1 chat the row reads as not muted. Clicking it goes through
                // NotifClick, which creates the chat first.
                var muted = _direct?.Muted ?? false;
                builder.OpenElement(231, "button");
                builder.AddAttribute(232, "class", "ci-row ci-link two");
                builder.AddAttribute(233, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NotifClick));
                builder.AddAttribute(234, Scope);
                AddIcon(builder, 235, muted ? "bell-off" : "bell", 18);
                builder.OpenElement(239, "span");
                builder.AddAttribute(240, "class", "grow");
                builder.AddAttribute(241, Scope);
                builder.AddMarkupContent(242, "<span b-xxuuoynsty>Ustawienia powiadomień</span>");
                builder.OpenElement(243, "small");
                builder.AddAttribute(244, Scope);
                builder.AddContent(245, muted ? "Wyciszone" : "Włączone");
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(247, "span");
                builder.AddAttribute(248, "class", "ci-link-act");
                builder.AddAttribute(249, Scope);
                builder.AddContent(250, muted ? "Cofnij wyciszenie" : "Wycisz");
                builder.CloseElement();
                builder.CloseElement();

                // The disappearing-messages row needs an existing 1:1 chat because its label reads
                // DisappearSeconds from it.
                if (_direct is not null)
                {
                    builder.OpenElement(251, "button");
                    builder.AddAttribute(252, "class", "ci-row ci-link two");
                    builder.AddAttribute(253, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _disappearingTab = "settings"));
                    builder.AddAttribute(254, Scope);
                    builder.AddMarkupContent(255, "<svg viewBox=\"0 0 24 24\" width=\"18\" height=\"18\" aria-hidden=\"true\" b-xxuuoynsty><circle cx=\"12\" cy=\"12\" r=\"9\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-dasharray=\"3 2.4\" b-xxuuoynsty></circle><path d=\"M12 7v5l3 2\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" b-xxuuoynsty></path></svg>");
                    builder.OpenElement(256, "span");
                    builder.AddAttribute(257, "class", "grow");
                    builder.AddAttribute(258, Scope);
                    builder.AddMarkupContent(259, "<span b-xxuuoynsty>Znikające wiadomości</span>");
                    builder.OpenElement(260, "small");
                    builder.AddAttribute(261, Scope);
                    builder.AddContent(262, DisappearModes.Label(_direct.DisappearSeconds));
                    builder.CloseElement();
                    builder.CloseElement();
                    AddIcon(builder, 264, "chevron-right", 16);
                    builder.CloseElement();
                }
                builder.CloseElement();

                // ---- Wspólne grupy ----
                builder.OpenElement(267, "section");
                builder.AddAttribute(268, "class", "v-card ci-block");
                builder.AddAttribute(269, Scope);
                builder.OpenElement(270, "div");
                builder.AddAttribute(271, "class", "v-section-label");
                builder.AddAttribute(272, Scope);
                builder.AddContent(273, CommonLabel);
                builder.CloseElement();
                // Null means OnParametersSetAsync has not yet finished loading the common groups.
                if (_groups is null)
                {
                    builder.AddMarkupContent(274, "<div class=\"muted ci-pad\" b-xxuuoynsty>Wczytywanie…</div>");
                }
                else if (_groups.Count == 0)
                {
                    builder.AddMarkupContent(275, "<div class=\"muted ci-pad\" b-xxuuoynsty>Brak wspólnych grup</div>");
                }
                else
                {
                    builder.OpenElement(276, "ul");
                    builder.AddAttribute(277, "class", "ci-groups");
                    builder.AddAttribute(278, Scope);
                    foreach (var g in _groups)
                    {
                        builder.OpenElement(279, "li");
                        builder.AddAttribute(280, Scope);
                        // Keyed by chat id so list items keep their identity when the group list
                        // is reloaded.
                        builder.SetKey(g.Id);
                        builder.OpenElement(281, "button");
                        builder.AddAttribute(282, "class", "ci-group");
                        // Opening a group also closes this panel; see OpenGroup.
                        builder.AddAttribute(283, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenGroup(g.Id)));
                        builder.AddAttribute(284, Scope);
                        builder.OpenComponent<Avatar>(285);
                        builder.AddComponentParameter(286, "Chat", g);
                        builder.AddComponentParameter(287, "Size", 40);
                        builder.AddComponentParameter(288, "ShowPresence", false);
                        builder.CloseComponent();
                        builder.OpenElement(290, "span");
                        builder.AddAttribute(291, "class", "ci-g-text");
                        builder.AddAttribute(292, Scope);
                        builder.OpenElement(293, "span");
                        builder.AddAttribute(294, "class", "ci-g-title");
                        builder.AddAttribute(295, Scope);
                        builder.AddContent(296, g.Title);
                        builder.CloseElement();
                        builder.OpenElement(297, "span");
                        builder.AddAttribute(298, "class", "ci-g-sub");
                        builder.AddAttribute(299, Scope);
                        // Short member summary built by MembersPreview.
                        builder.AddContent(300, MembersPreview(g));
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
                builder.CloseElement();

                // ---- Ulubione, listy, eksport i akcje niebezpieczne ----
                builder.OpenElement(301, "section");
                builder.AddAttribute(302, "class", "v-card ci-block");
                builder.AddAttribute(303, Scope);
                builder.OpenElement(304, "button");
                builder.AddAttribute(305, "class", "ci-row ci-link");
                builder.AddAttribute(306, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleFav));
                builder.AddAttribute(307, Scope);
                AddIcon(builder, 308, "heart", 18);
                builder.OpenElement(311, "span");
                builder.AddAttribute(312, Scope);
                // The favourite state is read from the 1:1 chat. Without one, the row offers
                // adding, and ToggleFav creates the chat.
                builder.AddContent(313, (_direct?.Favourite ?? false) ? "Usuń z ulubionych" : "Dodaj do ulubionych");
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(315, "button");
                builder.AddAttribute(316, "class", "ci-row ci-link");
                builder.AddAttribute(317, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenLists));
                builder.AddAttribute(318, Scope);
                AddIcon(builder, 319, "folder", 18);
                builder.AddMarkupContent(322, "<span b-xxuuoynsty>Dodaj do listy</span>");
                builder.CloseElement();

                // Export appears only when ExportService allows it for this chat service and a 1:1
                // chat exists. Export checks both again before running.
                if (ExportService.CanExport(Chat) && _direct is not null)
                {
                    builder.OpenElement(323, "button");
                    builder.AddAttribute(324, "class", "ci-row ci-link");
                    builder.AddAttribute(325, "disabled", _busy);
                    builder.AddAttribute(326, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Export));
                    builder.AddAttribute(327, Scope);
                    AddIcon(builder, 328, "download", 18);
                    builder.AddMarkupContent(331, "<span b-xxuuoynsty>Eksportuj czat</span>");
                    builder.CloseElement();
                }
                if (_direct is not null)
                {
                    builder.OpenElement(332, "button");
                    builder.AddAttribute(333, "class", "ci-row ci-danger");
                    // The danger buttons only choose which confirmation modal opens; the work
                    // happens in DoConfirm.
                    builder.AddAttribute(334, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _confirm = Confirm.Clear));
                    builder.AddAttribute(335, Scope);
                    AddIcon(builder, 336, "eraser", 18);
                    builder.AddMarkupContent(339, "<span b-xxuuoynsty>Wyczyść czat</span>");
                    builder.CloseElement();
                }

                builder.OpenElement(340, "button");
                builder.AddAttribute(341, "class", "ci-row ci-danger");
                builder.AddAttribute(342, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _confirm = Confirm.Block));
                builder.AddAttribute(343, Scope);
                AddIcon(builder, 344, "lock", 18);
                builder.OpenElement(347, "span");
                builder.AddAttribute(348, Scope);
                builder.AddContent(349, _blocked ? "Odblokuj: " + user.DisplayName : "Zablokuj: " + user.DisplayName);
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(351, "button");
                builder.AddAttribute(352, "class", "ci-row ci-danger");
                // Report also clears any reason typed earlier, so each report starts with an empty
                // textarea.
                builder.AddAttribute(353, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
                {
                    _reason = string.Empty;
                    _confirm = Confirm.Report;
                }));
                builder.AddAttribute(354, Scope);
                AddIcon(builder, 355, "flag", 18);
                builder.OpenElement(358, "span");
                builder.AddAttribute(359, Scope);
                // This fixed text is inserted as markup, while the display name next to it goes
                // through AddContent and is rendered as text.
                builder.AddMarkupContent(360, "Zgłoś użytkownika: ");
                builder.AddContent(361, user.DisplayName);
                builder.CloseElement();
                builder.CloseElement();

                if (_direct is not null)
                {
                    builder.OpenElement(362, "button");
                    builder.AddAttribute(363, "class", "ci-row ci-danger");
                    builder.AddAttribute(364, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _confirm = Confirm.Delete));
                    builder.AddAttribute(365, Scope);
                    AddIcon(builder, 366, "trash", 18);
                    builder.AddMarkupContent(369, "<span b-xxuuoynsty>Usuń czat</span>");
                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            // A toast stays until a handler replaces it or a new UserId resets state; nothing here
            // clears it on a timer.
            if (_toast is not null)
            {
                builder.OpenElement(370, "div");
                builder.AddAttribute(371, "class", "ci-toast");
                builder.AddAttribute(372, "role", "status");
                builder.AddAttribute(373, Scope);
                builder.AddContent(374, _toast);
                builder.CloseElement();
            }
            builder.CloseElement();

            // ---- Okna dialogowe ----
            if (_gallery && _direct is not null)
            {
                // The gallery also requires _direct, so when the chat is deleted the gallery stops
                // rendering.
                builder.OpenComponent<MediaGallery>(375);
                builder.AddComponentParameter(376, "ChatId", _direct.Id);
                builder.AddComponentParameter(377, "InitialTab", "media");
                builder.AddComponentParameter(378, "OnClose", EventCallback.Factory.Create(this, () => _gallery = false));
                builder.CloseComponent();
            }
            if (_disappearingTab is not null && _direct is not null)
            {
                builder.OpenComponent<DisappearingDialog>(379);
                builder.AddComponentParameter(380, "ChatId", _direct.Id);
                builder.AddComponentParameter(381, "InitialTab", _disappearingTab);
                builder.AddComponentParameter(382, "OnClose", EventCallback.Factory.Create(this, () => _disappearingTab = null));
                builder.CloseComponent();
            }
            if (_muteDialog)
            {
                builder.OpenComponent<MuteDialog>(383);
                // MuteDialog reports the chosen duration, possibly null, to Mute, which closes the
                // dialog and forwards it.
                builder.AddComponentParameter(384, "OnMute", EventCallback.Factory.Create<TimeSpan?>(this, Mute));
                builder.AddComponentParameter(385, "OnCancel", EventCallback.Factory.Create(this, () => _muteDialog = false));
                builder.CloseComponent();
            }

            if (_confirm != Confirm.None)
            {
                builder.OpenElement(386, "div");
                builder.AddAttribute(387, "class", "v-modal-backdrop");
                // Clicking the backdrop cancels without running DoConfirm.
                builder.AddAttribute(388, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _confirm = Confirm.None));
                builder.AddAttribute(389, Scope);
                builder.OpenElement(390, "div");
                builder.AddAttribute(391, "class", "v-modal ci-confirm");
                builder.AddAttribute(392, "role", "alertdialog");
                // Stops clicks inside the dialog from bubbling up to the backdrop, whose handler
                // would otherwise close it.
                builder.AddEventStopPropagationAttribute(393, "onclick", true);
                builder.AddAttribute(394, Scope);
                // Block, Report, Clear and Delete each add their own heading and text before the
                // shared action buttons. None never reaches here because of the enclosing check.
                switch (_confirm)
                {
                    case Confirm.Block:
                        builder.OpenElement(395, "h3");
                        builder.AddAttribute(396, Scope);
                        // The wording follows the current block state, so the same modal confirms
                        // unblocking.
                        builder.AddContent(397, _blocked ? "Odblokować " + user.DisplayName + "?" : "Zablokować " + user.DisplayName + "?");
                        builder.CloseElement();
                        builder.OpenElement(399, "p");
                        builder.AddAttribute(400, "class", "muted");
                        builder.AddAttribute(401, Scope);
                        builder.AddContent(402, _blocked
                            ? "Ta osoba znów będzie mogła pisać do Ciebie i dzwonić w czacie prywatnym."
                            : "Zablokowana osoba nie może wysyłać Ci wiadomości prywatnych ani dzwonić. Nie otrzyma o tym powiadomienia. Wspólne grupy działają bez zmian.");
                        builder.CloseElement();
                        break;
                    case Confirm.Report:
                        builder.OpenElement(403, "h3");
                        builder.AddAttribute(404, Scope);
                        builder.AddMarkupContent(405, "Zgłosić ");
                        builder.AddContent(406, user.DisplayName);
                        builder.AddContent(407, "?");
                        builder.CloseElement();
                        builder.AddMarkupContent(409, "<p class=\"muted\" b-xxuuoynsty>Zgłoszenie trafi do administratora SYTARA w Twojej firmie.</p>");
                        builder.OpenElement(410, "textarea");
                        builder.AddAttribute(411, "class", "v-input ci-note-input");
                        builder.AddAttribute(412, "rows", "3");
                        builder.AddAttribute(413, "maxlength", "1000");
                        builder.AddAttribute(414, "placeholder", "Powód (opcjonalnie)");
                        builder.AddAttribute(415, "aria-label", "Powód zgłoszenia");
                        builder.AddAttribute(416, "value", BindConverter.FormatValue(_reason));
                        // The reason is optional. When nothing is typed, ReportUserAsync receives
                        // the empty string set when the modal opened.
                        builder.AddAttribute(417, "oninput", EventCallback.Factory.CreateBinder(this, (string? v) => _reason = v!, _reason));
                        builder.SetUpdatesAttributeName("value");
                        builder.AddAttribute(418, Scope);
                        builder.CloseElement();
                        break;
                    case Confirm.Clear:
                        builder.AddMarkupContent(419, "<h3 b-xxuuoynsty>Wyczyścić ten czat?</h3>");
                        builder.AddMarkupContent(420, "<p class=\"muted\" b-xxuuoynsty>Wiadomości znikną tylko u Ciebie.</p>");
                        break;
                    case Confirm.Delete:
                        builder.OpenElement(421, "h3");
                        builder.AddAttribute(422, Scope);
                        builder.AddMarkupContent(423, "Usunąć czat z ");
                        builder.AddContent(424, user.DisplayName);
                        builder.AddContent(425, "?");
                        builder.CloseElement();
                        builder.AddMarkupContent(427, "<p class=\"muted\" b-xxuuoynsty>Historia zostanie wyczyszczona, a czat zniknie z Twojej listy.</p>");
                        break;
                }
                builder.OpenElement(428, "div");
                builder.AddAttribute(429, "class", "ci-modal-actions");
                builder.AddAttribute(430, Scope);
                builder.OpenElement(431, "button");
                builder.AddAttribute(432, "class", "v-btn v-btn-ghost");
                builder.AddAttribute(433, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _confirm = Confirm.None));
                builder.AddAttribute(434, Scope);
                builder.AddContent(435, "Anuluj");
                builder.CloseElement();
                builder.OpenElement(437, "button");
                // Unblocking is styled as a primary action, while every other confirmation,
                // blocking included, uses the danger style.
                builder.AddAttribute(438, "class", "v-btn " + (_confirm == Confirm.Block && _blocked ? "v-btn-primary" : "v-btn-danger"));
                builder.AddAttribute(439, "disabled", _busy);
                builder.AddAttribute(440, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DoConfirm));
                builder.AddAttribute(441, Scope);
                builder.AddContent(442, ConfirmLabel);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }

            // Add-to-group dialog. OpenAdd resets the selection and the history choice before
            // setting this flag.
            if (_adding)
            {
                builder.OpenElement(443, "div");
                builder.AddAttribute(444, "class", "v-modal-backdrop");
                builder.AddAttribute(445, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _adding = false));
                builder.AddAttribute(446, Scope);
                builder.OpenElement(447, "div");
                builder.AddAttribute(448, "class", "v-modal ci-add");
                builder.AddAttribute(449, "role", "dialog");
                builder.AddAttribute(450, "aria-label", "Dodaj do grupy");
                builder.AddEventStopPropagationAttribute(451, "onclick", true);
                builder.AddAttribute(452, Scope);
                builder.OpenElement(453, "div");
                builder.AddAttribute(454, "class", "ci-mhead");
                builder.AddAttribute(455, Scope);
                builder.OpenElement(456, "h3");
                builder.AddAttribute(457, Scope);
                builder.AddContent(458, "Dodaj ");
                builder.AddContent(459, FirstName);
                builder.AddContent(460, " do grupy");
                builder.CloseElement();
                builder.OpenElement(461, "button");
                builder.AddAttribute(462, "class", "v-icon-btn");
                builder.AddAttribute(463, "aria-label", "Zamknij");
                builder.AddAttribute(464, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _adding = false));
                builder.AddAttribute(465, Scope);
                AddIcon(builder, 466, "close", 18);
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(470, "ul");
                builder.AddAttribute(471, "class", "ci-pick v-scroll");
                builder.AddAttribute(472, Scope);
                // AddTargets is queried here and again for the empty check below, so both reflect
                // the service's current chats.
                foreach (var g in AddTargets)
                {
                    builder.OpenElement(473, "li");
                    builder.AddAttribute(474, Scope);
                    builder.SetKey(g.Id);
                    builder.OpenElement(475, "label");
                    builder.AddAttribute(476, "class", _addTo == g.Id ? "on" : "");
                    builder.AddAttribute(477, Scope);
                    builder.OpenElement(478, "input");
                    builder.AddAttribute(479, "type", "radio");
                    builder.AddAttribute(480, "name", "ci-add");
                    builder.AddAttribute(481, "checked", _addTo == g.Id);
                    // The radio inputs share one name, so only one target is selected at a time,
                    // and _addTo holds its chat id.
                    builder.AddAttribute(482, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => _addTo = g.Id));
                    builder.AddAttribute(483, Scope);
                    builder.CloseElement();
                    builder.OpenComponent<Avatar>(485);
                    builder.AddComponentParameter(486, "Chat", g);
                    builder.AddComponentParameter(487, "Size", 36);
                    builder.AddComponentParameter(488, "ShowPresence", false);
                    builder.CloseComponent();
                    builder.OpenElement(490, "span");
                    builder.AddAttribute(491, "class", "ci-g-text");
                    builder.AddAttribute(492, Scope);
                    builder.OpenElement(493, "span");
                    builder.AddAttribute(494, "class", "ci-g-title");
                    builder.AddAttribute(495, Scope);
                    builder.AddContent(496, g.Title);
                    builder.CloseElement();
                    builder.OpenElement(497, "span");
                    builder.AddAttribute(498, "class", "ci-g-sub");
                    builder.AddAttribute(499, Scope);
                    builder.AddContent(500, g.MemberIds.Count);
                    builder.AddContent(501, " ");
                    builder.AddContent(502, Format.Plural(g.MemberIds.Count, "członek", "członkowie", "członków"));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }
                if (!AddTargets.Any())
                {
                    builder.AddMarkupContent(503, "<li class=\"v-empty\" b-xxuuoynsty>Brak grup, do których możesz dodać tę osobę.</li>");
                }
                builder.CloseElement();

                // History access is offered only when the current user administers the selected
                // chat, because ConfirmAdd sends it only on that path.
                if (_addTo is not null && IsGroupAdmin(_addTo))
                {
                    builder.AddMarkupContent(504, "<div class=\"v-section-label\" b-xxuuoynsty>Dostęp do historii</div>");
                    builder.OpenComponent<AdminHistoryPicker>(505);
                    builder.AddComponentParameter(506, "Value", _history);
                    builder.AddComponentParameter(507, "ValueChanged", EventCallback.Factory.Create<HistoryAccess>(this, v => _history = v));
                    builder.CloseComponent();
                }

                builder.OpenElement(508, "div");
                builder.AddAttribute(509, "class", "ci-modal-actions");
                builder.AddAttribute(510, Scope);
                builder.OpenElement(511, "button");
                builder.AddAttribute(512, "class", "v-btn v-btn-ghost");
                builder.AddAttribute(513, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _adding = false));
                builder.AddAttribute(514, Scope);
                builder.AddContent(515, "Anuluj");
                builder.CloseElement();
                builder.OpenElement(517, "button");
                builder.AddAttribute(518, "class", "v-btn v-btn-primary");
                // Disabled until a chat is picked and while an add is in progress.
                builder.AddAttribute(519, "disabled", _addTo is null || _busy);
                builder.AddAttribute(520, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmAdd));
                builder.AddAttribute(521, Scope);
                builder.AddContent(522, "Dodaj");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }

            // Lists dialog. OpenLists seeds _picked before setting this flag, so the checkboxes
            // start from current membership.
            if (_lists)
            {
                builder.OpenElement(523, "div");
                builder.AddAttribute(524, "class", "v-modal-backdrop");
                builder.AddAttribute(525, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _lists = false));
                builder.AddAttribute(526, Scope);
                builder.OpenElement(527, "div");
                builder.AddAttribute(528, "class", "v-modal ci-add");
                builder.AddAttribute(529, "role", "dialog");
                builder.AddAttribute(530, "aria-label", "Dodaj do listy");
                builder.AddEventStopPropagationAttribute(531, "onclick", true);
                builder.AddAttribute(532, Scope);
                builder.OpenElement(533, "div");
                builder.AddAttribute(534, "class", "ci-mhead");
                builder.AddAttribute(535, Scope);
                builder.AddMarkupContent(536, "<h3 b-xxuuoynsty>Dodaj do listy</h3>");
                builder.OpenElement(537, "button");
                builder.AddAttribute(538, "class", "v-icon-btn");
                builder.AddAttribute(539, "aria-label", "Zamknij");
                builder.AddAttribute(540, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _lists = false));
                builder.AddAttribute(541, Scope);
                AddIcon(builder, 542, "close", 18);
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(546, "ul");
                builder.AddAttribute(547, "class", "ci-pick v-scroll");
                builder.AddAttribute(548, Scope);
                foreach (var l in Chat.Lists)
                {
                    builder.OpenElement(549, "li");
                    builder.AddAttribute(550, Scope);
                    builder.SetKey(l.Id);
                    builder.OpenElement(551, "label");
                    builder.AddAttribute(552, Scope);
                    builder.OpenElement(553, "input");
                    builder.AddAttribute(554, "type", "checkbox");
                    builder.AddAttribute(555, "checked", _picked.Contains(l.Id));
                    // The change event's value is cast to bool, and TogglePick then adds or
                    // removes the list id in _picked.
                    builder.AddAttribute(556, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) => TogglePick(l.Id, (bool)e.Value!)));
                    builder.AddAttribute(557, Scope);
                    builder.CloseElement();
                    builder.OpenElement(558, "span");
                    builder.AddAttribute(559, "class", "ci-g-title");
                    builder.AddAttribute(560, Scope);
                    builder.AddContent(561, l.Name);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }
                if (Chat.Lists.Count == 0)
                {
                    builder.AddMarkupContent(562, "<li class=\"v-empty\" b-xxuuoynsty>Nie masz jeszcze list. Utwórz je w widoku czatów.</li>");
                }
                builder.CloseElement();

                builder.OpenElement(564, "div");
                builder.AddAttribute(565, "class", "ci-modal-actions");
                builder.AddAttribute(566, Scope);
                builder.OpenElement(567, "button");
                builder.AddAttribute(568, "class", "v-btn v-btn-ghost");
                builder.AddAttribute(569, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _lists = false));
                builder.AddAttribute(570, Scope);
                builder.AddContent(571, "Anuluj");
                builder.CloseElement();
                builder.OpenElement(573, "button");
                builder.AddAttribute(574, "class", "v-btn v-btn-primary");
                // Save stays disabled when the user has no lists.
                builder.AddAttribute(575, "disabled", Chat.Lists.Count == 0);
                builder.AddAttribute(576, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveLists));
                builder.AddAttribute(577, Scope);
                builder.AddContent(578, "Zapisz");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Subscribes once per component instance. Dispose removes the handler so the service no longer
    /// calls into a discarded component.
    /// </summary>
    protected override void OnInitialized() => Chat.Changed += OnChanged;

    /// <summary>
    /// Runs on first render and whenever the parent passes parameters. Refresh always runs first so
    /// service-held data stays current, and the heavier per-user loads run only when UserId differs
    /// from _loadedFor. After each await, the captured target is compared with UserId. If the panel
    /// switches from user A to user B mid-load, A's status, groups and note are dropped instead of
    /// being shown under B.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        Refresh();
        if (_loadedFor == UserId) return;
        _loadedFor = UserId;
        // Resetting to null shows the loading text in the common-groups card until the new list
        // arrives.
        _groups = null;
        _note = null;
        _toast = null;
        _editNote = false;
        _thumbs.Clear();
        _mediaCount = 0;

        // Captured before the first await, because UserId may change while the loads below are
        // pending.
        var target = UserId;
        _status = null;
        // On the own profile nothing more is loaded, so _groups and _note stay null; those
        // sections are not rendered for that profile.
        if (IsMe) return;
        try
        {
            var st = await Chat.GetUserStatusAsync(target);
            if (target == UserId) _status = st;
        }
        catch { }

        // Loads the block list before the later Refresh reads IsBlocked, so _blocked reflects it.
        await Chat.LoadBlockedAsync();
        // Groups and the note are fetched one after another, and the single check below guards
        // both.
        var groups = await Chat.GetCommonGroupsAsync(target);
        var note = await Chat.GetContactNoteAsync(target);
        if (target != UserId) return;
        _groups = groups.ToList();
        _note = note;
        // This second Refresh picks up the block list just loaded and any 1:1 chat the service now
        // lists, so LoadMedia sees the current _direct.
        Refresh();
        await LoadMedia();
    }

    /// <summary>
    /// Re-derives four fields from the chat service: the user, the first 1:1 chat whose PeerId is
    /// UserId, the block flag and the starred count. It replaces _direct every time, so a chat
    /// cached by EnsureDirect is kept only if the service's Chats also contains it.
    /// </summary>
    private void Refresh()
    {
        _user = Chat.GetUser(UserId);
        _direct = Chat.Chats.FirstOrDefault(c => c.Kind == ChatKind.Direct && c.PeerId == UserId);
        _blocked = Chat.IsBlocked(UserId);
        // Counts only messages the service already holds for that chat and skips deleted ones.
        // With no 1:1 chat the count is zero.
        _starred = _direct is null ? 0 : Chat.GetMessages(_direct.Id).Count(m => m.Starred && !m.Deleted);
    }

    /// <summary>Miniatury + prawdziwe liczniki z serwera (nie z pamięci historii wiadomości).</summary>
    private async Task LoadMedia()
    {
        // Without a 1:1 chat nothing is fetched, and the counts keep the zeros set by
        // OnParametersSetAsync. StateHasChanged still runs because this is the final step of the
        // parameter load.
        if (_direct is null) { StateHasChanged(); return; }
        var cid = _direct.Id;
        // Three sequential requests, one per gallery tab, each capped at 60 items.
        var media = await Chat.GetChatMediaAsync(cid, "media", null, 60);
        var docs = await Chat.GetChatMediaAsync(cid, "docs", null, 60);
        var links = await Chat.GetChatMediaAsync(cid, "links", null, 60);
        // Compares against the chat id captured before the awaits, so the results are dropped if
        // _direct was replaced or cleared in the meantime.
        if (_direct?.Id != cid) return;
        // Sum of the returned pages. For example, 60 media, 5 documents and 0 links give 65 with
        // _mediaMore true, which renders as 65+.
        _mediaCount = media.Count + docs.Count + links.Count;
        // Serwer zwraca co najwyżej 60 na zakładkę; przy pełnej stronie pokazujemy „60+”.
        _mediaMore = media.Count >= 60 || docs.Count >= 60 || links.Count >= 60;
        // Keeps the first three media messages that are images, videos or GIFs and have a usable
        // picture: the thumbnail URL for videos and the file URL otherwise.
        _thumbs = media.Where(m => m.Attachment is not null
                && !string.IsNullOrEmpty(m.Kind == MessageKind.Video ? m.Attachment.ThumbnailUrl : m.Attachment.Url)
                && (m.Kind is MessageKind.Image or MessageKind.Video or MessageKind.Gif))
            .Take(3).ToList();
        StateHasChanged();
    }

    private string MembersPreview(Chat g)
    {
        var me = Chat.CurrentUser?.Id;
        // Lists up to six first names. The viewed user sorts first, and the current user, shown as
        // Ty, sorts last because false orders before true, so in groups with more than six known
        // members Ty falls outside the six. Members the service does not know give null and are
        // removed by OfType, yet they still count in the remainder. With 10 known members the
        // result is six names plus " i 4 innych".
        var names = g.MemberIds.OrderByDescending(id => id == UserId).ThenBy(id => id == me)
            .Select(id => id == me ? "Ty" : Chat.GetUser(id)?.DisplayName.Split(' ')[0])
            .OfType<string>().Take(6).ToList();
        var rest = g.MemberIds.Count - names.Count;
        return string.Join(", ", names) + (rest > 0 ? $" i {rest} innych" : "");
    }

    /// <summary>
    /// Returns the cached 1:1 chat, or asks the service to open one and caches it in _direct. Every
    /// action that needs a chat id goes through here, so using one on a contact with no chat
    /// creates that chat.
    /// </summary>
    private Chat EnsureDirect() => _direct ??= Chat.OpenDirect(UserId);

    private async Task Message()
    {
        // Opens the 1:1 chat, creating it if needed. The standalone panel then closes itself,
        // while the embedded one stays open.
        var d = EnsureDirect();
        Ui.OpenChat(d.Id);
        if (!Embedded) await Close();
    }

    private async Task Call(bool video)
    {
        // This guard matches the disabled call buttons, and the toast explains why nothing
        // happened.
        if (_blocked) { _toast = "Odblokuj kontakt, aby zadzwonić."; return; }
        try
        {
            // Creating the chat is inside the try, so a failure there is reported the same way as
            // a failed call start.
            var d = EnsureDirect();
            await Calls.StartAsync(d.Id, video);
        }
        catch (Exception ex)
        {
            _toast = "Nie udało się rozpocząć połączenia.";
            // The exception text goes only to the console; the user sees the generic toast.
            Console.WriteLine("[SYTARA] call: " + ex.Message);
        }
    }

    private async Task OpenGroup(string chatId)
    {
        // Opens the group, closes the info panel if UiState reports it open, then raises OnClose
        // whatever Embedded is.
        Ui.OpenChat(chatId);
        if (Ui.InfoPanelOpen) Ui.CloseInfo();
        await Close();
    }

    private void OpenGallery()
    {
        // Mirrors the disabled state of the gallery row, and the gallery dialog itself also needs
        // _direct to render.
        if (_direct is not null) _gallery = true;
    }

    // ---- Notatka o kontakcie (prywatna) ----

    private void StartNote()
    {
        // Editing starts from the saved note or an empty string, discarding any earlier unsaved
        // draft.
        _noteDraft = _note ?? "";
        _editNote = true;
    }

    private async Task SaveNote()
    {
        _busy = true;
        // The untrimmed draft is sent. Only the locally shown copy is trimmed, and a blank draft
        // is shown as no note.
        var ok = await Chat.SetContactNoteAsync(UserId, _noteDraft);
        _busy = false;
        if (ok)
        {
            _note = string.IsNullOrWhiteSpace(_noteDraft) ? null : _noteDraft.Trim();
            _editNote = false;
        }
        else _toast = "Nie udało się zapisać notatki.";
    }

    // ---- Notyfikacje / ulubione / listy ----

    private async Task NotifClick()
    {
        // Both branches act on the 1:1 chat and create it first when absent. Muting goes through
        // MuteDialog, while unmuting sends a zero duration at once.
        var d = EnsureDirect();
        if (d.Muted) await Chat.MuteForAsync(d.Id, TimeSpan.Zero);   // wyciszony – odcisz
        else _muteDialog = true;
    }

    private async Task Mute(TimeSpan? d)
    {
        // Closes the dialog before awaiting so it disappears while the request runs. The nullable
        // duration from MuteDialog is passed through unchanged.
        _muteDialog = false;
        await Chat.MuteForAsync(EnsureDirect().Id, d);
    }

    private async Task ToggleFav()
    {
        var d = EnsureDirect();
        // Sends the inverse of the chat's current favourite flag, and the row label reads the same
        // flag from _direct on the next render.
        await Chat.SetFavouriteAsync(d.Id, !d.Favourite);
    }

    private void OpenLists()
    {
        var d = EnsureDirect();
        // Pre-ticks every list whose ChatIds already contain the 1:1 chat, so the dialog opens
        // showing current membership.
        _picked = Chat.Lists.Where(l => l.ChatIds.Contains(d.Id)).Select(l => l.Id).ToHashSet();
        _lists = true;
    }

    /// <summary>
    /// Because _picked is a HashSet, adding an id twice or removing one that is absent has no
    /// effect.
    /// </summary>
    private void TogglePick(string id, bool on) { if (on) _picked.Add(id); else _picked.Remove(id); }

    private async Task SaveLists()
    {
        // The dialog closes before the request, and the toast is set after the call completes
        // without checking any result.
        _lists = false;
        // The collection expression copies _picked into a new collection before it is passed on.
        await Chat.SetChatListsAsync(EnsureDirect().Id, [.. _picked]);
        _toast = "Zapisano listy.";
    }

    // ---- Dodaj do grupy ----

    private void OpenAdd()
    {
        // Each opening starts with no target selected and history access reset to Everything.
        _addTo = null;
        _history = HistoryAccess.Everything;
        _adding = true;
    }

    private async Task ConfirmAdd()
    {
        // The disabled Dodaj button also keeps this from running without a target.
        if (_addTo is null) return;
        // Captured so the admin check, the toast and the add all use the same id even if the
        // selection changes during an await.
        var target = _addTo;
        _busy = true;
        // Admins of the target chat add with the chosen history access and await it. Everyone else
        // uses the synchronous AddMembers with no history choice.
        if (IsGroupAdmin(target)) await Chat.AddMembersWithHistoryAsync(target, [UserId], _history);
        else Chat.AddMembers(target, [UserId]);
        _busy = false;
        _adding = false;
        // The toast uses the chat title looked up after the add, and an unknown id leaves the
        // quotes empty.
        _toast = $"Dodano {FirstName} do „{Chat.GetChat(target)?.Title}”.";
        // Reloads the common groups so the card includes the group just joined.
        _groups = (await Chat.GetCommonGroupsAsync(UserId)).ToList();
    }

    // ---- Eksport + wyczyść + usuń ----

    private async Task Export()
    {
        // Checks again the conditions that decide whether the export button is shown.
        if (_direct is null || !ExportService.CanExport(Chat)) return;
        _busy = true;
        // The string returned by ExportAsync becomes the toast text. The call receives the JS
        // runtime along with the chat id and the txt format.
        _toast = await ExportService.ExportAsync(Chat, Js, _direct.Id, "txt");
        _busy = false;
    }

    private async Task DoConfirm()
    {
        // Performs the action of the open confirmation modal. The kind is captured first, and the
        // finally block clears _busy, closes the modal and calls Refresh even if a service call
        // throws.
        var which = _confirm;
        _busy = true;
        try
        {
            switch (which)
            {
                case Confirm.Block:
                    // Requests the opposite of the current flag. A non-null return is shown as the
                    // error; otherwise the toast reads the block state from the service again.
                    var blockError = await Chat.SetUserBlockedAsync(UserId, !_blocked);
                    _toast = blockError ?? (Chat.IsBlocked(UserId) ? "Zablokowano " + FirstName + "." : "Odblokowano " + FirstName + ".");
                    break;
                case Confirm.Report:
                    // The report is tied to the chat the panel was opened from, falling back to
                    // the 1:1 chat, or to no chat when neither exists.
                    var ok = await Chat.ReportUserAsync(UserId, _reason, FromChatId ?? _direct?.Id);
                    _toast = ok ? "Zgłoszenie wysłane do administratora." : "Nie udało się wysłać zgłoszenia.";
                    break;
                // With no 1:1 chat no case matches, and the modal simply closes.
                case Confirm.Clear when _direct is not null:
                    await Chat.ClearChatAsync(_direct.Id);
                    _toast = "Wyczyszczono czat.";
                    break;
                // Runs only for a chat of Direct kind, in order: clear its history, record its id
                // in ChatContextMenu.SelfLeft, pass null to OpenChat if it is the active chat,
                // leave it, drop the cached reference and close the panel.
                case Confirm.Delete when _direct is { Kind: ChatKind.Direct } d:
                    // Usuwanie 1:1 znika czat u mnie i tylko u mnie – druga strona historię zachowuje.
                    await Chat.ClearChatAsync(d.Id);
                    ChatContextMenu.SelfLeft.Add(d.Id);
                    if (Ui.ActiveChatId == d.Id) Ui.OpenChat(null);
                    Chat.LeaveChat(d.Id);
                    // Cleared so this component no longer holds the chat it left, and the finally
                    // block's Refresh reads the chat list from the service again.
                    _direct = null;
                    await Close();
                    break;
            }
        }
        finally
        {
            _busy = false;
            _confirm = Confirm.None;
            Refresh();
        }
    }

    /// <summary>
    /// Changed may be raised outside the renderer's synchronization context, so Refresh and
    /// StateHasChanged are marshalled through InvokeAsync. The returned task is discarded.
    /// </summary>
    private void OnChanged() => _ = InvokeAsync(() => { Refresh(); StateHasChanged(); });
    /// <summary>
    /// Pairs with the subscription made in OnInitialized.
    /// </summary>
    public void Dispose() => Chat.Changed -= OnChanged;
}
