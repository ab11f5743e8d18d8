/*
 * Defines the chat client contract that UI code programs against: the signed-in user, the known
 * users and chats, change and typing events, and the operations on messages, chats and users.
 * Members without bodies must be implemented. Members with bodies are default interface
 * implementations that an implementing class can replace by declaring a matching public member.
 * Most defaults return an empty list, null, false, zero or a completed task. Several others
 * reroute to required members: SendFileAsync, SendMediaAsync and SendAudioFileAsync end in
 * SendAttachmentAsync, and the mention-aware sends end in SendTextAsync. The media gallery
 * defaults classify locally held messages with MediaKindOf.
 */
using Microsoft.AspNetCore.Components.Forms;
using Sytara.Shared;
using Sytara.Shared.Contracts;
using MessageKind = Sytara.Shared.MessageKind;

namespace Sytara.UI.Services;

/// <summary>
/// Callers only reach a default body through an IChatService reference, and only when the
/// implementing class has no member of its own with that signature.
/// </summary>
public interface IChatService
{
    /// <summary>
    /// The permission defaults treat a null CurrentUser as having no rights. CanPinForEveryone and
    /// CanSetDisappearing return false, and GetCommonGroupsAsync returns no chats.
    /// </summary>
    SytaraUser? CurrentUser { get; }
    bool IsSignedIn { get; }
    /// <summary>
    /// GetContactsAsync builds its default contact list from this collection.
    /// </summary>
    IReadOnlyList<SytaraUser> Users { get; }
    /// <summary>
    /// GetAllMediaAsync, GetCommonGroupsAsync and AdminListChatsAsync read this list directly, so
    /// their defaults see only the chats the implementation already holds.
    /// </summary>
    IReadOnlyList<Chat> Chats { get; }

    /// <summary>
    /// The event carries no arguments, so a subscriber must re-read whatever state it shows.
    /// </summary>
    event Action? Changed;
    event Action<string, string>? Typing;

    SytaraUser? GetUser(string id);
    Chat? GetChat(string id);
    /// <summary>
    /// The media counting and gallery defaults work only on the messages this returns, so history
    /// not loaded into it is never counted.
    /// </summary>
    IReadOnlyList<Message> GetMessages(string chatId);
    Message? GetMessage(string chatId, string messageId);
    Message? LastMessage(string chatId);
    bool IsTyping(string chatId);

    Task<bool> RequestCodeAsync(string phone);
    Task<bool> VerifyCodeAsync(string phone, string code);
    void SignOut();

    /// <summary>
    /// SendTextWithMentionsAsync and SendTextExAsync fall back to this method, which takes no
    /// mention list.
    /// </summary>
    Task SendTextAsync(string chatId, string text, string? replyToId = null);
    /// <summary>
    /// SendFileAsync and SendMediaAsync end here by default.
    /// </summary>
    Task SendAttachmentAsync(string chatId, Attachment attachment, MessageKind kind);
    void EditMessage(string chatId, string messageId, string newText);
    void DeleteMessage(string chatId, string messageId);
    void ToggleReaction(string chatId, string messageId, string emoji);
    void ToggleStar(string chatId, string messageId);
    void ForwardMessage(string fromChatId, string messageId, string toChatId);
    void MarkRead(string chatId);
    void SetDraft(string chatId, string text);

    Chat OpenDirect(string userId);
    /// <summary>
    /// CreateChannel and CreateGroupExAsync both fall back to this method.
    /// </summary>
    Chat CreateGroup(string title, IEnumerable<string> memberIds, string? description = null);
    void TogglePin(string chatId);
    void ToggleMute(string chatId);
    void ToggleArchive(string chatId);
    /// <summary>
    /// AddMembersWithHistoryAsync calls this and discards its history-access argument.
    /// </summary>
    void AddMembers(string chatId, IEnumerable<string> userIds);
    void RemoveMember(string chatId, string userId);
    void LeaveChat(string chatId);

    SytaraUser CreateUser(string phone, string displayName, string department, string jobTitle, UserRole role);
    void UpdateUser(SytaraUser user);
    void SetUserActive(string userId, bool active);
    void UpdateProfile(string displayName, string about);

    /// <summary>
    /// The default reports nobody typing in any chat.
    /// </summary>
    public IReadOnlyList<TypingInfo> TypingUsers(string chatId) => Array.Empty<TypingInfo>();

    /// <summary>Sends an ephemeral activity ping ("typing", "recording-audio", ...) for this chat.</summary>
    public void SendActivity(string chatId, string kind) { }

    /// <summary>
    /// The add and remove bodies are empty, so += keeps no handler and nothing can be raised
    /// through this default.
    /// </summary>
    public event Action<string>? ReceiptsChanged
    {
        add { }
        remove { }
    }

