/*
 * Renders one inline SVG icon. The parameters pick the drawing, the size and any extra CSS class.
 * BuildRenderTree wraps the markup fragment that PathFor returns in a fixed 24×24 svg element.
 * PathFor is a pure static lookup from name to child markup, with a fallback circle, so an unknown
 * or empty Name still draws something instead of failing. Strokes use currentColor, so the icon
 * takes the colour of the surrounding text, and nothing is kept between renders.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Sytara.Shared;
using Sytara.UI.Services;

namespace Sytara.UI.Components;

/// <summary>
/// Holds no state beyond its three parameters, so every render depends only on Name, Size and
/// Class.
/// </summary>
public class Icon : ComponentBase
{
    /// <summary>
    /// Matched exactly and case-sensitively against the labels in PathFor. Any other value,
    /// including the default empty string, gives the fallback circle.
    /// </summary>
    [Parameter] public string Name { get; set; } = "";
    /// <summary>
    /// Written to both width and height, so the icon is always square. The viewBox stays 24×24 and
    /// the drawing scales, so Size 16 draws every shape at 16/24, two thirds of its design size.
    /// </summary>
    [Parameter] public int Size { get; set; } = 22;
    /// <summary>
    /// Appended after the base class with a separating space. The empty default leaves only a
    /// trailing space in the class attribute.
    /// </summary>
    [Parameter] public string Class { get; set; } = "";

    /// <summary>
    /// The sequence numbers 0 to 12 are constants in source order, which Blazor's diffing relies
    /// on. Changing them per render would make it rebuild the element.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "svg");
        // The base class always comes first, so caller classes add to it and never replace it.
        builder.AddAttribute(1, "class", "v-icon " + Class);
        builder.AddAttribute(2, "width", Size);
        builder.AddAttribute(3, "height", Size);
        // Every fragment in PathFor is drawn in these 0–24 coordinates, so a new entry must use
        // the same grid.
        builder.AddAttribute(4, "viewBox", "0 0 24 24");
        // With no fill and a currentColor stroke, shapes draw as outlines. Only fragments that set
        // fill='currentColor' themselves, such as "more", "play" and the dot in "unread", get
        // solid parts.
        builder.AddAttribute(5, "fill", "none");
        builder.AddAttribute(6, "stroke", "currentColor");
        builder.AddAttribute(7, "stroke-width", "1.8");
        builder.AddAttribute(8, "stroke-linecap", "round");
        builder.AddAttribute(9, "stroke-linejoin", "round");
        // Marks the icon as decorative and keeps the svg out of keyboard focus. An accessible name
        // must come from the surrounding element, as the dialog buttons do with their text.
        builder.AddAttribute(10, "aria-hidden", "true");
        builder.AddAttribute(11, "focusable", "false");
        // The MarkupString cast makes Blazor insert the fragment as raw markup instead of escaped
        // text. What is inserted is always one of PathFor's string literals, never the Name value
        // itself.
        builder.AddContent(12, (MarkupString)PathFor(Name));
        builder.CloseElement();
    }

    /// <summary>
    /// A switch expression with constant string patterns. "emoji" and "smile" share one arm, and
    /// "logout" and "exit" return identical markup. "calls" reuses the "phone" handset path with
    /// two arcs added. A null argument matches no constant and falls to the discard arm.
    /// </summary>
    private static string PathFor(string n) => n switch
    {
        // navigation & generic
        "search" => "<circle cx='11' cy='11' r='7'/><path d='M20 20l-3.5-3.5'/>",
        "poll" => "<path d='M5 20V11M10 20V5M15 20v-6M20 20V9'/>",
        "contact" => "<circle cx='12' cy='8.5' r='3.5'/><path d='M5 20a7 7 0 0114 0'/>",
        "doc" => "<path d='M14 3H7.5A2.5 2.5 0 005 5.5v13A2.5 2.5 0 007.5 21h9a2.5 2.5 0 002.5-2.5V8z'/><path d='M14 3v5h5M8.5 13h7M8.5 16.5h4.5'/>",
        "gallery" => "<rect x='3' y='3' width='18' height='18' rx='4'/><circle cx='8.75' cy='8.75' r='1.75'/><path d='M21 15.5l-4.8-4.8a1.2 1.2 0 00-1.7 0L4.5 20.7'/>",
        "plus" => "<path d='M12 5v14M5 12h14'/>",
        "more" => "<circle cx='12' cy='5' r='1.2' fill='currentColor'/><circle cx='12' cy='12' r='1.2' fill='currentColor'/><circle cx='12' cy='19' r='1.2' fill='currentColor'/>",
        "menu" => "<path d='M4 6h16M4 12h16M4 18h16'/>",
        "back" => "<path d='M15 18l-6-6 6-6'/>",
        "close" => "<path d='M6 6l12 12M18 6L6 18'/>",
        "send" => "<path d='M4 12l16-8-6 16-2.5-6.5z'/><path d='M11.5 13.5L20 4'/>",
        "mic" => "<rect x='9' y='3' width='6' height='11' rx='3'/><path d='M5 11a7 7 0 0014 0M12 18v3'/>",
        "attach" => "<path d='M20 11.5l-8.2 8.2a5 5 0 01-7.1-7.1l8.5-8.5a3.3 3.3 0 014.7 4.7l-8.5 8.5a1.7 1.7 0 01-2.4-2.4l7.8-7.8'/>",
        "emoji" or "smile" => "<circle cx='12' cy='12' r='9'/><path d='M8.5 14.5a4.5 4.5 0 007 0'/><path d='M9 9.5h.01M15 9.5h.01'/>",
        "camera" => "<path d='M4 8h3l2-3h6l2 3h3v11H4z'/><circle cx='12' cy='13' r='3.5'/>",
        "image" => "<rect x='3' y='4' width='18' height='16' rx='3'/><circle cx='9' cy='9.5' r='1.6'/><path d='M21 16l-5-5-9 9'/>",
        "file" => "<path d='M14 3H7a2 2 0 00-2 2v14a2 2 0 002 2h10a2 2 0 002-2V8z'/><path d='M14 3v5h5M9 13h6M9 17h4'/>",
        "volume" => "<path d='M4 9h4l5-4v14l-5-4H4z'/><path d='M16 9a4 4 0 010 6M18.5 6.5a8 8 0 010 11'/>",
        "volume-off" => "<path d='M4 9h4l5-4v14l-5-4H4z'/><path d='M16 9l5 6M21 9l-5 6'/>",
        "vibrate" => "<rect x='8' y='3' width='8' height='18' rx='2'/><path d='M4 8v8M20 8v8M2 10v4M22 10v4'/>",
        "palette" => "<path d='M12 3a9 9 0 100 18c1.1 0 1.5-.8 1.5-1.5 0-1.2-1-1.5-1-2.5s.8-1.5 2-1.5H17a4 4 0 004-4c0-4.7-4-8.5-9-8.5z'/><circle cx='7.5' cy='11' r='1'/><circle cx='10' cy='7' r='1'/><circle cx='15' cy='7.5' r='1'/>",
        "text-size" => "<path d='M3 7V5h10v2M8 5v14M6 19h4M14 12v-1h7v1M17.5 11v8M16 19h3'/>",
        "phone" => "<path d='M5 4h4l2 5-2.5 1.5a11 11 0 005 5L15 13l5 2v4a2 2 0 01-2 2A16 16 0 013 6a2 2 0 012-2z'/>",
        "video" => "<rect x='3' y='6' width='13' height='12' rx='3'/><path d='M16 10l5-3v10l-5-3'/>",
        "check" => "<path d='M5 12.5l4.5 4.5L19 7.5'/>",
        "check-double" => "<path d='M2 12.5l4.5 4.5L16 7.5'/><path d='M12 16l1 1 9.5-9.5'/>",
        "pin" => "<path d='M9 4h6l-1 5 3 3v2H7v-2l3-3z'/><path d='M12 14v6'/>",
        "mute" => "<path d='M4 9h4l5-4v14l-5-4H4z'/><path d='M17 9l4 6M21 9l-4 6'/>",
        "archive" => "<rect x='3' y='4' width='18' height='4' rx='1.5'/><path d='M5 8v10a2 2 0 002 2h10a2 2 0 002-2V8M10 12h4'/>",
        "star" => "<path d='M12 3.5l2.6 5.3 5.9.9-4.3 4.1 1 5.8L12 16.9l-5.2 2.7 1-5.8L3.5 9.7l5.9-.9z'/>",
        "reply" => "<path d='M10 8L4 13l6 5'/><path d='M4 13h10a6 6 0 016 6'/>",
        "forward" => "<path d='M14 8l6 5-6 5'/><path d='M20 13H10a6 6 0 00-6 6'/>",
        "edit" => "<path d='M4 20h4L19 9l-4-4L4 16z'/><path d='M13.5 6.5l4 4'/>",
        "trash" => "<path d='M4 7h16M10 11v6M14 11v6M6 7l1 12a2 2 0 002 2h6a2 2 0 002-2l1-12M9 7V4h6v3'/>",
        "copy" => "<rect x='8' y='8' width='12' height='12' rx='2.5'/><path d='M16 8V6a2 2 0 00-2-2H6a2 2 0 00-2 2v8a2 2 0 002 2h2'/>",
        "info" => "<circle cx='12' cy='12' r='9'/><path d='M12 11v5M12 8h.01'/>",
        "users" => "<circle cx='9' cy='8' r='3.5'/><path d='M2.5 20a6.5 6.5 0 0113 0'/><path d='M16 4.5a3.5 3.5 0 010 7M18 14a6 6 0 013.5 6'/>",
        "user" => "<circle cx='12' cy='8' r='4'/><path d='M4.5 20a7.5 7.5 0 0115 0'/>",
        "user-plus" => "<circle cx='10' cy='8' r='4'/><path d='M3 20a7 7 0 0114 0M19 8v6M16 11h6'/>",
        "settings" => "<path d='M10.3 3.4a1.8 1.8 0 013.4 0l.3.9a1.8 1.8 0 002.5 1l.8-.4a1.8 1.8 0 012.4 2.4l-.4.8a1.8 1.8 0 001 2.5l.9.3a1.8 1.8 0 010 3.4l-.9.3a1.8 1.8 0 00-1 2.5l.4.8a1.8 1.8 0 01-2.4 2.4l-.8-.4a1.8 1.8 0 00-2.5 1l-.3.9a1.8 1.8 0 01-3.4 0l-.3-.9a1.8 1.8 0 00-2.5-1l-.8.4a1.8 1.8 0 01-2.4-2.4l.4-.8a1.8 1.8 0 00-1-2.5l-.9-.3a1.8 1.8 0 010-3.4l.9-.3a1.8 1.8 0 001-2.5l-.4-.8a1.8 1.8 0 012.4-2.4l.8.4a1.8 1.8 0 002.5-1z'/><circle cx='12' cy='12' r='3'/>",
        "chat" => "<path d='M4 5h16v11H9l-5 4z'/>",
        "channel" => "<path d='M4 10v4h3l7 4V6L7 10z'/><path d='M18 9a4 4 0 010 6'/>",
        "calls" => "<path d='M5 4h4l2 5-2.5 1.5a11 11 0 005 5L15 13l5 2v4a2 2 0 01-2 2A16 16 0 013 6a2 2 0 012-2z'/><path d='M15 3a6 6 0 016 6M15 7a2 2 0 012 2'/>",
        "shield" => "<path d='M12 3l8 3v6c0 5-3.5 8-8 9-4.5-1-8-4-8-9V6z'/><path d='M9 12l2 2 4-4'/>",
        "logout" => "<path d='M14 4h4a2 2 0 012 2v12a2 2 0 01-2 2h-4M10 16l-4-4 4-4M6 12h10'/>",
        "moon" => "<path d='M20 14.5A8 8 0 119.5 4a6.5 6.5 0 0010.5 10.5z'/>",
        "sun" => "<circle cx='12' cy='12' r='4'/><path d='M12 2v2M12 20v2M2 12h2M20 12h2M4.9 4.9l1.4 1.4M17.7 17.7l1.4 1.4M4.9 19.1l1.4-1.4M17.7 6.3l1.4-1.4'/>",
        "lock" => "<rect x='5' y='11' width='14' height='10' rx='2.5'/><path d='M8 11V8a4 4 0 018 0v3'/>",
        "calendar" => "<rect x='3' y='5' width='18' height='16' rx='3'/><path d='M3 10h18M8 3v4M16 3v4'/>",
        "clock" => "<circle cx='12' cy='12' r='9'/><path d='M12 7v5l3 2'/>",
        "bell" => "<path d='M6 16V11a6 6 0 0112 0v5l2 2H4z'/><path d='M10 20a2 2 0 004 0'/>",
        "filter" => "<path d='M4 5h16l-6 8v6l-4-2v-4z'/>",
        "download" => "<path d='M12 4v11M7 10l5 5 5-5M5 20h14'/>",
        "play" => "<path d='M8 5v14l11-7z' fill='currentColor'/>",
        "pause" => "<path d='M8 5v14M16 5v14'/>",
        "link" => "<path d='M10 14a4 4 0 005.7 0l3-3a4 4 0 00-5.7-5.7l-1 1'/><path d='M14 10a4 4 0 00-5.7 0l-3 3a4 4 0 005.7 5.7l1-1'/>",
        "teams" => "<rect x='3' y='3' width='18' height='18' rx='4'/><path d='M8 8h8M12 8v9'/>",
        "building" => "<rect x='5' y='3' width='14' height='18' rx='1.5'/><path d='M9 7h2M13 7h2M9 11h2M13 11h2M9 15h2M13 15h2M10 21v-3h4v3'/>",
        "key" => "<circle cx='8' cy='15' r='4'/><path d='M11 12l9-9M17 6l3 3M15 8l2 2'/>",
        "chevron-right" => "<path d='M9 6l6 6-6 6'/>",
        "chevron-down" => "<path d='M6 9l6 6 6-6'/>",
        "chevron-up" => "<path d='M6 15l6-6 6 6'/>",
        "heart" => "<path d='M12 20s-7-4.4-9-9a4.8 4.8 0 019-3 4.8 4.8 0 019 3c-2 4.6-9 9-9 9z'/>",
        "folder" => "<path d='M3 7a2 2 0 012-2h4l2 2h8a2 2 0 012 2v8a2 2 0 01-2 2H5a2 2 0 01-2-2z'/>",
        "flag" => "<path d='M5 21V4M5 4h11l-2 4 2 4H5'/>",
        "bell-off" => "<path d='M9 18h6M10 21h4M6 16V11a6 6 0 019.5-4.9M18 11v5H8'/><path d='M3 3l18 18'/>",
        "unread" => "<path d='M20 12v6a2 2 0 01-2 2H6a2 2 0 01-2-2V6a2 2 0 012-2h7'/><circle cx='18.5' cy='5.5' r='2.5' fill='currentColor'/>",
        "eraser" => "<path d='M20 20H9l-5-5a2 2 0 010-2.8l8.2-8.2a2 2 0 012.8 0l5 5a2 2 0 010 2.8L13 19'/><path d='M8 9l7 7'/>",
        "grid" => "<rect x='4' y='4' width='7' height='7' rx='1.5'/><rect x='13' y='4' width='7' height='7' rx='1.5'/><rect x='4' y='13' width='7' height='7' rx='1.5'/><rect x='13' y='13' width='7' height='7' rx='1.5'/>",
        "exit" => "<path d='M14 4h4a2 2 0 012 2v12a2 2 0 01-2 2h-4M10 16l-4-4 4-4M6 12h10'/>",
        "logo" => "<path d='M3.5 6l6 13 4.5-9.5'/><circle cx='17.5' cy='6.5' r='3.5'/><path d='M15 9l-1 1.5'/>",
        _ => "<circle cx='12' cy='12' r='8'/>",
    };
}
