/*
 * Renders a modal dialog, built directly in a render tree, that creates a new group or channel
 * when Chat is null and edits the given Chat otherwise. All dialog state lives in private fields,
 * which OnParametersSet seeds once from Chat. The three tabs (info, members, rules) read and write
 * those fields through bindings and toggle handlers. Member and admin choices are held as two id
 * sets, and ToggleMember drops admin status when it removes someone. Save validates, runs the
 * ApiChatService admin calls in order, reports through OnSaved and then closes through OnClose; an
 * AdminOperationException is shown in the error field and leaves the dialog open.
 */
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Sytara.Shared;
using Sytara.UI.Services;

namespace Sytara.UI.Components;

public class GroupEditorDialog : ComponentBase
{
    [Inject] private IChatService Svc { get; set; } = default!;
    [Parameter] public Chat? Chat { get; set; }
    [Parameter] public bool IsChannel { get; set; }
    [Parameter] public EventCallback OnClose { get; set; }
    [Parameter] public EventCallback<string> OnSaved { get; set; }
    [Parameter] public string? CompanyId { get; set; }

    /// <summary>
    /// Index of the visible tab: 0 is info, 1 is members, and any other value renders the rules
    /// tab. Save also sets it to jump to the tab holding the failing field.
    /// </summary>
    private int     tab;
    private string  title = "";
    private string? description;
    /// <summary>
    /// Search text typed on the members tab; Candidates re-filters on it at every render.
    /// </summary>
    private string  q = "";
    /// <summary>
    /// Message rendered in the error box under the body on whichever tab is open; null hides the
    /// box.
    /// </summary>
    private string? error;
    /// <summary>
    /// These four flags start at the values a new chat gets. For a new chat, Save sends a follow-up
    /// update only when one of them differs from these starting values.
    /// </summary>
    private bool    calls = true;
    private bool    video = true;
    private bool    membersCanAdd;
    private bool    onlyAdminsEdit = true;
    /// <summary>
    /// True while Save is awaiting the API; it disables the save button and changes its label.
    /// </summary>
    private bool    saving;
    /// <summary>
    /// Makes OnParametersSet copy Chat only on the first call, so a parent re-render does not
    /// overwrite unsaved edits.
    /// </summary>
    private bool    loaded;
    /// <summary>
    /// Ids of selected members. The collection is readonly and is only mutated, so Save's SetEquals
    /// compares it against Chat's original lists.
    /// </summary>
    private readonly HashSet<string> members = new();
    private readonly HashSet<string> admins = new();

    /// <summary>
    /// With a Chat the heading is "Edytuj: " plus its title; otherwise the text depends on
    /// IsChannel. It also serves as the dialog's aria-label.
    /// </summary>
    private string Heading => Chat is not null ? "Edytuj: " + Chat.Title : IsChannel ? "Nowy kanał" : "Nowa grupa";
    /// <summary>
    /// Distinct, sorted department names of active users that fill the add-whole-department select.
    /// Users with a null department are skipped.
    /// </summary>
    private IEnumerable<string> Depts => Svc.Users.Where(u => u.IsActive && u.Department != null).Select(u => u.Department!).Distinct().OrderBy(d => d);
    /// <summary>
    /// Active users whose display name or department contains q, case-insensitively; a blank q
    /// matches all. Ordering by !Contains puts members first because false sorts before true: with
    /// member Ola and non-members Adam and Ewa, the order is Ola, Adam, Ewa.
    /// </summary>
    private IEnumerable<SytaraUser> Candidates => Svc.Users.Where(u => u.IsActive
        && (string.IsNullOrWhiteSpace(q) || u.DisplayName.Contains(q, StringComparison.OrdinalIgnoreCase) || u.Department?.Contains(q, StringComparison.OrdinalIgnoreCase) == true))
        .OrderBy(u => !members.Contains(u.Id)).ThenBy(u => u.DisplayName);

