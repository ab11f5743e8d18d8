/*
 * Shows a banner inviting the user to turn on push notifications while the push service reports
 * permission "default", push is not enabled and no snooze is active. Initialization subscribes to
 * the service's Changed event and reads a stored Unix-seconds snooze deadline through JS interop.
 * "Włącz" requests permission and hides the banner once permission leaves "default". "Nie teraz"
 * hides it and stores a deadline seven days ahead. Dispose unsubscribes from Changed.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Sytara.UI.Services;

namespace Sytara.UI.Components;

public class NotificationPrompt : ComponentBase, IDisposable
{
    private const string Key = "sytara.push.promptSnooze";
    /// <summary>
    /// Stamped as a bare attribute on every rendered element and markup tag.
    /// </summary>
    private const string Scope = "b-vpj1x9eerm";
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private IPushService Push { get; set; } = default!;

    private bool _show;
    private bool _busy;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Permission and enabled state are read on each render, so a Changed notification alone
        // can hide the banner without touching _show.
        if (!_show || Push.Permission != "default" || Push.IsEnabled) return;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "np");
        builder.AddAttribute(2, "role", "region");
        builder.AddAttribute(3, "aria-label", "Powiadomienia");
        builder.AddAttribute(4, Scope);
        builder.AddMarkupContent(5, "<span class=\"np-ico\" aria-hidden=\"true\" b-vpj1x9eerm>🔔</span>\n        ");
        builder.AddMarkupContent(6, "<div class=\"np-txt\" b-vpj1x9eerm><strong b-vpj1x9eerm>Włącz powiadomienia</strong>\n            <span b-vpj1x9eerm>Zobaczysz dymek, gdy ktoś do Ciebie napisze lub zadzwoni – także gdy SYTARA jest w tle.</span></div>\n        ");

        builder.OpenElement(7, "button");
        builder.AddAttribute(8, "class", "np-ok");
        // _busy disables both buttons while a permission request is pending, which blocks repeated
        // requests.
        builder.AddAttribute(9, "disabled", _busy);
        builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, EnableAsync));
        builder.AddAttribute(11, Scope);
        builder.AddMarkupContent(12, "Włącz");
        builder.CloseElement();
        builder.AddMarkupContent(13, "\n        ");

        builder.OpenElement(14, "button");
        builder.AddAttribute(15, "class", "np-later");
        builder.AddAttribute(16, "disabled", _busy);
        builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LaterAsync));
        builder.AddAttribute(18, "aria-label", "Nie teraz");
        builder.AddAttribute(19, Scope);
        builder.AddContent(20, "Nie teraz");
        builder.CloseElement();

        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        Push.Changed += OnChanged;
        try
        {
            var until = await JS.InvokeAsync<string?>("sytara.storage.get", Key);
            // A null or unparsable value shows the banner; a stored value like "1700000000" keeps
            // it hidden until the current Unix time reaches that second.
            _show = !long.TryParse(until, out var u) || DateTimeOffset.UtcNow.ToUnixTimeSeconds() >= u;
        }
        catch { _show = true; }
    }

    private async Task EnableAsync()
    {
        _busy = true;
        try { await Push.RequestPermissionAsync(); }
        finally { _busy = false; }
        // If the permission dialog is dismissed, permission stays "default" and the banner remains
        // for another try.
        if (Push.Permission != "default") _show = false;
    }

    private async Task LaterAsync()
    {
        _show = false;
        try { await JS.InvokeVoidAsync("sytara.storage.set", Key, DateTimeOffset.UtcNow.AddDays(7).ToUnixTimeSeconds().ToString()); }
        catch { }
    }

    /// <summary>
    /// Changed may fire outside the renderer's context, so the re-render is dispatched through
    /// InvokeAsync.
    /// </summary>
    private void OnChanged() => InvokeAsync(StateHasChanged);
    public void Dispose() => Push.Changed -= OnChanged;
}
