/*
 * Renders a modal dialog in which an administrator edits the member list of one group chat. The
 * administrator picks a group, or has it fixed by the caller, narrows candidate users by company,
 * membership view and text search, and ticks checkboxes. The pending selection lives in the `want`
 * set, which is seeded from the chosen chat's MemberIds. Added and Removed are recomputed from
 * that set on every render. Save sends additions in one call and removals one at a time through
 * ApiChatService, reports a summary through OnDone, then closes through OnClose.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Sytara.Shared;
using Sytara.Shared.Contracts;
using Sytara.UI.Services;

namespace Sytara.UI.Components;

public class AdminGroupMembersDialog : ComponentBase
{
    /// <summary>
    /// Supplies Users and Companies for the filters and list. Save only works when this is an
    /// ApiChatService.
    /// </summary>
    [Inject] private IChatService Svc { get; set; } = default!;
    /// <summary>
    /// Current is found here by Id, so a chatId not present in this list leaves Current null and
    /// the dialog shows the "choose a group" state.
    /// </summary>
    [Parameter, EditorRequired] public IReadOnlyList<AdminChatSummary> Chats { get; set; } = Array.Empty<AdminChatSummary>();
    /// <summary>Firma, z której otwarto okno – startowy filtr.</summary>
    [Parameter] public string? CompanyId { get; set; }
    /// <summary>Z grupy: blokada wyboru, od razu załadowany skład.</summary>
    [Parameter] public string? FixedChatId { get; set; }
    /// <summary>
    /// Invoked on a backdrop click, on the cancel button, and after a successful save.
    /// </summary>
    [Parameter] public EventCallback OnClose { get; set; }
    /// <summary>
    /// Receives the human-readable summary built in Save.
    /// </summary>
    [Parameter] public EventCallback<string> OnDone { get; set; }

    /// <summary>
    /// busy disables the save button while Save runs. init makes OnParametersSet initialise the
    /// state only once.
    /// </summary>
    private bool busy, init;
    /// <summary>
    /// An empty string means "nothing chosen" for each of these: no group, all companies, all users
    /// (view), and no search text. The view is "", "in" or "out".
    /// </summary>
    private string chatId = "", company = "", view = "", q = "";
    private string? error;
    /// <summary>
    /// Passed only to AdminAddMembersAsync, so it affects newly added people and is edited only
    /// while additions are pending.
    /// </summary>
    private HistoryAccess access = HistoryAccess.All;
    /// <summary>
    /// The desired final member set. Checkboxes read and write it directly.
    /// </summary>
    private readonly HashSet<string> want = new();

    /// <summary>
    /// Does a linear search on every access, and renders read it many times. Keep Chats reasonably
    /// small or cache it if that changes.
    /// </summary>
    private AdminChatSummary? Current => Chats.FirstOrDefault(s => s.Chat.Id == chatId);

    // -- pochodne --
    private List<string> Added => Current is null ? [] : want.Where(id => !Current.Chat.MemberIds.Contains(id)).ToList();
    private List<string> Removed => Current is null ? [] : Current.Chat.MemberIds.Where(id => !want.Contains(id)).ToList();

    /// <summary>
    /// Shared chats (null CompanyId) stay listed under every company filter. The label is the title
    /// plus the company name, or the shared label when there is none.
    /// </summary>
    private IReadOnlyList<VSelect.Opt> GroupOptions => new[] { new VSelect.Opt("", "— wybierz grupę —") }
        .Concat(Chats.Where(s => company == "" || s.CompanyId == company || s.CompanyId == null)
            .OrderBy(s => s.Chat.Title).Select(s => new VSelect.Opt(s.Chat.Id, s.Chat.Title + " · " + (s.CompanyName ?? "wspólna")))).ToList();

    private IReadOnlyList<VSelect.Opt> CompanyOptions => new[] { new VSelect.Opt("", "Wszystkie firmy") }
        .Concat(Svc.Companies.Select(co => new VSelect.Opt(co.Id, co.Name, co.Color))).ToList();

    /// <summary>
    /// These values must match the "in" and "out" checks in Candidates.
    /// </summary>
    private static readonly IReadOnlyList<VSelect.Opt> ViewOptions = new[]
    {
        new VSelect.Opt("", "Wszyscy"), new VSelect.Opt("in", "Tylko członkowie"), new VSelect.Opt("out", "Spoza grupy"),
    };

    /// <summary>
    /// Blazor calls this on every parent re-render. The init guard keeps the user's edits from
    /// being wiped. The company filter falls back to the fixed chat's own company when the caller
    /// gave none.
    /// </summary>
    protected override void OnParametersSet()
    {
        if (init) return;
        init = true;
        chatId = FixedChatId ?? "";
        company = CompanyId ?? Current?.CompanyId ?? "";
        Reset();
    }

    /// <summary>
    /// Discards all pending edits and errors, then reseeds `want` from the current group. It is
    /// also used when the group selection changes.
    /// </summary>
    private void Reset()
    {
        want.Clear();
        error = null;
        if (Current is not null) want.UnionWith(Current.Chat.MemberIds);
    }

    /// <summary>
    /// Fallback for users whose CompanyName is not filled in.
    /// </summary>
    private string? CoName(string? id) => id is null ? null : Svc.Companies.FirstOrDefault(c => c.Id == id)?.Name;

    /// <summary>
    /// Inactive users appear only if they are already members, so they can still be removed. "in"
    /// tests the pending set, but "out" tests real membership, so a ticked non-member still shows
    /// under "out". The search matches name or department, case-insensitively. Ordering puts
    /// current members first, because false sorts before true, then sorts by name.
    /// </summary>
    private IEnumerable<SytaraUser> Candidates => Current is null ? Array.Empty<SytaraUser>() : Svc.Users
        .Where(u => (u.IsActive || Current.Chat.MemberIds.Contains(u.Id))
            && (company == "" || u.CompanyId == company)
            && (view == "" || (view == "in" ? want.Contains(u.Id) : !Current.Chat.MemberIds.Contains(u.Id)))
            && (string.IsNullOrWhiteSpace(q) || u.DisplayName.Contains(q, StringComparison.OrdinalIgnoreCase)
                || u.Department?.Contains(q, StringComparison.OrdinalIgnoreCase) == true))
        .OrderBy(u => !Current.Chat.MemberIds.Contains(u.Id)).ThenBy(u => u.DisplayName);

    /// <summary>
    /// Remove returns false when the id was absent, in which case the id is added instead.
    /// </summary>
    private void Toggle(string id) { if (!want.Remove(id)) want.Add(id); }

    /// <summary>
    /// Acts only on the visible list. If every visible user is already chosen they are all
    /// deselected, otherwise all are selected. Selections of users hidden by filters are left
    /// untouched.
    /// </summary>
    private void ToggleAll(List<SytaraUser> list)
    {
        if (list.All(u => want.Contains(u.Id))) want.ExceptWith(list.Select(u => u.Id));
        else want.UnionWith(list.Select(u => u.Id));
    }

    private async Task Save()
    {
        // Sets an error instead of throwing when the service cannot perform admin calls or no
        // group is selected.
        if (Svc is not ApiChatService api || Current is not { } cur) { error = "Wymaga backendu API."; return; }
        var add = Added;
        var rem = Removed;
        // Refuses a change that would empty the group. Example: members {a,b}, want {} gives
        // rem.Count 2 == 2 and add.Count 0, so it returns the error. A group that already has zero
        // members skips this check.
        if (cur.Chat.MemberIds.Count > 0 && rem.Count == cur.Chat.MemberIds.Count && add.Count == 0)
        {
            error = "Grupa nie może zostać pusta – usuń ją w sekcji Grupy.";
            return;
        }
        busy = true; error = null;
        try
        {
            // Additions go first in one call. If that call throws, the outer catch shows the
            // error, no removals are attempted, and the dialog stays open.
            if (add.Count > 0) await api.AdminAddMembersAsync(cur.Chat.Id, add, access);
            var failed = 0;
            // Each removal is independent. An AdminOperationException only increments failed and
            // the loop continues, while other exception types propagate out of Save.
            foreach (var id in rem)
                try { await api.AdminRemoveMemberAsync(cur.Chat.Id, id); } catch (AdminOperationException) { failed++; }
            // Reports removals that actually succeeded: rem.Count minus failed. The error count is
            // appended only when nonzero.
            await OnDone.InvokeAsync($"„{cur.Chat.Title}”: dodano {add.Count}, usunięto {rem.Count - failed}" +
                (failed > 0 ? $", błędy: {failed}" : ""));
            await OnClose.InvokeAsync();
        }
        catch (AdminOperationException ex) { error = ex.Message; }
        finally { busy = false; }
    }

    /// <summary>
    /// Builds the markup by hand. The sequence numbers are fixed per source position and the diff
    /// relies on them, so new entries need new unique constants rather than renumbering.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        // Read once so the whole render uses the same group even though Current is recomputed on
        // each access.
        var current = Current;

        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "v-modal-backdrop");
        // Clicking the backdrop closes the dialog. The stopPropagation on the inner div keeps
        // clicks inside from reaching this handler.
        b.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnClose.InvokeAsync()));

        b.OpenElement(3, "div");
        b.AddAttribute(4, "class", "v-modal adm-dialog wide gm-dlg");
        b.AddAttribute(5, "role", "dialog");
        b.AddAttribute(6, "aria-modal", "true");
        b.AddAttribute(7, "aria-label", "Członkowie grupy");
        b.AddEventStopPropagationAttribute(8, "onclick", true);

        b.OpenElement(9, "h2");
        b.AddContent(10, current is not null ? "Członkowie „" + current.Chat.Title + "”" : "Członkostwo w grupach");
        b.CloseElement();
        b.AddMarkupContent(11, "\n");
        b.AddMarkupContent(12, "<p class=\"muted\">Zaznacz osoby, które mają należeć do grupy. Dodanie ogłaszamy w grupie, usunięcie odbywa się po cichu.</p>\n");

        // filtry
        b.OpenElement(13, "div");
        b.AddAttribute(14, "class", "gm-filters");
        // The group picker is hidden when the caller fixed the group.
        if (FixedChatId is null)
        {
            b.OpenComponent<VSelect>(15);
            b.AddComponentParameter(16, "Icon", "users");
            b.AddComponentParameter(17, "AriaLabel", "Grupa");
            b.AddComponentParameter(18, "Class", "gm-grow");
            b.AddComponentParameter(19, "Options", GroupOptions);
            b.AddComponentParameter(20, "Value", chatId);
            // Switching groups calls Reset so pending edits of the previous group are not applied
            // to the new one.
            b.AddComponentParameter(21, "ValueChanged", EventCallback.Factory.Create<string>(this, v => { chatId = v; Reset(); }));
            b.CloseComponent();
        }
        b.OpenComponent<VSelect>(22);
        b.AddComponentParameter(23, "Icon", "building");
        b.AddComponentParameter(24, "AriaLabel", "Firma");
        b.AddComponentParameter(25, "Options", CompanyOptions);
        b.AddComponentParameter(26, "Value", company);
        // Changing the company filter does not touch `want`, so edits on now-hidden users still
        // count in Added and Removed.
        b.AddComponentParameter(27, "ValueChanged", EventCallback.Factory.Create<string>(this, v => company = v));
        b.CloseComponent();
        b.AddMarkupContent(28, "\n");
        b.OpenComponent<VSelect>(29);
        b.AddComponentParameter(30, "Icon", "filter");
        b.AddComponentParameter(31, "AriaLabel", "Widok");
        b.AddComponentParameter(32, "Options", ViewOptions);
        b.AddComponentParameter(33, "Value", view);
        b.AddComponentParameter(34, "ValueChanged", EventCallback.Factory.Create<string>(this, v => view = v));
        b.CloseComponent();
        b.CloseElement();
        b.AddMarkupContent(35, "\n");

        // wyszukiwarka
        b.OpenElement(36, "div");
        b.AddAttribute(37, "class", "adm-search gm-search");
        b.OpenComponent<Icon>(38);
        b.AddComponentParameter(39, "Name", "search");
        b.AddComponentParameter(40, "Size", 16);
        b.CloseComponent();
        b.OpenElement(41, "input");
        b.AddAttribute(42, "placeholder", "Szukaj: nazwisko, dział");
        b.AddAttribute(43, "aria-label", "Szukaj");
        b.AddAttribute(44, "value", BindConverter.FormatValue(q));
        // Binds on every keystroke ("oninput"), so Candidates is re-filtered as the user types.
        b.AddAttribute(45, "oninput", EventCallback.Factory.CreateBinder(this, v => q = v!, q));
        // Tells the renderer that the event updates "value", so it does not overwrite the input
        // while the user edits.
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.CloseElement();

        if (current is null)
        {
            b.AddMarkupContent(46, "<p class=\"muted gm-empty\">Wybierz grupę, aby zarządzać jej członkami.</p>");
        }
        else
        {
            // Materialised once per render. The select-all handler captures exactly this visible
            // list.
            var list = Candidates.ToList();
            var added = Added.Count;
            var removed = Removed.Count;

            b.OpenElement(47, "div");
            b.AddAttribute(48, "class", "gm-bar");
            b.OpenElement(49, "label");
            b.AddAttribute(50, "class", "chk-line");
            b.OpenElement(51, "input");
            b.AddAttribute(52, "type", "checkbox");
            // Unchecked for an empty list, since All would otherwise return true for no items.
            b.AddAttribute(53, "checked", list.Count > 0 && list.All(u => want.Contains(u.Id)));
            b.AddAttribute(54, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => ToggleAll(list)));
            b.CloseElement();
            b.AddContent(55, " Zaznacz widoczne (");
            b.AddContent(56, list.Count);
            b.AddContent(57, ")");
            b.CloseElement();
            b.AddMarkupContent(58, "\n");
            b.OpenElement(59, "span");
            b.AddAttribute(60, "class", "gm-diff");
            if (added > 0)
            {
                b.OpenElement(61, "span");
                b.AddAttribute(62, "class", "pill ok");
                b.AddContent(63, "+");
                b.AddContent(64, added);
                b.CloseElement();
            }
            if (removed > 0)
            {
                b.OpenElement(65, "span");
                b.AddAttribute(66, "class", "pill off");
                b.AddContent(67, "−");
                b.AddContent(68, removed);
                b.CloseElement();
            }
            b.CloseElement();
            b.CloseElement();
            b.AddMarkupContent(69, "\n");

            // lista osób
            b.OpenElement(70, "div");
            b.AddAttribute(71, "class", "pick-list gm-list");
            if (list.Count == 0)
                b.AddMarkupContent(72, "<p class=\"muted\" style=\"padding:12px\">Brak osób dla wybranych filtrów.</p>");
            foreach (var u in list)
            {
                var chosen = want.Contains(u.Id);
                var member = current.Chat.MemberIds.Contains(u.Id);

                b.OpenElement(73, "label");
                // Marks rows whose pending state differs from real membership.
                b.AddAttribute(74, "class", "pick-row " + (chosen != member ? "chg" : ""));
                // Keys rows by user id so checkbox elements keep their identity when filters
                // reorder or hide rows.
                b.SetKey(u.Id);
                b.OpenElement(75, "input");
                b.AddAttribute(76, "type", "checkbox");
                b.AddAttribute(77, "checked", chosen);
                b.AddAttribute(78, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => Toggle(u.Id)));
                b.CloseElement();
                b.AddMarkupContent(79, "\n");
                b.OpenComponent<Avatar>(80);
                b.AddComponentParameter(81, "User", u);
                b.AddComponentParameter(82, "Size", 30);
                b.CloseComponent();
                b.AddMarkupContent(83, "\n");
                b.OpenElement(84, "span");
                b.AddAttribute(85, "class", "mem-t");
                b.OpenElement(86, "strong");
                b.AddContent(87, u.DisplayName);
                b.CloseElement();
                b.OpenElement(88, "small");
                // Joins company, department and a group-admin tag with a separator, skipping null
                // or empty parts.
                b.AddContent(89, string.Join(" · ", new[]
                {
                    u.CompanyName ?? CoName(u.CompanyId),
                    u.Department,
                    current.Chat.AdminIds.Contains(u.Id) ? "administrator grupy" : null,
                }.Where(x => !string.IsNullOrEmpty(x))));
                b.CloseElement();
                b.CloseElement();
                if (chosen && !member)
                    b.AddMarkupContent(90, "<span class=\"pill ok\">dodaj</span>");
                else if (!chosen && member)
                    b.AddMarkupContent(91, "<span class=\"pill off\">usuń</span>");
                b.CloseElement();
            }
            b.CloseElement();

            // The history-access picker appears only while additions are pending, since only added
            // members receive it.
            if (added > 0)
            {
                b.OpenElement(92, "div");
                b.AddAttribute(93, "class", "dlg-field");
                b.AddMarkupContent(94, "<span>Dostęp do historii dla nowych osób</span>\n");
                b.OpenComponent<AdminHistoryPicker>(95);
                b.AddComponentParameter(96, "Value", access);
                b.AddComponentParameter(97, "ValueChanged", EventCallback.Factory.Create<HistoryAccess>(this, v => access = v));
                b.CloseComponent();
                b.CloseElement();
            }
        }

        if (error is not null)
        {
            b.OpenElement(98, "div");
            b.AddAttribute(99, "class", "adm-error");
            b.AddAttribute(100, "style", "margin-top:12px");
            b.OpenComponent<Icon>(101);
            b.AddComponentParameter(102, "Name", "info");
            b.AddComponentParameter(103, "Size", 16);
            b.CloseComponent();
            b.AddContent(104, error);
            b.CloseElement();
        }

        // stopka
        b.OpenElement(105, "div");
        b.AddAttribute(106, "class", "adm-dialog-foot");
        b.OpenElement(107, "button");
        b.AddAttribute(108, "class", "v-btn v-btn-ghost");
        b.AddAttribute(109, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnClose.InvokeAsync()));
        b.AddContent(110, "Anuluj");
        b.CloseElement();
        b.AddMarkupContent(111, "\n");
        b.OpenElement(112, "button");
        b.AddAttribute(113, "class", "v-btn v-btn-primary");
        // Disabled during a save, with no group selected, or when `want` equals the current
        // membership.
        b.AddAttribute(114, "disabled", busy || current is null || (Added.Count == 0 && Removed.Count == 0));
        b.AddAttribute(115, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Save));
        b.OpenComponent<Icon>(116);
        b.AddComponentParameter(117, "Name", "check");
        b.AddComponentParameter(118, "Size", 16);
        b.CloseComponent();
        b.AddContent(119, " Zapisz zmiany");
        b.CloseElement();
        b.CloseElement();

        b.CloseElement();
        b.CloseElement();
    }
}
