// Stand-in for the Sytara server: hub methods for chats and groups (direct chats, groups, channels, per-user flags,
// members, admins, permissions, invite links, join requests, disappearing messages), lists and pins.
using Microsoft.AspNetCore.SignalR;
using Sytara.Shared;
using Sytara.Shared.Contracts;

namespace SytaraServer;

public sealed partial class ChatHub
{
    public const int MaxPinnedChats = 5;

    public Task<Chat> OpenDirect(string userId) => Run(box =>
    {
        var peer = User(userId);
        if (userId == Uid) throw Fail("Nie możesz rozpocząć rozmowy z samym sobą");
        var r = store.Chats.Values.FirstOrDefault(c => c.Chat.Kind == ChatKind.Direct && c.Chat.MemberIds.Contains(Uid) && c.Chat.MemberIds.Contains(userId));
        if (r is null)
        {
            r = new ChatRecord
            {
                Chat = new Chat { Id = ServerStore.NewId("c"), Kind = ChatKind.Direct, Title = peer.User.DisplayName, MemberIds = [Uid, userId], CreatedAt = DateTimeOffset.UtcNow },
                CreatedBy = Uid,
            };
            store.Chats[r.Chat.Id] = r;
            r.State(userId).Hidden = true; // the peer sees it with the first message
        }
        r.State(Uid).Hidden = false;
        return store.ChatView(r, Uid);
    });

    public Task<Chat> CreateGroup(string title, List<string> memberIds, string? description, bool isChannel) =>
        Run(box => NewGroup(box, title, description, memberIds, isChannel, null, 0, null));

    public Task<Chat> CreateGroupEx(NewGroupRequest request) =>
        Run(box => NewGroup(box, request.Title, request.Description, request.MemberIds, false, request.AvatarUrl, request.DisappearSeconds, request.Permissions));

    Chat NewGroup(Outbox box, string title, string? description, List<string>? memberIds, bool isChannel, string? avatarUrl, int disappear, GroupPermissions? perms)
    {
        if (isChannel ? !RolePermissions.CanCreateChannel(Me.User.Role) : !RolePermissions.CanCreateGroup(Me.User.Role))
            throw Fail(isChannel ? "Kanały zakładają administratorzy i kierownicy" : "Nie możesz zakładać grup");
        if (string.IsNullOrWhiteSpace(title)) throw Fail("Podaj nazwę grupy");
        var members = (memberIds ?? []).Where(store.Accounts.ContainsKey).Prepend(Uid).Distinct().ToList();
        var p = perms ?? new GroupPermissions();
        var r = new ChatRecord
        {
            Chat = new Chat
            {
                Id = ServerStore.NewId("c"), Kind = isChannel ? ChatKind.Channel : ChatKind.Group, Title = title.Trim(), Description = description,
                AvatarUrl = avatarUrl, MemberIds = members, AdminIds = [Uid], CreatedAt = DateTimeOffset.UtcNow, CompanyId = Me.User.CompanyId,
                AvatarColor = Me.User.AvatarColor, DisappearSeconds = Math.Max(0, disappear), MembersCanSend = p.MembersCanSend,
                OnlyAdminsCanEditInfo = !p.MembersCanEditSettings, MembersCanAddOthers = p.MembersCanAddOthers,
                MembersCanInviteLink = p.MembersCanInviteLink, ApproveNewMembers = p.ApproveNewMembers,
            },
            CreatedBy = Uid,
        };
        store.Chats[r.Chat.Id] = r;
        foreach (var m in members) r.State(m);
        PushChat(box, r, members.Where(m => m != Uid));
        return store.ChatView(r, Uid);
    }

    // ── per-user flags ──
    public Task SetChatFlag(string chatId, ChatFlag flag, bool value) => Mine(chatId, (r, st) =>
    {
        switch (flag)
        {
            case ChatFlag.Pinned:
                if (value && !st.Pinned && store.ChatsOf(Uid).Count(c => c.State(Uid).Pinned) >= MaxPinnedChats)
                    throw Fail($"Możesz przypiąć maksymalnie {MaxPinnedChats} czatów");
                st.Pinned = value;
                break;
            case ChatFlag.Muted: st.Muted = value; st.MutedUntil = null; break;
            case ChatFlag.Archived: st.Archived = value; if (value) st.Pinned = false; break;
        }
    });

