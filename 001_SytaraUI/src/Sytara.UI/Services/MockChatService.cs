/*
 * Keeps an in-memory chat backend so the UI can run with no server: users, chats and messages live
 * in lists that Seed fills once from the constructor. Every mutating method changes the shared
 * objects in place and then raises Changed. Changed carries no details, so listeners must re-read
 * Chats, messages or users. Sends append a message in Sending status and start an unawaited
 * SimulateDeliveryAsync. That call moves the message to Sent and Delivered, then for an online
 * direct peer to Read, and may add typing and a random reply. One counter, _seq, feeds all
 * generated ids, and UiState supplies the open chat and is told to close it.
 */
using Sytara.Shared;
using Sytara.UI.Components;

namespace Sytara.UI.Services;

/// <summary>
/// Pełna implementacja na danych lokalnych – pozwala tworzyć GUI bez serwera.
/// Symuluje: potwierdzenia doręczenia, typing po stronie odbiorcy i auto-odpowiedzi rozmówcy.
/// </summary>
public sealed class MockChatService : IChatService
{
    /// <summary>
    /// Shared UI state, read for ActiveChatId when deciding whether a reply counts as unread, and
    /// told to close the open chat on sign-out or when that chat is left.
    /// </summary>
    private readonly UiState _ui;
    /// <summary>
    /// Null until VerifyCodeAsync succeeds, then the seeded MeId user; presence and profile changes
    /// go through this reference.
    /// </summary>
    private SytaraUser? _me;
    /// <summary>
    /// One counter for every generated id whatever the prefix, so m-5 and c-6 never share a number;
    /// ids given as fixed strings during seeding bypass it.
    /// </summary>
    private int _seq;

    /// <summary>
    /// Kept in insertion order; the count at insertion time picks each user's avatar colour from
    /// Palette.
    /// </summary>
    private readonly List<SytaraUser> _users = [];
    private readonly List<Chat> _chats = [];
    /// <summary>
    /// Message lists keyed by chat id, each in append order; LastMessage simply takes the final
    /// element, so appends must stay chronological to keep chat sorting right.
    /// </summary>
    private readonly Dictionary<string, List<Message>> _messages = [];
    /// <summary>
    /// Chat ids whose peer is currently shown as typing; SimulateDeliveryAsync adds and removes
    /// entries.
    /// </summary>
    private readonly HashSet<string> _typing = [];
    /// <summary>
    /// Fixed seed 7, so auto-reply choices and random group colours follow the same sequence on
    /// every run.
    /// </summary>
    private readonly Random _rnd = new(7);

    /// <summary>
    /// Sender, membership and admin checks throughout compare against this constant rather than
    /// _me, so they behave the same before sign-in.
    /// </summary>
    public const string MeId = "u-me";
    /// <summary>
    /// The only code VerifyCodeAsync accepts, compared after trimming the input.
    /// </summary>
    public const string DemoCode = "123456";
    /// <summary>
    /// Ten colours; users take Palette[count % 10], new groups take a random one.
    /// </summary>
    private static readonly string[] Palette = ["#7A9CC6", "#8FB9A8", "#C79BB8", "#D6A26E", "#8E9FD1",
        "#6FA8A0", "#B89BD9", "#D4877F", "#7FB2C9", "#A3A86B"];

    public MockChatService(UiState ui)
    {
        // The UI state must be stored before seeding, although Seed itself never reads it.
        _ui = ui;
        // Seeding in the constructor means every list is populated before any caller can see the
        // instance.
        Seed();
    }

    public SytaraUser? CurrentUser => _me;
    public bool IsSignedIn => _me is not null;

    public IReadOnlyList<SytaraUser> Users => _users;
    /// <summary>
    /// Lists only chats that contain MeId, pinned first, then by latest activity: the last message
    /// time, or CreatedAt for an empty chat. Archived chats are not filtered out here. A new list
    /// is built on each read, so callers get a snapshot.
    /// </summary>
    public IReadOnlyList<Chat> Chats => _chats
        .Where(c => c.MemberIds.Contains(MeId))
        .OrderByDescending(c => c.Pinned)
        .ThenByDescending(c => LastMessage(c.Id)?.SentAt ?? c.CreatedAt)
        .ToList();

    /// <summary>
    /// Raised after each state change with no arguments; handlers must query again to see what
    /// changed.
    /// </summary>
    public event Action? Changed;
    /// <summary>
    /// Arguments are the chat id and the id of the user who is typing.
    /// </summary>
    public event Action<string, string>? Typing;

    private void Notify() => Changed?.Invoke();
    /// <summary>
    /// Prefix plus the pre-incremented counter; with _seq at 4, NewId("m") returns "m-5" and leaves
    /// _seq at 5.
    /// </summary>
    private string NewId(string p) => $"{p}-{++_seq}";

    // ----- zapytania -----
    public SytaraUser? GetUser(string id) => _users.FirstOrDefault(u => u.Id == id);
    public Chat? GetChat(string id) => _chats.FirstOrDefault(c => c.Id == id);

    /// <summary>
    /// Unknown chat ids yield an empty array instead of null; known ids return the live list, which
    /// grows as messages are appended.
    /// </summary>
    public IReadOnlyList<Message> GetMessages(string chatId) =>
        _messages.TryGetValue(chatId, out var l) ? l : Array.Empty<Message>();

    public Message? GetMessage(string chatId, string messageId) =>
        GetMessages(chatId).FirstOrDefault(m => m.Id == messageId);

    /// <summary>
    /// Takes the last item in list order, which is what the Chats ordering uses as a chat's latest
    /// activity.
    /// </summary>
    public Message? LastMessage(string chatId) => GetMessages(chatId).LastOrDefault();

    public bool IsTyping(string chatId) => _typing.Contains(chatId);

    // ----- logowanie: telefon + kod (w demo stały kod) -----
    public async Task<bool> RequestCodeAsync(string phone)
    {
        // The delay only imitates a network round trip; no code is generated, and the result is
        // just the phone format check.
        await Task.Delay(500);
        return Format.IsValidPlPhone(phone);
    }

    public async Task<bool> VerifyCodeAsync(string phone, string code)
    {
        await Task.Delay(400);
        // The phone must be well-formed and the trimmed code must equal DemoCode, but the number
        // is never matched to a user, so any valid number signs in as MeId.
        if (!Format.IsValidPlPhone(phone) || code.Trim() != DemoCode) return false;
        // The null-forgiving operator relies on Seed having created the MeId user.
        _me = GetUser(MeId)!;
        _me.Presence = Presence.Online;
        Notify();
        return true;
    }

    public void SignOut()
    {
        // Mark the user offline and stamp LastSeen before dropping the reference, so the user list
        // shows the signed-out state.
        if (_me is not null) { _me.Presence = Presence.Offline; _me.LastSeen = DateTimeOffset.Now; }
        _me = null;
        // Close any open chat so no conversation stays on screen after sign-out.
        _ui.OpenChat(null);
        Notify();
    }

