using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.JSInterop;
using System.Linq;
using Sytara.Shared;
using Sytara.Shared.Contracts;

namespace Sytara.UI.Services;

/// <summary>
/// Połączenia głosowe i wideo (1:1 oraz wiele osób), obsługiwane przez moduł
/// JS (Web RTC). Sygnalizacja (kto dzwoni, kto się łączy) biegnie przez
/// istniejący hub czatu, a sam dźwięk i obraz idzie mesh
/// (każdy z każdym) albo — gdy na serwerze jest dostępny SFU — przez nie.
/// Naraz trwa co najwyżej jedna rozmowa — kolejne połączenia przychodzące
/// są odrzucane.
/// </summary>
public sealed class CallService : ICallService, IAsyncDisposable
{
    private readonly IChatService _chat;
    private readonly IJSRuntime _js;
    private readonly UserPrefs _prefs;
    private readonly DotNetObjectReference<CallService> _ref;
    private IJSObjectReference? _mod;
    /// <summary>
    /// Hubs whose call events are already registered. HubConnected may fire again for the same
    /// connection, and registering again would handle every event twice.
    /// </summary>
    private readonly HashSet<HubConnection> _wired = new();

    // Identyfikatory wewnątrz rozmowy są krótkie (bez id organizacji); mapa
    // userId→peer żyje przy najwyżej jednej rozmowie naraz, więc brak
    // rozróżnienia kont jest tu akceptowalny.
    private readonly Dictionary<string, CallPeer> _peers = new();
    /// <summary>
    /// Participants already known to the media module. OnUpdated compares this set with the
    /// participant list to connect newcomers and close those who left. _peers can also gain entries
    /// from OnPeerMedia alone.
    /// </summary>
    private readonly HashSet<string> _connected = new();
    /// <summary>
    /// True once we take part (started, accepted or joined). Until then Signal is ignored and
    /// CallUpdated opens no connections.
    /// </summary>
    private bool _joined;

    /// <summary>
    /// Czy połączenia z rozmówcami obecnymi już w rozmowie zostały nawiązane
    /// (false = przy najbliższej aktualizacji aktywnej rozmowy trzeba się z nimi połączyć).
    /// </summary>
    private bool _synced;

    /// <summary>
    /// Rozmowa, którą pokazuje interfejs — ta z aktywnego konta. Mapowanie na
    /// czat z bieżącego widoku (jak w czacie), żeby połączenie ustawione przez
    /// hub tego samego czatu innego konta nie podmieniało obu nagłówków.
    /// </summary>
    public CallInfo? CurrentCall
    {
        get => _mapped;
        // The mapping uses the _key current at assignment, so _key must be set before CurrentCall
        // is assigned.
        private set { _raw = value; _mapped = value == null ? null : MultiOrgChatService.MapForAccount(_key, value); }
    }
    /// <summary>Surowa rozmowa z serwera (identyfikatory bez prefiksu konta).</summary>
    private CallInfo? _raw;
    /// <summary>Rozmowa zmapowana do oglądanego czatu — jedyna publikowana na zewnątrz.</summary>
    private CallInfo? _mapped;
    /// <summary>Klucz konta, z którym połączona jest aktualna rozmowa (hub przychodzących zdarzeń).</summary>
    private string _key = "";
    public string CallAccountKey => _key;
    /// <summary>
    /// Account the module was last initialised for. Mod runs init again when a call moves to
    /// another account.
    /// </summary>
    private string? _initKey;
    /// <summary>Dane SFU otrzymane dla aktualnej rozmowy (null = tryb mesh).</summary>
    private LiveKitTokenResponse? _sfu;
    /// <summary>
    /// The SFU token is requested only once per call; Reset clears this flag.
    /// </summary>
    private bool _sfuChecked;
    private bool _recLocal;

    public bool IsMuted { get; private set; }
    public bool IsCameraOn { get; private set; }
    /// <summary>Czy rozmowa jeszcze na nas czeka (odpowiedź dzwoniącego). Niezależne od CurrentCall, bo to czyste UI.</summary>
    public bool IsIncoming { get; private set; }
    /// <summary>Czy udostępniamy ekran.</summary>
    public bool IsScreenSharing { get; private set; }
    /// <summary>Czy rozmowa jest zminimalizowana do paska (dźwięk nadal działa — sam element się oddziela).</summary>
    public bool IsMinimized { get; private set; }

