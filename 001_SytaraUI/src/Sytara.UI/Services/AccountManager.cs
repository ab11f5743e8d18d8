using Microsoft.JSInterop;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Web;
using Sytara.Shared;
using Sytara.Shared.Contracts;

namespace Sytara.UI.Services;

/// <summary>The app's organization accounts, as one user sees them. localStorage key <c>sytara.accounts</c>.</summary>
public sealed class AccountManager(IJSRuntime js, string defaultServerUrl)
{
    public const string StorageKey = "sytara.accounts";
    /// <summary>Set before leaving for an external organization; the return completes that account.</summary>
    private const string PendingKey = "sytara.accounts.pending";
    /// <summary>Separator of the multi-org identities: a secondary organization's entities carry its key before this.</summary>
    public const char Sep = ':';
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly List<OrgAccount> _accounts = [];
    private Task _refreshing;

    /// <summary>The build-time organization: always present, always primary, identity re-read from its server.</summary>
    public string DefaultServerUrl { get; } = OrgAccount.NormalizeUrl(defaultServerUrl);

    public IReadOnlyList<OrgAccount> Accounts => _accounts;
    public OrgAccount Primary => _accounts.FirstOrDefault(a => a.IsPrimary) ?? EnsurePrimary();
    public IEnumerable<OrgAccount> Secondary => _accounts.Where(a => !a.IsPrimary);
    /// <summary>True when more than one organization is added — below that, no switcher.</summary>
    public bool IsMulti => _accounts.Count > 1;

    /// <summary>Raised after the collection is saved.</summary>
    public event Action Changed;

    /// <summary>Organization filter; mutable.</summary>
    public string OrgFilter { get; set; }

    private OrgAccount EnsurePrimary()
    {
        var primary = new OrgAccount
        {
            IsPrimary = true,
            ServerUrl = DefaultServerUrl,
            Key = OrgAccount.KeyFor(DefaultServerUrl),
            OrgName = OrgAccount.KeyFor(DefaultServerUrl),
        };
        _accounts.Insert(0, primary);
        return primary;
    }


    /// <summary>Loads the persisted list; migrates an empty storage (a pre-multi-org install) to a single primary account.</summary>
    public async Task LoadAsync()
    {
        _accounts.Clear();
        try
        {
            var json = await js.InvokeAsync<string>("sytara.storage.get", StorageKey);
            if (!string.IsNullOrWhiteSpace(json))
                _accounts.AddRange(JsonSerializer.Deserialize<List<OrgAccount>>(json, Json) ?? []);
        }
        catch (Exception ex) { Console.WriteLine("[SYTARA] accounts: " + ex.Message); }
        if (!_accounts.Any(a => a.IsPrimary)) EnsurePrimary();
        foreach (var extra in _accounts.Where(a => a.IsPrimary).Skip(1).ToList())
            extra.IsPrimary = false; // only the first primary stays primary
        var seen = new HashSet<string>();
        _accounts.RemoveAll(a => !seen.Add(a.Key)); // one account per organization
        _ = RefreshIdentitiesAsync();
    }

    /// <summary>Re-reads each account's organization identity from its server. Coalesces parallel calls.</summary>
    public Task RefreshIdentitiesAsync()
        => _refreshing is { IsCompleted: false } ? _refreshing : _refreshing = DoRefreshAsync();

    private async Task DoRefreshAsync()
    {
        var results = await Task.WhenAll(_accounts.ToList().Select(async a =>
            (account: a, id: await FetchIdentityAsync(a.ServerUrl))));
        bool changed = false;
        foreach (var (a, id) in results)
            if (id is not null && !string.IsNullOrWhiteSpace(id.Name) && id.Name != OrgAccount.KeyFor(a.ServerUrl)) // unreachable server: keep what we have
            {
                if (a.OrgName != id.Name) { a.OrgName = id.Name; changed = true; }
                if (!string.IsNullOrWhiteSpace(id.ShortName) && a.ShortName != id.ShortName) { a.ShortName = id.ShortName; changed = true; }
                if (!string.IsNullOrWhiteSpace(id.Color) && a.Color != id.Color) { a.Color = id.Color; changed = true; }
                if (!string.IsNullOrWhiteSpace(id.LogoUrl) && a.LogoUrl != id.LogoUrl) { a.LogoUrl = id.LogoUrl; changed = true; }
            }
        if (changed) await SaveAsync();
    }

    /// <summary>The stored organization hosted at the server URL.</summary>
    public OrgAccount FindByServer(string serverUrl)
        => string.IsNullOrWhiteSpace(serverUrl) ? null : Find(OrgAccount.KeyFor(serverUrl));

