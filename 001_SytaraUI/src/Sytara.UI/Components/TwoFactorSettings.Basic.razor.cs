/*
 * Code-behind for a TOTP two-factor settings component, holding its form state in private fields.
 * StartSetup asks the API for a setup response and switches to Setup mode. Enable, NewCodes and
 * Disable each send the typed code and set _busy around the call. On failure they show the
 * service's LastAuthError or a fallback message and clear the code. On success they call Close and
 * set _ok, while recovery codes stay in _codes.
 */
#pragma warning disable RZ10012 // Found markup element with unexpected name
using System.Collections.Generic;
using Microsoft.AspNetCore.Components;

namespace Sytara.UI.Components;

public partial class TwoFactorSettings : ComponentBase
{
    /// <summary>
    /// The current form: None shows nothing, while Setup and Manage both wait for a code.
    /// </summary>
    enum Mode
    {
        None,
        Setup, // wyświetlany jest sekret/QR – czeka na kod potwierdzający
        Manage, // wyłączanie / nowe kody – wymaga kodu
    }

    /// <summary>Serwis API – stan polityki i operacje TOTP.</summary>
    [Parameter]
    public Services.ApiChatService? Api { get; set; }

    /// <summary>
    /// Read straight from the service each time, so a refresh in the service is seen without
    /// copying it here.
    /// </summary>
    private Shared.Contracts.ClientSecurityPolicy? Policy =>
        Api?.SecurityPolicy;

    /// <summary>
    /// Runs on every parameter change but fetches only while no policy is loaded, so one load
    /// usually covers later renders.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        // Polityka w razie potrzeby doczytywana po zalogowaniu.
        if (Api is not null && Api.SecurityPolicy is null)
        {
            await Api.RefreshSecurityPolicyAsync();
        }
    }

    // ---------------------------------------------------- pola formularzy

    private Mode _mode;
    private Shared.Contracts.TotpSetupResponse? _setup;
    private List<string>? _codes;
    private string? _err;
    private string? _ok;
    private bool _busy;

    private string _code = "";

    /// <summary>Formatuje sekret w czwórkach – łatwiej przepisać.</summary>
    private static string Grouped(string s) =>
        string.Join(" ",
            Enumerable.Range(0, (s.Length + 3) / 4)
                .Select(i => s.Substring(i * 4, Math.Min(4, s.Length - i * 4))));

    private void Open(Mode m)
    {
        // Clears the previous code and both messages so nothing from an earlier form shows in the
        // new one.
        _mode = m;
        _code = "";
        _err = null;
        _ok = null;
    }

    private void Close()
    {
        _mode = Mode.None;
        // Drops the setup secret, but _codes and _ok are kept so a success message and codes can
        // still show after closing.
        _setup = null;
        _code = "";
        _err = null;
    }

    // -------------------------------------------------------- operacje API

    private async Task StartSetup()
    {
        if (Api is null)
        {
            return;
        }
        _busy = true;
        _err = null;
        _ok = null;
        _setup = await Api.TotpSetupAsync();
        _busy = false;
        if (_setup is null)
        {
            // A null setup means failure, and the mode stays unchanged.
            _err = Api.LastAuthError ?? "Nie udało się rozpocząć konfiguracji";
            return;
        }
        _mode = Mode.Setup;
        _code = "";
    }

    private async Task Enable()
    {
        if (Api is null)
        {
            return;
        }
        _busy = true;
        _err = null;
        var r = await Api.TotpEnableAsync(_code);
        _busy = false;
        if (r is null)
        {
            _err = Api.LastAuthError ?? "Nieprawidłowy kod";
            // Clears the rejected code so the user types a fresh one.
            _code = "";
            return;
        }
        // Stored before Close so the new recovery codes outlive the closed form.
        _codes = r.RecoveryCodes;
        Close();
        _ok = "Weryfikacja dwuetapowa jest włączona.";
    }

    private async Task NewCodes()
    {
        if (Api is null)
        {
            return;
        }
        _busy = true;
        _err = null;
        var r = await Api.TotpNewRecoveryCodesAsync(_code);
        _busy = false;
        if (r is null)
        {
            _err = Api.LastAuthError ?? "Nieprawidłowy kod";
            _code = "";
            return;
        }
        _codes = r.RecoveryCodes;
        Close();
        _ok = "Wygenerowano nowe kody odzyskiwania – poprzednie przestały działać.";
    }

    private async Task Disable()
    {
        if (Api is null)
        {
            return;
        }
        _busy = true;
        _err = null;
        var ok = await Api.TotpDisableAsync(_code);
        _busy = false;
        if (!ok)
        {
            _err = Api.LastAuthError ?? "Nieprawidłowy kod";
            _code = "";
            return;
        }
        Close();
        _ok = "Weryfikacja dwuetapowa została wyłączona.";
    }
}
