/*
 * Renders a two-step group-creation panel for the left column and talks to the chat service for
 * every action. Step 1 lists searchable active users that can be toggled into a selection, and
 * also offers an invite-link field that joins an existing group instead. Step 2 collects an
 * optional icon, subject, description, disappearing-message mode and permissions, then sends one
 * create request. Event handlers mutate private fields, and BuildRenderTree reads them back on the
 * next render. The chat service's Changed event forces re-renders until Dispose unsubscribes. A
 * successful create or immediate join hands control to UiState, which shows the chats list and
 * opens the resulting chat.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Sytara.Shared;
using Sytara.Shared.Contracts;
using Sytara.UI.Services;

namespace Sytara.UI.Components;

/// <summary>Lewy panel tworzenia grupy, bez okna modalnego. Krok 1: wybór uczestników (z podglądem małych avatarów i imion) albo dołączenie przez link. Krok 2: strzałka wsteczna, ikona, temat/opis, znikające wiadomości, uprawnienia i okrągły przycisk „Utwórz”.</summary>
public class NewGroupPanel : ComponentBase, IDisposable
{
    /// <summary>
    /// Added as an empty attribute to the panel's own elements and also written literally inside
    /// the raw markup strings, so changing it means changing both places.
    /// </summary>
    private const string Scope = "b-vr5ac26s2v";

    /// <summary>
    /// Both services are supplied by injection before OnInitialized runs; the null-forgiving
    /// defaults only silence the compiler.
    /// </summary>
    [Inject] private UiState Ui { get; set; } = null!;
    [Inject] private IChatService Chat { get; set; } = null!;

    private int step = 1; // 1 = uczestnicy, 2 = nazwa/opcje/„Utwórz”
    private string query = string.Empty;
    private string title = string.Empty;
    private string description = string.Empty;
    /// <summary>
    /// Ordered ids of the chosen users. Toggle keeps each id at most once, and the insertion order
    /// decides chip order and the order of names in Subject.
    /// </summary>
    private readonly List<string> selected = new();
    /// <summary>
    /// Starts from the contract type's defaults. The permissions dialog replaces it, and Create
    /// sends it as is.
    /// </summary>
    private Sytara.Shared.Contracts.GroupPermissions _perms = new();
    private string? _avatarUrl;
    private string? _error;
    private string? _joinLink;
    private string? _joinMsg;
    /// <summary>
    /// _busy is shared by Join and Create, so either request disables its own button while in
    /// flight; _uploading also blocks Create until the icon URL is known.
    /// </summary>
    private bool _uploading, _busy, _emoji;
    /// <summary>
    /// _dlg selects the open dialog: 0 means none, 1 the disappearing-messages dialog, 2 the
    /// permissions panel. _disappear is the chosen value sent as DisappearSeconds.
    /// </summary>
    private int _dlg, _disappear;

    /// <summary>
    /// Sequence numbers are fixed literals tied to each source position, so the renderer can diff
    /// loops and branches. Inserting an element needs fresh numbers rather than renumbering the
    /// others.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenElement(0, "section");
        b.AddAttribute(1, "class", "sp v-slide-in");
        b.AddAttribute(2, Scope);
        b.OpenElement(3, "header");
        b.AddAttribute(4, "class", "v-panel-header");
        b.AddAttribute(5, Scope);
        b.OpenElement(6, "button");
        b.AddAttribute(7, "class", "v-icon-btn");
        b.AddAttribute(8, "title", "Wstecz");
        b.AddAttribute(9, "aria-label", "Wstecz");
        b.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Back));
        b.AddAttribute(11, Scope);
        // AddIcon uses three sequence numbers (seq, seq+1, seq+2), so this call occupies 12–14 and
        // the next literal is 15.
        AddIcon(b, 12, "back", 22);
        b.CloseElement();
        b.AddMarkupContent(15, "\r\n        ");
        b.OpenElement(16, "h2");
        b.AddAttribute(17, Scope);
        b.AddContent(18, step == 1 ? "Dodaj uczestników" : "Nowa grupa");
        b.CloseElement();
        b.CloseElement();

        // A missing current user is checked as UserRole.Guest, so the form steps render only when
        // a signed-in user's role passes CanCreateGroup.
        if (!RolePermissions.CanCreateGroup(Chat.CurrentUser?.Role ?? UserRole.Guest))
            b.AddMarkupContent(19, "<p class=\"ng-guest\" style=\"padding:24px 20px;color:var(--muted);font-size:14px;line-height:1.5\" b-vr5ac26s2v>Konto gościa nie może zakładać grup. Poproś osobę z firmy o dodanie Cię do grupy.</p>");
        else if (step == 1)
            RenderPeopleStep(b);
        else
            RenderFormStep(b);

        // Dialogs are rendered outside the step branches, after the step content, but _dlg is only
        // set by the rows of the form step.
        RenderDialogs(b);
        b.CloseElement();
    }

    private static void AddIcon(RenderTreeBuilder b, int seq, string name, int size)
    {
        b.OpenComponent<Icon>(seq);
        b.AddComponentParameter(seq + 1, "Name", name);
        b.AddComponentParameter(seq + 2, "Size", size);
        b.CloseComponent();
    }

    private void RenderPeopleStep(RenderTreeBuilder b)
    {
        // The chip strip is omitted entirely when nothing is selected, so no empty container is
        // rendered.
        if (selected.Count > 0)
        {
            b.OpenElement(20, "div");
            b.AddAttribute(21, "class", "ng-chips");
            b.AddAttribute(22, Scope);
            foreach (var id in selected)
            {
                var c = Chat.GetUser(id);
                // Ids the service cannot resolve get no chip but stay in selected, so they still
                // count toward enabling "Dalej" and are still sent as MemberIds.
                if (c is null) continue;
                b.OpenElement(23, "span");
                b.AddAttribute(24, "class", "ng-chip");
                b.AddAttribute(25, Scope);
                // Keying by user id lets the diff keep each chip's Avatar instance when chips are
                // added or removed in the middle.
                b.SetKey(id);
                b.OpenComponent<Avatar>(26);
                b.AddComponentParameter(27, "User", c);
                b.AddComponentParameter(28, "Size", 24);
                b.CloseComponent();
                b.AddMarkupContent(29, "\r\n                        ");
                b.OpenElement(30, "span");
                b.AddAttribute(31, "class", "ng-chip-name");
                b.AddAttribute(32, Scope);
                // Shows only the text before the first space; a name with no space is shown whole.
                b.AddContent(33, c.DisplayName.Split(' ')[0]);
                b.CloseElement();
                b.AddMarkupContent(34, "\r\n                        ");
                b.OpenElement(35, "button");
                b.AddAttribute(36, "title", "Usuń " + c.DisplayName);
                b.AddAttribute(37, "aria-label", "Usuń " + c.DisplayName);
                // The foreach variable is fresh per iteration, so each remove button toggles its
                // own id.
                b.AddAttribute(38, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Toggle(id)));
                b.AddAttribute(39, Scope);
                AddIcon(b, 40, "close", 14);
                b.CloseElement();
                b.CloseElement();
            }
            b.CloseElement();
        }

        b.OpenElement(43, "div");
        b.AddAttribute(44, "class", "ng-join-card");
        b.AddAttribute(45, Scope);
        b.OpenElement(46, "div");
        b.AddAttribute(47, "class", "ng-join-title");
        b.AddAttribute(48, Scope);
        AddIcon(b, 49, "link", 16);
        b.AddMarkupContent(52, " Dołącz przez link");
        b.CloseElement();
        b.AddMarkupContent(53, "\r\n            ");
        b.OpenElement(54, "div");
        b.AddAttribute(55, "class", "ng-join");
        b.AddAttribute(56, Scope);
        b.OpenElement(57, "input");
        b.AddAttribute(58, "class", "v-input");
        b.AddAttribute(59, "placeholder", "Wklej link zaproszenia");
        b.AddAttribute(60, "aria-label", "Link zaproszenia do grupy");
        b.AddAttribute(61, "value", BindConverter.FormatValue(_joinLink));
        // The binder writes _joinLink on every keystroke; SetUpdatesAttributeName tells the
        // renderer that this event updates the value attribute.
        b.AddAttribute(62, "oninput", EventCallback.Factory.CreateBinder(this, v => _joinLink = v, _joinLink));
        b.SetUpdatesAttributeName("value");
        b.AddAttribute(63, Scope);
        b.CloseElement();
        b.AddMarkupContent(64, "\r\n                ");
        b.OpenElement(65, "button");
        b.AddAttribute(66, "class", "v-btn v-btn-ghost");
        // Disabled for an empty or whitespace-only link and while any Join or Create is in flight.
        b.AddAttribute(67, "disabled", string.IsNullOrWhiteSpace(_joinLink) || _busy);
        b.AddAttribute(68, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Join));
        b.AddAttribute(69, Scope);
        b.AddMarkupContent(70, "Dołącz");
        b.CloseElement();
        b.CloseElement();
        if (_joinMsg is not null)
        {
            b.OpenElement(71, "div");
            b.AddAttribute(72, "class", "ng-join-msg");
            b.AddAttribute(73, "role", "status");
            b.AddAttribute(74, Scope);
            b.AddContent(75, _joinMsg);
            b.CloseElement();
        }
        b.CloseElement();

        b.AddMarkupContent(76, "\r\n        ");
        b.OpenElement(77, "div");
        b.AddAttribute(78, "class", "sp-search");
        b.AddAttribute(79, Scope);
        b.OpenElement(80, "label");
        b.AddAttribute(81, "class", "v-search");
        b.AddAttribute(82, Scope);
        AddIcon(b, 83, "search", 18);
        b.AddMarkupContent(86, "\r\n                ");
        b.OpenElement(87, "input");
        b.AddAttribute(88, "placeholder", "Szukaj osób");
        b.AddAttribute(89, "aria-label", "Szukaj osób");
        b.AddAttribute(90, "value", BindConverter.FormatValue(query));
        b.AddAttribute(91, "oninput", EventCallback.Factory.CreateBinder(this, v => query = v, query));
        b.SetUpdatesAttributeName("value");
        b.AddAttribute(92, Scope);
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();

        b.AddMarkupContent(93, "\r\n        ");
        b.OpenElement(94, "div");
        b.AddAttribute(95, "class", "sp-body v-scroll");
        b.AddAttribute(96, Scope);
        // People() is re-evaluated on every render, so the list follows the query as it is typed
        // and follows service changes pushed through Refresh.
        foreach (var u in People())
        {
            var on = selected.Contains(u.Id);
            b.OpenElement(97, "button");
            b.AddAttribute(98, "class", "nc-user " + (on ? "on" : ""));
            b.AddAttribute(99, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Toggle(u.Id)));
            b.AddAttribute(100, "aria-pressed", on);
            b.AddAttribute(101, Scope);
            // Keyed by user id so filtering the list does not reuse a row's Avatar for a different
            // user.
            b.SetKey(u.Id);
            b.OpenComponent<Avatar>(102);
            b.AddComponentParameter(103, "User", u);
            b.AddComponentParameter(104, "Size", 44);
            b.AddComponentParameter(105, "ShowPresence", true);
            b.CloseComponent();
            b.AddMarkupContent(106, "\r\n                    ");
            b.OpenElement(107, "span");
            b.AddAttribute(108, "class", "nc-txt");
            b.AddAttribute(109, Scope);
            b.OpenElement(110, "span");
            b.AddAttribute(111, "class", "nc-name");
            b.AddAttribute(112, Scope);
            b.AddContent(113, u.DisplayName);
            b.CloseElement();
            b.AddMarkupContent(114, "\r\n                        ");
            b.OpenElement(115, "span");
            b.AddAttribute(116, "class", "nc-sub");
            b.AddAttribute(117, Scope);
            b.AddContent(118, u.Department ?? "");
            // The separator is added whenever JobTitle is set, even with no Department; Department
            // null and JobTitle "X" renders " · X".
            b.AddContent(119, u.JobTitle is null ? "" : " · " + u.JobTitle);
            b.CloseElement();
            b.CloseElement();
            b.AddMarkupContent(120, "\r\n                    ");
            b.OpenElement(121, "span");
            b.AddAttribute(122, "class", "ng-check");
            b.AddAttribute(123, Scope);
            if (on) AddIcon(b, 124, "check", 16);
            b.CloseElement();
            b.CloseElement();
        }
        b.CloseElement();

        b.AddMarkupContent(127, "\r\n        ");
        b.OpenElement(128, "div");
        b.AddAttribute(129, "class", "ng-foot");
        b.AddAttribute(130, Scope);
        b.OpenElement(131, "button");
        b.AddAttribute(132, "class", "v-btn v-btn-primary");
        // The step change below is only reachable through this button, so step 2 is entered with
        // at least one selected id.
        b.AddAttribute(133, "disabled", selected.Count == 0);
        b.AddAttribute(134, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => step = 2));
        b.AddAttribute(135, Scope);
        b.AddMarkupContent(136, "\r\n                Dalej ");
        AddIcon(b, 137, "chevron-right", 18);
        b.CloseElement();
        b.CloseElement();
    }

    private void RenderFormStep(RenderTreeBuilder b)
    {
        b.OpenElement(140, "div");
        b.AddAttribute(141, "class", "sp-body v-scroll ng-form");
        b.AddAttribute(142, Scope);
        b.OpenElement(143, "label");
        // The trailing space left when not uploading is harmless in a class list.
        b.AddAttribute(144, "class", "ng-icon " + (_uploading ? "busy" : ""));
        b.AddAttribute(145, "title", "Dodaj ikonę grupy");
        b.AddAttribute(146, Scope);
        if (_avatarUrl is not null)
        {
            b.OpenElement(147, "img");
            b.AddAttribute(148, "src", _avatarUrl);
            b.AddAttribute(149, "alt", "Ikona grupy");
            b.AddAttribute(150, Scope);
            b.CloseElement();
        }
        else
        {
            b.OpenElement(151, "span");
            b.AddAttribute(152, "class", "ng-icon-empty");
            b.AddAttribute(153, Scope);
            AddIcon(b, 154, "camera", 28);
            b.AddMarkupContent(157, "<small b-vr5ac26s2v>DODAJ IKONĘ GRUPY</small>");
            b.CloseElement();
        }
        if (_uploading) b.AddMarkupContent(158, "<span class=\"ng-spin\" b-vr5ac26s2v></span>");
        // The file input sits inside the label, so clicking the preview or placeholder opens the
        // file picker.
        b.OpenComponent<InputFile>(159);
        b.AddComponentParameter(160, "class", "ng-file");
        b.AddComponentParameter(161, "accept", "image/png,image/jpeg,image/webp,image/gif");
        b.AddComponentParameter(162, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, UploadIcon));
        b.AddComponentParameter(163, "aria-label", "Dodaj ikonę grupy");
        b.CloseComponent();
        b.CloseElement();
        if (_avatarUrl is not null)
        {
            b.OpenElement(164, "button");
            b.AddAttribute(165, "class", "ng-link-btn");
            // Clearing only drops the local URL; Create then sends AvatarUrl as null.
            b.AddAttribute(166, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _avatarUrl = null));
            b.AddAttribute(167, Scope);
            b.AddMarkupContent(168, "Usuń ikonę");
            b.CloseElement();
        }

        b.OpenElement(169, "div");
        b.AddAttribute(170, "class", "ng-subject");
        b.AddAttribute(171, Scope);
        b.OpenElement(172, "input");
        b.AddAttribute(173, "class", "ng-subject-in");
        // Matches the 60 limit in PickEmoji and the 60-character cut in Subject. Both the browser
        // limit and string.Length count UTF-16 code units.
        b.AddAttribute(174, "maxlength", "60");
        b.AddAttribute(175, "placeholder", "Temat grupy (opcjonalnie)");
        b.AddAttribute(176, "aria-label", "Temat grupy");
        b.AddAttribute(177, "value", BindConverter.FormatValue(title));
        b.AddAttribute(178, "oninput", EventCallback.Factory.CreateBinder(this, v => title = v, title));
        b.SetUpdatesAttributeName("value");
        b.AddAttribute(179, Scope);
        b.CloseElement();
        b.AddMarkupContent(180, "\r\n                ");
        b.OpenElement(181, "button");
        b.AddAttribute(182, "class", "v-icon-btn");
        b.AddAttribute(183, "title", "Emoji");
        b.AddAttribute(184, "aria-label", "Emoji");
        b.AddAttribute(185, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _emoji = !_emoji));
        b.AddAttribute(186, Scope);
        AddIcon(b, 187, "smile", 20);
        b.CloseElement();
        b.CloseElement();
        if (_emoji)
        {
            b.OpenElement(190, "div");
            b.AddAttribute(191, "class", "ng-emoji");
            b.AddAttribute(192, Scope);
            b.OpenComponent<EmojiPicker>(193);
            b.AddComponentParameter(194, "OnPick", EventCallback.Factory.Create<string>(this, PickEmoji));
            b.CloseComponent();
            b.CloseElement();
        }

        b.OpenElement(195, "label");
        b.AddAttribute(196, "class", "ng-field");
        b.AddAttribute(197, Scope);
        b.AddMarkupContent(198, "<span class=\"v-section-label\" b-vr5ac26s2v>Opis (opcjonalnie)</span>\r\n                ");
        b.OpenElement(199, "textarea");
        b.AddAttribute(200, "class", "v-input");
        b.AddAttribute(201, "rows", "2");
        b.AddAttribute(202, "maxlength", "300");
        b.AddAttribute(203, "placeholder", "Czego dotyczy ta grupa?");
        b.AddAttribute(204, "value", BindConverter.FormatValue(description));
        b.AddAttribute(205, "oninput", EventCallback.Factory.CreateBinder(this, v => description = v, description));
        b.SetUpdatesAttributeName("value");
        b.AddAttribute(206, Scope);
        b.CloseElement();
        b.CloseElement();

        b.AddMarkupContent(207, "\r\n\r\n            ");
        b.OpenElement(208, "div");
        b.AddAttribute(209, "class", "ng-rows");
        b.AddAttribute(210, Scope);
        b.OpenElement(211, "button");
        b.AddAttribute(212, "class", "ng-row");
        // Opens the disappearing-messages dialog drawn by RenderDialogs; the row itself changes
        // nothing else.
        b.AddAttribute(213, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _dlg = 1));
        b.AddAttribute(214, Scope);
        b.AddMarkupContent(215, "<svg class=\"ng-row-ic\" viewBox=\"0 0 24 24\" width=\"20\" height=\"20\" aria-hidden=\"true\" b-vr5ac26s2v><circle cx=\"12\" cy=\"12\" r=\"9\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-dasharray=\"3 2.4\" b-vr5ac26s2v></circle><path d=\"M12 7v5l3 2\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" b-vr5ac26s2v></path></svg>\r\n                    ");
        b.OpenElement(216, "span");
        b.AddAttribute(217, "class", "ng-row-txt");
        b.AddAttribute(218, Scope);
        b.AddMarkupContent(219, "<span b-vr5ac26s2v>Znikające wiadomości</span>");
        b.OpenElement(220, "small");
        b.AddAttribute(221, Scope);
        b.AddContent(222, DisappearModes.Label(_disappear));
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(223, "\r\n                    ");
        AddIcon(b, 224, "chevron-right", 16);
        b.CloseElement();
        b.AddMarkupContent(227, "\r\n                ");
        b.OpenElement(228, "button");
        b.AddAttribute(229, "class", "ng-row");
        b.AddAttribute(230, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _dlg = 2));
        b.AddAttribute(231, Scope);
        AddIcon(b, 232, "settings", 20);
        b.AddMarkupContent(235, "\r\n                    ");
        b.OpenElement(236, "span");
        b.AddAttribute(237, "class", "ng-row-txt");
        b.AddAttribute(238, Scope);
        b.AddMarkupContent(239, "<span b-vr5ac26s2v>Uprawnienia grupy</span>");
        b.OpenElement(240, "small");
        b.AddAttribute(241, Scope);
        b.AddContent(242, PermSummary);
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(243, "\r\n                    ");
        AddIcon(b, 244, "chevron-right", 16);
        b.CloseElement();
        b.CloseElement();

        b.AddMarkupContent(247, "\r\n\r\n            ");
        b.OpenElement(248, "div");
        b.AddAttribute(249, "class", "v-section-label");
        b.AddAttribute(250, Scope);
        b.AddContent(251, "Uczestnicy: ");
        // The +1 counts the creator, who never appears in selected because People() excludes the
        // current user. With three selected ids this shows 4.
        b.AddContent(252, selected.Count + 1);
        b.CloseElement();
        b.AddMarkupContent(253, "\r\n            ");
        b.OpenElement(254, "div");
        b.AddAttribute(255, "class", "ng-chips");
        b.AddAttribute(256, Scope);
        // Unlike step 1, these chips show full display names and have no remove button, so
        // changing the selection means going Back to step 1.
        foreach (var id in selected)
        {
            var h = Chat.GetUser(id);
            if (h is null) continue;
            b.OpenElement(257, "span");
            b.AddAttribute(258, "class", "ng-chip");
            b.AddAttribute(259, Scope);
            b.SetKey(id);
            b.OpenComponent<Avatar>(260);
            b.AddComponentParameter(261, "User", h);
            b.AddComponentParameter(262, "Size", 24);
            b.CloseComponent();
            b.AddContent(263, " ");
            b.OpenElement(264, "span");
            b.AddAttribute(265, "class", "ng-chip-name");
            b.AddAttribute(266, Scope);
            b.AddContent(267, h.DisplayName);
            b.CloseElement();
            b.CloseElement();
        }
        b.CloseElement();
        // Shows failures from both UploadIcon and Create, because they share _error.
        if (_error is not null)
        {
            b.OpenElement(268, "div");
            b.AddAttribute(269, "class", "ng-err");
            b.AddAttribute(270, "role", "alert");
            b.AddAttribute(271, Scope);
            b.AddContent(272, _error);
            b.CloseElement();
        }
        b.CloseElement();

        b.AddMarkupContent(273, "\r\n        ");
        b.OpenElement(274, "div");
        b.AddAttribute(275, "class", "ng-foot ng-foot-round");
        b.AddAttribute(276, Scope);
        b.OpenElement(277, "button");
        b.AddAttribute(278, "class", "ng-create");
        b.AddAttribute(279, "title", "Utwórz grupę");
        b.AddAttribute(280, "aria-label", "Utwórz grupę");
        // Blocking during upload keeps Create from sending a request before _avatarUrl holds the
        // new icon.
        b.AddAttribute(281, "disabled", _busy || _uploading);
        b.AddAttribute(282, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Create));
        b.AddAttribute(283, Scope);
        AddIcon(b, 284, "check", 26);
        b.CloseElement();
        b.CloseElement();
    }

    private void RenderDialogs(RenderTreeBuilder b)
    {
        if (_dlg == 1)
        {
            b.OpenComponent<DisappearingDialog>(287);
            b.AddComponentParameter(288, "Value", _disappear);
            // A pick sets the mode and also closes the dialog, through PickDisappear.
            b.AddComponentParameter(289, "ValueChanged", EventCallback.Factory.Create<int>(this, PickDisappear));
            b.AddComponentParameter(290, "OnClose", EventCallback.Factory.Create(this, () => { _dlg = 0; }));
            b.CloseComponent();
        }
        if (_dlg == 2)
        {
            b.OpenComponent<GroupPermissionsPanel>(291);
            b.AddComponentParameter(292, "Value", _perms);
            // Unlike the disappearing dialog, a permission change leaves the panel open until its
            // OnClose resets _dlg.
            b.AddComponentParameter(293, "ValueChanged", EventCallback.Factory.Create<Sytara.Shared.Contracts.GroupPermissions>(this, v => { _perms = v; }));
            b.AddComponentParameter(294, "OnClose", EventCallback.Factory.Create(this, () => { _dlg = 0; }));
            b.CloseComponent();
        }
    }

    /// <summary>
    /// Subscribing here and unsubscribing in Dispose pairs the handler with the component's
    /// lifetime, so service changes stop re-rendering a disposed panel.
    /// </summary>
    protected override void OnInitialized() => Chat.Changed += Refresh;
    /// <summary>
    /// InvokeAsync moves StateHasChanged onto the renderer's context, because Changed may be raised
    /// from elsewhere; the returned task is deliberately discarded.
    /// </summary>
    private void Refresh() => _ = InvokeAsync(StateHasChanged);
    public void Dispose() => Chat.Changed -= Refresh;

    private void Back()
    {
        // Going back from step 2 keeps the selection and all form fields; only a back press on
        // step 1 leaves the panel.
        if (step == 2) { step = 1; return; }
        Ui.ShowLeft(LeftPanel.Chats);
    }

    private void Toggle(string id)
    {
        // Remove returns false when the id was absent, so one call either removes or adds and
        // never duplicates.
        if (!selected.Remove(id)) selected.Add(id);
    }

    private void PickEmoji(string e)
    {
        // An emoji that would push the title past 60 is silently dropped: a 59-unit title plus a
        // 2-unit emoji gives 61, so nothing is appended. The picker closes either way.
        if (title.Length + e.Length <= 60) title += e;
        _emoji = false;
    }

    private void PickDisappear(int v) { _disappear = v; _dlg = 0; }

    /// <summary>
    /// For example, MembersCanSend false with ApproveNewMembers true yields "Piszą tylko
    /// administratorzy · zatwierdzanie członków".
    /// </summary>
    private string PermSummary => (_perms.MembersCanSend ? "Wszyscy mogą pisać" : "Piszą tylko administratorzy")
                                + (_perms.ApproveNewMembers ? " · zatwierdzanie członków" : "");

    private IEnumerable<Sytara.Shared.SytaraUser> People()
    {
        // The query is trimmed, so a query of only spaces matches everyone.
        var q = query.Trim();
        // Keeps active users other than the current user whose display name or department contains
        // the query, ignoring case; a null department never matches. Results are sorted by display
        // name.
        return Chat.Users.Where(u => u.IsActive && u.Id != Chat.CurrentUser?.Id && (
            q.Length == 0 || u.DisplayName.Contains(q, StringComparison.OrdinalIgnoreCase)
                          || (u.Department?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false)))
            .OrderBy(u => u.DisplayName);
    }

    private async Task UploadIcon(InputFileChangeEventArgs e)
    {
        // Clearing _error here also hides an earlier Create failure once an upload starts.
        _uploading = true; _error = null;
        var url = await Chat.UploadFileAsync(e.File);
        _uploading = false;
        _error = url is null ? "Nie udało się przesłać ikony." : null;
        // A failed upload keeps any previous icon URL, so the earlier preview stays.
        if (url is not null) _avatarUrl = url;
    }

    /// <summary>Temat grupy; gdy pusty — generowany z imion uczestników.</summary>
    private string Subject()
    {
        // A non-empty typed title wins and is sent trimmed.
        var t = title.Trim();
        if (t.Length > 0) return t;
        // Unresolved ids are dropped before Take(4), so up to four resolvable users contribute,
        // plus the creator inserted at the front: at most five first names.
        var names = selected.Select(Chat.GetUser).OfType<Sytara.Shared.SytaraUser>()
                            .Select(u => u.DisplayName.Split(' ')[0]).Take(4).ToList();
        var me = Chat.CurrentUser;
        if (me is not null) names.Insert(0, me.DisplayName.Split(' ')[0]);
        var joined = string.Join(", ", names);
        // With the creator "P Q" and selections "R S" and "T U", the result is "P, R, T". Over 60
        // characters it is cut at 60; an empty join falls back to "Nowa grupa".
        return joined.Length > 60 ? joined[..60] : (joined.Length > 0 ? joined : "Nowa grupa");
    }

    private async Task Create()
    {
        _busy = true;
        _error = null;
        // MemberIds is a copy of selected, so later toggles cannot change the list after it is
        // handed to the service.
        var (chat, err) = await Chat.CreateGroupExAsync(new Sytara.Shared.Contracts.NewGroupRequest
        {
            Title = Subject(),
            Description = string.IsNullOrWhiteSpace(description) ? null : description.Trim(),
            MemberIds = selected.ToList(),
            AvatarUrl = _avatarUrl,
            DisappearSeconds = _disappear,
            Permissions = _perms
        });
        _busy = false;
        // A service error message is preferred; the generic text is used only when none is
        // returned.
        if (chat is null) { _error = err ?? "Nie udało się utworzyć grupy."; return; }
        // The chats list is shown first and then the new chat is opened, both through UiState.
        Ui.ShowLeft(LeftPanel.Chats);
        Ui.OpenChat(chat.Id);
    }

    /// <summary>Dołączenie przez wygenerowany link — wysłanie prośby albo (gdy admin wyłączył zatwierdzanie) od razu grupa.</summary>
    private async Task Join()
    {
        _busy = true;
        _joinMsg = null;
        // A null link is sent as an empty string, although the button is already disabled for
        // blank input.
        var (res, err) = await Chat.JoinGroupByLinkAsync(_joinLink ?? "");
        _busy = false;
        if (res is null) { _joinMsg = err ?? "Nie udało się dołączyć."; return; }
        // Only the status "pending" keeps the user here with a message; any other status opens the
        // chat immediately.
        if (res.Status == "pending")
            _joinMsg = $"Wysłano prośbę o dołączenie do „{res.Title}”. Administrator musi ją zatwierdzić.";
        else
        {
            Ui.ShowLeft(LeftPanel.Chats);
            Ui.OpenChat(res.ChatId);
        }
    }
}
