/*
 * Renders a styled dropdown: a button showing the current option (optional icon, prefix text,
 * color dot, then the label or placeholder) and, while open, a listbox of every option with a
 * color dot and a check mark on the selected one. Only the open state lives here. A pick is
 * reported through ValueChanged, and the button shows the new choice only after the parent passes
 * it back as Value. The menu closes on a pick, on a second click of the button, or when focus
 * leaves the wrapper div.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace Sytara.UI.Components;

/// <summary>
/// Custom dropdown — natywny <c>&lt;select&gt;</c> renderuje listę systemowo,
/// a tu lista ma wyglądać jak reszta UI:
/// checkmark przy aktywnym, opcjonalna kropka koloru.
/// </summary>
public class VSelect : ComponentBase
{
    /// <summary>Model <paramref name="Color"/> dorysowuje kropkę przed etykietą w obu miejscach.</summary>
    public sealed record Opt(string Value, string Label, string? Color = null);

    /// <summary>
    /// The button and the menu both compare Value to Opt.Value with plain string equality. With
    /// duplicate values the button shows the first match, while the menu marks every match as
    /// selected.
    /// </summary>
    [Parameter] public IReadOnlyList<Opt> Options { get; set; } = [];
    /// <summary>Ikona w przycisku otwarcia.</summary>
    [Parameter] public string? Icon { get; set; }
    /// <summary>Tekst przed wartością, wchodzi w przycisk otwarcia.</summary>
    [Parameter] public string? Prefix { get; set; }
    [Parameter] public string? AriaLabel { get; set; }
    [Parameter] public string? Title { get; set; }
    [Parameter] public string? Class { get; set; }
    /// <summary>
    /// Gdy wartość nie pasuje do opcji — pokazuje to zamiast pierwszej opcji z listy.
    /// </summary>
    [Parameter] public string? Placeholder { get; set; }
    [Parameter] public bool Disabled { get; set; }
    /// <summary>
    /// A null Value is compared as "", so it selects an option whose Value is the empty string.
    /// </summary>
    [Parameter] public string? Value { get; set; }
    [Parameter] public EventCallback<string?> ValueChanged { get; set; }

    /// <summary>
    /// Set by Toggle and cleared by Close and Pick. Parameter changes never touch it.
    /// </summary>
    private bool _open;

    /// <summary>
    /// Tries three things in order: the option matching Value, then null when a Placeholder is set,
    /// then the first option. Example: with Options A and B and Value "x", setting Placeholder
    /// gives null and the placeholder shows. Without a placeholder, A's label shows although Value
    /// stays "x". With no options and no placeholder the result is null.
    /// </summary>
    private Opt? Current =>
        Options.FirstOrDefault(o => o.Value == (Value ?? "")) is { } cur ? cur
        : !string.IsNullOrEmpty(Placeholder) ? null
        : Options.FirstOrDefault();

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        // Unset flags leave runs of spaces in the class list, such as "vs open  " when only the
        // menu is open and Class is null.
        builder.AddAttribute(1, "class", "vs " + (_open ? "open" : "") + " " + (Disabled ? "dis" : "") + " " + Class);
        // When focus leaves the wrapper or its button, the menu closes. tabindex -1 lets the div
        // receive focus without joining the tab order.
        builder.AddAttribute(2, "onfocusout", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.FocusEventArgs>(this, Close));
        builder.AddAttribute(3, "tabindex", "-1");
        builder.AddAttribute(4, "b-a26ek0ckqq");

        builder.OpenElement(5, "button");
        builder.AddAttribute(6, "type", "button");
        builder.AddAttribute(7, "class", "vs-btn");
        builder.AddAttribute(8, "aria-haspopup", "listbox");
        builder.AddAttribute(9, "aria-expanded", _open);
        builder.AddAttribute(10, "aria-label", AriaLabel);
        builder.AddAttribute(11, "title", Title);
        // Blazor omits a false boolean attribute, so the button is disabled only while Disabled is
        // true.
        builder.AddAttribute(12, "disabled", Disabled);
        builder.AddAttribute(13, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, Toggle));
        builder.AddAttribute(14, "b-a26ek0ckqq");
        if (!string.IsNullOrEmpty(Icon))
        {
            builder.OpenComponent<Sytara.UI.Components.Icon>(15);
            builder.AddComponentParameter(16, "Name", Icon);
            builder.AddComponentParameter(17, "Size", 16);
            builder.CloseComponent();
        }
        if (!string.IsNullOrEmpty(Prefix))
        {
            builder.OpenElement(18, "span");
            builder.AddAttribute(19, "class", "vs-pre");
            builder.AddAttribute(20, "b-a26ek0ckqq");
            builder.AddContent(21, Prefix);
            builder.CloseElement();
        }
        // Read once, so the dot and the label come from the same lookup.
        var cur = Current;
        if (cur?.Color is { } color)
        {
            builder.OpenElement(22, "i");
            builder.AddAttribute(23, "class", "vs-dot");
            builder.AddAttribute(24, "style", "background:" + color);
            builder.AddAttribute(25, "b-a26ek0ckqq");
            builder.CloseElement();
        }
        // The placeholder shows only when no option matched and Placeholder is set. With no
        // options and no placeholder, the else branch renders an empty label.
        if (cur is null && !string.IsNullOrEmpty(Placeholder))
        {
            builder.OpenElement(26, "span");
            builder.AddAttribute(27, "class", "vs-val vs-ph");
            builder.AddAttribute(28, "b-a26ek0ckqq");
            builder.AddContent(29, Placeholder);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(30, "span");
            builder.AddAttribute(31, "class", "vs-val");
            builder.AddAttribute(32, "b-a26ek0ckqq");
            builder.AddContent(33, cur?.Label ?? "");
            builder.CloseElement();
        }
        builder.OpenElement(34, "span");
        builder.AddAttribute(35, "class", "vs-chev");
        builder.AddAttribute(36, "b-a26ek0ckqq");
        builder.OpenComponent<Sytara.UI.Components.Icon>(37);
        builder.AddComponentParameter(38, "Name", "chevron-down");
        builder.AddComponentParameter(39, "Size", 14);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();

        // The list exists in the DOM only while open, so closing removes it rather than hiding it.
        if (_open)
        {
            builder.OpenElement(40, "ul");
            builder.AddAttribute(41, "class", "vs-menu");
            builder.AddAttribute(42, "role", "listbox");
            builder.AddAttribute(43, "b-a26ek0ckqq");
            foreach (var o in Options)
            {
                // This uses the same comparison as Current, so the check mark follows Value, not
                // the first option the button may fall back to. In that fallback case no row is
                // marked.
                var sel = o.Value == (Value ?? "");
                builder.OpenElement(44, "li");
                builder.AddAttribute(45, "role", "option");
                builder.AddAttribute(46, "aria-selected", sel);
                builder.AddAttribute(47, "class", sel ? "sel" : "");
                // Preventing mousedown's default keeps focus where it is. Without it, focusout
                // would close and remove the list before the option's click arrives.
                builder.AddEventPreventDefaultAttribute(48, "onmousedown", true);
                // The foreach variable is fresh on each iteration, so each row's handler picks its
                // own option.
                builder.AddAttribute(49, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => Pick(o.Value)));
                builder.AddAttribute(50, "b-a26ek0ckqq");
                if (o.Color is { } c)
                {
                    builder.OpenElement(51, "i");
                    builder.AddAttribute(52, "class", "vs-dot");
                    builder.AddAttribute(53, "style", "background:" + c);
                    builder.AddAttribute(54, "b-a26ek0ckqq");
                    builder.CloseElement();
                }
                else
                {
                    // Options without a color still get a dot element, with the extra class none,
                    // so every row has the same structure.
                    builder.AddMarkupContent(55, "<i class=\"vs-dot none\" b-a26ek0ckqq></i>");
                }
                builder.OpenElement(56, "span");
                builder.AddAttribute(57, "b-a26ek0ckqq");
                builder.AddContent(58, o.Label);
                builder.CloseElement();
                if (sel)
                {
                    builder.OpenComponent<Sytara.UI.Components.Icon>(59);
                    builder.AddComponentParameter(60, "Name", "check");
                    builder.AddComponentParameter(61, "Size", 16);
                    builder.CloseComponent();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Clicks do nothing while Disabled. Blazor re-renders after the handler returns.
    /// </summary>
    private void Toggle() { if (!Disabled) _open = !_open; }
    private void Close() => _open = false;

    private async Task Pick(string v)
    {
        // The menu closes first, so it is gone whether or not the parent accepts the new value.
        _open = false;
        // Picking the option that is already current raises no callback.
        if (v != (Value ?? "")) await ValueChanged.InvokeAsync(v);
    }
}
