/*
 * Renders one selectable row per sound option of the given Kind as an accessible radio group, and
 * plays previews through the supplied SoundService. Selecting a row by click, Enter or Space
 * stores the option id in Value, reports it through ValueChanged and then previews it. The
 * separate play button only previews. The highlighted row is whichever option id equals Value, so
 * the parent keeps it in step by binding Value and ValueChanged.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Sytara.UI.Services;
namespace Sytara.UI.Components;
/// <summary>
/// Wybór dźwięku z listy (styl WhatsApp/Telegram): klik na wiersz wybiera dźwięk i odtwarza podgląd,
/// klik na ▶ tylko odtwarza podgląd.
/// </summary>
public class SoundPicker : ComponentBase
{
    [Parameter]
    [EditorRequired]
    public SoundKind Kind { get; set; }

    [Parameter]
    public string? Value { get; set; }

    [Parameter]
    public EventCallback<string?> ValueChanged { get; set; }

    [Parameter]
    [EditorRequired]
    public SoundService Sound { get; set; } = null!;

    [Parameter]
    public string Label { get; set; } = "Dźwięk";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "sp");
        builder.AddAttribute(2, "role", "radiogroup");
        builder.AddAttribute(3, "aria-label", Label);
        foreach (var option in SoundService.OptionsFor(Kind))
        {
            // This is a string equality check, so an option whose id is null counts as selected
            // while Value is also null.
            var selected = option.Id == Value;
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "sp-item " + (selected ? "on" : ""));
            builder.AddAttribute(6, "role", "radio");
            builder.AddAttribute(7, "aria-checked", selected ? "true" : "false");
            builder.AddAttribute(8, "tabindex", "0");
            builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Pick(option.Id)));
            builder.AddAttribute(10, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, e => Key(e, option.Id)));
            builder.AddMarkupContent(11, "<span class=\"sp-dot\"></span>");
            builder.OpenElement(12, "span");
            builder.AddAttribute(13, "class", "sp-name");
            builder.AddContent(14, option.Name);
            builder.CloseElement();
            // Options without a file get no play button, but clicking their row still calls Pick
            // and therefore Preview.
            if (option.File != null)
            {
                builder.OpenElement(15, "button");
                builder.AddAttribute(16, "type", "button");
                builder.AddAttribute(17, "class", "sp-play");
                builder.AddAttribute(18, "title", "Odsłuchaj");
                builder.AddAttribute(19, "aria-label", "Odsłuchaj: " + option.Name);
                builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Preview(option.Id)));
                // Stops the click from bubbling to the row's onclick, so pressing play previews
                // the sound without changing the selection.
                builder.AddEventStopPropagationAttribute(21, "onclick", true);
                builder.AddContent(22, "▶");
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    private async Task Pick(string? id)
    {
        // Value is set locally before the parent is notified, so the next render marks this row
        // even if the parent has not yet passed the new value back.
        Value = id;
        await ValueChanged.InvokeAsync(id);
        await Preview(id);
    }

    private Task Preview(string? id)
        => Sound.PreviewAsync(Kind, id);

    private Task Key(KeyboardEventArgs e, string? id)
        => e.Key is "Enter" or " " ? Pick(id) : Task.CompletedTask;
}
