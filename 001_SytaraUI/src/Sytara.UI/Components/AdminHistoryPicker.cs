/*
 * Renders a radio group of buttons, one for each distinct HistoryAccess value, and marks the
 * button equal to Value with aria-checked and the "on" class. A click only raises ValueChanged
 * with that button's value and never assigns Value itself. The highlight therefore moves only
 * after the parent handles the callback and passes the new value back in.
 */
using Microsoft.AspNetCore.Components;
using Sytara.Shared.Contracts;

namespace Sytara.UI.Components;

public class AdminHistoryPicker : ComponentBase
{
    [Parameter] public HistoryAccess Value { get; set; }
    [Parameter] public EventCallback<HistoryAccess> ValueChanged { get; set; }

    /// <summary>
    /// Maps each access level to its Polish button label; any value without its own arm falls
    /// through to the final label.
    /// </summary>
    private static string Short(HistoryAccess a) => a switch
    {
        HistoryAccess.None => "Brak (pusty czat)",
        HistoryAccess.Days7 => "7 dni",
        HistoryAccess.Days30 => "30 dni",
        HistoryAccess.Sixty => "60 dni",
        HistoryAccess.Days90 => "90 dni",
        HistoryAccess.Days365 => "365 dni",
        _ => "Całość",
    };

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "hist-opts");
        __builder.AddAttribute(2, "role", "radiogroup");
        __builder.AddAttribute(3, "aria-label", "Dostęp do historii");
        // Distinct collapses enum members that share one numeric value, so aliases give a single
        // button. Sequence numbers 4–10 repeat on every pass, which is how Blazor expects output
        // from the same source position inside a loop.
        foreach (var a in Enum.GetValues<HistoryAccess>().Distinct())
        {
            __builder.OpenElement(4, "button");
            __builder.AddAttribute(5, "type", "button");
            __builder.AddAttribute(6, "role", "radio");
            __builder.AddAttribute(7, "aria-checked", Value == a ? "true" : "false");
            __builder.AddAttribute(8, "class", Value == a ? "on" : "");
            // The foreach variable is fresh on each iteration, so each lambda raises ValueChanged
            // with the option its own button shows.
            __builder.AddAttribute(9, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => ValueChanged.InvokeAsync(a)));
            __builder.AddContent(10, Short(a));
            __builder.CloseElement();
        }
        __builder.CloseElement();
    }
}
