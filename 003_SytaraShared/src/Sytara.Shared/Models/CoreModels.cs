/*
 * Plain data types for users, chats, messages and their payloads, companies, invites, calls,
 * auto-replies, activity and search results, with no behaviour beyond default values. Objects
 * refer to one another by string ids such as chat, sender, member and voter ids, except that a
 * message embeds its attachment, poll, event, contact card and reactions, a poll embeds its
 * options and a user embeds an optional work schedule. Properties marked init can be given only in
 * an object initializer, so they are fixed once the object is built, while set properties can
 * change afterwards. Every list and the Responses dictionary start empty rather than null, apart
 * from the nullable Mentions.
 */
namespace Sytara.Shared;

/// <summary>Użytkownik organizacji.</summary>
public sealed class SytaraUser
{
    /// <summary>
    /// Id, Phone, Username, the company and avatar fields, MicrosoftUpn, HasPassword and
    /// TeamsLinked are init-only; name, profile text, contact details, role, presence and the
    /// remaining flags stay writable after creation.
    /// </summary>
    public string Id { get; init; } = "";
    public string DisplayName { get; set; } = "";
    public string Phone { get; init; } = "";
    public string About { get; set; } = "";
    public string? Email { get; set; }
    public string? Username { get; init; }
    public string? Department { get; set; }
    public string? JobTitle { get; set; }
    public string? CompanyId { get; init; }
    public string? CompanyName { get; init; }
    /// <summary>
    /// The same hex colour default as Chat and Company, kept when the initializer gives no colour.
    /// </summary>
    public string AvatarColor { get; init; } = "#5b6cff";
    public string? AvatarUrl { get; init; }
    public string? MicrosoftUpn { get; init; }
    public UserRole Role { get; set; } = UserRole.Employee;
    public Presence Presence { get; set; } = Presence.Offline;
    /// <summary>
    /// Has no initializer, so it holds the minimum DateTimeOffset value until assigned.
    /// </summary>
    public DateTimeOffset LastSeen { get; set; }
    /// <summary>
    /// IsActive and IsWorkingNow start true; the other flags start false.
    /// </summary>
    public bool IsActive { get; set; } = true;
    public bool HasLoggedIn { get; set; }
    public bool HasPassword { get; init; }
    public bool IsWorkingNow { get; set; } = true;
    public bool NotifyOutsideWork { get; set; }
    public bool TeamsLinked { get; init; }

    /// <summary>Sposoby logowania: "microsoft", "password".</summary>
    public List<string> AuthProviders { get; init; } = [];

    /// <summary>
    /// Null means no schedule is attached; WorkSchedule.Default() builds a disabled
    /// Monday-to-Friday one.
    /// </summary>
    public WorkSchedule? WorkSchedule { get; set; }
}

/// <summary>Czat: rozmowa 1:1, grupa albo kanał – widziany oczami bieżącego użytkownika.</summary>
public sealed class Chat
{
    public string Id { get; init; } = "";
    public string Title { get; set; } = "";
    public ChatKind Kind { get; init; }
    public string? Description { get; set; }
    public string? PeerId { get; init; }
    public string? CompanyId { get; init; }
    public string AvatarColor { get; init; } = "#5b6cff";
    public string? AvatarUrl { get; set; }
    public string? DraftText { get; set; }
    /// <summary>
    /// These id lists are init-only, so the list object cannot be replaced but its items can still
    /// be added or removed; ListIds alone can be reassigned as a whole.
    /// </summary>
    public List<string> MemberIds { get; init; } = [];
    public List<string> AdminIds { get; init; } = [];
    public List<string> ListIds { get; set; } = [];
    public List<string> DisappearExemptUserIds { get; init; } = [];
    /// <summary>
    /// Unread is a count, stored apart from the MarkedUnread flag; neither is derived from the
    /// other here.
    /// </summary>
    public int Unread { get; set; }
    public bool MarkedUnread { get; set; }
    public bool Pinned { get; set; }
    public bool Archived { get; set; }
    public bool Favourite { get; set; }
    public bool Muted { get; set; }
    /// <summary>
    /// Stored beside Muted; the class does not compute one from the other.
    /// </summary>
    public DateTimeOffset? MutedUntil { get; set; }
    public DateTimeOffset CreatedAt { get; init; }

    /// <summary>Od kiedy użytkownik widzi historię czatu.</summary>
    public DateTimeOffset? HistoryFrom { get; init; }

    /// <summary>
    /// Calls, video, adding members and sending default to allowed; admin-only info editing, invite
    /// links and member approval default to off.
    /// </summary>
    public bool CallsEnabled { get; init; } = true;
    public bool VideoEnabled { get; init; } = true;
    public bool MembersCanAddOthers { get; init; } = true;
    public bool OnlyAdminsCanEditInfo { get; init; }
    public bool MembersCanSend { get; init; } = true;
    public bool MembersCanInviteLink { get; init; }
    public bool ApproveNewMembers { get; init; }

