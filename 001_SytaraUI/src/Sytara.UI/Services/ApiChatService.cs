using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.JSInterop;
using Sytara.Shared;
using Sytara.Shared.Contracts;
using Sytara.UI.Components;
using AutoReplySettings = Sytara.Shared.AutoReplySettings;

namespace Sytara.UI.Services;

/// <summary>
/// Klient API: REST do logowania i baseline'u, SignalR do czatu na żywo.
/// Trzyma snapshot lokalnie i optymistycznie aktualizuje UI przy wysyłaniu.
/// </summary>
public sealed class ApiChatService : IChatService, IAsyncDisposable
{
    /// <summary>
    /// Replaced rather than mutated in OnUserUpserted, so a render that is enumerating the old list
    /// is not disturbed.
    /// </summary>
    private List<SytaraUser> _users = [];
    private readonly List<Chat> _chats = [];
    private readonly Dictionary<string, List<Message>> _messages = [];
    private List<ChatFolder> _lists = [];
    /// <summary>
    /// Guards the message-list swaps in ChangeList, the snapshot rebuild in SyncAsync and the
    /// user-list swap in OnUserUpserted.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Pending join-request counts per chat. They come from GetJoinRequestsAsync or the
    /// JoinRequestsChanged push; an unknown chat reads as 0.
    /// </summary>
    private readonly Dictionary<string, int> _joinPending = [];

    private readonly UiState _ui;
    private readonly IJSRuntime _js;
    private readonly HttpClient _http;
    private readonly string _baseUrl;
    private readonly string TokenKey;
    private const int PageSize = 50;

    private HubConnection? _hub;
    private string? _token;

    private SytaraUser? _me;
    private List<QuickReply> _quick = [];
    private bool _initialized;
    private bool _quickLoaded;
    private int _tempSeq;
    private DateTimeOffset _lastTypingSent;
    private DateTimeOffset _lastActivitySent;
    private string? _lastActivityKind;
    /// <summary>
    /// One task per URL, so concurrent requests for the same link share a single fetch.
    /// </summary>
    private readonly Dictionary<string, Task<LinkPreview?>> _linkPreviews = [];
    private readonly Dictionary<string, List<PinInfo>> _pins = [];
    private HashSet<string> _savedContacts = [];
    public int ActivityUnread { get; private set; }
    private readonly List<ActivityItem> _activity = [];
    private bool _activityMore = true;

    public IReadOnlyList<ActivityItem> CachedActivity => _activity;
    public bool ActivityHasMore => _activityMore;

    /// <summary>
    /// A null page (no hub or a failed call) returns the cache untouched. A first page, with no
    /// beforeId, replaces the cache, and later pages are merged by Id.
    /// </summary>
    public async Task<IReadOnlyList<ActivityItem>> LoadActivityAsync(string? beforeId = null, int take = 60)
    {
        var page = await Invoke<List<ActivityItem>>("GetActivity", "all", beforeId, take);
        if (page is null) return _activity;
        if (beforeId is null) _activity.Clear();
        foreach (var a in page)
            if (_activity.All(x => x.Id != a.Id)) _activity.Add(a);
        // Kept newest first whatever order the pages arrive in.
        _activity.Sort((a, b) => b.CreatedAt.CompareTo(a.CreatedAt));
        // With take = 60, a page of 60 means more may exist and a page of 59 ends paging.
        _activityMore = page.Count >= take;
        Notify();
        return _activity;
    }

    /// <summary>
    /// Marks read locally first. Null ids mean all items, and the counter is zeroed at once.
    /// </summary>
    public async Task MarkActivityReadAsync(IEnumerable<string>? ids = null)
    {
        var idList = ids?.ToList();
        foreach (var a in _activity)
            if (idList is null || idList.Contains(a.Id)) a.IsRead = true;
        if (idList is null) ActivityUnread = 0;
        Notify();
        var n = await Invoke<int?>("MarkActivityRead", idList);
        // The server's remaining count, when returned, overrides the local counter.
        if (n is { } v) { ActivityUnread = v; Notify(); }
    }

    public async Task SendTextWithMentionsAsync(string chatId, string text, string? replyToId, IReadOnlyList<string> mentions)
    {
        // Without mentions this goes through the plain SendText path.
        if (mentions.Count == 0) { await SendTextAsync(chatId, text, replyToId); return; }
        text = text.Trim();
        if (text.Length == 0 || GetChat(chatId) is not { } c) return;
        // Channels accept posts only from their admins; anyone else returns without sending.
        if (c.Kind == ChatKind.Channel && !c.AdminIds.Contains(MeId)) return;
        var tmp = new Message
        {
            Id = TempId("m"), ChatId = chatId, SenderId = MeId, Text = text, ReplyToId = replyToId,
            Status = MessageStatus.Sending, SentAt = DateTimeOffset.Now, Mentions = [.. mentions],
        };
        List(chatId).Add(tmp);
        c.DraftText = null;
        Notify();
        var real = await Invoke<Message>("SendTextMentions", chatId, text, replyToId, mentions.ToList());
        // Invoke gives null on failure, and ReplaceTemp then removes the optimistic message.
        ReplaceTemp(tmp, real);
    }

    public async Task SendTextExAsync(string chatId, string text, string? replyToId, IReadOnlyList<string> mentions, bool noPreview)
    {
        // With previews allowed this is the same as a send with mentions.
        if (!noPreview) { await SendTextWithMentionsAsync(chatId, text, replyToId, mentions); return; }
        text = text.Trim();
        if (text.Length == 0 || GetChat(chatId) is not { } c) return;
        if (c.Kind == ChatKind.Channel && !c.AdminIds.Contains(MeId)) return;
        var tmp = new Message
        {
            Id = TempId("m"), ChatId = chatId, SenderId = MeId, Text = text, ReplyToId = replyToId,
            Status = MessageStatus.Sending, SentAt = DateTimeOffset.Now, Mentions = [.. mentions], NoPreview = true,
        };
        List(chatId).Add(tmp);
        c.DraftText = null;
        Notify();
        var real = await Invoke<Message>("SendTextOpts", chatId, text, replyToId, mentions.ToList(), true);
        ReplaceTemp(tmp, real);
    }

    /// <summary>
    /// Unlike Invoke, admin calls surface every failure as AdminOperationException, including a
    /// missing hub, so callers can show the message.
    /// </summary>
    private async Task<T> AdminCall<T>(string method, params object?[] args)
    {
        if (_hub is null) throw new AdminOperationException("Brak połączenia z serwerem");
        try { return await _hub.InvokeCoreAsync<T>(method, args); }
        catch (Exception ex) { throw new AdminOperationException(CleanHubError(ex.Message)); }
    }

    private async Task AdminCall(string method, params object?[] args)
    {
        if (_hub is null) throw new AdminOperationException("Brak połączenia z serwerem");
        try { await _hub.InvokeCoreAsync(method, args); }
        catch (Exception ex) { throw new AdminOperationException(CleanHubError(ex.Message)); }
    }

    /// <summary>
    /// Keeps only the text after "HubException: " (14 characters). "…HubException: Brak uprawnień"
    /// becomes "Brak uprawnień", and messages without the marker pass through unchanged.
    /// </summary>
    private static string CleanHubError(string msg)
    {
        var i = msg.IndexOf("HubException: ", StringComparison.Ordinal);
        return i < 0 ? msg : msg[(i + 14)..];
    }

    public async Task<Chat> CreateGroupAsAdminAsync(string title, string? description, IEnumerable<string> memberIds, IEnumerable<string> adminIds, bool isChannel)
        => await AdminCall<Chat>("CreateGroupAsAdmin", title, description, memberIds.ToList(), adminIds.ToList(), isChannel);

    public Task DeactivateUserAsync(string userId) => AdminCall("DeactivateUser", userId);

    /// <summary>
    /// Local state is dropped only after the server call succeeds, because AdminCall throws on
    /// failure.
    /// </summary>
    public async Task DeleteChatAsync(string chatId)
    {
        await AdminCall("DeleteChat", chatId);
        _chats.RemoveAll(c => c.Id == chatId);
        _messages.Remove(chatId);
        if (_ui.ActiveChatId == chatId) _ui.OpenChat(null);
        Notify();
    }

    public async Task<IReadOnlyList<Chat>> AdminListChatsAsync()
        => await AdminCall<List<Chat>>("AdminListChats");

    /// <summary>
    /// Imported messages without a sender id are matched to a known user by sender name. The lazy
    /// Select runs once, at ToList.
    /// </summary>
    public async Task<int> ImportHistoryAsync(string chatId, IBrowserFile file)
    {
        var parsed = (await ParseImportFileAsync(file)).Select(m =>
        {
            if (m.SenderId is null && m.SenderName is { } n
                && AdminChatImportParser.MatchUser(n, _users) is { } uid)
                return m with { SenderId = uid };
            return m;
        });
        return await ImportParsedAsync(chatId, parsed.ToList());
    }

    public async Task<Invite> CreateInviteAsync(CreateInviteRequest request)
        => await AdminCall<Invite>("CreateInvite", request);

    public async Task<IReadOnlyList<Invite>> ListInvitesAsync()
        => await AdminCall<List<Invite>>("ListInvites");

    public Task RevokeInviteAsync(string inviteId) => AdminCall("RevokeInvite", inviteId);

    public async Task<string> ResetUserPasswordAsync(string userId)
        => await AdminCall<string>("ResetUserPassword", userId);

    public async Task<SytaraUser> AdminSaveUserAsync(Sytara.Shared.Contracts.AdminUserInput input)
    {
        var u = await AdminCall<SytaraUser>("AdminSaveUser", input);
        // Applied locally right away instead of waiting for the hub echo.
        OnUserUpserted(u);
        return u;
    }

    public Task<Sytara.Shared.Contracts.AdminUserDetails> AdminGetUserAsync(string userId)
        => AdminCall<Sytara.Shared.Contracts.AdminUserDetails>("AdminGetUser", userId);

    public Task AdminReactivateUserAsync(string userId) => AdminCall("AdminReactivateUser", userId);

    public async Task<Chat> AdminUpdateChatAsync(string chatId, string? title, string? description,
        bool calls, bool video, bool membersCanAdd, bool onlyAdminsEdit)
    {
        var c = await AdminCall<Chat>("AdminUpdateChat", chatId, title, description,
            calls, video, membersCanAdd, onlyAdminsEdit);
        UpsertChatLocal(c);
        return c;
    }

    /// <summary>
    /// Only replaces a chat that is already known. Unknown chats are not added, but the UI is still
    /// notified.
    /// </summary>
    private void UpsertChatLocal(Chat chat)
    {
        var idx = _chats.FindIndex(c => c.Id == chat.Id);
        if (idx >= 0) _chats[idx] = chat;
        Notify();
    }

    public async Task<Chat> AdminSetChatMembersAsync(string chatId, IEnumerable<string> memberIds, IEnumerable<string> adminIds)
    {
        var c = await AdminCall<Chat>("AdminSetChatMembers", chatId, memberIds.ToList(), adminIds.ToList());
        UpsertChatLocal(c);
        return c;
    }

    public async Task<IReadOnlyList<AuditEntry>> AdminListAuditAsync(int take = 300)
        => await AdminCall<List<AuditEntry>>("AdminListAudit", take);

    /// <summary>
    /// 20 MB = 20,971,520 bytes.
    /// </summary>
    private const long MaxImportBytes = 20L * 1024 * 1024;

    public static async Task<List<ImportedMessage>> ParseImportFileAsync(IBrowserFile file)
    {
        // Checked up front for a readable message; OpenReadStream enforces the same limit.
        if (file.Size > MaxImportBytes)
            throw new AdminOperationException("Plik jest za duży (maks. 20 MB)");
        using var s = file.OpenReadStream(MaxImportBytes);
        using var r = new StreamReader(s);
        var json = await r.ReadToEndAsync();
        try { return AdminChatImportParser.Parse(file.Name, json); }
        catch (System.Text.Json.JsonException jx)
        { throw new AdminOperationException("Nieprawidłowy JSON: " + jx.Message); }
    }

    public async Task<int> ImportParsedAsync(string chatId, IReadOnlyList<ImportedMessage> messages)
    {
        // Web defaults give camelCase property names.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(messages, new JsonSerializerOptions(JsonSerializerDefaults.Web));
        using var form = new MultipartFormDataContent();
        using var content = new ByteArrayContent(bytes);
        content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
        form.Add(content, "file", "import.json");
        using var resp = await _http.PostAsync(ApiRoutes.Import(chatId), form);
        if (!resp.IsSuccessStatusCode)
        {
            string? err = null;
            // The server's "error" field is read on a best-effort basis. Without it, the message
            // carries the status code.
            try { var p = await resp.Content.ReadFromJsonAsync<JsonElement>(); err = p.GetProperty("error").GetString(); }
            catch { }
            throw new AdminOperationException(err ?? $"Import nie powiódł się ({(int)resp.StatusCode})");
        }
        // A missing body counts as 0 imported.
        return (await resp.Content.ReadFromJsonAsync<ImportResult>())?.Imported ?? 0;
    }

    private AppInfo? _appInfo;
    /// <summary>
    /// Only a successful response is cached. After a failure each call retries and returns a fresh
    /// default.
    /// </summary>
    public async Task<AppInfo> GetAppInfoAsync()
    {
        if (_appInfo is not null) return _appInfo;
        try { _appInfo = await _http.GetFromJsonAsync<AppInfo>("api/app-info"); }
        catch (Exception ex) { Console.WriteLine("[SYTARA] app-info: " + ex.Message); }
        return _appInfo ?? new AppInfo();
    }

    public async Task<AppInfo> SaveAppSettingsAsync(AppInfo settings)
    {
        using var resp = await _http.PutAsJsonAsync("api/admin/app-settings", settings);
        if (!resp.IsSuccessStatusCode)
            throw new InvalidOperationException(await ReadProblemAsync(resp) ?? $"Błąd {(int)resp.StatusCode}");
        _appInfo = await resp.Content.ReadFromJsonAsync<AppInfo>();
        Notify();
        return _appInfo!;
    }

