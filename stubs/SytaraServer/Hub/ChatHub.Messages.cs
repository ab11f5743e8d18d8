// Stand-in for the Sytara server: hub methods for messages (send, edit, delete, react, star, forward, history,
// search, media), polls and events.
using Microsoft.AspNetCore.SignalR;
using Sytara.Shared;
using Sytara.Shared.Contracts;

namespace SytaraServer;

public sealed partial class ChatHub
{
    public Task<Message> SendText(string chatId, string text, string? replyToId) => SendTextOpts(chatId, text, replyToId, [], false);

    public Task<Message> SendTextMentions(string chatId, string text, string? replyToId, List<string> mentions) =>
        SendTextOpts(chatId, text, replyToId, mentions, false);

    public Task<Message> SendTextOpts(string chatId, string text, string? replyToId, List<string> mentions, bool noPreview)
    {
        if (string.IsNullOrWhiteSpace(text)) throw Fail("Wiadomość jest pusta");
        return Run(box => Post(box, chatId, MessageKind.Text, text.Trim(), replyToId, mentions: mentions, noPreview: noPreview));
    }

    public Task<Message> SendAttachment(string chatId, Attachment attachment, MessageKind kind) =>
        Run(box => Post(box, chatId, kind, "", null, attachment));

    public Task<List<Message>> SendMedia(string chatId, List<Attachment> items, string? caption, string? replyToId)
    {
        if (items is not { Count: > 0 }) throw Fail("Brak plików");
        var album = items.Count > 1 ? ServerStore.NewId("al") : null;
        return Run(box => items.Select((a, i) => Post(box, chatId, MediaKind(a.ContentType), i == items.Count - 1 ? caption?.Trim() ?? "" : "",
            i == 0 ? replyToId : null, a, albumId: album)).ToList());
    }

    public Task<Message> SendVoice(string chatId, Attachment attachment, string? replyToId) =>
        Run(box => Post(box, chatId, MessageKind.Voice, "", replyToId, attachment));

    public Task<Message> SendSticker(string chatId, string stickerId, string? replyToId) =>
        Run(box => Post(box, chatId, MessageKind.Sticker, stickerId, replyToId));

    public Task<Message> SendContactCard(string chatId, string userId, string? replyToId) => Run(box =>
    {
        var u = User(userId).User;
        var card = new ContactCardInfo
        {
            UserId = u.Id, DisplayName = u.DisplayName, Phone = u.Phone, Email = u.Email, JobTitle = u.JobTitle,
            Department = u.Department, CompanyName = u.CompanyName, AvatarUrl = u.AvatarUrl, AvatarColor = u.AvatarColor,
        };
        return Post(box, chatId, MessageKind.ContactCard, u.DisplayName, replyToId, contact: card);
    });

    public Task<Message> CreatePoll(string chatId, string question, List<string> options, bool multipleAnswers)
    {
        var opts = (options ?? []).Select(o => o?.Trim()).Where(o => !string.IsNullOrEmpty(o)).ToList();
        if (string.IsNullOrWhiteSpace(question) || opts.Count is < 2 or > 12) throw Fail("Ankieta potrzebuje pytania i od 2 do 12 odpowiedzi");
        var poll = new Poll
        {
            Question = question.Trim(), CreatorId = Uid, MultipleAnswers = multipleAnswers,
            Options = opts.Select((o, i) => new PollOption { Id = "o" + (i + 1), Text = o! }).ToList(),
        };
        return Run(box => Post(box, chatId, MessageKind.Poll, poll.Question, null, poll: poll));
    }

    public Task VotePoll(string chatId, string messageId, List<string> optionIds) => Run(box =>
    {
        var (r, m) = Find(chatId, messageId);
        if (m.Poll is not { Closed: false } poll) throw Fail("Ankieta jest zamknięta");
        var chosen = (optionIds ?? []).Where(id => poll.Options.Any(o => o.Id == id)).Take(poll.MultipleAnswers ? int.MaxValue : 1).ToList();
        foreach (var o in poll.Options)
        {
            o.VoterIds.Remove(Uid);
            if (chosen.Contains(o.Id)) o.VoterIds.Add(Uid);
        }
        store.PushMessage(box, r, m);
    });

