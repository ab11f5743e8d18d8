/*
 * Renders a modal dialog in which an administrator picks a source group and a target group from
 * the supplied chat summaries, ticks members of the source group, chooses history access in the
 * target and whether to remove them from the source, then submits. The selection lives in private
 * fields that the event handlers change; Blazor re-renders after each callback, and
 * BuildRenderTree reads those fields back. OnParametersSet seeds the source group from FromChatId
 * only once. Save sends the selection to the API service's move operation, reports a summary
 * through OnDone and then closes through OnClose. A failure is shown inside the dialog instead.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Sytara.Shared;
using Sytara.Shared.Contracts;
using Sytara.UI.Services;

namespace Sytara.UI.Components;

/// <summary>Widok administratora: rotacja pracowników między grupami (przenoszenie/kopiowanie).</summary>
public class RotateMembersDialog : ComponentBase
{
    /// <summary>
    /// Used to look up users for each row and, in Save, to reach ApiChatService. Any other
    /// implementation can show the dialog but cannot save.
    /// </summary>
    [Inject] private IChatService Svc { get; set; } = null!;

    /// <summary>
    /// The only source of groups. Both selects and the From/To lookups search it by Chat.Id.
    /// </summary>
    [Parameter, EditorRequired] public IReadOnlyList<AdminChatSummary> Chats { get; set; } = Array.Empty<AdminChatSummary>();
    /// <summary>Grupa źródłowa — wstępnie wybrana.</summary>
    [Parameter] public string? FromChatId { get; set; }
    [Parameter] public EventCallback OnClose { get; set; }
    [Parameter] public EventCallback<string> OnDone { get; set; }

    /// <summary>
    /// An empty string means no group is chosen. The submit button stays disabled while fromId or
    /// toId is empty.
    /// </summary>
    private string fromId = "";
    private string toId = "";
    private bool removeFromSource = true;
    /// <summary>
    /// Holds the picked member ids. A set keeps ToggleAll's union free of duplicates, so Count
    /// equals the number of distinct people.
    /// </summary>
    private readonly HashSet<string> picked = new();
    /// <summary>
    /// Starts at the type's default value until AdminHistoryPicker reports a change.
    /// </summary>
    private HistoryAccess access;
    private bool busy;
    /// <summary>
    /// Ensures FromChatId is copied into fromId only on the first parameter set, so later parent
    /// re-renders do not overwrite the admin's choice.
    /// </summary>
    private bool init;
    private string? error;

    /// <summary>
    /// Re-searches Chats on every access. The result is null when the id is empty or absent from
    /// Chats.
    /// </summary>
    private Chat? From => Chats.FirstOrDefault(c => c.Chat.Id == fromId)?.Chat;
    private Chat? To => Chats.FirstOrDefault(c => c.Chat.Id == toId)?.Chat;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "v-modal-backdrop");
        // A click on the backdrop closes the dialog. The inner dialog stops click propagation so
        // that clicks inside it do not reach this handler.
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnClose.InvokeAsync()));

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "v-modal adm-dialog wide");
        builder.AddAttribute(5, "role", "dialog");
        builder.AddAttribute(6, "aria-modal", "true");
        builder.AddAttribute(7, "aria-label", "Rotacja pracowników");
        builder.AddEventStopPropagationAttribute(8, "onclick", true);
        builder.AddMarkupContent(9, "<h2>Rotacja między grupami</h2>\n        ");
        builder.AddMarkupContent(10, "<p class=\"muted\">Przenieś lub skopiuj pracowników z jednej grupy do drugiej.</p>\n\n        ");

        // Wybór grupy źródłowej i docelowej
        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "ued-row");
        builder.AddAttribute(13, "style", "display:grid;grid-template-columns:repeat(auto-fit,minmax(200px,1fr));gap:12px");

        builder.OpenElement(14, "label");
        builder.AddAttribute(15, "class", "dlg-field");
        builder.AddMarkupContent(16, "<span>Grupa źródłowa</span>\n                ");
        builder.OpenElement(17, "select");
        builder.AddAttribute(18, "class", "v-input");
        builder.AddAttribute(19, "value", fromId);
        // Handled by hand rather than with a binder because a new source must also reset dependent
        // state. If the new source equals the current target, the target is cleared, since a group
        // cannot feed itself. Picks are dropped because they were ids from the previous group.
        builder.AddAttribute(20, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
        {
            fromId = e.Value?.ToString() ?? string.Empty;
            if (toId == fromId) toId = "";
            picked.Clear();
        }));
        builder.OpenElement(21, "option");
        builder.AddAttribute(22, "value");
        builder.AddMarkupContent(23, "— wybierz —");
        builder.CloseElement();
        foreach (var summary in Chats)
        {
            builder.OpenElement(24, "option");
            builder.AddAttribute(25, "value", summary.Chat.Id);
            builder.AddContent(26, summary.Chat.Title);
            builder.AddContent(27, " (");
            builder.AddContent(28, summary.Chat.MemberIds.Count);
            builder.AddContent(29, ")");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(30, "\n            ");
        builder.OpenElement(31, "label");
        builder.AddAttribute(32, "class", "dlg-field");
        builder.AddMarkupContent(33, "<span>Grupa docelowa</span>\n                ");
        builder.OpenElement(34, "select");
        builder.AddAttribute(35, "class", "v-input");
        builder.AddAttribute(36, "value", BindConverter.FormatValue(toId));
        // Standard two-way binding: the binder writes the chosen id into toId, and
        // SetUpdatesAttributeName tells the renderer that onchange updates the value attribute.
        builder.AddAttribute(37, "onchange", EventCallback.Factory.CreateBinder(this, value => toId = value!, toId));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(38, "option");
        builder.AddAttribute(39, "value");
        builder.AddMarkupContent(40, "— wybierz —");
        builder.CloseElement();
        // Leaves the current source out of the target list.
        foreach (var summary in Chats.Where(c => c.Chat.Id != fromId))
        {
            builder.OpenElement(41, "option");
            builder.AddAttribute(42, "value", summary.Chat.Id);
            builder.AddContent(43, summary.Chat.Title);
            builder.AddContent(44, summary.CompanyName == null ? "" : " · " + summary.CompanyName);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Lista członków grupy źródłowej
        var from = From;
        if (from != null)
        {
            builder.OpenElement(45, "div");
            builder.AddAttribute(46, "class", "dlg-field");
            builder.OpenElement(47, "span");
            builder.AddAttribute(48, "style", "display:flex;justify-content:space-between");
            builder.AddMarkupContent(49, "Członkowie grupy źródłowej\n                    ");
            builder.OpenElement(50, "button");
            builder.AddAttribute(51, "class", "link-btn");
            builder.AddAttribute(52, "type", "button");
            builder.AddAttribute(53, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleAll));
            // Compares counts only. Picked is emptied whenever the source changes and filled only
            // with that group's ids, so equal counts mean every member is ticked, as long as the
            // member list itself is unchanged.
            builder.AddContent(54, picked.Count == from.MemberIds.Count ? "Odznacz wszystkich" : "Zaznacz wszystkich");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(55, "\n                ");
            builder.OpenElement(56, "div");
            builder.AddAttribute(57, "class", "pick-list");
            foreach (var id in from.MemberIds)
            {
                // GetUser may return null. The row then shows the raw id and no avatar.
                var user = Svc.GetUser(id);
                // Members already in the target stay selectable and are only labelled, because the
                // note replaces their department.
                var inTarget = To?.MemberIds.Contains(id) ?? false;

                builder.OpenElement(58, "label");
                builder.AddAttribute(59, "class", "pick-row");
                // Keying rows by member id keeps each checkbox tied to its member when the list
                // changes between renders.
                builder.SetKey(id);
                builder.OpenElement(60, "input");
                builder.AddAttribute(61, "type", "checkbox");
                builder.AddAttribute(62, "checked", picked.Contains(id));
                // The lambda captures this iteration's id, so each checkbox toggles its own
                // member.
                builder.AddAttribute(63, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => Toggle(id)));
                builder.CloseElement();
                if (user != null)
                {
                    builder.OpenComponent<Avatar>(64);
                    builder.AddComponentParameter(65, "User", user);
                    builder.AddComponentParameter(66, "Size", 30);
                    builder.CloseComponent();
                }
                builder.OpenElement(67, "span");
                builder.AddAttribute(68, "class", "mem-t");
                builder.OpenElement(69, "strong");
                builder.AddContent(70, user?.DisplayName ?? id);
                builder.CloseElement();
                builder.OpenElement(71, "small");
                builder.AddContent(72, inTarget ? "już w grupie docelowej" : user?.Department);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        // Dostęp do historii
        builder.OpenElement(73, "div");
        builder.AddAttribute(74, "class", "dlg-field");
        builder.AddMarkupContent(75, "<span>Dostęp do historii w grupie docelowej</span>\n            ");
        builder.OpenComponent<AdminHistoryPicker>(76);
        builder.AddComponentParameter(77, "Value", access);
        // Writes the picker's value back into access, completing two-way binding with the child
        // component.
        builder.AddComponentParameter(78, "ValueChanged", EventCallback.Factory.Create<HistoryAccess>(this, value => access = value));
        builder.CloseComponent();
        builder.CloseElement();

        builder.AddMarkupContent(79, "\n        ");
        builder.OpenElement(80, "label");
        builder.AddAttribute(81, "class", "chk-line");
        builder.OpenElement(82, "input");
        builder.AddAttribute(83, "type", "checkbox");
        builder.AddAttribute(84, "checked", BindConverter.FormatValue(removeFromSource));
        // Also drives the submit label, which reads "Przenieś" when removing from the source and
        // "Dodaj" when only copying.
        builder.AddAttribute(85, "onchange", EventCallback.Factory.CreateBinder(this, value => removeFromSource = value, removeFromSource));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddMarkupContent(86, " Usuń z grupy źródłowej (odbiera dostęp do jej czatu)");
        builder.CloseElement();

        if (error != null)
        {
            builder.OpenElement(87, "div");
            builder.AddAttribute(88, "class", "adm-error");
            builder.AddAttribute(89, "style", "margin-top:12px");
            builder.OpenComponent<Icon>(90);
            builder.AddComponentParameter(91, "Name", "info");
            builder.AddComponentParameter(92, "Size", 16);
            builder.CloseComponent();
            builder.AddContent(93, error);
            builder.CloseElement();
        }

        // Przyciski
        builder.OpenElement(94, "div");
        builder.AddAttribute(95, "class", "adm-dialog-foot");
        builder.OpenElement(96, "button");
        builder.AddAttribute(97, "class", "v-btn v-btn-ghost");
        builder.AddAttribute(98, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnClose.InvokeAsync()));
        builder.AddContent(99, "Anuluj");
        builder.CloseElement();
        builder.AddMarkupContent(100, "\n            ");
        builder.OpenElement(101, "button");
        builder.AddAttribute(102, "class", "v-btn v-btn-primary");
        // Requires at least one pick and both groups. Busy blocks a second click while Save is
        // awaiting the server.
        builder.AddAttribute(103, "disabled", busy || picked.Count == 0 || toId == "" || fromId == "");
        builder.AddAttribute(104, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Save));
        builder.OpenComponent<Icon>(105);
        builder.AddComponentParameter(106, "Name", "forward");
        builder.AddComponentParameter(107, "Size", 16);
        builder.CloseComponent();
        builder.AddContent(108, " ");
        builder.AddContent(109, removeFromSource ? "Przenieś" : "Dodaj");
        builder.AddContent(110, " (");
        builder.AddContent(111, picked.Count);
        builder.AddMarkupContent(112, ")\n            ");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    protected override void OnParametersSet()
    {
        // One-time guard; see the init field.
        if (init) return;
        init = true;
        fromId = FromChatId ?? "";
    }

    private void Toggle(string id)
    {
        // Remove returns false when the id was not picked, and only then is it added, which gives
        // a toggle.
        if (!picked.Remove(id)) picked.Add(id);
    }

    private void ToggleAll()
    {
        if (From == null) return;
        // Uses the same count rule as the button label. UnionWith adds only the missing members
        // and keeps the existing picks.
        if (picked.Count == From.MemberIds.Count) picked.Clear();
        else picked.UnionWith(From.MemberIds);
    }

    private async Task Save()
    {
        // Rotacja wymaga backendu API.
        if (Svc is not ApiChatService api)
        {
            // No request is sent. The message appears in the dialog's error block, and busy is
            // never set.
            error = "Wymaga backendu API.";
            return;
        }
        busy = true;
        // Clears an earlier error so that a retry starts with a clean message area.
        error = null;
        try
        {
            // After the call, picked still holds the ids, so the summary below counts them. For
            // example, with removal on, 3 picked, and groups "A" and "B", the text is
            // "Przeniesiono 3 os.: „A” → „B”".
            await api.MoveMembersAsync(fromId, toId, picked, access, removeFromSource);
            await OnDone.InvokeAsync($"{(removeFromSource ? "Przeniesiono" : "Dodano")} {picked.Count} os.: „{From?.Title}” → „{To?.Title}”");
            // Closing happens only after the move and the OnDone notification both succeed. A
            // failure keeps the dialog open with the message.
            await OnClose.InvokeAsync();
        }
        catch (AdminOperationException ex)
        {
            // Only AdminOperationException is caught and shown. Other exceptions propagate after
            // the finally block runs.
            error = ex.Message;
        }
        finally
        {
            // Runs on success and on failure, so the button is enabled again after an error.
            busy = false;
        }
    }
}