    public Task MarkUnread(string chatId, bool value) => Mine(chatId, (r, st) =>
    {
        st.MarkedUnread = value;
        if (!value) st.ReadAt = DateTimeOffset.UtcNow;
    });

    public Task SetFavourite(string chatId, bool value) => Mine(chatId, (_, st) => st.Favourite = value);

    public Task MuteFor(string chatId, TimeSpan? duration) => Mine(chatId, (_, st) =>
    {
        st.Muted = duration is not { } d || d > TimeSpan.Zero;
        st.MutedUntil = st.Muted && duration is { } x ? DateTimeOffset.UtcNow.Add(x) : null;
    });

    public Task ClearChat(string chatId) => Run(box =>
    {
        var r = Member(chatId);
        r.State(Uid).ClearedAt = r.State(Uid).ReadAt = DateTimeOffset.UtcNow;
        box.To(Uid, "ChatCleared", chatId);
        box.To(Uid, "ChatUpserted", store.ChatView(r, Uid));
    });

    /// <summary>Changes the caller's own state of a chat and sends them the new view.</summary>
    Task Mine(string chatId, Action<ChatRecord, MemberState> change) => Run(box =>
    {
        var r = Member(chatId);
        change(r, r.State(Uid));
        box.To(Uid, "ChatUpserted", store.ChatView(r, Uid));
    });

    // ── members ──
    public Task LeaveChat(string chatId) => Run(box =>
    {
        var r = Member(chatId);
        box.To(Uid, "ChatRemoved", chatId);
        if (r.Chat.Kind == ChatKind.Direct)
        {
            r.State(Uid).Hidden = true;
            r.State(Uid).ClearedAt = DateTimeOffset.UtcNow;
            return;
        }
        Drop(box, r, Uid);
        SystemLine(box, r, $"{Me.User.DisplayName} opuścił(a) czat");
    });

    /// <summary>Takes a member out; the first remaining member becomes admin when no admin is left.</summary>
    void Drop(Outbox box, ChatRecord r, string userId)
    {
        r.Chat.MemberIds.Remove(userId);
        r.Chat.AdminIds.Remove(userId);
        r.Members.Remove(userId);
        r.Pins.RemoveAll(p => p.Scope == PinScope.Personal && p.PinnedBy == userId);
        if (r.Chat.AdminIds.Count == 0 && r.Chat.MemberIds.Count > 0) r.Chat.AdminIds.Add(r.Chat.MemberIds[0]);
        PushChat(box, r);
    }

    public Task AddMembers(string chatId, List<string> userIds) => Run(box =>
    {
        var r = Member(chatId);
        if (r.Chat.Kind == ChatKind.Direct) throw Fail("Do rozmowy 1:1 nie można dodawać osób");
        if (!r.Chat.MembersCanAddOthers && !RolePermissions.IsChatManager(Me.User, r.Chat)) throw Fail("Tylko administrator może dodawać osoby");
        if (Me.User.Role == UserRole.Guest) throw Fail("Goście nie mogą dodawać osób");
        Join(box, r, userIds, null);
    });

    /// <summary>Adds members (seeing history from <paramref name="historyFrom"/>, all of it when null) and tells everyone.</summary>
    void Join(Outbox box, ChatRecord r, IEnumerable<string> userIds, DateTimeOffset? historyFrom)
    {
        var added = userIds.Distinct().Where(id => store.Accounts.ContainsKey(id) && !r.Chat.MemberIds.Contains(id)).ToList();
        if (added.Count == 0) return;
        foreach (var id in added)
        {
            r.Chat.MemberIds.Add(id);
            r.Members[id] = new MemberState { HistoryFrom = historyFrom };
        }
        PushChat(box, r);
        SystemLine(box, r, $"{string.Join(", ", added.Select(Name))} w czacie");
    }

    public Task RemoveMember(string chatId, string userId) => Run(box =>
    {
        var r = Managed(chatId);
        if (!r.Chat.MemberIds.Contains(userId)) return;
        Drop(box, r, userId);
        box.To(userId, "ChatRemoved", chatId);
        SystemLine(box, r, $"{Name(userId)} usunięty(a) z czatu");
    });