    /// <summary>
    /// Runs on every parameter update, but the loaded guard means only the first call has any
    /// effect. With no Chat, the field defaults remain for a new chat.
    /// </summary>
    protected override void OnParametersSet()
    {
        if (loaded) return;
        loaded = true;
        if (Chat is null) return;
        title = Chat.Title;
        description = Chat.Description;
        calls = Chat.CallsEnabled;
        video = Chat.VideoEnabled;
        membersCanAdd = Chat.MembersCanAddOthers;
        onlyAdminsEdit = Chat.OnlyAdminsCanEditInfo;
        // UnionWith adds into the sets created at construction. This works only because they are
        // still empty on this single pass.
        members.UnionWith(Chat.MemberIds);
        admins.UnionWith(Chat.AdminIds);
    }

    private void ToggleMember(string id)
    {
        // Remove returns false when the id was absent, so the id gets added. When it returns true,
        // the person has just been removed and their admin flag is dropped too, so no admin is
        // left without membership.
        if (!members.Remove(id)) members.Add(id);
        else admins.Remove(id);
    }
    /// <summary>
    /// Flips admin status. It is only reachable from the admin button, which renders for current
    /// members.
    /// </summary>
    private void ToggleAdmin(string id) { if (!admins.Remove(id)) admins.Add(id); }
    /// <summary>
    /// Adds every active user of the chosen department to members without granting admin. Users
    /// already present are unaffected because the set ignores duplicates.
    /// </summary>
    private void AddDept(ChangeEventArgs e)
    {
        var d = e.Value?.ToString();
        // The placeholder option has an empty value, so choosing it does nothing.
        if (string.IsNullOrEmpty(d)) return;
        members.UnionWith(Svc.Users.Where(u => u.IsActive && u.Department == d).Select(u => u.Id));
    }

    private async Task Save()
    {
        error = null;
        // The title check comes first and switches to tab 0 so the empty field is visible. A title
        // of only spaces also fails here.
        if (string.IsNullOrWhiteSpace(title)) { error = "Podaj nazwę."; tab = 0; return; }
        // A chat with members needs at least one admin. An empty member list with no admins passes
        // this check.
        if (members.Count > 0 && admins.Count == 0) { error = "Wskaż co najmniej jednego administratora czatu."; tab = 1; return; }
        // The admin operations exist only on ApiChatService, so any other IChatService
        // implementation stops here with an error.
        if (Svc is not ApiChatService api) { error = "Wymaga backendu API."; return; }

        saving = true;
        try
        {
            if (Chat is null)
            {
                // Regular members are passed as members minus admins, and admins are passed
                // separately. For members {a,b,c} and admins {a}, this sends [b,c] and [a]. A null
                // result is turned into an AdminOperationException so the catch below shows it.
                var created = await api.CreateGroupAsAdminAsync(title.Trim(), description, members.Except(admins), admins, IsChannel)
                    ?? throw new AdminOperationException("Nie udało się utworzyć czatu");
                // The follow-up update is skipped when all four flags still hold the dialog's
                // starting values. Video is sent as calls && video, so calls off with video on
                // sends video false.
                if (!calls || !video || membersCanAdd || !onlyAdminsEdit)
                    await api.AdminUpdateChatAsync(created.Id, created.Title, created.Description, calls, calls && video, membersCanAdd, onlyAdminsEdit);
                // The chat is linked to CompanyId only when the parameter was given.
                if (!string.IsNullOrEmpty(CompanyId))
                    await api.SetChatCompanyAsync(created.Id, CompanyId);
                await OnSaved.InvokeAsync("Utworzono " + (IsChannel ? "kanał" : "grupę") + ": " + created.Title);
            }
            else
            {
                // Settings and info are always sent on edit, using the same calls && video rule as
                // creation.
                await api.AdminUpdateChatAsync(Chat.Id, title.Trim(), description, calls, calls && video, membersCanAdd, onlyAdminsEdit);
                // SetEquals ignores order, so membership is only rewritten when the set of ids or
                // admins actually changed.
                if (!members.SetEquals(Chat.MemberIds) || !admins.SetEquals(Chat.AdminIds))
                    await api.AdminSetChatMembersAsync(Chat.Id, members, admins);
                await OnSaved.InvokeAsync("Zapisano zmiany");
            }
            // The dialog closes only after every call succeeded and OnSaved ran. Exceptions other
            // than AdminOperationException propagate, but finally still clears saving.
            await OnClose.InvokeAsync();
        }
        catch (AdminOperationException ex) { error = ex.Message; }
        finally { saving = false; }
    }