    /// <summary>
    /// The default reports no receipt data for every message.
    /// </summary>
    public Task<MessageReceipts?> GetMessageReceiptsAsync(string chatId, string messageId) =>
        Task.FromResult<MessageReceipts?>(null);

    public Task<ReadReceiptsSetting?> GetReadReceiptsSettingAsync() =>
        Task.FromResult<ReadReceiptsSetting?>(new ReadReceiptsSetting(true, false));

    /// <summary>
    /// The requested flag is echoed back with false as the second value, and nothing is stored. A
    /// later GetReadReceiptsSettingAsync still returns the fixed default.
    /// </summary>
    public Task<ReadReceiptsSetting?> SetReadReceiptsAsync(bool enabled) =>
        Task.FromResult<ReadReceiptsSetting?>(new ReadReceiptsSetting(enabled, false));

    /// <summary>
    /// Completes at once, so awaiting it loads nothing by default.
    /// </summary>
    public Task InitializeAsync() => Task.CompletedTask;

    /// <summary>
    /// A channel is created as an ordinary group with the same arguments.
    /// </summary>
    public Chat CreateChannel(string title, IEnumerable<string> memberIds, string? description = null)
        => CreateGroup(title, memberIds, description);

    /// <summary>
    /// Only metadata is taken from the browser file, and its contents are never read. A null or
    /// empty ContentType becomes application/octet-stream. For example, a file reporting "" is sent
    /// as octet-stream with its name and size.
    /// </summary>
    public Task SendFileAsync(string chatId, IBrowserFile file, MessageKind kind) =>
        SendAttachmentAsync(chatId, new Attachment
        {
            FileName = file.Name,
            SizeBytes = file.Size,
            ContentType = string.IsNullOrEmpty(file.ContentType) ? "application/octet-stream" : file.ContentType
        }, kind);

    /// <summary>
    /// Both upload values default to null.
    /// </summary>
    public string? UploadEndpoint => null;
    public string? UploadToken => null;
    /// <summary>
    /// The chatId argument is unused, so the default returns (null, null) for every chat.
    /// </summary>
    public (string? endpoint, string? token) GetUploadTarget(string chatId) => (UploadEndpoint, UploadToken);

    /// <summary>
    /// The chatId is dropped and the call goes to the single-argument overload, which returns null
    /// unless overridden.
    /// </summary>
    public Task<string?> UploadFileAsync(string chatId, IBrowserFile file) => UploadFileAsync(file);

    /// <summary>
    /// The chatId is unused, so every chat maps to the same instance. The result is null when the
    /// implementation is not an ApiChatService.
    /// </summary>
    public ApiChatService? ServiceForChat(string chatId) => this as ApiChatService;
    /// <summary>
    /// Like ServiceForChat, this ignores its argument and returns this instance or null.
    /// </summary>
    public ApiChatService? ServiceForUser(string userId) => this as ApiChatService;
    /// <summary>
    /// Yields at most one entry: an empty-string key paired with this instance when it is an
    /// ApiChatService, otherwise nothing.
    /// </summary>
    public IEnumerable<(string Key, ApiChatService Svc)> AllAccounts
        => this is ApiChatService self
            ? new[] { (string.Empty, self) }
            : Array.Empty<(string Key, ApiChatService Svc)>();

    /// <summary>
    /// Only the first attachment is sent, always with MessageKind.Image, and caption and replyToId
    /// are unused. For example, three items produce one message carrying items[0].
    /// </summary>
    public Task SendMediaAsync(string chatId, List<Attachment> items, string? caption, string? replyToId)
    {
        // An empty list sends nothing and completes successfully.
        if (items.Count == 0) return Task.CompletedTask;
        return SendAttachmentAsync(chatId, items[0], MessageKind.Image);
    }

    // ----- company profile + login --------------------------------------------------------------------

    public Task<AuthProvidersResponse> GetAuthProvidersAsync() =>
        Task.FromResult(new AuthProvidersResponse(true, false, false));

    /// <summary>
    /// Returns a freshly constructed default AppInfo on every call.
    /// </summary>
    public Task<AppInfo?> GetAppInfoAsync() => Task.FromResult<AppInfo?>(new AppInfo());

    /// <summary>
    /// Echoes the given settings back without storing them.
    /// </summary>
    public Task<AppInfo?> SaveAppSettingsAsync(AppInfo settings) => Task.FromResult<AppInfo?>(settings);

    /// <summary>
    /// The default status is built from false and a null second value.
    /// </summary>
    public Task<TermsStatus?> GetTermsStatusAsync() => Task.FromResult<TermsStatus?>(new TermsStatus(false, null));

    public Task AcceptTermsAsync() => Task.CompletedTask;

    /// <summary>
    /// Password sign-in always reports failure by default.
    /// </summary>
    public Task<bool> PasswordLoginAsync(string login, string password) => Task.FromResult(false);