    public Task UpdateChatInfo(string chatId, string? title, string? description) => Edit(chatId, r =>
    {
        if (!string.IsNullOrWhiteSpace(title)) r.Chat.Title = title.Trim();
        r.Chat.Description = string.IsNullOrWhiteSpace(description) ? null : description.Trim();
    });

    public Task SetChatAvatar(string chatId, string? url) => Edit(chatId, r => r.Chat.AvatarUrl = url);

    /// <summary>Group info edits: by anyone unless only admins may edit.</summary>
    Task Edit(string chatId, Action<ChatRecord> change) => Run(box =>
    {
        var r = Member(chatId);
        if (r.Chat.Kind == ChatKind.Direct) throw Fail("Tego nie można zmienić w rozmowie 1:1");
        if ((r.Chat.OnlyAdminsCanEditInfo || r.Chat.Kind == ChatKind.Channel) && !RolePermissions.IsChatManager(Me.User, r.Chat))
            throw Fail("Tylko administrator może zmieniać dane grupy");
        change(r);
        PushChat(box, r);
    });

    public Task SetChatPolicy(string chatId, bool callsEnabled, bool videoEnabled, bool membersCanAddOthers, bool onlyAdminsCanEditInfo) =>
        Run(box =>
        {
            var r = Managed(chatId);
            r.Chat.Init(nameof(Chat.CallsEnabled), callsEnabled).Init(nameof(Chat.VideoEnabled), videoEnabled)
                .Init(nameof(Chat.MembersCanAddOthers), membersCanAddOthers).Init(nameof(Chat.OnlyAdminsCanEditInfo), onlyAdminsCanEditInfo);
            PushChat(box, r);
        });

    public Task SetMemberAdmin(string chatId, string userId, bool isAdmin) => Run(box =>
    {
        var r = Managed(chatId);
        if (!r.Chat.MemberIds.Contains(userId)) throw Fail("Ta osoba nie należy do czatu");
        r.Chat.AdminIds.Remove(userId);
        if (isAdmin) r.Chat.AdminIds.Add(userId);
        PushChat(box, r);
    });

    public Task SetGroupPermissions(string chatId, GroupPermissions p) => Run(box =>
    {
        var r = Managed(chatId);
        r.Chat.Init(nameof(Chat.MembersCanSend), p.MembersCanSend).Init(nameof(Chat.OnlyAdminsCanEditInfo), !p.MembersCanEditSettings)
            .Init(nameof(Chat.MembersCanAddOthers), p.MembersCanAddOthers).Init(nameof(Chat.MembersCanInviteLink), p.MembersCanInviteLink)
            .Init(nameof(Chat.ApproveNewMembers), p.ApproveNewMembers);
        PushChat(box, r);
    });

    public Task<List<Chat>> GetCommonGroups(string userId) => Read(() => Task.FromResult(store.ChatsOf(Uid)
        .Where(r => r.Chat.Kind != ChatKind.Direct && r.Chat.MemberIds.Contains(userId)).Select(r => store.ChatView(r, Uid)).ToList()));

    // ── invite links and join requests ──
    public Task<string> GetGroupInviteLink(string chatId) => Read(() =>
    {
        var r = Member(chatId);
        if (!r.Chat.MembersCanInviteLink && !RolePermissions.IsChatManager(Me.User, r.Chat)) throw Fail("Tylko administrator może udostępniać link");
        return Task.FromResult(r.InviteToken ??= ServerStore.Secret(12));
    });

    public Task<string?> RevokeGroupInviteLink(string chatId, bool renew) => Read(() =>
    {
        var r = Managed(chatId);
        return Task.FromResult(r.InviteToken = renew ? ServerStore.Secret(12) : null);
    });

    public Task<JoinLinkResult> JoinGroupByLink(string linkOrToken) => Run(box =>
    {
        var token = TokenOf(linkOrToken);
        var r = store.Chats.Values.FirstOrDefault(c => c.InviteToken is not null && c.InviteToken == token)
                ?? throw Fail("Link jest nieprawidłowy albo wygasł");
        if (r.Chat.MemberIds.Contains(Uid)) return new JoinLinkResult { Status = "member", ChatId = r.Chat.Id, Title = r.Chat.Title };
        if (r.Chat.ApproveNewMembers)
        {
            if (r.JoinRequests.All(j => j.UserId != Uid))
                r.JoinRequests.Add(new JoinRequestInfo { Id = ServerStore.NewId("j"), UserId = Uid, At = DateTimeOffset.UtcNow });
            box.To(Managers(r), "JoinRequestsChanged", r.Chat.Id, r.JoinRequests.Count);
            return new JoinLinkResult { Status = "pending", ChatId = r.Chat.Id, Title = r.Chat.Title };
        }
        Join(box, r, [Uid], null);
        return new JoinLinkResult { Status = "joined", ChatId = r.Chat.Id, Title = r.Chat.Title };
    });