    /// <summary>Moment nawiązania połączenia — do zegara rozmowy.</summary>
    public DateTimeOffset? ConnectedAt { get; private set; }

    /// <summary>
    /// Builds a new list on every read. _peers is keyed by raw ids, and only this copy carries
    /// account-prefixed ids.
    /// </summary>
    public IReadOnlyList<CallPeer> Peers => _peers.Values.Select(p => p with
    {
        // Identyfikatory uczestników są krótkie (bez id organizacji); na potrzeby wspólnego okna pełne.
        UserId = Cid(p.UserId)
    }).ToList();

    /// <summary>Identyfikator uczestnika w module mediów (bez prefiksu konta).</summary>
    public string MediaId(string userId) => Rid(_key, userId);

    public string? Error { get; private set; }
    public void ClearError() { Error = null; Notify(); }

    public void ToggleMinimize() { IsMinimized = !IsMinimized; Notify(); }

    /// <summary>
    /// Attaches on every read, so accounts added later are picked up. This stays false when no
    /// ApiChatService is attached.
    /// </summary>
    public bool IsAvailable { get { EnsureAttached(); return _svcs.Count > 0; } }
    public event Action? Changed;

    public CallService(IChatService chat, IJSRuntime js, UserPrefs prefs)
    {
        _chat = chat;
        _js = js;
        _prefs = prefs;
        // Handed to the module in init so JS can call the [JSInvokable] methods; disposed in
        // DisposeAsync.
        _ref = DotNetObjectReference.Create(this);
        EnsureAttached();
    }

    // ---- rozmowa na kilku kontach --------------------------------------
    //
    // Rozmowa i połączenia przychodzące działają na koncie, na którym się rozmawia — niezależnie od tego,
    // jakie konto oglądamy.

    private readonly Dictionary<string, (ApiChatService Svc, Action<HubConnection> Handler)> _svcs = new();

    /// <summary>
    /// Idempotent per key. The handler is kept so DisposeAsync can unsubscribe it. A hub that
    /// already exists is wired at once.
    /// </summary>
    private void Attach(string key, ApiChatService svc)
    {
        if (_svcs.ContainsKey(key)) return;
        Action<HubConnection> handler = h => Wire(key, h);
        _svcs[key] = (svc, handler);
        svc.HubConnected += handler;
        if (svc.Hub is { } hub) Wire(key, hub);
    }

    /// <summary>
    /// Safe to call repeatedly: Attach skips known keys, so only new accounts are added.
    /// </summary>
    private void EnsureAttached()
    {
        try { foreach (var (k, svc) in _chat.AllAccounts) Attach(k, svc); }
        catch { /* nieobsługiwana dotąd implementacja IChatService */ }
    }

    private ApiChatService? SvcOf(string key) { EnsureAttached(); return _svcs.TryGetValue(key, out var v) ? v.Svc : null; }

    /// <summary>Identyfikator bez prefiksu konta (to, czego oczekuje serwer).</summary>
    private static string Rid(string key, string id) => string.IsNullOrEmpty(key) || !id.StartsWith(key + ":") ? id : id[(key.Length + 1)..];
    private string Cid(string rawId) => string.IsNullOrEmpty(_key) ? rawId : MultiOrgChatService.Compose(_key, rawId);

    /// <summary>
    /// Falls back to the chat service's own user only for the empty key. Otherwise an unknown user
    /// gives "".
    /// </summary>
    private string MeOf(string key) => SvcOf(key)?.CurrentUser?.Id ?? (key == "" ? _chat.CurrentUser?.Id : null) ?? "";

    private string MeId => MeOf(_key);

    private HubConnection? Hub => SvcOf(_key)?.Hub;

    private void Notify() => Changed?.Invoke();
    private void Fail(string msg) { Error = msg; Notify(); }

    // ---- hub -------------------------------------------------------------------

    void Wire(string key, HubConnection hub)
    {
        if (!_wired.Add(hub)) return; // zdarzenia rozmowy są już podpięte do tego huba
        hub.On<CallInfo>("IncomingCall", c => OnIncoming(key, c));
        hub.On<CallInfo>("CallUpdated", c => OnUpdated(key, c));
        hub.On<string, string, string, string>("Signal", (callId, from, type, payload) => OnSignal(key, callId, from, type, payload));
    }

    // Serwery ICE pobierane są osobno z serwera każdego konta.
    private readonly Dictionary<string, List<object>> _iceByKey = new();

