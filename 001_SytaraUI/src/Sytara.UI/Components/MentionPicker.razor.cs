/*
 * Renders a picker of people to mention as a hand-built render tree: a heading, an empty-state
 * line when there are no items, then one button per option. The parent owns the selection. Index
 * marks which button is highlighted and aria-selected, while clicks and mouse hover are reported
 * back through OnPick and OnHover. An option without a user stands for everyone and gets a fixed
 * "@" entry instead of an avatar.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Sytara.Shared;
namespace Sytara.UI.Components;
public class MentionPicker : ComponentBase
{
    /// <summary>
    /// Added as a bare attribute to every element, and repeated inside the literal markup strings,
    /// so the component's scoped styles match.
    /// </summary>
    private const string Scope = "b-nvjg04lsah";
    public sealed record Option(SytaraUser? User)
    { public string Id => User?.Id ?? "*"; public string Token => "@" + (User?.DisplayName ?? "wszyscy"); }
    [Parameter] public IReadOnlyList<Option> Items { get; set; } = Array.Empty<Option>();
    [Parameter] public int Index { get; set; }
    [Parameter] public EventCallback<Option> OnPick { get; set; }
    [Parameter] public EventCallback<int> OnHover { get; set; }
    /// <summary>
    /// Uses the job title, or the department when the title is null, followed by the formatted
    /// phone. Blank parts are dropped, so "Dev" with an empty phone gives just "Dev".
    /// </summary>
    private static string Sub(SytaraUser u) => string.Join(" · ", new[] { u.JobTitle ?? u.Department, Format.Phone(u.Phone) }.Where(s => !string.IsNullOrWhiteSpace(s)));

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "mp");
        builder.AddAttribute(2, "role", "listbox");
        builder.AddAttribute(3, "aria-label", "Oznacz osobę");
        // Cancelling mousedown keeps focus where it was, so choosing an item does not blur the
        // field the user is typing in.
        builder.AddEventPreventDefaultAttribute(4, "onmousedown", true);
        builder.AddAttribute(5, Scope);
        builder.AddMarkupContent(6, "<div class=\"mp-head\" b-nvjg04lsah>Oznacz osobę</div>");
        if (Items.Count == 0)
            builder.AddMarkupContent(7, "<div class=\"mp-empty\" b-nvjg04lsah>Brak pasujących osób</div>");
        for (var i = 0; i < Items.Count; i++)
        {
            var it = Items[i];
            // Copying i gives each hover lambda its own index. Capturing i itself would report
            // Items.Count from every button.
            var idx = i;
            var selected = idx == Index;
            // The sequence numbers are fixed per source position and repeat on every pass of the
            // loop, which lets the diff match buttons between renders.
            builder.OpenElement(8, "button");
            builder.AddAttribute(9, "type", "button");
            builder.AddAttribute(10, "class", "mp-item " + (selected ? "on" : ""));
            builder.AddAttribute(11, "role", "option");
            builder.AddAttribute(12, "aria-selected", selected ? "true" : "false");
            builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnPick.InvokeAsync(it)));
            builder.AddAttribute(14, "onmouseenter", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnHover.InvokeAsync(idx)));
            builder.AddAttribute(15, Scope);
            if (it.User is { } user)
            {
                builder.OpenComponent<Avatar>(16);
                builder.AddComponentParameter(17, "User", user);
                builder.AddComponentParameter(18, "Size", 32);
                builder.AddComponentParameter(19, "ShowPresence", false);
                builder.CloseComponent();
                builder.AddMarkupContent(20, "\n                ");
                builder.OpenElement(21, "span");
                builder.AddAttribute(22, "class", "mp-txt");
                builder.AddAttribute(23, Scope);
                builder.OpenElement(24, "b");
                builder.AddAttribute(25, Scope);
                builder.AddContent(26, user.DisplayName);
                builder.CloseElement();
                builder.OpenElement(27, "small");
                builder.AddAttribute(28, Scope);
                builder.AddContent(29, Sub(user));
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                builder.AddMarkupContent(30, "<span class=\"mp-all\" b-nvjg04lsah>@</span>\n                ");
                builder.AddMarkupContent(31, "<span class=\"mp-txt\" b-nvjg04lsah><b b-nvjg04lsah>wszyscy</b><small b-nvjg04lsah>Powiadom wszystkich członków czatu</small></span>");
            }
            builder.CloseElement();
        }
        builder.CloseElement();
    }
}
