/*
 * Loads security settings through the cascaded admin panel's API, lets the form edit one copy
 * while another holds the last server state, and saves the edited copy back. Changes are detected
 * by comparing the two copies' JSON, and saving may first warn that message history will be
 * deleted.
 */
using Microsoft.AspNetCore.Components;
using Sytara.Shared;
using Sytara.Shared.Contracts;
using Sytara.UI.Services;

namespace Sytara.UI.Components;

public partial class AdminSecurity
{
    [CascadingParameter] public AdminPanel? Panel { get; set; }

    /// <summary>
    /// _s is the instance the form edits, and _saved is the last loaded or saved one; Dirty
    /// compares the two.
    /// </summary>
    private SecuritySettings? _s;
    private SecuritySettings? _saved;
    private bool _busy;
    private string? _loadError;

    private static readonly List<VSelect.Opt> SessionOpts =
    [
        new("0", "Bez limitu"), new("1", "1 dzień"), new("7", "7 dni"), new("14", "14 dni"), new("30", "30 dni"), new("90", "90 dni"),
    ];
    /// <summary>
    /// Values are minutes, e.g. 1440 is the 24-hour option.
    /// </summary>
    private static readonly List<VSelect.Opt> IdleOpts =
    [
        new("0", "Wyłączone"), new("60", "1 godzina"), new("480", "8 godzin"), new("1440", "24 godziny"), new("10080", "7 dni"), new("43200", "30 dni"),
    ];
    private static readonly List<VSelect.Opt> RetentionOpts =
    [
        new("0", "Bez limitu"), new("90", "90 dni"), new("180", "180 dni"), new("365", "365 dni"), new("730", "2 lata"), new("1825", "5 lat"),
    ];
    private static readonly List<VSelect.Opt> TwoFactorOpts =
    [
        new("Off", "Nie wymagaj (dobrowolne)"), new("Admins", "Administratorzy"), new("AdminsAndManagers", "Administratorzy i kierownicy"), new("All", "Wszyscy użytkownicy"),
    ];

    protected override async Task OnInitializedAsync()
    {
        // Without a panel or API this returns with _s still null and no error message.
        if (Panel?.Api is not { } api) return;
        try
        {
            _saved = await api.AdminGetSecuritySettingsAsync();
            _s = _saved.Clone();
        }
        catch (Exception ex) { _loadError = "Nie udało się wczytać ustawień: " + ex.Message; }
    }

    /// <summary>
    /// JSON comparison catches a change to any serialized field; the result is false while either
    /// copy is null.
    /// </summary>
    private bool Dirty => _s is not null && _saved is not null &&
        System.Text.Json.JsonSerializer.Serialize(_s) != System.Text.Json.JsonSerializer.Serialize(_saved);

    private async Task Save()
    {
        if (_s is null || Panel?.Api is not { } api) return;
        if (_s.RetentionDays > 0)
        {
            var previous = _saved?.RetentionDays ?? 0;
            // Warns when retention is switched on from 0 (no limit) or shortened, e.g. 365 to 90,
            // but not when it grows from 90 to 365.
            if (previous == 0 || _s.RetentionDays < previous)
            {
                // Włączenie lub skrócenie retencji usunie historię – ostrzeżenie (zapis nadal wykonujemy).
                Panel.Toast($"Uwaga: wiadomości starsze niż {_s.RetentionDays} dni zostaną usunięte z serwera");
            }
        }
        _busy = true;
        // On success the server's response becomes the baseline and a clone becomes the working
        // copy, so Dirty turns false.
        await Panel.Run(async () => { var r = await api.AdminSaveSecuritySettingsAsync(_s); _saved = r; _s = r.Clone(); }, "Zapisano ustawienia bezpieczeństwa");
        _busy = false;
    }
}