    public async Task<TermsStatus> GetTermsStatusAsync()
    {
        // Any failure reads as terms not accepted.
        try { return await _http.GetFromJsonAsync<TermsStatus>("api/me/terms") ?? new(false, null); }
        catch { return new(false, null); }
    }

    public async Task AcceptTermsAsync()
    {
        using var r = await _http.PostAsync("api/me/terms/accept", null);
        r.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Returns null on any failure and fills LastAuthError, and LastAuthCode when the body provides
    /// one. Both are reset at the start of every call.
    /// </summary>
    private async Task<AuthResponse?> AuthPostAsync(string url, object body)
    {
        LastAuthError = null; LastAuthCode = null;
        try
        {
            using var resp = await _http.PostAsJsonAsync(url, body);
            if (resp.IsSuccessStatusCode)
                return await resp.Content.ReadFromJsonAsync<AuthResponse>();
            var raw = await resp.Content.ReadAsStringAsync();
            try
            {
                using var doc = JsonDocument.Parse(raw);
                var root = doc.RootElement;
                if (root.TryGetProperty("detail", out var d)) LastAuthError = d.GetString();
                // Kod błędu w polu "code", a gdy go brak — w "title".
                if (root.TryGetProperty("code", out var code) && code.ValueKind == JsonValueKind.String)
                    LastAuthCode = code.GetString();
                else if (root.TryGetProperty("title", out var t) && t.ValueKind == JsonValueKind.String)
                    LastAuthCode = t.GetString();
            }
            catch { }
            // A non-JSON error body still yields a message with the status code.
            LastAuthError ??= $"Błąd {(int)resp.StatusCode}";
        }
        catch (Exception ex)
        {
            LastAuthError = "Brak połączenia z serwerem";
            Console.WriteLine($"[SYTARA] {url}: {ex.Message}");
        }
        return null;
    }

    public async Task<bool> PasswordLoginAsync(string login, string password, string? totpCode)
    {
        var auth = await AuthPostAsync("api/auth/password",
            new PasswordLoginRequest(login.Trim(), password,
                string.IsNullOrWhiteSpace(totpCode) ? null : totpCode.Trim()));
        // SignInWithAsync returns false for a null response. The catch covers failures while
        // starting the session, such as a rejected sync.
        try { return await SignInWithAsync(auth); }
        catch (Exception ex) { LastAuthError = "Nie udało się rozpocząć sesji"; Console.WriteLine($"[SYTARA] password: {ex.Message}"); return false; }
    }

    public async Task<bool> VerifyCodeAsync(string phone, string code, string? totpCode)
    {
        var auth = await AuthPostAsync("api/auth/verify",
            new VerifyCodeRequest(Sytara.UI.Components.Format.NormalizePhone(phone), code.Trim(),
                string.IsNullOrWhiteSpace(totpCode) ? null : totpCode.Trim()));
        try { return await SignInWithAsync(auth); }
        catch (Exception ex) { LastAuthError = "Nie udało się rozpocząć sesji"; Console.WriteLine($"[SYTARA] verify: {ex.Message}"); return false; }
    }

    public Task<TotpSetupResponse?> TotpSetupAsync()
        => PostAsync<TotpSetupResponse>("api/auth/totp/setup", null);
    /// <summary>
    /// The server-side policy is reloaded after each successful 2FA change.
    /// </summary>
    public async Task<TotpEnabledResponse?> TotpEnableAsync(string code)
    {
        var r = await PostAsync<TotpEnabledResponse>("api/auth/totp/enable",
            new TotpCodeRequest(code.Trim()));
        if (r is not null) await RefreshSecurityPolicyAsync();
        return r;
    }
    public async Task<bool> TotpDisableAsync(string code)
    {
        var ok = await PostOkAsync("api/auth/totp/disable", new TotpCodeRequest(code.Trim()));
        if (ok) await RefreshSecurityPolicyAsync();
        return ok;
    }
    public async Task<TotpEnabledResponse?> TotpNewRecoveryCodesAsync(string code)
    {
        var r = await PostAsync<TotpEnabledResponse>("api/auth/totp/recovery-codes",
            new TotpCodeRequest(code.Trim()));
        if (r is not null) await RefreshSecurityPolicyAsync();
        return r;
    }

    // Sesje i blokady użytkownika (Admin)
    public async Task<IReadOnlyList<UserSessionInfo>> AdminGetUserSessionsAsync(string userId)
        => await AdminCall<List<UserSessionInfo>>("GetUserSessions", userId);
    public Task<int> AdminRevokeAllSessionsAsync(string userId) => AdminCall<int>("RevokeAllUserSessions", userId);
    public Task AdminRevokeSessionAsync(string userId, string sessionId) => AdminCall("RevokeUserSession", userId, sessionId);
    /// <summary>
    /// Errors are swallowed, and the caller gets null.
    /// </summary>
    public async Task<UserStatusInfo?> GetUserStatusAsync(string userId)
        => (await InvokeOrError<UserStatusInfo>("GetUserStatus", userId)).Value;

    /// <summary>Względne URL-e z API zamienia na absolutne.</summary>
    private string? AbsoluteUrl(string? u)
        => u is null || u.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || u.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            ? u
            : (_baseUrl ?? "").TrimEnd('/') + "/" + u.TrimStart('/');

    public ApiChatService(UiState ui, IJSRuntime js, ApiChatOptions options)
    {
        _ui = ui;
        _js = js;
        // The trailing slash is trimmed once here. The HttpClient base gets exactly one back, so
        // relative paths such as "api/sync" resolve under it.
        _baseUrl = options.BaseUrl.TrimEnd('/');
        // A blank storage key falls back to the default.
        TokenKey = string.IsNullOrWhiteSpace(options.TokenStorageKey) ? "sytara.token" : options.TokenStorageKey;
        _http = new HttpClient { BaseAddress = new Uri(_baseUrl + "/") };
    }

    // ── IChatService: snapshot ──
    public SytaraUser CurrentUser => _me!;
    public bool IsSignedIn => _me is not null;
    public IReadOnlyList<SytaraUser> Users => _users;
    public IReadOnlyList<ChatFolder> Lists => _lists;
    public IReadOnlyList<Chat> Chats
    {
        get
        {
            var me = _me?.Id;
            // Before sign-in every chat passes. Chats with no member list are shown to everyone.
            // Pinned chats come first, then the latest message, or the creation time for empty
            // chats.
            return _chats.Where(c => me is null || c.MemberIds.Count == 0 || c.MemberIds.Contains(me))
                .OrderByDescending(c => c.Pinned)
                .ThenByDescending(c => LastMessage(c.Id)?.SentAt ?? c.CreatedAt)
                .ToList();
        }
    }
    public Sytara.Shared.Message? LastMessage(string chatId)
        => GetMessages(chatId).LastOrDefault();
    public IReadOnlyList<QuickReply> QuickReplies => _quick;
    public event Action? Changed;
    public event Action<string, string>? Typing;

    private void Notify() => Changed?.Invoke();
    private string MeId => _me?.Id ?? "";
    private string TempId(string p) => $"tmp-{p}-{++_tempSeq}";

    public SytaraUser? GetUser(string id) => _users.FirstOrDefault(u => u.Id == id);
    public Chat? GetChat(string id) => _chats.FirstOrDefault(c => c.Id == id);

    public IReadOnlyList<Sytara.Shared.Message> GetMessages(string chatId)
        => _messages.TryGetValue(chatId, out var l) ? l : [];
    public Sytara.Shared.Message? GetMessage(string chatId, string messageId)
        => GetMessages(chatId).FirstOrDefault(m => m.Id == messageId);
    public bool IsTyping(string chatId)
        => _act.TryGetValue(chatId, out var d) && d.Count > 0;

    /// <summary>
    /// Creates and stores an empty list on first access, unlike GetMessages.
    /// </summary>
    private List<Sytara.Shared.Message> List(string chatId)
        => _messages.TryGetValue(chatId, out var l) ? l : _messages[chatId] = [];

    // Zmiana listy wiadomości pod blokadą, na nowej liście: render, który jeszcze czyta starą, nie zostanie zakłócony
    // zdarzeniem z huba, a lista podmieniona w czasie zapytania jest brana na nowo.
    private void ChangeList(string chatId, Action<List<Sytara.Shared.Message>> change)
    {
        lock (_lock)
        {
            var list = List(chatId).ToList();
            change(list);
            _messages[chatId] = list;
        }
    }

    // ── Inicjalizacja: restore tokenu, REST sync, połączenie SignalR ──
    public async Task InitializeAsync()
    {
        // When JS interop is unavailable, for example while prerendering, the service simply stays
        // signed out.
        string? token = null;
        try
        {
            token = await _js.InvokeAsync<string?>("sytara.storage.get", TokenKey);
        }
        catch { return; } // brak JS (prerendering) -> ekran logowania

        if (string.IsNullOrEmpty(token)) return;
        await StartSessionAsync(token);
    }

    /// <summary>
    /// Order matters. The bearer header must be set before the sync, and the sync must fill
    /// CurrentUser before the hub's session-start steps read its role.
    /// </summary>
    private async Task StartSessionAsync(string token)
    {
        _token = token;
        _http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        await SyncAsync();
        await ConnectHubAsync();
        _ = RefreshSecurityPolicyAsync();
    }

    private async Task SyncAsync()
    {
        using var resp = await _http.GetAsync("api/sync");
        // A 401 or 403 records the block details before throwing, so the login screen can show
        // them.
        if (resp.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
        {
            // 403 = konto/organizacja zablokowana przez administratora
            BlockInfo = await ReadBlockInfoAsync(resp);
            throw new HttpRequestException("Unauthorized", null, resp.StatusCode);
        }
        resp.EnsureSuccessStatusCode();
        var snap = await resp.Content.ReadFromJsonAsync<SyncSnapshot>()
            ?? throw new InvalidOperationException("Pusty snapshot");

        lock (_lock)
        {
            // zachowaj optymistyczne wiadomości jeszcze niepotwierdzone
            var pending = _messages.Values.SelectMany(l => l)
                .Where(m => m.Status == MessageStatus.Sending && m.Id.StartsWith("tmp-")).ToList();

            _users.Clear(); _users.AddRange(snap.Users);
            // The current user is always present in _users, and _me points at that same instance.
            if (!_users.Any(u => u.Id == snap.CurrentUser.Id)) _users.Add(snap.CurrentUser);
            _me = _users.First(u => u.Id == snap.CurrentUser.Id);
            _chats.Clear(); _chats.AddRange(snap.Chats);
            _lists.Clear(); _lists.AddRange(snap.Lists);
            _messages.Clear();
            foreach (var (cid, msgs) in snap.Messages)
                _messages[cid] = [.. msgs.OrderBy(m => m.SentAt)];
            foreach (var p in pending) List(p.ChatId).Add(p);
        }
        Notify();
    }

    private async Task ConnectHubAsync()
    {
        // The previous connection is disposed first so its handlers stop firing.
        if (_hub is not null) { await _hub.DisposeAsync(); _hub = null; }

        var hub = new HubConnectionBuilder()
            .WithUrl($"{_baseUrl}/hubs/chat", o => o.AccessTokenProvider = () => Task.FromResult(_token))
            .WithAutomaticReconnect()
            .Build();

        hub.On<Message>("MessageUpserted", OnMessageUpserted);
        hub.On<string, string, MessageStatus>("MessageStatusChanged", (c, m, s) =>
        {
            var msg = GetMessage(c, m);
            // Status only moves forward in enum order, so a late lower status is ignored.
            if (msg is not null && s > msg.Status) { msg.Status = s; Notify(); }
        });
        hub.On<Chat>("ChatUpserted", OnChatUpserted);
        hub.On<string>("ChatRemoved", id =>
        {
            _chats.RemoveAll(c => c.Id == id);
            _messages.Remove(id);
            if (_ui.ActiveChatId == id) _ui.OpenChat(null);
            Notify();
        });
        hub.On<SytaraUser>("UserUpserted", OnUserUpserted);
        hub.On<string, Presence, DateTimeOffset>("PresenceChanged", (id, p, seen) =>
        {
            var u = GetUser(id);
            // Any non-offline presence proves the user has logged in at least once.
            if (u is not null) { u.Presence = p; u.LastSeen = seen; if (p != Presence.Offline) u.HasLoggedIn = true; Notify(); }
        });
        hub.On<string, string>("Typing", OnTyping);
        hub.On<string, string, string>("TypingKind", OnTypingKind);
        hub.On<string>("ReceiptsChanged", c => _receiptsChanged?.Invoke(c));
        RegisterListsAndClearHandlers(hub);
        RegisterCompaniesHandlers(hub);
        RegisterPinsHandlers(hub);
        RegisterContactsHandlers(hub);
        RegisterActivityHandlers(hub);
        RegisterDisappearingHandlers(hub);
        hub.On<string>("SessionRevoked", async reason =>
        {
            // The hub reason "blocked" maps to account_blocked and anything else to
            // session_revoked.
            var code = string.Equals(reason, "blocked", StringComparison.OrdinalIgnoreCase) ? "account_blocked" : "session_revoked";
            BlockInfo = new AccessBlockInfo(code, null, null, null);
            // Doczytaj z serwera komunikat i kontakt do blokady.
            try
            {
                // Probes the sync endpoint only to read the block details; the body is not
                // applied.
                using var resp = await _http.GetAsync("api/sync", HttpCompletionOption.ResponseHeadersRead);
                if (resp.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
                {
                    var info = await ReadBlockInfoAsync(resp);
                    // Server details are used only when they carry a message or contact. The
                    // server code is kept only when it is one of the two known codes.
                    BlockInfo = info.Message is null && info.Contact is null
                        ? BlockInfo
                        : info with { Code = info.Code is "account_blocked" or "session_revoked" ? info.Code : code };
                }
            }
            catch { }
            HandleUnauthorized();
        });
        hub.Reconnected += async _ =>
        {
            // Ignored after sign-out, or when this connection has been replaced by a newer one.
            if (_token is null || !ReferenceEquals(_hub, hub)) return;
            try { using var r = await _http.GetAsync("api/sync", HttpCompletionOption.ResponseHeadersRead);
                if (r.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
                {
                    var info = await ReadBlockInfoAsync(r);
                    BlockInfo = info;
                    HandleUnauthorized();
                }
                else if (r.IsSuccessStatusCode) await SyncAsync();
            }
            catch { }
            Notify();
        };
        hub.Closed += async ex =>
        {
            // A close caused by a rejected session signs out. Any other close only refreshes the
            // UI.
            if (_token is not null && ReferenceEquals(_hub, hub))
            {
                try
                {
                    using var r = await _http.GetAsync("api/sync", HttpCompletionOption.ResponseHeadersRead);
                    if (r.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
                    {
                        var info = await ReadBlockInfoAsync(r);
                        BlockInfo = info;
                        HandleUnauthorized();
                        return;
                    }
                }
                catch { }
            }
            Notify();
        };

        // Assigned before StartAsync, so the ReferenceEquals checks in the handlers already match
        // this connection.
        _hub = hub;
        await hub.StartAsync();
        HubConnected?.Invoke(hub);
        // These per-session resets run only after the hub has started, because some of them call
        // it.
        OnSessionStartedListsAndHistory();
        OnSessionStartedCompanies();
        OnSessionStartedPins();
        OnSessionStartedContacts();
        OnSessionStartedActivity();
    }

    /// <summary>Dostęp do połączenia hub i tokenu dla komponentów WebRTC (wywołania głosowe).</summary>
    public HubConnection? Hub => _hub;
    public event Action<HubConnection>? HubConnected;
    public string? Token => _token;
    public string BaseUrl => _baseUrl;

    private void HandleUnauthorized()
    {
        // Repeated rejections, such as SessionRevoked followed by Closed, sign out only once while
        // nobody is signed in.
        if (SessionRejected && _me is null) return;
        SessionRejected = true;
        SignOut();
    }

    public bool SessionRejected { get; private set; }
    public AccessBlockInfo? BlockInfo { get; private set; }
    /// <summary>
    /// Also clears SessionRejected, so a later rejection is handled again.
    /// </summary>
    public void DismissBlock() { BlockInfo = null; SessionRejected = false; Notify(); }

    /// <summary>Wyciąga ustrukturyzowaną informację o blokadzie (org./konta) z odpowiedzi 401 lub 403.</summary>
    private static async Task<AccessBlockInfo> ReadBlockInfoAsync(HttpResponseMessage resp)
    {
        try
        {
            var raw = await resp.Content.ReadAsStringAsync();
            if (!string.IsNullOrWhiteSpace(raw))
            {
                using var doc = JsonDocument.Parse(raw);
                // The default code is account_blocked for 403 and session_revoked for 401. The
                // element is cloned because the document is disposed.
                return ParseBlockInfo(doc.RootElement.Clone(), resp.StatusCode == System.Net.HttpStatusCode.Forbidden ? "account_blocked" : "session_revoked");
            }
        }
        catch { }
        return new AccessBlockInfo(resp.StatusCode == System.Net.HttpStatusCode.Forbidden ? "account_blocked" : "session_revoked", null, null, null);
    }

    private static AccessBlockInfo ParseBlockInfo(JsonElement e, string fallbackCode)
    {
        string? Val(string n)
        {
            if (e.ValueKind != JsonValueKind.Object) return null;
            foreach (var p in e.EnumerateObject())
                if (string.Equals(p.Name, n, StringComparison.OrdinalIgnoreCase) && p.Value.ValueKind == JsonValueKind.String)
                    return p.Value.GetString();
            return null;
        }
        // Keys match case-insensitively and only string values count. A bare JSON string body
        // becomes the message.
        return new(Val("code") ?? fallbackCode, Val("message") ?? (e.ValueKind == JsonValueKind.String ? e.GetString() : null), Val("orgName"), Val("contact"));
    }

    public async Task LogoutAsync()
    {
        // Usuń token z serwera, aby nie działał po drugiej stronie.
        try
        {
            // Server-side logout is best effort; local sign-out happens regardless.
            if (_token is not null)
                using (await _http.PostAsync("api/auth/logout", null)) { }
        }
        catch { }
        BlockInfo = null; SessionRejected = false;
        SignOut();
    }

    public void SignOut()
    {
        // Upewnij się, że połączenie SignalR jest odłączone od razu na froncie.
        var hc = _hub; _hub = null;
        if (hc is not null) _ = hc.DisposeAsync().AsTask();
        // The synchronous part of ClearTokenAsync nulls _token and the auth header before its
        // first await.
        _ = ClearTokenAsync();
        // Pins, activity and saved contacts are reset when the next session starts.
        _me = null; _users.Clear(); _chats.Clear(); _messages.Clear(); _act.Clear(); _lists.Clear();
        _ui.OpenChat(null);
        Notify();
    }

    private async Task ClearTokenAsync()
    {
        _token = null;
        _http.DefaultRequestHeaders.Authorization = null;
        try { await _js.InvokeVoidAsync("sytara.storage.remove", TokenKey); } catch { }
    }

    // ── Wysyłanie wiadomości (optymistyczne) ──
    public async Task SendTextAsync(string chatId, string text, string? replyToId = null)
    {
        text = text.Trim();
        // Whitespace-only text and unknown chats are ignored silently.
        if (text.Length == 0 || GetChat(chatId) is not { } c) return;
        if (c.Kind == ChatKind.Channel && !c.AdminIds.Contains(MeId)) return;

        // The tmp- prefix and the Sending status are what SyncAsync and OnMessageUpserted use to
        // recognise an optimistic message.
        var tmp = new Sytara.Shared.Message
        {
            Id = TempId("m"), ChatId = chatId, SenderId = MeId, Text = text,
            ReplyToId = replyToId, Status = MessageStatus.Sending, SentAt = DateTimeOffset.Now,
        };
        List(chatId).Add(tmp);
        c.DraftText = null;
        Notify();

        var real = await Invoke<Sytara.Shared.Message>("SendText", chatId, text, replyToId);
        ReplaceTemp(tmp, real);
    }

    public async Task SendAttachmentAsync(string chatId, Attachment attachment, MessageKind kind)
    {
        if (GetChat(chatId) is null) return;
        var tmp = new Sytara.Shared.Message
        {
            Id = TempId("m"), ChatId = chatId, SenderId = MeId, Kind = kind,
            Attachment = attachment, Status = MessageStatus.Sending, SentAt = DateTimeOffset.Now,
        };
        List(chatId).Add(tmp);
        Notify();
        var real = await Invoke<Sytara.Shared.Message>("SendAttachment", chatId, attachment, kind);
        ReplaceTemp(tmp, real);
    }

    public async Task SendFileAsync(string chatId, IBrowserFile file, MessageKind kind)
    {
        if (GetChat(chatId) is null) return;
        var ct = string.IsNullOrEmpty(file.ContentType) ? "application/octet-stream" : file.ContentType;
        var tmp = new Sytara.Shared.Message
        {
            Id = TempId("m"), ChatId = chatId, SenderId = MeId, Kind = kind,
            // Url jeszcze nie istnieje — placeholder pokazuje od razu samą informację (nazwa, rozmiar).
            Attachment = new Attachment { FileName = file.Name, SizeBytes = file.Size, ContentType = ct },
            Status = MessageStatus.Sending, SentAt = DateTimeOffset.Now,
        };
        List(chatId).Add(tmp);
        Notify();
        try
        {
            using var content = new MultipartFormDataContent();
            // Files over 50 MB make the read throw. The catch below then removes the placeholder.
            var stream = file.OpenReadStream(maxAllowedSize: 50L * 1024 * 1024);
            using var fileStream = new StreamContent(stream);
            fileStream.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(ct);
            content.Add(fileStream, "file", file.Name);
            using var resp = await _http.PostAsync("api/files", content);
            resp.EnsureSuccessStatusCode();
            var uploaded = await resp.Content.ReadFromJsonAsync<UploadedFileResponse>()
                ?? throw new InvalidOperationException("Brak odpowiedzi");
            // A relative URL from the server is made absolute against the base URL.
            var url = uploaded.Url.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                ? uploaded.Url : $"{_baseUrl}/{uploaded.Url.TrimStart('/')}";
            var att = new Attachment { FileName = uploaded.FileName, SizeBytes = uploaded.SizeBytes, ContentType = uploaded.ContentType, Url = url };
            var real = await Invoke<Sytara.Shared.Message>("SendAttachment", chatId, att, kind);
            ReplaceTemp(tmp, real);
        }
        catch (Exception ex)
        {
            Console.WriteLine("[SYTARA] upload: " + ex.Message);
            ReplaceTemp(tmp, null);
        }
    }

    /// <summary>
    /// Null real: the temp is dropped. Real already present (the hub echo arrived first): the temp
    /// is dropped. Otherwise the temp is replaced in place, or real is appended when a resync
    /// already removed the temp.
    /// </summary>
    private void ReplaceTemp(Sytara.Shared.Message tmp, Sytara.Shared.Message? real)
    {
        ChangeList(tmp.ChatId, list =>
        {
            var idx = list.IndexOf(tmp);
            if (real is null) { if (idx >= 0) list.RemoveAt(idx); }
            else if (list.FindIndex(m => m.Id == real.Id) >= 0) { if (idx >= 0) list.RemoveAt(idx); }
            else if (idx >= 0) list[idx] = real;
            else list.Add(real);
        });
        Notify();
    }

    public void EditMessage(string chatId, string messageId, string newText)
    {
        var m = GetMessage(chatId, messageId);
        // Only your own, not-deleted messages can be edited, and only to non-blank text.
        if (m is null || m.Deleted || m.SenderId != MeId || string.IsNullOrWhiteSpace(newText)) return;
        m.Text = newText.Trim(); m.Edited = true;
        Notify();
        // Not awaited. A server failure is only logged and the local edit stays.
        Invoke("EditMessage", chatId, messageId, m.Text);
    }

    public void DeleteMessage(string chatId, string messageId)
    {
        var m = GetMessage(chatId, messageId);
        if (m is null) return;
        m.Deleted = true; m.Text = ""; m.Reactions.Clear();
        Notify();
        Invoke("DeleteMessage", chatId, messageId);
    }

    public void ToggleReaction(string chatId, string messageId, string emoji)
    {
        var m = GetMessage(chatId, messageId);
        if (m is null) return;
        var me = MeId;
        // One reaction per user. The same emoji again removes it, and a different emoji moves it;
        // 👍 then ❤ leaves only ❤.
        var existing = m.Reactions.FirstOrDefault(r => r.UserIds.Contains(me));
        bool removing = existing?.Emoji == emoji;
        if (existing is not null) { existing.UserIds.Remove(me); if (existing.UserIds.Count == 0) m.Reactions.Remove(existing); }
        if (!removing)
        {
            var r = m.Reactions.FirstOrDefault(x => x.Emoji == emoji);
            if (r is null) { r = new Reaction { Emoji = emoji }; m.Reactions.Add(r); }
            r.UserIds.Add(me);
        }
        Notify();
        Invoke("ToggleReaction", chatId, messageId, emoji);
    }

    public void ToggleStar(string chatId, string messageId)
    {
        var m = GetMessage(chatId, messageId);
        if (m is null) return;
        m.Starred = !m.Starred;
        Notify();
        Invoke("ToggleStar", chatId, messageId);
    }

    public void ForwardMessage(string fromChatId, string messageId, string toChatId)
    {
        var src = GetMessage(fromChatId, messageId);
        if (src is null || GetChat(toChatId) is null) return;
        var tmp = new Sytara.Shared.Message
        {
            Id = TempId("m"), ChatId = toChatId, SenderId = MeId, Kind = src.Kind,
            Text = src.Text, Attachment = src.Attachment, Forwarded = true,
            Status = MessageStatus.Sending, SentAt = DateTimeOffset.Now,
        };
        List(toChatId).Add(tmp);
        Notify();
        // Runs in the background so the method can return right after the optimistic insert.
        _ = Task.Run(async () =>
        {
            var real = await Invoke<Sytara.Shared.Message>("Forward", fromChatId, messageId, toChatId);
            ReplaceTemp(tmp, real);
        });
    }

    public void MarkRead(string chatId)
    {
        if (GetChat(chatId) is not { } c) return;
        if (c.Unread > 0) { c.Unread = 0; Notify(); }
        Invoke("MarkRead", chatId);
    }

    public void SetDraft(string chatId, string? text)
    {
        if (GetChat(chatId) is not { } c) return;
        // Whitespace-only drafts are stored as null, and the server hears only about real changes.
        var value = string.IsNullOrWhiteSpace(text) ? null : text;
        var changed = c.DraftText != value;
        c.DraftText = value;
        if (changed) Invoke("SetDraft", chatId, value);
        // A "typing" signal goes out at most every 2.5 s while text exists. Clearing the draft
        // sends "stop" through SendActivity's throttle.
        if (value is not null && DateTimeOffset.Now - _lastTypingSent > TimeSpan.FromSeconds(2.5))
        {
            _lastTypingSent = DateTimeOffset.Now;
            Invoke("TypingKind", chatId, "typing");
        }
        else if (value is null && changed) SendActivity(chatId, "stop");
    }

    public Chat OpenDirect(string userId)
    {
        // An existing direct chat is reused and unarchived instead of creating a second one.
        var existing = _chats.FirstOrDefault(c => c.Kind == ChatKind.Direct && c.PeerId == userId);
        if (existing is not null)
        {
            if (existing.Archived) { existing.Archived = false; Invoke("SetChatFlag", existing.Id, ChatFlag.Archived, false); }
            return existing;
        }

        var peer = GetUser(userId) ?? throw new ArgumentException("Nieznany użytkownik", nameof(userId));
        var tmp = new Chat
        {
            Id = TempId("c"), Kind = ChatKind.Direct, Title = peer.DisplayName,
            PeerId = peer.Id, MemberIds = { MeId, peer.Id }, AvatarColor = peer.AvatarColor,
        };
        _chats.Add(tmp);
        Notify();
        // Not awaited. The temp chat is returned at once, and ResolveTempChat swaps in the real
        // one later.
        ResolveTempChat(tmp, Invoke<Chat>("OpenDirect", userId));
        return tmp;
    }

    public Chat CreateGroup(string title, IEnumerable<string> memberIds, string? description = null)
        => CreateGroupCore(title, memberIds, description, isChannel: false);

    public Chat CreateChannel(string title, IEnumerable<string> memberIds, string? description = null)
        => CreateGroupCore(title, memberIds, description, isChannel: true);

    private Chat CreateGroupCore(string title, IEnumerable<string> memberIds, string? description, bool isChannel)
    {
        // The creator is always the first member and the only admin; duplicates and self are
        // removed from the others.
        var others = memberIds.Where(id => id != MeId).Distinct().ToList();
        var tmp = new Chat
        {
            Id = TempId("c"), Kind = isChannel ? ChatKind.Channel : ChatKind.Group,
            Title = title.Trim(), Description = description, AdminIds = { MeId },
        };
        tmp.MemberIds.Add(MeId);
        tmp.MemberIds.AddRange(others);
        _chats.Add(tmp);
        Notify();
        ResolveTempChat(tmp, Invoke<Chat>("CreateGroup", title.Trim(), others, description, isChannel));
        return tmp;
    }

    private async Task ResolveTempChat(Chat tmp, Task<Chat?> call)
    {
        var real = await call;
        // The temp is removed in every case. A failed creation also closes the view if it was
        // showing the temp.
        _chats.Remove(tmp);
        if (real is not null)
        {
            var idx = _chats.FindIndex(c => c.Id == real.Id);
            if (idx >= 0) _chats[idx] = real; else _chats.Add(real);
            _messages.Remove(tmp.Id);
            if (_ui.ActiveChatId == tmp.Id) _ui.OpenChat(real.Id);
        }
        else if (_ui.ActiveChatId == tmp.Id) _ui.OpenChat(null);
        Notify();
    }

    private void SetFlag(string chatId, ChatFlag flag, bool value)
        => Invoke("SetChatFlag", chatId, flag, value);
    /// <summary>Limit 5 przypiętych czatów; przy błędzie serwera przypięcie jest cofane.</summary>
    public void TogglePin(string chatId)
    {
        if (GetChat(chatId) is not { } c) return;
        // The limit of 5 counts pinned chats among those visible in Chats.
        if (!c.Pinned && Chats.Count(x => x.Pinned) >= 5)
        { Sytara.UI.Components.ChatList.RequestToast("Możesz przypiąć maksymalnie 5 czatów"); return; }
        c.Pinned = !c.Pinned;
        Notify();
        // On a server error, a failed pin is rolled back and the server message is shown as a
        // toast.
        _ = PinFlag(c);
    }
    private async Task PinFlag(Chat c)
    {
        if (_hub is null) return;
        try { await _hub.InvokeAsync("SetChatFlag", c.Id, ChatFlag.Pinned, c.Pinned); }
        catch (Exception ex)
        {
            if (c.Pinned) { c.Pinned = false; Notify(); }
            var m = ex.Message; var i = m.IndexOf("HubException: ");
            if (i >= 0) m = m[(i + 14)..];
            Sytara.UI.Components.ChatList.RequestToast(m);
        }
    }
    public void ToggleMute(string chatId)
    {
        if (GetChat(chatId) is not { } c) return;
        c.Muted = !c.Muted; Notify(); SetFlag(chatId, ChatFlag.Muted, c.Muted);
    }
    public void ToggleArchive(string chatId)
    {
        if (GetChat(chatId) is not { } c) return;
        // Archiving also unpins the chat locally.
        c.Archived = !c.Archived; if (c.Archived) c.Pinned = false; Notify(); SetFlag(chatId, ChatFlag.Archived, c.Archived);
    }

    public void AddMembers(string chatId, IEnumerable<string> userIds)
    {
        if (GetChat(chatId) is not { } c || c.Kind == ChatKind.Direct) return;
        // Only ids not already in the chat are added and sent. If none remain, nothing is sent.
        var added = userIds.Distinct().Where(id => !c.MemberIds.Contains(id)).ToList();
        if (added.Count == 0) return;
        c.MemberIds.AddRange(added);
        Notify();
        Invoke("AddMembers", chatId, added);
    }

    public void RemoveMember(string chatId, string userId)
    {
        // Removing a member also drops their admin role.
        if (GetChat(chatId) is not { } c || c.Kind == ChatKind.Direct || !c.MemberIds.Remove(userId)) return;
        c.AdminIds.Remove(userId);
        Notify();
        Invoke("RemoveMember", chatId, userId);
    }

    public void LeaveChat(string chatId)
    {
        if (GetChat(chatId) is not { } c) return;
        _chats.Remove(c); _messages.Remove(chatId);
        if (_ui.ActiveChatId == chatId) _ui.OpenChat(null);
        Notify();
        Invoke("LeaveChat", chatId);
    }

    public async Task<int> LoadOlderAsync(string chatId)
    {
        // The oldest confirmed message is the paging cursor, with temps skipped. An empty chat
        // sends null.
        var oldest = List(chatId).FirstOrDefault(m => !m.Id.StartsWith("tmp-"))?.Id;
        var page = await Invoke<List<Sytara.Shared.Message>>("GetMessages", chatId, oldest, PageSize)
            ?? throw new InvalidOperationException("Nie udało się wczytać starszych wiadomości");
        if (page.Count == 0) return 0;
        ChangeList(chatId, list =>
        {
            var known = list.Select(m => m.Id).ToHashSet();
            // Older messages are prepended, skipping ids already present.
            list.InsertRange(0, page.Where(m => !known.Contains(m.Id)));
        });
        Notify();
        // Counts the whole page, including duplicates, so a positive value does not mean anything
        // new was added.
        return page.Count;
    }

    // ── Admin ──
    public SytaraUser CreateUser(string phone, string displayName, string? department, string? jobTitle, UserRole role)
    {
        // Rejects a duplicate phone by comparing normalised numbers.
        if (!Format.IsValidPlPhone(phone)) throw new ArgumentException("Nieprawidłowy numer telefonu", nameof(phone));
        if (string.IsNullOrWhiteSpace(displayName)) throw new ArgumentException("Podaj imię i nazwisko", nameof(displayName));
        var norm = Format.NormalizePhone(phone);
        if (_users.Any(u => Format.NormalizePhone(u.Phone) == norm))
            throw new InvalidOperationException("Użytkownik z tym numerem już istnieje");

        var tmp = new SytaraUser
        {
            Id = TempId("u"), Phone = norm, DisplayName = displayName.Trim(),
            Department = string.IsNullOrWhiteSpace(department) ? null : department,
            JobTitle = string.IsNullOrWhiteSpace(jobTitle) ? null : jobTitle, Role = role,
        };
        _users.Add(tmp);
        Notify();
        // The server user replaces the temp, unless the hub echo already added it. A failed call
        // just removes the temp.
        _ = Task.Run(async () =>
        {
            var real = await Invoke<SytaraUser>("CreateUser", norm, tmp.DisplayName, tmp.Department, tmp.JobTitle, role);
            _users.Remove(tmp);
            if (real is not null && !_users.Any(u => u.Id == real.Id)) _users.Add(real);
            Notify();
        });
        return tmp;
    }

    public void UpdateUser(SytaraUser user)
    {
        var idx = _users.FindIndex(u => u.Id == user.Id);
        if (idx < 0) return;
        // The entry is replaced only when a different instance is passed. Direct chats with this
        // user take the new display name.
        if (!ReferenceEquals(_users[idx], user)) _users[idx] = user;
        foreach (var c in _chats.Where(c => c.Kind == ChatKind.Direct && c.PeerId == user.Id))
            c.Title = user.DisplayName;
        Notify();
        Invoke<SytaraUser>("UpdateUser", user); // echo serwera dotrze jako UserUpserted
    }

    public void SetUserActive(string userId, bool active)
    {
        if (GetUser(userId) is not { } u) return;
        u.IsActive = active;
        if (!active) u.Presence = Presence.Offline;
        Notify();
        Invoke("SetUserActive", userId, active);
    }

    public void UpdateProfile(string displayName, string about)
    {
        if (_me is null) return;
        if (!string.IsNullOrWhiteSpace(displayName)) _me.DisplayName = displayName.Trim();
        // A null "about" becomes an empty string.
        _me.About = about?.Trim() ?? "";
        Notify();
        Invoke<SytaraUser>("UpdateProfile", _me.DisplayName, _me.About);
    }

    public async ValueTask DisposeAsync()
    {
        if (_hub is not null) await _hub.DisposeAsync();
        _http.Dispose();
    }

    public int PendingJoinRequests(string chatId) => _joinPending.GetValueOrDefault(chatId);
    static string CleanError(Exception ex)
    { var m = ex.Message; var i = m.IndexOf("HubException: ", StringComparison.Ordinal); return i < 0 ? m : m[(i + 14)..]; }

    /// <summary>
    /// Returns null on success or the cleaned error text. The failure is returned rather than
    /// thrown.
    /// </summary>
    private async Task<string?> InvokeOrError(string method, params object?[] args)
    {
        if (_hub is null) return "Brak połączenia z serwerem";
        try { await _hub.InvokeCoreAsync(method, args); return null; }
        catch (Exception ex) { return CleanError(ex); }
    }
    private async Task<(T? Value, string? Error)> InvokeOrError<T>(string method, params object?[] args)
    {
        if (_hub is null) return (default, "Brak połączenia z serwerem");
        try { return (await _hub.InvokeCoreAsync<T>(method, args), null); }
        catch (Exception ex) { return (default, CleanError(ex)); }
    }

    // ── Ochrona rozmów ──
    public Task<string?> SetDisappearingAsync(string chatId, int seconds) => InvokeOrError("SetDisappearing", chatId, seconds);
    public Task<string?> SetDisappearExemptAsync(string chatId, IEnumerable<string> userIds) => InvokeOrError("SetDisappearExempt", chatId, userIds.ToList());
    public async Task<DisappearedPage?> GetDisappearedAsync(string chatId, DateTimeOffset? from, DateTimeOffset? to, string? beforeId, int take = 50)
        => (await InvokeOrError<DisappearedPage>("GetDisappearedMessages", chatId, from, to, beforeId, take)).Value;
    public async Task<int> RestoreDisappearedAsync(string chatId, IEnumerable<string>? ids)
    { var r = await InvokeOrError<int>("RestoreDisappeared", chatId, ids is null ? null : ids.ToList()); return r.Error is null ? r.Value : -1; }

    // ── Uprawnienia grup i link wejściowy ──
    public Task<string?> SetGroupPermissionsAsync(string chatId, GroupPermissions permissions) => InvokeOrError("SetGroupPermissions", chatId, permissions);
    public async Task<string?> GetGroupInviteLinkAsync(string chatId) => (await InvokeOrError<string>("GetGroupInviteLink", chatId)).Value;
    public async Task<string?> RevokeGroupInviteLinkAsync(string chatId, bool renew) => (await InvokeOrError<string>("RevokeGroupInviteLink", chatId, renew)).Value;
    public async Task<(JoinLinkResult? Result, string? Error)> JoinGroupByLinkAsync(string linkOrToken)
        => await InvokeOrError<JoinLinkResult>("JoinGroupByLink", linkOrToken);
    public async Task<IReadOnlyList<JoinRequestInfo>> GetJoinRequestsAsync(string chatId)
    { var (v, _) = await InvokeOrError<List<JoinRequestInfo>>("GetJoinRequests", chatId); _joinPending[chatId] = v?.Count ?? 0; return v ?? []; }
    public Task ResolveJoinRequestAsync(string chatId, string requestId, bool approve) => InvokeOrError("ResolveJoinRequest", chatId, requestId, approve);

    // ── Nowa grupa z historią ──
    public async Task<(Chat? Chat, string? Error)> CreateGroupExAsync(NewGroupRequest request)
    {
        var (chat, err) = await InvokeOrError<Chat>("CreateGroupEx", request);
        if (chat is not null) OnChatUpserted(chat);
        return (chat, err);
    }

    // ── Szybkie odpowiedzi (Smart Canned) ──
    public async Task<IReadOnlyList<QuickReply>> LoadQuickRepliesAsync()
    {
        var list = await Invoke<List<QuickReply>>("GetQuickReplies");
        if (list is not null) { _quick = list; _quickLoaded = true; Notify(); }
        return _quick;
    }
    public async Task EnsureQuickRepliesAsync()
    { if (!_quickLoaded) await LoadQuickRepliesAsync(); }
    /// <summary>
    /// Like InvokeOrError, but it logs, and non-hub failures get a generic message instead of the
    /// raw exception text.
    /// </summary>
    private async Task<(T? Value, string? Error)> TryInvoke<T>(string method, params object?[] args)
    {
        if (_hub is null) return (default, "Brak połączenia z serwerem");
        try { return (await _hub.InvokeCoreAsync<T>(method, args), null); }
        catch (Exception ex) { Console.WriteLine($"[SYTARA] {method}: {ex.Message}"); return (default, HubError(ex)); }
    }
    private static string HubError(Exception ex)
    {
        var msg = ex.Message;
        var i = msg.IndexOf("HubException: ", StringComparison.Ordinal);
        return i < 0 ? "Operacja nie powiodła się" : msg[(i + 14)..].Trim();
    }

    public async Task<string?> CreateEventAsync(string chatId, EventInfo ev, string? replyToId)
    {
        var (m, err) = await TryInvoke<Sytara.Shared.Message>("CreateEvent", chatId, ev, replyToId);
        // Added only when the hub push has not already delivered it.
        if (m is not null && List(chatId).All(x => x.Id != m.Id)) OnMessageUpserted(m);
        return err;
    }
    public async Task RespondEventAsync(string chatId, string messageId, string? answer)
    {
        var ev = GetMessage(chatId, messageId)?.Event;
        if (ev is not null)
        {
            // An empty answer withdraws your response.
            if (string.IsNullOrEmpty(answer)) ev.Responses.Remove(MeId); else ev.Responses[MeId] = answer;
            Notify();
        }
        await Invoke("RespondEvent", chatId, messageId, answer);
    }

    public async Task SendStickerAsync(string chatId, string stickerId, string? replyToId)
    {
        if (GetChat(chatId) is null) return;
        var tmp = new Sytara.Shared.Message
        {
            Id = TempId("m"), ChatId = chatId, SenderId = MeId, Kind = Sytara.Shared.MessageKind.Sticker,
            Text = stickerId, ReplyToId = replyToId, Status = MessageStatus.Sending, SentAt = DateTimeOffset.Now,
        };
        List(chatId).Add(tmp);
        Notify();
        var real = await Invoke<Sytara.Shared.Message>("SendSticker", chatId, stickerId, replyToId);
        ReplaceTemp(tmp, real);
    }

    public async Task<string?> SendContactCardAsync(string chatId, string userId, string? replyToId)
    {
        var (m, err) = await TryInvoke<Sytara.Shared.Message>("SendContactCard", chatId, userId, replyToId);
        if (m is not null && List(chatId).All(x => x.Id != m.Id)) OnMessageUpserted(m);
        return err;
    }

    public async Task SendAudioFileAsync(string chatId, IBrowserFile file, int? durationSeconds, string? waveform, string? replyToId)
    {
        if (GetChat(chatId) is null) return;
        var ct = string.IsNullOrEmpty(file.ContentType) ? "audio/mpeg" : file.ContentType;
        var tmp = new Sytara.Shared.Message
        {
            Id = TempId("m"), ChatId = chatId, SenderId = MeId,
            Kind = Sytara.Shared.MessageKind.Audio, ReplyToId = replyToId,
            Attachment = new Attachment { FileName = file.Name, SizeBytes = file.Size, ContentType = ct,
                DurationSeconds = durationSeconds, Waveform = waveform },
            Status = MessageStatus.Sending, SentAt = DateTimeOffset.Now,
        };
        List(chatId).Add(tmp);
        Notify();
        try
        {
            using var content = new MultipartFormDataContent();
            var stream = file.OpenReadStream(maxAllowedSize: 50L * 1024 * 1024);
            using var fileStream = new StreamContent(stream);
            fileStream.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(ct);
            content.Add(fileStream, "file", file.Name);
            using var resp = await _http.PostAsync("api/files", content);
            resp.EnsureSuccessStatusCode();
            var uploaded = await resp.Content.ReadFromJsonAsync<UploadedFileResponse>()
                ?? throw new InvalidOperationException("Brak odpowiedzi");
            var url = uploaded.Url.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                ? uploaded.Url : $"{_baseUrl}/{uploaded.Url.TrimStart('/')}";
            var att = new Attachment { FileName = uploaded.FileName, SizeBytes = uploaded.SizeBytes, ContentType = ct,
                Url = url, DurationSeconds = durationSeconds, Waveform = waveform };
            var real = await Invoke<Sytara.Shared.Message>("SendVoice", chatId, att, replyToId);
            ReplaceTemp(tmp, real);
        }
        catch (Exception ex)
        {
            Console.WriteLine("[SYTARA] audio: " + ex.Message);
            ReplaceTemp(tmp, null);
        }
    }

    public async Task<string?> SaveQuickReplyAsync(QuickReply reply)
    {
        var (r, err) = await TryInvoke<QuickReply>("SaveQuickReply", reply);
        if (r is null) return err ?? "Nie udało się zapisać";
        _quick.RemoveAll(q => q.Id == r.Id);
        _quick.Add(r);
        // Kept sorted by shortcut.
        _quick = _quick.OrderBy(q => q.Shortcut).ToList();
        Notify();
        return null;
    }

    public async Task DeleteQuickReplyAsync(string id)
    {
        _quick.RemoveAll(q => q.Id == id);
        Notify();
        await Invoke("DeleteQuickReply", id);
    }

    // ── Odpowiedź automatyczna ──
    public Task<AutoReplySettings?> GetAutoReplyAsync() => Invoke<AutoReplySettings>("GetAutoReply");

    public async Task<string?> SaveAutoReplyAsync(AutoReplySettings settings)
    {
        var (s, err) = await TryInvoke<AutoReplySettings>("SaveAutoReply", settings);
        // A null result with no error text still gives a message.
        return s is not null ? null : err ?? "Nie udało się zapisać";
    }

    // ── Integracje i webhooki (Admin) ──
    public Task<IntegrationsOverview> GetIntegrationsOverviewAsync() => AdminCall<IntegrationsOverview>("GetIntegrationsOverview");
    public Task<ApiTokenCreated> CreateApiTokenAsync(ApiTokenCreate req) => AdminCall<ApiTokenCreated>("CreateApiToken", req);
    public Task RevokeApiTokenAsync(string id) => AdminCall("RevokeApiToken", id);
    public Task<WebhookCreated> CreateWebhookAsync(WebhookCreate req) => AdminCall<WebhookCreated>("CreateWebhook", req);
    public Task SetWebhookActiveAsync(string id, bool active) => AdminCall("SetWebhookActive", id, active);
    public Task DeleteWebhookAsync(string id) => AdminCall("DeleteWebhook", id);
    public Task TestWebhookAsync(string id) => AdminCall("TestWebhook", id);
    public Task<List<WebhookDeliveryInfo>> GetWebhookDeliveriesAsync(string id) => AdminCall<List<WebhookDeliveryInfo>>("GetWebhookDeliveries", id);
    public Task<IncomingWebhookCreated> CreateIncomingWebhookAsync(string chatId, string name) => AdminCall<IncomingWebhookCreated>("CreateIncomingWebhook", chatId, name);
    public Task DeleteIncomingWebhookAsync(string id) => AdminCall("DeleteIncomingWebhook", id);
    public Task SetM365FeaturesAsync(M365TenantFeatures f) => AdminCall("SetM365Features", f);

    // ── Podglądy linków (serwer pobiera treść strony) ──
    /// <summary>Adres serwera, na którym jest dany czat.</summary>
    public string ServerUrlFor(string chatId) => _baseUrl;

    public Task<LinkPreview?> GetLinkPreviewAsync(string chatId, string url)
    {
        // A cached task is returned as is, even if it is still running. Once more than 500 entries
        // exist, the whole cache is dropped at once.
        if (_linkPreviews.TryGetValue(url, out var t)) return t;
        if (_linkPreviews.Count > 500) _linkPreviews.Clear(); // prosty limit pamięci
        return _linkPreviews[url] = FetchLinkPreviewAsync(url);
    }

    private async Task<LinkPreview?> FetchLinkPreviewAsync(string url)
    {
        try
        {
            using var resp = await _http.GetAsync("api/link-preview?url=" + Uri.EscapeDataString(url));
            // A 429 or an exception keeps null for one minute and then allows a retry. Other
            // non-200 answers stay null until the cache is cleared.
            if (resp.StatusCode == System.Net.HttpStatusCode.TooManyRequests) { _ = ForgetLater(url); return null; }
            if (resp.StatusCode != System.Net.HttpStatusCode.OK) return null;
            var p = await resp.Content.ReadFromJsonAsync<LinkPreview>();
            // Image and icon URLs from the server are made absolute.
            return p is null ? null : p with { ImageUrl = AbsoluteUrl(p.ImageUrl), IconUrl = AbsoluteUrl(p.IconUrl) };
        }
        catch (Exception ex)
        {
            Console.WriteLine("[SYTARA] link-preview: " + ex.Message);
            _ = ForgetLater(url);
            return null;
        }
    }

    private async Task ForgetLater(string url)
    {
        await Task.Delay(TimeSpan.FromMinutes(1));
        _linkPreviews.Remove(url);
    }

    public Task<M365Overview> GetM365OverviewAsync() => AdminCall<M365Overview>("GetM365Overview");

    public Task<M365TenantStatus> CheckM365TenantAsync(string companyId) => AdminCall<M365TenantStatus>("CheckM365Tenant", companyId);
    public Task<M365TenantInfo> ResolveM365TenantAsync(string domainOrId) => AdminCall<M365TenantInfo>("ResolveM365Tenant", domainOrId);
    public Task<Sytara.Shared.Company> CreateCompanyFromTenantAsync(string domainOrId, string? name) => AdminCall<Sytara.Shared.Company>("CreateCompanyFromTenant", domainOrId, name);
    public Task<Sytara.Shared.Company> LinkCompanyTenantAsync(string companyId, string domainOrId) => AdminCall<Sytara.Shared.Company>("LinkCompanyTenant", companyId, domainOrId);
    public Task<M365SyncReport> SyncCompanyFromTenantAsync(string companyId, bool updateName, bool includeUsers) => AdminCall<M365SyncReport>("SyncCompanyFromTenant", companyId, updateName, includeUsers);

    // ── Endpoint wysyłania plików ──
    public string UploadEndpoint => $"{_baseUrl}/api/files";
    public string? UploadToken => _token;

    // ── Galerie: albumy, GIF/wideo, nagrywane notatki głosowe (tylko SignalR) ──
    /// <summary>Album = kilka plików jako osobne wiadomości ze wspólnym AlbumId;
    /// podpis trafia do ostatniej, odpowiedź do pierwszej.</summary>
    public async Task SendMediaAsync(string chatId, List<Attachment> items, string? caption, string? replyToId)
    {
        if (GetChat(chatId) is null || items.Count == 0) return;
        // An album id is created only for more than one item.
        var albumId = items.Count > 1 ? TempId("al") : null;
        var tmps = new List<Sytara.Shared.Message>();
        for (int i = 0; i < items.Count; i++)
        {
            var tmp = new Sytara.Shared.Message
            {
                Id = TempId("m"), ChatId = chatId, SenderId = MeId,
                Kind = MediaKind(items[i].ContentType), Attachment = items[i],
                AlbumId = albumId,
                Text = i == items.Count - 1 ? caption ?? "" : "",
                ReplyToId = i == 0 ? replyToId : null,
                Status = MessageStatus.Sending, SentAt = DateTimeOffset.Now.AddTicks(i),
            };
            tmps.Add(tmp);
            List(chatId).Add(tmp);
        }
        Notify();
        try
        {
            var real = await Invoke<List<Sytara.Shared.Message>>("SendMedia", chatId, items, caption, replyToId);
            // Server messages are matched to temps by position. Temps without a counterpart are
            // removed.
            for (int i = 0; i < tmps.Count; i++)
                ReplaceTemp(tmps[i], i < (real?.Count ?? 0) ? real![i] : null);
        }
        catch (Exception ex)
        {
            Console.WriteLine("[SYTARA] media: " + ex.Message);
            foreach (var t in tmps) ReplaceTemp(t, null);
        }
    }

    internal static Sytara.Shared.MessageKind MediaKind(string ct) => ct switch
    {
        "image/gif" => MessageKind.Gif,
        _ when ct?.StartsWith("video/") == true => MessageKind.Video,
        _ => MessageKind.Image,
    };

    public async Task SendVoiceAsync(string chatId, Attachment attachment, string? replyToId)
    {
        if (GetChat(chatId) is null) return;
        var tmp = new Sytara.Shared.Message
        {
            Id = TempId("m"), ChatId = chatId, SenderId = MeId, Kind = Sytara.Shared.MessageKind.Audio,
            Attachment = attachment, ReplyToId = replyToId, Status = MessageStatus.Sending, SentAt = DateTimeOffset.Now,
        };
        List(chatId).Add(tmp);
        Notify();
        var real = await Invoke<Sytara.Shared.Message>("SendVoice", chatId, attachment, replyToId);
        ReplaceTemp(tmp, real);
    }

    public async Task<MediaCounts> GetChatMediaCountsAsync(string chatId)
        => await Invoke<MediaCounts>("GetChatMediaCounts", chatId) ?? new(0, 0, 0, null);
    public async Task<IReadOnlyList<Sytara.Shared.Message>> GetAllMediaAsync(string kind, string? beforeId = null, int take = 60)
        => await Invoke<List<Sytara.Shared.Message>>("GetAllMedia", kind, beforeId, take) ?? [];

    // ── Profil organizacji ──
    public Sytara.Shared.Contracts.MyOrgStatus? OrgStatus => _orgStatus;
    public int PendingUsersCount => _pendingUsers;

    private Sytara.Shared.Contracts.MyOrgStatus? _orgStatus;
    private int _pendingUsers;
    private HubConnection? _orgHandlersFor;

    /// <summary>
    /// Registers the push handler once per connection object. A connection built at the next
    /// sign-in gets it again.
    /// </summary>
    private void EnsureOrgHandlers()
    {
        if (_hub is null || ReferenceEquals(_orgHandlersFor, _hub)) return;
        _orgHandlersFor = _hub;
        _hub.On<int>("PendingUsersChanged", n => { _pendingUsers = n; Notify(); });
    }

    public async Task<Sytara.Shared.Contracts.MyOrgStatus?> GetMyOrgStatusAsync()
    {
        EnsureOrgHandlers();
        var s = await Invoke<Sytara.Shared.Contracts.MyOrgStatus>("GetMyOrgStatus");
        if (s is not null) { _orgStatus = s; Notify(); }
        return s;
    }

    public async Task<(Sytara.Shared.Contracts.MyOrgStatus? Org, string? Error)> CompleteProfileAsync(Sytara.Shared.Contracts.ProfileCompletion data)
    {
        try
        {
            var s = await AdminCall<Sytara.Shared.Contracts.MyOrgStatus>("CompleteProfile", data);
            _orgStatus = s; Notify();
            return (s, null);
        }
        catch (Sytara.UI.Services.AdminOperationException ex) { return (null, ex.Message); }
    }

    // ── Profil organizacji (Admin) + oczekujące konta ──
    public async Task<IReadOnlyList<string>> GetInviteDepartmentsAsync(string token)
    {
        try { return await _http.GetFromJsonAsync<List<string>>(Sytara.Shared.Contracts.OrgModelRoutes.InviteDepartments(token)) ?? []; }
        catch (Exception ex) { Console.WriteLine("[SYTARA] departments: " + ex.Message); return []; }
    }
    public async Task<Sytara.Shared.Contracts.OrgInfo?> GetOrgInfoAsync()
    {
        try { return await _http.GetFromJsonAsync<Sytara.Shared.Contracts.OrgInfo>("api/org"); }
        catch (Exception ex) { Console.WriteLine("[SYTARA] org: " + ex.Message); return null; }
    }
    public Task<Sytara.Shared.Contracts.OrgUserInfo> AdminGetOrgUserAsync(string userId)
        => AdminCall<Sytara.Shared.Contracts.OrgUserInfo>("AdminGetOrgUser", userId);
    public async Task<IReadOnlyList<Sytara.Shared.Contracts.OrgUserInfo>> AdminListOrgUsersAsync()
        => await AdminCall<List<Sytara.Shared.Contracts.OrgUserInfo>>("AdminListOrgUsers") ?? [];
    public Task<Sytara.Shared.Contracts.OrgUserInfo> AdminSetOrgUserAsync(Sytara.Shared.Contracts.OrgUserInput input)
        => AdminCall<Sytara.Shared.Contracts.OrgUserInfo>("AdminSetOrgUser", input);
    public Task<int> AdminAssignCompanyAsync(IEnumerable<string> userIds, string companyId, bool add)
        => AdminCall<int>("AdminAssignCompany", userIds.ToList(), companyId, add);
    public async Task<IReadOnlyList<Sytara.Shared.Contracts.PendingUser>> AdminListPendingAsync()
    {
        EnsureOrgHandlers();
        var list = await AdminCall<List<Sytara.Shared.Contracts.PendingUser>>("AdminListPending") ?? [];
        _pendingUsers = list.Count; Notify();
        return list;
    }
    public async Task<int> AdminPendingCountAsync()
    {
        EnsureOrgHandlers();
        try { _pendingUsers = await AdminCall<int>("AdminPendingCount"); Notify(); } catch (Sytara.UI.Services.AdminOperationException ex) { Console.WriteLine("[SYTARA] pending: " + ex.Message); }
        return _pendingUsers;
    }
    public Task<Sytara.Shared.Contracts.OrgUserInfo> AdminApproveUserAsync(string userId)
        => AdminCall<Sytara.Shared.Contracts.OrgUserInfo>("AdminApproveUser", userId);

    // ── Przypięcia ──
    public IReadOnlyList<Sytara.Shared.Contracts.PinInfo> GetCachedPins(string chatId)
        => _pins.TryGetValue(chatId, out var l) ? l : [];

    public async Task<IReadOnlyList<Sytara.Shared.Contracts.PinInfo>> GetPinsAsync(string chatId)
    {
        var list = await Invoke<List<Sytara.Shared.Contracts.PinInfo>>("GetPins", chatId);
        if (list is not null) { _pins[chatId] = list; Notify(); }
        return GetCachedPins(chatId);
    }

    public Task<Sytara.Shared.Contracts.PinInfo?> PinMessageAsync(string chatId, string messageId,
        Sytara.Shared.Contracts.PinScope scope, TimeSpan? duration)
        => Invoke<Sytara.Shared.Contracts.PinInfo>("PinMessage", chatId, messageId, scope, duration);

    public Task UnpinMessageAsync(string chatId, string pinId)
        => Invoke("UnpinMessage", chatId, pinId);

    // ── Kontakty ──
    public IReadOnlyCollection<string> SavedContactIds
    {
        get
        {
            // The first read starts a background load and returns the current, possibly empty, set
            // straight away.
            if (!_savedLoaded) { _savedLoaded = true; _ = LoadSavedContactsAsync(); }
            return _savedContacts;
        }
    }

    public async Task LoadSavedContactsAsync()
    {
        _savedLoaded = true;
        try
        {
            var list = await Invoke<List<string>>("GetSavedContacts");
            if (list is not null) { _savedContacts = list.ToHashSet(); Notify(); }
        }
        catch { }
    }

    public async Task<bool> SavePersonalContactsAsync(IEnumerable<string> userIds)
    {
        var list = await Invoke<List<string>>("SavePersonalContacts", userIds.ToList());
        if (list is null) return false;
        _savedContacts = list.ToHashSet(); Notify();
        return true;
    }

    public async Task RemovePersonalContactAsync(string userId)
    {
        var list = await Invoke<List<string>>("RemovePersonalContact", userId);
        if (list is not null) { _savedContacts = list.ToHashSet(); Notify(); }
    }

    /// <summary>Kolor listy: zapis na serwerze, potem lokalnie.</summary>
    public async Task SetListColorAsync(string listId, string color)
    {
        // Invoke swallows errors, so the colour is applied locally even when the server call
        // failed.
        await Invoke("SetListColor", listId, color);
        if (Lists.FirstOrDefault(x => x.Id == listId) is { } l) { l.Color = color; Notify(); }
    }

    // ── Ankiety (Survey Lite) ──
    public async Task<bool> CreatePollAsync(string chatId, string question, IReadOnlyList<string> options, bool multipleAnswers)
    {
        if (GetChat(chatId) is null) return false;
        var m = await Invoke<Sytara.Shared.Message>("CreatePoll", chatId, question, options.ToList(), multipleAnswers);
        if (m is null) return false;
        if (List(chatId).All(x => x.Id != m.Id)) OnMessageUpserted(m);
        return true;
    }

    public async Task VotePollAsync(string chatId, string messageId, IReadOnlyList<string> optionIds)
    {
        // The vote applies locally only while the poll is open; earlier votes by you are cleared
        // first. The server call is made either way.
        if (GetMessage(chatId, messageId)?.Poll is { Closed: false } poll)
        {
            foreach (var o in poll.Options)
            {
                o.VoterIds.Remove(MeId);
                if (optionIds.Contains(o.Id)) o.VoterIds.Add(MeId);
            }
            Notify();
        }
        await Invoke("VotePoll", chatId, messageId, optionIds.ToList());
    }

    public Task ClosePollAsync(string chatId, string messageId) => Invoke("ClosePoll", chatId, messageId);

    public async Task SetAvatarAsync(string url) => ApplyMe(await Invoke<SytaraUser>("SetAvatar", url));

    // ── Własny harmonogram pracy ──
    public async Task SetWorkScheduleAsync(WorkSchedule schedule) => ApplyMe(await Invoke<SytaraUser>("SetWorkSchedule", schedule));
    public async Task SetNotifyOutsideWorkAsync(bool value) => ApplyMe(await Invoke<SytaraUser>("SetNotifyOutsideWork", value));

    /// <summary>Zdjęcie profilowe: POST /api/files, zwrócony URL trafia do SetAvatar.</summary>
    public async Task<string?> UploadAvatarImageAsync(IBrowserFile file)
    {
        LastAuthError = null;
        // The limit is 5 MB = 5,242,880 bytes. Any content type containing "svg" is refused.
        if (file.Size > 5L * 1024 * 1024)
        { LastAuthError = "Zdjęcie może mieć maksymalnie 5 MB"; return null; }
        if (!file.ContentType.StartsWith("image/") || file.ContentType.Contains("svg"))
        { LastAuthError = "Wybierz plik JPG, PNG, WebP lub GIF"; return null; }
        try
        {
            using var content = new MultipartFormDataContent();
            var streamContent = new StreamContent(file.OpenReadStream(5L * 1024 * 1024));
            streamContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(file.ContentType);
            content.Add(streamContent, "file", file.Name);
            using var resp = await _http.PostAsync("api/files", content);
            if (!resp.IsSuccessStatusCode)
            {
                LastAuthError = await ReadProblemAsync(resp) ?? "Nie udało się wysłać zdjęcia";
                return null;
            }
            var uploaded = await resp.Content.ReadFromJsonAsync<UploadedFileResponse>();
            if (uploaded is null) return null;
            return uploaded.Url.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                ? uploaded.Url : $"{_baseUrl}/{uploaded.Url.TrimStart('/')}";
        }
        catch (Exception ex)
        { LastAuthError = "Nie udało się wysłać zdjęcia"; Console.WriteLine("[SYTARA] avatar upload: " + ex.Message); return null; }
    }

    // ── Statusy odbioru wiadomości ──
    private event Action<string>? _receiptsChanged;
    public event Action<string>? ReceiptsChanged
    {
        add => _receiptsChanged += value;
        remove => _receiptsChanged -= value;
    }

    public Task<MessageReceipts?> GetMessageReceiptsAsync(string chatId, string messageId)
        => Invoke<MessageReceipts>("GetMessageReceipts", chatId, messageId);
    public Task<ReadReceiptsSetting?> GetReadReceiptsSettingAsync()
        => Invoke<ReadReceiptsSetting>("GetReadReceiptsSetting");
    public Task<ReadReceiptsSetting?> SetReadReceiptsAsync(bool enabled)
        => Invoke<ReadReceiptsSetting>("SetReadReceipts", enabled);

    // ── Listy czatów ──
    private void ApplyLists(List<ChatFolder> lists)
    {
        // ListIds on every chat is recomputed from the new lists.
        _lists = lists;   // nowa lista: render, który jeszcze czyta starą, nie zostanie zakłócony zdarzeniem z huba
        foreach (var c in _chats)
            c.ListIds = lists.Where(l => l.ChatIds.Contains(c.Id)).Select(l => l.Id).ToList();
    }

    public async Task<ChatFolder?> CreateListAsync(string name, string? emoji, IEnumerable<string> chatIds)
    {
        var list = await Invoke<ChatFolder>("CreateList", name, emoji, chatIds.ToList());
        if (list is not null && _lists.All(l => l.Id != list.Id))
        {
            // A new list is built instead of appending, matching the comment in ApplyLists.
            ApplyLists(_lists.Append(list).ToList());
            Notify();
        }
        return list;
    }

    public Task UpdateListAsync(string listId, string name, string? emoji, IEnumerable<string> chatIds)
    {
        if (_lists.FirstOrDefault(l => l.Id == listId) is { } list)
        {
            list.Name = name;
            list.Emoji = emoji;
            list.ChatIds = chatIds.ToList();
            ApplyLists(_lists.ToList());
            Notify();
        }
        return Invoke("UpdateList", listId, name, emoji, chatIds.ToList());
    }

    public Task DeleteListAsync(string listId)
    {
        ApplyLists(_lists.Where(l => l.Id != listId).ToList());
        Notify();
        return Invoke("DeleteList", listId);
    }

    public Task SetChatListsAsync(string chatId, IEnumerable<string> listIds)
    {
        var ids = listIds.ToList();
        foreach (var l in _lists)
        {
            l.ChatIds.Remove(chatId);
            if (ids.Contains(l.Id)) l.ChatIds.Add(chatId);
        }
        ApplyLists(_lists.ToList());
        Notify();
        return Invoke("SetChatLists", chatId, ids);
    }

    public Task MarkUnreadAsync(string chatId, bool value)
    {
        if (GetChat(chatId) is { } c)
        {
            c.MarkedUnread = value;
            if (!value) c.Unread = 0;
            Notify();
        }
        return Invoke("MarkUnread", chatId, value);
    }

    public Task SetFavouriteAsync(string chatId, bool value)
    {
        if (GetChat(chatId) is { } c) { c.Favourite = value; Notify(); }
        return Invoke("SetFavourite", chatId, value);
    }

    public Task MuteForAsync(string chatId, TimeSpan? duration)
    {
        if (GetChat(chatId) is { } c)
        {
            // Zero or a negative duration unmutes. Null mutes with no end, and 8 h sets MutedUntil
            // to now plus 8 hours.
            var unmute = duration is { } d && d <= TimeSpan.Zero;
            c.Muted = !unmute;
            c.MutedUntil = !unmute && duration.HasValue ? DateTimeOffset.Now.Add(duration.Value) : null;
            Notify();
        }
        return Invoke("MuteFor", chatId, duration);
    }

    /// <summary>Wyczyść historię czatu dla mnie: optymistycznie lokalnie, reszta w tle.</summary>
    public Task ClearChatAsync(string chatId)
    {
        List(chatId).Clear();
        // Marking history done stops older pages from reloading what was just cleared.
        _historyDone.Add(chatId);
        if (GetChat(chatId) is { } c) c.Unread = 0;
        Notify();
        return Invoke("ClearChat", chatId);
    }

    // ── Wyszukiwanie globalne, multimedia, historia ──
    readonly HashSet<string> _historyDone = [];
    public bool HasMoreHistory(string chatId) => !_historyDone.Contains(chatId);
    /// <summary>Serwer zwrócił krótszą stronę — starszej historii już nie ma.</summary>
    public void MarkHistoryDone(string chatId) => _historyDone.Add(chatId);

    public async Task<IReadOnlyList<SearchHit>> SearchMessagesAsync(string query, string? chatId = null, int take = 50)
        => await Invoke<List<SearchHit>>("SearchMessages", query, chatId, take) ?? [];
    public async Task<IReadOnlyList<Sytara.Shared.Message>> GetChatMediaAsync(string chatId, string kind, string? beforeId = null, int take = 60)
        => await Invoke<List<Sytara.Shared.Message>>("GetChatMedia", chatId, kind, beforeId, take) ?? [];

    public async Task<string?> UploadFileAsync(IBrowserFile file)
    {
        try
        {
            var ct = string.IsNullOrEmpty(file.ContentType) ? "application/octet-stream" : file.ContentType;
            using var content = new MultipartFormDataContent();
            var sc = new StreamContent(file.OpenReadStream(50L * 1024 * 1024));
            sc.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(ct);
            content.Add(sc, "file", file.Name);
            using var resp = await _http.PostAsync("api/files", content);
            resp.EnsureSuccessStatusCode();
            var u = await resp.Content.ReadFromJsonAsync<UploadedFileResponse>();
            if (u is null) return null;
            return u.Url.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? u.Url : $"{_baseUrl}/{u.Url.TrimStart('/')}";
        }
        catch (Exception ex) { Console.WriteLine("[SYTARA] upload: " + ex.Message); return null; }
    }

    public Task UpdateChatInfoAsync(string chatId, string? title, string? description)
    {
        if (GetChat(chatId) is { } c) { c.Title = title; c.Description = description; Notify(); }
        return Invoke("UpdateChatInfo", chatId, title, description);
    }

    public Task SetChatAvatarAsync(string chatId, string? url)
    {
        if (GetChat(chatId) is { } c) { c.AvatarUrl = url; Notify(); }
        return Invoke("SetChatAvatar", chatId, url);
    }

    public Task SetChatPolicyAsync(string chatId, bool callsEnabled, bool videoEnabled, bool membersCanAddOthers, bool onlyAdminsCanEditInfo)
        => Invoke("SetChatPolicy", chatId, callsEnabled, videoEnabled, membersCanAddOthers, onlyAdminsCanEditInfo);

    public Task SetMemberAdminAsync(string chatId, string userId, bool isAdmin)
        => Invoke("SetMemberAdmin", chatId, userId, isAdmin);

    // ── Firmy (Admin) ──
    public IReadOnlyList<Company> Companies => _companies;
    private List<Company> _companies = [];

    public async Task<IReadOnlyList<Company>> ListCompaniesAsync()
    {
        try
        {
            var list = await AdminCall<List<Company>>("ListCompanies");
            _companies = list ?? [];
            Notify();
        }
        catch (AdminOperationException ex)
        {
            Console.WriteLine($"[SYTARA] ListCompanies: {ex.Message}");
        }
        return _companies;
    }

    public Task<Company> CreateCompanyAsync(Company company) => AdminCall<Company>("CreateCompany", company);
    public Task<Company> UpdateCompanyAsync(Company company) => AdminCall<Company>("UpdateCompany", company);
    public Task SetUserCompanyAsync(string userId, string? companyId) => AdminCall("SetUserCompany", userId, companyId);
    public Task SetChatCompanyAsync(string chatId, string? companyId) => AdminCall("SetChatCompany", chatId, companyId);

    public async Task<IReadOnlyList<ReportRow>> GetMembershipReportAsync(string? companyId = null)
        => await AdminCall<List<ReportRow>>("GetMembershipReport", companyId) ?? [];

    public async Task<byte[]?> GetMembershipReportCsvAsync(string? companyId = null)
    {
        try
        {
            using var resp = await _http.GetAsync(Sytara.Shared.Contracts.OrgRoutes.ReportCsvFor(companyId));
            return resp.IsSuccessStatusCode ? await resp.Content.ReadAsByteArrayAsync() : null;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[SYTARA] Report CSV: {ex.Message}");
            return null;
        }
    }

    public async Task<IReadOnlyList<AdminChatSummary>> AdminListChatsDetailedAsync(string? companyId = null)
        => await AdminCall<List<AdminChatSummary>>("AdminListChatsDetailed", companyId) ?? [];

    public Task MoveMembersAsync(string fromChatId, string toChatId, IEnumerable<string> userIds, HistoryAccess access, bool removeFromSource)
        => AdminCall("MoveMembers", fromChatId, toChatId, userIds.ToList(), access, removeFromSource);

    public Task AddMembersWithHistoryAsync(string chatId, IEnumerable<string> userIds, HistoryAccess access)
        => AdminCall("AddMembersWithHistory", chatId, userIds.ToList(), access);

    public Task<Chat> AdminAddMembersAsync(string chatId, IEnumerable<string> userIds, HistoryAccess access)
        => AdminCall<Chat>("AdminAddMembers", chatId, userIds.ToList(), access);

    public Task<Chat> AdminRemoveMemberAsync(string chatId, string userId)
        => AdminCall<Chat>("AdminRemoveMember", chatId, userId);

    public Task<Chat> AdminSetMemberAdminAsync(string chatId, string userId, bool isAdmin)
        => AdminCall<Chat>("AdminSetMemberAdmin", chatId, userId, isAdmin);

    public async Task<IReadOnlyList<Chat>> GetCommonGroupsAsync(string userId)
        => await Invoke<List<Chat>>("GetCommonGroups", userId) ?? [];

    public Task<string?> GetContactNoteAsync(string userId) => Invoke<string?>("GetContactNote", userId);

    public async Task<bool> SetContactNoteAsync(string userId, string? text)
    {
        if (_hub is null) return false;
        try { await _hub.InvokeAsync("SetContactNote", userId, text); return true; }
        catch (Exception ex) { Console.WriteLine("[SYTARA] SetContactNote: " + ex.Message); return false; }
    }

    readonly HashSet<string> _blocked = [];
    public bool IsBlocked(string userId) => _blocked.Contains(userId);
    public async Task LoadBlockedAsync()
    {
        var ids = await Invoke<List<string>>("GetBlockedUsers");
        if (ids is null) return;
        _blocked.Clear(); foreach (var id in ids) _blocked.Add(id);
        Notify();
    }

    public async Task<string?> SetUserBlockedAsync(string userId, bool blocked)
    {
        if (_hub is null) return "Brak połączenia z serwerem";
        try
        {
            await _hub.InvokeAsync("SetUserBlocked", userId, blocked);
            if (blocked) _blocked.Add(userId); else _blocked.Remove(userId);
            Notify();
            return null;
        }
        catch (Exception ex) { return ex.Message.Contains("HubException: ") ? ex.Message[(ex.Message.IndexOf("HubException: ") + 14)..] : "Nie udało się zmienić blokady"; }
    }

    public async Task<bool> ReportUserAsync(string userId, string reason, string? chatId = null)
    {
        if (_hub is null) return false;
        try { await _hub.InvokeAsync("ReportUser", userId, reason, chatId); return true; }
        catch (Exception ex) { Console.WriteLine("[SYTARA] ReportUser: " + ex.Message); return false; }
    }

    /// <summary>Eksport rozmowy: pobiera plik z autoryzacją. Zwraca (bajty, nazwa) albo null.</summary>
    public async Task<(byte[] Bytes, string FileName)?> ExportChatAsync(string chatId, string format = "txt")
    {
        // Export is only requested for admins.
        if (CurrentUser?.Role != UserRole.Admin) return null;
        try
        {
            using var resp = await _http.GetAsync(OrgRoutes.Export(chatId, format));
            if (!resp.IsSuccessStatusCode) return null;
            // The extended filename* value wins over the quoted filename. Without either, the name
            // is built from the chat id and format.
            var name = resp.Content.Headers.ContentDisposition?.FileNameStar
                       ?? resp.Content.Headers.ContentDisposition?.FileName?.Trim('"')
                       ?? $"czat-{chatId}.{format}";
            return (await resp.Content.ReadAsByteArrayAsync(), name);
        }
        catch (Exception ex) { Console.WriteLine($"[SYTARA] Export: {ex.Message}"); return null; }
    }

    // Wyszukiwanie osób; query=null — przeglądanie.
    public async Task<IReadOnlyList<ContactInfo>> GetContactsAsync(string? query = null, string? companyId = null)
        => await Invoke<List<ContactInfo>>("GetContacts", query, companyId) ?? [];

    public Task<SyncResult> SyncDirectoryAsync(string companyId)
        => AdminCall<SyncResult>("SyncDirectory", companyId);

    // ── Logowanie (OTP SMS) ──
    private async Task<bool> PostOkAsync(string url, object body)
    {
        LastAuthError = null;
        try
        {
            using var resp = await _http.PostAsJsonAsync(url, body);
            if (resp.IsSuccessStatusCode) return true;
            LastAuthError = await ReadProblemAsync(resp) ?? $"Błąd {(int)resp.StatusCode}";
        }
        catch (Exception ex)
        {
            LastAuthError = "Brak połączenia z serwerem";
            Console.WriteLine($"[SYTARA] {url}: {ex.Message}");
        }
        return false;
    }

    private async Task<T?> PostAsync<T>(string url, object? body)
    {
        LastAuthError = null;
        try
        {
            // A null body sends an empty POST instead of JSON null.
            using var resp = body is null
                ? await _http.PostAsync(url, null)
                : await _http.PostAsJsonAsync(url, body);
            if (resp.IsSuccessStatusCode) return await resp.Content.ReadFromJsonAsync<T>();
            LastAuthError = await ReadProblemAsync(resp) ?? $"Błąd {(int)resp.StatusCode}";
        }
        catch (Exception ex)
        {
            LastAuthError = "Brak połączenia z serwerem";
            Console.WriteLine($"[SYTARA] {url}: {ex.Message}");
        }
        return default;
    }

    private async Task<bool> SignInWithAsync(AuthResponse? auth)
    {
        if (auth is null || string.IsNullOrEmpty(auth.Token)) return false;
        try { await _js.InvokeVoidAsync("sytara.storage.set", TokenKey, auth.Token); } catch { }
        await StartSessionAsync(auth.Token);
        return true;
    }

    private void ApplyMe(SytaraUser? u)
    {
        if (u is null) return;
        var idx = _users.FindIndex(x => x.Id == u.Id);
        if (idx >= 0) _users[idx] = u; else _users.Add(u);
        // _me is replaced only when nobody is signed in or the returned user is the current one.
        if (_me is null || _me.Id == u.Id) _me = u;
        Notify();
    }

    private async Task<string?> ReadProblemAsync(HttpResponseMessage resp)
    {
        try
        {
            var json = await resp.Content.ReadAsStringAsync();
            if (string.IsNullOrWhiteSpace(json)) return null;
            using var doc = JsonDocument.Parse(json);
            // "detail" is preferred over "title". A bare JSON string body is returned as the
            // message.
            if (doc.RootElement.ValueKind == JsonValueKind.Object &&
                (doc.RootElement.TryGetProperty("detail", out var d) ||
                 doc.RootElement.TryGetProperty("title", out d)))
                return d.GetString();
            return doc.RootElement.ValueKind == JsonValueKind.String ? doc.RootElement.GetString() : null;
        }
        catch { return null; }
    }

    public string? LastAuthError { get; private set; }
    // Kod błędu z API do sterowania UI bez porównywania tekstu PL.
    public string? LastAuthCode { get; private set; }


    public async Task<AuthProvidersResponse> GetAuthProvidersAsync()
    {
        // When the provider list cannot be read, the same fixed defaults are assumed.
        try { return await _http.GetFromJsonAsync<AuthProvidersResponse>("api/auth/providers") ?? new(true, true, false); }
        catch { return new(true, true, false); }
    }

    public async Task<bool> PasswordLoginAsync(string login, string password)
    {
        var auth = await PostAsync<AuthResponse>("api/auth/password", new PasswordLoginRequest(login.Trim(), password, null));
        try { return await SignInWithAsync(auth); }
        catch (Exception ex) { LastAuthError = "Nie udało się rozpocząć sesji"; Console.WriteLine($"[SYTARA] password: {ex.Message}"); return false; }
    }

    public async Task MicrosoftLoginAsync(string? returnUrl = null)
    {
        // Without a return URL, the current origin is used.
        returnUrl ??= await _js.InvokeAsync<string>("eval", "location.origin + '/'");
        var url = _baseUrl + "/api/auth/microsoft/start?returnUrl=" + Uri.EscapeDataString(returnUrl);
        // When signed in, the current token is passed as linkToken.
        if (_me is not null && !string.IsNullOrEmpty(_token))
            url += "&linkToken=" + Uri.EscapeDataString(_token);
        await _js.InvokeVoidAsync("location.assign", url);
    }

    public async Task<bool> CompleteExternalLoginAsync(string token)
    {
        if (string.IsNullOrWhiteSpace(token)) return false;
        try
        {
            try { await _js.InvokeVoidAsync("sytara.storage.set", TokenKey, token); } catch { }
            _initialized = true;
            await StartSessionAsync(token);
            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine("[SYTARA] external login: " + ex.Message);
            await ClearTokenAsync();
            return false;
        }
    }

    public async Task<InviteInfoResponse?> GetInviteAsync(string token)
    {
        try { return await _http.GetFromJsonAsync<InviteInfoResponse>(ApiRoutes.Invite(token)); }
        catch (Exception ex) { Console.WriteLine("[SYTARA] invite: " + ex.Message); return null; }
    }

    public Task<bool> RequestInviteCodeAsync(string token, string phone)
        => PostOkAsync(ApiRoutes.InviteCode(token), new RequestCodeRequest(Format.NormalizePhone(phone)));

    public async Task<bool> RegisterWithInviteAsync(string token, InviteRegisterRequest request)
    {
        var auth = await PostAsync<AuthResponse>(ApiRoutes.InviteReg(token), request with { Phone = Format.NormalizePhone(request.Phone) });
        try { return await SignInWithAsync(auth); }
        catch (Exception ex) { LastAuthError = "Konto utworzone, ale nie udało się zalogować"; Console.WriteLine($"[SYTARA] register: {ex.Message}"); return false; }
    }

    public Task<bool> RequestLinkPhoneAsync(string phone)
        => PostOkAsync("api/auth/link-phone/request", new LinkPhoneRequest(Format.NormalizePhone(phone)));

    public async Task<bool> ConfirmLinkPhoneAsync(string phone, string code)
    {
        var u = await PostAsync<SytaraUser>("api/auth/link-phone/confirm", new LinkPhoneConfirmRequest(Format.NormalizePhone(phone), code.Trim()));
        ApplyMe(u);
        return u is not null;
    }

    public async Task<bool> SetPasswordAsync(string? currentPassword, string newPassword, string? username = null)
    {
        var u = await PostAsync<SytaraUser>("api/auth/set-password", new SetPasswordRequest(currentPassword, newPassword, username));
        ApplyMe(u);
        return u is not null;
    }

    public async Task<bool> UseMicrosoftPhotoAsync()
    {
        var u = await PostAsync<SytaraUser>("api/auth/microsoft/use-photo", null);
        ApplyMe(u);
        return u is not null;
    }

    // ── Ustawienia i nagrania połączeń (Admin) ──
    public Task<CallSettings> AdminGetCallSettingsAsync() => AdminCall<CallSettings>("AdminGetCallSettings");
    public Task<CallSettings> AdminSetCallSettingsAsync(CallSettings s) => AdminCall<CallSettings>("AdminSetCallSettings", s);
    public async Task<IReadOnlyList<CallRecordingFile>> AdminListCallRecordingsAsync()
        => await AdminCall<List<CallRecordingFile>>("AdminListCallRecordings") ?? [];
    /// <summary>
    /// The server returns a path relative to the base URL.
    /// </summary>
    public async Task<string> AdminGetCallRecordingUrlAsync(string name)
        => _baseUrl + "/" + await AdminCall<string>("AdminGetCallRecordingLink", name);

    // ── Polityka bezpieczeństwa (wymuszana przez serwer) ──
    public ClientSecurityPolicy? SecurityPolicy { get; private set; }

    public Task<SecuritySettings> AdminGetSecuritySettingsAsync()
        => AdminCall<SecuritySettings>("AdminGetSecuritySettings");
    public Task<SecuritySettings> AdminSaveSecuritySettingsAsync(SecuritySettings s)
        => AdminCall<SecuritySettings>("AdminSaveSecuritySettings", s);
    public Task AdminResetTwoFactorAsync(string userId) => AdminCall("AdminResetTwoFactor", userId);
    public async Task<ClientSecurityPolicy?> RefreshSecurityPolicyAsync()
    {
        // On failure the previous policy stays in force.
        if (await Invoke<ClientSecurityPolicy>("GetSecurityPolicy") is not { } p) return SecurityPolicy;
        SecurityPolicy = p;
        // Only takes effect when the native bridge is present; errors are ignored.
        try { await _js.InvokeVoidAsync("eval",
            "window.sytaraNative && window.sytaraNative.setSecureScreen && window.sytaraNative.setSecureScreen(" + (p.BlockScreenshots ? "true" : "false") + ")"); }
        catch { }
        Notify();
        // Only one refresh loop runs. It repeats every 5 minutes while someone is signed in and
        // clears the flag after sign-out.
        if (!_policyLoop)
        {
            _policyLoop = true;
            _ = Task.Run(async () =>
            {
                while (_me is not null)
                {
                    await Task.Delay(TimeSpan.FromMinutes(5));
                    if (_hub is not null) await RefreshSecurityPolicyAsync();
                }
                _policyLoop = false;
            });
        }
        return p;
    }
    private bool _policyLoop;

    // ── Firma: kontakty osobiste ──
    private bool _savedLoaded;

    private void RegisterListsAndClearHandlers(HubConnection hub)
    {
        hub.On<List<ChatFolder>>("ListsChanged", lists => { ApplyLists(lists); Notify(); });
        hub.On<string>("ChatCleared", chatId => { List(chatId).Clear(); _historyDone.Add(chatId); Notify(); });
    }

    private void OnSessionStartedListsAndHistory()
    {
        _historyDone.Clear();
        // Both history markers are cleared, so "no more history" does not carry over into a new
        // session.
        Sytara.UI.Components.ChatView.s_done.Clear();
        ApplyLists(_lists.ToList());
    }

    // ── Firmy: lista ──
    private void RegisterCompaniesHandlers(HubConnection hub)
        => hub.On<List<Company>>("CompaniesChanged", list => { _companies = list ?? []; Notify(); });

    private void OnSessionStartedCompanies()
    {
        // Companies are loaded only for admins, in the background.
        if (CurrentUser?.Role == UserRole.Admin) ListCompaniesAsync();
    }

    // ── Firma: przypięcia ──
    private void RegisterPinsHandlers(HubConnection hub)
    {
        hub.On<string, List<PinInfo>>("PinsChanged", (chatId, pins) =>
        {
            _pins[chatId] = pins ?? [];
            Notify();
        });
    }

    // ── Firma: kontakty i wyszukiwanie firmowe ──
    private void RegisterContactsHandlers(HubConnection hub)
    {
    }

    private void OnSessionStartedPins()
    {
        _pins.Clear();
        _savedContacts = [];
        _savedLoaded = false;
    }

    private void OnSessionStartedContacts()
    {
    }

    // ── Centrum aktywności ──
    private void RegisterActivityHandlers(HubConnection hub)
    {
        hub.On<ActivityItem>("ActivityAdded", item =>
        {
            _activity.RemoveAll(a => a.Id == item.Id);
            _activity.Insert(0, item);
            Notify();
        });
        hub.On<int>("ActivityCountChanged", n => { ActivityUnread = n; Notify(); });
    }

    private void OnSessionStartedActivity()
    {
        _activity.Clear();
        _activityMore = true;
        // Nie czekaj na otwarcie Centrum aktywności, żeby odznaka była poprawna.
        _ = Task.Run(async () =>
        {
            // Fetched without waiting for the activity view, so the badge is correct at start. A
            // failed call gives 0.
            ActivityUnread = await Invoke<int>("GetActivityUnreadCount");
            Notify();
        });
    }

    // ── Znikające wiadomości i prośby o dołączenie ──
    private void RegisterDisappearingHandlers(HubConnection hub)
    {
        hub.On<string, List<string>>("ChatMessagesExpired", (chatId, ids) =>
        {
            // Expired messages are removed from the live list in place; unknown chats are ignored.
            if (ids is null || !_messages.TryGetValue(chatId, out var list)) return;
            var set = ids.ToHashSet();
            if (list.RemoveAll(m => set.Contains(m.Id)) > 0) Notify();
        });
        hub.On<string, int>("JoinRequestsChanged", (chatId, n) => { _joinPending[chatId] = n; Notify(); });
    }

    // ── Push z serwera ──
    private void OnMessageUpserted(Sytara.Shared.Message m)
    {
        ChangeList(m.ChatId, list =>
        {
            var idx = list.FindIndex(x => x.Id == m.Id);
            if (idx >= 0) { list[idx] = m; }
            else
            {
                // The server id is not known yet, so the echo of our own send is matched by
                // sender, kind and text to the first pending temp.
                var pendingIdx = list.FindIndex(x => x.Id.StartsWith("tmp-") && x.SenderId == m.SenderId &&
                                                     x.Status == MessageStatus.Sending && x.Kind == m.Kind && x.Text == m.Text);
                if (pendingIdx >= 0) list[pendingIdx] = m;
                else
                {
                    list.Add(m);
                    // A new message is kept in SentAt order even when it arrives late.
                    list.Sort((a, b) => a.SentAt.CompareTo(b.SentAt));
                    if (m.SenderId != MeId && GetChat(m.ChatId) is { } ch)
                    {
                        // New messages from others are marked read at once in the open chat.
                        // Elsewhere they count as unread, except system messages.
                        if (_ui.ActiveChatId == m.ChatId) Invoke("MarkRead", m.ChatId);
                        else if (m.Kind != MessageKind.System) ch.Unread++;
                    }
                }
            }
        });
        ClearActivity(m.ChatId, m.SenderId);
        // Delivery is acknowledged at most once per 2 s per chat.
        if (m.SenderId != MeId) AckDeliveredThrottled(m.ChatId);
        // The first live message in a chat first seen live triggers one history load.
        if (_historyAfterLive.Remove(m.ChatId)) _ = LoadOlderAsync(m.ChatId);
        Notify();
    }

    private void OnChatUpserted(Chat chat)
    {
        var idx = _chats.FindIndex(c => c.Id == chat.Id);
        if (idx >= 0) _chats[idx] = chat;
        else { _chats.Add(chat); _historyAfterLive.Add(chat.Id); }
        Notify();
    }

    // Czat widziany pierwszy raz na żywo: jego historia dociągana po pierwszej wiadomości na żywo (starsza od niej),
    // by ta wiadomość nie przyszła wcześniej ze stroną historii i nie ominęła licznika nieprzeczytanych.
    private readonly HashSet<string> _historyAfterLive = [];

    private void OnUserUpserted(SytaraUser user)
    {
        lock (_lock)
        {
            // Copy-on-write under the lock; see _users.
            var users = _users.ToList();
            var idx = users.FindIndex(u => u.Id == user.Id);
            if (idx >= 0) users[idx] = user; else users.Add(user);
            _users = users;
        }
        if (_me?.Id == user.Id) _me = user;
        foreach (var c in _chats.Where(c => c.Kind == ChatKind.Direct && c.PeerId == user.Id))
            c.Title = user.DisplayName;
        Notify();
    }

    private readonly Dictionary<string, Dictionary<string, Act>> _act = [];
    private readonly Dictionary<string, DateTimeOffset> _lastAck = [];

    private void OnTyping(string chatId, string userId)
    {
        // A plain Typing event keeps a running "recording" state rather than downgrading it.
        var kind = _act.TryGetValue(chatId, out var d) && d.TryGetValue(userId, out var a) && a.Kind == "recording" ? "recording" : "typing";
        SetActivity(chatId, userId, kind);
    }

    public IReadOnlyList<TypingInfo> TypingUsers(string chatId)
        => _act.TryGetValue(chatId, out var d) ? d.Select(kv => new TypingInfo(kv.Key, kv.Value.Kind)).ToList() : [];

    private void OnTypingKind(string chatId, string userId, string kind)
    {
        if (kind == "stop") { ClearActivity(chatId, userId); Notify(); return; }
        SetActivity(chatId, userId, kind == "recording" ? "recording" : "typing");
    }

    private void SetActivity(string chatId, string userId, string kind)
    {
        if (userId == MeId) return;
        if (!_act.TryGetValue(chatId, out var users)) _act[chatId] = users = [];
        // Replacing an entry cancels its expiry timer.
        if (users.Remove(userId, out var old)) old.Cts.Cancel();
        var cts = new CancellationTokenSource();
        var entry = new Act(kind, cts);
        users[userId] = entry;
        Typing?.Invoke(chatId, userId);
        Notify();
        // The entry expires after 4 s. The identity check keeps a newer entry for the same user
        // from being removed.
        _ = Task.Delay(TimeSpan.FromSeconds(4), cts.Token).ContinueWith(t =>
        {
            if (t.IsCanceled) return;
            if (_act.TryGetValue(chatId, out var d) && d.TryGetValue(userId, out var current) && current == entry)
            {
                d.Remove(userId);
                Notify();
            }
        });
    }

    private void ClearActivity(string chatId, string userId)
    {
        if (_act.TryGetValue(chatId, out var d) && d.Remove(userId, out var a)) a.Cts.Cancel();
    }

    public void SendActivity(string chatId, string kind)
    {
        if (kind is not ("typing" or "recording" or "stop")) return;
        // The same kind is sent at most every 2.5 s. Typing at 0 s and 1 s sends once, and again
        // at 3 s; a switch to "recording" goes out at once.
        if (kind != "stop" && kind == _lastActivityKind && DateTimeOffset.Now - _lastActivitySent < TimeSpan.FromSeconds(2.5)) return;
        // "stop" is skipped when no activity is pending and nothing was typed in the last 5 s.
        if (kind == "stop" && _lastActivityKind is null && DateTimeOffset.Now - _lastTypingSent > TimeSpan.FromSeconds(5)) return;
        _lastActivitySent = DateTimeOffset.Now;
        _lastActivityKind = kind == "stop" ? null : kind;
        // The next keystroke then sends "typing" immediately.
        if (kind == "stop") _lastTypingSent = default;
        Invoke("TypingKind", chatId, kind);
    }

    private void AckDeliveredThrottled(string chatId)
    {
        if (_lastAck.TryGetValue(chatId, out var last) && DateTimeOffset.Now - last < TimeSpan.FromSeconds(2)) return;
        _lastAck[chatId] = DateTimeOffset.Now;
        Invoke("AckDelivered", chatId);
    }

    /// <summary>
    /// Fire-and-forget helper: no hub means a no-op, and failures are only logged.
    /// </summary>
    private async Task Invoke(string method, params object?[] args)
    {
        if (_hub is null) return;
        try { await _hub.InvokeCoreAsync(method, args); }
        catch (Exception ex) { Console.WriteLine($"[SYTARA] {method}: {ex.Message}"); }
    }

    private async Task<T?> Invoke<T>(string method, params object?[] args)
    {
        if (_hub is null) return default;
        try { return await _hub.InvokeCoreAsync<T>(method, args); }
        catch (Exception ex) { Console.WriteLine($"[SYTARA] {method}: {ex.Message}"); return default; }
    }

    public async Task<bool> RequestCodeAsync(string phone)
    {
        // Invalid numbers are rejected locally without a request.
        if (!Format.IsValidPlPhone(phone)) return false;
        try
        {
            using var resp = await _http.PostAsJsonAsync("api/auth/request-code",
                new RequestCodeRequest(Format.NormalizePhone(phone)));
            if (!resp.IsSuccessStatusCode) return false;
            var res = await resp.Content.ReadFromJsonAsync<RequestCodeResponse>();
            // True only when the server confirms the code was sent.
            return res?.Sent == true;
        }
        catch (Exception ex) { Console.WriteLine($"[SYTARA] request-code: {ex.Message}"); return false; }
    }

    public async Task<bool> VerifyCodeAsync(string phone, string code)
    {
        try
        {
            using var resp = await _http.PostAsJsonAsync("api/auth/verify",
                new VerifyCodeRequest(Format.NormalizePhone(phone), code.Trim(), null));
            if (!resp.IsSuccessStatusCode) return false;
            var auth = await resp.Content.ReadFromJsonAsync<AuthResponse>();
            if (auth is null || string.IsNullOrEmpty(auth.Token)) return false;
            try { await _js.InvokeVoidAsync("sytara.storage.set", TokenKey, auth.Token); } catch { }
            await StartSessionAsync(auth.Token);
            return true;
        }
        catch (Exception ex) { Console.WriteLine($"[SYTARA] verify: {ex.Message}"); return false; }
    }

    /// <summary>
    /// One user's typing state and the timer that expires it.
    /// </summary>
    private sealed record Act(string Kind, CancellationTokenSource Cts);
}
