/*
 * Shows a modal where an admin picks active users to add to a group chat and chooses how much
 * earlier history they will see. The search text and company filter live in fields and are
 * reapplied through Candidates on every render, while checkbox toggles collect user ids in picked.
 * OnParametersSet seeds the filter and preselection once. Save sends the ids and history choice
 * through the API service, then reports a summary via OnDone and closes via OnClose. A backdrop
 * click or the cancel button closes without saving.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Sytara.Shared;
using Sytara.Shared.Contracts;
using Sytara.UI.Services;

namespace Sytara.UI.Components;

/// <summary>Admin: dodaj członków do grupy + wybór zakresu historii.</summary>
public class MemberAddDialog : ComponentBase
{
    /// <summary>
    /// Read on every render for Users and Companies. Save also needs it to be the concrete
    /// ApiChatService.
    /// </summary>
    [Inject] private IChatService Svc { get; set; } = default!;

    /// <summary>
    /// MemberIds marks existing members, Title appears in the heading and the result message, and
    /// CompanyId is a fallback for the initial filter.
    /// </summary>
    [Parameter, EditorRequired] public Chat Chat { get; set; } = default!;
    /// <summary>
    /// Read only on the first parameter set, because of the init guard.
    /// </summary>
    [Parameter] public string? CompanyId { get; set; }
    [Parameter] public IEnumerable<string>? Preselected { get; set; }
    [Parameter] public EventCallback OnClose { get; set; }
    [Parameter] public EventCallback<string> OnDone { get; set; }

    /// <summary>
    /// Free-text filter. Blank or whitespace-only means no text filtering.
    /// </summary>
    private string q = "";
    /// <summary>
    /// An empty string means all companies, matching the value of the first option in the company
    /// select.
    /// </summary>
    private string company = "";
    /// <summary>
    /// A set, so duplicate ids from Preselected collapse and Toggle can add or remove in one step.
    /// </summary>
    private readonly HashSet<string> picked = new();
    /// <summary>
    /// Starts at Sixty unless the picker changes it.
    /// </summary>
    private HistoryAccess access = HistoryAccess.Sixty;
    /// <summary>
    /// busy disables the add button while Save runs. init makes the seeding in OnParametersSet run
    /// once.
    /// </summary>
    private bool busy, init;
    private string? error;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "v-modal-backdrop");
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnClose.InvokeAsync()));

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "v-modal adm-dialog wide");
        builder.AddAttribute(5, "role", "dialog");
        builder.AddAttribute(6, "aria-modal", "true");
        builder.AddAttribute(7, "aria-label", "Dodaj członków");
        // Stops clicks inside the dialog from bubbling to the backdrop, whose click handler would
        // otherwise close it.
        builder.AddEventStopPropagationAttribute(8, "onclick", true);

        builder.OpenElement(9, "h2");
        builder.AddMarkupContent(10, "Dodaj do „");
        builder.AddContent(11, Chat.Title);
        builder.AddMarkupContent(12, "”");
        builder.CloseElement();
        builder.AddMarkupContent(13, "\r\n        ");
        builder.AddMarkupContent(14, "<p class=\"muted\">Wybierz pracowników i zakres historii, którą zobaczą po dołączeniu.</p>\r\n\r\n        ");

        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "adm-toolbar");
        builder.AddAttribute(17, "style", "margin-top:12px");
        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "adm-search");
        builder.OpenComponent<Icon>(20);
        builder.AddComponentParameter(21, "Name", "search");
        builder.AddComponentParameter(22, "Size", 16);
        builder.CloseComponent();
        builder.OpenElement(23, "input");
        builder.AddAttribute(24, "placeholder", "Szukaj: nazwisko, dział");
        builder.AddAttribute(25, "aria-label", "Szukaj");
        builder.AddAttribute(26, "value", BindConverter.FormatValue(q));
        // Bound to oninput rather than onchange, so q updates and the list refilters on each
        // keystroke.
        builder.AddAttribute(27, "oninput", EventCallback.Factory.CreateBinder(this, value => q = value, q));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(28, "\r\n            ");

        // Rebuilt each render. The leading entry with an empty id maps to company == "", meaning
        // no company filter.
        IReadOnlyList<VSelect.Opt> options = new[] { new VSelect.Opt("", "Wszystkie firmy", null) }
            .Concat(Svc.Companies.Select(co => new VSelect.Opt(co.Id, co.Name, co.Color)))
            .ToList();
        builder.OpenComponent<VSelect>(29);
        builder.AddComponentParameter(30, "Icon", "building");
        builder.AddComponentParameter(31, "AriaLabel", "Firma");
        builder.AddComponentParameter(32, "Options", options);
        builder.AddComponentParameter(33, "Value", company);
        builder.AddComponentParameter(34, "ValueChanged", EventCallback.Factory.Create<string>(this, value => company = value));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(35, "\r\n        ");

        builder.OpenElement(36, "div");
        builder.AddAttribute(37, "class", "pick-list");
        // Candidates is a deferred query, so Any and the foreach below each run the filter again
        // against Svc.Users.
        if (!Candidates.Any())
            builder.AddMarkupContent(38, "<p class=\"muted\" style=\"padding:12px\">Brak osób do dodania.</p>");
        foreach (var u in Candidates)
        {
            // Existing members stay listed but are disabled, shown checked and sorted after
            // everyone else.
            var isMember = Chat.MemberIds.Contains(u.Id);
            builder.OpenElement(39, "label");
            builder.AddAttribute(40, "class", "pick-row " + (isMember ? "dis" : ""));
            // Keys each row by user id, so when filtering reorders rows Blazor keeps each checkbox
            // tied to the same user.
            builder.SetKey(u.Id);
            builder.OpenElement(41, "input");
            builder.AddAttribute(42, "type", "checkbox");
            builder.AddAttribute(43, "disabled", isMember);
            // A member always shows checked even though it is never in picked, which is why the
            // add count leaves members out.
            builder.AddAttribute(44, "checked", isMember || picked.Contains(u.Id));
            builder.AddAttribute(45, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => Toggle(u.Id)));
            builder.CloseElement();
            builder.AddMarkupContent(46, "\r\n                    ");
            builder.OpenComponent<Avatar>(47);
            builder.AddComponentParameter(48, "User", u);
            builder.AddComponentParameter(49, "Size", 30);
            builder.CloseComponent();
            builder.AddMarkupContent(50, "\r\n                    ");
            builder.OpenElement(51, "span");
            builder.AddAttribute(52, "class", "mem-t");
            builder.OpenElement(53, "strong");
            builder.AddContent(54, u.DisplayName);
            builder.CloseElement();
            builder.OpenElement(55, "small");
            // Joins only the non-empty parts. For a user with CompanyName null, a CompanyId found
            // in Companies and no Department, this gives the looked-up company name, " · ", then
            // "już w grupie" if they are already a member.
            builder.AddContent(56, string.Join(" · ",
                new[] { u.CompanyName ?? CoName(u.CompanyId), u.Department, isMember ? "już w grupie" : null }
                    .Where(x => !string.IsNullOrEmpty(x))));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(57, "\r\n\r\n        ");

        builder.OpenElement(58, "div");
        builder.AddAttribute(59, "class", "dlg-field");
        builder.AddMarkupContent(60, "<span>Dostęp do historii</span>\r\n            ");
        builder.OpenComponent<AdminHistoryPicker>(61);
        builder.AddComponentParameter(62, "Value", access);
        builder.AddComponentParameter(63, "ValueChanged", EventCallback.Factory.Create<HistoryAccess>(this, value => access = value));
        builder.CloseComponent();
        builder.AddMarkupContent(64, "\r\n            ");
        builder.OpenElement(65, "p");
        builder.AddAttribute(66, "class", "dlg-note");
        // Label() supplies the human-readable range, and None gets its own sentence.
        builder.AddContent(67, access == HistoryAccess.None
            ? "Nowa osoba zobaczy pusty czat – tylko wiadomości od chwili dołączenia."
            : "Nowa osoba zobaczy wiadomości z zakresu: " + access.Label() + ".");
        builder.CloseElement();
        builder.CloseElement();

        if (error is not null)
        {
            builder.OpenElement(68, "div");
            builder.AddAttribute(69, "class", "adm-error");
            builder.AddAttribute(70, "style", "margin-top:12px");
            builder.OpenComponent<Icon>(71);
            builder.AddComponentParameter(72, "Name", "info");
            builder.AddComponentParameter(73, "Size", 16);
            builder.CloseComponent();
            builder.AddContent(74, error);
            builder.CloseElement();
        }

        builder.OpenElement(75, "div");
        builder.AddAttribute(76, "class", "adm-dialog-foot");
        builder.OpenElement(77, "button");
        builder.AddAttribute(78, "class", "v-btn v-btn-ghost");
        builder.AddAttribute(79, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnClose.InvokeAsync()));
        builder.AddContent(80, "Anuluj");
        builder.CloseElement();
        builder.AddMarkupContent(81, "\r\n            ");
        builder.OpenElement(82, "button");
        builder.AddAttribute(83, "class", "v-btn v-btn-primary");
        // Nothing can be submitted with an empty selection or while a save is in flight.
        builder.AddAttribute(84, "disabled", picked.Count == 0 || busy);
        builder.AddAttribute(85, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Save));
        builder.OpenComponent<Icon>(86);
        builder.AddComponentParameter(87, "Name", "user-plus");
        builder.AddComponentParameter(88, "Size", 16);
        builder.CloseComponent();
        builder.AddContent(89, " Dodaj (");
        builder.AddContent(90, picked.Count);
        builder.AddContent(91, ")");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    protected override void OnParametersSet()
    {
        // Later parameter updates from the parent do not reset the user's company choice or picks.
        if (init) return;
        init = true;
        // An explicit CompanyId wins, then the chat's own company, and otherwise "" shows all
        // companies.
        company = CompanyId ?? Chat.CompanyId ?? "";
        // Ids that are already members are dropped, so picked holds only users not yet in the
        // chat.
        if (Preselected is not null) picked.UnionWith(Preselected.Where(id => !Chat.MemberIds.Contains(id)));
    }

    /// <summary>
    /// Returns null for a null id or an id not found in Companies, and the join in the row subtitle
    /// then skips it.
    /// </summary>
    private string? CoName(string? id) => id is null ? null : Svc.Companies.FirstOrDefault(c => c.Id == id)?.Name;

    /// <summary>
    /// Keeps active users whose company matches exactly (unless the filter is empty) and whose
    /// DisplayName or Department contains q, ignoring case. It orders by membership first, where
    /// false sorts before true so non-members come first, then by name.
    /// </summary>
    private IEnumerable<SytaraUser> Candidates => Svc.Users
        .Where(u => u.IsActive && (company == "" || u.CompanyId == company)
            && (string.IsNullOrWhiteSpace(q) || u.DisplayName.Contains(q, StringComparison.OrdinalIgnoreCase) || (u.Department?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false)))
        .OrderBy(u => Chat.MemberIds.Contains(u.Id)).ThenBy(u => u.DisplayName);

    /// <summary>
    /// Remove returns false when the id was absent, and only then is it added, so one call flips
    /// membership.
    /// </summary>
    private void Toggle(string id) { if (!picked.Remove(id)) picked.Add(id); }

    /// <summary>
    /// Without the API service it only sets an error and sends nothing. Only
    /// AdminOperationException is turned into an on-screen message; other exceptions propagate, and
    /// finally still clears busy. OnDone runs before OnClose, so the parent receives the summary,
    /// which uses picked.Count, for example "Dodano 3 os." for three ids, before the dialog is told
    /// to close.
    /// </summary>
    private async Task Save()
    {
        if (Svc is not ApiChatService api) { error = "Wymaga backendu API."; return; }
        busy = true; error = null;
        try
        {
            await api.AdminAddMembersAsync(Chat.Id, picked, access);
            await OnDone.InvokeAsync($"Dodano {picked.Count} os. do „{Chat.Title}” (historia: {access.Label()})");
            await OnClose.InvokeAsync();
        }
        catch (AdminOperationException ex) { error = ex.Message; }
        finally { busy = false; }
    }
}
