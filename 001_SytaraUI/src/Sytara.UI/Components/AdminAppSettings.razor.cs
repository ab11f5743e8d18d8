using Microsoft.AspNetCore.Components;
using Sytara.UI.Services;
using Sytara.Shared.Contracts;

namespace Sytara.UI.Components;

public partial class AdminAppSettings
{
    /// <summary>
    /// Working copy that the form fields edit; it can hold unsaved changes.
    /// </summary>
    private Sytara.Shared.Contracts.AppInfo? _s;
    private bool _busy;
    /// <summary>
    /// Last settings the service confirmed, kept as a separate clone so that edits to _s never leak
    /// into it.
    /// </summary>
    private Sytara.Shared.Contracts.AppInfo? _saved;

    [CascadingParameter]
    public AdminPanel? Panel { get; set; }

    /// <summary>
    /// Uses the panel's service when a cascading AdminPanel is present, otherwise Root.
    /// </summary>
    private IChatService Chat => Panel?.Service ?? Root;

    protected override async Task OnInitializedAsync()
    {
        var info = await Chat.GetAppInfoAsync();
        _saved = info.Clone();
        _s = info.Clone();
    }

    private async Task SetToggle(ChangeEventArgs e, bool terms)
    {
        if (_s is null || Panel is null) return;
        // The checkbox value may arrive as a bool or as a string such as "true"; anything
        // unparsable counts as off.
        var on = e.Value is true || (e.Value is string str && bool.TryParse(str, out var b) && b);
        // Only the one toggled flag is applied to the saved baseline, so pending edits to other
        // fields are not sent along with it.
        var baseline = (_saved ?? _s).Clone();
        if (terms) { baseline.RequireTermsAcceptance = on; _s.RequireTermsAcceptance = on; }
        else { baseline.ReadReceiptsEnforced = on; _s.ReadReceiptsEnforced = on; }
        _busy = true;
        if (!await Panel.Run(async () =>
            {
                var saved = await Chat.SaveAppSettingsAsync(baseline);
                if (saved is not null)
                {
                    _saved = saved.Clone();
                    _s.RequireTermsAcceptance = saved.RequireTermsAcceptance;
                    _s.ReadReceiptsEnforced = saved.ReadReceiptsEnforced;
                }
            }, terms ? (on ? "Akceptacja regulaminu będzie wymagana" : "Akceptacja regulaminu nie jest wymagana")
                     : (on ? "Potwierdzenia odczytu są wymuszone" : "Potwierdzenia odczytu nie są wymuszone")))
        {
            // When Panel.Run reports failure, the checkbox is flipped back to its previous value.
            if (terms) _s.RequireTermsAcceptance = !on; else _s.ReadReceiptsEnforced = !on;
        }
        _busy = false;
    }

    private async Task Save()
    {
        if (_s is null || Panel is null) return;
        foreach (var u in new[] { _s.PrivacyUrl, _s.TermsUrl, _s.DownloadMacUrl, _s.DownloadAndroidUrl, _s.DownloadWindowsUrl, _s.DownloadIosUrl })
            if (!string.IsNullOrWhiteSpace(u) && !(Uri.TryCreate(u.Trim(), UriKind.Absolute, out var uri) && (uri.Scheme == "http" || uri.Scheme == "https")))
            {
                Panel.Toast("Nieprawidłowy adres: " + u, true);
                return;
            }
        _busy = true;
        // On success, _s is replaced by a fresh clone of the server's result, so it matches what
        // was stored.
        await Panel.Run(async () => { var saved = await Chat.SaveAppSettingsAsync(_s); if (saved is not null) { _saved = saved.Clone(); _s = saved.Clone(); } }, "Zapisano ustawienia aplikacji");
        _busy = false;
    }
}