    /// <summary>Czas znikania wiadomości w sekundach (0 = wyłączone).</summary>
    public int DisappearSeconds { get; init; }
}

/// <summary>Wiadomość w czacie.</summary>
public sealed class Message
{
    public string Id { get; init; } = "";
    public string ChatId { get; init; } = "";
    public string SenderId { get; init; } = "";
    /// <summary>
    /// Text, Status, Poll and the Edited, Deleted and Starred flags are the only settable parts;
    /// everything else is fixed when the message is built.
    /// </summary>
    public string Text { get; set; } = "";
    public MessageKind Kind { get; init; }
    public string? ReplyToId { get; init; }
    public string? AlbumId { get; init; }
    public MessageStatus Status { get; set; }
    public DateTimeOffset SentAt { get; init; }
    /// <summary>
    /// Null when the message has no expiry time.
    /// </summary>
    public DateTimeOffset? ExpiresAt { get; init; }
    public bool Edited { get; set; }
    public bool Deleted { get; set; }
    public bool Starred { get; set; }
    public bool Forwarded { get; init; }
    public bool Disappearing { get; init; }
    public bool IsAutoReply { get; init; }
    public bool NoPreview { get; init; }
    /// <summary>
    /// Each payload stays null when the message carries nothing of that type.
    /// </summary>
    public Attachment? Attachment { get; init; }
    public Poll? Poll { get; set; }
    public EventInfo? Event { get; init; }
    public ContactCardInfo? Contact { get; init; }
    /// <summary>
    /// One Reaction per emoji, each with its own list of user ids.
    /// </summary>
    public List<Reaction> Reactions { get; init; } = [];

    /// <summary>Oznaczeni użytkownicy (id albo "*" = wszyscy).</summary>
    public List<string>? Mentions { get; init; }
}

public sealed class Reaction
{
    public string Emoji { get; init; } = "";
    public List<string> UserIds { get; init; } = [];
}

/// <summary>Załącznik: plik, obraz, wideo albo nagranie.</summary>
public sealed class Attachment
{
    public string FileName { get; init; } = "";
    public string ContentType { get; init; } = "";
    public string Url { get; init; } = "";
    /// <summary>
    /// A long, so sizes above 2 GiB still fit.
    /// </summary>
    public long SizeBytes { get; init; }
    public string? ThumbnailUrl { get; init; }
    /// <summary>
    /// Width, height and duration are nullable for files where they do not apply.
    /// </summary>
    public int? Width { get; init; }
    public int? Height { get; init; }
    public int? DurationSeconds { get; init; }

    /// <summary>Przebieg nagrania: poziomy oddzielone przecinkami ("4,10,52,…").</summary>
    public string? Waveform { get; init; }
}

public sealed class Poll
{
    public string Question { get; init; } = "";
    public string CreatorId { get; init; } = "";
    public bool MultipleAnswers { get; init; }
    /// <summary>
    /// Closed can be set later while the question, options and answer mode are init-only; an
    /// option's VoterIds list can still change in place.
    /// </summary>
    public bool Closed { get; set; }
    public List<PollOption> Options { get; init; } = [];
}

public sealed class PollOption
{
    public string Id { get; init; } = "";
    public string Text { get; init; } = "";
    public List<string> VoterIds { get; init; } = [];
}

/// <summary>Wydarzenie w czacie (czas w UTC).</summary>
public sealed class EventInfo
{
    public string Title { get; init; } = "";
    public string? Description { get; init; }
    public string? Location { get; init; }
    public DateTimeOffset Start { get; init; }
    public DateTimeOffset End { get; init; }
    public int ReminderMinutes { get; init; }
    public bool AddToOutlook { get; init; }

    /// <summary>Odpowiedzi: id użytkownika → odpowiedź.</summary>
    public Dictionary<string, string> Responses { get; init; } = [];
}

/// <summary>Wizytówka kontaktu wysłana w wiadomości.</summary>
public sealed class ContactCardInfo
{
    /// <summary>
    /// Null for a card not tied to a user record; DisplayName is the only non-nullable field.
    /// </summary>
    public string? UserId { get; init; }
    public string DisplayName { get; init; } = "";
    public string? Phone { get; init; }
    public string? Email { get; init; }
    public string? JobTitle { get; init; }
    public string? Department { get; init; }
    public string? CompanyName { get; init; }
    public string? AvatarUrl { get; init; }
    public string? AvatarColor { get; init; }
}

/// <summary>Lista (etykieta) czatów użytkownika.</summary>
public sealed class ChatFolder
{
    public string Id { get; init; } = "";
    public string Name { get; set; } = "";
    public string? Emoji { get; set; }
    public string? Color { get; set; }
    /// <summary>
    /// Settable, unlike Chat.MemberIds, so the whole id list can be replaced.
    /// </summary>
    public List<string> ChatIds { get; set; } = [];
}

