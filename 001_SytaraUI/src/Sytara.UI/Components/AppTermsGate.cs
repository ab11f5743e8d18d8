/*
 * Shows a blocking terms-acceptance dialog to a signed-in user who still has to accept the terms.
 * The dialog is driven by Chat.Changed. On each change the component reads the current user id.
 * With no user it hides the dialog and forgets which user it checked. With a new user it fetches
 * the terms status once, and only when acceptance is required but missing does it load the app
 * info and show the dialog. Accept saves the acceptance and hides the dialog, while Decline hides
 * it and signs out. Nothing is rendered while the dialog is hidden, and Dispose detaches the
 * handler.
 */
using Microsoft.AspNetCore.Components;
using Sytara.Shared.Contracts;
using Sytara.UI.Services;

namespace Sytara.UI.Components;

/// <summary>
/// Bramka regulaminu: okno akceptacji regulaminu.
/// Pojawia się, gdy operator wymaga akceptacji, a zalogowany użytkownik
/// jeszcze jej nie potwierdził. „Wyloguj" zamyka sesję.
/// </summary>
public class AppTermsGate : ComponentBase, IDisposable
{
    /// <summary>
    /// Single source of sign-in state, terms status, app info and the Changed event that triggers
    /// every re-check.
    /// </summary>
    [Inject] private IChatService Chat { get; set; } = default!;

    /// <summary>
    /// _checking stops a second status request from starting while one is in flight; _agree mirrors
    /// the checkbox; _busy disables Accept while saving.
    /// </summary>
    private bool _show, _agree, _busy, _checking;
    /// <summary>
    /// _checkedFor is the user id whose status has already been fetched, so repeated Changed events
    /// for that user do not query again.
    /// </summary>
    private string? _checkedFor, _error;
    /// <summary>
    /// Replaced with fetched data only when the dialog is about to appear, so render-time fallbacks
    /// cover its null fields.
    /// </summary>
    private AppInfo _info = new();

    protected override void OnInitialized()
    {
        Chat.Changed += OnChanged;
        // Runs the check at once, so a user who is already signed in when the component starts is
        // handled without waiting for an event.
        OnChanged();
    }

    private void OnChanged()
    {
        // A signed-in state with a null CurrentUser is treated the same as signed out.
        var uid = Chat.IsSignedIn ? Chat.CurrentUser?.Id : null;
        if (uid is null)
        {
            // Re-renders only if something actually changed; clearing _checkedFor makes the next
            // sign-in, even by the same user, query the status again.
            if (_show || _checkedFor is not null) { _show = false; _checkedFor = null; _ = InvokeAsync(StateHasChanged); }
            return;
        }

        // Events arriving for an already-checked user, or while a check is running, are ignored.
        if (uid == _checkedFor || _checking) return;
        _checking = true;
        // The check runs through InvokeAsync and is not awaited, so OnChanged itself returns
        // immediately.
        _ = InvokeAsync(async () =>
        {
            try
            {
                var st = await Chat.GetTermsStatusAsync();
                // Recorded only after the status call returns; if it throws, _checkedFor stays
                // unchanged and the finally block still clears _checking, so a later event
                // retries.
                _checkedFor = uid;
                // Required=true with AcceptedAt=null shows the dialog; Required=false, or any
                // AcceptedAt value, leaves it hidden but still marks the user as checked.
                if (st.Required && st.AcceptedAt is null)
                {
                    _info = await Chat.GetAppInfoAsync();
                    // The checkbox starts unticked every time the dialog opens.
                    _agree = false;
                    _show = true;
                    // Needed because this runs from a service event, not a UI event, so no
                    // automatic re-render follows.
                    StateHasChanged();
                }
            }
            finally { _checking = false; }
        });
    }

