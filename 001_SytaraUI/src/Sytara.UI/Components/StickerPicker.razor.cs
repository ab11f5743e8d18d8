/*
 * Shows a fixed grid of built-in SVG stickers, reports the chosen sticker id through OnPick, and
 * shows a back button in the header when one is wanted. The static All table is the one list of
 * known stickers: the grid iterates it, Url maps an id to its image path, and Label maps an id to
 * its display name. Both lookups accept unknown ids. Url falls back to the thumbs-up image. Label
 * returns "Naklejka" when FirstOrDefault yields the default tuple, whose label is null. This lets
 * StickerMessage render any message text.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Sytara.UI.Components;

/// <summary>
/// Gotowa biblioteka naklejek (jak WhatsApp) — obrazki SVG wbudowane w UI (wwwroot/stickers).
/// Wysłanie naklejki = wiadomość o Text = id (rozpoznawane i renderowane
/// jako obrazek, poza standardowym dymkiem).
/// </summary>
public class StickerPicker : ComponentBase
{
    [Parameter]
    public EventCallback<string> OnPick { get; set; }

    /// <summary>Wróć do paska kategorii (przycisk widoczny tylko, gdy podano obsługę).</summary>
    [Parameter]
    public EventCallback OnBack { get; set; }

    /// <summary>(id, nazwa) — nazwa do tooltipa i etykiet dostępności.</summary>
    public static readonly (string id, string label)[] All =
    [
        ("thumbs-up", "Kciuk w górę"), ("check", "Gotowe"), ("ok", "OK"), ("dzieki", "Dzięki!"),
        ("na-juz", "Na już!"), ("zrobione", "Zrobione"), ("spotkanie", "Spotkanie"), ("super", "Super!"),
        ("brawo", "Brawo!"), ("zgoda", "Zgoda"), ("chwila", "Chwila…"), ("sprawdze", "Sprawdzę"),
        ("w-drodze", "W drodze"), ("dzien-dobry", "Dzień dobry"), ("pilne", "PILNE"),
        ("coffee", "Kawa"), ("rocket", "Rakieta"), ("party", "Świętujemy"), ("heart", "Serce"),
        ("fire", "Ogień"), ("star", "Gwiazda"), ("idea", "Pomysł"), ("clock", "Zegar"), ("wave", "Cześć"),
    ];

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "stk");
        builder.AddAttribute(2, "role", "menu");
        builder.AddAttribute(3, "aria-label", "Naklejki");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "stk-head");
        // The back button is rendered only when the parent supplied an OnBack handler; otherwise
        // the header shows just the title.
        if (OnBack.HasDelegate)
        {
            builder.OpenElement(6, "button");
            builder.AddAttribute(7, "class", "v-icon-btn");
            builder.AddAttribute(8, "title", "Wróć");
            builder.AddAttribute(9, "aria-label", "Wróć");
            builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnBack));
            builder.OpenComponent<Icon>(11);
            builder.AddComponentParameter(12, "Name", "back");
            builder.AddComponentParameter(13, "Size", 18);
            builder.CloseComponent();
            builder.CloseElement();
        }
        builder.AddMarkupContent(14, "<span>Naklejki</span>");
        builder.CloseElement();
        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "stk-grid");
        // Each of the 24 entries in All becomes one button, in table order.
        foreach (var (id, label) in All)
        {
            builder.OpenElement(17, "button");
            builder.AddAttribute(18, "class", "stk-item");
            builder.AddAttribute(19, "role", "menuitem");
            builder.AddAttribute(20, "title", label);
            builder.AddAttribute(21, "aria-label", "Naklejka: " + label);
            // The lambda captures this iteration's id, so each button passes its own sticker id to
            // OnPick.
            builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnPick.InvokeAsync(id)));
            builder.OpenElement(23, "img");
            // For a known id such as "coffee" this gives "_content/Sytara.UI/stickers/coffee.svg";
            // an unknown id would give the thumbs-up path.
            builder.AddAttribute(24, "src", Url(id));
            // Only a bare alt attribute is added here, so the sticker's name reaches assistive
            // technology through the button's aria-label.
            builder.AddAttribute(25, "alt");
            builder.AddAttribute(26, "loading", "lazy");
            builder.AddAttribute(27, "draggable", "false");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>Ścieżka obrazka naklejki.</summary>
    public static string Url(string id)
        => "_content/Sytara.UI/stickers/" + (All.Any(s => s.id == id) ? id : "thumbs-up") + ".svg";

    /// <summary>Nazwa naklejki (tooltip).</summary>
    public static string Label(string id)
        => All.FirstOrDefault(s => s.id == id).label ?? "Naklejka";
}
