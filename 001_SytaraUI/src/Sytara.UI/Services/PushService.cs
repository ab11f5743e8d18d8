/*
 * Tracks the browser's notification permission and a stored on/off switch. When both allow it, it
 * registers a Web Push subscription with the server of each signed-in account. InitializeAsync and
 * RequestPermissionAsync both end by subscribing any account with a token that has not yet been
 * tried, and DisableAsync reverses this for accounts whose server accepted. _subs records each
 * attempt per account. A single _endpoint is shared by all accounts, so every unsubscribe sends
 * the most recent browser endpoint. Changed fires after each state change so the UI can re-read
 * the properties.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Microsoft.JSInterop;
using Sytara.Shared.Contracts;

namespace Sytara.UI.Services;

/// <summary>
/// Powiadomienia systemowe: zgoda przeglądarki (Notification API), włącznik zapamiętany w localStorage,
/// dźwięk i podgląd treści (UserPrefs), powiadomienia lokalne i testowe przez <c>sytaraPush.show</c>
/// oraz subskrypcja Web Push (VAPID) każdego zalogowanego konta: <c>sytaraPush.subscribe</c> + api/push/*.
/// </summary>
public sealed class PushService(IJSRuntime js, IChatService chat, UserPrefs prefs) : IPushService
{
    private const string StorageKey = "sytara.push";
    /// <summary>
    /// Stays "unsupported" until InitializeAsync reads the browser; any failed JS call falls back
    /// to it, which keeps IsEnabled false.
    /// </summary>
    private string _permission = "unsupported";
    private bool _on;
    /// <summary>
    /// Null until a browser subscription succeeds; while null, UnsubscribeAccountAsync tells no
    /// server anything.
    /// </summary>
    private string? _endpoint;
    /// <summary>Konta, dla których próbowano subskrypcji: true = serwer ją przyjął.</summary>
    private readonly Dictionary<ApiChatService, bool> _subs = [];

    public event Action? Changed;
    public string Permission => _permission;
    public bool IsEnabled => _on && _permission == "granted";
    /// <summary>
    /// True once at least one server accepted; a failed attempt is stored as false and does not
    /// count.
    /// </summary>
    public bool PushSupported => _subs.ContainsValue(true);
    public bool SoundEnabled => prefs.Data.SoundsEnabled;
    public bool PreviewEnabled => prefs.Data.PreviewInNotifications;

    public async Task InitializeAsync()
    {
        // A null result and a thrown call both map to "unsupported".
        try { _permission = await js.GetValueAsync<string?>("Notification.permission") ?? "unsupported"; }
        catch { _permission = "unsupported"; }
        // Only the stored string "1" turns the switch on; a failed read leaves _on as it was.
        try { _on = await js.InvokeAsync<string?>("sytara.storage.get", StorageKey) == "1"; } catch { }
        if (IsEnabled) await SubscribeAllAsync();
        Changed?.Invoke();
    }

    public async Task<bool> RequestPermissionAsync()
    {
        try { _permission = await js.InvokeAsync<string>("Notification.requestPermission"); }
        catch { _permission = "unsupported"; }
        // The switch follows the answer: "denied", "default" or a failure saves it as off.
        await SaveAsync(_permission == "granted");
        if (IsEnabled) await SubscribeAllAsync();
        Changed?.Invoke();
        return IsEnabled;
    }

    public async Task DisableAsync()
    {
        await SaveAsync(false);
        // Keys are copied first because UnsubscribeAccountAsync removes entries from _subs inside
        // the loop.
        foreach (var s in _subs.Keys.ToList()) await UnsubscribeAccountAsync(s);
        // Runs after the servers were told, then drops the browser's own subscription; errors are
        // ignored.
        try { await js.InvokeVoidAsync("sytaraPush.unsubscribe"); } catch { }
        Changed?.Invoke();
    }

    public async Task SetSoundAsync(bool on) { await prefs.UpdateAsync(p => p.SoundsEnabled = on); Changed?.Invoke(); }
    public async Task SetPreviewAsync(bool on) { await prefs.UpdateAsync(p => p.PreviewInNotifications = on); Changed?.Invoke(); }

    public Task<bool> SendTestAsync() => ShowAsync("SYTARA", "Powiadomienia działają", "test");

    public async Task ShowLocalAsync(string title, string body, string? tag = null)
    {
        // Shown only while enabled, unlike SendTestAsync, which skips this check.
        if (IsEnabled) await ShowAsync(title, body, tag ?? "local");
    }

    /// <summary>Wypisuje urządzenie z Web Push konta (przed wylogowaniem z jego serwera).</summary>
    public async Task UnsubscribeAccountAsync(ApiChatService s)
    {
        // Removing also clears failed attempts, so a later SubscribeAllAsync retries that account;
        // only accepted subscriptions with a known endpoint reach the server.
        if (!_subs.Remove(s, out var ok) || !ok || _endpoint is null) return;
        try
        {
            using var http = Client(s);
            await http.PostAsJsonAsync("api/push/unsubscribe", new PushUnsubscribeRequest(_endpoint));
        }
        catch (Exception ex) { Console.WriteLine("[SYTARA] push unsubscribe: " + ex.Message); }
    }

    private async Task<bool> ShowAsync(string title, string body, string tag)
    {
        // A JS failure is reported as false, meaning nothing was shown.
        try { return await js.InvokeAsync<bool>("sytaraPush.show", title, body, tag, null, null, false); }
        catch { return false; }
    }

    private async Task SaveAsync(bool on)
    {
        _on = on;
        // Written as "1" or "0" to match the check in InitializeAsync; a storage failure keeps
        // only the in-memory value.
        try { await js.InvokeVoidAsync("sytara.storage.set", StorageKey, on ? "1" : "0"); } catch { }
    }

    private async Task SubscribeAllAsync()
    {
        // Accounts without a token stay out of _subs and are tried on a later call; every result,
        // true or false, is recorded so the account is not retried until it is removed.
        foreach (var (_, s) in chat.AllAccounts.ToList())
            if (s.Token is not null && !_subs.ContainsKey(s)) _subs[s] = await SubscribeAsync(s);
    }

    /// <summary>Klucz VAPID serwera → subskrypcja przeglądarki → rejestracja na serwerze. Bez niej
    /// powiadomienia działają tylko przy otwartej karcie.</summary>
    private async Task<bool> SubscribeAsync(ApiChatService s)
    {
        try
        {
            using var http = Client(s);
            var key = await http.GetFromJsonAsync<VapidKeyResponse>("api/push/vapid");
            if (key is null) return false;
            var sub = await js.InvokeAsync<PushSubscribeRequest?>("sytaraPush.subscribe", key.PublicKey);
            if (sub is null) return false;
            // Set before the server answers, so a rejected registration still replaces the shared
            // endpoint.
            _endpoint = sub.Endpoint;
            return (await http.PostAsJsonAsync("api/push/subscribe", sub)).IsSuccessStatusCode;
        }
        catch (Exception ex) { Console.WriteLine("[SYTARA] push subscribe: " + ex.Message); return false; }
    }

    /// <summary>
    /// A new client per call, disposed by the callers' using; the trailing slash makes relative
    /// "api/push/..." paths append to BaseUrl instead of replacing its last segment.
    /// </summary>
    private static HttpClient Client(ApiChatService s) => new()
    {
        BaseAddress = new Uri(s.BaseUrl + "/"),
        DefaultRequestHeaders = { Authorization = new AuthenticationHeaderValue("Bearer", s.Token) },
    };
}