    // ----- wiadomości i stan -----
    private List<Message> List(string chatId) =>
        _messages.TryGetValue(chatId, out var l) ? l : (_messages[chatId] = []);

    /// <summary>
    /// The text is trimmed and an empty result is ignored. Unknown chats and channels where MeId is
    /// not an admin are silently skipped. The message is appended through List, which creates the
    /// chat's list on first use, and the draft is cleared. Delivery runs unawaited, so the returned
    /// task is already complete.
    /// </summary>
    public Task SendTextAsync(string chatId, string text, string? replyToId = null)
    {
        text = text.Trim();
        if (text.Length == 0) return Task.CompletedTask;
        var chat = GetChat(chatId);
        if (chat is null) return Task.CompletedTask;
        // Channels only accept posts from their admins; anyone else's send is dropped without an
        // error.
        if (chat.Kind == ChatKind.Channel && !chat.AdminIds.Contains(MeId)) return Task.CompletedTask;

        var msg = new Message { Id = NewId("m"), ChatId = chatId, SenderId = MeId, Text = text,
            ReplyToId = replyToId, Status = MessageStatus.Sending, SentAt = DateTimeOffset.Now };
        List(chatId).Add(msg);
        chat.DraftText = null;
        Notify();
        // Only text sends keep allowReply at its default of true, so only they can lead to a
        // typing indicator and an automatic reply from the peer.
        _ = SimulateDeliveryAsync(chat, msg);              // symulowana odpowiedź pokazuje typing
        return Task.CompletedTask;
    }

