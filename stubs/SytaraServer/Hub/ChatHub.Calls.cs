// Stand-in for the Sytara server: hub methods for calls. Only the signalling: WebRTC offers, answers and ICE are
// relayed between participants; there is no SFU (LiveKit answers "not configured", so clients use a mesh) and
// recording happens in the browser ("client" mode), its file uploaded like any other.
using System.Text.Json;
using Microsoft.AspNetCore.SignalR;
using Sytara.Shared;
using Sytara.Shared.Contracts;

namespace SytaraServer;

public sealed partial class ChatHub
{
    public const string RecordingPrefix = "nagranie-rozmowy-";

    /// <summary>STUN/TURN servers from the configuration (<c>Sytara:IceServers</c>), none by default.</summary>
    public Task<List<JsonElement>> GetCallIceServers() =>
        Task.FromResult(config.GetSection("Sytara:IceServers").GetChildren()
            .Select(s => JsonSerializer.SerializeToElement(new[] { "urls", "username", "credential" }
                .Where(k => !string.IsNullOrEmpty(s[k])).ToDictionary(k => k, k => s[k])))
            .ToList());

    public Task<List<JsonElement>> GetIceServers() => GetCallIceServers();

    public Task<CallInfo?> GetActiveCall(string chatId) => Read(() =>
    {
        Member(chatId);
        return Task.FromResult(store.Calls.Values.FirstOrDefault(c => c.ChatId == chatId && c.Live) is { } c ? store.CallView(c) : null);
    });

    public Task<CallInfo> StartCall(string chatId, bool isVideo) => Run(box =>
    {
        var r = Member(chatId);
        if (!r.Chat.CallsEnabled) throw Fail("Połączenia są wyłączone w tym czacie");
        if (isVideo && !r.Chat.VideoEnabled) throw Fail("Wideo jest wyłączone w tym czacie");
        if (r.Chat.Kind == ChatKind.Channel && !store.CallSettings.ChannelCallsEnabled) throw Fail("Połączenia w kanałach są wyłączone");
        if (store.Calls.Values.Any(c => c.ChatId == chatId && c.Live)) throw Fail("W tym czacie trwa już rozmowa");
        var call = new CallRecord { Id = ServerStore.NewId("call"), ChatId = chatId, CallerId = Uid, IsVideo = isVideo, State = CallState.Ringing };
        call.ParticipantIds.Add(Uid);
        store.Calls[call.Id] = call;
        foreach (var id in r.Chat.MemberIds.Where(id => r.State(id).Hidden))
        {
            r.State(id).Hidden = false;
            box.To(id, "ChatUpserted", store.ChatView(r, id));
        }
        box.To(r.Chat.MemberIds.Where(id => id != Uid), "IncomingCall", store.CallView(call));
        return store.CallView(call);
    });

    public Task AcceptCall(string callId) => Call(callId, (call, _) =>
    {
        if (!call.Live) throw Fail("Rozmowa już się zakończyła");
        if (!call.ParticipantIds.Contains(Uid)) call.ParticipantIds.Add(Uid);
        call.State = CallState.Active;
    });

    public Task DeclineCall(string callId) => Call(callId, (call, r) =>
    {
        if (call.State != CallState.Ringing) return;
        call.Declined.Add(Uid);
        if (r.Chat.MemberIds.Where(id => id != call.CallerId).All(call.Declined.Contains)) Finish(call, CallState.Declined);
    });

    public Task EndCall(string callId) => Call(callId, (call, _) =>
    {
        if (!call.Live) return;
        if (call.ParticipantIds.Remove(Uid)) call.Left.Add(Uid);
        call.RecordingBy = call.RecordingBy == Uid ? null : call.RecordingBy;
        if (call.State == CallState.Ringing && Uid == call.CallerId) Finish(call, CallState.Cancelled);
        else if (call.State == CallState.Active && call.ParticipantIds.Count < 2) Finish(call, CallState.Ended);
    });

