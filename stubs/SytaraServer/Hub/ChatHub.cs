// Stand-in for the Sytara server: the SignalR hub at /hubs/chat. This half holds the connection life (presence,
// session groups) and the helpers the other halves share; each feature group lives in its own ChatHub.*.cs file.
using Microsoft.AspNetCore.SignalR;
using Sytara.Shared;
using Sytara.Shared.Contracts;

namespace SytaraServer;

public sealed partial class ChatHub(ServerStore store, Events events, IConfiguration config) : Hub, IChatHubServer, IChatHubExtras
{
    string Uid => Context.UserIdentifier!;
    Account Me => store.Accounts[Uid];

    public override async Task OnConnectedAsync()
    {
        await Groups.AddToGroupAsync(Context.ConnectionId, Events.SessionGroup + Context.User!.Sid());
        await Run(box =>
        {
            var first = (store.Online[Uid] = store.Online.GetValueOrDefault(Uid) + 1) == 1;
            store.SessionConnections[Context.User!.Sid()] = store.SessionConnections.GetValueOrDefault(Context.User!.Sid()) + 1;
            Me.User.LastSeen = DateTimeOffset.UtcNow;
            if (first) SetPresence(box, Me, Presence.Online);
        });
        await base.OnConnectedAsync();
    }

    public override async Task OnDisconnectedAsync(Exception? exception)
    {
        await Run(box =>
        {
            store.SessionConnections[Context.User!.Sid()] = store.SessionConnections.GetValueOrDefault(Context.User!.Sid()) - 1;
            var left = store.Online[Uid] = store.Online.GetValueOrDefault(Uid) - 1;
            if (left > 0 || !store.Accounts.ContainsKey(Uid)) return;
            store.Online.Remove(Uid);
            Me.User.LastSeen = DateTimeOffset.UtcNow;
            SetPresence(box, Me, Presence.Offline);
        });
        await base.OnDisconnectedAsync(exception);
    }

    void SetPresence(Outbox box, Account a, Presence p)
    {
        a.User.Presence = p;
        box.To(store.Accounts.Keys, "PresenceChanged", a.User.Id, p, a.User.LastSeen);
    }

    /// <summary>Does <paramref name="work"/> under the store's lock, then sends the events it collected.</summary>
    async Task<T> Run<T>(Func<Outbox, T> work)
    {
        var box = new Outbox();
        T result;
        lock (store.Gate) result = work(box);
        await events.SendAsync(box);
        return result;
    }

    Task Run(Action<Outbox> work) => Run<object?>(box => { work(box); return null; });

    T Read<T>(Func<T> read) { lock (store.Gate) return read(); }

    static HubException Fail(string message) => new(message);

    /// <summary>A chat the caller belongs to.</summary>
    ChatRecord Member(string chatId) =>
        store.ChatOf(chatId) is { } r && r.Chat.MemberIds.Contains(Uid) ? r : throw Fail("Nie należysz do tego czatu");

    /// <summary>A chat the caller may manage: its admins, org admins, managers of its company.</summary>
    ChatRecord Managed(string chatId)
    {
        var r = store.ChatOf(chatId) ?? throw Fail("Nie znaleziono czatu");
        return RolePermissions.IsChatManager(Me.User, r.Chat) ? r : throw Fail("Tylko administrator czatu może to zmienić");
    }

    Account User(string userId) => store.Accounts.GetValueOrDefault(userId) ?? throw Fail("Nie znaleziono użytkownika");

    void PushChat(Outbox box, ChatRecord r, IEnumerable<string>? to = null)
    {
        foreach (var u in (to ?? r.Chat.MemberIds).Distinct().ToList())
            box.To(u, "ChatUpserted", store.ChatView(r, u));
    }

    void PushUser(Outbox box, Account a) => box.To(store.Accounts.Keys, "UserUpserted", store.UserView(a));

    void AddActivity(Outbox box, string userId, ChatRecord r, ActivityType type, Message m, string? emoji = null)
    {
        if (userId == Uid || !store.Accounts.TryGetValue(userId, out var a) || !r.Chat.MemberIds.Contains(userId)) return;
        var item = new ActivityItem
        {
            Id = ServerStore.NewId("a"), ChatId = r.Chat.Id, ActorId = Uid, MessageId = m.Id, Emoji = emoji, Type = type,
            ActorName = Me.User.DisplayName, ChatTitle = store.ChatView(r, userId).Title, ChatKind = r.Chat.Kind,
            Preview = m.Text.Length > 120 ? m.Text[..120] : m.Text, CreatedAt = DateTimeOffset.UtcNow,
        };
        a.Activity.Insert(0, item);
        box.To(userId, "ActivityAdded", item);
        box.To(userId, "ActivityCountChanged", a.Activity.Count(x => !x.IsRead));
    }

    string Name(string userId) => store.Accounts.GetValueOrDefault(userId)?.User.DisplayName ?? "Ktoś";
}
