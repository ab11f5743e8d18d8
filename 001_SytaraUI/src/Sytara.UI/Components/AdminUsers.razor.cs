/*
 * Renders an admin page of users, limited to the company selected in the cascading AdminPanel,
 * with search, four dropdown filters, 25-row paging, per-row action menus and bulk actions over a
 * set of selected user ids. Reads come from the panel's IChatService user list, which is filtered
 * again each time a property such as Filtered is read. Writes go through Panel.Run, wrapping
 * either Panel.Api or the chat service, and results appear through Panel.Toast. A membership
 * drawer and a group-members dialog share one chat list fetched by LoadChats, and each dialog is
 * shown by setting a nullable or boolean field. The component subscribes to the panel's
 * company-change event when initialized and unsubscribes in Dispose.
 */
#pragma warning disable CS0169, CS8618
namespace Sytara.UI.Components;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Sytara.Shared;
using Sytara.Shared.Contracts;
using Sytara.UI.Services;

/// <summary>
/// There is no markup file: the whole UI is built by hand in BuildRenderTree, and the event
/// handlers below change fields that the next render reads. Event callbacks are created with this
/// component as receiver, so Blazor re-renders after each handler finishes.
/// </summary>
public class AdminUsers : ComponentBase, IDisposable
{
    /// <summary>
    /// Shared by PageItems and the AdminPager parameters, so the rows shown and the pager's page
    /// count use the same size.
    /// </summary>
    private const int PageSize = 25;
    /// <summary>
    /// Every service, API call, toast and company scope used here is reached through this cascaded
    /// panel, so the component depends on being placed inside an AdminPanel.
    /// </summary>
    [CascadingParameter] public AdminPanel Panel { get; set; } = default!;
    [Inject] private IJSRuntime Js { get; set; } = default!;
    private IChatService Chat => Panel.Service;
    /// <summary>
    /// Null when the service has no current user; then no row counts as the signed-in user, and no
    /// checkbox or menu item is held back for self.
    /// </summary>
    private string? MeId => Chat.CurrentUser?.Id;

    /// <summary>
    /// Read again on every access, so each render sees the service's current user list without any
    /// local copy.
    /// </summary>
    private IReadOnlyList<SytaraUser> Users => Chat.Users;
    /// <summary>
    /// Collects non-null departments from all users, not just the scoped company, removes
    /// duplicates and sorts them with the default string comparer; the result feeds the department
    /// filter.
    /// </summary>
    private IEnumerable<string?> AllDepts => Users.Select(u => u.Department).Where(d => d != null).Select(d => d!).Distinct().OrderBy(d => d);
    /// <summary>
    /// When the panel has a company selected, only users whose CompanyId matches are kept; with no
    /// company, every user is in scope.
    /// </summary>
    private IEnumerable<SytaraUser> Scoped => Panel.CompanyId != null
        ? Users.Where(u => u.CompanyId == Panel.CompanyId) : Users;

    /// <summary>
    /// An empty string means "no filter" for each of these. For fNoCompany any non-empty value (the
    /// options only offer "none") restricts to users without a company.
    /// </summary>
    private string q = "", fDept = "", fRole = "", fStatus = "", fNoCompany = "";
    private int page = 0;   // 0-based
    /// <summary>
    /// Id of the single user whose "more" menu is open, or null; opening another row's menu
    /// replaces it, so at most one menu renders.
    /// </summary>
    private string? menuFor;
    private bool editorOpen;
    /// <summary>
    /// User passed to the editor dialog; null means the dialog opens for a new user.
    /// </summary>
    private SytaraUser? editing;
    /// <summary>
    /// Ids survive paging and filter changes, because ResetPage does not touch them; they are
    /// cleared on company change, by the "Wyczyść" button and after each bulk action.
    /// </summary>
    private readonly HashSet<string> selected = new();
    /// <summary>
    /// When non-null, the deactivate confirmation dialog renders for this user.
    /// </summary>
    private SytaraUser? confirmDeactivate;
    /// <summary>
    /// tempPassword being non-null is what shows the temporary-password dialog; tempFor is the
    /// display name and tempLogin the optional username shown with it.
    /// </summary>
    private string? tempPassword, tempFor, tempLogin;

    // szufladka członkostw
    private SytaraUser? drawerUser;
    /// <summary>
    /// Null means not loaded yet: the drawer then shows skeleton placeholders and the group manager
    /// dialog does not render.
    /// </summary>
    private List<AdminChatSummary>? chats;
    /// <summary>
    /// Empty string means no target group chosen, which keeps the add button disabled.
    /// </summary>
    private string addChatId = "";
    /// <summary>
    /// Not reset when the drawer reopens, so the last history choice carries over to the next user.
    /// </summary>
    private HistoryAccess addAccess = HistoryAccess.FromNow;
    /// <summary>
    /// drawerBusy disables the drawer's add, admin and remove buttons while a call runs.
    /// </summary>
    private bool addRotate, drawerBusy;
    /// <summary>
    /// Chat and user waiting for removal confirmation; a non-null value renders the confirmation
    /// dialog.
    /// </summary>
    private (Chat c, SytaraUser u)? confirmRemove;
    /// <summary>
    /// Set only after LoadChats has finished, so the dialog it controls always receives a non-null
    /// chat list.
    /// </summary>
    private bool groupManager;

    /// <summary>
    /// The empty value option comes first, meaning all roles. Distinct drops enum members that
    /// share an underlying value, so each value gets one option, with its value as the enum name,
    /// which is what the fRole comparison against u.Role.ToString() expects.
    /// </summary>
    private static readonly List<VSelect.Opt> RoleOpts = new List<VSelect.Opt> { new("", "Wszystkie role") }.Concat(
        Enum.GetValues<UserRole>().Distinct().Select(r => new VSelect.Opt(r.ToString(), AdminPanel.RoleName(r)))).ToList();
    private static readonly List<VSelect.Opt> AffOpts =
        [new("", "Każda przynależność"), new("none", "Bez firmy")];
    private static readonly List<VSelect.Opt> StatusOpts =
        [new("", "Każdy status"), new("active", "Aktywni"), new("inactive", "Nieaktywni")];

    /// <summary>
    /// Rebuilt on every render from AllDepts, with an empty-value option first for "all
    /// departments".
    /// </summary>
    private List<VSelect.Opt> DeptOpts =>
        new List<VSelect.Opt> { new("", "Wszystkie działy") }.Concat(AllDepts.Select(d => new VSelect.Opt(d!, d!))).ToList();
    private List<VSelect.Opt> CompanyOpts =>
        Chat.Companies.Select(c => new VSelect.Opt(c.Id, c.Name)).ToList();
    /// <summary>
    /// The pattern "is var none" always matches, so the result is always the "__none" option
    /// followed by every company; BulkCompany maps "__none" to a null company.
    /// </summary>
    private List<VSelect.Opt> MoveOpts =>
        new VSelect.Opt("__none", "— bez firmy —") is var none ? new[] { none }.Concat(CompanyOpts).ToList() : CompanyOpts;

