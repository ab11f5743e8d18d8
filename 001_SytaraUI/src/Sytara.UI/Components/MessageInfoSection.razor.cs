/*
 * Renders one titled list of receipt entries with a count in the header; MessageInfoPanel uses it
 * for the read, delivered and pending groups. Each entry's user is resolved through the Svc
 * parameter at render time. A time line appears only for entries whose timestamp is not the
 * default value.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Sytara.Shared.Contracts;
using Sytara.UI.Services;

namespace Sytara.UI.Components;

public class MessageInfoSection : ComponentBase
{
    [Parameter] public string Title { get; set; } = "";
    [Parameter] public string Icon { get; set; } = "check";
    [Parameter] public bool Read { get; set; }
    [Parameter] public List<ReceiptEntry> Items { get; set; } = [];
    /// <summary>
    /// Passed in by the parent rather than injected; it is used only to turn user ids into users
    /// for display.
    /// </summary>
    [Parameter, EditorRequired] public IChatService Svc { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "mis");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "mis-head");
        builder.OpenElement(4, "span");
        // The read class lets the read-by list be styled apart from the delivered and pending
        // lists.
        builder.AddAttribute(5, "class", "mis-ic " + (Read ? "read" : ""));
        builder.OpenComponent<Icon>(6);
        builder.AddComponentParameter(7, "Name", Icon);
        builder.AddComponentParameter(8, "Size", 16);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddContent(9, " ");
        builder.AddContent(10, Title);
        builder.AddContent(11, " ");
        builder.OpenElement(12, "small");
        builder.AddContent(13, Items.Count);
        builder.CloseElement();
        builder.CloseElement();

        // An empty list still shows the header with a count of 0, plus a placeholder row.
        if (Items.Count == 0)
            builder.AddMarkupContent(14, "<div class=\"mis-empty\">Brak</div>");

        foreach (var entry in Items)
        {
            // An unknown user id still gets a row, with no avatar and a fallback name, rather than
            // being skipped.
            var user = Svc.GetUser(entry.UserId);
            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "mis-row");
            if (user is not null)
            {
                builder.OpenComponent<Avatar>(17);
                builder.AddComponentParameter(18, "User", user);
                builder.AddComponentParameter(19, "Size", 36);
                builder.AddComponentParameter(20, "ShowPresence", false);
                builder.CloseComponent();
            }
            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "mis-who");
            builder.OpenElement(23, "b");
            builder.AddContent(24, user?.DisplayName ?? "Nieznany użytkownik");
            builder.CloseElement();
            // Pending entries are built with a default time, so this check hides the time line for
            // them.
            if (entry.At != default)
            {
                builder.OpenElement(25, "small");
                builder.AddContent(26, MessageInfoPanel.When(entry.At));
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