/// <summary>Spółka w organizacji.</summary>
public sealed class Company
{
    public string Id { get; init; } = "";
    public string Name { get; set; } = "";
    public string Color { get; set; } = "#5b6cff";
    public string? ShortName { get; set; }
    public string? Domain { get; set; }
    public string? EntraTenantId { get; set; }
    public bool IsActive { get; set; } = true;
    /// <summary>
    /// The counts are init-only, fixed once built, unlike the editable name and settings.
    /// </summary>
    public int UserCount { get; init; }
    public int ChatCount { get; init; }
}

/// <summary>Szybka odpowiedź: skrót rozwijany w treść.</summary>
public sealed class QuickReply
{
    public string Id { get; init; } = "";
    public string Shortcut { get; init; } = "";
    public string Text { get; init; } = "";
}

/// <summary>Połączenie audio/wideo.</summary>
public sealed class CallInfo
{
    public string Id { get; init; } = "";
    public string ChatId { get; init; } = "";
    public string CallerId { get; init; } = "";
    public bool IsVideo { get; init; }
    public CallState State { get; init; }
    public DateTimeOffset StartedAt { get; init; }
    /// <summary>
    /// Null while no end time is recorded.
    /// </summary>
    public DateTimeOffset? EndedAt { get; init; }
    public List<string> ParticipantIds { get; init; } = [];
}

/// <summary>Zaproszenie do organizacji.</summary>
public sealed class Invite
{
    public string Id { get; init; } = "";
    public string Token { get; init; } = "";
    public string CreatedBy { get; init; } = "";
    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset? ExpiresAt { get; init; }

    /// <summary>Limit użyć (0 = bez limitu).</summary>
    public int MaxUses { get; init; }

    public int Uses { get; init; }
    public bool Revoked { get; init; }
    /// <summary>
    /// Defaults to Employee, the same default as SytaraUser.Role.
    /// </summary>
    public UserRole DefaultRole { get; init; } = UserRole.Employee;
    public string DefaultDepartment { get; init; } = "";
    public List<string> GroupIds { get; init; } = [];
}

/// <summary>Autoodpowiedź (nieobecność).</summary>
public sealed class AutoReplySettings
{
    public bool Enabled { get; set; }
    public string Text { get; set; } = "";
    /// <summary>
    /// Enum properties without an initializer hold the enum's zero value until set.
    /// </summary>
    public AutoReplySchedule Schedule { get; set; }
    public AutoReplyAudience Audience { get; set; }
    public DateTimeOffset? From { get; set; }
    public DateTimeOffset? Until { get; set; }
    public int CooldownHours { get; set; }
    public List<string> UserIds { get; set; } = [];
}

/// <summary>Pozycja centrum aktywności: reakcja, wzmianka, odpowiedź.</summary>
public sealed class ActivityItem
{
    public string Id { get; init; } = "";
    public string ChatId { get; init; } = "";
    public string ActorId { get; init; } = "";
    public string? MessageId { get; init; }
    public string? Emoji { get; init; }
    public string? ActorName { get; init; }
    public string? ChatTitle { get; init; }
    public string? Preview { get; init; }
    public Contracts.ActivityType Type { get; init; }
    public ChatKind ChatKind { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
    /// <summary>
    /// The only settable property, so an item can be marked read after creation.
    /// </summary>
    public bool IsRead { get; set; }
}

/// <summary>Potwierdzenia odczytu: ustawienie użytkownika i czy organizacja je wymusza.</summary>
public sealed record ReadReceiptsSetting(bool Enabled, bool Enforced);

/// <summary>Wynik wyszukiwania wiadomości.</summary>
public sealed class SearchHit
{
    public string ChatId { get; init; } = "";
    public string MessageId { get; init; } = "";
    public string Snippet { get; init; } = "";
    public string? SenderId { get; init; }
    public DateTimeOffset SentAt { get; init; }
}

/// <summary>Kto przeczytał, komu doręczono, kto jeszcze czeka.</summary>
public sealed record MessageReceipts
{
    /// <summary>
    /// As a record it compares by value, but the lists inside compare by reference, not by their
    /// items.
    /// </summary>
    public string MessageId { get; init; } = "";
    public List<Contracts.ReceiptEntry> ReadBy { get; init; } = [];
    public List<Contracts.ReceiptEntry> DeliveredTo { get; init; } = [];
    public List<string> Pending { get; init; } = [];
    public bool ReceiptsHidden { get; init; }
}

/// <summary>Liczniki galerii czatu.</summary>
public sealed record MediaCounts(int Media, int Docs, int Links, DateTimeOffset? VisibleFrom);