    /// <summary>
    /// Moves each selected user to exactly one company, or none, with one API call per user.
    /// </summary>
    private async Task BulkCompany(string v)   // per user: jedna firma lub brak
    {
        // An empty value comes from the select's placeholder, so nothing is done.
        if (string.IsNullOrEmpty(v)) return;
        // Example: picking "— bez firmy —" sends "__none", which becomes null and clears each
        // user's company.
        string? id = v == "__none" ? null : v;
        int n = 0;
        // Iterates over a copy so that changes to the set while awaiting, such as OnCompany
        // clearing it, cannot break the loop.
        foreach (var uid in selected.ToList())
            if (await Panel.Run(() => Panel.Api.SetUserCompanyAsync(uid, id), null)) n++;
        // CompanyName(null) falling back to "bez firmy" covers the move-to-no-company case.
        Panel.Toast($"Przeniesiono {n} os. do: {Panel.CompanyName(id) ?? "bez firmy"}");
        selected.Clear();
    }

    /// <summary>
    /// Adds or removes one company for all selected users in a single API call, the call returning
    /// the count of users affected.
    /// </summary>
    private async Task BulkAssign(string v, bool add)   // wiele firm
    {
        if (string.IsNullOrEmpty(v)) return;
        int n = 0;
        // n is assigned inside the lambda from the API result, so the toast shows the server's
        // count; no toast is shown if Run reports failure.
        if (await Panel.Run(async () => n = await Panel.Api.AdminAssignCompanyAsync(selected.ToList(), v, add), null))
            Panel.Toast($"{(add ? "Dodano spółkę" : "Odpięto spółkę")} {Panel.CompanyName(v)}: {n} os.");
        // The selection is cleared whether or not the call succeeded.
        selected.Clear();
    }

    /// <summary>
    /// Applies all filters to Scoped, then sorts active users first (false sorts before true for
    /// !IsActive) and by display name. Name, username and e-mail match case-insensitively; the
    /// phone match strips spaces from both sides and compares ordinally, so "600 123" finds
    /// "600123456".
    /// </summary>
    private List<SytaraUser> Filtered => Scoped
        .Where(u => (fNoCompany == "" || u.CompanyId == null)
                 && (string.IsNullOrWhiteSpace(q) || u.DisplayName.Contains(q, StringComparison.OrdinalIgnoreCase)
                    || u.Phone.Replace(" ", "").Contains(q.Replace(" ", "")) || (u.Username?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false) || (u.Email?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false))
                 && (fDept == "" || u.Department == fDept)
                 && (fRole == "" || u.Role.ToString() == fRole)
                 && (fStatus == "" || (fStatus == "active") == u.IsActive))
        .OrderBy(u => !u.IsActive).ThenBy(u => u.DisplayName).ToList();
    /// <summary>
    /// Clamps the page index to the last page that exists. Example: 60 matches give (60-1)/25 = 2,
    /// so a stored page of 5 shows page 2, rows 51–60; with 0 matches (-1)/25 truncates to 0. This
    /// keeps a stale page index showing rows after filters shrink the list.
    /// </summary>
    private List<SytaraUser> PageItems => Filtered.Skip(Math.Min(page, Math.Max(0, (Filtered.Count - 1) / PageSize)) * PageSize)
                                                .Take(PageSize).ToList();
    /// <summary>
    /// True only when the page has at least one user other than the signed-in user and all such
    /// users are selected; a page holding only self yields false.
    /// </summary>
    private bool AllOnPageSelected => PageItems.Where(u => u.Id != MeId).All(u => selected.Contains(u.Id))
                                      && PageItems.Any(u => u.Id != MeId);