    public Task<List<JoinRequestInfo>> GetJoinRequests(string chatId) => Read(() => Task.FromResult(Managed(chatId).JoinRequests.ToList()));

    public Task ResolveJoinRequest(string chatId, string requestId, bool approve) => Run(box =>
    {
        var r = Managed(chatId);
        var j = r.JoinRequests.FirstOrDefault(x => x.Id == requestId) ?? throw Fail("Nie znaleziono prośby");
        r.JoinRequests.Remove(j);
        if (approve) Join(box, r, [j.UserId], null);
        box.To(Managers(r), "JoinRequestsChanged", r.Chat.Id, r.JoinRequests.Count);
    });

    IEnumerable<string> Managers(ChatRecord r) =>
        store.Accounts.Values.Where(a => RolePermissions.IsChatManager(a.User, r.Chat) && (r.Chat.MemberIds.Contains(a.User.Id) || a.User.Role == UserRole.Admin)).Select(a => a.User.Id);

    static string TokenOf(string linkOrToken)
    {
        var s = linkOrToken?.Trim() ?? "";
        var i = s.IndexOf("join=", StringComparison.Ordinal);
        if (i >= 0) s = s[(i + 5)..].Split('&', '#')[0];
        else if (Uri.TryCreate(s, UriKind.Absolute, out var u)) s = u.Segments.LastOrDefault()?.Trim('/') ?? s;
        return Uri.UnescapeDataString(s);
    }

    // ── disappearing messages ──
    public Task SetDisappearing(string chatId, int seconds) => Run(box =>
    {
        var r = Member(chatId);
        if (r.Chat.Kind != ChatKind.Direct && !RolePermissions.IsChatManager(Me.User, r.Chat)) throw Fail("Tylko administrator może to zmienić");
        r.Chat.Init(nameof(Chat.DisappearSeconds), Math.Max(0, seconds));
        PushChat(box, r);
        SystemLine(box, r, $"Znikające wiadomości: {DisappearModes.Label(Math.Max(0, seconds))}");
    });

    public Task SetDisappearExempt(string chatId, List<string> userIds) => Run(box =>
    {
        var r = Managed(chatId);
        r.Chat.DisappearExemptUserIds.Clear();
        r.Chat.DisappearExemptUserIds.AddRange((userIds ?? []).Where(r.Chat.MemberIds.Contains).Distinct());
        PushChat(box, r);
    });

    public Task<DisappearedPage> GetDisappearedMessages(string chatId, DateTimeOffset? from, DateTimeOffset? to, string? beforeId, int take) => Read(() =>
    {
        var r = Managed(chatId);
        var all = r.Messages.Where(m => r.Expired.Contains(m.Id) && (from is null || m.SentAt >= from) && (to is null || m.SentAt <= to))
            .OrderByDescending(m => m.SentAt).ToList();
        var list = all;
        if (beforeId is not null && list.FindIndex(m => m.Id == beforeId) is var i and >= 0) list = list[(i + 1)..];
        take = Math.Clamp(take, 1, 200);
        return Task.FromResult(new DisappearedPage
        {
            Items = list.Take(take).Select(m => store.MessageView(r, m, Uid)).ToList(), HasMore = list.Count > take, Total = all.Count,
        });
    });

    public Task<int> RestoreDisappeared(string chatId, List<string>? ids) => Run(box =>
    {
        var r = Managed(chatId);
        var back = r.Messages.Where(m => r.Expired.Contains(m.Id) && (ids is null || ids.Contains(m.Id))).ToList();
        foreach (var m in back)
        {
            r.Expired.Remove(m.Id);
            m.Init(nameof(Message.ExpiresAt), null).Init(nameof(Message.Disappearing), false);
            store.PushMessage(box, r, m);
        }
        return back.Count;
    });