    /// <summary>
    /// The module is imported once. init is skipped while the hub is not connected, and _initKey is
    /// left unchanged so the next call retries.
    /// </summary>
    private async Task<IJSObjectReference> Mod()
    {
        _mod ??= await _js.InvokeAsync<IJSObjectReference>("import", "./_content/Sytara.UI/sytara-call.js");
        // Jeden moduł przenosi za sobą rozmowę dowolnego konta — punkt sygnalizacji i serwery ICE są
        // zależne od tego, kto w danym momencie rozmawia.
        if (_initKey != _key && Hub is { State: HubConnectionState.Connected } h)
        {
            // ICE servers are cached per account, including the empty list after a failure, so a
            // failed lookup is not retried for that key.
            if (!_iceByKey.TryGetValue(_key, out var ice))
            {
                // Najpierw GetCallIceServers; starsze serwery mają tylko GetIceServers,
                // w ostateczności pusta lista.
                try { var elements = await h.InvokeAsync<List<System.Text.Json.JsonElement>>("GetCallIceServers"); ice = elements.Select(s => (object)s).ToList(); }
                catch
                {
                    try { var elements = await h.InvokeAsync<List<System.Text.Json.JsonElement>>("GetIceServers"); ice = elements.Select(s => (object)s).ToList(); }
                    catch { ice = new(); }
                }
                _iceByKey[_key] = ice;
            }
            // init receives our raw id for this account's server and that account's ICE list.
            await _mod.InvokeVoidAsync("init", _ref, MeId, ice);
            _initKey = _key;
        }
        return _mod;
    }

    /// <summary>Komunikat błędu z huba — tekst po „HubException: ”, a gdy go brak, ogólny komunikat.</summary>
    private static string Msg(Exception ex)
    {
        var m = ex.Message;
        var i = m.IndexOf("HubException: ", StringComparison.Ordinal);
        if (i < 0) return "Nie udało się nawiązać połączenia";
        // 14 is the length of "HubException: ". Example: "...HubException: Chat not found" gives
        // "Chat not found".
        return m[(i + 14)..];
    }

    /// <summary>Ustawienia mediów z preferencji użytkownika (jakość obrazu, urządzenia, tłumienie szumów).</summary>
    private object MediaOptions()
    {
        var (width, height, frameRate, maxBitrate) = _prefs.VideoParams;
        var d = _prefs.Data;
        return new
        {
            Width = width,
            Height = height,
            FrameRate = frameRate,
            MaxBitrate = maxBitrate,
            d.CameraId,
            d.MicId,
            d.SpeakerId,
            d.NoiseSuppression
        };
    }

    /// <summary>Uruchomienie mikrofonu (i kamery) przed rozmową; false = rozmowa nie może się zacząć.</summary>
    private async Task<bool> StartMedia(bool video)
    {
        // Mod runs first so the module is initialised; prefs load before StartCallsWithCameraOff
        // is read.
        var mod = await Mod();
        await _prefs.LoadAsync();
        var withCamera = video && !_prefs.Data.StartCallsWithCameraOff;
        var r = await mod.InvokeAsync<MediaResult>("startMedia", withCamera, MediaOptions());
        IsCameraOn = r.Video;
        // Newly started media is always unmuted.
        IsMuted = false;
        if (r.Error != null)
        {
            Error = r.Error;
            // brak kamery nie przekreśla rozmowy wideo — zostaje sam dźwięk
            if (!video || !r.Error.StartsWith("Kamera")) { Notify(); return false; }
        }
        return true;
    }

    // ---- start / połączenie przychodzące ----------------------------------------

