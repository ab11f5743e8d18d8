// Stand-in for the Sytara server: every piece of state, in memory, behind one lock (Gate), and the per-user views
// of it that go on the wire.
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Identity;
using Sytara.Shared;
using Sytara.Shared.Contracts;

namespace SytaraServer;

public sealed partial class ServerStore
{
    public readonly object Gate = new();

    /// <summary>One-time token for the first-admin setup; null once the organisation is set up.</summary>
    public string? SetupToken { get; set; } = Secret(12);

    public OrgState Org { get; } = new();
    public AppInfo AppInfo { get; set; } = new() { AppName = "SYTARA" };
    public SecuritySettings Security { get; set; } = new();
    public Dictionary<string, Account> Accounts { get; } = [];
    public Dictionary<string, Session> Sessions { get; } = [];
    public Dictionary<string, ChatRecord> Chats { get; } = [];
    public Dictionary<string, StoredFile> Files { get; } = [];
    public Dictionary<string, SmsCode> Codes { get; } = [];
    public List<Company> Companies { get; } = [];
    public List<InviteRecord> Invites { get; } = [];
    public List<AuditEntry> Audit { get; } = [];
    public Dictionary<string, int> Online { get; } = [];

    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    static readonly PasswordHasher<Account> Hasher = new();

    public static string NewId(string prefix) => prefix + Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();
    public static string Secret(int bytes = 24) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();
    public static T Clone<T>(T value) => JsonSerializer.Deserialize<T>(JsonSerializer.SerializeToUtf8Bytes(value, Json), Json)!;
    public static string Digits(string? phone) => new((phone ?? "").Where(char.IsDigit).ToArray());

    // ── accounts and sessions ──
    public Account? ByPhone(string? phone) =>
        Digits(phone).Length == 0 ? null : Accounts.Values.FirstOrDefault(a => a.User.Phone == Api.NormalizePhone(phone));

    public Account? ByLogin(string login) =>
        Accounts.Values.FirstOrDefault(a => string.Equals(a.User.Username, login, StringComparison.OrdinalIgnoreCase))
        ?? (login.Any(char.IsDigit) && !login.Any(char.IsLetter) ? ByPhone(login) : null);

    public Account AddAccount(SytaraUser user, AccountStatus status = AccountStatus.Active)
    {
        var a = new Account { User = user };
        a.Org = new OrgUserInfo { UserId = user.Id, PrimaryCompanyId = user.CompanyId, CompanyIds = user.CompanyId is null ? [] : [user.CompanyId], Status = status, RegisteredAt = DateTimeOffset.UtcNow };
        Accounts[user.Id] = a;
        return a;
    }

    public static void SetPassword(Account a, string password)
    {
        a.PasswordHash = Hasher.HashPassword(a, password);
        a.User.Init(nameof(SytaraUser.HasPassword), true);
        if (!a.User.AuthProviders.Contains("password")) a.User.AuthProviders.Add("password");
    }
    public static bool CheckPassword(Account a, string password) =>
        a.PasswordHash is not null && Hasher.VerifyHashedPassword(a, a.PasswordHash, password) != PasswordVerificationResult.Failed;

    public Session NewSession(string userId, string? userAgent)
    {
        var s = new Session { Id = NewId("s"), Token = Secret(32), UserId = userId, UserAgent = userAgent };
        Sessions[s.Token] = s;
        Accounts[userId].User.HasLoggedIn = true;
        return s;
    }

    /// <summary>The live session of a token, or (null, blocked?) when it ended or the account is blocked.</summary>
    public (Session? Session, bool Blocked) Resolve(string token)
    {
        if (!Sessions.TryGetValue(token, out var s)) return (null, false);
        if (Accounts.TryGetValue(s.UserId, out var owner) && !owner.User.IsActive) return (null, true);
        if (s.RevokedAt is not null) return (null, false);
        var now = DateTimeOffset.UtcNow;
        if ((Security.SessionMaxDays > 0 && now - s.CreatedAt > TimeSpan.FromDays(Security.SessionMaxDays))
            || (Security.IdleLogoutMinutes > 0 && SessionConnections.GetValueOrDefault(s.Id) == 0
                && now - s.LastSeenAt > TimeSpan.FromMinutes(Security.IdleLogoutMinutes)))
        {
            s.RevokedAt = now;
            return (null, false);
        }
        if (owner is null) return (null, false);
        s.LastSeenAt = now;
        return (s, false);
    }

