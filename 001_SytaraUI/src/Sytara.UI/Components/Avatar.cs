/*
 * Renders a round avatar span for a user or a chat, preferring the user when both parameters are
 * set. It shows an image when there is a non-empty URL, and otherwise up to two initials over the
 * background color. A presence dot is added only for users, and only when ShowPresence is true.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Sytara.Shared;

namespace Sytara.UI.Components;

/// <summary>Awatar osoby albo czatu: zdjęcie lub inicjały na kolorze awatara, przy osobie opcjonalnie kropka obecności.</summary>
public class Avatar : ComponentBase
{
    [Parameter] public SytaraUser? User { get; set; }
    [Parameter] public Chat? Chat { get; set; }
    [Parameter] public int Size { get; set; } = 40;
    [Parameter] public bool ShowPresence { get; set; } = true;
    [Parameter] public string? Class { get; set; }

    /// <summary>
    /// Name, URL and color follow the same fallback order. When User is set, the chat's image and
    /// color are ignored even if the user's own values are null; the last fallbacks are an empty
    /// name and a fixed gray color.
    /// </summary>
    private string Name => User?.DisplayName ?? Chat?.Title ?? "";
    private string? Url => User is not null ? User.AvatarUrl : Chat?.AvatarUrl;
    private string Color => (User is not null ? User.AvatarColor : Chat?.AvatarColor) ?? "#5B6B7F";

    /// <summary>Do dwóch liter: pierwsze litery (lub cyfry) pierwszych słów nazwy.</summary>
    public static string Initials(string name) => string.Concat(name
        .Split(' ', StringSplitOptions.RemoveEmptyEntries)
        .Where(w => char.IsLetterOrDigit(w[0])).Take(2).Select(w => char.ToUpperInvariant(w[0])));

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenElement(0, "span");
        b.AddAttribute(1, "class", "avatar " + Class);
        b.AddAttribute(2, "style", $"width:{Size}px;height:{Size}px;background:{Color}");
        b.AddAttribute(3, "title", Name);
        // An empty URL counts as no image, so initials are shown instead. For example, "team 42
        // alpha" gives "T4", and "#ops crew" gives "C" because words that start with a symbol are
        // skipped.
        if (Url is { Length: > 0 } url)
        {
            b.OpenElement(4, "img");
            b.AddAttribute(5, "src", url);
            b.AddAttribute(6, "alt", Name);
            b.AddAttribute(7, "width", Size);
            b.AddAttribute(8, "height", Size);
            b.CloseElement();
        }
        else b.AddContent(9, Initials(Name));
        if (ShowPresence && User is { } u)
        {
            b.OpenElement(10, "i");
            b.AddAttribute(11, "class", "avatar-presence " + u.Presence.ToString().ToLowerInvariant());
            b.CloseElement();
        }
        b.CloseElement();
    }
}