    /// <summary>Start rozmowy w oglądanym czacie — najpierw sprawdzenie, czy rozmowa już trwa w tym pomieszczeniu (wtedy po cichu się dołącza).</summary>
    public async Task StartAsync(string chatId, bool video)
    {
        // _raw is also set while an incoming call rings, so that blocks starting too.
        if (_raw != null) { Fail("Trwa już inne połączenie"); return; }
        EnsureAttached();
        var svc = _chat.ServiceForChat(chatId);
        // A service missing from _svcs yields a null key from FirstOrDefault, which becomes the
        // empty key.
        var key = _svcs.FirstOrDefault(kv => kv.Value.Svc == svc).Key ?? "";
        var hub = svc?.Hub;
        if (hub is null || hub.State != HubConnectionState.Connected) { Fail("Połączenia wymagają połączenia z serwerem"); return; }
        // _key must be set before any CurrentCall assignment and MeId read, since both depend on
        // it.
        _key = key;
        Error = null;
        CallInfo? active = null;
        var chat = _chat.GetChat(chatId);
        // Direct chats skip the lookup. A failed GetActiveCall counts as no active call.
        if (chat is not null && chat.Kind != ChatKind.Direct)
        {
            // W czacie grupowym rozmowa mogła się już zacząć — wtedy do niej dołączamy.
            try { active = await hub.InvokeAsync<CallInfo?>("GetActiveCall", Rid(key, chatId)); }
            catch { }
        }
        // Video only if the existing call is video and video was requested.
        if (active != null) { await JoinCoreAsync(hub, Rid(key, chatId), active.IsVideo && video); return; }
        // Media starts before StartCall, so a server call is never started without local media.
        if (!await StartMedia(video)) return;
        try
        {
            var call = await hub.InvokeAsync<CallInfo>("StartCall", Rid(key, chatId), video);
            Reset();
            CurrentCall = call;
            IsIncoming = false;
            _joined = true;
            // The caller never opens peer connections. Those who accept or join have _synced false
            // and connect to us; we learn them through Signal.
            _synced = true;
            IsMinimized = false;
            await Ring("outgoing");
        }
        catch (Exception ex) { await SafeHangupJs(); Error = Msg(ex); }
        Notify();
    }

    /// <summary>Przejęcie mediów i wysłanie odpowiedzi (zgoda albo odrzucenie).</summary>
    public async Task AcceptAsync()
    {
        if (_raw is not { } call || !IsIncoming || Hub is not { } hub) return;
        await Ring(null);
        if (!await StartMedia(call.IsVideo)) { await DeclineAsync(); return; }
        try
        {
            // State is switched before AcceptCall is awaited. A CallUpdated listing us that
            // arrives meanwhile must not hit the "answered elsewhere" branch, and it needs _joined
            // to connect.
            IsIncoming = false;
            _joined = true;
            IsMinimized = false;
            ConnectedAt = DateTimeOffset.Now;
            Notify();
            await hub.InvokeAsync("AcceptCall", call.Id);
        }
        catch (Exception ex) { await EndLocal(); Fail(Msg(ex)); }
    }
    public async Task DeclineAsync()
    {
        if (_raw is not { } call) return;
        var hub = Hub;
        // Local teardown happens first, so the call ends in the UI even when the server request
        // fails. Server errors are ignored.
        await EndLocal();
        if (hub != null) { try { await hub.InvokeAsync("DeclineCall", call.Id); } catch { } }
    }
    public async Task HangupAsync()
    {
        if (_raw is not { } call) return;
        var hub = Hub;
        await EndLocal();
        if (hub != null) { try { await hub.InvokeAsync("EndCall", call.Id); } catch { } }
    }

    // ---- media ------------------------------------------------------------------

    public async Task ToggleMuteAsync()
    {
        if (_raw is null) return;
        IsMuted = !IsMuted;
        await (await Mod()).InvokeVoidAsync("setMuted", IsMuted);
        Notify();
    }

    public async Task ToggleCameraAsync()
    {
        // Uses the mapped call because GetChat expects ids from the viewed chat.
        if (CurrentCall is not { } rc) return;
        // Turning the camera off is always allowed; only turning it on is blocked.
        if (!IsCameraOn && _chat.GetChat(rc.ChatId) is { VideoEnabled: false })
        { Fail("Administrator wyłączył rozmowy wideo w tym czacie"); return; }
        var r = await (await Mod()).InvokeAsync<ToggleResult>("setCamera", !IsCameraOn);
        IsCameraOn = r.On;
        if (r.Error is not null) Error = r.Error;
        Notify();
    }

    public async Task ToggleScreenShareAsync()
    {
        if (_raw is null) return;
        var r = await (await Mod()).InvokeAsync<ToggleResult>("setScreenShare", !IsScreenSharing);
        IsScreenSharing = r.On;
        if (r.Error is not null) Error = r.Error;
        Notify();
    }