    /// <summary>An SMS code, written to the console instead of being sent.</summary>
    public string IssueCode(string purpose, string phone)
    {
        var code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
        Codes[CodeKey(purpose, phone)] = new SmsCode(code, DateTimeOffset.UtcNow.AddMinutes(10));
        Console.WriteLine($"SYTARA SMS to {phone}: kod {code}");
        return code;
    }

    public static string CodeKey(string purpose, string phone) => purpose + "|" + Api.NormalizePhone(phone);

    public bool TakeCode(string purpose, string phone, string code)
    {
        var key = CodeKey(purpose, phone);
        if (!Codes.TryGetValue(key, out var c) || c.ExpiresAt < DateTimeOffset.UtcNow || c.Code != code.Trim()) return false;
        Codes.Remove(key);
        return true;
    }

    public void AddAudit(string actorId, string action, string? details) =>
        Audit.Add(new AuditEntry { At = DateTimeOffset.UtcNow, ActorId = actorId, Action = action, Details = details });

    // ── views that go on the wire ──
    public SytaraUser UserView(Account a)
    {
        a.User.IsWorkingNow = a.User.WorkSchedule?.IsWorkingAt(DateTimeOffset.UtcNow) ?? true;
        return Clone(a.User);
    }

    public IEnumerable<SytaraUser> UserViews() => Accounts.Values.Select(UserView);

    /// <summary>The chat as <paramref name="uid"/> sees it: their flags, draft, unread count, lists and, for a direct chat, the peer.</summary>
    public Chat ChatView(ChatRecord r, string uid)
    {
        var c = Clone(r.Chat);
        var st = r.State(uid);
        c.Pinned = st.Pinned;
        c.Archived = st.Archived;
        c.Favourite = st.Favourite;
        c.MarkedUnread = st.MarkedUnread;
        c.Muted = st.Muted && (st.MutedUntil is null || st.MutedUntil > DateTimeOffset.UtcNow);
        c.MutedUntil = c.Muted ? st.MutedUntil : null;
        c.DraftText = st.Draft;
        c.Init(nameof(Chat.HistoryFrom), st.HistoryFrom);
        c.Unread = Visible(r, uid).Count(m => m.SenderId != uid && m.Kind != MessageKind.System && !m.Deleted && m.SentAt > st.ReadAt && m.SentAt > st.JoinedAt);
        if (Accounts.TryGetValue(uid, out var me))
            c.ListIds = me.Lists.Where(l => l.ChatIds.Contains(r.Chat.Id)).Select(l => l.Id).ToList();
        if (r.Chat.Kind == ChatKind.Direct && r.Chat.MemberIds.FirstOrDefault(id => id != uid) is { } peerId
            && Accounts.TryGetValue(peerId, out var peer))
        {
            c.Init(nameof(Chat.PeerId), peerId).Init(nameof(Chat.AvatarColor), peer.User.AvatarColor);
            c.Title = peer.User.DisplayName;
            c.AvatarUrl = peer.User.AvatarUrl;
        }
        return c;
    }

    /// <summary>Messages <paramref name="uid"/> may see: from their history start or last clear, without expired ones.</summary>
    public IEnumerable<Message> Visible(ChatRecord r, string uid)
    {
        var st = r.State(uid);
        var from = st.ClearedAt is { } c && (st.HistoryFrom is null || c > st.HistoryFrom) ? c : st.HistoryFrom;
        return r.Messages.Where(m => (from is null || m.SentAt >= from) && !r.Expired.Contains(m.Id));
    }

    /// <summary>The message as <paramref name="uid"/> sees it: their star, and for the sender how far it got.</summary>
    public Message MessageView(ChatRecord r, Message m, string uid)
    {
        var v = Clone(m);
        v.Starred = Accounts.TryGetValue(uid, out var a) && a.Starred.Contains(m.Id);
        v.Status = StatusOf(r, m);
        return v;
    }

