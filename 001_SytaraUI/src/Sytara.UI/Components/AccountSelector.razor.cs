/*
 * Renders a radio-style row of organization chips so the user can choose one account when several
 * are configured. Each chip maps the primary account to a null key and every other account to its
 * Key. The chip matching the bound Key is shown as checked. A click goes through Pick, which
 * updates Key and raises KeyChanged for two-way binding.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Sytara.UI.Services;

namespace Sytara.UI.Components;

/// Mały selektor organizacji w trybie wielu kont — chipy z odznakami (OrgBadge). Wybór jest przekazywany
/// przez `Key` / `KeyChanged`. Gdy kont nie ma wiele, komponent nic nie rysuje.
public class AccountSelector : ComponentBase
{
    [Inject] private AccountManager Accounts { get; set; } = null!;

    [Parameter] public string Label { get; set; } = "Organizacja:";

    /// Klucz konta wybranego przez użytkownika; `null` = konto główne (Primary nie ma klucza).
    [Parameter] public string? Key { get; set; }
    /// Two-way: powiadamia o zmianie wyboru
    [Parameter] public EventCallback<string?> KeyChanged { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // With only one account there is nothing to choose, so nothing is rendered.
        if (!Accounts.IsMulti)
            return;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "acc-sel");
        builder.AddAttribute(2, "role", "radiogroup");
        builder.AddAttribute(3, "aria-label", Label);

        builder.OpenElement(4, "span");
        builder.AddAttribute(5, "class", "acc-sel-label");
        builder.AddContent(6, Label);
        builder.CloseElement();

        foreach (var account in Accounts.Accounts)
        {
            // The primary account maps to null, so an unset Key selects the primary chip.
            string? key = account.IsPrimary ? null : account.Key;
            // Example: if Key is null, only the primary chip gets aria-checked "true" and the "on"
            // class.
            bool selected = key == Key;

            // Sequence numbers 7–18 repeat for every chip in the loop, so chips are matched by
            // their position in the list.
            builder.OpenElement(7, "button");
            builder.AddAttribute(8, "type", "button");
            builder.AddAttribute(9, "role", "radio");
            builder.AddAttribute(10, "aria-checked", selected ? "true" : "false");
            builder.AddAttribute(11, "class", "acc-chip " + (selected ? "on" : ""));
            builder.AddAttribute(12, "title", account.OrgName);
            builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Pick(key)));

            builder.OpenComponent<OrgBadge>(14);
            builder.AddComponentParameter(15, "Account", account);
            builder.AddComponentParameter(16, "Compact", true);
            builder.CloseComponent();

            builder.OpenElement(17, "span");
            builder.AddContent(18, account.OrgName);
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    private async Task Pick(string? k)
    {
        // Clicking the chip that is already selected raises no event.
        if (k == Key) return;
        // Key is updated locally before the parent is notified, so this component's next render
        // shows the new selection.
        Key = k;
        await KeyChanged.InvokeAsync(k);
    }
}