    /// <summary>Zastosowanie zapisanych ustawień w trakcie rozmowy (urządzenia, jakość, szumy).</summary>
    public async Task ApplyPrefsAsync()
    {
        // No-op before the module loads or while still ringing, when no media has started.
        if (_mod is null || _raw is null || IsIncoming) return;
        try
        {
            var r = await _mod.InvokeAsync<OptResult>("updateOptions", MediaOptions());
            if (r.Error is not null) { Fail(r.Error); return; }
            Notify();
        }
        catch { /* interfejs mógł zniknąć w trakcie — pomijamy */ }
    }

    /// <summary>Lista wejść i wyjść dźwięku/obrazu systemu (do wyboru w ustawieniach).</summary>
    public async Task<IReadOnlyList<MediaDeviceInfo>> ListDevicesAsync()
    {
        // Imports the module directly instead of through Mod, so listing devices runs no init,
        // needs no hub and works outside a call.
        try { return await (await _js.InvokeAsync<IJSObjectReference>("import", "./_content/Sytara.UI/sytara-call.js")).InvokeAsync<List<MediaDeviceInfo>>("listDevices"); }
        catch { return Array.Empty<MediaDeviceInfo>(); }
    }

    /// <summary>Historia rozmów — ze wszystkich kont, od najnowszej.</summary>
    public async Task<IReadOnlyList<CallInfo>> GetHistoryAsync(int take = 50)
    {
        EnsureAttached();
        // All accounts are queried in parallel. Disconnected or failing accounts contribute an
        // empty list.
        var tasks = _svcs.Select(async kv =>
        {
            var hub = kv.Value.Svc.Hub;
            if (hub is not { State: HubConnectionState.Connected }) return new List<CallInfo>();
            try { return (await hub.InvokeAsync<List<CallInfo>>("GetCallHistory", take)).Select(c => MultiOrgChatService.MapForAccount(kv.Key, c!)).ToList(); }
            catch { return new List<CallInfo>(); }
        }).ToList();
        // take applies per account and again after merging. Example: take 50 with two accounts
        // returns the 50 newest of up to 100.
        return (await Task.WhenAll(tasks)).SelectMany(x => x).OrderByDescending(c => c.StartedAt).Take(take).ToList();
    }

    /// <summary>Ponowne podłączenie głosu/obrazu uczestników rozmowy (po powrocie między stronami — DOM jest zbudowany od nowa).</summary>
    public async Task AttachMediaAsync()
    {
        if (_mod is null || _raw is null) return;
        try { await _mod.InvokeVoidAsync("attachAll"); } catch { /* interfejs mógł zniknąć w trakcie rozmowy — pomijamy */ }
    }

    /// <summary>Przeciąganie okna rozmowy za nagłówek.</summary>
    public async Task MakeDraggableAsync(string elementId)
    {
        try { await (await Mod()).InvokeVoidAsync("makeDraggable", elementId); }
        catch { /* moduł się nie załadował — okno zostaje w miejscu */ }
    }

    // ---- zdarzenia przychodzące --------------------------------------------------

    private async void OnIncoming(string key, CallInfo c)
    {
        // A repeated IncomingCall for our own current call is ignored, not declined.
        if (_raw != null)
        {
            // zajęte — po cichu odrzucamy, by dzwoniący nie czekał
            if (_key != key || _raw.Id != c.Id)
            {
                var hub = SvcOf(key)?.Hub;
                if (hub != null) { try { await hub.InvokeAsync("DeclineCall", c.Id); } catch { } }
            }
            return;
        }
        // _key must be set before CurrentCall for the mapping.
        _key = key;
        Reset();
        CurrentCall = c;
        IsIncoming = true;
        IsMinimized = false;
        Notify();
        await Ring("incoming");
    }

