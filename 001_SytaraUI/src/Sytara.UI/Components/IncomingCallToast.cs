using System;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Sytara.Shared;
using Sytara.UI.Services;

namespace Sytara.UI.Components;

/// <summary>Global incoming-call toast with accept/decline. Shows for any chat's incoming call
/// whenever one is ringing.</summary>
public class IncomingCallToast : ComponentBase, IDisposable
{
    private const string Scope = "b-h46mcbv7ln";

    [Inject] private AccountManager Accounts { get; set; } = default!;
    [Inject] private IChatService Chat { get; set; } = default!;
    [Inject] private ICallService Calls { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var call = Calls.CurrentCall;
        // Renders nothing unless there is a current call and the call service reports it as
        // incoming. The Changed subscription re-renders the toast when either value changes, so
        // the toast appears and disappears without any parameters.
        if (call is null || !Calls.IsIncoming)
            return;

        var chat = Chat.GetChat(call.ChatId);
        var caller = Chat.GetUser(call.CallerId);
        // A chat that can't be found counts as direct, so the caller's avatar and name are used.
        // Only a known non-direct chat shows the chat's avatar and title.
        bool isGroup = chat is not null && chat.Kind != ChatKind.Direct;
        string iconName = call.IsVideo ? "video" : "phone";

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "ict");
        builder.AddAttribute(2, "role", "alertdialog");
        builder.AddAttribute(3, "aria-live", "assertive");
        builder.AddAttribute(4, "aria-label", "Połączenie przychodzące");
        builder.AddAttribute(5, Scope);

        // Avatar of the group chat, or of the caller for a direct call.
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "ict-av");
        builder.AddAttribute(8, Scope);
        // Markup content is emitted verbatim, so the scope attribute has to be written into the
        // string itself.
        builder.AddMarkupContent(9, "<span class=\"ict-pulse\" " + Scope + "></span>");
        if (isGroup)
        {
            builder.OpenComponent<Avatar>(10);
            builder.AddComponentParameter(11, "Chat", chat);
            builder.AddComponentParameter(12, "Size", 52);
            builder.AddComponentParameter(13, "ShowPresence", false);
            builder.CloseComponent();
        }
        else if (caller is not null)
        {
            builder.OpenComponent<Avatar>(14);
            builder.AddComponentParameter(15, "User", caller);
            builder.AddComponentParameter(16, "Size", 52);
            builder.AddComponentParameter(17, "ShowPresence", false);
            builder.CloseComponent();
        }
        builder.CloseElement();
        builder.AddMarkupContent(18, "\n        ");

        // Name line and call type line.
        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", "ict-meta");
        builder.AddAttribute(21, Scope);

        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", "ict-name");
        builder.AddAttribute(24, Scope);
        // With several accounts, the organisation badge and label are resolved from the chat id
        // and placed before the name, so the ringing organisation is visible.
        if (Accounts.IsMulti)
        {
            builder.OpenComponent<OrgBadge>(25);
            builder.AddComponentParameter(26, "Id", call.ChatId);
            builder.AddComponentParameter(27, "DotOnly", true);
            builder.CloseComponent();
            builder.AddContent(28, " ");
            builder.OpenElement(29, "span");
            builder.AddAttribute(30, Scope);
            builder.AddContent(31, Accounts.OrgOf(call.ChatId).Badge);
            builder.AddMarkupContent(32, " · ");
            builder.CloseElement();
        }
        // chat! is non-null here because isGroup already required chat is not null. An unknown
        // caller in a direct call falls back to a fixed label.
        builder.AddContent(33, isGroup ? chat!.Title : caller?.DisplayName ?? "Nieznany rozmówca");
        builder.AddContent(34, Accounts.IsMulti ? " dzwoni" : "");
        builder.CloseElement();
        builder.AddMarkupContent(35, "\n            ");

        builder.OpenElement(36, "div");
        builder.AddAttribute(37, "class", "ict-sub");
        builder.AddAttribute(38, Scope);
        builder.OpenComponent<Icon>(39);
        builder.AddComponentParameter(40, "Name", iconName);
        builder.AddComponentParameter(41, "Size", 14);
        builder.CloseComponent();
        builder.AddMarkupContent(42, "\n                ");
        builder.AddContent(43, call.IsVideo ? "Połączenie wideo" : "Połączenie głosowe");
        // In a group call the name line shows the chat title, so the caller's name is appended to
        // the call-type line instead.
        builder.AddContent(44, isGroup && caller is not null ? " · " + caller.DisplayName : "");
        builder.CloseElement();

        builder.CloseElement();
        builder.AddMarkupContent(45, "\n        ");

        // Decline button.
        builder.OpenElement(46, "button");
        builder.AddAttribute(47, "class", "ict-btn decline");
        builder.AddAttribute(48, "title", "Odrzuć");
        builder.AddAttribute(49, "aria-label", "Odrzuć połączenie");
        // The receiver is this component, so it re-renders after the service's DeclineAsync
        // completes. The same applies to AcceptAsync below.
        builder.AddAttribute(50, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Calls.DeclineAsync));
        builder.AddAttribute(51, Scope);
        builder.AddMarkupContent(52,
            "<svg viewBox=\"0 0 24 24\" width=\"22\" height=\"22\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" " +
            "stroke-linecap=\"round\" stroke-linejoin=\"round\" " + Scope + ">" +
            "<path d=\"M3 14.5c5-4.7 13-4.7 18 0l-2.3 2.6-3.6-1.4v-2.6a9.5 9.5 0 00-6.2 0v2.6l-3.6 1.4z\" " + Scope + "></path></svg>");
        builder.CloseElement();
        builder.AddMarkupContent(53, "\n        ");

        // Accept button.
        builder.OpenElement(54, "button");
        builder.AddAttribute(55, "class", "ict-btn accept");
        builder.AddAttribute(56, "title", "Odbierz");
        builder.AddAttribute(57, "aria-label", "Odbierz połączenie");
        builder.AddAttribute(58, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Calls.AcceptAsync));
        builder.AddAttribute(59, Scope);
        builder.OpenComponent<Icon>(60);
        builder.AddComponentParameter(61, "Name", iconName);
        builder.AddComponentParameter(62, "Size", 22);
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
    }

    protected override void OnInitialized() => Calls.Changed += OnChanged;

    /// <summary>
    /// Changed may be raised outside the renderer's synchronization context, so StateHasChanged is
    /// marshalled through InvokeAsync rather than called directly.
    /// </summary>
    private void OnChanged() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Unsubscribes from the service's event. Without this, the service keeps a reference to the
    /// disposed component and keeps triggering renders on it.
    /// </summary>
    public void Dispose() => Calls.Changed -= OnChanged;
}