    public Task MicrosoftLoginAsync(string? returnUrl = null) => Task.CompletedTask;

    /// <summary>
    /// External sign-in completion always reports failure by default.
    /// </summary>
    public Task<bool> CompleteExternalLoginAsync(string token) => Task.FromResult(false);

    // ----- invites --------------------------------------------------------------------------------------

    public Task<InviteInfoResponse?> GetInviteAsync(string token) => Task.FromResult<InviteInfoResponse?>(null);

    /// <summary>
    /// Invite code requests always report failure by default.
    /// </summary>
    public Task<bool> RequestInviteCodeAsync(string token, string phone) => Task.FromResult(false);

    /// <summary>
    /// Invite registration always reports failure by default.
    /// </summary>
    public Task<bool> RegisterWithInviteAsync(string token, InviteRegisterRequest request) => Task.FromResult(false);

    // ----- link your phone ------------------------------------------------------------------------------

    public Task<bool> RequestLinkPhoneAsync(string phone) => Task.FromResult(false);
    /// <summary>
    /// Phone linking always reports failure by default.
    /// </summary>
    public Task<bool> ConfirmLinkPhoneAsync(string phone, string code) => Task.FromResult(false);

    /// <summary>
    /// Password changes always report failure by default, and the optional username is unused.
    /// </summary>
    public Task<bool> SetPasswordAsync(string currentPassword, string newPassword, string? username = null)
        => Task.FromResult(false);

    // ----- chat lists -----------------------------------------------------------------------------------

    public IReadOnlyList<ChatFolder> Lists => Array.Empty<ChatFolder>();

    /// <summary>
    /// Returns null because no list is created. The Lists property stays empty.
    /// </summary>
    public Task<ChatFolder?> CreateListAsync(string name, string emoji, IEnumerable<string> chatIds) =>
        Task.FromResult<ChatFolder?>(null);

    /// <summary>
    /// The list operations here through ClearChatAsync are no-ops by default.
    /// </summary>
    public Task UpdateListAsync(string listId, string name, string emoji, IEnumerable<string> chatIds) => Task.CompletedTask;

    public Task DeleteListAsync(string listId) => Task.CompletedTask;

    public Task SetChatListsAsync(string chatId, IEnumerable<string> listIds) => Task.CompletedTask;

    public Task MarkUnreadAsync(string chatId, bool value) => Task.CompletedTask;

    public Task SetFavouriteAsync(string chatId, bool value) => Task.CompletedTask;

    public Task MuteForAsync(string chatId, TimeSpan? duration) => Task.CompletedTask;

    public Task ClearChatAsync(string chatId) => Task.CompletedTask;

    // ----- history paging + search + media gallery -------------------------------------------------------

    public Task<int> LoadOlderAsync(string chatId) => Task.FromResult(0);

    /// <summary>
    /// Together with LoadOlderAsync reporting 0 loaded, this tells paging code that no older
    /// history exists.
    /// </summary>
    public bool HasMoreHistory(string chatId) => false;

    /// <summary>
    /// Search returns no hits by default, even for messages held locally.
    /// </summary>
    public Task<IReadOnlyList<SearchHit>> SearchMessagesAsync(string query, string? chatId = null, int take = 50) =>
        Task.FromResult<IReadOnlyList<SearchHit>>(Array.Empty<SearchHit>());

    /// <summary>
    /// Returns an empty page by default, unlike GetAllMediaAsync, which scans the local messages.
    /// </summary>
    public Task<IReadOnlyList<Message>> GetChatMediaAsync(string chatId, string kind, string? beforeId = null, int take = 60) =>
        Task.FromResult<IReadOnlyList<Message>>(Array.Empty<Message>());

    public Task<MediaCounts> GetChatMediaCountsAsync(string chatId)
    {
        // Deleted messages are removed before classification, so they count in no bucket.
        var visible = GetMessages(chatId).Where(m => !m.Deleted).ToList();
        return Task.FromResult(new MediaCounts(
            visible.Count(m => MediaKindOf(m) == "media"),
            visible.Count(m => MediaKindOf(m) == "docs"),
            visible.Count(m => MediaKindOf(m) == "links"),
            GetChat(chatId)?.HistoryFrom));
    }

    /// <summary>
    /// Gathers matching messages from every chat in Chats, newest first, and pages by cursor. The
    /// kind argument must be one of MediaKindOf's result strings to match anything.
    /// </summary>
    public Task<IReadOnlyList<Message>> GetAllMediaAsync(string kind, string? beforeId = null, int take = 60)
    {
        var all = Chats.SelectMany(c => GetMessages(c.Id))
            .Where(m => !m.Deleted && MediaKindOf(m) == kind)
            .OrderByDescending(m => m.SentAt)
            .ToList();
        // The cursor is exclusive: for ids ordered a, b, c, d, a beforeId of b leaves c and d, and
        // a take of 1 returns c.
        if (beforeId is not null)
        {
            var index = all.FindIndex(m => m.Id == beforeId);
            // An unknown beforeId skips nothing, so the first page is returned again.
            if (index >= 0) all = all.Skip(index + 1).ToList();
        }
        // A take of zero or less returns an empty list.
        return Task.FromResult<IReadOnlyList<Message>>(all.Take(take).ToList());
    }