    private async void OnUpdated(string key, CallInfo c)
    {
        // Updates for other accounts or calls are ignored.
        if (_key != key || _raw?.Id != c.Id) return;
        var me = MeId;
        if (c.State is CallState.Ended or CallState.Declined or CallState.Cancelled or CallState.Missed)
        {
            // Computed before EndLocal clears _raw. Only the caller whose call was still ringing
            // gets a reason; everyone else ends silently.
            var wasRinging = _raw!.State == CallState.Ringing && !IsIncoming && c.CallerId == me;
            await EndLocal();
            // Declined gives "rejected"; every other end state gives "no answer".
            if (wasRinging) Fail(c.State == CallState.Declined ? "Połączenie odrzucone" : "Brak odpowiedzi");
            return;
        }
        // rozmowa czeka tu na odpowiedź, a jesteśmy już jej uczestnikiem — odebrana gdzie indziej
        if (IsIncoming && c.ParticipantIds.Contains(me)) { await EndLocal(); return; }
        // Assigned before the Active check so the participant list updates in every state.
        CurrentCall = c;
        if (_joined && c.State == CallState.Active)
        {
            // Keeps the first connection time.
            ConnectedAt ??= DateTimeOffset.Now;
            try
            {
                var mod = await Mod();
                // rozmowa trwa — dzwonek cichnie
                await Ring(null);
                var others = c.ParticipantIds.Where(p => p != me).ToHashSet();
                // pokój SFU (gdy serwer ma LiveKit) — sam dźwięk i obraz biegną tam
                if (!_sfuChecked && Hub is { } hub)
                {
                    _sfuChecked = true;
                    try { _sfu = await hub.InvokeAsync<LiveKitTokenResponse?>("GetLiveKitToken", c.Id); }
                    catch { _sfu = null; }
                    if (_sfu != null)
                    {
                        var joined = await mod.InvokeAsync<OptResult>("sfuJoin", _sfu.Url, _sfu.Token);
                        if (joined.Error != null) Error = joined.Error;
                    }
                    await RefreshRecordingAsync();
                }
                // Each newcomer is recorded even when not connected here, so a later update does
                // not treat it as new.
                foreach (var other in others.Where(p => !_connected.Contains(p)))
                {
                    _connected.Add(other);
                    _peers.TryAdd(other, new CallPeer(other, false, "new"));
                    // w trybie SFU strumienie biegną przez serwer — żadnych połączeń z rozmówcami
                    if(!_synced && _sfu == null) await mod.InvokeVoidAsync("connect", other);
                }
                // After the first pass we never connect to later newcomers; they connect to us.
                _synced = true;
                // rozmówcy, którzy wyszli z rozmowy — zwolnienie ich mediów
                foreach (var gone in _connected.Where(p => !others.Contains(p)).ToList())
                {
                    _connected.Remove(gone);
                    _peers.Remove(gone);
                    await mod.InvokeVoidAsync("closePeer", gone);
                }
            }
            catch { }
        }
        Notify();
    }

    private async void OnSignal(string key, string callId, string from, string type, string payload)
    {
        if (_key != key || _raw?.Id != callId) return;
        // Recording signals are handled even before we join.
        if (type == "rec") { await OnRecordingSignal(payload); return; }
        if (!_joined) return; // poza odebraną rozmową
        // Putting the sender in _connected keeps OnUpdated from opening a second connection to it.
        if (_connected.Add(from)) _peers.TryAdd(from, new CallPeer(from, false, "new"));
        try { await (await Mod()).InvokeVoidAsync("signal", from, type, payload); }
        catch { }
    }

    [JSInvokable]
    public async Task SendSignal(string to, string type, string payload)
    {
        // Called from JS; dropped when there is no call.
        if (_raw is not { } c) return;
        if (Hub is { } hub) { try { await hub.InvokeAsync("SendSignal", c.Id, to, type, payload); } catch { } }
    }

    [JSInvokable]
    public void OnPeerState(string userId, string state)
    {
        // Only known peers are updated; states for unknown ids are ignored.
        if (_peers.TryGetValue(userId, out var p)) _peers[userId] = p with { State = state };
        if (state == "connected") ConnectedAt ??= DateTimeOffset.Now;
        Notify();
    }

    [JSInvokable]
    public void OnPeerMedia(string userId, bool hasVideo)
    {
        // uczestnik mógł jeszcze nie być znany (state new)
        _peers[userId] = _peers.TryGetValue(userId, out var p) ? p with { HasVideo = hasVideo } : new CallPeer(userId, hasVideo, "new");
        Notify();
    }

    [JSInvokable] public void OnScreenShareEnded() { IsScreenSharing = false; Notify(); }

    // ---- dołączanie do trwającej rozmowy -------------------------------------------
    //
    // Dołączenie do rozmowy, która już trwa w czacie.

    public async Task JoinAsync(string chatId)
    {
        if (_raw != null) { Fail("Trwa już inne połączenie"); return; }
        EnsureAttached();
        var svc = _chat.ServiceForChat(chatId);
        var key = _svcs.FirstOrDefault(kv => kv.Value.Svc == svc).Key ?? "";
        var hub = svc?.Hub;
        if (hub is null || hub.State != HubConnectionState.Connected) { Fail("Połączenia wymagają połączenia z serwerem"); return; }
        _key = key;
        Error = null;
        // Always asks for video; StartMedia still applies StartCallsWithCameraOff.
        await JoinCoreAsync(hub, Rid(key, chatId), true);
    }