    public Task<CallInfo> JoinActiveCall(string chatId) => Run(box =>
    {
        var r = Member(chatId);
        var call = store.Calls.Values.FirstOrDefault(c => c.ChatId == chatId && c.Live) ?? throw Fail("W tym czacie nie trwa żadna rozmowa");
        if (call.ParticipantIds.Count >= store.CallSettings.MaxParticipants && !call.ParticipantIds.Contains(Uid)) throw Fail("Rozmowa ma już komplet uczestników");
        if (!call.ParticipantIds.Contains(Uid)) call.ParticipantIds.Add(Uid);
        call.State = CallState.Active;
        box.To(r.Chat.MemberIds, "CallUpdated", store.CallView(call));
        return store.CallView(call);
    });

    public Task SendSignal(string callId, string toUserId, string type, string payload) => Run(box =>
    {
        var call = store.Calls.GetValueOrDefault(callId) ?? throw Fail("Nie znaleziono rozmowy");
        if (!call.Live || !call.ParticipantIds.Contains(Uid)) throw Fail("Nie uczestniczysz w tej rozmowie");
        box.To(toUserId, "Signal", callId, Uid, type, payload);
    });

    public Task<List<CallInfo>> GetCallHistory(int take) => Read(() =>
    {
        var mine = store.Chats.Values.Where(r => r.Chat.MemberIds.Contains(Uid)).Select(r => r.Chat.Id).ToHashSet();
        return Task.FromResult(store.Calls.Values.Where(c => mine.Contains(c.ChatId)).OrderByDescending(c => c.StartedAt)
            .Take(Math.Clamp(take, 1, 500)).Select(store.CallView).ToList());
    });

    public Task<LiveKitTokenResponse?> GetLiveKitToken(string callId) => Task.FromResult<LiveKitTokenResponse?>(null);

    public Task<CallRecordingInfo> GetCallRecordingInfo(string callId) => Read(() =>
    {
        var (call, r) = CallOf(callId);
        return Task.FromResult(new CallRecordingInfo(RecordingMode, CanRecord(r), call.RecordingBy is not null, call.RecordingBy, call.RecordingSince));
    });

    public Task<string> StartCallRecording(string callId) => Run(box =>
    {
        var (call, r) = CallOf(callId);
        if (!CanRecord(r)) throw Fail("Nagrywanie rozmów jest wyłączone");
        if (call.RecordingBy is not null && call.RecordingBy != Uid) throw Fail("Rozmowa jest już nagrywana");
        call.RecordingBy = Uid;
        call.RecordingSince = DateTimeOffset.UtcNow;
        RecordingSignal(box, call, true);
        return RecordingMode;
    });

    public Task StopCallRecording(string callId) => Run(box =>
    {
        var (call, _) = CallOf(callId);
        if (call.RecordingBy is null) return;
        call.RecordingBy = null;
        call.RecordingSince = null;
        RecordingSignal(box, call, false);
    });

    const string RecordingMode = "client";

    bool CanRecord(ChatRecord r) =>
        store.CallSettings is { RecordingEnabled: true, ClientRecordingFallback: true }
        && (store.CallSettings.RecordingAllowedBy != "admins" || RolePermissions.IsChatManager(Me.User, r.Chat));

    void RecordingSignal(Outbox box, CallRecord call, bool on) =>
        box.To(call.ParticipantIds, "Signal", call.Id, Uid, "rec",
            JsonSerializer.Serialize(new { on, by = Uid, mode = RecordingMode, since = call.RecordingSince }, ServerStore.Json));

    (CallRecord Call, ChatRecord Chat) CallOf(string callId)
    {
        var call = store.Calls.GetValueOrDefault(callId) ?? throw Fail("Nie znaleziono rozmowy");
        return (call, Member(call.ChatId));
    }

    /// <summary>A change to a call; every member of its chat hears how it stands.</summary>
    Task Call(string callId, Action<CallRecord, ChatRecord> change) => Run(box =>
    {
        var (call, r) = CallOf(callId);
        change(call, r);
        box.To(r.Chat.MemberIds, "CallUpdated", store.CallView(call));
    });

    static void Finish(CallRecord call, CallState state)
    {
        call.State = state;
        call.EndedAt = DateTimeOffset.UtcNow;
        call.RecordingBy = null;
    }
}