    private async Task Accept()
    {
        // Clearing _error hides a previous failure message while the retry runs.
        _busy = true; _error = null;
        // The dialog is hidden only after the save succeeds; on failure it stays open and shows
        // the error.
        try { await Chat.AcceptTermsAsync(); _show = false; }
        catch { _error = "Nie udało się zapisać akceptacji. Spróbuj ponownie."; }
        // Reached on success and failure alike, re-enabling Accept when the box is still ticked.
        _busy = false;
    }

    /// <summary>
    /// Clearing _checkedFor before signing out ensures the next sign-in is checked afresh.
    /// </summary>
    private void Decline() { _show = false; _checkedFor = null; Chat.SignOut(); }

    /// <summary>
    /// Detaches from the service event so the service no longer calls into this disposed component.
    /// </summary>
    public void Dispose() => Chat.Changed -= OnChanged;

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        if (!_show) { return; }
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "v-modal-backdrop atg");
        __builder.AddAttribute(2, "b-ela2m2kakj");
        __builder.OpenElement(3, "div");
        __builder.AddAttribute(4, "class", "v-modal atg-modal");
        __builder.AddAttribute(5, "role", "dialog");
        __builder.AddAttribute(6, "aria-modal", "true");
        __builder.AddAttribute(7, "aria-label", "Regulamin");
        __builder.AddAttribute(8, "b-ela2m2kakj");
        __builder.OpenElement(9, "header");
        __builder.AddAttribute(10, "class", "atg-h");
        __builder.AddAttribute(11, "b-ela2m2kakj");
        __builder.OpenComponent<Icon>(12);
        __builder.AddComponentParameter(13, "Name", "shield");
        __builder.AddComponentParameter(14, "Size", 20);
        __builder.CloseComponent();
        __builder.AddMarkupContent(15, "<h2 b-ela2m2kakj>Akceptacja regulaminu</h2>");
        __builder.CloseElement();
        __builder.AddMarkupContent(16, "\n            ");
        __builder.OpenElement(17, "div");
        __builder.AddAttribute(18, "class", "atg-b v-scroll");
        __builder.AddAttribute(19, "b-ela2m2kakj");
        __builder.OpenElement(20, "p");
        __builder.AddAttribute(21, "class", "atg-lead");
        __builder.AddAttribute(22, "b-ela2m2kakj");
        __builder.AddMarkupContent(23, "Aby korzystać z ");
        // Falls back to the fixed name when the operator supplied none.
        __builder.AddContent(24, _info.AppName ?? "SYTARA");
        __builder.AddMarkupContent(25, ", zapoznaj się z regulaminem i polityką prywatności.");
        __builder.CloseElement();
        // The terms link is optional; the terms text below is rendered regardless.
        if (!string.IsNullOrWhiteSpace(_info.TermsUrl))
        {
            __builder.OpenElement(26, "p");
            __builder.AddAttribute(27, "b-ela2m2kakj");
            __builder.OpenElement(28, "a");
            __builder.AddAttribute(29, "href", _info.TermsUrl);
            __builder.AddAttribute(30, "target", "_blank");
            __builder.AddAttribute(31, "rel", "noopener noreferrer");
            __builder.AddAttribute(32, "b-ela2m2kakj");
            __builder.AddMarkupContent(33, "Otwórz regulamin");
            __builder.CloseElement();
            __builder.CloseElement();
        }
        // Blocks yields (isHeading, text) pairs: headings become h3 and the rest become p.
        // AddContent encodes the text, so it never becomes markup.
        foreach (var (isHeading, t) in AppFooterLinks.Blocks(_info.TermsText))
        {
            if (isHeading)
            {
                __builder.OpenElement(34, "h3");
                __builder.AddAttribute(35, "b-ela2m2kakj");
                __builder.AddContent(36, t);
                __builder.CloseElement();
            }
            else
            {
                __builder.OpenElement(37, "p");
                __builder.AddAttribute(38, "b-ela2m2kakj");
                __builder.AddContent(39, t);
                __builder.CloseElement();
            }
        }
        // A privacy URL takes precedence: when both URL and text are present, only the link
        // appears.
        if (!string.IsNullOrWhiteSpace(_info.PrivacyUrl))
        {
            __builder.OpenElement(40, "p");
            __builder.AddAttribute(41, "b-ela2m2kakj");
            __builder.OpenElement(42, "a");
            __builder.AddAttribute(43, "href", _info.PrivacyUrl);
            __builder.AddAttribute(44, "target", "_blank");
            __builder.AddAttribute(45, "rel", "noopener noreferrer");
            __builder.AddAttribute(46, "b-ela2m2kakj");
            __builder.AddMarkupContent(47, "Polityka prywatności (RODO)");
            __builder.CloseElement();
            __builder.CloseElement();
        }
        else if (!string.IsNullOrWhiteSpace(_info.PrivacyText))
        {
            __builder.AddMarkupContent(48, "<h3 b-ela2m2kakj>Polityka prywatności (RODO)</h3>");
            foreach (var (isHeading, t) in AppFooterLinks.Blocks(_info.PrivacyText))
            {
                if (isHeading)
                {
                    __builder.OpenElement(49, "h3");
                    __builder.AddAttribute(50, "b-ela2m2kakj");
                    __builder.AddContent(51, t);
                    __builder.CloseElement();
                }
                else
                {
                    __builder.OpenElement(52, "p");
                    __builder.AddAttribute(53, "b-ela2m2kakj");
                    __builder.AddContent(54, t);
                    __builder.CloseElement();
                }
            }
        }
        __builder.CloseElement();
        __builder.AddMarkupContent(55, "\n            ");
        __builder.OpenElement(56, "footer");
        __builder.AddAttribute(57, "class", "atg-f");
        __builder.AddAttribute(58, "b-ela2m2kakj");
        __builder.OpenElement(59, "label");
        __builder.AddAttribute(60, "class", "atg-chk");
        __builder.AddAttribute(61, "b-ela2m2kakj");
        __builder.OpenElement(62, "input");
        __builder.AddAttribute(63, "type", "checkbox");
        // Two-way binding: checked reflects _agree, and onchange writes the new value back.
        __builder.AddAttribute(64, "checked", Microsoft.AspNetCore.Components.BindConverter.FormatValue(_agree));
        __builder.AddAttribute(65, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => _agree = __value, _agree));
        __builder.SetUpdatesAttributeName("checked");
        __builder.AddAttribute(66, "b-ela2m2kakj");
        __builder.CloseElement();
        __builder.AddMarkupContent(67, " Przeczytałem/am i akceptuję regulamin");
        __builder.CloseElement();
        __builder.AddMarkupContent(68, "\n                ");
        __builder.OpenElement(69, "div");
        __builder.AddAttribute(70, "class", "atg-acts");
        __builder.AddAttribute(71, "b-ela2m2kakj");
        __builder.OpenElement(72, "button");
        __builder.AddAttribute(73, "class", "v-btn v-btn-ghost");
        __builder.AddAttribute(74, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, Decline));
        __builder.AddAttribute(75, "b-ela2m2kakj");
        __builder.AddContent(76, "Wyloguj");
        __builder.CloseElement();
        __builder.AddMarkupContent(77, "\n                    ");
        __builder.OpenElement(78, "button");
        __builder.AddAttribute(79, "class", "v-btn v-btn-primary");
        // Accept stays disabled until the box is ticked and while a save is running.
        __builder.AddAttribute(80, "disabled", (!_agree || _busy));
        __builder.AddAttribute(81, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, Accept));
        __builder.AddAttribute(82, "b-ela2m2kakj");
        __builder.AddMarkupContent(83, "Akceptuję");
        __builder.CloseElement();
        __builder.CloseElement();
        // Rendered with role=alert only after a failed save.
        if (_error is not null)
        {
            __builder.OpenElement(84, "p");
            __builder.AddAttribute(85, "class", "atg-err");
            __builder.AddAttribute(86, "role", "alert");
            __builder.AddAttribute(87, "b-ela2m2kakj");
            __builder.AddContent(88, _error);
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
    }
}