    public MessageStatus StatusOf(ChatRecord r, Message m)
    {
        var others = Recipients(r, m);
        if (others.Count == 0) return MessageStatus.Sent;
        if (others.All(id => ReadShown(id, m.SenderId) && r.State(id).ReadAt >= m.SentAt)) return MessageStatus.Read;
        if (others.All(id => r.State(id).DeliveredAt >= m.SentAt || r.State(id).ReadAt >= m.SentAt)) return MessageStatus.Delivered;
        return MessageStatus.Sent;
    }

    /// <summary>The members a message was meant for: all but its sender, who were in the chat when it was sent.</summary>
    public static List<string> Recipients(ChatRecord r, Message m) =>
        r.Chat.MemberIds.Where(id => id != m.SenderId && r.State(id).JoinedAt <= m.SentAt).ToList();

    /// <summary>Whether reads by <paramref name="reader"/> are shown to <paramref name="viewer"/> (both keep receipts on unless enforced).</summary>
    public bool ReadShown(string reader, string viewer) =>
        AppInfo.ReadReceiptsEnforced
        || ((!Accounts.TryGetValue(reader, out var r) || r.ReadReceipts) && (!Accounts.TryGetValue(viewer, out var v) || v.ReadReceipts));

    /// <summary>Pins <paramref name="uid"/> sees (everyone's and their own), each with its message.</summary>
    public List<PinInfo> PinViews(ChatRecord r, string uid) =>
        r.Pins.Where(p => p.Scope == PinScope.Everyone || p.PinnedBy == uid)
            .Where(p => r.Find(p.MessageId) is { } m && Visible(r, uid).Contains(m))
            .OrderByDescending(p => p.PinnedAt)
            .Select(p => new PinInfo
            {
                Id = p.Id, ChatId = p.ChatId, MessageId = p.MessageId, Scope = p.Scope, PinnedBy = p.PinnedBy,
                PinnedAt = p.PinnedAt, ExpiresAt = p.ExpiresAt, Message = MessageView(r, r.Find(p.MessageId)!, uid),
            }).ToList();

    public void PushMessage(Outbox box, ChatRecord r, Message m)
    {
        foreach (var u in r.Chat.MemberIds)
            if (Visible(r, u).Contains(m)) box.To(u, "MessageUpserted", MessageView(r, m, u));
    }

    public Message NewMessage(ChatRecord r, string senderId, MessageKind kind, string text, string? replyToId = null, Attachment? attachment = null,
        List<string>? mentions = null, bool noPreview = false, string? albumId = null, Poll? poll = null, EventInfo? ev = null,
        ContactCardInfo? contact = null, bool forwarded = false, bool autoReply = false)
    {
        var now = DateTimeOffset.UtcNow;
        var last = r.Messages.LastOrDefault()?.SentAt;
        if (last >= now) now = last.Value.AddTicks(1);
        var disappearing = r.Chat.DisappearSeconds > 0 && kind != MessageKind.System && !r.Chat.DisappearExemptUserIds.Contains(senderId);
        return new Message
        {
            Id = ServerStore.NewId("m"), ChatId = r.Chat.Id, SenderId = senderId, Kind = kind, Text = text, ReplyToId = replyToId,
            SentAt = now, Attachment = attachment, Mentions = mentions is { Count: > 0 } ? [.. mentions] : null, NoPreview = noPreview,
            AlbumId = albumId, Poll = poll, Event = ev, Contact = contact, Forwarded = forwarded, IsAutoReply = autoReply,
            Disappearing = disappearing, ExpiresAt = disappearing ? now.AddSeconds(r.Chat.DisappearSeconds) : null, Status = MessageStatus.Sent,
        };
    }

    /// <summary>Stores a message and sends it to the members; a direct chat hidden by a member comes back for them.</summary>
    public void Deliver(Outbox box, ChatRecord r, Message m)
    {
        // The chat comes back without the message counted: the client counts it as the message arrives.
        foreach (var u in r.Chat.MemberIds)
            if (r.State(u) is { Hidden: true } st)
            {
                st.Hidden = false;
                box.To(u, "ChatUpserted", ChatView(r, u));
            }
        r.Messages.Add(m);
        PushMessage(box, r, m);
        if (m.Kind != MessageKind.System) QueueWebhooks("message.created", r.Chat.Id);
    }