    public Task ClosePoll(string chatId, string messageId) => Run(box =>
    {
        var (r, m) = Find(chatId, messageId);
        if (m.Poll is not { } poll) throw Fail("To nie jest ankieta");
        if (poll.CreatorId != Uid && !RolePermissions.IsChatManager(Me.User, r.Chat)) throw Fail("Ankietę zamyka jej autor albo administrator czatu");
        poll.Closed = true;
        store.PushMessage(box, r, m);
    });

    public Task<Message> CreateEvent(string chatId, EventInfo ev, string? replyToId)
    {
        if (ev is null || string.IsNullOrWhiteSpace(ev.Title)) throw Fail("Podaj tytuł wydarzenia");
        if (ev.End < ev.Start) throw Fail("Koniec wydarzenia jest przed jego początkiem");
        ev.Responses.Clear();
        return Run(box => Post(box, chatId, MessageKind.Event, ev.Title.Trim(), replyToId, ev: ev));
    }

    public Task RespondEvent(string chatId, string messageId, string? answer) => Run(box =>
    {
        var (r, m) = Find(chatId, messageId);
        if (m.Event is not { } ev) throw Fail("To nie jest wydarzenie");
        if (string.IsNullOrEmpty(answer)) ev.Responses.Remove(Uid); else ev.Responses[Uid] = answer;
        store.PushMessage(box, r, m);
    });

    public Task EditMessage(string chatId, string messageId, string newText) => Run(box =>
    {
        var (r, m) = Find(chatId, messageId);
        if (m.SenderId != Uid || m.Deleted) throw Fail("Możesz edytować tylko swoje wiadomości");
        if (string.IsNullOrWhiteSpace(newText)) throw Fail("Wiadomość jest pusta");
        m.Text = newText.Trim();
        m.Edited = true;
        store.PushMessage(box, r, m);
    });

    public Task DeleteMessage(string chatId, string messageId) => Run(box =>
    {
        var (r, m) = Find(chatId, messageId);
        if (m.SenderId != Uid && !RolePermissions.IsChatManager(Me.User, r.Chat)) throw Fail("Możesz usunąć tylko swoje wiadomości");
        m.Deleted = true;
        m.Text = "";
        m.Reactions.Clear();
        m.Poll = null;
        m.Init(nameof(Message.Attachment), null).Init(nameof(Message.Event), null).Init(nameof(Message.Contact), null);
        r.Pins.RemoveAll(p => p.MessageId == m.Id);
        store.PushMessage(box, r, m);
    });

    public Task ToggleReaction(string chatId, string messageId, string emoji) => Run(box =>
    {
        var (r, m) = Find(chatId, messageId);
        if (m.Deleted || string.IsNullOrEmpty(emoji)) return;
        var mine = m.Reactions.FirstOrDefault(x => x.UserIds.Contains(Uid));
        var removing = mine?.Emoji == emoji;
        if (mine is not null)
        {
            mine.UserIds.Remove(Uid);
            if (mine.UserIds.Count == 0) m.Reactions.Remove(mine);
        }
        if (!removing)
        {
            var x = m.Reactions.FirstOrDefault(x => x.Emoji == emoji);
            if (x is null) m.Reactions.Add(x = new Reaction { Emoji = emoji });
            x.UserIds.Add(Uid);
            AddActivity(box, m.SenderId, r, ActivityType.Reaction, m, emoji);
        }
        store.PushMessage(box, r, m);
    });

    public Task ToggleStar(string chatId, string messageId) => Run(box =>
    {
        var (r, m) = Find(chatId, messageId);
        if (!Me.Starred.Remove(m.Id)) Me.Starred.Add(m.Id);
        box.To(Uid, "MessageUpserted", store.MessageView(r, m, Uid));
    });

    public Task<Message> Forward(string fromChatId, string messageId, string toChatId) => Run(box =>
    {
        var (_, src) = Find(fromChatId, messageId);
        if (src.Deleted) throw Fail("Wiadomość została usunięta");
        var kind = src.Kind is MessageKind.Poll or MessageKind.Event or MessageKind.System ? MessageKind.Text : src.Kind;
        return Post(box, toChatId, kind, src.Text, null, src.Attachment, contact: src.Contact, forwarded: true);
    });

