using System.Collections.Generic;
using System.Threading.Tasks;
using System;
using System.Text.Json;

namespace Sytara.Shared.Contracts;

/// <summary>Metody wywoływane przez serwer na klientach podłączonych do huba.</summary>
public interface IChatHubClient
{
    /// <summary>
    /// Method names and parameter lists form the wire contract with clients, so renames must land
    /// on both sides.
    /// </summary>
    Task MessageUpserted(Message message);
    Task MessageStatusChanged(string chatId, string messageId, MessageStatus status);
    Task ChatUpserted(Chat chat);
    Task ChatRemoved(string chatId);
    Task UserUpserted(SytaraUser user);
    /// <summary>
    /// Carries lastSeen with the presence so both change in one event.
    /// </summary>
    Task PresenceChanged(string userId, Presence presence, System.DateTimeOffset lastSeen);
    Task Typing(string chatId, string userId);

    /// <summary>Co dokładnie robi dany użytkownik — „pisze", „nagrywa".</summary>
    Task TypingKind(string chatId, string userId, string kind);

    /// <summary>Zmieniły się potwierdzenia odczytania w czacie.</summary>
    Task ReceiptsChanged(string chatId);

    /// <summary>Foldery czatów zmieniły się — odśwież listy.</summary>
    Task ListsChanged(System.Collections.Generic.List<ChatFolder> lists);
    Task IncomingCall(CallInfo call);
    Task CallUpdated(CallInfo call);
    /// <summary>
    /// Type and payload are untyped strings; both ends must agree on their format.
    /// </summary>
    Task Signal(string callId, string fromUserId, string type, string payload);
    Task ChatCleared(string chatId);

    /// <summary>Serwer unieważnił tę sesję.</summary>
    Task SessionRevoked(string reason);

    Task PinsChanged(string chatId, System.Collections.Generic.List<PinInfo> pins);

    Task CompaniesChanged(System.Collections.Generic.List<Company> companies);

    /// <summary>Na oś czasu doszło wydarzenie dotyczące tego użytkownika.</summary>
    Task ActivityAdded(ActivityItem item);

    /// <summary>Zmieniła się liczba nieprzeczytanych powiadomień.</summary>
    Task ActivityCountChanged(int unread);

    /// <summary>Wiadomości zniknęły, bo minął ich czas życia — klienci czyszczą je u siebie.</summary>
    Task ChatMessagesExpired(string chatId, System.Collections.Generic.List<string> messageIds);

    /// <summary>Zmieniła się liczba oczekujących próśb o dołączenie.</summary>
    Task JoinRequestsChanged(string chatId, int pending);
}

/// <summary>Metody wywoływane przez klienta na serwerze.</summary>
public interface IChatHubExtras
{
    Task<Message> CreateEvent(string chatId, EventInfo ev, string replyToId);
    Task RespondEvent(string chatId, string messageId, string answer);
    Task<Message> SendSticker(string chatId, string stickerId, string replyToId);
    Task<Message> SendContactCard(string chatId, string userId, string replyToId);
    /// <summary>
    /// No user id is passed: the list follows from the calling connection.
    /// </summary>
    Task<List<QuickReply>> GetQuickReplies();
    Task<QuickReply> SaveQuickReply(QuickReply reply);
    Task DeleteQuickReply(string id);
    /// <summary>
    /// Same for auto-reply: read and save act on the caller's own settings; save returns the stored
    /// result.
    /// </summary>
    Task<AutoReplySettings> GetAutoReply();
    Task<AutoReplySettings> SaveAutoReply(AutoReplySettings settings);
}