    /// <summary>
    /// Shared by the backdrop, the header close button and the cancel button. None of them saves
    /// anything.
    /// </summary>
    private Task Cancel() => OnClose.InvokeAsync();

    /// <summary>
    /// Builds the second line of a candidate row from job title and department, skipping blanks.
    /// Both present gives "Title · Department"; only one gives that value alone. When both are
    /// blank it returns null, and the row renders no small element.
    /// </summary>
    private static string? Sub(SytaraUser u)
    {
        var parts = new[] { u.JobTitle, u.Department }.Where(x => !string.IsNullOrWhiteSpace(x)).ToArray();
        return parts.Length == 0 ? null : string.Join(" · ", parts);
    }

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "v-modal-backdrop");
        // A click on the backdrop cancels the dialog.
        b.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));

        b.OpenElement(3, "div");
        b.AddAttribute(4, "class", "v-modal ued gde");
        b.AddAttribute(5, "role", "dialog");
        b.AddAttribute(6, "aria-modal", "true");
        b.AddAttribute(7, "aria-label", Heading);
        // Stops clicks inside the dialog from reaching the backdrop handler, which would otherwise
        // close it.
        b.AddEventStopPropagationAttribute(8, "onclick", true);

        // header
        b.OpenElement(9, "div");
        b.AddAttribute(10, "class", "ued-head");
        // An existing chat shows its own avatar; a new one shows a generic channel or users icon.
        if (Chat is not null)
        {
            b.OpenComponent<Avatar>(11);
            b.AddComponentParameter(12, "Chat", Chat);
            b.AddComponentParameter(13, "Size", 44);
            b.CloseComponent();
        }
        else
        {
            b.OpenElement(14, "div");
            b.AddAttribute(15, "class", "ued-icon");
            b.OpenComponent<Icon>(16);
            b.AddComponentParameter(17, "Name", IsChannel ? "channel" : "users");
            b.AddComponentParameter(18, "Size", 20);
            b.CloseComponent();
            b.CloseElement();
        }
        b.OpenElement(19, "div");
        b.OpenElement(20, "h2");
        b.AddContent(21, Heading);
        b.CloseElement();
        b.OpenElement(22, "p");
        b.AddContent(23, IsChannel ? "Kanał: publikują administratorzy, pozostali czytają." : "Grupa: wszyscy członkowie mogą pisać.");
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(24, " ");
        b.OpenElement(25, "button");
        b.AddAttribute(26, "class", "v-icon-btn");
        b.AddAttribute(27, "title", "Zamknij");
        b.AddAttribute(28, "aria-label", "Zamknij");
        b.AddAttribute(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
        b.OpenComponent<Icon>(30);
        b.AddComponentParameter(31, "Name", "close");
        b.AddComponentParameter(32, "Size", 20);
        b.CloseComponent();
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(33, " ");

        // tabs
        b.OpenElement(34, "nav");
        b.AddAttribute(35, "class", "ued-tabs");
        b.AddAttribute(36, "role", "tablist");
        b.OpenElement(37, "button");
        b.AddAttribute(38, "role", "tab");
        // Tab buttons only set tab; the body branch below re-renders from that value.
        b.AddAttribute(39, "class", tab == 0 ? "active" : "");
        b.AddAttribute(40, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => tab = 0));
        b.AddContent(41, "Informacje");
        b.CloseElement();
        b.AddMarkupContent(42, " ");
        b.OpenElement(43, "button");
        b.AddAttribute(44, "role", "tab");
        b.AddAttribute(45, "class", tab == 1 ? "active" : "");
        b.AddAttribute(46, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => tab = 1));
        b.AddMarkupContent(47, "Członkowie (");
        // The member count is read from the set at each render, so it tracks checkbox changes
        // live.
        b.AddContent(48, members.Count);
        b.AddContent(49, ")");
        b.CloseElement();
        b.AddMarkupContent(50, " ");
        b.OpenElement(51, "button");
        b.AddAttribute(52, "role", "tab");
        b.AddAttribute(53, "class", tab == 2 ? "active" : "");
        b.AddAttribute(54, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => tab = 2));
        b.AddContent(55, "Zasady");
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(56, " ");

        // body
        b.OpenElement(57, "div");
        b.AddAttribute(58, "class", "ued-body");
        if (tab == 0)
        {
            b.OpenElement(59, "label");
            b.AddAttribute(60, "class", "ued-field");
            b.AddMarkupContent(61, "<span>Nazwa <b>*</b></span>");
            b.OpenElement(62, "input");
            b.AddAttribute(63, "class", "v-input");
            b.AddAttribute(64, "placeholder", "np. Zespół sprzedaży");
            b.AddAttribute(65, "value", BindConverter.FormatValue(title));
            // The title updates on every keystroke through oninput, while the description binds on
            // onchange and updates only when the textarea loses focus.
            b.AddAttribute(66, "oninput", EventCallback.Factory.CreateBinder(this, (string? v) => title = v ?? "", title));
            // Tells the renderer which attribute the preceding binder keeps in sync with the
            // field.
            b.SetUpdatesAttributeName("value");
            b.CloseElement();
            b.CloseElement();
            b.AddMarkupContent(67, " ");
            b.OpenElement(68, "label");
            b.AddAttribute(69, "class", "ued-field");
            b.AddMarkupContent(70, "<span>Opis</span>");
            b.OpenElement(71, "textarea");
            b.AddAttribute(72, "class", "v-input");
            b.AddAttribute(73, "rows", "3");
            b.AddAttribute(74, "placeholder", "Czego dotyczy ta rozmowa?");
            b.AddAttribute(75, "value", BindConverter.FormatValue(description));
            b.AddAttribute(76, "onchange", EventCallback.Factory.CreateBinder(this, (string? v) => description = v, description));
            b.SetUpdatesAttributeName("value");
            b.CloseElement();
            b.CloseElement();
        }
        else if (tab == 1)
        {
            b.OpenElement(77, "div");
            b.AddAttribute(78, "class", "adm-search gde-search");
            b.OpenComponent<Icon>(79);
            b.AddComponentParameter(80, "Name", "search");
            b.AddComponentParameter(81, "Size", 16);
            b.CloseComponent();
            b.OpenElement(82, "input");
            b.AddAttribute(83, "placeholder", "Szukaj osób");
            b.AddAttribute(84, "aria-label", "Szukaj osób");
            b.AddAttribute(85, "value", BindConverter.FormatValue(q));
            b.AddAttribute(86, "oninput", EventCallback.Factory.CreateBinder(this, (string? v) => q = v ?? "", q));
            b.SetUpdatesAttributeName("value");
            b.CloseElement();
            b.CloseElement();
            b.AddMarkupContent(87, " ");

            b.OpenElement(88, "div");
            b.AddAttribute(89, "class", "gde-quick");
            b.OpenElement(90, "select");
            b.AddAttribute(91, "class", "v-input");
            b.AddAttribute(92, "aria-label", "Dodaj cały dział");
            // AddDept receives the selected option's value through ChangeEventArgs.
            b.AddAttribute(93, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, AddDept));
            b.OpenElement(94, "option");
            b.AddAttribute(95, "value");
            b.AddMarkupContent(96, "+ Dodaj cały dział…");
            b.CloseElement();
            // Each option reuses the same sequence numbers on every iteration; the numbers
            // identify the position in this code, not the item.
            foreach (var d in Depts)
            {
                b.OpenElement(97, "option");
                b.AddAttribute(98, "value", d);
                b.AddContent(99, d);
                b.CloseElement();
            }
            b.CloseElement();
            b.AddMarkupContent(100, " ");
            b.OpenElement(101, "button");
            b.AddAttribute(102, "class", "v-btn v-btn-ghost sm");
            // Clears admins along with members, so the admin check in Save passes on an empty
            // list.
            b.AddAttribute(103, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { members.Clear(); admins.Clear(); }));
            b.AddMarkupContent(104, "Usuń wszystkich");
            b.CloseElement();
            b.CloseElement();
            b.AddMarkupContent(105, " ");

            b.OpenElement(106, "div");
            b.AddAttribute(107, "class", "gde-list");
            foreach (var u in Candidates)
            {
                var on = members.Contains(u.Id);
                b.OpenElement(108, "div");
                b.AddAttribute(109, "class", "gde-row " + (on ? "on" : ""));
                b.OpenElement(110, "label");
                b.OpenElement(111, "input");
                b.AddAttribute(112, "type", "checkbox");
                b.AddAttribute(113, "checked", on);
                // The handler ignores the event value and toggles from the current set state. Each
                // iteration captures its own u.
                b.AddAttribute(114, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => ToggleMember(u.Id)));
                b.CloseElement();
                b.OpenComponent<Avatar>(115);
                b.AddComponentParameter(116, "User", u);
                b.AddComponentParameter(117, "Size", 36);
                b.CloseComponent();
                b.OpenElement(118, "span");
                b.AddAttribute(119, "class", "gde-t");
                b.OpenElement(120, "strong");
                b.AddContent(121, u.DisplayName);
                b.CloseElement();
                var sub = Sub(u);
                if (sub != null)
                {
                    b.OpenElement(122, "small");
                    b.AddContent(123, sub);
                    b.CloseElement();
                }
                b.CloseElement();
                b.CloseElement();
                // The admin toggle appears only for members, which keeps admin grants limited to
                // people in the member set.
                if (on)
                {
                    var isAdmin = admins.Contains(u.Id);
                    b.OpenElement(124, "button");
                    b.AddAttribute(125, "class", "gde-admin " + (isAdmin ? "on" : ""));
                    b.AddAttribute(126, "title", isAdmin ? "Administrator czatu – kliknij, aby odebrać" : "Nadaj uprawnienia administratora czatu");
                    b.AddAttribute(127, "aria-pressed", isAdmin);
                    b.AddAttribute(128, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleAdmin(u.Id)));
                    b.OpenComponent<Icon>(129);
                    b.AddComponentParameter(130, "Name", "shield");
                    b.AddComponentParameter(131, "Size", 14);
                    b.CloseComponent();
                    b.AddContent(132, " ");
                    b.AddContent(133, isAdmin ? "Admin" : "Nadaj admina");
                    b.CloseElement();
                }
                b.CloseElement();
            }
            b.CloseElement();
        }
        else
        {
            b.OpenElement(134, "div");
            b.AddAttribute(135, "class", "sec-row");
            b.AddMarkupContent(136, "<div><strong>Połączenia głosowe</strong><span>Członkowie mogą dzwonić w tej rozmowie.</span></div>");
            b.OpenElement(137, "label");
            b.AddAttribute(138, "class", "sw");
            b.OpenElement(139, "input");
            b.AddAttribute(140, "type", "checkbox");
            b.AddAttribute(141, "checked", BindConverter.FormatValue(calls));
            // Two-way binder for a checkbox; BindConverter formats the bool for the checked
            // attribute.
            b.AddAttribute(142, "onchange", EventCallback.Factory.CreateBinder(this, (bool v) => calls = v, calls));
            b.SetUpdatesAttributeName("checked");
            b.CloseElement();
            b.AddMarkupContent(143, "<span></span>");
            b.CloseElement();
            b.CloseElement();
            b.AddMarkupContent(144, " ");

            b.OpenElement(145, "div");
            b.AddAttribute(146, "class", "sec-row " + (calls ? "" : "dim"));
            b.AddMarkupContent(147, "<div><strong>Wideorozmowy</strong><span>Wymaga włączonych połączeń głosowych.</span></div>");
            b.OpenElement(148, "label");
            b.AddAttribute(149, "class", "sw");
            b.OpenElement(150, "input");
            b.AddAttribute(151, "type", "checkbox");
            // While voice calls are off, the video switch is disabled and its row dimmed. Its
            // stored value is kept, but Save sends false for video.
            b.AddAttribute(152, "disabled", !calls);
            b.AddAttribute(153, "checked", BindConverter.FormatValue(video));
            b.AddAttribute(154, "onchange", EventCallback.Factory.CreateBinder(this, (bool v) => video = v, video));
            b.SetUpdatesAttributeName("checked");
            b.CloseElement();
            b.AddMarkupContent(155, "<span></span>");
            b.CloseElement();
            b.CloseElement();
            b.AddMarkupContent(156, " ");

            b.OpenElement(157, "div");
            b.AddAttribute(158, "class", "sec-row");
            b.AddMarkupContent(159, "<div><strong>Członkowie mogą dodawać innych</strong><span>W przeciwnym razie tylko administratorzy czatu.</span></div>");
            b.OpenElement(160, "label");
            b.AddAttribute(161, "class", "sw");
            b.OpenElement(162, "input");
            b.AddAttribute(163, "type", "checkbox");
            b.AddAttribute(164, "checked", BindConverter.FormatValue(membersCanAdd));
            b.AddAttribute(165, "onchange", EventCallback.Factory.CreateBinder(this, (bool v) => membersCanAdd = v, membersCanAdd));
            b.SetUpdatesAttributeName("checked");
            b.CloseElement();
            b.AddMarkupContent(166, "<span></span>");
            b.CloseElement();
            b.CloseElement();
            b.AddMarkupContent(167, " ");

            b.OpenElement(168, "div");
            b.AddAttribute(169, "class", "sec-row");
            b.AddMarkupContent(170, "<div><strong>Tylko admini edytują informacje</strong><span>Nazwa, opis i zdjęcie czatu.</span></div>");
            b.OpenElement(171, "label");
            b.AddAttribute(172, "class", "sw");
            b.OpenElement(173, "input");
            b.AddAttribute(174, "type", "checkbox");
            b.AddAttribute(175, "checked", BindConverter.FormatValue(onlyAdminsEdit));
            b.AddAttribute(176, "onchange", EventCallback.Factory.CreateBinder(this, (bool v) => onlyAdminsEdit = v, onlyAdminsEdit));
            b.SetUpdatesAttributeName("checked");
            b.CloseElement();
            b.AddMarkupContent(177, "<span></span>");
            b.CloseElement();
            b.CloseElement();
        }
        // The error box sits inside the body, so it stays visible after Save switches tabs.
        if (error != null)
        {
            b.OpenElement(178, "div");
            b.AddAttribute(179, "class", "ued-error");
            b.OpenComponent<Icon>(180);
            b.AddComponentParameter(181, "Name", "info");
            b.AddComponentParameter(182, "Size", 16);
            b.CloseComponent();
            b.AddContent(183, " ");
            b.AddContent(184, error);
            b.CloseElement();
        }
        b.CloseElement();
        b.AddMarkupContent(185, " ");

        // footer
        b.OpenElement(186, "div");
        b.AddAttribute(187, "class", "ued-foot");
        b.OpenElement(188, "span");
        b.AddAttribute(189, "class", "muted");
        b.AddContent(190, members.Count);
        b.AddMarkupContent(191, " członków · ");
        b.AddContent(192, admins.Count);
        b.AddContent(193, " adm.");
        b.CloseElement();
        b.AddMarkupContent(194, " ");
        b.OpenElement(195, "button");
        b.AddAttribute(196, "class", "v-btn v-btn-ghost");
        b.AddAttribute(197, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
        b.AddContent(198, "Anuluj");
        b.CloseElement();
        b.AddMarkupContent(199, " ");
        b.OpenElement(200, "button");
        b.AddAttribute(201, "class", "v-btn v-btn-primary");
        // Disabling the button while saving keeps a second click from starting another Save during
        // the awaits.
        b.AddAttribute(202, "disabled", saving);
        b.AddAttribute(203, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Save));
        // While a save is in progress the label shows the saving text; otherwise it reads create
        // for a new chat and save for an existing one.
        b.AddContent(204, saving ? "Zapisywanie…" : Chat is null ? "Utwórz" : "Zapisz");
        b.CloseElement();
        b.CloseElement();

        b.CloseElement();
        b.CloseElement();
    }
}