    public async Task SaveAsync()
    {
        try { await js.InvokeVoidAsync("sytara.storage.set", StorageKey, JsonSerializer.Serialize(_accounts, Json)); }
        catch { /* private mode: the accounts don't outlive the session */ }
        Changed?.Invoke();
    }

    public OrgAccount Find(string key) => _accounts.FirstOrDefault(a => a.Key == key);

    /// <summary>A non-primary account for a <c>{orgKey}:{id}</c> entity; null for a bare id or the primary's.</summary>
    public OrgAccount SecondaryOf(string id)
    {
        if (string.IsNullOrEmpty(id)) return null;
        // first ':' is the separator — an organization key is a URL host: it never contains one
        int cut = id.IndexOf(Sep);
        if (cut <= 0) return null;
        var key = id[..cut];
        return _accounts.FirstOrDefault(a => !a.IsPrimary && a.Key == key);
    }

    /// <summary>The organization an entity id belongs to: its secondary key, else the primary.</summary>
    public OrgAccount OrgOf(string id) => SecondaryOf(id) ?? Primary;

    public static string Compose(string key, string id) => key + Sep + id;
    public static string Strip(string id) { var i = id.IndexOf(Sep); return i < 0 ? id : id[(i + 1)..]; }

    /// <summary>Splits what a user types or pastes into a server URL and an invitation: a full invite link, one whose <c>server=</c> parameter names the organization, or just a server address.</summary>
    public static (string url, string invite) ParseAddress(string input)
    {
        var raw = (input ?? "").Trim();
        string invite = null;
        if (Uri.TryCreate(raw.Contains("://") ? raw : "https://" + raw, UriKind.Absolute, out var uri))
        {
            var query = HttpUtility.ParseQueryString(uri.Query);
            var server = query["server"] ?? query["org"];
            var segments = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
            int at = Array.FindIndex(segments, s => s.Equals("invite", StringComparison.OrdinalIgnoreCase));
            if (at >= 0 && at + 1 < segments.Length) invite = segments[at + 1];
            invite ??= query["invite"];
            if (!string.IsNullOrWhiteSpace(server))
                return (OrgAccount.NormalizeUrl(server), invite);
        }
        return (OrgAccount.NormalizeUrl(raw), invite);
    }

    /// <summary>Reads an organization's name by its public endpoints: its organization endpoint first, then the server's app info.</summary>
    public static async Task<OrgIdentity> FetchIdentityAsync(string serverUrl)
    {
        using var http = new HttpClient { BaseAddress = new(serverUrl.TrimEnd('/') + "/"), Timeout = TimeSpan.FromSeconds(10) };
        try
        {
            using var resp = await http.GetAsync("api/org");
            if (resp.IsSuccessStatusCode)
            {
                using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
                var root = doc.RootElement;
                string Str(params string[] names) => names.Select(n => root.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null).FirstOrDefault(s => s is not null);
                if (!string.IsNullOrWhiteSpace(Str("name", "orgName", "displayName")))
                    return new(Str("name", "orgName", "displayName")!, Str("shortName"), Str("color"), Str("logoUrl"));
            }
        }
        catch { /* no organization endpoint at that host: ask the server itself */ }
        try
        {
            if (await http.GetFromJsonAsync<AppInfo>("api/app-info") is { } info)
                return new(string.IsNullOrWhiteSpace(info.AppName) || info.AppName == "SYTARA" ? OrgAccount.KeyFor(serverUrl) : info.AppName, null, null, null);
        }
        catch { /* identity stays unknown */ }
        return null;
    }

    private static readonly string[] Palette = ["#2F7D6D", "#B5562B", "#5B5FC7", "#A23B72", "#3D7EA6", "#8A6D1F", "#4E7A2E"];

    /// <summary>The account a login is about to add; <see cref="OrgAccount.UserId"/> and the rest once the login succeeds.</summary>
    public OrgAccount Draft(string serverUrl, OrgIdentity id)
    {
        var url = OrgAccount.NormalizeUrl(serverUrl);
        var key = OrgAccount.KeyFor(url);
        // Unreachable server: a provisional identity (key as name) keeps it revisitable — DoRefreshAsync fills it in.
        return new OrgAccount { Key = key, ServerUrl = url, OrgName = id?.Name ?? key, ShortName = id?.ShortName, LogoUrl = id?.LogoUrl, Color = id?.Color ?? Palette[_accounts.Count % Palette.Length], };
    }

