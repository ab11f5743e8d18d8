/*
 * Presents several organisations' chat back-ends as one IChatService: a primary service whose ids
 * pass through unchanged, and secondary ApiChatService instances whose ids the UI sees with their
 * account key prefixed. Each call is routed by Sec, which finds the owning secondary from an id's
 * prefix. Raw or Strip then removes the prefix before the call, and Map adds it back to results by
 * rewriting a JSON tree of the returned object. Secondary users, chats, lists and messages are
 * cached per account in a View, which OnSecondaryChanged clears before raising the merged Changed
 * event. Typing and receipt events of every service are forwarded with composed ids, and sign-in
 * state, identity and blocking are reported to AccountManager.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Components.Forms;
using Sytara.Shared;
using Sytara.Shared.Contracts;

namespace Sytara.UI.Services;

/// <summary>
/// Spina usługę bazową (organizacja 1 — zawsze aktywna, wszystkie wywołania bez zmian) z usługami
/// drugorzędnymi (pozostałe zalogowane organizacje). Identyfikatory drugorzędnych organizacji są
/// przestrzenione w UI przez `orgKey:surowyId`: odpowiednia usługa widzi identyfikatory surowe, UI
/// jednolity. Zdarzenia są scalane; widoki drugorzędne są buforowane i unieważniane przy każdym
/// zdarzeniu Changed danej organizacji.
/// </summary>
public sealed class MultiOrgChatService : IChatService
{
    /// <summary>
    /// Primary service. Its ids are never prefixed, and any id with no recognised secondary prefix
    /// (including null) falls through to it.
    /// </summary>
    private readonly IChatService _primary;
    /// <summary>
    /// Secondary services keyed by account key, typed as the interface for routing. They are the
    /// same objects as in _secApi.
    /// </summary>
    private readonly Dictionary<string, IChatService> _sec = new();
    /// <summary>
    /// The same secondaries under their concrete type, which exposes SessionRejected, BlockInfo and
    /// the upload data read by OnSecondaryChanged, InitializeAsync and the ServiceFor* accessors.
    /// </summary>
    private readonly Dictionary<string, ApiChatService> _secApi = new();
    private readonly AccountManager _accounts;
    private readonly UiState _ui;

    /// <summary>
    /// Subscriptions are made once here and never removed. A View is created for every secondary
    /// key, so ViewOf can index _views directly for any key that came through this constructor.
    /// _views is a field initializer, so it already exists when this body runs.
    /// </summary>
    public MultiOrgChatService(IChatService primary,
        IEnumerable<(OrgAccount Account, ApiChatService Service)> secondary,
        AccountManager accounts, UiState ui)
    {
        _primary = primary;
        _accounts = accounts;
        _ui = ui;
        // Changed from the primary goes through OnPrimaryChanged so that block detection runs
        // first. Typing and receipts are forwarded untouched because primary ids carry no prefix.
        _primary.Changed += OnPrimaryChanged;
        _primary.Typing += (c, u) => Typing?.Invoke(c, u);
        _primary.ReceiptsChanged += c => ReceiptsChanged?.Invoke(c);
        foreach (var (a, svc) in secondary)
        {
            // The key is copied into a loop-local so each lambda below captures its own account
            // rather than a shared variable.
            var key = a.Key;
            _sec[key] = svc;
            _secApi[key] = svc;
            _views[key] = new();
            svc.Changed += () => OnSecondaryChanged(key);
            // Both the chat id and the user id are composed, so a handler that calls GetChat or
            // GetUser with them is routed back to this same secondary.
            svc.Typing += (c, u) => Typing?.Invoke(Compose(key, c), Compose(key, u));
            svc.ReceiptsChanged += c => ReceiptsChanged?.Invoke(Compose(key, c));
        }
    }

    // ---------- UI ----------

    public IChatService Primary => _primary;
    /// <summary>
    /// Returns null for any key without a secondary service here, including the primary account's
    /// key.
    /// </summary>
    public ApiChatService? ServiceFor(string key) => _secApi.GetValueOrDefault(key);
    public IReadOnlyDictionary<string, ApiChatService> SecondaryServices => _secApi;

    /// <summary>
    /// Builds the composed id for a secondary. The overload further down applies it to join-by-link
    /// results, and Strip reverses it by cutting the key and the following colon.
    /// </summary>
    public static string Compose(string key, string id) => AccountManager.Compose(key, id);

    // Drzewowe tłumaczenie identyfikatorów: usługa dostaje surowe, interfejs — złożone
    // (`orgKey:surowyId`). Identyfikatory sprawdzane tylko po nazwie pola, a listy po nazwie typu
    // (*Ids); projekcje DTO i poleceń nie mają takich pól — pozostają nietknięte.
    static readonly System.Text.Json.JsonSerializerOptions Json =
        new(System.Text.Json.JsonSerializerDefaults.Web);

    /// <summary>
    /// Only string values under these property names are rewritten. A numeric or JSON null value
    /// under one of them stays as it is. The Web serializer defaults produce camelCase names, and
    /// the case-insensitive set also accepts other casings.
    /// </summary>
    static readonly HashSet<string> IdProps = new(StringComparer.OrdinalIgnoreCase)
    {
        "id", "chatId", "messageId", "actorId", "userId", "senderId", "replyToId", "peerId",
        "creatorId", "pinnedBy", "fromChatId", "toChatId"
    };

    /// <summary>
    /// Every string element of an array under one of these names is rewritten, and non-string
    /// elements are left alone. Arrays under any other name are walked recursively instead, so id
    /// fields of objects inside them are still mapped.
    /// </summary>
    static readonly HashSet<string> IdLists = new(StringComparer.OrdinalIgnoreCase)
    {
        "memberIds", "adminIds", "userIds", "voterIds", "mentions", "listIds",
        "disappearExemptUserIds", "chatIds", "optionIds"
    };

    /// <summary>
    /// Round-trips the object through a JsonNode: serialize, rewrite the id strings in place with
    /// f, then deserialize back to T. The result is a new instance, so cached views never alias the
    /// service's own objects. Members the serializer does not write are not carried over. A null
    /// input returns default without calling f.
    /// </summary>
    static T? MapTree<T>(T? obj, Func<string, string> f)
    {
        if (obj is null) return default;
        // The generic overload serializes by the static type T, so properties that exist only on a
        // derived runtime type are not written.
        var node = JsonSerializer.SerializeToNode(obj, Json)!;
        Walk(node, f);
        return JsonSerializer.Deserialize<T>(node, Json);
    }

    static void Walk(JsonNode? node, Func<string, string> f)
    {
        if (node is JsonObject o)
        {
            // Iterates a snapshot because assigning o[key] while enumerating the object itself
            // would invalidate the enumerator.
            foreach (var (key, val) in o.ToList())
            {
                // Example with Map for key "a": {"chatId":"42","text":"hi"} becomes chatId
                // Compose("a","42"), while text is unchanged because it is not in IdProps. An
                // object or array under an id name fails the string test and is walked like any
                // other value.
                if (val is JsonValue v && v.TryGetValue<string>(out var s) && IdProps.Contains(key))
                    o[key] = f(s);
                else if (val is JsonArray arr && IdLists.Contains(key))
                {
                    // Elements are replaced by index in place. Replacing the node at arr[i] does
                    // not change Count, so the loop visits every original element.
                    for (var i = 0; i < arr.Count; i++)
                        if (arr[i] is JsonValue sv && sv.TryGetValue<string>(out var s2)) arr[i] = f(s2);
                }
                else Walk(val, f);
            }
        }
        else if (node is JsonArray a)
            foreach (var item in a) Walk(item, f);
    }

    /// <summary>Tłumaczy identyfikatory obiektu pobranego spoza cache'u (np. wyniki /global) dla
    /// wskazanej organizacji; pusty klucz = bazowa, obiekt bez zmian.</summary>
    public static T MapForAccount<T>(string? key, T obj) =>
        string.IsNullOrEmpty(key) ? obj : Map(key, obj);

    /// <summary>
    /// Empty strings stay empty, so an unset id does not turn into a bare prefix that Sec would
    /// then route to this secondary.
    /// </summary>
    static T Map<T>(string key, T obj) => MapTree(obj, s => string.IsNullOrEmpty(s) ? s : Compose(key, s));
    /// <summary>
    /// Strip removes only this key's prefix. Ids of another organisation or of the primary keep
    /// their form inside the unmapped object.
    /// </summary>
    static T Unmap<T>(string key, T obj) => MapTree(obj, s => Strip(key, s));

    /// <summary>
    /// Example: key "k1" turns "k1:55" into "55". "k10:55" stays unchanged because it does not
    /// start with "k1:". A null id would throw here, so callers pass only ids that Sec has already
    /// recognised or that come from non-null lists.
    /// </summary>
    static string Strip(string key, string id) =>
        id.StartsWith(key + ":") ? id[(key.Length + 1)..] : id;
    /// <summary>
    /// Eager, so the stripped list is fixed before it is handed to a service call.
    /// </summary>
    static List<string> StripAll(string key, IEnumerable<string> ids) =>
        ids.Select(i => Strip(key, i)).ToList();
    /// <summary>
    /// A null input gives an empty list. Each item is mapped separately through a full JSON
    /// round-trip, so cost grows with both the item count and the item size.
    /// </summary>
    static IReadOnlyList<T> MapList<T>(string key, IEnumerable<T>? items) =>
        items?.Select(i => Map(key, i)).ToList() ?? [];

    /// <summary>Organizacja identyfikatora: rozpoznaje go po prefiksie klucza. null = bazowa (lub nieznany).</summary>
    (string Key, IChatService Svc)? Sec(string? id)
    {
        // An account found by prefix is used only if a service is registered for it here. A
        // secondary account with no service in _sec routes to the primary.
        var a = _accounts.SecondaryOf(id);
        return a is not null && _sec.TryGetValue(a.Key, out var svc) ? (a.Key, svc) : null;
    }

    /// <summary>
    /// Resolves the service for any id; anything not recognised as secondary goes to the primary.
    /// </summary>
    IChatService For(string? id) => Sec(id)?.Svc ?? _primary;

    /// <summary>Identyfikator surowy dla usługi właściwej (bez prefiksu).</summary>
    string? Raw(string? id)
    {
        // When Sec finds no secondary, the positional pattern does not match and the id is
        // returned as given, so primary ids and null pass through. Otherwise id is non-null and
        // only its own key's prefix is removed.
        if (Sec(id) is not var (key, _)) return id;
        return Strip(key, id!);
    }

    /// <summary>Widok scalony wersjonowany Changed(): UI odczytuje ten sam obiekt, dopóki nie zajdzie
    /// zdarzenie — cache musi znikać tutaj, nie w widoku pytającym.</summary>
    sealed class View
    {
        /// <summary>
        /// A null field means the list has not been built since the last invalidation. SecUsers,
        /// SecChats and the Lists property fill these lazily with mapped copies.
        /// </summary>
        public List<SytaraUser>? Users;
        public List<Chat>? Chats;
        public List<ChatFolder>? Lists;
        /// <summary>
        /// Keyed by composed chat id. Each entry holds the mapped list that GetMessages keeps
        /// returning until the next Changed from this organisation.
        /// </summary>
        public readonly Dictionary<string, IReadOnlyList<Message>> Messages = new();

        /// <summary>
        /// Dropping every cached list at once keeps the users, chats, lists and messages of one
        /// organisation consistent with each other after any change.
        /// </summary>
        public void Invalidate()
        {
            Users = null;
            Chats = null;
            Lists = null;
            Messages.Clear();
        }
    }
    /// <summary>
    /// One View per secondary key, created in the constructor and never removed.
    /// </summary>
    readonly Dictionary<string, View> _views = new();
    /// <summary>
    /// Keys seen signed in. Add and Remove on this set detect the sign-in and sign-out transitions,
    /// so identity updates and active-chat closing happen once per transition rather than on every
    /// Changed.
    /// </summary>
    readonly HashSet<string> _wasSignedIn = new();

    /// <summary>
    /// Throws KeyNotFoundException for an unknown key. Callers pass only keys taken from _sec or
    /// returned by Sec.
    /// </summary>
    View ViewOf(string key) => _views[key];

    public event Action? Changed;
    public event Action<string, string>? Typing;
    void RaiseChanged() => Changed?.Invoke();

    /// <summary>
    /// A rejected primary session that is no longer signed in marks the primary account Blocked.
    /// This runs without awaiting, and Changed is raised in every case.
    /// </summary>
    void OnPrimaryChanged()
    {
        // Odrzucenie sesji bazowej (konto zablokowane/usunięte na serwerze) = blokada konta,
        // nie cicha pętla wylogowań.
        if (_primary is ApiChatService api && api.SessionRejected && !api.IsSignedIn)
            _ = _accounts.SetStatusAsync(_accounts.Primary.Key, OrgAccountStatus.Blocked);
        RaiseChanged();
    }

    /// <summary>Zalogowane organizacje zablokowane przez administratora (bazowa + drugorzędne) — pętla
    /// blokady wspólna dla wszystkich powłok UI nakrywająca każdą z nich.</summary>
    public IEnumerable<(OrgAccount Account, ApiChatService Service)> BlockedAccounts =>
        AllAccounts.Where(x => x.Svc.BlockInfo != null)
            .Select(x => (Account: x.Key == "" ? _accounts.Primary : _accounts.Find(x.Key), x.Svc))
            .Where(x => x.Account != null)!;

    /// <summary>Wylogowanie zablokowanego konta: najpierw wyrejestrowanie push (wylogowanie czyści
    /// token tej usługi). Wiele kont: usunięcie organizacji; jedno konto: samo wylogowanie.</summary>
    public async Task LogoutAccountAsync(string key, Func<ApiChatService, Task>? unsubscribePush = null)
    {
        // An empty key selects the primary account. A key that AccountManager cannot find also
        // falls back to the primary account, so an unknown key logs out the primary.
        var acc = string.IsNullOrEmpty(key)
            ? _accounts.Primary
            : _accounts.Find(key) ?? _accounts.Primary;
        // The primary account maps to the primary service cast to ApiChatService. If that cast
        // fails, svc is null and the service logout is skipped.
        var svc = ServiceForAccount(acc.IsPrimary ? null : acc.Key);
        if (svc != null)
        {
            // Push-unsubscribe failures are swallowed, so the logout below still runs.
            if (unsubscribePush != null)
                try { await unsubscribePush(svc); } catch { }
            await svc.LogoutAsync();
        }
        // With more than one account, the logged-out account is removed and the whole app
        // reloaded. This also applies when the account is the primary one.
        if (_accounts.Accounts.Count > 1)
        {
            await _accounts.RemoveAsync(acc.Key);
            // Bazowa IChatService jest konstruowana raz przy starcie — odjęcie wymaga rehydratacji
            // całej warstwy; single-konto zostaje w ekranie logowania.
            await _accounts.ReloadAppAsync();
        }
        else RaiseChanged();
    }

    /// <summary>Wyloguj wszystkie organizacje: wyrejestrowanie push i wylogowanie każdej usługi,
    /// potem usunięcie organizacji drugorzędnych.</summary>
    public async Task LogoutAllAsync(Func<ApiChatService, Task>? unsubscribePush = null)
    {
        // Iterates a snapshot of all services. Every failure is swallowed, so one failing
        // organisation does not keep the rest signed in.
        foreach (var (_, svc) in AllAccounts.ToList())
        {
            if (unsubscribePush != null)
                try { await unsubscribePush(svc); } catch { }
            try { await svc.LogoutAsync(); } catch { /* wylogowanie lokalne i tak nastąpi */ }
        }
        // Captured before secondaries are removed, because the removals below change what IsMulti
        // reports.
        var multi = _accounts.IsMulti;
        foreach (var a in _accounts.Secondary.ToList())
            await _accounts.RemoveAsync(a.Key);
        if (multi) await _accounts.ReloadAppAsync();
        else RaiseChanged();
    }

    /// <summary>
    /// Runs for every Changed of one secondary. It invalidates the view, tracks sign-in
    /// transitions, keeps the active chat valid and read, and then re-raises the merged Changed.
    /// </summary>
    void OnSecondaryChanged(string key)
    {
        // Cleared first, so any UI read triggered by the Changed raised at the end rebuilds from
        // the service's current data.
        _views[key].Invalidate();
        var svc = _sec[key];
        if (svc.IsSignedIn)
        {
            // HashSet.Add returns false when the key is already present, so the identity is pushed
            // only on the first Changed after signing in.
            if (_wasSignedIn.Add(key))
                _ = _accounts.UpdateIdentityAsync(key, svc.CurrentUser);
        }
        // Sesja odrzucona po zalogowaniu = blokada konta, nie cicha pętla wylogowań.
        // Aktywny widok opuszcza czat tej organizacji.
        else if (_wasSignedIn.Remove(key) || _secApi[key].SessionRejected)
        {
            // Closes the active chat only when it belongs to this organisation; chats of other
            // organisations stay open.
            if (Sec(_ui.ActiveChatId)?.Key == key) _ui.OpenChat(null);
            if (_secApi[key].SessionRejected)
                _ = _accounts.SetStatusAsync(key, OrgAccountStatus.Blocked);
        }
        // Example: active chat "k:7", where service k reports chat 7 with Unread 3. Then
        // MarkRead("7") is sent. A chat with Unread 0, or one the service no longer has, is left
        // as it is.
        var active = _ui.ActiveChatId;
        if (active is not null && Sec(active) is var (ak, asvc) && ak == key &&
            svc.GetChat(Strip(key, active)) is { Unread: > 0 })
            // Aktywny czat tej organizacji dostał wiadomość — oznacz ją jako przeczytaną,
            // bo usługa drugorzędna nie zrobi tego sama.
            svc.MarkRead(Strip(key, active));
        // Temp-czat drugorzędnej (OpenDirect poza czytnikiem czatu) — po odświeżeniu cache
        // przywróć prawdziwy czat tej organizacji (jak bazowa w ChatService).
        var act = _ui.ActiveChatId;
        // Applies only while the active chat is a temporary id recorded by OpenDirect or
        // MapNewChat for this key, and only once the service no longer knows that temporary id.
        if (act is not null && _pendingTemp.TryGetValue(act, out var pend) && pend.Key == key
            && svc.GetChat(Strip(key, act)) is null)
        {
            _pendingTemp.Remove(act);
            // A direct chat is recovered by matching PeerId. Groups are stored with PeerId null,
            // so for them the UI closes the chat instead of guessing a replacement.
            var real = pend.PeerId is null ? null
                : svc.Chats.FirstOrDefault(c => c.Kind == ChatKind.Direct && c.PeerId == pend.PeerId);
            _ui.OpenChat(real is null ? null : Compose(key, real.Id));
        }
        // Raised after all of the steps above, so handlers see the view already invalidated and
        // the active chat already adjusted.
        RaiseChanged();
    }

    // ---------- odczyty ----------

    public SytaraUser? CurrentUser => Sec(_ui.ActiveChatId) is { } s ? MeOf(s.Key)
        : _primary.CurrentUser ?? _sec.Keys.Select(MeOf).FirstOrDefault(u => u != null);

    /// <summary>
    /// Prefers the user object from the cached mapped list, so the UI gets the same instance it
    /// shows in Users. It falls back to a fresh mapped copy when that list does not contain the
    /// user.
    /// </summary>
    SytaraUser? MeOf(string key)
    {
        var me = _sec[key].CurrentUser;
        return me == null ? null : SecUsers(key).FirstOrDefault(u => u.Id == Compose(key, me.Id))
            ?? Map(key, me);
    }

    /// <summary>
    /// True when any organisation is signed in, so the app counts as signed in even if the primary
    /// is not.
    /// </summary>
    public bool IsSignedIn => _primary.IsSignedIn || _sec.Values.Any(s => s.IsSignedIn);

    /// <summary>
    /// Maps every user of the organisation once per view lifetime; later reads return the same list
    /// until the next invalidation.
    /// </summary>
    List<SytaraUser> SecUsers(string key)
    {
        var v = ViewOf(key); return v.Users ??= _sec[key].Users.Select(u => Map(key, u)).ToList();
    }

    /// <summary>
    /// Same lazy caching as SecUsers, for chats.
    /// </summary>
    List<Chat> SecChats(string key)
    {
        var v = ViewOf(key); return v.Chats ??= _sec[key].Chats.Select(c => Map(key, c)).ToList();
    }

    /// <summary>
    /// Primary users come first, then each secondary in dictionary order. The outer list is rebuilt
    /// on every read, but the secondary parts come from the view caches.
    /// </summary>
    public IReadOnlyList<SytaraUser> Users =>
        _primary.Users.Concat(_sec.Keys.SelectMany(SecUsers)).ToList();
    /// <summary>
    /// Pinned chats come first (true sorts above false in descending order), then by last message
    /// time, or creation time when there are no messages. Example: an unpinned chat with its last
    /// message at 10:00 sorts below one created at 11:00 with no messages. Sorting calls
    /// LastMessage for every chat, which fills the secondary message caches.
    /// </summary>
    public IReadOnlyList<Chat> Chats =>
        _primary.Chats.Concat(_sec.Keys.SelectMany(SecChats))
            .OrderByDescending(c => c.Pinned).ThenByDescending(c => LastMessage(c.Id)?.SentAt ?? c.CreatedAt).ToList();
    /// <summary>
    /// Each secondary's lists are cached in its View, like users and chats.
    /// </summary>
    public IReadOnlyList<ChatFolder> Lists =>
        _primary.Lists.Concat(_sec.Keys.SelectMany(k =>
        {
            var v = ViewOf(k); return v.Lists ??= MapList(k, _sec[k].Lists).ToList();
        })).ToList();

    /// <summary>
    /// The match is made only when Sec finds a secondary. Lookup compares the composed id against
    /// the mapped cache, so the id is never stripped here.
    /// </summary>
    public SytaraUser? GetUser(string id) => Sec(id) is var (k, svc)
        ? SecUsers(k).FirstOrDefault(u => u.Id == id) : _primary.GetUser(id);

    public Chat? GetChat(string id) => Sec(id) is var (k, svc)
        ? SecChats(k).FirstOrDefault(c => c.Id == id) : _primary.GetChat(id);

    /// <summary>
    /// The first request for a secondary chat maps its messages and caches them. Later calls return
    /// that same list until this organisation's next Changed.
    /// </summary>
    public IReadOnlyList<Message> GetMessages(string chatId)
    {
        if (Sec(chatId) is not var (k, svc)) return _primary.GetMessages(chatId);
        var v = ViewOf(k);
        if (!v.Messages.TryGetValue(chatId, out var list))
            v.Messages[chatId] = list = MapList(k, svc.GetMessages(Strip(k, chatId)));
        return list;
    }

    /// <summary>
    /// Scans the merged message list, so messageId must be in composed form for secondary chats.
    /// </summary>
    public Message? GetMessage(string chatId, string messageId) =>
        GetMessages(chatId).FirstOrDefault(m => m.Id == messageId);
    /// <summary>
    /// Returns the last element of the list as the service returned it.
    /// </summary>
    public Message? LastMessage(string chatId) => GetMessages(chatId).LastOrDefault();

    // ---------- pisanie / potwierdzenia ----------

    public bool IsTyping(string chatId) => For(chatId).IsTyping(Raw(chatId)!);
    /// <summary>
    /// Raised with composed chat ids for secondaries and raw ids for the primary.
    /// </summary>
    public event Action<string>? ReceiptsChanged;
    /// <summary>
    /// Only UserId is rewritten, using a record copy rather than MapTree.
    /// </summary>
    public IReadOnlyList<TypingInfo> TypingUsers(string chatId)
    {
        if (Sec(chatId) is not var (key, svc)) return _primary.TypingUsers(chatId);
        return svc.TypingUsers(Raw(chatId)!)
            .Select(t => t with { UserId = Compose(key, t.UserId) }).ToList();
    }
    /// <summary>
    /// Each write below picks the service with For and passes every id through Raw, which strips
    /// only a prefix that Sec recognises.
    /// </summary>
    public void SendActivity(string chatId, string kind) => For(chatId).SendActivity(Raw(chatId)!, kind);
    /// <summary>
    /// messageId is resolved by its own prefix through Raw. The result's ids are rewritten field by
    /// field, so only MessageId, the ReadBy and DeliveredTo user ids and the Pending entries get
    /// composed.
    /// </summary>
    public async Task<MessageReceipts?> GetMessageReceiptsAsync(string chatId, string messageId)
    {
        if (Sec(chatId) is not var (key, svc))
            return await _primary.GetMessageReceiptsAsync(chatId, messageId);
        var r = await svc.GetMessageReceiptsAsync(Raw(chatId)!, Raw(messageId)!);
        return r is null ? null : r with
        {
            MessageId = Compose(key, r.MessageId),
            ReadBy = r.ReadBy.Select(e => e with { UserId = Compose(key, e.UserId) }).ToList(),
            DeliveredTo = r.DeliveredTo.Select(e => e with { UserId = Compose(key, e.UserId) }).ToList(),
            Pending = r.Pending.Select(p => Compose(key, p)).ToList()
        };
    }

    // ---------- polityka odczytu / stan ----------

    // Polityka odczytu jest osobista (per konto): przełączenie rozsyła na wszystkie usługi,
    // odczyt pozostaje z właściwej (bazowej, do czasu scalenia wg organizacji).
    public Task<ReadReceiptsSetting> GetReadReceiptsSettingAsync() =>
        _primary.GetReadReceiptsSettingAsync();
    /// <summary>
    /// Secondary calls are started without being awaited, and only the primary's returned setting
    /// reaches the caller.
    /// </summary>
    public async Task<ReadReceiptsSetting> SetReadReceiptsAsync(bool enabled)
    {
        foreach (var s in _sec.Values) s.SetReadReceiptsAsync(enabled);
        return await _primary.SetReadReceiptsAsync(enabled);
    }

    // ---------- logowanie / dostawcy ----------
    public async Task InitializeAsync()
    {
        // Organizacja bez nazwy (dodana wprost adresem serwera): pobierz jej tożsamość w tle —
        // inaczej konto wyświetla się kluczem do czasu kolejnego startu.
        var pri = _accounts.Primary;
        // An account whose name equals its key has no fetched name yet. The lookup runs in the
        // background and raises Changed when it completes, whether or not an identity was found.
        if (pri.OrgName == pri.Key)
            _ = Task.Run(async () =>
            {
                var id = await AccountManager.FetchIdentityAsync(pri.ServerUrl);
                if (id != null) await _accounts.SetPrimaryServerAsync(pri.ServerUrl, id);
                RaiseChanged();
            });
        // All organisations initialize concurrently. WhenAll rethrows the first failure only after
        // every task has finished, and the catch below just logs it.
        var tasks = new List<Task> { _primary.InitializeAsync() };
        tasks.AddRange(_sec.Values.Select(s => s.InitializeAsync()));
        // Błąd inicjalizacji którejkolwiek organizacji nie przerywa startu pozostałych.
        try { await Task.WhenAll(tasks); }
        catch (Exception ex) { System.Console.WriteLine($"[SYTARA] multi init: {ex.Message}"); }
        // Tożsamość konta na liście = serwer właściwej organizacji (nazwa, role), nie wpis ręczny —
        // aktualizowana przy każdym przejściu w stan zalogowany.
        foreach (var (key, svc) in _sec)
            if (svc.IsSignedIn)
            {
                // Marking the key here stops the first OnSecondaryChanged after start from pushing
                // the identity a second time.
                _wasSignedIn.Add(key);
                await _accounts.UpdateIdentityAsync(key, svc.CurrentUser);
            }
            // Sesja odrzucona (401/403 przy odświeżeniu — konto zablokowane/usunięte/wylogowano na serwerze)
            // blokada konta zamiast marnowania LoadAll→401 przy każdym starcie.
            else if (_secApi[key].SessionRejected)
                await _accounts.SetStatusAsync(key, OrgAccountStatus.Blocked);
        // Raised once after all secondaries have been checked, so the UI first renders with the
        // final sign-in and blocked states.
        RaiseChanged();
    }
    /// <summary>
    /// Code-based sign-in goes only to the primary.
    /// </summary>
    public Task<bool> RequestCodeAsync(string phone) => _primary.RequestCodeAsync(phone);
    public Task<bool> VerifyCodeAsync(string phone, string code) => _primary.VerifyCodeAsync(phone, code);
    // Wylogowanie kasuje sesje we wszystkich organizacjach (całe urządzenie wychodzi z aplikacji).
    public void SignOut()
    {
        // Signs out every service, primary first, without touching the account list.
        _primary.SignOut();
        foreach (var s in _sec.Values) s.SignOut();
    }

    /// <summary>
    /// Provider, app settings, terms, password, external login, invite and phone-link calls below
    /// go only to the primary.
    /// </summary>
    public Task<AuthProvidersResponse> GetAuthProvidersAsync() => _primary.GetAuthProvidersAsync();

    public Task<AppInfo> GetAppInfoAsync() => _primary.GetAppInfoAsync();
    public Task<AppInfo> SaveAppSettingsAsync(AppInfo settings) => _primary.SaveAppSettingsAsync(settings);
    public Task<TermsStatus> GetTermsStatusAsync() => _primary.GetTermsStatusAsync();
    public Task AcceptTermsAsync() => _primary.AcceptTermsAsync();
    public Task<bool> PasswordLoginAsync(string login, string password) => _primary.PasswordLoginAsync(login, password);
    public Task MicrosoftLoginAsync(string? returnUrl = null) => _primary.MicrosoftLoginAsync(returnUrl);
    public Task<bool> CompleteExternalLoginAsync(string token) => _primary.CompleteExternalLoginAsync(token);
    public Task<InviteInfoResponse?> GetInviteAsync(string token) => _primary.GetInviteAsync(token);
    public Task<bool> RequestInviteCodeAsync(string token, string phone) => _primary.RequestInviteCodeAsync(token, phone);
    public Task<bool> RegisterWithInviteAsync(string token, InviteRegisterRequest request) => _primary.RegisterWithInviteAsync(token, request);
    public Task<bool> RequestLinkPhoneAsync(string phone) => _primary.RequestLinkPhoneAsync(phone);
    public Task<bool> ConfirmLinkPhoneAsync(string phone, string code) => _primary.ConfirmLinkPhoneAsync(phone, code);
    public Task<bool> SetPasswordAsync(string currentPassword, string newPassword, string? username = null) =>
        _primary.SetPasswordAsync(currentPassword, newPassword, username);

    /// <summary>Adres/token organizacji czatu (przesyłanie załączników per organizacja).</summary>
    public string UploadEndpoint
    {
        // Follows the active chat, so the upload target changes when the user switches to a chat
        // of another organisation.
        get { return Sec(_ui.ActiveChatId) is { } s ? s.Svc.UploadEndpoint : _primary.UploadEndpoint; }
    }
    public string UploadToken
    {
        get { return Sec(_ui.ActiveChatId) is { } s ? s.Svc.UploadToken : _primary.UploadToken; }
    }
    /// <summary>Adres/token właściwe dla czatu (załączniki trafiają do organizacji czatu).</summary>
    public (string? endpoint, string? token) GetUploadTarget(string chatId)
    { var svc = For(chatId); return (svc.UploadEndpoint, svc.UploadToken); }
    /// <summary>
    /// The chat only selects the service; the file itself is uploaded without a chat id.
    /// </summary>
    public Task<string> UploadFileAsync(string chatId, IBrowserFile file) => For(chatId).UploadFileAsync(file);

    /// <summary>Usługa właściwa dla czatu (MainLayout ma push subskrypcji tej organizacji). null = bazowa.</summary>
    public ApiChatService? ServiceForChat(string? chatId) =>
        Sec(chatId) is var (k, _) ? _secApi.GetValueOrDefault(k) : _primary as ApiChatService;

    /// <summary>Usługa właściwa dla identyfikatora użytkownika — kontakt i profil otwierają się w tej
    /// organizacji, a nie w aktywnym czytniku czatu (inaczej w wielu-kontowej operuje na cudzych identyfikatorach).</summary>
    public ApiChatService? ServiceForUser(string? userId) => ServiceForChat(userId);

    /// <summary>Usługa właściwa dla klucza konta: puste = bazowa.</summary>
    public ApiChatService? ServiceForAccount(string? key) =>
        (string.IsNullOrEmpty(key) || key == _accounts.Primary.Key) ? _primary as ApiChatService
        : _secApi.GetValueOrDefault(key);

    /// <summary>Wszystkie zalogowane organizacje (Item1 = klucz bazowej = "").</summary>
    public IEnumerable<(string Key, ApiChatService Svc)> AllAccounts =>
        (_primary is ApiChatService api ? new (string, ApiChatService)[] { ("", api) } : [])
        .Concat(_secApi.Select(kv => (kv.Key, kv.Value)));

    /// <summary>Komunikat adresowany do organizacji czatu — bez tego posłałby w aktywnej.</summary>
    public Task SendTextAsync(string chatId, string text, string? replyToId = null) =>
        For(chatId).SendTextAsync(Raw(chatId)!, text, replyToId is null ? null : Raw(replyToId));
    /// <summary>
    /// Attachments and files go to the chat's own service, the same way text is routed.
    /// </summary>
    public Task SendAttachmentAsync(string chatId, Attachment attachment, MessageKind kind) =>
        For(chatId).SendAttachmentAsync(Raw(chatId)!, attachment, kind);
    public Task SendFileAsync(string chatId, IBrowserFile file, MessageKind kind) =>
        For(chatId).SendFileAsync(Raw(chatId)!, file, kind);
    public Task SendMediaAsync(string chatId, List<Attachment> items, string? caption, string? replyToId) =>
        For(chatId).SendMediaAsync(Raw(chatId)!, items, caption, replyToId is null ? null : Raw(replyToId));
    public void EditMessage(string chatId, string messageId, string newText) =>
        For(chatId).EditMessage(Raw(chatId)!, Raw(messageId)!, newText);
    public void DeleteMessage(string chatId, string messageId) =>
        For(chatId).DeleteMessage(Raw(chatId)!, Raw(messageId)!);
    public void ToggleReaction(string chatId, string messageId, string emoji) =>
        For(chatId).ToggleReaction(Raw(chatId)!, Raw(messageId)!, emoji);
    public void ToggleStar(string chatId, string messageId) =>
        For(chatId).ToggleStar(Raw(chatId)!, Raw(messageId)!);
    /// <summary>
    /// Both ids resolving to the same key, or both to null for the primary, means a forward within
    /// one organisation.
    /// </summary>
    public void ForwardMessage(string fromChatId, string messageId, string toChatId)
    {
        if (Sec(fromChatId)?.Key == Sec(toChatId)?.Key)
        {
            // W jednej organizacji — wprost, serwer zachowuje pochodzenie wiadomości.
            For(fromChatId).ForwardMessage(Raw(fromChatId)!, Raw(messageId)!, Raw(toChatId)!);
            return;
        }
        // Między organizacjami serwer nie uczestniczy (identyfikator nie zadziała przy drugim końcu).
        // Klient odtwarza wiadomość: załącznik pobiera i wysyła ponownie do organizacji docelowej,
        // resztę jako treść tekstową.
        var msg = GetMessage(fromChatId, messageId);
        // A message that is not in the cached merged list is not forwarded.
        if (msg == null) return;
        var att = msg.Attachment;
        // When there is an attachment, only the attachment is forwarded and the text is dropped.
        // Both sends run without being awaited, so their errors do not reach the caller.
        if (att != null) { _ = ForwardAttachmentAcrossOrgsAsync(toChatId, att, msg.Kind); return; }
        if (!string.IsNullOrWhiteSpace(msg.Text)) _ = SendTextAsync(toChatId, msg.Text);
    }

    /// <summary>Pobiera załącznik z organizacji źródła i wysyła jako swój do wskazanej organizacji docelowej
    /// (forward między organizacjami). Bez znanego celu lub przy błędzie pobierania cicho odpuszcza.</summary>
    static readonly HttpClient _xfer = new();
    /// <summary>
    /// Downloads the source attachment, uploads it as multipart form data to the destination
    /// organisation's upload endpoint, and then sends a new attachment message that points at the
    /// uploaded URL.
    /// </summary>
    async Task ForwardAttachmentAcrossOrgsAsync(string toChatId, Attachment att, MessageKind kind)
    {
        // The endpoint and token come from the destination chat's service, so the file is stored
        // on the receiving organisation's server.
        var (endpoint, token) = GetUploadTarget(toChatId);
        if (endpoint == null || token == null || string.IsNullOrEmpty(att.Url)) return;
        try
        {
            // ResponseHeadersRead lets the body stream straight into the upload instead of being
            // buffered first. No authorization header is sent for the download.
            using var src = await _xfer.GetAsync(att.Url, HttpCompletionOption.ResponseHeadersRead);
            src.EnsureSuccessStatusCode();
            using var form = new MultipartFormDataContent();
            var content = new StreamContent(await src.Content.ReadAsStreamAsync());
            // Falls back to a generic binary type when the source has no content type.
            content.Headers.ContentType = new MediaTypeHeaderValue(
                string.IsNullOrWhiteSpace(att.ContentType) ? "application/octet-stream" : att.ContentType);
            // The form field is named "file", and "plik" is used when the source has no file name.
            form.Add(content, "file", string.IsNullOrWhiteSpace(att.FileName) ? "plik" : att.FileName);
            using var req = new HttpRequestMessage(HttpMethod.Post, endpoint) { Content = form };
            // Bearer token of the destination organisation.
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var resp = await _xfer.SendAsync(req);
            resp.EnsureSuccessStatusCode();
            // A body that deserializes to null ends the forward without sending a message.
            var up = await resp.Content.ReadFromJsonAsync<UploadedFileResponse>();
            if (up == null) return;
            // Size and URL come from the upload response; the other media details are copied from
            // the source attachment.
            var newAtt = new Attachment
            {
                FileName = att.FileName,
                SizeBytes = up.SizeBytes,
                Url = up.Url,
                ContentType = att.ContentType,
                DurationSeconds = att.DurationSeconds,
                Width = att.Width,
                Height = att.Height,
                Waveform = att.Waveform,
                // Miniatura wskazuje na serwer organizacji źródłowej — nie jest przenoszona.
                ThumbnailUrl = null
            };
            // Routed again by toChatId, so the message lands in the same organisation that
            // received the upload.
            await SendAttachmentAsync(toChatId, newAtt, kind);
        }
        catch (Exception ex)
        {
            // Every failure, from the download through to the send, is logged and swallowed.
            System.Console.WriteLine($"[SYTARA] Przekazanie załącznika między organizacjami: {ex.Message}");
        }
    }
    /// <summary>
    /// Read state and drafts are stored by the chat's own service under the raw id.
    /// </summary>
    public void MarkRead(string chatId) => For(chatId).MarkRead(Raw(chatId)!);
    public void SetDraft(string chatId, string text) => For(chatId).SetDraft(Raw(chatId)!, text);
    /// <summary>
    /// Each mention is stripped by its own prefix, so only mentions of this chat's organisation
    /// lose their prefix.
    /// </summary>
    public Task SendTextExAsync(string chatId, string text, string? replyToId,
        IReadOnlyList<string> mentions, bool noPreview) =>
        For(chatId).SendTextExAsync(Raw(chatId)!, text, replyToId is null ? null : Raw(replyToId),
            mentions.Select(Raw).ToList()!, noPreview);
    public Task SendTextWithMentionsAsync(string chatId, string text, string? replyToId, IReadOnlyList<string> mentions) =>
        For(chatId).SendTextWithMentionsAsync(Raw(chatId)!, text, replyToId is null ? null : Raw(replyToId),
            mentions.Select(Raw).ToList()!);

    // ---------- rozmowy, nadawcy ----------
    // Zwracana rozmowa (OpenDirect) konwertowana przez Map, by UI dostał identyfikator złożony.
    // Rozmowa drugorzędnej tymczasowa do czasu odświeżenia cache (podmiana jak w bazowej ChatService) —
    // zapamiętany klucz i peerId, by po utrwaleniu znaleźć prawdziwy czat tej organizacji.
    readonly Dictionary<string, (string Key, string? PeerId)> _pendingTemp = new();
    /// <summary>
    /// Primary users go straight to the primary. For a secondary, the returned chat is mapped and
    /// the view invalidated, so Chats includes it.
    /// </summary>
    public Chat OpenDirect(string userId)
    {
        if (Sec(userId) is not var (key, svc)) return _primary.OpenDirect(userId);
        var c = Map(key, svc.OpenDirect(Strip(key, userId)));
        ViewOf(key).Invalidate();
        // An id containing "tmp-" is remembered with its key and raw peer, so OnSecondaryChanged
        // can switch the UI to the real chat once the service replaces the temporary one.
        if (c.Id.Contains("tmp-")) _pendingTemp[c.Id] = (key, Strip(key, userId));
        return c;
    }

    /// <summary>Organizacja grupy wynikająca z uczestników (pierwszy z organizacji drugorzędnej);
    /// uczestnicy spoza tej organizacji są pomijani.</summary>
    (IChatService Svc, string? Key, List<string> Members) GroupTarget(IEnumerable<string> memberIds)
    {
        // The first member from any secondary decides the organisation. Example:
        // ["a:1","2","a:3","b:4"] gives service a with members ["1","3"], dropping "2" and "b:4".
        // With no secondary member, the primary gets only the unprefixed ids.
        var ids = memberIds.ToList();
        var sec = ids.Select(Sec).FirstOrDefault(x => x != null);
        return sec == null
            ? (_primary, null, ids.Where(i => Sec(i) == null).ToList())
            : (sec.Value.Svc, sec.Value.Key, ids.Where(i => Sec(i)?.Key == sec.Value.Key)
                .Select(i => Strip(sec.Value.Key, i)).ToList());
    }

    /// <summary>Temp-czat utrzymany po odświeżeniu cache, jak w OpenDirect (PeerId null = grupa).</summary>
    Chat MapNewChat(string? key, Chat c)
    {
        // A null key means the primary created the chat, which is returned without mapping.
        if (key == null) return c;
        var m = Map(key, c);
        ViewOf(key).Invalidate();
        // PeerId is stored as null, so OnSecondaryChanged closes a replaced temporary group
        // instead of searching for a direct chat.
        if (m.Id.Contains("tmp-")) _pendingTemp[m.Id] = (key, null);
        return m;
    }

    /// <summary>
    /// The organisation and member list come from GroupTarget.
    /// </summary>
    public Chat CreateGroup(string title, IEnumerable<string> memberIds, string? description = null)
    {
        var t = GroupTarget(memberIds);
        return MapNewChat(t.Key, t.Svc.CreateGroup(title, t.Members, description));
    }
    /// <summary>
    /// Channels follow the same organisation choice as groups.
    /// </summary>
    public Chat CreateChannel(string title, IEnumerable<string> memberIds, string? description = null)
    {
        var t = GroupTarget(memberIds);
        return MapNewChat(t.Key, t.Svc.CreateChannel(title, t.Members, description));
    }

    /// <summary>Kreator grupy (poświadczony, per organizacja) — wyznaczony jak przy Create*.</summary>
    public async Task<(Chat? Chat, string? Error)> CreateGroupExAsync(NewGroupRequest request)
    {
        // Without a secondary member, the request goes to the primary unchanged, including any
        // prefixed ids it contains.
        var t = GroupTarget(request.MemberIds);
        if (t.Key == null) return await _primary.CreateGroupExAsync(request);
        // Filters the caller's MemberIds list in place, so after this call the request keeps only
        // members of the chosen organisation.
        request.MemberIds.RemoveAll(i => Sec(i)?.Key != t.Key);
        // Unmap strips this key from every id field and id list in the request, such as memberIds
        // and adminIds, not just from the members.
        var (c, err) = await t.Svc.CreateGroupExAsync(Unmap(t.Key, request));
        ViewOf(t.Key).Invalidate();
        return (c == null ? null : Map(t.Key, c), err);
    }

    /// <summary>
    /// Pin, mute and archive flags are set by the chat's own service.
    /// </summary>
    public void TogglePin(string chatId) => For(chatId).TogglePin(Raw(chatId)!);
    public void ToggleMute(string chatId) => For(chatId).ToggleMute(Raw(chatId)!);
    public void ToggleArchive(string chatId) => For(chatId).ToggleArchive(Raw(chatId)!);

    // ---------- członkowie / osoby ----------
    public void AddMembers(string chatId, IEnumerable<string> userIds) =>
        For(chatId).AddMembers(Raw(chatId)!, userIds.Select(Raw).ToList()!);
    /// <summary>
    /// The chat and the user are each stripped by their own prefix.
    /// </summary>
    public void RemoveMember(string chatId, string userId) => For(chatId).RemoveMember(Raw(chatId)!, Raw(userId)!);
    public void LeaveChat(string chatId) => For(chatId).LeaveChat(Raw(chatId)!);
    /// <summary>
    /// Users are always created in the primary organisation.
    /// </summary>
    public SytaraUser? CreateUser(string phone, string displayName, string? department, string? jobTitle, UserRole role) =>
        _primary.CreateUser(phone, displayName, department, jobTitle, role);
    public void UpdateUser(SytaraUser user)
    {
        // A secondary user is unmapped back to raw ids before being sent to its own service.
        if (Sec(user.Id) is var (key, svc)) svc.UpdateUser(Unmap(key, user)); else _primary.UpdateUser(user);
    }
    public void SetUserActive(string userId, bool active) => For(userId).SetUserActive(Raw(userId)!, active);
    public void UpdateProfile(string displayName, string? about) => _primary.UpdateProfile(displayName, about);

    // ---------- listy czatów ----------
    public async Task<ChatFolder> CreateListAsync(string name, string? emoji, IEnumerable<string> chatIds)
    {
        // The first chat from a secondary decides where the list is created. Chats from other
        // organisations are dropped, and so are primary chats when a secondary is chosen.
        var ids = chatIds.ToList();
        var sec = ids.Select(Sec).FirstOrDefault(x => x != null);
        if (sec == null)
            return await _primary.CreateListAsync(name, emoji, ids.Where(i => Sec(i) == null));
        var (key, svc) = sec!.Value;
        return Map(key, await svc.CreateListAsync(name, emoji,
            ids.Where(i => Sec(i)?.Key == key).Select(i => Strip(key, i))));
    }
    public Task UpdateListAsync(string listId, string name, string? emoji, IEnumerable<string> chatIds)
    {
        // A primary list yields the default tuple, whose key is null. Only chats with the same key
        // are kept, so a primary list gets only primary chats.
        var (key, _) = Sec(listId) ?? default;
        return For(listId).UpdateListAsync(Raw(listId)!, name, emoji,
            chatIds.Where(c => Sec(c)?.Key == key).Select(Raw).ToList()!);
    }
    public Task DeleteListAsync(string listId) => For(listId).DeleteListAsync(Raw(listId)!);
    public Task SetChatListsAsync(string chatId, IEnumerable<string> listIds)
    {
        // List ids are filtered to the chat's organisation, matching the way UpdateListAsync
        // filters chats.
        var (key, _) = Sec(chatId) ?? default;
        return For(chatId).SetChatListsAsync(Raw(chatId)!,
            listIds.Where(l => Sec(l)?.Key == key).Select(Raw).ToList()!);
    }
    public Task SetListColorAsync(string listId, string? color) => For(listId).SetListColorAsync(Raw(listId)!, color);
    /// <summary>
    /// Unread, favourite, mute and clear go to the chat's own service.
    /// </summary>
    public Task MarkUnreadAsync(string chatId, bool value) => For(chatId).MarkUnreadAsync(Raw(chatId)!, value);
    public Task SetFavouriteAsync(string chatId, bool value) => For(chatId).SetFavouriteAsync(Raw(chatId)!, value);
    public Task MuteForAsync(string chatId, TimeSpan? duration) => For(chatId).MuteForAsync(Raw(chatId)!, duration);
    public Task ClearChatAsync(string chatId) => For(chatId).ClearChatAsync(Raw(chatId)!);

    // ---------- paginacja historii ----------
    public Task<int> LoadOlderAsync(string chatId) => For(chatId).LoadOlderAsync(Raw(chatId)!);
    /// <summary>
    /// History paging state is kept per service under raw chat ids.
    /// </summary>
    public bool HasMoreHistory(string chatId) => For(chatId).HasMoreHistory(Raw(chatId)!);

    // ---------- wyszukiwanie ----------
    public async Task<IReadOnlyList<SearchHit>> SearchMessagesAsync(string query, string? chatId = null, int take = 50)
    {
        // With a chat id the search runs in that organisation only. Without one, each service is
        // asked for take hits and the results are appended, so the list can hold more than take
        // and is not re-sorted.
        if (chatId != null)
            return Sec(chatId) is var (key, svc)
                ? MapList(key, await svc.SearchMessagesAsync(query, Strip(key, chatId), take))
                : await _primary.SearchMessagesAsync(query, chatId, take);
        var all = new List<SearchHit>(await _primary.SearchMessagesAsync(query, null, take));
        foreach (var (key, svc) in _sec)
            all.AddRange(MapList(key, await svc.SearchMessagesAsync(query, null, take)));
        return all;
    }
    public async Task<IReadOnlyList<Message>> GetChatMediaAsync(string chatId, string kind,
        string? beforeId = null, int take = 60)
    {
        // The beforeId cursor is stripped with the chat's key, so it must belong to the same
        // organisation as the chat.
        if (Sec(chatId) is not var (key, svc))
            return await _primary.GetChatMediaAsync(chatId, kind, beforeId, take);
        return MapList(key, await svc.GetChatMediaAsync(Strip(key, chatId), kind,
            beforeId is null ? null : Strip(key, beforeId), take));
    }
    /// <summary>
    /// Media counts come from the chat's own service.
    /// </summary>
    public Task<MediaCounts> GetChatMediaCountsAsync(string chatId) => For(chatId).GetChatMediaCountsAsync(Raw(chatId)!);
    public async Task<IReadOnlyList<Message>> GetAllMediaAsync(string kind, string? beforeId = null, int take = 60)
    {
        // A cursor pages only the organisation it belongs to. Without one, every organisation
        // returns up to take items, and the merged list is sorted newest first and cut to take.
        // Example: three organisations and take 60 can yield 180 items, of which the newest 60 are
        // returned.
        if (beforeId != null)
            return Sec(beforeId) is var (key, svc)
                ? MapList(key, await svc.GetAllMediaAsync(kind, Strip(key, beforeId), take))
                : await _primary.GetAllMediaAsync(kind, beforeId, take);
        var all = new List<Message>(await _primary.GetAllMediaAsync(kind, null, take));
        foreach (var (key, svc) in _sec)
            all.AddRange(MapList(key, await svc.GetAllMediaAsync(kind, null, take)));
        return all.OrderByDescending(m => m.SentAt).Take(take).ToList();
    }

    // ---------- ogłoszenia ----------
    public Task<string?> UploadFileAsync(IBrowserFile file) => For(_ui.ActiveChatId).UploadFileAsync(file);
    public Task UpdateChatInfoAsync(string chatId, string? title, string? description) =>
        For(chatId).UpdateChatInfoAsync(Raw(chatId)!, title, description);
    public Task SetChatAvatarAsync(string chatId, string? url) => For(chatId).SetChatAvatarAsync(Raw(chatId)!, url);
    public Task SetChatPolicyAsync(string chatId, bool callsEnabled, bool videoEnabled, bool membersCanAddOthers, bool onlyAdminsCanEditInfo) =>
        For(chatId).SetChatPolicyAsync(Raw(chatId)!, callsEnabled, videoEnabled, membersCanAddOthers, onlyAdminsCanEditInfo);
    public Task SetMemberAdminAsync(string chatId, string userId, bool isAdmin) =>
        For(chatId).SetMemberAdminAsync(Raw(chatId)!, Raw(userId)!, isAdmin);

    // ---------- profil ----------
    public Task SetAvatarAsync(string? url) => _primary.SetAvatarAsync(url);
    /// <summary>
    /// Work schedule and notification settings apply to the primary account only.
    /// </summary>
    public Task SetWorkScheduleAsync(WorkSchedule? schedule) => _primary.SetWorkScheduleAsync(schedule);
    public Task SetNotifyOutsideWorkAsync(bool value) => _primary.SetNotifyOutsideWorkAsync(value);

    // ---------- administrator ----------
    public Task<Chat?> CreateGroupAsAdminAsync(string title, string? description, IEnumerable<string> memberIds, IEnumerable<string> adminIds, bool isChannel) =>
        _primary.CreateGroupAsAdminAsync(title, description, memberIds, adminIds, isChannel);
    /// <summary>
    /// Deactivation and chat deletion are sent to the organisation that owns the id.
    /// </summary>
    public Task DeactivateUserAsync(string userId) => For(userId).DeactivateUserAsync(Raw(userId)!);
    public Task DeleteChatAsync(string chatId) => For(chatId).DeleteChatAsync(Raw(chatId)!);
    /// <summary>
    /// The admin chat list covers the primary organisation only.
    /// </summary>
    public Task<IReadOnlyList<Chat>> AdminListChatsAsync() => _primary.AdminListChatsAsync();

    /// <summary>Importuje historię czatu z pliku do organizacji czatu. Oddaje liczbę zaimportowanych wiadomości.</summary>
    public Task<int> ImportHistoryAsync(string chatId, IBrowserFile file) =>
        For(chatId).ImportHistoryAsync(Raw(chatId)!, file);
    /// <summary>
    /// Invites and password resets are managed in the primary organisation only.
    /// </summary>
    public Task<Invite?> CreateInviteAsync(CreateInviteRequest request) => _primary.CreateInviteAsync(request);
    public Task<IReadOnlyList<Invite>> ListInvitesAsync() => _primary.ListInvitesAsync();
    public Task RevokeInviteAsync(string inviteId) => _primary.RevokeInviteAsync(inviteId);
    public Task<string?> ResetUserPasswordAsync(string userId) => _primary.ResetUserPasswordAsync(userId);
    /// <summary>
    /// Poll options are sent as given; only the chat id is stripped.
    /// </summary>
    public Task<bool> CreatePollAsync(string chatId, string question, IReadOnlyList<string> options, bool multipleAnswers) =>
        For(chatId).CreatePollAsync(Raw(chatId)!, question, options, multipleAnswers);
    /// <summary>
    /// Option ids go through Raw, so a prefixed option id is stripped only when its prefix matches
    /// a secondary.
    /// </summary>
    public Task VotePollAsync(string chatId, string messageId, IReadOnlyList<string> optionIds) =>
        For(chatId).VotePollAsync(Raw(chatId)!, Raw(messageId)!, optionIds.Select(Raw).ToList()!);
    public Task ClosePollAsync(string chatId, string messageId) => For(chatId).ClosePollAsync(Raw(chatId)!, Raw(messageId)!);
    public Task<string?> CreateEventAsync(string chatId, EventInfo ev, string? replyToId) =>
        For(chatId).CreateEventAsync(Raw(chatId)!, ev, replyToId is null ? null : Raw(replyToId));
    public Task RespondEventAsync(string chatId, string messageId, string answer) =>
        For(chatId).RespondEventAsync(Raw(chatId)!, Raw(messageId)!, answer);
    public Task<string?> SendContactCardAsync(string chatId, string userId, string? replyToId) =>
        For(chatId).SendContactCardAsync(Raw(chatId)!, Raw(userId)!, replyToId is null ? null : Raw(replyToId));
    public Task SendStickerAsync(string chatId, string stickerId, string? replyToId) =>
        For(chatId).SendStickerAsync(Raw(chatId)!, stickerId, replyToId is null ? null : Raw(replyToId));
    public Task SendAudioFileAsync(string chatId, IBrowserFile file, int? durationSeconds, string? waveform, string? replyToId) =>
        For(chatId).SendAudioFileAsync(Raw(chatId)!, file, durationSeconds, waveform,
            replyToId is null ? null : Raw(replyToId));

    /// <summary>
    /// Company data and reports always come from the primary.
    /// </summary>
    public IReadOnlyList<Company> Companies => _primary.Companies;
    public Company? GetCompany(string id) => _primary.GetCompany(id);
    public Task<IReadOnlyList<Company>> ListCompaniesAsync() => _primary.ListCompaniesAsync();
    public Task<Company?> CreateCompanyAsync(Company company) => _primary.CreateCompanyAsync(company);
    public Task<Company?> UpdateCompanyAsync(Company company) => _primary.UpdateCompanyAsync(company);
    /// <summary>
    /// The user is routed by its own prefix, and the company id is passed unchanged.
    /// </summary>
    public Task SetUserCompanyAsync(string userId, string? companyId) =>
        For(userId).SetUserCompanyAsync(Raw(userId)!, companyId);
    public Task SetChatCompanyAsync(string chatId, string? companyId) =>
        For(chatId).SetChatCompanyAsync(Raw(chatId)!, companyId);
    /// <summary>
    /// Membership reports, CSV export and detailed chat summaries cover the primary only.
    /// </summary>
    public Task<IReadOnlyList<ReportRow>> GetMembershipReportAsync(string? companyId = null) =>
        _primary.GetMembershipReportAsync(companyId);
    public Task<byte[]?> GetMembershipReportCsvAsync(string? companyId = null) =>
        _primary.GetMembershipReportCsvAsync(companyId);
    public Task<IReadOnlyList<AdminChatSummary>> AdminListChatsDetailedAsync(string? companyId = null) =>
        _primary.AdminListChatsDetailedAsync(companyId);

    /// <summary>Przeniesienie członków kierowane do organizacji czatu źródłowego.</summary>
    public Task MoveMembersAsync(string fromChatId, string toChatId,
        IEnumerable<string> userIds, HistoryAccess access, bool removeFromSource) =>
        For(fromChatId).MoveMembersAsync(Raw(fromChatId)!, Raw(toChatId)!,
            userIds.Select(Raw).ToList()!, access, removeFromSource);
    /// <summary>
    /// The chat's service receives the user ids stripped by their own prefixes.
    /// </summary>
    public Task AddMembersWithHistoryAsync(string chatId, IEnumerable<string> userIds, HistoryAccess access) =>
        For(chatId).AddMembersWithHistoryAsync(Raw(chatId)!,
            userIds.Select(Raw).ToList()!, access);
    public Task<SyncResult?> SyncDirectoryAsync(string companyId) => _primary.SyncDirectoryAsync(companyId);

    // ---------- przypięte ----------
    public IReadOnlyList<PinInfo> GetCachedPins(string chatId) =>
        Sec(chatId) is var (k, svc) ? MapList(k, svc.GetCachedPins(Strip(k, chatId))) : _primary.GetCachedPins(chatId);
    /// <summary>
    /// Pins of secondary chats are mapped on each call, so the pin list is not cached in the View.
    /// </summary>
    public async Task<IReadOnlyList<PinInfo>> GetPinsAsync(string chatId) =>
        Sec(chatId) is var (k, svc) ? MapList(k, await svc.GetPinsAsync(Strip(k, chatId))) : await _primary.GetPinsAsync(chatId);
    /// <summary>
    /// The message id is stripped with the chat's key, so it must come from the same organisation
    /// as the chat.
    /// </summary>
    public async Task<PinInfo?> PinMessageAsync(string chatId, string messageId, PinScope scope, TimeSpan? duration) =>
        Sec(chatId) is var (k, svc)
            ? Map(k, await svc.PinMessageAsync(Strip(k, chatId), Strip(k, messageId), scope, duration))
            : await _primary.PinMessageAsync(chatId, messageId, scope, duration);
    /// <summary>
    /// pinId goes through Raw and is stripped only when it carries a recognised prefix.
    /// </summary>
    public Task UnpinMessageAsync(string chatId, string pinId) =>
        For(chatId).UnpinMessageAsync(Raw(chatId)!, Raw(pinId)!);
    /// <summary>
    /// The pin limit is taken from the primary for all chats.
    /// </summary>
    public int MaxPins => _primary.MaxPins;

    // ---------- podgląd odnośnika ----------
    public Task<LinkPreview?> GetLinkPreviewAsync(string chatId, string url) =>
        For(chatId).GetLinkPreviewAsync(Raw(chatId)!, url);

    /// <summary>Adres serwera organizacji czatu — odnośniki czatu udostępniane za pośrednictwem
    /// właściwej organizacji zamiast na sztywno bazowej (wspólne helpery klienta).</summary>
    public string ServerUrlFor(string chatId) => For(chatId).ServerUrlFor(Raw(chatId)!);

    // ---------- kontakty (scalenie organizacji) ----------
    /// <summary>Zapisane kontakty wszystkich organizacji (drugorzędne z prefiksem klucza).</summary>
    public IReadOnlyCollection<string> SavedContactIds =>
        _primary.SavedContactIds.Concat(_sec.SelectMany(kv => kv.Value.SavedContactIds
            .Select(i => Compose(kv.Key, i)))).ToHashSet();
    /// <summary>
    /// Loads one organisation after another; an exception stops the loading of the organisations
    /// after it.
    /// </summary>
    public async Task LoadSavedContactsAsync()
    {
        await _primary.LoadSavedContactsAsync();
        foreach (var s in _sec.Values) await s.LoadSavedContactsAsync();
    }
    /// <summary>Dodanie grupuje wg organizacji (identyfikator surowy właściwy temu serwerowi);
    /// spoza znanych organizacji idzie do bazowej.</summary>
    public async Task<bool> SavePersonalContactsAsync(IEnumerable<string> userIds)
    {
        // Ids are grouped by organisation, with null for the primary. The non-short-circuit &=
        // still calls every group after a failure. Example: the primary returns true and one
        // secondary returns false, so the result is false.
        bool ok = true;
        foreach (var g in userIds.GroupBy(i => Sec(i)?.Key))
            ok &= g.Key == null ? await _primary.SavePersonalContactsAsync(g)
                : await _sec[g.Key].SavePersonalContactsAsync(StripAll(g.Key, g));
        return ok;
    }
    public Task RemovePersonalContactAsync(string userId) => For(userId).RemovePersonalContactAsync(Raw(userId)!);
    public async Task<IReadOnlyList<ContactInfo>> GetContactsAsync(string? query = null, string? companyId = null)
    {
        // Katalog firmowy (companyId) zawsze organizacji bazowej.
        var all = new List<ContactInfo>(await _primary.GetContactsAsync(query, companyId));
        // A company filter restricts results to the primary directory. Otherwise each secondary's
        // contacts are appended after the primary's.
        if (companyId == null)
            foreach (var (key, svc) in _sec)
                // Jedna organizacja niedostępna nie zeruje pozostałych (globalna wyszukiwarka)
                try { all.AddRange(MapList(key, await svc.GetContactsAsync(query))); }
                catch (Exception ex) { System.Console.WriteLine($"[SYTARA] contacts {key}: {ex.Message}"); }
        // Primary contacts come first, then each reachable secondary's in dictionary order.
        return all;
    }

    // ---------- aktywność ----------
    public int ActivityUnread => _primary.ActivityUnread + _sec.Values.Sum(s => s.ActivityUnread);
    /// <summary>
    /// Merges the cached activity of every organisation, newest first.
    /// </summary>
    public IReadOnlyList<ActivityItem> CachedActivity =>
        _primary.CachedActivity.Concat(_sec.SelectMany(kv => MapList(kv.Key, kv.Value.CachedActivity)))
            .OrderByDescending(a => a.CreatedAt).ToList();
    /// <summary>
    /// True while any organisation has more activity to load.
    /// </summary>
    public bool ActivityHasMore => _primary.ActivityHasMore || _sec.Values.Any(s => s.ActivityHasMore);

    /// <summary>Kursory są per usługa: doczytywanie (beforeId) idzie wyłącznie do usługi właściwej;
    /// bez kursora każda organizacja wczytuje swoją pierwszą porcję.</summary>
    public async Task<IReadOnlyList<ActivityItem>> LoadActivityAsync(string? beforeId = null, int take = 60)
    {
        // The returned value is the whole merged cache after loading, not just the page that was
        // loaded.
        if (beforeId != null)
        {
            if (Sec(beforeId) is var (key, svc))
                await svc.LoadActivityAsync(Strip(key, beforeId), take);
            else
                await _primary.LoadActivityAsync(beforeId, take);
        }
        else
        {
            await _primary.LoadActivityAsync(null, take);
            foreach (var s in _sec.Values) await s.LoadActivityAsync(null, take);
        }
        return CachedActivity;
    }
    /// <summary>Odczytanie: bez argumentów wszystko (wliczając organizacje drugorzędne); w przeciwnym razie
    /// identyfikatory grupowane wg organizacji i przekazywane właściwej usłudze jako surowe.</summary>
    public async Task MarkActivityReadAsync(IEnumerable<string>? ids = null)
    {
        // A null argument marks everything read in every organisation, one after another.
        if (ids == null) { await _primary.MarkActivityReadAsync(null); foreach (var s in _sec.Values) await s.MarkActivityReadAsync(null); }
        else foreach (var g in ids.GroupBy(i => Sec(i)?.Key))
        {
            if (g.Key == null) await _primary.MarkActivityReadAsync(g.ToList());
            else await _sec[g.Key].MarkActivityReadAsync(StripAll(g.Key, g));
        }
    }

    // ---------- szybkie odpowiedzi / autoresponder ----------
    public IReadOnlyList<QuickReply> QuickReplies => _primary.QuickReplies;
    /// <summary>
    /// Quick replies and auto-reply settings belong to the primary account only.
    /// </summary>
    public Task<IReadOnlyList<QuickReply>> LoadQuickRepliesAsync() => _primary.LoadQuickRepliesAsync();
    public Task<string?> SaveQuickReplyAsync(QuickReply reply) => _primary.SaveQuickReplyAsync(reply);
    public Task DeleteQuickReplyAsync(string id) => _primary.DeleteQuickReplyAsync(id);
    public Task<AutoReplySettings> GetAutoReplyAsync() => _primary.GetAutoReplyAsync();
    public Task<string?> SaveAutoReplyAsync(AutoReplySettings settings) => _primary.SaveAutoReplyAsync(settings);

    // ---------- kontakt / moderacja ----------
    public async Task<IReadOnlyList<Chat>> GetCommonGroupsAsync(string userId)
    {
        // Common groups are looked up in the user's organisation and returned with composed chat
        // ids.
        return Sec(userId) is var (k, svc)
            ? MapList(k, await svc.GetCommonGroupsAsync(Strip(k, userId)))
            : await _primary.GetCommonGroupsAsync(userId);
    }
    public Task<string?> GetContactNoteAsync(string userId) => For(userId).GetContactNoteAsync(Raw(userId)!);
    public Task<bool> SetContactNoteAsync(string userId, string text) => For(userId).SetContactNoteAsync(Raw(userId)!, text);
    /// <summary>
    /// Block state is checked in the user's own organisation.
    /// </summary>
    public bool IsBlocked(string userId) => For(userId).IsBlocked(Raw(userId)!);
    /// <summary>
    /// Blocked users are loaded for the primary and then for each secondary in turn.
    /// </summary>
    public async Task LoadBlockedAsync() { await _primary.LoadBlockedAsync(); foreach (var s in _sec.Values) await s.LoadBlockedAsync(); }
    public Task<string?> SetUserBlockedAsync(string userId, bool blocked) => For(userId).SetUserBlockedAsync(Raw(userId)!, blocked);
    public Task<bool> ReportUserAsync(string userId, string reason, string? chatId = null) =>
        For(userId).ReportUserAsync(Raw(userId)!, reason, chatId is null ? null : Raw(chatId));
    /// <summary>
    /// Exported chats come from the chat's own service, using the requested format.
    /// </summary>
    public Task<(byte[] Bytes, string FileName)?> ExportChatAsync(string chatId, string format = "txt") => For(chatId).ExportChatAsync(Raw(chatId)!, format);
    public Task<UserStatusInfo> GetUserStatusAsync(string userId) => For(userId).GetUserStatusAsync(Raw(userId)!);

    // ---------- zaawansowane ----------
    public Task<string?> SetDisappearingAsync(string chatId, int seconds) => For(chatId).SetDisappearingAsync(Raw(chatId)!, seconds);
    public Task<string?> SetDisappearExemptAsync(string chatId, IEnumerable<string> userIds) =>
        For(chatId).SetDisappearExemptAsync(Raw(chatId)!, userIds.Select(Raw).ToList()!);
    /// <summary>
    /// The page is mapped as a whole, so the message and user ids inside it come back composed.
    /// </summary>
    public async Task<DisappearedPage?> GetDisappearedAsync(string chatId, DateTimeOffset? from, DateTimeOffset? to, string? beforeId, int take = 50)
    {
        return Sec(chatId) is var (key, svc)
            ? Map(key, await svc.GetDisappearedAsync(Strip(key, chatId), from, to, beforeId is null ? null : Strip(key, beforeId), take))
            : await _primary.GetDisappearedAsync(chatId, from, to, beforeId, take);
    }
    /// <summary>
    /// A null ids argument stays null; otherwise every id is stripped by its own prefix.
    /// </summary>
    public Task<int> RestoreDisappearedAsync(string chatId, IEnumerable<string>? ids) => For(chatId).RestoreDisappearedAsync(Raw(chatId)!, ids?.Select(Raw).ToList()!);
    public Task<string?> SetGroupPermissionsAsync(string chatId, GroupPermissions permissions) => For(chatId).SetGroupPermissionsAsync(Raw(chatId)!, permissions);
    public Task<string?> GetGroupInviteLinkAsync(string chatId) => For(chatId).GetGroupInviteLinkAsync(Raw(chatId)!);
    public Task<string?> RevokeGroupInviteLinkAsync(string chatId, bool renew) => For(chatId).RevokeGroupInviteLinkAsync(Raw(chatId)!, renew);
    public async Task<(JoinLinkResult? Result, string? Error)> JoinGroupByLinkAsync(string linkOrToken)
    {
        // Link wskazujący organizację idzie do jej usługi, a wynik dostaje jej klucz, żeby dalsze
        // otwarcie czatu poszło właściwą usługą.
        var key = LinkAccountKey(linkOrToken);
        // An empty key means the primary and a named key means a secondary. Any other non-null
        // value, "?" included, means an organisation without a usable account, and that returns
        // the message without contacting any server.
        if (key != null)
        {
            // Primary links are passed on unchanged.
            if (key == "") return await _primary.JoinGroupByLinkAsync(linkOrToken);
            // The result's chat id is composed with the key, so opening the joined chat routes to
            // this organisation.
            if (_sec.TryGetValue(key, out var svc))
                return Compose(key, await svc.JoinGroupByLinkAsync(linkOrToken));
            // Link organizacji, do której brak konta w aplikacji — komunikat, bez wysyłania
            // cudzego tokena do przypadkowej organizacji.
            return (null, "Link prowadzi do organizacji, której konta nie masz w aplikacji. Dodaj konto w „Konta i organizacje”.");
        }
        // Token bez wskazanej organizacji: najpierw bazowa (komunikat błędu pochodzi stamtąd),
        // potem kolejne organizacje drugorzędne.
        var first = await _primary.JoinGroupByLinkAsync(linkOrToken);
        // Tries the primary first and then each secondary in dictionary order, returning the first
        // success. If every attempt fails, the primary's error is returned.
        if (first.Result != null) return first;
        foreach (var (k, s) in _sec)
        {
            var r = await s.JoinGroupByLinkAsync(linkOrToken);
            if (r.Result != null) return Compose(k, r);
        }
        return first;
    }

    /// <summary>
    /// Rewrites ChatId on the returned result object in place and gives back the same tuple. A null
    /// result or an empty ChatId is returned unchanged.
    /// </summary>
    static (JoinLinkResult? Result, string? Error) Compose(string key, (JoinLinkResult? Result, string? Error) r)
    {
        if (r.Result is { ChatId: { Length: > 0 } } rr)
            rr.ChatId = Compose(key, rr.ChatId); // właściwe otwarcie czatu przez usługę tej organizacji
        return r;
    }
    /// <summary>
    /// Resolves which account a join link targets, first from a server or org query parameter and
    /// otherwise from the link's scheme, host and port.
    /// </summary>
    string? LinkAccountKey(string link)
    {
        // Klucz organizacji wskazanej przez odnośnik: "" = bazowa, "?" = organizacja bez konta
        // w aplikacji, null = odnośnik nie wskazuje organizacji.
        var s = (link ?? "").Trim();
        // Plain tokens without a scheme separator, or strings that do not parse as absolute URIs,
        // target no organisation and return null.
        if (!s.Contains("://") || !Uri.TryCreate(s, UriKind.Absolute, out var u)) return null;
        // The query is parsed with URL decoding, so an encoded server address is compared in
        // decoded form.
        var q = System.Web.HttpUtility.ParseQueryString(u.Query);
        // Parametr server/org wskazuje organizację wprost; bez niego rozpoznanie po adresie hosta.
        var orgParam = q["server"] ?? q["org"];
        OrgAccount? acc;
        if (!string.IsNullOrWhiteSpace(orgParam))
        {
            // An explicit server parameter that matches no account returns "?", so the token is
            // not tried against other organisations.
            acc = _accounts.FindByServer(orgParam);
            if (acc == null) return "?";
        }
        else
        {
            // Without a parameter the scheme, host and port are matched. A host matching no
            // account returns null, so every organisation is tried in turn.
            acc = _accounts.FindByServer(u.GetLeftPart(UriPartial.Authority));
        }
        if (acc == null) return null;
        // A secondary account without a service registered here is treated like an unknown
        // organisation.
        if (!acc.IsPrimary) return _sec.ContainsKey(acc.Key) ? acc.Key : "?";
        return "";
    }

    /// <summary>
    /// Join requests of secondary chats come back with composed ids.
    /// </summary>
    public async Task<IReadOnlyList<JoinRequestInfo>> GetJoinRequestsAsync(string chatId) =>
        Sec(chatId) is var (k, svc)
            ? MapList(k, await svc.GetJoinRequestsAsync(Strip(k, chatId)))
            : await _primary.GetJoinRequestsAsync(chatId);
    /// <summary>
    /// The request id goes through Raw, like the chat id.
    /// </summary>
    public Task ResolveJoinRequestAsync(string chatId, string requestId, bool approve) =>
        For(chatId).ResolveJoinRequestAsync(Raw(chatId)!, Raw(requestId)!, approve);
    /// <summary>
    /// The pending count is read from the chat's own service.
    /// </summary>
    public int PendingJoinRequests(string chatId) => For(chatId).PendingJoinRequests(Raw(chatId)!);
}
