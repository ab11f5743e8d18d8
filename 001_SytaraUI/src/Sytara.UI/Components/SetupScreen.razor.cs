/*
 * A first-run wizard gathers a setup token, organization details and administrator credentials.
 * Next checks only the fields of the current step before moving on, and Submit posts everything as
 * JSON to api/setup under ApiBaseUrl. _step tracks the current page, and Submit sets it to 4 once
 * setup is done. Validation messages, server messages and network failures all end up in _error,
 * and Finish passes control back through OnCompleted.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;

namespace Sytara.UI.Components;

/// <summary>Kreator pierwszego uruchomienia — ekran bez uwierzytelniania.</summary>
public partial class SetupScreen : ComponentBase
{
    [Parameter, EditorRequired] public string ApiBaseUrl { get; set; } = "";
    [Parameter] public EventCallback OnCompleted { get; set; }

    /// <summary>
    /// Minimum admin password length, checked only in step 2 of Next.
    /// </summary>
    private const int MinPassword = 12;
    private static readonly string[] Titles = ["Token", "Organizacja", "Administrator", "Zakończenie"];

    private string _token = "", _orgName = "", _companyName = "", _shortName = "", _color = "#0B192C";
    private string _adminName = "", _adminPhone = "", _adminEmail = "", _adminUsername = "admin";
    private string _password = "", _password2 = "";
    private int _step;
    private bool _busy;
    private string? _error;

    private void Next()
    {
        // Each step checks its fields in order and reports the first failure; a phone of "+48 12
        // 345" has 7 digits, so it fails the 8-digit check.
        _error = _step switch
        {
            0 => string.IsNullOrWhiteSpace(_token) ? "Podaj token konfiguracji" : null,
            1 => string.IsNullOrWhiteSpace(_orgName) ? "Podaj nazwę organizacji" : null,
            2 => string.IsNullOrWhiteSpace(_adminName) ? "Podaj imię i nazwisko"
                : _adminPhone.Count(char.IsDigit) < 8 ? "Podaj numer telefonu"
                : string.IsNullOrWhiteSpace(_adminUsername) ? "Podaj login"
                : _password.Length < MinPassword ? $"Hasło musi mieć co najmniej {MinPassword} znaków"
                : _password != _password2 ? "Hasła nie są identyczne"
                : null,
            _ => null,
        };
        // Steps 3 and above have no checks, so they always advance.
        if (_error is null) _step++;
    }

    private async Task Submit()
    {
        _busy = true;
        _error = null;
        try
        {
            using var http = new HttpClient { BaseAddress = new Uri(ApiBaseUrl.TrimEnd('/') + "/"), Timeout = TimeSpan.FromSeconds(30) };
            var res = await http.PostAsJsonAsync("api/setup", new
            {
                token = _token.Trim(),
                orgName = _orgName.Trim(),
                orgShort = NullIfEmpty(_shortName),
                orgColor = _color,
                adminName = _adminName.Trim(),
                adminPhone = _adminPhone.Trim(),
                adminUsername = _adminUsername.Trim(),
                adminPassword = _password,
                adminEmail = NullIfEmpty(_adminEmail),
                companyName = NullIfEmpty(_companyName),
            });
            if (res.IsSuccessStatusCode)
            {
                // Clears the secrets from component state once the server accepts them.
                _password = _password2 = _token = "";
                _step = 4;
                return;
            }
            var msg = await ReadDetail(res);
            _error = msg ?? $"Błąd serwera ({(int)res.StatusCode})";
            // A 401 sends the user back to the token step, and a 409 whose message contains
            // "skonfigurowana" is treated as already set up.
            if (res.StatusCode == HttpStatusCode.Unauthorized)
                _step = 0;
            else if (res.StatusCode == HttpStatusCode.Conflict && msg?.Contains("skonfigurowana") == true)
                _step = 4;
        }
        catch (Exception ex) { _error = "Brak połączenia z serwerem: " + ex.Message; }
        finally { _busy = false; }
    }

    /// <summary>
    /// Optional fields left blank or whitespace-only are sent as null rather than as empty strings.
    /// </summary>
    private static string? NullIfEmpty(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>
    /// Prefers "detail" over "title" from a JSON body and returns null when the body is not JSON or
    /// has neither property.
    /// </summary>
    private static async Task<string?> ReadDetail(HttpResponseMessage res)
    {
        try
        {
            var p = await res.Content.ReadFromJsonAsync<JsonElement>();
            if (p.TryGetProperty("detail", out var d)) return d.GetString();
            if (p.TryGetProperty("title", out var t)) return t.GetString();
        }
        catch { /* niejednoznaczna odpowiedź */ }
        return null;
    }

    private Task Finish() => OnCompleted.InvokeAsync();
}
