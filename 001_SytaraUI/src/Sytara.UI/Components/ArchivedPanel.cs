/*
 * Renders the panel listing archived chats and re-renders whenever Chat.Changed fires, reading
 * Chat.Chats fresh on each render. The back button switches UiState to the chats panel. Each
 * archived chat becomes a ChatListItem keyed by its id. When there are no archived chats, an
 * empty-state message is shown instead.
 */
using Microsoft.AspNetCore.Components;
using Sytara.UI.Services;

namespace Sytara.UI.Components;

/// <summary>
/// Archived chats browser: lists archived chats, most recent activity first.
/// </summary>
public class ArchivedPanel : ComponentBase, IDisposable
{
    [Inject] private UiState Ui { get; set; } = default!;
    [Inject] private IChatService Chat { get; set; } = default!;

    /// <summary>
    /// No initial refresh is needed, because the first render happens anyway.
    /// </summary>
    protected override void OnInitialized() => Chat.Changed += Refresh;

    /// <summary>
    /// InvokeAsync moves the re-render onto the renderer's context, whichever thread raised
    /// Changed.
    /// </summary>
    private void Refresh() => _ = InvokeAsync(StateHasChanged);

    /// <summary>
    /// Must match the subscription in OnInitialized so the service stops calling this panel after
    /// disposal.
    /// </summary>
    public void Dispose() => Chat.Changed -= Refresh;

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "section");
        __builder.AddAttribute(1, "class", "sp v-slide-in");
        __builder.AddAttribute(2, "b-rvs6jcylr0");
        __builder.OpenElement(3, "header");
        __builder.AddAttribute(4, "class", "v-panel-header");
        __builder.AddAttribute(5, "b-rvs6jcylr0");
        __builder.OpenElement(6, "button");
        __builder.AddAttribute(7, "class", "v-icon-btn");
        __builder.AddAttribute(8, "title", "Wstecz");
        __builder.AddAttribute(9, "aria-label", "Wstecz");
        __builder.AddAttribute(10, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => Ui.ShowLeft(LeftPanel.Chats)));
        __builder.AddAttribute(11, "b-rvs6jcylr0");
        __builder.OpenComponent<Icon>(12);
        __builder.AddComponentParameter(13, "Name", "back");
        __builder.AddComponentParameter(14, "Size", 22);
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.AddMarkupContent(15, "\n        ");
        __builder.AddMarkupContent(16, "<h2 b-rvs6jcylr0>Zarchiwizowane</h2>");
        __builder.CloseElement();
        __builder.AddMarkupContent(17, "\n    ");
        __builder.OpenElement(18, "div");
        __builder.AddAttribute(19, "class", "sp-body v-scroll");
        __builder.AddAttribute(20, "b-rvs6jcylr0");
        __builder.AddMarkupContent(21, "<p class=\"sp-note\" b-rvs6jcylr0>Zarchiwizowane czaty pozostają ukryte, nawet gdy przyjdzie nowa wiadomość. Użyj menu czatu, aby przywrócić.</p>");
        // The sort key is the last message's SentAt, or CreatedAt when the chat has no messages.
        // For example, chat A created at 1 with a message at 5 sorts before chat B created at 3
        // with no messages.
        foreach (var c in Chat.Chats.Where(c => c.Archived).OrderByDescending(c => Chat.LastMessage(c.Id)?.SentAt ?? c.CreatedAt))
        {
            __builder.OpenComponent<ChatListItem>(22);
            __builder.AddComponentParameter(23, "Chat", c);
            // The key ties each ChatListItem instance to its chat id, so reordering moves the
            // existing items instead of reusing them for other chats.
            __builder.SetKey(c.Id);
            __builder.CloseComponent();
        }
        // A separate pass over Chats decides whether to show the empty state.
        if (!Chat.Chats.Any(c => c.Archived))
        {
            __builder.OpenElement(24, "div");
            __builder.AddAttribute(25, "class", "v-empty");
            __builder.AddAttribute(26, "b-rvs6jcylr0");
            __builder.OpenComponent<Icon>(27);
            __builder.AddComponentParameter(28, "Name", "archive");
            __builder.AddComponentParameter(29, "Size", 36);
            __builder.CloseComponent();
            __builder.AddMarkupContent(30, "<p b-rvs6jcylr0>Brak zarchiwizowanych czatów</p>");
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();
    }
}
