using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Sytara.Shared;

namespace Sytara.UI.Components;

/// <summary>
/// Dymek wiadomości „naklejka”: duży obrazek bez tła i ramki (zamiast tekstu). Id naklejki jest w Message.Text;
/// renderujemy ją jako obrazek z biblioteki wbudowanej w UI (wwwroot/stickers), poza standardowym dymkiem.
/// </summary>
public class StickerMessage : ComponentBase
{
    [Parameter, EditorRequired] public Message Message { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "img");
        builder.AddAttribute(1, "class", "stkm");
        // An id missing from StickerPicker.All falls back to the thumbs-up image. Any Text still
        // yields an image path.
        builder.AddAttribute(2, "src", StickerPicker.Url(Message.Text));
        // An unknown id gets the label "Naklejka", because the default tuple's label is null.
        builder.AddAttribute(3, "alt", "Naklejka: " + StickerPicker.Label(Message.Text));
        builder.AddAttribute(4, "title", StickerPicker.Label(Message.Text));
        builder.AddAttribute(5, "draggable", "false");
        builder.CloseElement();
    }
}