    public ChatRecord? ChatOf(string chatId) => Chats.GetValueOrDefault(chatId);

    public IEnumerable<ChatRecord> ChatsOf(string uid) =>
        Chats.Values.Where(r => r.Chat.MemberIds.Contains(uid) && !(r.Members.TryGetValue(uid, out var st) && st.Hidden));
}

public sealed class OrgState
{
    public string Name { get; set; } = "SYTARA";
    public string? ShortName { get; set; }
    public string Color { get; set; } = "#0B192C";
    public string? LogoUrl { get; set; }
}

public sealed class Account
{
    public required SytaraUser User { get; set; }
    public OrgUserInfo Org { get; set; } = null!;
    public string? PasswordHash { get; set; }
    public string? TotpSecret { get; set; }
    public string? PendingTotpSecret { get; set; }
    public List<string> RecoveryCodes { get; set; } = [];
    public int FailedLogins { get; set; }
    public DateTimeOffset? LockedUntil { get; set; }
    public DateTimeOffset? TermsAcceptedAt { get; set; }
    public bool ReadReceipts { get; set; } = true;
    public HashSet<string> Starred { get; } = [];
    public HashSet<string> SavedContacts { get; set; } = [];
    public HashSet<string> Blocked { get; } = [];
    public Dictionary<string, string> Notes { get; } = [];
    public List<ChatFolder> Lists { get; } = [];
    public List<QuickReply> QuickReplies { get; } = [];
    public AutoReplySettings AutoReply { get; set; } = new();
    public Dictionary<string, DateTimeOffset> AutoReplied { get; } = [];
    public List<ActivityItem> Activity { get; } = [];
    public List<Report> Reports { get; } = [];
}

public sealed record Report(string ReporterId, string UserId, string Reason, string? ChatId, DateTimeOffset At);

public sealed class Session
{
    public required string Id { get; init; }
    public required string Token { get; init; }
    public required string UserId { get; init; }
    public string? UserAgent { get; init; }
    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.UtcNow;
    public DateTimeOffset LastSeenAt { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? RevokedAt { get; set; }
}

public sealed record SmsCode(string Code, DateTimeOffset ExpiresAt);

public sealed record StoredFile(string Id, string FileName, string ContentType, byte[] Bytes, string OwnerId, DateTimeOffset At);

public sealed class InviteRecord
{
    public required Invite Invite { get; set; }
    public bool AutoApprove { get; init; }
    public string? CompanyId { get; init; }
}

public sealed class ChatRecord
{
    public required Chat Chat { get; set; }
    public string? CreatedBy { get; init; }
    public Dictionary<string, MemberState> Members { get; } = [];
    public List<Message> Messages { get; } = [];
    /// <summary>Disappeared (expired) messages: hidden from members, restorable by a chat manager.</summary>
    public HashSet<string> Expired { get; } = [];
    public List<PinInfo> Pins { get; } = [];
    public string? InviteToken { get; set; }
    public List<JoinRequestInfo> JoinRequests { get; } = [];

    public MemberState State(string uid) => Members.TryGetValue(uid, out var s) ? s : Members[uid] = new();
    public Message? Find(string messageId) => Messages.FirstOrDefault(m => m.Id == messageId);
}

public sealed class MemberState
{
    public bool Pinned { get; set; }
    public bool Muted { get; set; }
    public DateTimeOffset? MutedUntil { get; set; }
    public bool Archived { get; set; }
    public bool Favourite { get; set; }
    public bool MarkedUnread { get; set; }
    /// <summary>A direct chat the member left: out of their list until a new message comes.</summary>
    public bool Hidden { get; set; }
    public string? Draft { get; set; }
    public DateTimeOffset? ClearedAt { get; set; }
    public DateTimeOffset? HistoryFrom { get; set; }
    public DateTimeOffset ReadAt { get; set; }
    public DateTimeOffset DeliveredAt { get; set; }
    public DateTimeOffset JoinedAt { get; set; } = DateTimeOffset.UtcNow;
}