    /// <summary>
    /// Classifies a message as "media", "docs" or "links", or null for voice and audio attachments
    /// and for plain text. Attachment checks run first, so a message with an attachment never
    /// counts as a link even if its text holds a URL.
    /// </summary>
    public static string? MediaKindOf(Message m)
    {
        if (m.Attachment is not null)
        {
            // A null content type becomes empty, so every prefix check on it fails.
            var ct = m.Attachment.ContentType ?? "";
            // The media test runs first: an Image, Video or Sticker kind, or an image/ or video/
            // content type. A Voice message sent as video/webm therefore counts as media.
            if ((m.Kind is MessageKind.Image or MessageKind.Video or MessageKind.Sticker)
                || ct.StartsWith("image/") || ct.StartsWith("video/")) return "media";
            // Any remaining attachment counts as a document unless it is a Voice kind or has an
            // audio/ content type. Those fall through to null.
            if (m.Kind is not MessageKind.Voice && !ct.StartsWith("audio/")) return "docs";
            return null;
        }
        if (m.Text is { } t && (t.Contains("http://", StringComparison.OrdinalIgnoreCase) || t.Contains("https://", StringComparison.OrdinalIgnoreCase))) return "links";
        return null;
    }

    /// <summary>
    /// Returns null, and SendFileAsync does not use this method.
    /// </summary>
    public Task<string?> UploadFileAsync(IBrowserFile file) => Task.FromResult<string?>(null);

    // ----- chat info + profile ----------------------------------------------------------------------------

    public Task UpdateChatInfoAsync(string chatId, string title, string description) => Task.CompletedTask;

    /// <summary>
    /// The chat info and profile setters from here through SetNotifyOutsideWorkAsync are no-ops by
    /// default.
    /// </summary>
    public Task SetChatAvatarAsync(string chatId, string url) => Task.CompletedTask;

    public Task SetChatPolicyAsync(string chatId, bool callsEnabled, bool videoEnabled, bool membersCanAddOthers, bool onlyAdminsCanEditInfo)
        => Task.CompletedTask;

    public Task SetMemberAdminAsync(string chatId, string userId, bool isAdmin) => Task.CompletedTask;

    public Task SetAvatarAsync(string url) => Task.CompletedTask;

    public Task SetWorkScheduleAsync(WorkSchedule schedule) => Task.CompletedTask;

    public Task SetNotifyOutsideWorkAsync(bool value) => Task.CompletedTask;

    // ----- admin ------------------------------------------------------------------------------------------

    public Task<Chat?> CreateGroupAsAdminAsync(string title, string description, IEnumerable<string> memberIds,
        IEnumerable<string> adminIds, bool isChannel) => Task.FromResult<Chat?>(null);

    /// <summary>
    /// Deactivation does nothing by default, while SetUserActive remains the required path.
    /// </summary>
    public Task DeactivateUserAsync(string userId) => Task.CompletedTask;

    public Task<IReadOnlyList<UserSessionInfo>> AdminGetUserSessionsAsync(string userId) =>
        Task.FromResult<IReadOnlyList<UserSessionInfo>>(Array.Empty<UserSessionInfo>());

    /// <summary>
    /// Reports zero sessions revoked.
    /// </summary>
    public Task<int> AdminRevokeAllSessionsAsync(string userId) => Task.FromResult(0);

    public Task AdminRevokeSessionAsync(string userId, string sessionId) => Task.CompletedTask;

    public Task DeleteChatAsync(string chatId) => Task.CompletedTask;

    /// <summary>
    /// Returns the locally held Chats list rather than a fresh fetch.
    /// </summary>
    public Task<IReadOnlyList<Chat>> AdminListChatsAsync() => Task.FromResult(Chats);

    /// <summary>
    /// Reports zero imported messages, and the file is never read.
    /// </summary>
    public Task<int> ImportHistoryAsync(string chatId, IBrowserFile file) => Task.FromResult(0);

    /// <summary>
    /// Invite creation yields null by default, and listing returns an empty list.
    /// </summary>
    public Task<Invite?> CreateInviteAsync(CreateInviteRequest request) => Task.FromResult<Invite?>(null);
    public Task<IReadOnlyList<Invite>> ListInvitesAsync() => Task.FromResult<IReadOnlyList<Invite>>(Array.Empty<Invite>());
    public Task RevokeInviteAsync(string inviteId) => Task.CompletedTask;

