/*
 * Declares the calls a client can make on the chat server hub. They are grouped by area: messaging
 * and polls, chat management, lists and media browsing, the user directory, call signalling,
 * system administration, organization, pins and the activity inbox. Every method returns a Task,
 * and many also return a model object. Chats, messages, users, calls and pins are addressed by
 * string ids, and paged reads pair a nullable beforeId anchor with a take count.
 */
namespace Sytara.Shared.Contracts;

using Sytara.Shared.Models;
using Sytara.Shared.Protocol;

// Methods that the client calls on the server hub (a client may only do what
// these methods express, and the server re-checks).
public interface IChatHubServer
{
    Task<Message> SendText(string chatId, string text, string? replyToId);
    /// <summary>
    /// A caller that omits kind gets MessageKind.File. A C# default on an interface method is taken
    /// from the declaration the call is compiled against, so changing it here does not change the
    /// default in an implementing class.
    /// </summary>
    Task<Message> SendAttachment(string chatId, Attachment attachment,
        MessageKind kind = MessageKind.File);
    /// <summary>
    /// One caption and one replyToId apply to the whole batch of attachments, and the result is a
    /// list of messages rather than a single one.
    /// </summary>
    Task<List<Message>> SendMedia(string chatId, List<Attachment> items,
        string? caption, string? replyToId);
    Task<Message> CreatePoll(string chatId, string question, List<string> options,
        bool multipleAnswers);
    /// <summary>
    /// Choices are given as option ids, not the option texts passed to CreatePoll, and the list
    /// allows several ids to match polls created with multipleAnswers.
    /// </summary>
    Task VotePoll(string chatId, string messageId, List<string> optionIds);
    Task ClosePoll(string chatId, string messageId);
    Task EditMessage(string chatId, string messageId, string newText);
    Task DeleteMessage(string chatId, string messageId);
    Task ToggleReaction(string chatId, string messageId, string emoji);
    Task ToggleStar(string chatId, string messageId);
    Task<Message> Forward(string fromChatId, string messageId, string toChatId);
    Task MarkRead(string chatId);
    Task SetDraft(string chatId, string text);
    Task Typing(string chatId);
    /// <summary>
    /// Unlike Typing, this carries a free-form kind string that the interface does not constrain.
    /// </summary>
    Task TypingKind(string chatId, string kind);
    Task AckDelivered(string chatId);
    Task<MessageReceipts> GetMessageReceipts(string chatId, string messageId);
    Task<ReadReceiptsSetting> GetReadReceiptsSetting();
    Task<ReadReceiptsSetting> SetReadReceipts(bool enabled);

    Task<Chat> OpenDirect(string userId);
    /// <summary>
    /// A single method creates both groups and channels, chosen by isChannel.
    /// </summary>
    Task<Chat> CreateGroup(string title, List<string> memberIds, string? description,
        bool isChannel);
    /// <summary>
    /// Acts as a generic boolean setter keyed by ChatFlag, alongside dedicated setters such as
    /// MarkUnread and SetFavourite.
    /// </summary>
    Task SetChatFlag(string chatId, ChatFlag flag, bool value);
    Task AddMembers(string chatId, List<string> userIds);
    Task RemoveMember(string chatId, string userId);
    Task LeaveChat(string chatId);

    Task<SytaraUser> UpdateProfile(string displayName, string? about);

    // user directory
    Task<SytaraUser> CreateUser(string phone, string displayName, string? department,
        string? jobTitle, UserRole role);
    Task<SytaraUser> UpdateUser(SytaraUser user);
    Task SetUserActive(string userId, bool active);

    Task<List<Message>> GetMessages(string chatId, string? beforeId, int take);