    public Task<List<Message>> GetMessages(string chatId, string? beforeId, int take) => Read(() =>
    {
        var r = Member(chatId);
        var list = store.Visible(r, Uid).ToList();
        if (beforeId is not null && list.FindIndex(m => m.Id == beforeId) is var i and >= 0) list = list[..i];
        return Task.FromResult(list.TakeLast(Math.Clamp(take, 1, 200)).Select(m => store.MessageView(r, m, Uid)).ToList());
    });

    public Task<List<SearchHit>> SearchMessages(string query, string? chatId, int take) => Read(() =>
    {
        var q = query?.Trim() ?? "";
        if (q.Length == 0) return Task.FromResult(new List<SearchHit>());
        var chats = chatId is null ? store.ChatsOf(Uid) : [Member(chatId)];
        return Task.FromResult(chats.SelectMany(r => store.Visible(r, Uid))
            .Where(m => !m.Deleted && (m.Text.Contains(q, StringComparison.OrdinalIgnoreCase)
                || m.Attachment?.FileName.Contains(q, StringComparison.OrdinalIgnoreCase) == true))
            .OrderByDescending(m => m.SentAt).Take(Math.Clamp(take, 1, 200))
            .Select(m => new SearchHit { ChatId = m.ChatId, MessageId = m.Id, SenderId = m.SenderId, SentAt = m.SentAt, Snippet = Snippet(m, q) })
            .ToList());
    });

    public Task<List<Message>> GetChatMedia(string chatId, string kind, string? beforeId, int take) => Read(() =>
    {
        var r = Member(chatId);
        return Task.FromResult(Page(store.Visible(r, Uid).Where(m => IsOfKind(m, kind)).Select(m => (r, m)), beforeId, take));
    });

    public Task<MediaCounts> GetChatMediaCounts(string chatId) => Read(() =>
    {
        var r = Member(chatId);
        var msgs = store.Visible(r, Uid).ToList();
        return Task.FromResult(new MediaCounts(msgs.Count(m => IsOfKind(m, "media")), msgs.Count(m => IsOfKind(m, "docs")),
            msgs.Count(m => IsOfKind(m, "links")), r.State(Uid).HistoryFrom));
    });

    public Task<List<Message>> GetAllMedia(string kind, string? beforeId, int take) => Read(() =>
        Task.FromResult(Page(store.ChatsOf(Uid).SelectMany(r => store.Visible(r, Uid).Where(m => IsOfKind(m, kind)).Select(m => (r, m))), beforeId, take)));

    // ── read state, delivery, typing, receipts ──
    public Task MarkRead(string chatId) => Run(box =>
    {
        var r = Member(chatId);
        var st = r.State(Uid);
        var before = r.Messages.ToDictionary(m => m.Id, m => store.StatusOf(r, m));
        st.ReadAt = st.DeliveredAt = DateTimeOffset.UtcNow;
        st.MarkedUnread = false;
        StatusChanges(box, r, before);
        box.To(Uid, "ChatUpserted", store.ChatView(r, Uid));
    });

    public Task AckDelivered(string chatId) => Run(box =>
    {
        var r = Member(chatId);
        var before = r.Messages.ToDictionary(m => m.Id, m => store.StatusOf(r, m));
        r.State(Uid).DeliveredAt = DateTimeOffset.UtcNow;
        StatusChanges(box, r, before);
    });

    /// <summary>Tells senders how far their messages got, and the members that receipts changed.</summary>
    void StatusChanges(Outbox box, ChatRecord r, Dictionary<string, MessageStatus> before)
    {
        var changed = false;
        foreach (var m in r.Messages)
        {
            var now = store.StatusOf(r, m);
            if (before.GetValueOrDefault(m.Id) == now || m.SenderId == Uid) continue;
            box.To(m.SenderId, "MessageStatusChanged", r.Chat.Id, m.Id, now);
            changed = true;
        }
        if (changed) box.To(r.Chat.MemberIds, "ReceiptsChanged", r.Chat.Id);
    }

    public Task SetDraft(string chatId, string? text) => Run(_ => Member(chatId).State(Uid).Draft = string.IsNullOrWhiteSpace(text) ? null : text);

    public Task Typing(string chatId) => Run(box => box.To(Member(chatId).Chat.MemberIds.Where(id => id != Uid), "Typing", chatId, Uid));