    /// <summary>
    /// Returns null instead of a generated password.
    /// </summary>
    public Task<string?> ResetUserPasswordAsync(string userId) => Task.FromResult<string?>(null);

    // ----- polls ----------------------------------------------------------------------------------------

    public Task<bool> CreatePollAsync(string chatId, string question, IReadOnlyList<string> options, bool multipleAnswers)
        => Task.FromResult(false);

    /// <summary>
    /// Poll voting and closing are no-ops by default.
    /// </summary>
    public Task VotePollAsync(string chatId, string messageId, IReadOnlyList<string> optionIds) => Task.CompletedTask;

    public Task ClosePollAsync(string chatId, string messageId) => Task.CompletedTask;

    // ----- companies + reports ---------------------------------------------------------------------------

    public IReadOnlyList<Company> Companies => Array.Empty<Company>();
    /// <summary>
    /// A null id short-circuits to null. Because Companies is empty by default, the lookup also
    /// returns null unless Companies is overridden.
    /// </summary>
    public Company? GetCompany(string? id) => id is null ? null : Companies.FirstOrDefault(c => c.Id == id);

    public Task<IReadOnlyList<Company>> ListCompaniesAsync() => Task.FromResult(Companies);

    public Task<Company?> CreateCompanyAsync(Company company) => Task.FromResult<Company?>(null);

    public Task<Company?> UpdateCompanyAsync(Company company) => Task.FromResult<Company?>(null);

    public Task SetUserCompanyAsync(string userId, string? companyId) => Task.CompletedTask;

    public Task SetChatCompanyAsync(string chatId, string? companyId) => Task.CompletedTask;

    public Task<IReadOnlyList<ReportRow>> GetMembershipReportAsync(string? companyId = null)
        => Task.FromResult<IReadOnlyList<ReportRow>>(Array.Empty<ReportRow>());

    /// <summary>
    /// Returns null rather than CSV bytes.
    /// </summary>
    public Task<byte[]?> GetMembershipReportCsvAsync(string? companyId = null)
        => Task.FromResult<byte[]?>(null);

    public Task<IReadOnlyList<AdminChatSummary>> AdminListChatsDetailedAsync(string? companyId = null)
        => Task.FromResult<IReadOnlyList<AdminChatSummary>>(Array.Empty<AdminChatSummary>());

    /// <summary>
    /// Moving members does nothing by default, including when removeFromSource is true.
    /// </summary>
    public Task MoveMembersAsync(string fromChatId, string toChatId, IEnumerable<string> userIds,
        HistoryAccess access, bool removeFromSource) => Task.CompletedTask;

    /// <summary>
    /// The history access level is ignored, and the synchronous AddMembers runs before the already
    /// completed task is returned.
    /// </summary>
    public Task AddMembersWithHistoryAsync(string chatId, IEnumerable<string> userIds, HistoryAccess access)
    {
        AddMembers(chatId, userIds);
        return Task.CompletedTask;
    }

    // ----- pinned messages --------------------------------------------------------------------------------

    public IReadOnlyList<PinInfo> GetCachedPins(string chatId) => Array.Empty<PinInfo>();

    /// <summary>
    /// Returns no link preview.
    /// </summary>
    public Task<LinkPreview?> GetLinkPreviewAsync(string chatId, string url) => Task.FromResult<LinkPreview?>(null);

    /// <summary>
    /// Returns null for any chat.
    /// </summary>
    public string? ServerUrlFor(string chatId) => null;

    /// <summary>
    /// Wraps the cached pins, which are empty by default, without any fetch.
    /// </summary>
    public Task<IReadOnlyList<PinInfo>> GetPinsAsync(string chatId) => Task.FromResult(GetCachedPins(chatId));

    /// <summary>
    /// Returns null because no pin is created, whatever the scope or duration.
    /// </summary>
    public Task<PinInfo?> PinMessageAsync(string chatId, string messageId, PinScope scope, TimeSpan? duration)
        => Task.FromResult<PinInfo?>(null);

    public Task UnpinMessageAsync(string chatId, string pinId) => Task.CompletedTask;

    /// <summary>True when the current user may pin for everyone in this chat.</summary>
    public bool CanPinForEveryone(string chatId)
    {
        // An unknown chat id makes the method return false.
        var chat = GetChat(chatId);
        // Direct chats never allow pinning for everyone.
        if (chat is null || chat.Kind == ChatKind.Direct) return false;
        var me = CurrentUser;
        if (me is null) return false;
        // Allowed for a chat admin or an HrAdmin, or for any member of a Group whose
        // OnlyAdminsCanEditInfo is false. For example, a plain member of a Group with that flag
        // true gets false, and so does a non-admin in any other non-direct kind.
        return chat.AdminIds.Contains(me.Id) || me.Role == UserRole.HrAdmin
            || (chat.Kind == ChatKind.Group && !chat.OnlyAdminsCanEditInfo);
    }