    private async Task JoinCoreAsync(HubConnection hub, string rawChatId, bool video)
    {
        if (!await StartMedia(video)) return;
        try
        {
            var call = await hub.InvokeAsync<CallInfo>("JoinActiveCall", rawChatId);
            Reset();
            CurrentCall = call;
            IsIncoming = false;
            _joined = true;
            // False so the first update connects to everyone already present.
            _synced = false;
            IsMinimized = false;
            ConnectedAt = DateTimeOffset.Now;
            // The returned call is processed at once, as a CallUpdated would be. ConnectedAt is
            // already set, and OnUpdated keeps it.
            OnUpdated(_key, call);
        }
        catch (Exception ex) { await SafeHangupJs(); Error = Msg(ex); }
        Notify();
    }

    // ---- nagrywanie rozmowy ------------------------------------------------------
    //
    // Stan nagrywania pochodzi z huba oraz z sygnałów "rec" rozsyłanych do uczestników rozmowy.

    /// <summary>Stan nagrywania rozmowy.</summary>
    public Sytara.Shared.Contracts.CallRecordingInfo? Recording { get; private set; }
    /// <summary>Czy nagrywamy tę rozmowę sami (nagrywanie w przeglądarce).</summary>
    public bool IsRecordingLocally => _recLocal;

    /// <summary>Pobranie stanu nagrywania z huba.</summary>
    private async Task RefreshRecordingAsync()
    {
        if (_raw is not { } c || Hub is not { } hub) return;
        try { Recording = await hub.InvokeAsync<Sytara.Shared.Contracts.CallRecordingInfo>("GetCallRecordingInfo", c.Id); }
        catch { Recording = null; }
        Notify();
    }

    /// <summary>Włączenie lub wyłączenie nagrywania rozmowy.</summary>
    public async Task ToggleRecordingAsync()
    {
        if (_raw is not { } c || Hub is not { } hub || IsIncoming) return;
        try
        {
            // Stopping only sends the request. Recording changes only when a rec signal or refresh
            // arrives.
            if (Recording is { IsRecording: true })
            {
                await hub.InvokeAsync("StopCallRecording", c.Id);
                return;
            }
            var mode = await hub.InvokeAsync<string>("StartCallRecording", c.Id);
            // Other modes need nothing from the browser.
            if (mode == "client")
            {
                // nagrywanie odbywa się w przeglądarce
                var r = await (await Mod()).InvokeAsync<OptResult>("recStart", c.IsVideo);
                if (r.Error != null)
                {
                    Fail(r.Error);
                    // start w przeglądarce się nie udał — cofamy nagrywanie na serwerze
                    try { await hub.InvokeAsync("StopCallRecording", c.Id); } catch { }
                    return;
                }
                _recLocal = true;
            }
        }
        catch (Exception ex) { Fail(Msg(ex)); }
        Notify();
    }

    /// <summary>Sygnał nagrywania od uczestnika rozmowy — kto i od kiedy nagrywa.</summary>
    private async Task OnRecordingSignal(string payload)
    {
        RecSignal? sig = null;
        // A malformed payload is ignored.
        try { sig = System.Text.Json.JsonSerializer.Deserialize<RecSignal>(payload, RecJson); } catch { }
        if (sig == null) return;
        var prev = Recording;
        Recording = new Sytara.Shared.Contracts.CallRecordingInfo(
            sig.Mode ?? prev?.Mode ?? "off",
            prev?.CanRecord ?? false,
            sig.On,
            sig.By == null ? null : Cid(sig.By),
            sig.Since);
        // A stop signal ends our browser recording and uploads it.
        if (!sig.On && _recLocal) await FinishLocalRecordingAsync();
        // pozostali uczestnicy dostają ostrzeżenie, że rozmowa jest nagrywana
        if (sig.On && prev is not { IsRecording: true } && sig.By != MeId)
            Error = "Ta rozmowa jest nagrywana. Pozostając w niej, zgadzasz się na nagranie.";
        Notify();
        // Refreshes on stop, or when there was no earlier state.
        if (!sig.On || prev == null) await RefreshRecordingAsync(); // np. przegapiony start
    }