    public async Task AddAsync(OrgAccount account, SytaraUser me)
    {
        account.UserId = me?.Id;
        account.DisplayName = me?.DisplayName;
        account.Status = me is { IsActive: false } ? OrgAccountStatus.Locked : OrgAccountStatus.Active;
        if (Find(account.Key) is { } existing)
        {
            existing.UserId = account.UserId;
            existing.DisplayName = account.DisplayName;
            existing.Status = account.Status;
            existing.OrgName = account.OrgName; existing.ShortName ??= account.ShortName;
        }
        else _accounts.Add(account);
        await SaveAsync();
    }

    public async Task RemoveAsync(string key)
    {
        var acc = Find(key);
        if (acc is null) return;
        try { await js.InvokeVoidAsync("sytara.storage.remove", acc.TokenStorageKey); } catch { }
        _accounts.Remove(acc);
        if (acc.IsPrimary)
        {
            // the token lives at a fixed key: re-home it under the new primary
            var next = _accounts.FirstOrDefault();
            if (next is not null)
            {
                try
                {
                    var token = await js.InvokeAsync<string>("sytara.storage.get", next.TokenStorageKey);
                    await js.InvokeVoidAsync("sytara.storage.remove", next.TokenStorageKey);
                    next.IsPrimary = true;
                    if (!string.IsNullOrEmpty(token)) await js.InvokeVoidAsync("sytara.storage.set", next.TokenStorageKey, token);
                }
                catch { next.IsPrimary = true; }
            }
        }
        await SaveAsync();
    }

    /// <summary>The primary address moved (new build): another key — identity taken from the given one when present.</summary>
    public async Task SetPrimaryServerAsync(string serverUrl, OrgIdentity id)
    {
        var url = OrgAccount.NormalizeUrl(serverUrl);
        var primary = Primary;
        if (primary.ServerUrl == url && id is null) return;
        primary.ServerUrl = url;
        primary.Key = OrgAccount.KeyFor(url);
        if (id is not null)
        {
            primary.OrgName = id.Name; primary.ShortName = id.ShortName;
            if (id.Color is not null) primary.Color = id.Color;
            primary.LogoUrl = id.LogoUrl;
        }
        await SaveAsync();
    }

    /// <summary>Records an organization account's status; nothing is saved when it is unchanged.</summary>
    public async Task SetStatusAsync(string key, OrgAccountStatus status)
    {
        var acc = Find(key);
        if (acc is null || acc.Status == status) return;
        acc.Status = status;
        await SaveAsync();
    }

    /// <summary>Refreshes the cached user id and display name; a blocked account becomes active again.</summary>
    public async Task UpdateIdentityAsync(string key, SytaraUser me)
    {
        var acc = Find(key);
        if (acc is null || me is null) return;
        if (acc.UserId == me.Id && acc.DisplayName == me.DisplayName && acc.Status == OrgAccountStatus.Active) return;
        acc.UserId = me.Id;
        acc.DisplayName = me.DisplayName;
        if (acc.Status == OrgAccountStatus.Blocked) acc.Status = OrgAccountStatus.Active;
        await SaveAsync();
    }

    /// <summary>Adds an organization being joined from outside its own site and marks it as pending.</summary>
    public async Task BeginExternalAddAsync(OrgAccount account)
    {
        if (Find(account.Key) is null) _accounts.Add(account);
        await SaveAsync();
        try { await js.InvokeVoidAsync("sytara.storage.set", PendingKey, account.Key); } catch { }
    }

    /// <summary>Finishes a pending external add: stores the token handed back in the URL hash, or drops the account when it never got a user.</summary>
    public async Task CompletePendingExternalAddAsync()
    {
        string key = null;
        try { key = await js.InvokeAsync<string>("sytara.storage.get", PendingKey); } catch { }
        if (string.IsNullOrEmpty(key)) return;
        try { await js.InvokeVoidAsync("sytara.storage.remove", PendingKey); } catch { }
        var acc = Find(key);
        if (acc is null || acc.IsPrimary) return;
        var hash = "";
        try { hash = await js.InvokeAsync<string>("eval", "location.hash || ''"); } catch { }
        const string prefix = "#token=";
        if (hash.StartsWith(prefix))
        {
            var token = Uri.UnescapeDataString(hash[prefix.Length..]);
            try
            {
                await js.InvokeVoidAsync("sytara.storage.set", acc.TokenStorageKey, token);
                await js.InvokeVoidAsync("history.replaceState", null, "", "/");
            }
            catch { }
        }
        else if (acc.UserId is null)
        {
            _accounts.Remove(acc);
            await SaveAsync();
        }
    }

    public Task ReloadAppAsync() => js.InvokeVoidAsync("location.reload").AsTask();

}