    /// <summary>The per chat pin cap.</summary>
    public int MaxPins => 10;

    // ----- people: saved contacts, and into lists -------------------------------------------------------

    public IReadOnlyCollection<string> SavedContactIds => Array.Empty<string>();

    /// <summary>
    /// The saved contact operations through SetListColorAsync do nothing by default, and
    /// SavePersonalContactsAsync reports failure.
    /// </summary>
    public Task LoadSavedContactsAsync() => Task.CompletedTask;

    public Task<bool> SavePersonalContactsAsync(IEnumerable<string> userIds) => Task.FromResult(false);

    public Task RemovePersonalContactAsync(string userId) => Task.CompletedTask;

    public Task SetListColorAsync(string listId, string? color) => Task.CompletedTask;

    // ----- contacts + company sync + unified send-with-mentions -------------------------------------

    public Task<IReadOnlyList<ContactInfo>> GetContactsAsync(string? query = null, string? companyId = null)
        => Task.FromResult<IReadOnlyList<ContactInfo>>(Users
            .Where(u => u.IsActive && u.Id != CurrentUser?.Id)
            .Where(u => string.IsNullOrWhiteSpace(query) || u.DisplayName.Contains(query, StringComparison.CurrentCultureIgnoreCase))
            .Select(u => new ContactInfo
            {
                Id = u.Id,
                Source = "sytara",
                DisplayName = u.DisplayName,
                Mail = u.Email,
                JobTitle = u.JobTitle,
                Department = u.Department,
                MobilePhone = u.Phone,
                CompanyId = u.CompanyId,
                CompanyName = u.CompanyName,
                UserId = u.Id,
                IsSytaraUser = true,
                AvatarColor = u.AvatarColor,
                AvatarUrl = u.AvatarUrl
            })
            .ToList());

    /// <summary>
    /// Directory sync returns null by default.
    /// </summary>
    public Task<SyncResult?> SyncDirectoryAsync(string companyId) => Task.FromResult<SyncResult?>(null);

    /// <summary>
    /// The mention list is discarded, so the text is sent as a plain message.
    /// </summary>
    public Task SendTextWithMentionsAsync(string chatId, string text, string? replyToId, IReadOnlyList<string> mentions)
        => SendTextAsync(chatId, text, replyToId);

    /// <summary>
    /// noPreview is unused. With any mentions the call goes to SendTextWithMentionsAsync, which by
    /// default ends in SendTextAsync too, so both branches send the same plain text unless
    /// overridden.
    /// </summary>
    public Task SendTextExAsync(string chatId, string text, string? replyToId, IReadOnlyList<string> mentions, bool noPreview)
        => (mentions.Count > 0 ? SendTextWithMentionsAsync(chatId, text, replyToId, mentions) : SendTextAsync(chatId, text, replyToId));

    // ----- activity (reactions + mentions of me) + chat events ---------------------------------------

    public int ActivityUnread => 0;
    /// <summary>
    /// Activity defaults to an empty, fully loaded list with nothing unread.
    /// </summary>
    public IReadOnlyList<ActivityItem> CachedActivity => Array.Empty<ActivityItem>();
    public bool ActivityHasMore => false;
    /// <summary>
    /// Ignores its paging arguments and returns the cached, empty list.
    /// </summary>
    public Task<IReadOnlyList<ActivityItem>> LoadActivityAsync(string? beforeId = null, int take = 60) => Task.FromResult(CachedActivity);
    public Task MarkActivityReadAsync(IEnumerable<string>? ids = null) => Task.CompletedTask;
    /// <summary>
    /// Returns a fixed message string instead of creating the event. It is the same string that
    /// JoinGroupByLinkAsync puts in its Error slot.
    /// </summary>
    public Task<string?> CreateEventAsync(string chatId, EventInfo ev, string? replyToId) => Task.FromResult<string?>("Niedostępne w trybie demo");
    public Task RespondEventAsync(string chatId, string messageId, string answer) => Task.CompletedTask;

    // ----- stickers + contact cards ------------------------------------------------------------------

    public Task SendStickerAsync(string chatId, string stickerId, string? replyToId) => Task.CompletedTask;
    /// <summary>
    /// Returns the same fixed message string instead of sending a card.
    /// </summary>
    public Task<string?> SendContactCardAsync(string chatId, string userId, string? replyToId) => Task.FromResult<string?>("Niedostępne w trybie demo");
    /// <summary>
    /// Sent as a plain file with MessageKind.Audio. The duration, waveform and replyToId are
    /// dropped.
    /// </summary>
    public Task SendAudioFileAsync(string chatId, IBrowserFile file, int? durationSeconds, string? waveform, string? replyToId) => SendFileAsync(chatId, file, MessageKind.Audio);