    /// <summary>
    /// Each attachment becomes its own message, and with two or more items they all share one new
    /// album id. The caption goes on the last item and the reply reference on the first. SentAt is
    /// offset by i ticks to keep their order stable: three items get ticks 0, 1, 2 and texts "",
    /// "", caption. There is no channel permission check here.
    /// </summary>
    public Task SendMediaAsync(string chatId, List<Attachment> items, string? caption, string? replyToId)
    {
        var chat = GetChat(chatId);
        // An empty item list creates nothing and raises no event.
        if (chat is null || items.Count == 0) return Task.CompletedTask;
        // A single item gets no album id, so it is delivered alone.
        string? album = items.Count > 1 ? NewId("al") : null;
        Message? last = null;
        for (var i = 0; i < items.Count; i++)
        {
            // The message kind is derived from each attachment's content type by
            // ApiChatService.MediaKind.
            last = new Message { Id = NewId("m"), ChatId = chatId, SenderId = MeId,
                Kind = ApiChatService.MediaKind(items[i].ContentType), Attachment = items[i], AlbumId = album,
                Text = i == items.Count - 1 ? caption ?? "" : "",
                ReplyToId = i == 0 ? replyToId : null, Status = MessageStatus.Sending,
                SentAt = DateTimeOffset.Now.AddTicks(i) };
            List(chatId).Add(last!);
        }
        Notify();
        // && binds tighter than ||, so this selects the new album's messages, or only the last
        // message when there is no album. Album ids are unique, so older albums never match.
        // ToList snapshots the result before the deliveries start.
        foreach (var m in List(chatId).Where(x => x.AlbumId != null && x.AlbumId == album
                                                  || x == last).ToList())
            _ = SimulateDeliveryAsync(chat, m, allowReply: false);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Options are trimmed and blanks dropped before they are counted. The question must be
    /// non-blank and 2 to 12 options must remain, and channels again require MeId to be an admin.
    /// Any failed check returns false without side effects.
    /// </summary>
    public Task<bool> CreatePollAsync(string chatId, string question, IReadOnlyList<string> options,
        bool multipleAnswers)
    {
        var opts = options.Select(o => o.Trim()).Where(o => o.Length > 0).ToList();
        var chat = GetChat(chatId);
        // For example, ["A", " ", "B"] keeps two options and passes, while a single option or
        // thirteen options fail.
        if (chat is null || string.IsNullOrWhiteSpace(question) || opts.Count is < 2 or > 12)
            return Task.FromResult(false);
        if (chat.Kind == ChatKind.Channel && !chat.AdminIds.Contains(MeId)) return Task.FromResult(false);

        // The question is trimmed once for the message text and again for the poll itself, so both
        // hold the same string.
        var msg = new Message
        {
            Id = NewId("m"), ChatId = chatId, SenderId = MeId, Kind = MessageKind.Poll,
            Text = question.Trim(), Status = MessageStatus.Sending, SentAt = DateTimeOffset.Now,
            Poll = NewPoll(question.Trim(), multipleAnswers, MeId, opts.ToArray())
        };
        List(chatId).Add(msg);
        Notify();
        _ = SimulateDeliveryAsync(chat, msg, allowReply: false);
        return Task.FromResult(true);
    }

    /// <summary>
    /// Only open polls accept votes. Unknown and repeated option ids are discarded first, and then
    /// a single-answer poll rejects more than one remaining id. MeId's earlier votes are cleared
    /// before the new ones are added, so an empty list withdraws the vote.
    /// </summary>
    public Task VotePollAsync(string chatId, string messageId, IReadOnlyList<string> optionIds)
    {
        if (GetMessage(chatId, messageId) is not { Poll: { Closed: false } p } m)
            return Task.CompletedTask;
        // For example, ["o1", "o1", "o9"] on a four-option poll reduces to ["o1"], which is then
        // valid even for a single-answer poll.
        var ids = optionIds.Distinct().Where(id => p.Options.Any(o => o.Id == id)).ToList();
        if (!p.MultipleAnswers && ids.Count > 1) return Task.CompletedTask; // jedna odpowiedź
        foreach (var o in p.Options) o.VoterIds.Remove(MeId);               // zmiana = nowy głos
        foreach (var o in p.Options) if (ids.Contains(o.Id)) o.VoterIds.Add(MeId);
        Notify();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Only the poll's sender or a chat admin may close it; closing an already closed poll just
    /// sets the flag again.
    /// </summary>
    public Task ClosePollAsync(string chatId, string messageId)
    {
        if (GetMessage(chatId, messageId) is not { Poll: { } p } m) return Task.CompletedTask;
        if (GetChat(chatId) is not { } c || (m.SenderId != MeId && !c.AdminIds.Contains(MeId)))
            return Task.CompletedTask;
        p.Closed = true;
        Notify();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Option ids are positional in the given order (o1, o2, …), so the seeded poll's Options[1]
    /// has the id o2.
    /// </summary>
    private static Poll NewPoll(string question, bool multiple, string creator, params string[] options) =>
        new()
        {
            Question = question, MultipleAnswers = multiple, CreatorId = creator,
            Options = options.Select((o, i) => new PollOption { Id = $"o{i + 1}", Text = o }).ToList()
        };

    /// <summary>
    /// The caller supplies the kind, unlike SendMediaAsync, which derives it from the content type;
    /// there is no channel admin check here.
    /// </summary>
    public Task SendAttachmentAsync(string chatId, Attachment attachment, MessageKind kind)
    {
        var chat = GetChat(chatId);
        if (chat is null) return Task.CompletedTask;
        var msg = new Message { Id = NewId("m"), ChatId = chatId, SenderId = MeId, Kind = kind,
            Attachment = attachment, Status = MessageStatus.Sending, SentAt = DateTimeOffset.Now };
        List(chatId).Add(msg);
        Notify();
        _ = SimulateDeliveryAsync(chat, msg, allowReply: false);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Timeline from the call: Sent at about 300 ms, Delivered at 1 s. For a direct chat whose peer
    /// is not offline, the message turns Read at 2.5 s, and a reply-enabled send then shows typing
    /// from about 3.1 s to 5.1 s before the reply arrives. Group and channel messages stop at
    /// Delivered.
    /// </summary>
    private async Task SimulateDeliveryAsync(Chat chat, Message m, bool allowReply = true)
    {
        try
        {
            await Task.Delay(300);
            m.Status = MessageStatus.Sent; Notify();
            await Task.Delay(700);
            m.Status = MessageStatus.Delivered; Notify();

            // Only direct chats have a peer; groups and channels get null here and end the
            // simulation after delivery.
            var peer = chat.Kind == ChatKind.Direct && chat.PeerId is not null ? GetUser(chat.PeerId) : null;
            // Away and do-not-disturb peers still count as present; only Offline prevents the read
            // receipt.
            if (peer is null || peer.Presence == Presence.Offline) return;

            await Task.Delay(1500);
            m.Status = MessageStatus.Read; Notify();

            // A message deleted while waiting also gets no reply.
            if (!allowReply || m.Deleted) return;
            await Task.Delay(600);
            // The typing flag and the Typing event go together: IsTyping reads the flag, while the
            // event pushes the peer id to listeners.
            _typing.Add(chat.Id);
            Typing?.Invoke(chat.Id, peer.Id);
            Notify();
            await Task.Delay(2000);
            _typing.Remove(chat.Id);

            var reply = new Message
            {
                Id = NewId("m"), ChatId = chat.Id, SenderId = peer.Id,
                Text = AutoReplies[_rnd.Next(AutoReplies.Length)], SentAt = DateTimeOffset.Now
            };
            List(chat.Id).Add(reply);
            // Unread grows only if the user is not viewing this chat at the moment the reply
            // lands.
            if (_ui.ActiveChatId != chat.Id) chat.Unread++;
            Notify();
        }
        catch { /* zakres życia komponentu – ignorowane w demo */ }
    }

    /// <summary>
    /// Only MeId's own, non-deleted messages can be edited, and only to non-blank text; the stored
    /// text is trimmed and the message is flagged Edited.
    /// </summary>
    public void EditMessage(string chatId, string messageId, string newText)
    {
        var m = GetMessage(chatId, messageId);
        if (m is null || m.SenderId != MeId || m.Deleted || string.IsNullOrWhiteSpace(newText)) return;
        m.Text = newText.Trim(); m.Edited = true; Notify();
    }

    /// <summary>
    /// Soft delete: the message stays in the list with empty text and no reactions, so replies that
    /// reference its id still find it.
    /// </summary>
    public void DeleteMessage(string chatId, string messageId)
    {
        var m = GetMessage(chatId, messageId);
        if (m is null) return;
        m.Deleted = true; m.Text = ""; m.Reactions.Clear(); Notify();
    }

    /// <summary>
    /// A user holds at most one reaction per message. MeId's existing reaction is removed first,
    /// and its entry is dropped if no users remain. Choosing the same emoji ends there and switches
    /// it off. A different emoji is then added to its matching entry or to a new one. With 👍 from
    /// MeId, toggling ❤️ moves the reaction, while toggling 👍 removes it.
    /// </summary>
    public void ToggleReaction(string chatId, string messageId, string emoji)
    {
        var m = GetMessage(chatId, messageId);
        if (m is null) return;
        var mine = m.Reactions.FirstOrDefault(r => r.UserIds.Contains(MeId));
        if (mine is not null)
        {
            mine.UserIds.Remove(MeId);
            if (mine.UserIds.Count == 0) m.Reactions.Remove(mine);
            if (mine.Emoji == emoji) { Notify(); return; } // cofnięcie
        }
        var r = m.Reactions.FirstOrDefault(x => x.Emoji == emoji);
        if (r is null) m.Reactions.Add(r = new Reaction { Emoji = emoji });
        r.UserIds.Add(MeId);
        Notify();
    }

    public void ToggleStar(string chatId, string messageId)
    {
        var m = GetMessage(chatId, messageId);
        if (m is null) return;
        // Starring only flips a flag on the message; no list of starred messages is kept.
        m.Starred = !m.Starred; Notify();
    }

    /// <summary>
    /// The copy takes kind, text and attachment but not the reply reference, reactions, poll or
    /// album id. It is sent as MeId with Forwarded set and is delivered without a reply. Unknown
    /// sources or targets are ignored.
    /// </summary>
    public void ForwardMessage(string fromChatId, string messageId, string toChatId)
    {
        var src = GetMessage(fromChatId, messageId);
        var to = GetChat(toChatId);
        if (src is null || to is null) return;
        var fwd = new Message
        {
            Id = NewId("m"), ChatId = toChatId, SenderId = MeId, Kind = src.Kind,
            Text = src.Text, Attachment = src.Attachment, Forwarded = true,
            Status = MessageStatus.Sending, SentAt = DateTimeOffset.Now
        };
        List(toChatId).Add(fwd);
        Notify();
        _ = SimulateDeliveryAsync(to, fwd, allowReply: false);
    }

    public void MarkRead(string chatId)
    {
        // Raises Changed only when there was an unread count to clear.
        if (GetChat(chatId) is { Unread: > 0 } c) { c.Unread = 0; Notify(); }
    }

    public void SetDraft(string chatId, string text)
    {
        // Blank drafts are stored as null. No Changed event is raised, so a draft change alone
        // does not refresh the list.
        if (GetChat(chatId) is { } c) c.DraftText = string.IsNullOrWhiteSpace(text) ? null : text;
    }

    // ----- rozmówcy i grupy -----
    public Chat OpenDirect(string userId)
    {
        // Reuses an existing direct chat with this user and unarchives it if needed; in that path
        // no Changed event is raised.
        var existing = _chats.FirstOrDefault(c => c.Kind == ChatKind.Direct && c.PeerId == userId);
        if (existing is not null)
        {
            if (existing.Archived) existing.Archived = false;   // otwórz ukryty czat ponownie
            return existing;
        }

        // An unknown user id throws rather than creating a chat without a peer.
        var peer = GetUser(userId) ?? throw new ArgumentException("Nieznany użytkownik", nameof(userId));
        var chat = new Chat
        {
            Id = NewId("c"), Kind = ChatKind.Direct, Title = peer.DisplayName, PeerId = peer.Id,
            MemberIds = { MeId, peer.Id }, AvatarColor = peer.AvatarColor
        };
        _chats.Add(chat);
        Notify();
        return chat;
    }

    /// <summary>
    /// MeId is set as the only admin and is added first as a member. MeId and duplicates are
    /// removed from the given ids, so [me, x, x] gives the members me, x. A system message records
    /// the creation under the creator's first name.
    /// </summary>
    public Chat CreateGroup(string title, IEnumerable<string> memberIds, string? description = null)
    {
        var chat = new Chat
        {
            Id = NewId("c"), Kind = ChatKind.Group, Title = title.Trim(),
            Description = description, AvatarColor = Palette[_rnd.Next(Palette.Length)],
            AdminIds = { MeId }
        };
        chat.MemberIds.Add(MeId);
        chat.MemberIds.AddRange(memberIds.Where(id => id != MeId).Distinct());
        _chats.Add(chat);
        System(chat.Id, $"{MeName} utworzył(a) grupę „{chat.Title}”");
        Notify();
        return chat;
    }

    /// <summary>
    /// First word of the signed-in user's display name, or the fallback used while nobody is signed
    /// in.
    /// </summary>
    private string MeName => _me?.DisplayName.Split(' ')[0] ?? "Ty";
    /// <summary>
    /// First word of a user's name, with a placeholder for unknown users.
    /// </summary>
    private static string First(SytaraUser? u) => u?.DisplayName.Split(' ')[0] ?? "?";

    /// <summary>
    /// System entries use the sender id "system" and no status. Seeding passes explicit times,
    /// while live calls use the current time. No Changed event is raised, so callers notify
    /// afterwards.
    /// </summary>
    private Message System(string chatId, string text, DateTimeOffset? at = null)
    {
        var m = new Message { Id = NewId("m"), ChatId = chatId, SenderId = "system",
            Kind = MessageKind.System, Text = text, SentAt = at ?? DateTimeOffset.Now };
        List(chatId).Add(m);
        return m;
    }

    public void TogglePin(string chatId)
    {
        if (GetChat(chatId) is not { } c) return;
        // The cap of five counts pins among visible chats (those containing MeId). Over the limit,
        // a toast is requested and nothing changes; unpinning is never blocked.
        if (!c.Pinned && Chats.Count(x => x.Pinned) >= 5)
        {
            ChatList.RequestToast("Możesz przypiąć maksymalnie 5 czatów"); return;
        }
        c.Pinned = !c.Pinned; Notify();
    }

    public void ToggleMute(string chatId)
    { if (GetChat(chatId) is { } c) { c.Muted = !c.Muted; Notify(); } }

    public void ToggleArchive(string chatId)
    {
        if (GetChat(chatId) is not { } c) return;
        c.Archived = !c.Archived;
        // Archiving also unpins, which frees a slot under the five-pin cap.
        if (c.Archived) c.Pinned = false;
        Notify();
    }

    public void AddMembers(string chatId, IEnumerable<string> userIds)
    {
        // Direct chats are excluded, so membership changes apply only to groups and channels.
        if (GetChat(chatId) is not { Kind: not ChatKind.Direct } c) return;
        // Ids already present or repeated in the input are added once, each with its own system
        // note; Changed fires once at the end even if nothing was added.
        foreach (var id in userIds.Distinct().Where(id => !c.MemberIds.Contains(id)))
        {
            c.MemberIds.Add(id);
            System(chatId, $"{MeName} dodał(a): {First(GetUser(id))}");
        }
        Notify();
    }

    public void RemoveMember(string chatId, string userId)
    {
        if (GetChat(chatId) is not { Kind: not ChatKind.Direct } c) return;
        // Removing a non-member returns early, with no system message and no event.
        if (!c.MemberIds.Remove(userId)) return;
        // Admin rights go with membership, so a removed admin who is added back later comes back
        // as a plain member.
        c.AdminIds.Remove(userId);
        System(chatId, $"{MeName} usunął(ęła): {First(GetUser(userId))}");
        Notify();
    }

    public void LeaveChat(string chatId)
    {
        if (GetChat(chatId) is not { } c) return;
        // Leaving a direct chat deletes the chat together with its message history.
        if (c.Kind == ChatKind.Direct) { _chats.Remove(c); _messages.Remove(chatId); }
        else
        {
            // In a group the note is written before MeId is removed; afterwards Chats no longer
            // lists the chat, because it filters by membership.
            System(chatId, $"{MeName} opuścił(a) grupę");
            c.MemberIds.Remove(MeId);
            c.AdminIds.Remove(MeId);
        }
        // Close the chat if it is the one on screen, so the UI doesn't show a chat the user has
        // left.
        if (_ui.ActiveChatId == chatId) _ui.OpenChat(null);
        Notify();
    }

    // ----- administracja -----
    public SytaraUser CreateUser(string phone, string displayName, string? department,
        string? jobTitle, UserRole role)
    {
        // Format and name are validated before the phones are compared in normalized form, so two
        // spellings of one number count as duplicates; failures throw rather than return.
        if (!Format.IsValidPlPhone(phone)) throw new ArgumentException("Nieprawidłowy numer telefonu", nameof(phone));
        if (string.IsNullOrWhiteSpace(displayName)) throw new ArgumentException("Podaj imię i nazwisko", nameof(displayName));
        var norm = Format.NormalizePhone(phone);
        if (_users.Any(u => Format.NormalizePhone(u.Phone) == norm))
            throw new InvalidOperationException("Użytkownik z tym numerem już istnieje");

        // Blank department or job title become null, and LastSeen starts 30 days in the past.
        var user = new SytaraUser
        {
            Id = NewId("u"), Phone = norm, DisplayName = displayName.Trim(),
            Department = string.IsNullOrWhiteSpace(department) ? null : department,
            JobTitle = string.IsNullOrWhiteSpace(jobTitle) ? null : jobTitle,
            Role = role, AvatarColor = Palette[_users.Count % Palette.Length],
            LastSeen = DateTimeOffset.Now.AddDays(-30)
        };
        _users.Add(user);
        Notify();
        return user;
    }

    /// <summary>
    /// If a different object with the same id is passed, it replaces the stored one. The titles of
    /// direct chats with that user are refreshed, and unknown ids are ignored.
    /// </summary>
    public void UpdateUser(SytaraUser user)
    {
        var i = _users.FindIndex(u => u.Id == user.Id);
        if (i < 0) return;
        if (!ReferenceEquals(_users[i], user)) _users[i] = user;
        foreach (var c in _chats.Where(c => c.Kind == ChatKind.Direct && c.PeerId == user.Id))
            c.Title = user.DisplayName;
        Notify();
    }

    /// <summary>
    /// Deactivating forces presence to Offline, which in SimulateDeliveryAsync stops read receipts
    /// and replies for that peer; reactivating leaves presence unchanged.
    /// </summary>
    public void SetUserActive(string userId, bool active)
    {
        if (GetUser(userId) is not { } u) return;
        u.IsActive = active;
        if (!active) u.Presence = Presence.Offline;
        Notify();
    }

    /// <summary>
    /// A blank name keeps the old one; the about text is trimmed, and null becomes empty.
    /// </summary>
    public void UpdateProfile(string displayName, string about)
    {
        if (_me is null) return;
        if (!string.IsNullOrWhiteSpace(displayName)) _me.DisplayName = displayName.Trim();
        _me.About = about?.Trim() ?? "";
        Notify();
    }

    // ============ dane demo ============
    private SytaraUser U(string id, string name, string phone, string? dept, string? title,
        Presence p, UserRole role = UserRole.Employee, int lastSeenMin = 30,
        string? about = null, bool teams = false)
    {
        // The colour uses the current user count, so the n-th seeded user (counting from 0) gets
        // Palette[n % 10]; LastSeen is lastSeenMin minutes before now.
        var u = new SytaraUser
        {
            Id = id, DisplayName = name, Phone = phone, Department = dept, JobTitle = title,
            Presence = p, Role = role, LastSeen = DateTimeOffset.Now.AddMinutes(-lastSeenMin),
            TeamsLinked = teams, AvatarColor = Palette[_users.Count % Palette.Length],
            About = about ?? "Dostępny w SYTARA"
        };
        _users.Add(u);
        return u;
    }

    /// <summary>
    /// Midnight today minus the given days, plus the hour and minute. Times still in the future are
    /// clamped to five minutes ago, so Ago(0, 23, 0) evaluated at 10:00 gives 09:55. Fractional
    /// days would also shift the time of day.
    /// </summary>
    private static DateTimeOffset Ago(double days, int hour, int minute)
    {
        var t = new DateTimeOffset(DateTime.Today.AddDays(-days).AddHours(hour).AddMinutes(minute));
        return t > DateTimeOffset.Now ? DateTimeOffset.Now.AddMinutes(-5) : t;
    }

    /// <summary>
    /// Demo JPEG attachment with a relative URL under demo-media/ and the given pixel size and byte
    /// count.
    /// </summary>
    private static Attachment Media(string file, int w, int h, long size) => new()
    {
        FileName = file, SizeBytes = size, ContentType = "image/jpeg",
        Url = "demo-media/" + file, Width = w, Height = h
    };

    /// <summary>Album = kilka zdjęć wysłanych jako jedna grupa.</summary>
    private void Album(string chatId, string sender, DateTimeOffset at, string? caption,
        params Attachment[] items)
    {
        // Seed-time version of the album layout in SendMediaAsync: one shared id, tick-offset
        // timestamps, the caption on the last photo, all already Read.
        var album = NewId("al");
        for (var i = 0; i < items.Length; i++)
            List(chatId).Add(new Message
            {
                Id = NewId("m"), ChatId = chatId, SenderId = sender, SentAt = at.AddTicks(i),
                Kind = MessageKind.Image, Attachment = items[i], AlbumId = album,
                Text = i == items.Length - 1 ? caption : "", Status = MessageStatus.Read
            });
    }

    private Message Msg(string chatId, string sender, DateTimeOffset at, string text,
        Message? replyTo = null, MessageKind kind = MessageKind.Text, Attachment? att = null,
        MessageStatus? status = null, params (string Emoji, string[] Users)[] reactions)
    {
        // Builds a seeded message with an optional reply, kind, attachment, status and reactions;
        // a null status becomes Read.
        var m = new Message
        {
            Id = NewId("m"), ChatId = chatId, SenderId = sender, SentAt = at, Text = text,
            ReplyToId = replyTo?.Id, Kind = kind, Attachment = att,
            Status = status ?? (sender == MeId ? MessageStatus.Read : MessageStatus.Read)
        };
        // Each tuple becomes one Reaction holding its own copy of the user id list.
        foreach (var (emoji, users) in reactions)
            m.Reactions.Add(new Reaction { Emoji = emoji, UserIds = users.ToList() });
        List(chatId).Add(m);
        return m;
    }

    private Chat Direct(string id, string peerId, int unread = 0)
    {
        // The null-forgiving operator assumes the peer was seeded before this call.
        var peer = GetUser(peerId)!;
        // Seeded direct chat with a fixed id, both members, the peer's colour and CreatedAt set 60
        // days back.
        var c = new Chat
        {
            Id = id, Kind = ChatKind.Direct, Title = peer.DisplayName, PeerId = peerId,
            MemberIds = { MeId, peerId }, AvatarColor = peer.AvatarColor, Unread = unread,
            CreatedAt = DateTimeOffset.Now.AddDays(-60)
        };
        _chats.Add(c);
        return c;
    }

    private Chat Group(string id, ChatKind kind, string title, string? desc, string color,
        string[] members, string[] admins, int unread = 0)
    {
        // Seeded group or channel; CreatedAt 90 days back matters for ordering only while the chat
        // has no messages.
        var c = new Chat
        {
            Id = id, Kind = kind, Title = title, Description = desc, AvatarColor = color,
            Unread = unread, CreatedAt = DateTimeOffset.Now.AddDays(-90)
        };
        c.MemberIds.AddRange(members);
        c.AdminIds.AddRange(admins);
        _chats.Add(c);
        return c;
    }

    private void Seed()
    {
        // Users come first, because Direct reads them and U's palette index depends on the list
        // size. The MeId user starts Offline, and VerifyCodeAsync switches it Online on sign-in.
        // Within each chat, messages are added in time order, so LastMessage returns the newest.
        U(MeId, "Grzegorz Solnovan", "+48600100200", "IT", "Kierownik IT", Presence.Offline, UserRole.Admin,
            about: "Wdrażamy SYTARA 🚀", teams: true);
        var anna = U("u-anna", "Anna Kowalska", "+48601234567", "HR", "HR Business Partner",
            Presence.Online, UserRole.Supervisor, about: "Pytania o urlopy – piszcie śmiało");
        var piotr = U("u-piotr", "Piotr Nowak", "+48602345678", "Produkcja", "Kierownik zmiany A",
            Presence.Online, UserRole.Supervisor);
        var kasia = U("u-kasia", "Katarzyna Wiśniewska", "+48603456789", "Sprzedaż", "Key Account Manager",
            Presence.Away, lastSeenMin: 12);
        var tomek = U("u-tomek", "Tomasz Wójcik", "+48604567890", "IT", "Administrator systemów",
            Presence.Online, about: "Restart naprawia 90% problemów", teams: true);
        var magda = U("u-magda", "Magdalena Kamińska", "+48605678901", "Zarząd", "Dyrektor operacyjna",
            Presence.DoNotDisturb, UserRole.Admin, teams: true);
        var marcin = U("u-marcin", "Marcin Lewandowski", "+48606789012", "Logistyka", "Koordynator logistyki",
            Presence.Online);
        var ola = U("u-ola", "Aleksandra Zielińska", "+48607890123", "Jakość", "Specjalista ds. jakości",
            Presence.Offline, lastSeenMin: 95);
        var jan = U("u-jan", "Jan Szymański", "+48608901234", "Zarząd", "Prezes zarządu",
            Presence.Offline, UserRole.Admin, lastSeenMin: 300);
        var ewa = U("u-ewa", "Ewa Woźniak", "+48609012345", "Sprzedaż", "Dyrektor sprzedaży",
            Presence.Online, UserRole.Supervisor, teams: true);
        var krzys = U("u-krzys", "Krzysztof Dąbrowski", "+48510123456", "Produkcja", "Operator CNC",
            Presence.Offline, lastSeenMin: 1200);
        var monika = U("u-monika", "Monika Kozłowska", "+48511234567", "Logistyka", "Magazynierka",
            Presence.Away, lastSeenMin: 8);
        var pawel = U("u-pawel", "Paweł Jankowski", "+48512345678", "IT", "Programista .NET",
            Presence.Online, teams: true);
        U("u-agata", "Agata Mazur", "+48513456789", "HR", "Specjalista ds. kadr",
            Presence.Offline, lastSeenMin: 40);
        var lukasz = U("u-lukasz", "Łukasz Krawczyk", "+48514567890", "Produkcja", "Technolog",
            Presence.DoNotDisturb);
        var natalia = U("u-natalia", "Natalia Piotrowska", "+48515678901", "Jakość", "Kierownik jakości",
            Presence.Online, UserRole.Supervisor);
        U("u-guest", "Robert Grabowski", "+48516789012", "Sprzedaż", "Konsultant zewnętrzny",
            Presence.Offline, UserRole.Guest, lastSeenMin: 2880);

        // ---- czaty bezpośrednie ----
        var cAnna = Direct("c-anna", anna.Id, unread: 2);
        // Pinned from the start, together with one group, which leaves three of the five pin slots
        // free.
        cAnna.Pinned = true;
        Msg(cAnna.Id, anna.Id, Ago(3, 9, 12), "Cześć Grzegorz, potrzebuję dostępu do SYTARA dla 3 nowych osób od poniedziałku.");
        var p1 = Msg(cAnna.Id, MeId, Ago(3, 9, 20), "Hej! Jasne, podeślij numery telefonów – e-mail nie jest potrzebny.");
        Msg(cAnna.Id, anna.Id, Ago(3, 9, 22), "To świetnie, bo produkcja nie ma maili 😅", p1,
            reactions: ("😂", new[] { MeId }));
        // File message with a name, size and type but no Url.
        Msg(cAnna.Id, anna.Id, Ago(2, 14, 5), "Lista nowych pracowników", kind: MessageKind.File,
            att: new Attachment { FileName = "Nowi_pracownicy_listopad.pdf", SizeBytes = 248_320, ContentType = "application/pdf" });
        Msg(cAnna.Id, MeId, Ago(2, 14, 30), "Dzięki, konta będą gotowe jutro rano.");
        Msg(cAnna.Id, anna.Id, Ago(0, 8, 41), "Wszystko działa, dziękuję! 🙏");
        Msg(cAnna.Id, anna.Id, Ago(0, 8, 42), "A czy możemy zrobić krótkie szkolenie dla kierowników zmian?");

        var cTomek = Direct("c-tomek", tomek.Id);
        var tk1 = Msg(cTomek.Id, tomek.Id, Ago(4, 10, 0), "Serwer plików ma 92% zajętości, trzeba coś z tym zrobić.");
        Msg(cTomek.Id, MeId, Ago(4, 10, 15), "Zrób porządek w archiwum projektów z 2021, resztę przeniesiemy na NAS.", tk1);
        Msg(cTomek.Id, tomek.Id, Ago(4, 16, 2), "Zrobione, zostało 61% 👌", reactions: ("👍", new[] { MeId }));
        Msg(cTomek.Id, tomek.Id, Ago(1, 11, 30), "Zrzut z monitoringu", kind: MessageKind.Image,
            att: Media("grafana_dysk.jpg", 1600, 900, 54_407));
        Msg(cTomek.Id, MeId, Ago(1, 11, 45), "Wygląda dobrze. Ustaw alert na 85%.");
        Msg(cTomek.Id, tomek.Id, Ago(1, 11, 47), "Ok, ustawione.");
        Msg(cTomek.Id, MeId, Ago(0, 9, 5), "Pamiętasz o aktualizacji firewalla w piątek po 18?");
        Msg(cTomek.Id, tomek.Id, Ago(0, 9, 7), "Tak, okno serwisowe zgłoszone w kalendarzu.");

        var cKasia = Direct("c-kasia", kasia.Id, unread: 1);
        Msg(cKasia.Id, kasia.Id, Ago(2, 13, 0), "Klient z Poznania pyta, czy możemy wysłać ofertę przez SYTARA zamiast maila.");
        Msg(cKasia.Id, MeId, Ago(2, 13, 20), "Na razie tylko wewnętrznie, goście w planach na Q1.");
        // Voice message with a duration and a comma-separated waveform string alongside the audio
        // file.
        Msg(cKasia.Id, kasia.Id, Ago(0, 10, 3), "Nagrałam Ci krótkie podsumowanie spotkania", kind: MessageKind.Voice,
            att: new Attachment
                 {
                     FileName = "glosowka-podsumowanie.wav", SizeBytes = 224_044, ContentType = "audio/wav",
                     DurationSeconds = 7, Url = "demo-media/glosowka-podsumowanie.wav",
                     Waveform = "4,10,52,35,4,4,25,52,21,67,27,62,42,4,4,4,21,46,24,4,4,4,5,53,43,68,82,33,56,47,8,4,13,42,20,73,5,4,4,4,46,79,100,4,4,4,4,4"
                 });

        var cMagda = Direct("c-magda", magda.Id);
        Msg(cMagda.Id, magda.Id, Ago(1, 8, 0), "Grzegorz, na zarządzie w czwartek pokażesz status wdrożenia SYTARA?");
        Msg(cMagda.Id, MeId, Ago(1, 8, 10), "Tak, przygotuję 10 minut prezentacji + demo na telefonie.");
        Msg(cMagda.Id, magda.Id, Ago(1, 8, 11), "Idealnie 👍");
        // The explicit Delivered status overrides Msg's Read default.
        Msg(cMagda.Id, MeId, Ago(0, 7, 55), "Prezentacja jest gotowa, wrzucę ją na grupę Zarządu.",
            status: MessageStatus.Delivered);

        var cPiotr = Direct("c-piotr", piotr.Id);
        Msg(cPiotr.Id, piotr.Id, Ago(2, 6, 10), "Tablet na linii 3 znowu się nie łączy z Wi-Fi.");
        Msg(cPiotr.Id, MeId, Ago(2, 6, 40), "Tomek będzie u Ciebie o 7:30.");
        Msg(cPiotr.Id, piotr.Id, Ago(2, 8, 2), "Działa, dzięki chłopaki!");
        Msg(cPiotr.Id, MeId, Ago(1, 15, 0), "Daj znać jak chłopaki na zmianie radzą sobie z aplikacją.");
        Msg(cPiotr.Id, piotr.Id, Ago(1, 15, 30), "Bardzo dobrze, szybciej niż WhatsApp, a wszystko firmowe w jednym miejscu.");

        var cMarcin = Direct("c-marcin", marcin.Id);
        // Muting only sets the flag; the simulated replies and unread counting in this class don't
        // read it.
        cMarcin.Muted = true;
        Msg(cMarcin.Id, marcin.Id, Ago(3, 12, 0), "Dostawa od Stalmetu przesunięta na środę.");
        Msg(cMarcin.Id, MeId, Ago(3, 12, 5), "Ok, przekażę produkcji.");
        Msg(cMarcin.Id, marcin.Id, Ago(1, 7, 30), "Auto już na rampie nr 2.");

        var cOla = Direct("c-ola", ola.Id);
        // Archived from the start; OpenDirect with this peer would unarchive it.
        cOla.Archived = true;
        Msg(cOla.Id, ola.Id, Ago(5, 10, 0), "Czy możesz dodać mi uprawnienia do folderu Audyty?");
        Msg(cOla.Id, MeId, Ago(5, 10, 30), "Dodane ✅");
        Msg(cOla.Id, ola.Id, Ago(5, 10, 31), "Dziękuję!");

        var cPawel = Direct("c-pawel", pawel.Id);
        Msg(cPawel.Id, pawel.Id, Ago(0, 11, 0), "Integracja z Teams: webhook działa na testowym tenancie 🎉");
        var pw1 = Msg(cPawel.Id, MeId, Ago(0, 11, 4), "Super! A synchronizacja statusów?");
        Msg(cPawel.Id, pawel.Id, Ago(0, 11, 6), "Obecność w obie strony, opóźnienie ok. 5 sekund.", pw1);
        Msg(cPawel.Id, MeId, Ago(0, 11, 10), "Świetna robota, pokażemy to na pilocie.");

        // ---- grupy ----
        var gIt = Group("c-it", ChatKind.Group, "Zespół IT", "Sprawy bieżące działu IT", "#7A9CC6",
            [MeId, tomek.Id, pawel.Id], [MeId], unread: 3);
        // The second pinned chat.
        gIt.Pinned = true;
        System(gIt.Id, "Grzegorz utworzył(a) grupę „Zespół IT”", Ago(5, 8, 0));
        System(gIt.Id, "Grzegorz dodał(a): Paweł", Ago(5, 8, 1));
        var gi1 = Msg(gIt.Id, tomek.Id, Ago(4, 9, 0), "Dzień dobry, dziś wymieniamy UPS w serwerowni o 15:00.");
        Msg(gIt.Id, pawel.Id, Ago(4, 9, 3), "Będzie przerwa w dostępie do ERP?", gi1);
        Msg(gIt.Id, tomek.Id, Ago(4, 9, 5), "Max 10 minut, uprzedziłem działy.");
        Msg(gIt.Id, MeId, Ago(4, 9, 10), "Dzięki Tomek 👍", reactions: ("❤️", new[] { tomek.Id }));
        Msg(gIt.Id, pawel.Id, Ago(2, 10, 0), "Wrzucam specyfikację API dla aplikacji mobilnej", kind: MessageKind.File,
            att: new Attachment { FileName = "SYTARA_API_v0.3.pdf", SizeBytes = 1_840_000, ContentType = "application/pdf" });
        Msg(gIt.Id, MeId, Ago(2, 10, 20), "Przejrzę dziś po południu.");
        Msg(gIt.Id, tomek.Id, Ago(0, 9, 30), "Licencje antywirusa wygasają za 14 dni.");
        Msg(gIt.Id, pawel.Id, Ago(0, 9, 35), "Zamówienie poszło? ");
        Msg(gIt.Id, tomek.Id, Ago(0, 9, 36), "Czekam na akceptację budżetu.");
        // The poll message is created through Msg and gets its Poll attached afterwards.
        var gPoll = Msg(gIt.Id, MeId, Ago(0, 10, 0), "Kiedy robimy wdrożenie SYTARA na produkcji?",
            kind: MessageKind.Poll);
        gPoll.Poll = NewPoll("Kiedy robimy wdrożenie SYTARA na produkcji?", multiple: false, MeId,
            "W najbliższy poniedziałek", "Za tydzień, po testach UAT", "Na początku przyszłego miesiąca",
            "Po szkoleniu kierowników zmian");
        // Votes are written straight into the option lists, with two voters on the second option
        // and MeId on the first, bypassing the checks in VotePollAsync.
        gPoll.Poll.Options[1].VoterIds.AddRange([tomek.Id, pawel.Id]);
        gPoll.Poll.Options[0].VoterIds.Add(MeId);

        var gProd = Group("c-prod", ChatKind.Group, "Produkcja – zmiana A", "Komunikacja zmiany porannej 6:00–14:00",
            "#6FA8A0", [MeId, piotr.Id, krzys.Id, lukasz.Id, natalia.Id], [piotr.Id], unread: 5);
        System(gProd.Id, "Piotr utworzył(a) grupę „Produkcja – zmiana A”", Ago(5, 6, 0));
        System(gProd.Id, "Piotr dodał(a): Grzegorz", Ago(5, 6, 1));
        Msg(gProd.Id, piotr.Id, Ago(3, 6, 5), "Dzień dobry wszystkim. Dziś priorytet: zlecenie 4471 dla Volvo.");
        var pr1 = Msg(gProd.Id, krzys.Id, Ago(3, 6, 30), "CNC 2 wymaga kalibracji, robię po pierwszej serii.");
        Msg(gProd.Id, lukasz.Id, Ago(3, 6, 35), "Ok, zaktualizuję kartę technologiczną.", pr1);
        Msg(gProd.Id, natalia.Id, Ago(2, 9, 10), "Partia 4471/2 przeszła kontrolę bez uwag ✅",
            reactions: ("👏", new[] { piotr.Id, krzys.Id }));
        Msg(gProd.Id, piotr.Id, Ago(1, 13, 0), "Jutro BHP na hali o 6:15, obecność obowiązkowa.");
        Msg(gProd.Id, krzys.Id, Ago(0, 6, 20), "Brakuje płytek skrawających VBMT, zgłoszone do magazynu.");
        Msg(gProd.Id, lukasz.Id, Ago(0, 7, 0), "Nowa instrukcja dla linii 3 jest w zakładce Pliki.");
        Msg(gProd.Id, piotr.Id, Ago(0, 8, 15), "Plan na dziś zrealizowany w 60%, dobra robota!");
        Msg(gProd.Id, natalia.Id, Ago(0, 9, 0), "Proszę o zdjęcia z kontroli wizualnej do 12:00.");
        Msg(gProd.Id, krzys.Id, Ago(0, 9, 40), "Raport zmiany A – podsumowanie", kind: MessageKind.Image,
            att: Media("raport-zmiany-a.jpg", 1280, 960, 51_728));
        // Four-photo album with the caption on the last photo, added through Album rather than
        // Msg.
        Album(gProd.Id, piotr.Id, Ago(0, 10, 5), "Stan magazynu – hala 2",
            Media("magazyn-hala2-1.jpg", 1200, 900, 36_519), Media("magazyn-hala2-2.jpg", 900, 1200, 39_198),
            Media("magazyn-hala2-3.jpg", 1200, 900, 37_083), Media("magazyn-hala2-4.jpg", 1200, 1200, 50_953));
        // Image sent with an empty caption.
        Msg(gProd.Id, lukasz.Id, Ago(0, 10, 20), "", kind: MessageKind.Image,
            att: Media("linia-pakujaca.jpg", 900, 1400, 47_562));

        var gBoard = Group("c-zarzad", ChatKind.Group, "Zarząd", "Poufne – tylko członkowie zarządu i zaproszeni",
            "#8E9FD1", [MeId, magda.Id, jan.Id, ewa.Id], [jan.Id, magda.Id], unread: 0);
        System(gBoard.Id, "Jan utworzył(a) grupę „Zarząd”", Ago(5, 7, 0));
        Msg(gBoard.Id, jan.Id, Ago(4, 18, 0), "Proszę o wyniki sprzedaży za październik przed czwartkiem.");
        Msg(gBoard.Id, ewa.Id, Ago(4, 18, 20), "Będą jutro do 12. Wzrost 8% r/r 📈",
            reactions: ("🔥", new[] { jan.Id, magda.Id }));
        Msg(gBoard.Id, magda.Id, Ago(2, 8, 0), "Grzegorz przedstawi status SYTARA – 10 minut.");
        Msg(gBoard.Id, MeId, Ago(2, 8, 5), "Potwierdzam.");
        Msg(gBoard.Id, jan.Id, Ago(1, 17, 40), "Dziękuję za dzisiejsze spotkanie, decyzja o pełnym wdrożeniu od stycznia.");

        var gLog = Group("c-log", ChatKind.Group, "Logistyka & magazyn", "Dostawy, wysyłki i stany magazynowe",
            "#7FB2C9", [MeId, marcin.Id, monika.Id, piotr.Id], [marcin.Id], unread: 0);
        // Muted group; the flag is stored only.
        gLog.Muted = true;
        Msg(gLog.Id, marcin.Id, Ago(3, 7, 0), "Dziś 4 wysyłki: Volvo, Scania, MAN i Solaris.");
        Msg(gLog.Id, monika.Id, Ago(3, 7, 10), "Palety dla Volvo gotowe na rampie 1.");
        System(gLog.Id, "Marcin dodał(a): Piotr", Ago(2, 9, 0));
        Msg(gLog.Id, piotr.Id, Ago(2, 9, 5), "Dzięki, będę zgłaszał zapotrzebowanie tutaj.");
        Msg(gLog.Id, monika.Id, Ago(0, 6, 45), "Płytki VBMT będą jutro, kurier potwierdził.");

        var gTeams = Group("c-teams", ChatKind.Group, "Integracja Teams – pilot",
            "Pilotaż integracji SYTARA z Microsoft Teams", "#B89BD9",
            [MeId, pawel.Id, tomek.Id, ewa.Id, magda.Id], [MeId, pawel.Id], unread: 0);
        System(gTeams.Id, "Grzegorz utworzył(a) grupę „Integracja Teams – pilot”", Ago(4, 12, 0));
        Msg(gTeams.Id, MeId, Ago(4, 12, 5), "Cel pilota: wiadomości i obecność widoczne w obu aplikacjach. Termin – koniec miesiąca.");
        Msg(gTeams.Id, ewa.Id, Ago(4, 12, 30), "Sprzedaż chętnie przetestuje, i tak siedzimy w Teams z klientami.");
        Msg(gTeams.Id, pawel.Id, Ago(1, 15, 0), "Pierwsza wersja konektora działa na tenancie testowym.");
        Msg(gTeams.Id, magda.Id, Ago(1, 15, 20), "Świetnie! Kiedy możemy włączyć dla zarządu?");
        Msg(gTeams.Id, MeId, Ago(1, 15, 25), "Proponuję od przyszłego poniedziałku.");

        // ---- kanał (tylko admini publikują) ----
        var channel = Group("c-ann", ChatKind.Channel, "📢 Ogłoszenia firmowe",
            "Oficjalne komunikaty firmy. Publikują wyłącznie administratorzy.", "#8FB9A8",
            _users.Select(u => u.Id).ToArray(), [MeId, magda.Id, jan.Id], unread: 1);
        // The channel's members are every user seeded up to this point, so users added later
        // through CreateUser are not members.
        Msg(channel.Id, jan.Id, Ago(5, 9, 0),
            "Szanowni Państwo, od dziś oficjalnym komunikatorem firmy jest SYTARA. Logowanie numerem telefonu służbowego.",
            reactions: ("👍", new[] { anna.Id, piotr.Id, tomek.Id, ewa.Id }));
        Msg(channel.Id, magda.Id, Ago(3, 10, 0), "Przypominamy: wigilia firmowa 19 grudnia, hala B, godz. 15:00 🎄",
            reactions: ("🎉", new[] { anna.Id, kasia.Id, marcin.Id }));
        Msg(channel.Id, MeId, Ago(1, 9, 0), "Prace serwisowe: w piątek 18:00–20:00 możliwe krótkie przerwy w dostępie do systemów.");
        Msg(channel.Id, magda.Id, Ago(0, 8, 0), "Gratulujemy zmianie A rekordowej wydajności w listopadzie! 👏");
    }

    /// <summary>
    /// Pool of reply texts used by SimulateDeliveryAsync, indexed with the fixed-seed Random.
    /// </summary>
    private static readonly string[] AutoReplies =
        ["Jasne, dzięki!", "Ok, zaraz sprawdzę 👍", "Dobrze, wracam do Ciebie za chwilę.",
         "Super, tak zróbmy.", "Przyjąłem.", "Dzięki za info!", "Zgoda 🙂",
         "Daj mi 10 minut, jestem na spotkaniu.", "Brzmi dobrze!", "Potwierdzam."];
}