    // lists, mute/clear, in-chat search, media browser, group profile, admins
    Task<List<ChatFolder>> GetLists();
    Task<ChatFolder> CreateList(string name, string? emoji, List<string> chatIds);
    /// <summary>
    /// UpdateList takes the name, emoji and chat ids together, so a caller changing one of them
    /// must still send the others.
    /// </summary>
    Task<ChatFolder> UpdateList(string listId, string name, string? emoji,
        List<string> chatIds);
    Task DeleteList(string listId);
    /// <summary>
    /// Sets list membership from the chat's side. UpdateList sets it from the list's side.
    /// </summary>
    Task SetChatLists(string chatId, List<string> listIds);
    Task MarkUnread(string chatId, bool value);
    Task SetFavourite(string chatId, bool value);
    Task MuteFor(string chatId, TimeSpan? duration);
    Task ClearChat(string chatId);
    /// <summary>
    /// chatId is optional, so the same call serves both a search inside one chat and a search
    /// without a chat.
    /// </summary>
    Task<List<SearchHit>> SearchMessages(string query, string? chatId, int take);
    Task<List<Message>> GetChatMedia(string chatId, string kind, string? beforeId, int take);
    Task<MediaCounts> GetChatMediaCounts(string chatId);
    /// <summary>
    /// Uses the same kind, beforeId and take paging as GetChatMedia but without a chat id.
    /// </summary>
    Task<List<Message>> GetAllMedia(string kind, string? beforeId, int take);
    Task UpdateChatInfo(string chatId, string? title, string? description);
    Task SetChatAvatar(string chatId, string? url);
    /// <summary>
    /// All four policy switches are required in every call, so changing one means resending the
    /// current values of the other three.
    /// </summary>
    Task SetChatPolicy(string chatId, bool callsEnabled, bool videoEnabled,
        bool membersCanAddOthers, bool onlyAdminsCanEditInfo);
    Task SetMemberAdmin(string chatId, string userId, bool isAdmin);
    Task<SytaraUser> SetAvatar(string? url);                  // my profile photo
    Task<SytaraUser> SetWorkSchedule(WorkSchedule? schedule);
    Task<SytaraUser> SetNotifyOutsideWork(bool value);

    // voice & video calls — signalling only
    Task<CallInfo> StartCall(string chatId, bool isVideo);
    Task AcceptCall(string callId);
    Task DeclineCall(string callId);
    Task EndCall(string callId);
    /// <summary>
    /// type and payload are opaque strings, delivered to one user within the call identified by
    /// callId.
    /// </summary>
    Task SendSignal(string callId, string toUserId, string type, string payload);
    Task<List<CallInfo>> GetCallHistory(int take);

    // system admin panel
    Task<Chat> CreateGroupAsAdmin(string title, string? description,
        List<string> memberIds, List<string> adminIds, bool isChannel);
    Task DeactivateUser(string userId);
    Task DeleteChat(string chatId);
    Task<List<Chat>> AdminListChats();
    Task<int> ImportHistory(string chatId, List<ImportedMessage> messages);
    Task<Invite> CreateInvite(CreateInviteRequest request);
    Task<List<Invite>> ListInvites();
    Task RevokeInvite(string inviteId);
    Task<string> ResetUserPassword(string userId);

    // organization & events
    Task<List<Company>> ListCompanies();
    Task<Company> CreateCompany(Company company);
    Task<Company> UpdateCompany(Company company);
    Task SetUserCompany(string userId, string? companyId);
    Task SetChatCompany(string chatId, string? companyId);
    Task<List<ReportRow>> GetMembershipReport(string? companyId);
    Task<List<AdminChatSummary>> AdminListChatsDetailed(string? companyId);
    /// <summary>
    /// HistoryAccess decides what earlier history the moved users get, and removeFromSource decides
    /// whether this is a move or a copy of membership.
    /// </summary>
    Task MoveMembers(string fromChatId, string toChatId, List<string> userIds,
        HistoryAccess access, bool removeFromSource);
    Task AddMembersWithHistory(string chatId, List<string> userIds, HistoryAccess access);

    // pinned messages
    Task<PinInfo> PinMessage(string chatId, string messageId, PinScope scope, TimeSpan? duration);
    /// <summary>
    /// Pins have their own ids, so unpinning takes the pinId from PinInfo rather than the message
    /// id.
    /// </summary>
    Task UnpinMessage(string chatId, string pinId);
    Task<List<PinInfo>> GetPins(string chatId);
    Task<List<ContactInfo>> GetContacts(string? query, string? companyId);
    Task<SyncResult> SyncDirectory(string companyId);
    Task<Message> SendTextMentions(string chatId, string text, string? replyToId,
        List<string> mentions);
    // noPreview suppresses link previews for this message
    Task<Message> SendTextOpts(string chatId, string text, string? replyToId,
        List<string> mentions, bool noPreview);

    // mention / team-tag inbox (notification center)
    Task<List<ActivityItem>> GetActivity(string filter, string? beforeId, int take);
    Task<int> MarkActivityRead(List<string> ids);
    Task<int> GetActivityUnreadCount();
}