    /// <summary>
    /// Sequence numbers are fixed per call site and must stay unique and stable for Blazor's
    /// diffing; gaps are left where helpers use seq+1, seq+2 and so on, so changing how many
    /// numbers a helper uses means checking the gaps at its call sites.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "header");
        builder.AddAttribute(1, "class", "adm-head");
        builder.OpenElement(3, "div");
        builder.AddMarkupContent(5, "<h1>Użytkownicy</h1>");
        builder.OpenElement(6, "p");
        // Header counts use Scoped, not Filtered, so they show totals for the company regardless
        // of search or filters.
        builder.AddContent(8, Scoped.Count(u => u.IsActive));
        builder.AddMarkupContent(9, " aktywnych · ");
        builder.AddContent(10, Scoped.Count(u => !u.IsActive));
        builder.AddContent(11, " nieaktywnych");
        // Appends the selected company's name only when the panel has one.
        builder.AddContent(12, Panel.CurrentCompany is { } current ? " · " + current.Name : "");
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "adm-head-acts");
        builder.OpenElement(17, "button");
        builder.AddAttribute(18, "class", "v-btn v-btn-ghost");
        builder.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenGroupManager));
        AddIcon(builder, 21, "users", 18);
        builder.AddMarkupContent(24, " Grupy i członkowie");
        builder.CloseElement();
        builder.OpenElement(26, "button");
        builder.AddAttribute(27, "class", "v-btn v-btn-primary");
        // Passing null opens the editor for a new user.
        builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenEditor(null)));
        AddIcon(builder, 30, "user-plus", 18);
        builder.AddContent(33, " Dodaj pracownika");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(35, "div");
        builder.AddAttribute(36, "class", "adm-toolbar");
        builder.OpenElement(38, "div");
        builder.AddAttribute(39, "class", "adm-search");
        AddIcon(builder, 41, "search", 16);
        builder.OpenElement(44, "input");
        builder.AddAttribute(45, "placeholder", "Szukaj: nazwisko, telefon, login, e-mail");
        builder.AddAttribute(46, "aria-label", "Szukaj użytkowników");
        builder.AddAttribute(47, "value", BindConverter.FormatValue(q));
        // Binds on every keystroke and sends the page back to the first page, since the old index
        // may no longer fit the shorter result.
        builder.AddAttribute(48, "oninput", EventCallback.Factory.CreateBinder(this, (string v) => { q = v; ResetPage(); }, q));
        // Tells the renderer that this binder updates "value", so the input's value is not
        // overwritten while the user types.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        // Each filter change also resets to the first page; selection is kept.
        AddFilter(builder, 51, "Dział", DeptOpts, fDept, v => { fDept = v; ResetPage(); });
        AddFilter(builder, 58, "Rola", RoleOpts, fRole, v => { fRole = v; ResetPage(); });
        AddFilter(builder, 65, "Przynależność", AffOpts, fNoCompany, v => { fNoCompany = v; ResetPage(); });
        AddFilter(builder, 72, "Status", StatusOpts, fStatus, v => { fStatus = v; ResetPage(); });
        builder.CloseElement();

        // The bulk toolbar exists only while something is selected.
        if (selected.Count > 0)
        {
            builder.OpenElement(78, "div");
            builder.AddAttribute(79, "class", "adm-bulk");
            builder.OpenElement(81, "strong");
            builder.AddContent(83, "Zaznaczono: ");
            builder.AddContent(84, selected.Count);
            builder.CloseElement();
            // These selects act as one-shot action pickers: each choice triggers its handler
            // directly.
            AddBulkSelect(builder, 86, "Przenieś do firmy", MoveOpts, BulkCompany);
            AddBulkSelect(builder, 94, "Dodaj spółkę", CompanyOpts, v => BulkAssign(v, true));
            AddBulkSelect(builder, 102, "Odepnij spółkę", CompanyOpts, v => BulkAssign(v, false));
            builder.OpenElement(110, "button");
            builder.AddAttribute(111, "class", "v-btn v-btn-ghost sm");
            builder.AddAttribute(112, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, BulkDeactivate));
            AddIcon(builder, 114, "lock", 16);
            builder.AddContent(117, " Dezaktywuj");
            builder.CloseElement();
            builder.OpenElement(119, "button");
            builder.AddAttribute(120, "class", "v-btn v-btn-ghost sm");
            builder.AddAttribute(121, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, BulkReactivate));
            AddIcon(builder, 123, "check", 16);
            builder.AddContent(126, " Aktywuj");
            builder.CloseElement();
            builder.OpenElement(128, "button");
            builder.AddAttribute(129, "class", "v-btn v-btn-ghost sm");
            // Clears the selection without any API call.
            builder.AddAttribute(130, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => selected.Clear()));
            builder.AddMarkupContent(132, "Wyczyść");
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(133, "div");
        builder.AddAttribute(134, "class", "v-card adm-table-wrap");
        // The empty state depends on Filtered, so it also shows when filters exclude every scoped
        // user.
        if (Filtered.Count == 0)
        {
            builder.OpenElement(136, "div");
            builder.AddAttribute(137, "class", "adm-empty");
            AddIcon(builder, 139, "users", 28);
            builder.AddMarkupContent(142, "<h3>Brak wyników</h3>");
            builder.AddMarkupContent(143, "<p>Zmień filtry lub dodaj nowego pracownika.</p>");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(144, "table");
            builder.AddAttribute(145, "class", "adm-table");
            builder.OpenElement(147, "thead");
            builder.OpenElement(149, "tr");
            builder.OpenElement(151, "th");
            builder.AddAttribute(152, "class", "ck");
            builder.OpenElement(154, "input");
            builder.AddAttribute(155, "type", "checkbox");
            builder.AddAttribute(156, "aria-label", "Zaznacz wszystkie na stronie");
            // Header checkbox reflects AllOnPageSelected; TogglePage uses the same test, so the
            // box and the toggle stay in step.
            builder.AddAttribute(157, "checked", AllOnPageSelected);
            builder.AddAttribute(158, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, TogglePage));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(161, "<th>Pracownik</th><th>Firma</th><th>Telefon</th><th>Dział / stanowisko</th><th>Rola</th>"
                + "<th>Logowanie</th><th>Status</th><th>Ostatnia aktywność</th><th></th>");
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(170, "tbody");
            foreach (var u in PageItems)
            {
                builder.OpenElement(172, "tr");
                // Yields "inactive sel", "inactive ", " sel" or " " depending on the two flags.
                builder.AddAttribute(173, "class", (u.IsActive ? "" : "inactive") + " " + (selected.Contains(u.Id) ? "sel" : ""));
                // Keys rows by user id so that, when sorting or paging changes, DOM rows and their
                // checkbox state stay with the same user.
                builder.SetKey(u.Id);
                builder.OpenElement(175, "td");
                builder.AddAttribute(176, "class", "ck");
                builder.OpenElement(178, "input");
                builder.AddAttribute(179, "type", "checkbox");
                builder.AddAttribute(180, "aria-label", "Zaznacz " + u.DisplayName);
                builder.AddAttribute(181, "checked", selected.Contains(u.Id));
                // The signed-in user's checkbox is disabled, matching TogglePage and
                // BulkDeactivate, which also leave self out.
                builder.AddAttribute(182, "disabled", u.Id == MeId);
                // The lambda captures this row's u, so each checkbox toggles its own id.
                builder.AddAttribute(183, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => Toggle(u.Id)));
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(186, "td");
                builder.AddAttribute(187, "data-l", "Pracownik");
                builder.OpenElement(189, "div");
                builder.AddAttribute(190, "class", "u-cell");
                builder.OpenComponent<Avatar>(192);
                builder.AddComponentParameter(193, "User", u);
                builder.AddComponentParameter(194, "Size", 36);
                builder.AddComponentParameter(195, "ShowPresence", true);
                builder.CloseComponent();
                builder.OpenElement(196, "div");
                builder.OpenElement(198, "strong");
                builder.AddContent(200, u.DisplayName);
                builder.CloseElement();
                builder.OpenElement(201, "small");
                // Shows "@username" when set, else the e-mail, else an empty string.
                builder.AddContent(203, u.Username != null ? "@" + u.Username : u.Email ?? "");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(205, "td");
                builder.AddAttribute(206, "data-l", "Firma");
                builder.OpenComponent<AdminCompanyDot>(208);
                builder.AddComponentParameter(209, "Id", u.CompanyId);
                builder.AddComponentParameter(210, "Empty", "Bez firmy");
                builder.CloseComponent();
                builder.CloseElement();

                builder.OpenElement(212, "td");
                builder.AddAttribute(213, "data-l", "Telefon");
                builder.AddContent(215, Format.Phone(u.Phone));
                builder.CloseElement();

                builder.OpenElement(217, "td");
                builder.AddAttribute(218, "data-l", "Dział");
                builder.OpenElement(220, "div");
                builder.AddAttribute(221, "class", "two");
                builder.OpenElement(223, "span");
                builder.AddContent(225, u.Department ?? "—");
                builder.CloseElement();
                builder.OpenElement(226, "small");
                builder.AddContent(228, u.JobTitle);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(230, "td");
                builder.AddAttribute(231, "data-l", "Rola");
                builder.OpenElement(233, "span");
                builder.AddAttribute(234, "class", "pill role-" + u.Role.ToString().ToLower());
                builder.AddContent(236, AdminPanel.RoleName(u.Role));
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(238, "td");
                builder.AddAttribute(239, "data-l", "Logowanie");
                builder.OpenElement(241, "div");
                builder.AddAttribute(242, "class", "prov");
                builder.OpenElement(244, "span");
                builder.AddAttribute(245, "title", "Kod SMS");
                // The SMS icon is shown for every user, with no condition.
                AddIcon(builder, 247, "phone", 15);
                builder.CloseElement();
                // Either the flag or a "password" provider entry is enough to show the key icon.
                if (u.HasPassword || u.AuthProviders.Contains("password"))
                {
                    builder.OpenElement(250, "span");
                    builder.AddAttribute(251, "title", "Login i hasło");
                    AddIcon(builder, 253, "key", 15);
                    builder.CloseElement();
                }
                // Any of the three Microsoft indicators shows the Teams icon.
                if (u.MicrosoftUpn != null || u.AuthProviders.Contains("microsoft") || u.TeamsLinked)
                {
                    builder.OpenElement(256, "span");
                    builder.AddAttribute(257, "class", "ms");
                    builder.AddAttribute(258, "title", "Microsoft 365");
                    AddIcon(builder, 260, "teams", 15);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(264, "td");
                builder.AddAttribute(265, "data-l", "Status");
                builder.OpenElement(267, "span");
                builder.AddAttribute(268, "class", "pill " + (u.IsActive ? "ok" : "off"));
                builder.AddContent(270, u.IsActive ? "Aktywny" : "Nieaktywny");
                builder.CloseElement();
                // Schedule text appears only for active users whose schedule exists and is
                // enabled; a null schedule counts as disabled.
                if (u.IsActive && (u.WorkSchedule?.Enabled ?? false))
                {
                    builder.OpenElement(271, "small");
                    builder.AddAttribute(272, "class", "sched " + (u.IsWorkingNow ? "on" : ""));
                    builder.AddContent(274, u.IsWorkingNow ? "w pracy" : "poza grafikiem");
                    builder.CloseElement();
                }
                builder.CloseElement();

                builder.OpenElement(276, "td");
                builder.AddAttribute(277, "data-l", "Ostatnia aktywność");
                builder.OpenElement(279, "span");
                // Users who never logged in get a muted style.
                builder.AddAttribute(280, "class", u.HasLoggedIn ? "" : "muted");
                builder.AddContent(282, Format.LastActivity(u));
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(284, "td");
                builder.AddAttribute(285, "class", "acts");
                builder.OpenElement(287, "button");
                builder.AddAttribute(288, "class", "v-icon-btn");
                builder.AddAttribute(289, "title", "Grupy");
                builder.AddAttribute(290, "aria-label", "Grupy " + u.DisplayName);
                builder.AddAttribute(291, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenDrawer(u)));
                AddIcon(builder, 293, "users", 18);
                builder.CloseElement();
                builder.OpenElement(297, "button");
                builder.AddAttribute(298, "class", "v-icon-btn");
                builder.AddAttribute(299, "title", "Edytuj");
                builder.AddAttribute(300, "aria-label", "Edytuj " + u.DisplayName);
                builder.AddAttribute(301, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenEditor(u)));
                AddIcon(builder, 303, "edit", 18);
                builder.CloseElement();
                builder.OpenElement(307, "div");
                builder.AddAttribute(308, "class", "adm-menu-wrap");
                builder.OpenElement(310, "button");
                builder.AddAttribute(311, "class", "v-icon-btn");
                builder.AddAttribute(312, "title", "Więcej");
                builder.AddAttribute(313, "aria-label", "Więcej opcji");
                // Clicking the same row's button again closes its menu; clicking another row moves
                // it.
                builder.AddAttribute(314, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => menuFor = menuFor == u.Id ? null : u.Id));
                AddIcon(builder, 316, "more", 18);
                builder.CloseElement();
                if (menuFor == u.Id)
                {
                    builder.OpenElement(319, "div");
                    builder.AddAttribute(320, "class", "v-menu adm-menu");
                    // Clicks on the menu's buttons bubble up to this handler, so any chosen item
                    // also closes the menu.
                    builder.AddAttribute(321, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => menuFor = null));
                    builder.OpenElement(323, "button");
                    builder.AddAttribute(324, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenDrawer(u)));
                    AddIcon(builder, 326, "users", 16);
                    builder.AddMarkupContent(329, " Grupy i członkostwa");
                    builder.CloseElement();
                    builder.OpenElement(331, "button");
                    builder.AddAttribute(332, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ResetPassword(u)));
                    AddIcon(builder, 334, "key", 16);
                    builder.AddMarkupContent(337, " Resetuj hasło");
                    builder.CloseElement();
                    // The 2FA reset item appears only when the panel exposes an API client.
                    if (Panel.Api != null)
                    {
                        builder.OpenElement(338, "button");
                        builder.AddAttribute(339, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ResetTwoFactor(u)));
                        AddIcon(builder, 341, "shield", 16);
                        builder.AddContent(344, " Resetuj 2FA (utracony telefon)");
                        builder.CloseElement();
                    }
                    if (u.IsActive)
                    {
                        builder.OpenElement(345, "button");
                        builder.AddAttribute(346, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SignOutEverywhere(u)));
                        AddIcon(builder, 348, "logout", 16);
                        builder.AddMarkupContent(351, " Wyloguj ze wszystkich urządzeń");
                        builder.CloseElement();
                    }
                    // Deactivate and restore are never offered on the signed-in user's own row.
                    if (u.Id != MeId)
                    {
                        if (u.IsActive)
                        {
                            builder.OpenElement(352, "button");
                            builder.AddAttribute(353, "class", "danger");
                            // Only sets confirmDeactivate; the actual call waits for the dialog's
                            // confirm button.
                            builder.AddAttribute(354, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => confirmDeactivate = u));
                            AddIcon(builder, 356, "lock", 16);
                            builder.AddContent(359, " Dezaktywuj");
                            builder.CloseElement();
                        }
                        else
                        {
                            builder.OpenElement(360, "button");
                            builder.AddAttribute(361, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Reactivate(u)));
                            AddIcon(builder, 363, "check", 16);
                            builder.AddMarkupContent(366, " Przywróć konto");
                            builder.CloseElement();
                        }
                    }
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            // The pager receives the full Filtered count and the raw page; PageItems clamps the
            // index if it is out of range.
            builder.OpenComponent<AdminPager>(368);
            builder.AddComponentParameter(369, "Page", page);
            builder.AddComponentParameter(370, "PageSize", PageSize);
            builder.AddComponentParameter(371, "Total", Filtered.Count);
            builder.AddComponentParameter(372, "PageChanged", EventCallback.Factory.Create<int>(this, p => page = p));
            builder.CloseComponent();
        }
        builder.CloseElement();

        // The drawer renders while drawerUser is set; du is the user whose memberships are shown.
        if (drawerUser is { } du)
        {
            builder.OpenElement(373, "div");
            builder.AddAttribute(374, "class", "adm-drawer-bg");
            // Clicking the dimmed background closes the drawer.
            builder.AddAttribute(375, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseDrawer));
            builder.OpenElement(377, "aside");
            builder.AddAttribute(378, "class", "adm-drawer");
            builder.AddAttribute(379, "role", "dialog");
            builder.AddAttribute(380, "aria-modal", "true");
            builder.AddAttribute(381, "aria-label", "Członkostwa " + du.DisplayName);
            // Stops clicks inside the drawer from reaching the background's close handler.
            builder.AddEventStopPropagationAttribute(382, "onclick", true);
            builder.OpenElement(384, "div");
            builder.AddAttribute(385, "class", "adm-drawer-h");
            builder.OpenComponent<Avatar>(387);
            builder.AddComponentParameter(388, "User", du);
            builder.AddComponentParameter(389, "Size", 40);
            builder.CloseComponent();
            builder.OpenElement(391, "div");
            builder.OpenElement(393, "h2");
            builder.AddContent(395, du.DisplayName);
            builder.CloseElement();
            builder.OpenElement(396, "p");
            builder.AddContent(398, Panel.CompanyName(du.CompanyId) ?? "Bez firmy");
            builder.AddMarkupContent(399, " · ");
            builder.AddContent(400, du.Department ?? "bez działu");
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(402, "button");
            builder.AddAttribute(403, "class", "v-icon-btn");
            builder.AddAttribute(404, "aria-label", "Zamknij");
            builder.AddAttribute(405, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseDrawer));
            AddIcon(builder, 407, "close", 20);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(411, "div");
            builder.AddAttribute(412, "class", "adm-drawer-acts");
            builder.AddAttribute(413, "style", "flex-direction:column;align-items:stretch");
            builder.AddMarkupContent(415, "<strong style=\"font-size:13px\">Dodaj do grupy</strong>");
            builder.OpenElement(416, "select");
            builder.AddAttribute(417, "class", "v-input");
            builder.AddAttribute(418, "value", BindConverter.FormatValue(addChatId));
            // Plain HTML select bound to addChatId; the first option has an empty value, which
            // keeps the add button disabled.
            builder.AddAttribute(419, "onchange", EventCallback.Factory.CreateBinder(this, (string v) => addChatId = v, addChatId));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(421, "option");
            builder.AddAttribute(422, "value");
            builder.AddMarkupContent(424, "— wybierz grupę —");
            builder.CloseElement();
            // Offers only chats the user is not already in, listing chats of the user's own
            // company first (false sorts before true), then by title. A null chat list yields no
            // options.
            foreach (var summary in (chats ?? new()).Where(c => !c.Chat.MemberIds.Contains(du.Id))
                         .OrderBy(c => c.CompanyId != du.CompanyId).ThenBy(c => c.Chat.Title))
            {
                builder.OpenElement(425, "option");
                builder.AddAttribute(426, "value", summary.Chat.Id);
                builder.AddContent(428, summary.Chat.Title);
                builder.AddContent(429, summary.CompanyName == null ? " · wspólna" : " · " + summary.CompanyName);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.OpenComponent<AdminHistoryPicker>(431);
            builder.AddComponentParameter(432, "Value", addAccess);
            builder.AddComponentParameter(433, "ValueChanged", EventCallback.Factory.Create<HistoryAccess>(this, v => addAccess = v));
            builder.CloseComponent();
            builder.OpenElement(435, "label");
            builder.AddAttribute(436, "class", "chk-line");
            builder.AddAttribute(437, "style", "margin-top:4px");
            builder.OpenElement(439, "input");
            builder.AddAttribute(440, "type", "checkbox");
            builder.AddAttribute(441, "checked", BindConverter.FormatValue(addRotate));
            builder.AddAttribute(442, "onchange", EventCallback.Factory.CreateBinder(this, (bool v) => addRotate = v, addRotate));
            // Marks "checked" as the attribute this binder updates, mirroring the value binding
            // above.
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddMarkupContent(444, " Rotacja – usuń z obecnych grup firmy po dodaniu");
            builder.CloseElement();
            builder.OpenElement(446, "button");
            builder.AddAttribute(447, "class", "v-btn v-btn-primary sm");
            builder.AddAttribute(448, "style", "align-self:flex-start");
            // Disabled with no target selected or while a drawer call runs, which prevents
            // overlapping requests.
            builder.AddAttribute(449, "disabled", addChatId == "" || drawerBusy);
            builder.AddAttribute(450, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AddToGroup(du)));
            AddIcon(builder, 452, "user-plus", 16);
            builder.AddContent(455, " ");
            // The label switches to "Przenieś" when rotation is on, since the user will also leave
            // existing groups.
            builder.AddContent(456, addRotate ? "Przenieś" : "Dodaj");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(458, "div");
            builder.AddAttribute(459, "class", "adm-drawer-b");
            // Skeletons show only before the first load; once loaded, a failed reload keeps the
            // last list rather than returning to skeletons.
            if (chats == null)
            {
                builder.AddMarkupContent(461, "<div class=\"adm-skel\"></div><div class=\"adm-skel\"></div>");
            }
            else
            {
                // Memberships are read from the loaded chat summaries, so they change only after
                // LoadChats runs again.
                var memberships = chats.Where(c => c.Chat.MemberIds.Contains(du.Id)).OrderBy(c => c.Chat.Title).ToList();
                if (memberships.Count == 0)
                    builder.AddMarkupContent(462, "<p class=\"muted\" style=\"padding:12px\">Brak członkostwa w grupach i kanałach.</p>");
                foreach (var s in memberships)
                {
                    // isAdm is captured per row so the shield button flips the current admin
                    // state.
                    bool isAdm = s.Chat.AdminIds.Contains(du.Id);
                    builder.OpenElement(463, "div");
                    builder.AddAttribute(464, "class", "mem-row");
                    builder.SetKey(s.Chat.Id);
                    builder.OpenComponent<Avatar>(466);
                    builder.AddComponentParameter(467, "Chat", s.Chat);
                    builder.AddComponentParameter(468, "Size", 34);
                    builder.CloseComponent();
                    builder.OpenElement(470, "span");
                    builder.AddAttribute(471, "class", "mem-t");
                    builder.OpenElement(473, "strong");
                    builder.AddContent(475, s.Chat.Title);
                    builder.CloseElement();
                    builder.OpenElement(476, "small");
                    builder.AddContent(478, s.Chat.Kind == ChatKind.Channel ? "Kanał" : "Grupa");
                    builder.AddMarkupContent(479, " · ");
                    builder.AddContent(480, s.CompanyName ?? "wspólna");
                    builder.AddContent(481, isAdm ? " · administrator" : "");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.OpenElement(483, "button");
                    builder.AddAttribute(484, "class", "v-icon-btn");
                    builder.AddAttribute(485, "title", isAdm ? "Odbierz admina" : "Nadaj admina");
                    builder.AddAttribute(486, "aria-label", "Przełącz administratora");
                    builder.AddAttribute(487, "disabled", drawerBusy);
                    builder.AddAttribute(488, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleAdmin(s.Chat, du, !isAdm)));
                    AddIcon(builder, 490, "shield", 16);
                    builder.CloseElement();
                    builder.OpenElement(494, "button");
                    builder.AddAttribute(495, "class", "v-icon-btn");
                    builder.AddAttribute(496, "title", "Usuń z grupy (odbiera dostęp)");
                    builder.AddAttribute(497, "aria-label", "Usuń z grupy");
                    builder.AddAttribute(498, "disabled", drawerBusy);
                    // Removal is only staged here; the confirmation dialog makes the call.
                    builder.AddAttribute(499, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => confirmRemove = (s.Chat, du)));
                    AddIcon(builder, 501, "exit", 16);
                    builder.CloseElement();
                    builder.CloseElement();
                }
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // Rendered after the drawer; CloseDrawer also clears this so the confirmation does not
        // outlive the drawer.
        if (confirmRemove is { } cr)
        {
            builder.OpenElement(504, "div");
            builder.AddAttribute(505, "class", "v-modal-backdrop");
            builder.AddAttribute(506, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => confirmRemove = null));
            builder.OpenElement(508, "div");
            builder.AddAttribute(509, "class", "v-modal adm-dialog");
            builder.AddAttribute(510, "role", "alertdialog");
            builder.AddAttribute(511, "aria-modal", "true");
            // Keeps clicks inside the dialog from reaching the backdrop, which cancels.
            builder.AddEventStopPropagationAttribute(512, "onclick", true);
            builder.OpenElement(514, "h2");
            builder.AddMarkupContent(516, "Usunąć z „");
            builder.AddContent(517, cr.c.Title);
            builder.AddMarkupContent(518, "”?");
            builder.CloseElement();
            builder.OpenElement(520, "p");
            builder.OpenElement(522, "strong");
            builder.AddContent(524, cr.u.DisplayName);
            builder.CloseElement();
            builder.AddMarkupContent(525, " straci dostęp do czatu – rozmowa zniknie z jego/jej listy.");
            builder.CloseElement();
            builder.OpenElement(527, "div");
            builder.AddAttribute(528, "class", "adm-dialog-foot");
            builder.OpenElement(530, "button");
            builder.AddAttribute(531, "class", "v-btn v-btn-ghost");
            builder.AddAttribute(532, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => confirmRemove = null));
            builder.AddContent(534, "Anuluj");
            builder.CloseElement();
            builder.OpenElement(536, "button");
            builder.AddAttribute(537, "class", "v-btn v-btn-danger");
            builder.AddAttribute(538, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveFrom(cr.c, cr.u)));
            builder.AddMarkupContent(540, "Usuń z grupy");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // Both conditions are needed: OpenGroupManager sets groupManager only after loading, and
        // GroupsSaved reloads the list the dialog is given.
        if (groupManager && chats != null)
        {
            builder.OpenComponent<AdminGroupMembersDialog>(541);
            builder.AddComponentParameter(542, "Chats", chats);
            builder.AddComponentParameter(543, "CompanyId", Panel.CompanyId);
            builder.AddComponentParameter(544, "OnClose", EventCallback.Factory.Create(this, () => groupManager = false));
            // After the dialog saves, GroupsSaved shows its message and reloads chats so the
            // drawer and dialog see new memberships.
            builder.AddComponentParameter(545, "OnDone", EventCallback.Factory.Create<string>(this, GroupsSaved));
            builder.CloseComponent();
        }

        if (editorOpen)
        {
            builder.OpenComponent<UserEditorDialog>(546);
            // editing is null for the add button and the row's user for edit.
            builder.AddComponentParameter(547, "User", editing);
            builder.AddComponentParameter(548, "DefaultCompanyId", Panel.CompanyId);
            builder.AddComponentParameter(549, "OnClose", EventCallback.Factory.Create(this, () => editorOpen = false));
            builder.AddComponentParameter(550, "OnSaved", EventCallback.Factory.Create<string>(this, t => Panel.Toast(t)));
            // The editor can ask for a password reset, which leads into the same
            // temporary-password dialog as the row menu.
            builder.AddComponentParameter(551, "OnResetPassword", EventCallback.Factory.Create<SytaraUser>(this, ResetPassword));
            builder.CloseComponent();
        }

        if (confirmDeactivate is { } cu)
        {
            builder.OpenElement(552, "div");
            builder.AddAttribute(553, "class", "v-modal-backdrop");
            builder.AddAttribute(554, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => confirmDeactivate = null));
            builder.OpenElement(556, "div");
            builder.AddAttribute(557, "class", "v-modal adm-dialog");
            builder.AddAttribute(558, "role", "alertdialog");
            builder.AddAttribute(559, "aria-modal", "true");
            builder.AddEventStopPropagationAttribute(560, "onclick", true);
            builder.AddMarkupContent(562, "<h2>Dezaktywować konto?</h2>");
            builder.OpenElement(563, "p");
            builder.OpenElement(565, "strong");
            builder.AddContent(567, cu.DisplayName);
            builder.CloseElement();
            builder.AddMarkupContent(568, " zostanie wylogowany(a) ze wszystkich urządzeń i usunięty(a) ze wszystkich grup i kanałów. W czatach pojawi się komunikat systemowy.");
            builder.CloseElement();
            builder.OpenElement(570, "div");
            builder.AddAttribute(571, "class", "adm-dialog-foot");
            builder.OpenElement(573, "button");
            builder.AddAttribute(574, "class", "v-btn v-btn-ghost");
            builder.AddAttribute(575, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => confirmDeactivate = null));
            builder.AddContent(577, "Anuluj");
            builder.CloseElement();
            builder.OpenElement(579, "button");
            builder.AddAttribute(580, "class", "v-btn v-btn-danger");
            // Deactivate clears confirmDeactivate first, so the dialog closes before the call
            // finishes.
            builder.AddAttribute(581, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Deactivate(cu)));
            builder.AddContent(583, "Dezaktywuj");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        if (tempPassword != null)
        {
            // Unlike the other dialogs, this backdrop has no click handler, so the password stays
            // on screen until "Gotowe" clears it.
            builder.OpenElement(584, "div");
            builder.AddAttribute(585, "class", "v-modal-backdrop");
            builder.OpenElement(587, "div");
            builder.AddAttribute(588, "class", "v-modal adm-dialog");
            builder.AddAttribute(589, "role", "dialog");
            builder.AddAttribute(590, "aria-modal", "true");
            builder.AddMarkupContent(592, "<h2>Hasło tymczasowe</h2>");
            builder.OpenElement(593, "p");
            builder.AddMarkupContent(595, "Przekaż je użytkownikowi ");
            builder.OpenElement(596, "strong");
            builder.AddContent(598, tempFor);
            builder.CloseElement();
            builder.AddMarkupContent(599, ". Hasło jest widoczne tylko teraz – przy pierwszym logowaniu trzeba je zmienić.");
            builder.CloseElement();
            // The login line is shown only when the user has a username.
            if (tempLogin != null)
            {
                builder.OpenElement(600, "p");
                builder.AddAttribute(601, "class", "muted");
                builder.AddContent(603, "Login: ");
                builder.OpenElement(604, "code");
                builder.AddContent(606, tempLogin);
                builder.CloseElement();
                builder.AddContent(607, " lub numer telefonu");
                builder.CloseElement();
            }
            builder.OpenElement(608, "div");
            builder.AddAttribute(609, "class", "adm-secret");
            builder.OpenElement(611, "code");
            builder.AddContent(613, tempPassword);
            builder.CloseElement();
            builder.OpenElement(614, "button");
            builder.AddAttribute(615, "class", "v-btn v-btn-ghost sm");
            builder.AddAttribute(616, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CopyTemp));
            AddIcon(builder, 618, "copy", 16);
            builder.AddContent(621, " Kopiuj");
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(623, "div");
            builder.AddAttribute(624, "class", "adm-dialog-foot");
            builder.OpenElement(626, "button");
            builder.AddAttribute(627, "class", "v-btn v-btn-primary");
            builder.AddAttribute(628, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => tempPassword = null));
            builder.AddContent(630, "Gotowe");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Uses seq, seq+1 and seq+2, so callers leave at least three numbers per icon.
    /// </summary>
    private static void AddIcon(RenderTreeBuilder builder, int seq, string name, int size)
    {
        builder.OpenComponent<Icon>(seq);
        builder.AddComponentParameter(seq + 1, "Name", name);
        builder.AddComponentParameter(seq + 2, "Size", size);
        builder.CloseComponent();
    }

    /// <summary>
    /// Uses seq through seq+5; callers space filters seven apart. The Action passed in sets the
    /// field, and the callback bound to this component triggers the re-render.
    /// </summary>
    private void AddFilter(RenderTreeBuilder builder, int seq, string label, IReadOnlyList<VSelect.Opt> options, string value, Action<string> changed)
    {
        builder.OpenComponent<VSelect>(seq);
        builder.AddComponentParameter(seq + 1, "Class", "compact");
        builder.AddComponentParameter(seq + 2, "AriaLabel", label);
        builder.AddComponentParameter(seq + 3, "Options", options);
        builder.AddComponentParameter(seq + 4, "Value", value);
        builder.AddComponentParameter(seq + 5, "ValueChanged", EventCallback.Factory.Create<string>(this, changed));
        builder.CloseComponent();
    }

    /// <summary>
    /// Uses seq through seq+6; callers space bulk selects eight apart.
    /// </summary>
    private void AddBulkSelect(RenderTreeBuilder builder, int seq, string label, IReadOnlyList<VSelect.Opt> options, Func<string, Task> changed)
    {
        builder.OpenComponent<VSelect>(seq);
        builder.AddComponentParameter(seq + 1, "Class", "dark compact");
        builder.AddComponentParameter(seq + 2, "AriaLabel", label);
        builder.AddComponentParameter(seq + 3, "Placeholder", label + "…");
        // Value is null on every render, so the bound value never keeps the last choice and the
        // control stays ready for the next action.
        builder.AddComponentParameter(seq + 4, "Value", null);
        builder.AddComponentParameter(seq + 5, "Options", options);
        builder.AddComponentParameter(seq + 6, "ValueChanged", EventCallback.Factory.Create<string>(this, changed));
        builder.CloseComponent();
    }

    /// <summary>
    /// Subscribes to the panel's company-change event; Dispose removes the handler so a disposed
    /// component is not called.
    /// </summary>
    protected override void OnInitialized() => Panel.CompanyChanged += OnCompany;
    /// <summary>
    /// Resets paging and selection so ids from the previous company do not stay selected.
    /// InvokeAsync is used because the event may be raised outside the component's render context.
    /// </summary>
    private void OnCompany() { page = 0; selected.Clear(); InvokeAsync(StateHasChanged); }
    public void Dispose() => Panel.CompanyChanged -= OnCompany;

    private async Task OpenDrawer(SytaraUser u)
    {
        // Clears the add form and any open row menu before loading, so a previous user's choice is
        // not applied to this one.
        drawerUser = u; addChatId = ""; addRotate = false; menuFor = null;
        await LoadChats();
    }

    /// <summary>
    /// Also clears a pending removal confirmation tied to the drawer.
    /// </summary>
    private void CloseDrawer() { drawerUser = null; confirmRemove = null; }

    /// <summary>
    /// Loads chats first and only then sets the flag, so the dialog never opens with a null list.
    /// </summary>
    private async Task OpenGroupManager()
    {
        menuFor = null;
        await LoadChats();
        groupManager = true;
    }

    private async Task GroupsSaved(string msg)
    {
        Panel.Toast(msg);
        await LoadChats();
    }

    /// <summary>
    /// Replaces the shared chat list used by the drawer and the group dialog. On failure it shows
    /// an error toast and keeps the previous list, or sets an empty one if none was loaded, so the
    /// UI leaves the loading state.
    /// </summary>
    private async Task LoadChats()
    {
        try { chats = (await Panel.Api.AdminListChatsDetailedAsync()).ToList(); }
        catch (Exception ex) { Panel.Toast("Nie udało się wczytać grup: " + ex.Message, true); chats ??= new(); }
        // Renders at once so the new list appears even when this is called in the middle of a
        // longer handler.
        StateHasChanged();
    }

    /// <summary>
    /// Adds the drawer's user to the chosen group; with rotation on, the user also leaves the other
    /// groups of their company.
    /// </summary>
    private async Task AddToGroup(SytaraUser u)
    {
        // Looks up the target in the loaded list; if the selected id is no longer present, nothing
        // happens.
        var target = chats?.FirstOrDefault(s => s.Chat.Id == addChatId);
        if (target == null) return;
        // The finally block below makes sure the busy flag is cleared even when a call throws.
        drawerBusy = true;
        try
        {
            if (addRotate)
            {
                // rotacja – usuwa z grup tej samej firmy,
                // ustalając dostęp do historii w grupie docelowej.
                var sources = (chats ?? new()).Where(s => s.Chat.Id != target.Chat.Id
                    && s.Chat.MemberIds.Contains(u.Id)
                    && (u.CompanyId == null || s.CompanyId == u.CompanyId)).ToList();
                // With nothing to leave, rotation is a plain add.
                if (sources.Count == 0)
                {
                    await Panel.Run(() => Panel.Api.AdminAddMembersAsync(target.Chat.Id, new[] { u.Id }, addAccess),
                        "Dodano do „" + target.Chat.Title + "”");
                }
                else
                {
                    // first marks the single move call; moved records whether it succeeded.
                    bool first = true, moved = false;
                    foreach (var s in sources)
                    {
                        // The first source is handled by one move call that puts the user into the
                        // target with the chosen history access; each later source needs only
                        // removal, since the user is already in the target.
                        if (first) moved = await Panel.Run(() => Panel.Api.MoveMembersAsync(s.Chat.Id, target.Chat.Id, new[] { u.Id }, addAccess, true));
                        else await Panel.Run(() => Panel.Api.AdminRemoveMemberAsync(s.Chat.Id, u.Id));
                        // If the move failed, the loop stops before any removal, so the user is
                        // not taken out of groups without having joined the target. The results of
                        // later removals do not stop the loop.
                        if (!moved) break;
                        first = false;
                    }
                    // The count is that of source groups, e.g. 2 for A and B, not of calls that
                    // succeeded.
                    if (moved) Panel.Toast($"{u.DisplayName}: przeniesiono do „{target.Chat.Title}” (usunięto z {sources.Count} grup)");
                }
            }
            else
                await Panel.Run(() => Panel.Api.AdminAddMembersAsync(target.Chat.Id, new[] { u.Id }, addAccess),
                    "Dodano do „" + target.Chat.Title + "” · historia: " + addAccess.Label());
            // Clears the selection and reloads so the target now appears among memberships and is
            // gone from the add list.
            addChatId = "";
            await LoadChats();
        }
        finally { drawerBusy = false; }
    }

    private async Task RemoveFrom(Chat c, SytaraUser u)
    {
        // Closes the confirmation before the call so it cannot be confirmed twice.
        confirmRemove = null;
        drawerBusy = true;
        // Reloads only on success; on failure the list keeps showing the membership.
        if (await Panel.Run(() => Panel.Api.AdminRemoveMemberAsync(c.Id, u.Id), "Usunięto z „" + c.Title + "” – dostęp odebrany"))
            await LoadChats();
        drawerBusy = false;
    }

    /// <summary>
    /// admin is the desired new state, passed as the inverse of the row's current flag.
    /// </summary>
    private async Task ToggleAdmin(Chat c, SytaraUser u, bool admin)
    {
        drawerBusy = true;
        if (await Panel.Run(() => Panel.Api.AdminSetMemberAdminAsync(c.Id, u.Id, admin),
            admin ? "Nadano uprawnienia administratora grupy" : "Odebrano uprawnienia administratora grupy"))
            await LoadChats();
        drawerBusy = false;
    }

    private void ResetPage() => page = 0;

    /// <summary>
    /// HashSet.Remove returns false when the id was absent, which then adds it, so one call flips
    /// membership.
    /// </summary>
    private void Toggle(string id) { if (!selected.Remove(id)) selected.Add(id); }
    /// <summary>
    /// Uses the same page rows and self exclusion as AllOnPageSelected: if all are selected they
    /// are removed, otherwise the missing ones are added; selections on other pages are kept.
    /// </summary>
    private void TogglePage()
    {
        var ids = PageItems.Where(u => u.Id != MeId).Select(u => u.Id).ToList();
        if (AllOnPageSelected) foreach (var id in ids) selected.Remove(id);
        else foreach (var id in ids) selected.Add(id);
    }

    private void OpenEditor(SytaraUser? u) { editing = u; editorOpen = true; }

    /// <summary>
    /// Goes through the chat service rather than Panel.Api.
    /// </summary>
    private async Task Deactivate(SytaraUser u)
    {
        confirmDeactivate = null;
        await Panel.Run(() => Chat.DeactivateUserAsync(u.Id), "Dezaktywowano: " + u.DisplayName);
    }

    private async Task SignOutEverywhere(SytaraUser u)
        => await Panel.Run(() => Chat.AdminRevokeAllSessionsAsync(u.Id),
            "Wylogowano ze wszystkich urządzeń: " + u.DisplayName);

    /// <summary>
    /// Restores an inactive account via the admin API; it is offered only on inactive rows that are
    /// not the signed-in user.
    /// </summary>
    private async Task Reactivate(SytaraUser u)
        => await Panel.Run(() => Panel.Api.AdminReactivateUserAsync(u.Id), "Przywrócono konto: " + u.DisplayName);

    private async Task BulkDeactivate()
    {
        // Keeps only known, active users other than self; unknown ids give null and are skipped.
        // Calls run one by one, and the toast counts successes.
        var ids = selected.Where(id => id != MeId && (Chat.GetUser(id)?.IsActive ?? false)).ToList();
        int ok = 0;
        foreach (var id in ids) if (await Panel.Run(() => Chat.DeactivateUserAsync(id))) ok++;
        selected.Clear(); Panel.Toast($"Dezaktywowano kont: {ok}");
    }

    private async Task BulkReactivate()
    {
        // Comparing the nullable flag to false skips unknown ids as well as users that are already
        // active.
        var ids = selected.Where(id => Chat.GetUser(id)?.IsActive == false).ToList();
        int ok = 0;
        foreach (var id in ids) if (await Panel.Run(() => Panel.Api.AdminReactivateUserAsync(id))) ok++;
        selected.Clear(); Panel.Toast($"Przywrócono kont: {ok}");
    }

    /// <summary>
    /// Asks the chat service for a new temporary password and, if one comes back, shows it in the
    /// password dialog.
    /// </summary>
    private async Task ResetPassword(SytaraUser u)
    {
        string? pwd = null;
        // pwd is set inside the lambda; the dialog opens only when Run reports success and a
        // password was returned. The username is looked up again from the service, not taken from
        // the passed object.
        if (await Panel.Run(async () => { pwd = await Chat.ResetUserPasswordAsync(u.Id); }) && pwd != null)
        { tempPassword = pwd; tempFor = u.DisplayName; tempLogin = Chat.GetUser(u.Id)?.Username; StateHasChanged(); }
    }

    /// <summary>
    /// Returns Run's task directly; the menu item calling this exists only when Panel.Api is set.
    /// </summary>
    private Task ResetTwoFactor(SytaraUser u)
        => Panel.Run(() => Panel.Api.AdminResetTwoFactorAsync(u.Id), "Zresetowano 2FA: " + u.DisplayName);

    /// <summary>
    /// Copies the temporary password through the browser clipboard API via JS interop.
    /// </summary>
    private async Task CopyTemp()
    {
        // Any failure, such as the clipboard being unavailable, shows an error toast telling the
        // admin to select the password by hand.
        try { await Js.InvokeVoidAsync("navigator.clipboard.writeText", tempPassword); Panel.Toast("Skopiowano hasło"); }
        catch { Panel.Toast("Nie udało się skopiować – zaznacz hasło ręcznie", true); }
    }
}