    public Task TypingKind(string chatId, string kind) =>
        Run(box => box.To(Member(chatId).Chat.MemberIds.Where(id => id != Uid), "TypingKind", chatId, Uid, kind is "recording" or "stop" ? kind : "typing"));

    public Task<MessageReceipts> GetMessageReceipts(string chatId, string messageId) => Read(() =>
    {
        var (r, m) = Find(chatId, messageId);
        var others = ServerStore.Recipients(r, m);
        var read = others.Where(id => r.State(id).ReadAt >= m.SentAt && store.ReadShown(id, Uid)).ToList();
        var delivered = others.Except(read).Where(id => r.State(id).DeliveredAt >= m.SentAt || r.State(id).ReadAt >= m.SentAt).ToList();
        return Task.FromResult(new MessageReceipts
        {
            MessageId = m.Id,
            ReadBy = read.Select(id => new ReceiptEntry(id, r.State(id).ReadAt)).ToList(),
            DeliveredTo = delivered.Select(id => new ReceiptEntry(id, r.State(id).DeliveredAt)).ToList(),
            Pending = others.Except(read).Except(delivered).ToList(),
            ReceiptsHidden = !store.ReadShown(Uid, Uid),
        });
    });

    public Task<ReadReceiptsSetting> GetReadReceiptsSetting() =>
        Read(() => Task.FromResult(new ReadReceiptsSetting(Me.ReadReceipts || store.AppInfo.ReadReceiptsEnforced, store.AppInfo.ReadReceiptsEnforced)));

    public Task<ReadReceiptsSetting> SetReadReceipts(bool enabled) => Read(() =>
    {
        Me.ReadReceipts = enabled;
        return Task.FromResult(new ReadReceiptsSetting(enabled || store.AppInfo.ReadReceiptsEnforced, store.AppInfo.ReadReceiptsEnforced));
    });

    // ── helpers ──
    (ChatRecord Chat, Message Message) Find(string chatId, string messageId)
    {
        var r = Member(chatId);
        var m = store.Visible(r, Uid).FirstOrDefault(x => x.Id == messageId) ?? throw Fail("Nie znaleziono wiadomości");
        return (r, m);
    }

    /// <summary>Adds a message from the caller to a chat they may write in, and tells the members.</summary>
    Message Post(Outbox box, string chatId, MessageKind kind, string text, string? replyToId, Attachment? attachment = null,
        List<string>? mentions = null, bool noPreview = false, string? albumId = null, Poll? poll = null, EventInfo? ev = null,
        ContactCardInfo? contact = null, bool forwarded = false)
    {
        var r = Member(chatId);
        if (Me.Org.Status == AccountStatus.Pending) throw Fail(OrgModelText.PendingMessage);
        var manager = RolePermissions.IsChatManager(Me.User, r.Chat);
        if (r.Chat.Kind == ChatKind.Channel && !manager) throw Fail("W kanale piszą tylko jego administratorzy");
        if (!r.Chat.MembersCanSend && !manager) throw Fail("Tylko administratorzy mogą pisać w tej grupie");
        if (r.Chat.Kind == ChatKind.Direct && r.Chat.MemberIds.FirstOrDefault(id => id != Uid) is { } peer
            && (User(peer).Blocked.Contains(Uid) || Me.Blocked.Contains(peer)))
            throw Fail("Nie możesz wysłać wiadomości do tej osoby");
        if (replyToId is not null && r.Find(replyToId) is null) replyToId = null;
        var m = store.NewMessage(r, Uid, kind, text, replyToId, attachment, mentions, noPreview, albumId, poll, ev, contact, forwarded);
        store.Deliver(box, r, m);
        if (kind == MessageKind.Text) r.State(Uid).Draft = null;
        if (mentions is { Count: > 0 })
            foreach (var id in mentions.Contains("*") ? r.Chat.MemberIds : mentions)
                AddActivity(box, id, r, ActivityType.Mention, m);
        if (replyToId is not null && r.Find(replyToId) is { } orig && mentions?.Contains(orig.SenderId) != true)
            AddActivity(box, orig.SenderId, r, ActivityType.Reply, m);
        AutoReply(box, r);
        return store.MessageView(r, m, Uid);
    }

    /// <summary>A system line in the chat ("X dołączył(a)").</summary>
    void SystemLine(Outbox box, ChatRecord r, string text) => store.Deliver(box, r, store.NewMessage(r, Uid, MessageKind.System, text));