    // ── lists ──
    public Task<List<ChatFolder>> GetLists() => Read(() => Task.FromResult(ServerStore.Clone(Me.Lists)));

    public Task<ChatFolder> CreateList(string name, string? emoji, List<string> chatIds) => Lists(() =>
    {
        if (string.IsNullOrWhiteSpace(name)) throw Fail("Podaj nazwę listy");
        var l = new ChatFolder { Id = ServerStore.NewId("l"), Name = name.Trim(), Emoji = emoji, ChatIds = (chatIds ?? []).Distinct().ToList() };
        Me.Lists.Add(l);
        return ServerStore.Clone(l);
    });

    public Task<ChatFolder> UpdateList(string listId, string name, string? emoji, List<string> chatIds) => Lists(() =>
    {
        var l = List(listId);
        if (!string.IsNullOrWhiteSpace(name)) l.Name = name.Trim();
        l.Emoji = emoji;
        l.ChatIds = (chatIds ?? []).Distinct().ToList();
        return ServerStore.Clone(l);
    });

    public Task DeleteList(string listId) => Lists(() => Me.Lists.RemoveAll(l => l.Id == listId));

    public Task SetChatLists(string chatId, List<string> listIds) => Lists(() =>
    {
        foreach (var l in Me.Lists)
        {
            l.ChatIds.Remove(chatId);
            if (listIds?.Contains(l.Id) == true) l.ChatIds.Add(chatId);
        }
        return 0;
    });

    public Task SetListColor(string listId, string? color) => Lists(() => List(listId).Color = color);

    ChatFolder List(string listId) => Me.Lists.FirstOrDefault(l => l.Id == listId) ?? throw Fail("Nie znaleziono listy");

    /// <summary>A change to the caller's lists; their devices get the new set.</summary>
    Task<T> Lists<T>(Func<T> change) => Run(box =>
    {
        var result = change();
        box.To(Uid, "ListsChanged", ServerStore.Clone(Me.Lists));
        return result;
    });

    // ── pins ──
    public Task<List<PinInfo>> GetPins(string chatId) => Read(() => Task.FromResult(store.PinViews(Member(chatId), Uid)));

    public Task<PinInfo> PinMessage(string chatId, string messageId, PinScope scope, TimeSpan? duration) => Run(box =>
    {
        var (r, m) = Find(chatId, messageId);
        if (scope == PinScope.Everyone) CanPinForAll(r);
        r.Pins.RemoveAll(p => p.MessageId == messageId && p.Scope == scope && (scope == PinScope.Everyone || p.PinnedBy == Uid));
        var now = DateTimeOffset.UtcNow;
        var pin = new PinInfo
        {
            Id = ServerStore.NewId("p"), ChatId = chatId, MessageId = messageId, Scope = scope, PinnedBy = Uid, PinnedAt = now,
            ExpiresAt = duration is { } d && d > TimeSpan.Zero ? now.Add(d) : null,
        };
        r.Pins.Add(pin);
        PushPins(box, r, scope);
        if (scope == PinScope.Everyone) AddActivity(box, m.SenderId, r, ActivityType.Pin, m);
        return store.PinViews(r, Uid).First(p => p.Id == pin.Id);
    });

    public Task UnpinMessage(string chatId, string pinId) => Run(box =>
    {
        var r = Member(chatId);
        var pin = r.Pins.FirstOrDefault(p => p.Id == pinId && (p.Scope == PinScope.Everyone || p.PinnedBy == Uid)) ?? throw Fail("Nie znaleziono przypięcia");
        if (pin.Scope == PinScope.Everyone) CanPinForAll(r);
        r.Pins.Remove(pin);
        PushPins(box, r, pin.Scope);
    });

    void CanPinForAll(ChatRecord r)
    {
        if (r.Chat.Kind != ChatKind.Direct && (r.Chat.OnlyAdminsCanEditInfo || r.Chat.Kind == ChatKind.Channel) && !RolePermissions.IsChatManager(Me.User, r.Chat))
            throw Fail("Przypinać dla wszystkich mogą tylko administratorzy");
    }

    void PushPins(Outbox box, ChatRecord r, PinScope scope)
    {
        foreach (var u in scope == PinScope.Everyone ? r.Chat.MemberIds : [Uid])
            box.To(u, "PinsChanged", r.Chat.Id, store.PinViews(r, u));
    }
}