    private async Task FinishLocalRecordingAsync()
    {
        // Cleared before any await, so a second stop (signal or EndLocal) does not upload twice.
        _recLocal = false;
        // Uses the mapped call because GetUploadTarget and SendAttachmentAsync take viewed-chat
        // ids.
        if (_mapped is not { } c || _mod == null) return;
        // nagranie trafia do czatu, w którym trwała rozmowa
        var chatId = c.ChatId;
        var (token, url) = _chat.GetUploadTarget(chatId);
        try
        {
            // Local time to the minute, so two recordings in the same minute get the same name.
            var r = await _mod.InvokeAsync<RecUpload>("recStop", token, url, $"nagranie-rozmowy-{DateTime.Now:yyyyMMdd-HHmm}");
            if (r.Error != null) { Fail(r.Error); return; }
            if (r.File is { } f)
                await _chat.SendAttachmentAsync(chatId, new Attachment
                {
                    FileName = f.FileName, SizeBytes = f.SizeBytes, Url = f.Url,
                    ContentType = f.ContentType, DurationSeconds = r.DurationSeconds
                }, f.ContentType.StartsWith("audio") ? MessageKind.Audio : MessageKind.File);
        }
        catch (Exception ex) { Console.WriteLine("[SYTARA] nagranie: " + ex.Message); Fail("Nie udało się zapisać nagrania rozmowy"); }
    }

    // ---- porządki ---------------------------------------------------------------

    private void Reset()
    {
        // Leaves CurrentCall, _key, IsCameraOn, Error and IsMinimized alone; callers assign
        // CurrentCall afterwards. _initKey and the ICE cache outlive calls.
        _peers.Clear();
        _connected.Clear();
        _joined = false;
        _synced = false;
        _sfu = null;
        _sfuChecked = false;
        Recording = null;
        _recLocal = false;
        IsMuted = false;
        IsScreenSharing = false;
        ConnectedAt = null;
        IsIncoming = false;
    }

    private async Task SafeHangupJs()
    {
        // No module means no media was started.
        if (_mod is null) return;
        try { await _mod.InvokeVoidAsync("hangup"); } catch { /* moduł mógł się nie wczytać — wszystko i tak padło */ }
    }

    /// <summary>Dzwonek przychodzący, sygnał oczekiwania albo cisza (null).</summary>
    private async Task Ring(string? kind)
    {
        var snd = SoundService.For(_js, _prefs);
        try
        {
            // Each sound stops the other first, so ringtone and ringback never overlap.
            if (kind == "incoming") { await snd.StopRingbackAsync(); await snd.StartRingtoneAsync(); }
            else if (kind == "outgoing") { await snd.StopRingtoneAsync(); await snd.StartRingbackAsync(); }
            else { await snd.StopRingtoneAsync(); await snd.StopRingbackAsync(); }
        }
        catch { }
    }

    private async Task EndLocal()
    {
        // Read first; the hangup sound plays only if a call existed.
        var had = CurrentCall != null;
        if (_recLocal) await FinishLocalRecordingAsync(); // nagranie z przeglądarki zapisujemy przed rozłączeniem
        await Ring(null);
        if (had) { try { await SoundService.For(_js, _prefs).PlayHangupAsync(); } catch { } }
        await SafeHangupJs();
        CurrentCall = null;
        IsCameraOn = false;
        Reset();
        Notify();
    }

    public async ValueTask DisposeAsync()
    {
        foreach (var (svc, handler) in _svcs.Values) svc.HubConnected -= handler;
        if (_mod != null) { try { await _mod.DisposeAsync(); } catch { } }
        _ref.Dispose();
    }

    private sealed record MediaResult(string? Error, bool Video);
    private sealed record ToggleResult(bool On, string? Error);
    private sealed record OptResult(string? Error);
    /// <summary>Wynik zapisania nagrania rozmowy: przesłany plik i długość nagrania.</summary>
    private sealed record RecUpload(string? Error, Sytara.Shared.Contracts.UploadedFileResponse? File, int DurationSeconds);
    /// <summary>Treść sygnału nagrywania (json).</summary>
    private sealed record RecSignal(bool On, string? By, string? Mode, DateTimeOffset? Since);
    /// <summary>
    /// Web defaults: camelCase names, matched case-insensitively.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions RecJson = new(System.Text.Json.JsonSerializerDefaults.Web);
}