    // ----- quick replies (canned texts) --------------------------------------------------------------

    public IReadOnlyList<QuickReply> QuickReplies => Array.Empty<QuickReply>();
    /// <summary>
    /// Returns the empty QuickReplies list.
    /// </summary>
    public Task<IReadOnlyList<QuickReply>> LoadQuickRepliesAsync() => Task.FromResult(QuickReplies);
    /// <summary>
    /// Saving returns the fixed message string, and nothing is stored.
    /// </summary>
    public Task<string?> SaveQuickReplyAsync(QuickReply reply) => Task.FromResult<string?>("Niedostępne w trybie demo");
    public Task DeleteQuickReplyAsync(string id) => Task.CompletedTask;

    // ----- away messages -----------------------------------------------------------------------------

    public Task<AutoReplySettings?> GetAutoReplyAsync() => Task.FromResult<AutoReplySettings?>(null);
    /// <summary>
    /// Saving returns the fixed message string, while GetAutoReplyAsync keeps returning null.
    /// </summary>
    public Task<string?> SaveAutoReplyAsync(AutoReplySettings settings) => Task.FromResult<string?>("Niedostępne w trybie demo");

    // ----- groups in common + contact note -----------------------------------------------------------

    public Task<IReadOnlyList<Chat>> GetCommonGroupsAsync(string userId) =>
        Task.FromResult<IReadOnlyList<Chat>>(Chats.Where(c => c.Kind != ChatKind.Direct && c.MemberIds.Contains(userId) && CurrentUser is not null && c.MemberIds.Contains(CurrentUser.Id)).ToList());
    /// <summary>
    /// No note is stored or returned by default.
    /// </summary>
    public Task<string?> GetContactNoteAsync(string userId) => Task.FromResult<string?>(null);
    /// <summary>
    /// Saving a note always reports failure.
    /// </summary>
    public Task<bool> SetContactNoteAsync(string userId, string text) => Task.FromResult(false);

    // ----- blocking + report abuse + export chat ---------------------------------------------------

    public bool IsBlocked(string userId) => false;
    /// <summary>
    /// Nobody is ever blocked by default, so IsBlocked returns false.
    /// </summary>
    public Task LoadBlockedAsync() => Task.CompletedTask;
    /// <summary>
    /// Returns the fixed message string, and the blocked state is not changed.
    /// </summary>
    public Task<string?> SetUserBlockedAsync(string userId, bool blocked) => Task.FromResult<string?>("Niedostępne w trybie demo");
    /// <summary>
    /// Reports are never accepted by default.
    /// </summary>
    public Task<bool> ReportUserAsync(string userId, string reason, string? chatId = null) => Task.FromResult(false);
    /// <summary>
    /// Returns null, so there is no file to offer, whatever format is asked for.
    /// </summary>
    public Task<(byte[] Bytes, string FileName)?> ExportChatAsync(string chatId, string format = "txt") => Task.FromResult<(byte[] Bytes, string FileName)?>(null);

    // ----- status (absence) + disappearing messages -------------------------------------------------

    public Task<UserStatusInfo?> GetUserStatusAsync(string userId) => Task.FromResult<UserStatusInfo?>(null);

    /// <summary>
    /// Returns the fixed message string, and the timer is not set.
    /// </summary>
    public Task<string?> SetDisappearingAsync(string chatId, int seconds) => Task.FromResult<string?>("Niedostępne w trybie demo");

    /// <summary>
    /// Returns the fixed message string, and no exemptions are stored.
    /// </summary>
    public Task<string?> SetDisappearExemptAsync(string chatId, IEnumerable<string> userIds) =>
        Task.FromResult<string?>("Niedostępne w trybie demo");

    /// <summary>
    /// Returns null, meaning no page is available.
    /// </summary>
    public Task<DisappearedPage?> GetDisappearedAsync(string chatId, DateTimeOffset? from, DateTimeOffset? to, string? beforeId, int take = 50) =>
        Task.FromResult<DisappearedPage?>(null);

    /// <summary>
    /// Returns -1 rather than a count of restored messages.
    /// </summary>
    public Task<int> RestoreDisappearedAsync(string chatId, IEnumerable<string> ids) => Task.FromResult(-1);

    /// <summary>
    /// Unlike CanPinForEveryone, a direct chat returns true for any signed-in user. For other chats
    /// the same admin, HrAdmin or open-Group rule applies, and an unknown chat or no current user
    /// gives false.
    /// </summary>
    public bool CanSetDisappearing(string chatId)
    {
        var chat = GetChat(chatId);
        var me = CurrentUser;
        return chat is null || me is null ? false
            : chat.Kind == ChatKind.Direct || chat.AdminIds.Contains(me.Id) || me.Role == UserRole.HrAdmin
            || (chat.Kind == ChatKind.Group && !chat.OnlyAdminsCanEditInfo);
    }