    /// <summary>The other member's away message in a direct chat, as their schedule and audience say, at most once per cooldown.</summary>
    void AutoReply(Outbox box, ChatRecord r)
    {
        if (r.Chat.Kind != ChatKind.Direct || r.Chat.MemberIds.FirstOrDefault(id => id != Uid) is not { } peerId
            || store.Accounts.GetValueOrDefault(peerId) is not { } peer || !AutoReplyActive(peer, Uid)) return;
        var now = DateTimeOffset.UtcNow;
        var cooldown = TimeSpan.FromHours(peer.AutoReply.CooldownHours);
        if (peer.AutoReplied.TryGetValue(r.Chat.Id, out var last)
            && (cooldown > TimeSpan.Zero ? now - last < cooldown : r.Messages.LastOrDefault(m => m.SenderId == peerId)?.IsAutoReply == true)) return;
        peer.AutoReplied[r.Chat.Id] = now;
        // The placeholders the settings offer, filled in as their preview fills them.
        var s = peer.AutoReply;
        var back = s.Schedule == AutoReplySchedule.Period && s.Until is { } u ? u.ToLocalTime().ToString("d.MM.yyyy, HH:mm")
                 : s.Schedule == AutoReplySchedule.OutsideWork ? "jutro o 8:00" : "wkrótce";
        var text = s.Text.Replace("{imie}", Me.User.DisplayName.Split(' ')[0], StringComparison.OrdinalIgnoreCase)
                         .Replace("{data_powrotu}", back, StringComparison.OrdinalIgnoreCase);
        store.Deliver(box, r, store.NewMessage(r, peerId, MessageKind.Text, text, autoReply: true));
    }

    static bool AutoReplyActive(Account a, string? toUserId)
    {
        var s = a.AutoReply;
        if (!s.Enabled || string.IsNullOrWhiteSpace(s.Text)) return false;
        var now = DateTimeOffset.UtcNow;
        var when = s.Schedule switch
        {
            AutoReplySchedule.OutsideWork => a.User.WorkSchedule is { } ws && !ws.IsWorkingAt(now),
            AutoReplySchedule.Period => (s.From is null || s.From <= now) && (s.Until is null || now <= s.Until),
            _ => true,
        };
        var who = toUserId is null || s.Audience switch
        {
            AutoReplyAudience.EveryoneExcept => !s.UserIds.Contains(toUserId),
            AutoReplyAudience.Only => s.UserIds.Contains(toUserId),
            _ => true,
        };
        return when && who;
    }

    static MessageKind MediaKind(string? ct) => ct switch
    {
        "image/gif" => MessageKind.Gif,
        _ when ct?.StartsWith("video/") == true => MessageKind.Video,
        _ => MessageKind.Image,
    };

    static bool IsOfKind(Message m, string kind) => !m.Deleted && kind switch
    {
        "media" => m.Kind is MessageKind.Image or MessageKind.Video or MessageKind.Gif,
        "docs" => m.Kind == MessageKind.File,
        "links" => m.Text.Contains("http://", StringComparison.OrdinalIgnoreCase) || m.Text.Contains("https://", StringComparison.OrdinalIgnoreCase)
                   || m.Text.Contains("www.", StringComparison.OrdinalIgnoreCase),
        _ => false,
    };

    /// <summary>Newest first, older than <paramref name="beforeId"/>.</summary>
    List<Message> Page(IEnumerable<(ChatRecord R, Message M)> items, string? beforeId, int take)
    {
        var list = items.OrderByDescending(x => x.M.SentAt).ToList();
        if (beforeId is not null && list.FindIndex(x => x.M.Id == beforeId) is var i and >= 0) list = list[(i + 1)..];
        return list.Take(Math.Clamp(take, 1, 200)).Select(x => store.MessageView(x.R, x.M, Uid)).ToList();
    }

    static string Snippet(Message m, string q)
    {
        var t = m.Text.Length > 0 ? m.Text : m.Attachment?.FileName ?? "";
        var i = Math.Max(0, t.IndexOf(q, StringComparison.OrdinalIgnoreCase) - 40);
        return (i > 0 ? "…" : "") + t[i..Math.Min(t.Length, i + 140)];
    }
}