    /// <summary>True when the current user manages this chat (or is an org admin).</summary>
    public bool IsChatAdmin(string chatId) => RolePermissions.IsChatManager(CurrentUser, GetChat(chatId));

    /// <summary>
    /// Returns the fixed message string, and the permissions are not stored.
    /// </summary>
    public Task<string?> SetGroupPermissionsAsync(string chatId, GroupPermissions permissions) =>
        Task.FromResult<string?>("Niedostępne w trybie demo");

    /// <summary>
    /// No link exists by default, and revoking also returns null.
    /// </summary>
    public Task<string?> GetGroupInviteLinkAsync(string chatId) => Task.FromResult<string?>(null);

    public Task<string?> RevokeGroupInviteLinkAsync(string chatId, bool renew) => Task.FromResult<string?>(null);

    /// <summary>
    /// Returns no result, with the fixed message string as the error.
    /// </summary>
    public Task<(JoinLinkResult? Result, string? Error)> JoinGroupByLinkAsync(string linkOrToken) =>
        Task.FromResult<(JoinLinkResult? Result, string? Error)>((null, "Niedostępne w trybie demo"));

    /// <summary>
    /// There are no join requests by default, so PendingJoinRequests also reports 0.
    /// </summary>
    public Task<IReadOnlyList<JoinRequestInfo>> GetJoinRequestsAsync(string chatId) =>
        Task.FromResult<IReadOnlyList<JoinRequestInfo>>(Array.Empty<JoinRequestInfo>());

    public Task ResolveJoinRequestAsync(string chatId, string requestId, bool approve) => Task.CompletedTask;

    public int PendingJoinRequests(string chatId) => 0;

    /// <summary>
    /// Only Title, MemberIds and Description are passed to CreateGroup, and the error slot is
    /// always null.
    /// </summary>
    public Task<(Chat? Chat, string? Error)> CreateGroupExAsync(NewGroupRequest request) =>
        Task.FromResult<(Chat? Chat, string? Error)>((CreateGroup(request.Title, request.MemberIds, request.Description), null));

    /// <summary>
    /// No organization status is known by default, and GetMyOrgStatusAsync returns the same null.
    /// </summary>
    public MyOrgStatus? OrgStatus => null;

    public Task<MyOrgStatus?> GetMyOrgStatusAsync() => Task.FromResult<MyOrgStatus?>(null);

    /// <summary>
    /// Returns no organization, with the fixed message string as the error.
    /// </summary>
    public Task<(MyOrgStatus? Org, string? Error)> CompleteProfileAsync(ProfileCompletion data) =>
        Task.FromResult<(MyOrgStatus? Org, string? Error)>((null, "Niedostępne w trybie demo"));

    /// <summary>
    /// Returns an empty department list for every token.
    /// </summary>
    public Task<IReadOnlyList<string>> GetInviteDepartmentsAsync(string token) =>
        Task.FromResult<IReadOnlyList<string>>(Array.Empty<string>());

    // ----- my organization + admin control -----------------------------------------------------------

    public Task<OrgInfo?> GetOrgInfoAsync() => Task.FromResult<OrgInfo?>(null);

    /// <summary>
    /// Organization user lookups return null or an empty list by default.
    /// </summary>
    public Task<OrgUserInfo?> AdminGetOrgUserAsync(string userId) => Task.FromResult<OrgUserInfo?>(null);

    public Task<IReadOnlyList<OrgUserInfo>> AdminListOrgUsersAsync() =>
        Task.FromResult<IReadOnlyList<OrgUserInfo>>(Array.Empty<OrgUserInfo>());

    public Task<OrgUserInfo?> AdminSetOrgUserAsync(OrgUserInput input) => Task.FromResult<OrgUserInfo?>(null);

    /// <summary>
    /// Reports zero users assigned, whether add is true or false.
    /// </summary>
    public Task<int> AdminAssignCompanyAsync(IEnumerable<string> userIds, string companyId, bool add) => Task.FromResult(0);

    // ----- pending organization accounts (verification queue) ----------------------------------------

    public Task<IReadOnlyList<PendingUser>> AdminListPendingAsync() =>
        Task.FromResult<IReadOnlyList<PendingUser>>(Array.Empty<PendingUser>());

    /// <summary>
    /// Both pending counters report zero, matching the empty AdminListPendingAsync.
    /// </summary>
    public int PendingUsersCount => 0;

    public Task<int> AdminPendingCountAsync() => Task.FromResult(0);

    /// <summary>
    /// Approval returns null, and no user is changed.
    /// </summary>
    public Task<OrgUserInfo?> AdminApproveUserAsync(string userId) => Task.FromResult<OrgUserInfo?>(null);
}
