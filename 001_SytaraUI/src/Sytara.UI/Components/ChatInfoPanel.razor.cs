/*
 * Code-behind for a side panel that shows one chat's details, such as its peer or members, media
 * counts, starred messages and group settings, and lets the viewer edit them when allowed. Every
 * parameter set calls Load, which re-reads the chat, the peer, the viewer's manager flag and the
 * starred count from the chat service. Only a change of ChatId resets the panel's transient UI
 * state and runs LoadMedia, which is the one place the media, document and link counters and the
 * thumbnails are filled. Change events from the chat service and UI state also rerun Load until
 * Dispose unsubscribes them. Edits are sent through the chat service.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Sytara.Shared;
using Sytara.Shared.Contracts;
using Sytara.UI.Services;

namespace Sytara.UI.Components;

/// <summary>
/// Side panel with group / channel / conversation details (contact and
/// group info in one place). Editing (name, photo, permissions) when the
/// viewer has permission to edit the group, read-only otherwise.
/// </summary>
public partial class ChatInfoPanel : IDisposable
{
    [Inject] private IJSRuntime Js { get; set; } = default!;
    [Inject] private ICallService Calls { get; set; } = default!;
    [Inject] private UiState Ui { get; set; } = default!;
    [Inject] private IChatService Chat { get; set; } = default!;
    [Parameter] public string ChatId { get; set; } = "";

    private Shared.Chat? _chat;
    private SytaraUser? _peer;
    private bool _isChatAdmin;
    /// <summary>
    /// _starred is recomputed by Load on every refresh, while the other three counters only change
    /// in LoadMedia.
    /// </summary>
    private int _mediaCount, _docCount, _linkCount, _starred;
    // image thumbnails shown in the panel
    private List<Message> _thumbs = new();
    /// <summary>
    /// True when a server list reached the 60-item page limit, so the counts may be lower bounds;
    /// exact server counts clear it.
    /// </summary>
    private bool _more;
    /// <summary>
    /// The ChatId whose media was last loaded, so a parameter set for the same chat does not
    /// refetch media or reset open editors.
    /// </summary>
    private string? _loadedFor;
    private string? _gallery;      // gallery tab opened from here: media | docs | links
    private string? _memberMenu;   // member row whose menu is open
    // search boxes: people picker and member list
    private string _q = "";
    private string _mq = "";
    // "Add members" modal fields
    private readonly HashSet<string> _sel = new();

    private string? _toast;
    private bool _adding;
    private bool _editTitle, _editDesc, _uploading, _policyOpen, _memberSearch;
    private string _title = "", _desc = "";
    private bool _muteDialog;
    private bool _confirmLeave;
    private string? _disappearingTab;
    private bool _permissionsOpen;

    private bool IsSysAdmin => Chat.CurrentUser?.Role == UserRole.Admin;

    private bool VideoAllowed => _chat is { CallsEnabled: true, VideoEnabled: true };

    /// <summary>
    /// Never true for direct chats. Chat managers can always edit; other members can edit only in a
    /// Group whose OnlyAdminsCanEditInfo is off, so non-manager channel members cannot.
    /// </summary>
    private bool CanEditInfo => _chat is not null && _chat.Kind != ChatKind.Direct &&
        (_isChatAdmin || _chat.Kind == ChatKind.Group && !_chat.OnlyAdminsCanEditInfo);

    /// <summary>Adding people: a chat administrator, or a member of a group
    /// where every member is allowed to.</summary>
    private bool CanAdd => _chat is not null && _chat.Kind != ChatKind.Direct &&
        RolePermissions.CanInvite(Chat.CurrentUser?.Role ?? UserRole.User) &&
        (_isChatAdmin || _chat.Kind == ChatKind.Group && _chat.MembersCanAddOthers);

    /// <summary>
    /// A null chat also falls through to the group label.
    /// </summary>
    private string HeaderTitle => _chat?.Kind switch
    {
        ChatKind.Direct => "Informacje o kontakcie",
        ChatKind.Channel => "Informacje o kanale",
        _ => "Informacje o grupie",
    };

    /// <summary>
    /// Needs a loaded chat. Ids without a resolvable user are dropped by OfType, and the filter
    /// uses the trimmed query. The list is ordered with the viewer first, then admins, then by
    /// name.
    /// </summary>
    private IEnumerable<SytaraUser> Members => _chat!.MemberIds
        .Select(id => Chat.GetUser(id)).OfType<SytaraUser>()
        .Where(u => string.IsNullOrWhiteSpace(_mq) ||
            u.DisplayName.Contains(_mq.Trim(), StringComparison.OrdinalIgnoreCase))
        .OrderByDescending(u => u.Id == Chat.CurrentUser?.Id)
        .ThenByDescending(u => _chat.AdminIds.Contains(u.Id))
        .ThenBy(u => u.DisplayName);

    /// <summary>
    /// Offers active users who are not yet members. Unlike the member filter, this query is not
    /// trimmed.
    /// </summary>
    private IEnumerable<SytaraUser> Candidates => Chat.Users
        .Where(u => u.IsActive && !_chat!.MemberIds.Contains(u.Id) &&
                    (string.IsNullOrWhiteSpace(_q) ||
                     u.DisplayName.Contains(_q, StringComparison.OrdinalIgnoreCase)));

    protected override void OnInitialized()
    {
        Chat.Changed += OnChanged;
        Ui.Changed += OnChanged;
    }

    protected override async Task OnParametersSetAsync()
    {
        // Runs on every parameter set so permissions and the starred count stay current even when
        // the chat is unchanged.
        Load();
        if (_loadedFor != ChatId)
        {
            _loadedFor = ChatId;
            _toast = null;
            _gallery = null;
            // Editors and menus left open for the previous chat must not carry over to the new
            // one.
            _editTitle = _editDesc = _policyOpen = _memberSearch = false;
            await LoadMedia();
        }
    }

    private void Load()
    {
        _chat = Chat.GetChat(ChatId);
        if (_chat is null) return;
        _peer = _chat.Kind == ChatKind.Direct && _chat.PeerId is not null
            ? Chat.GetUser(_chat.PeerId) : null;
        var me = Chat.CurrentUser;
        _isChatAdmin = me is not null && _chat.Kind != ChatKind.Direct &&
                       RolePermissions.IsChatManager(me, _chat);
        _starred = Chat.GetMessages(_chat.Id).Count(m => m.Starred && !m.Deleted);
    }

    private async Task LoadMedia()
    {
        // The id is captured so results can be matched to the chat that was open when loading
        // started.
        var id = ChatId;
        // przez server — pokazuje też wiadomości sprzed załadowania
        IReadOnlyList<Message> media = await Chat.GetChatMediaAsync(id, "media", null, 60);
        IReadOnlyList<Message> docs = await Chat.GetChatMediaAsync(id, "docs", null, 60);
        IReadOnlyList<Message> links = await Chat.GetChatMediaAsync(id, "links", null, 60);
        // ChatId may have changed during the three awaits; stale results are dropped instead of
        // overwriting the newer chat's counters.
        if (id != ChatId) return;
        var loaded = Chat.GetMessages(id).Where(m => !m.Deleted).ToList();
        // fallback: serwer nic nie zwrócił — liczymy z wiadomości załadowanych lokalnie
        if (media.Count + docs.Count + links.Count == 0)
        {
            // Used only when all three server lists are empty. Media is sorted newest first so the
            // thumbnails below take the latest items.
            media = loaded.Where(ChatNav.IsMedia).OrderByDescending(m => m.SentAt).ToList();
            docs = loaded.Where(m => m.Kind == MessageKind.File).ToList();
            links = loaded.Where(m => MediaGallery.Links(m.Text).Any()).ToList();
        }
        _mediaCount = media.Count; _docCount = docs.Count; _linkCount = links.Count;
        // Example: 60 media items returned with limit 60 gives _more = true, since more may exist.
        _more = media.Count >= 60 || docs.Count >= 60 || links.Count >= 60;
        // dokładne liczniki z serwera (przeżyją restart klienta)
        try
        {
            var c = await Chat.GetChatMediaCountsAsync(id);
            if (id != ChatId) return;
            // A zero total leaves the list-based counts in place, and any failure of the counts
            // call is swallowed with the same effect.
            if (c.Media + c.Docs + c.Links > 0)
            {
                _mediaCount = c.Media; _docCount = c.Docs; _linkCount = c.Links;
                _more = false;
            }
        }
        catch { }
        // Takes the first four image-like items with a URL; stickers use the thumbnail URL and
        // everything else uses the main URL. Because the URL test runs first, ContentType is read
        // only when Attachment is present.
        _thumbs = media
            .Where(m => !string.IsNullOrEmpty(
                (m.Kind == MessageKind.Sticker ? m.Attachment?.ThumbnailUrl : m.Attachment?.Url)) &&
                (m.Kind == MessageKind.Image || m.Kind == MessageKind.Sticker || m.Kind == MessageKind.Gif ||
                 m.Attachment!.ContentType.StartsWith("image/")))
            .Take(4).ToList();
        StateHasChanged();
    }

    /// <summary>
    /// Picks the noun form for a member count: 1 gives the first form, 22 gives the second (last
    /// digit 2, and 22 is outside 12–14), and 0, 5 and 12 give the third.
    /// </summary>
    private static string MembersWord(int n) =>
        n == 1 ? "członek" :
        (n % 10 is >= 2 and <= 4 && n % 100 is < 12 or > 14) ? "członkowie" : "członków";

    // ---- Quick actions ---------------------------------------------------
    private async Task Call(bool video)
    {
        // Repeats the chat's call policy before dialing; a failed start is only written to the
        // console.
        if (_chat is null || !_chat.CallsEnabled || (video && !_chat.VideoEnabled)) return;
        try { await Calls.StartAsync(_chat.Id, video); }
        catch (Exception ex) { Console.WriteLine("[SYTARA] call: " + ex.Message); }
    }

    /// <summary>Opens this conversation and its in-chat search box.</summary>
    private void SearchInChat()
    {
        // Opens the chat only if it is not already active, then requests the search box and closes
        // this panel.
        if (Ui.ActiveChatId != ChatId) Ui.OpenChat(ChatId);
        ChatNav.RequestSearch(ChatId);
        Ui.CloseInfo();
    }

    /// <summary>
    /// Shows the media tab unless there is no media but some documents. For example, 0 media and 3
    /// docs opens docs, while 0 and 0 opens media.
    /// </summary>
    private void OpenGalleryDefault() =>
        _gallery = _mediaCount > 0 || _docCount == 0 ? "media" : "docs";

    // ---- Title/description editing ---------------------------------------
    private void StartTitle() { _title = _chat!.Title; _editTitle = true; }
    private void StartDesc() { _desc = _chat!.Description ?? ""; _editDesc = true; }

    private async Task TitleKey(KeyboardEventArgs e)
    {
        if (e.Key == "Enter") await SaveInfo();
        else if (e.Key == "Escape") _editTitle = false;
    }

    /// <summary>
    /// A field that is not being edited keeps the chat's current value. Both editors close before
    /// the check, so an empty title discards the edit, and a blank description is sent as null.
    /// </summary>
    private async Task SaveInfo()
    {
        if (_chat is null) return;
        var t = _editTitle ? _title.Trim() : _chat.Title;
        var d = _editDesc ? _desc.Trim() : _chat.Description;
        _editTitle = _editDesc = false;
        if (t.Length == 0) return;
        await Chat.UpdateChatInfoAsync(_chat.Id, t, string.IsNullOrWhiteSpace(d) ? null : d);
    }

    private async Task UploadAvatar(InputFileChangeEventArgs e)
    {
        if (_chat is null || e.File is null) return;
        // The type and size (10 × 1024 × 1024 = 10,485,760 bytes) are checked before any upload
        // starts.
        if (!e.File.ContentType.StartsWith("image/")) { _toast = "Wybierz plik graficzny."; return; }
        if (e.File.Size > 10 * 1024 * 1024) { _toast = "Zdjęcie może mieć maksymalnie 10 MB."; return; }
        _uploading = true;
        var url = await Chat.UploadFileAsync(_chat.Id, e.File);
        _uploading = false;
        if (url is null) { _toast = "Nie udało się przesłać zdjęcia."; return; }
        await Chat.SetChatAvatarAsync(_chat.Id, url);
    }

    // ---- Group policy & members -----------------------------------------
    private Task Policy(bool? calls = null, bool? video = null, bool? membersAdd = null, bool? onlyAdmins = null) =>
        Chat.SetChatPolicyAsync(_chat!.Id,
            calls ?? _chat.CallsEnabled, video ?? _chat.VideoEnabled,
            membersAdd ?? _chat.MembersCanAddOthers, onlyAdmins ?? _chat.OnlyAdminsCanEditInfo);

    private async Task SetAdmin(string userId, bool value)
    {
        _memberMenu = null;
        await Chat.SetMemberAdminAsync(_chat!.Id, userId, value);
    }

    private void Remove(string userId)
    {
        _memberMenu = null;
        Chat.RemoveMember(_chat!.Id, userId);
    }

    private void DirectMessage(string userId)
    {
        _memberMenu = null;
        var chat = Chat.OpenDirect(userId);
        Ui.OpenChat(chat.Id);
    }

    /// <summary>
    /// Toggles notifications: when the chat is muted, the row restores
    /// notifications right away; otherwise it opens the duration picker.
    /// </summary>
    private async Task NotifClick()
    {
        // Passing TimeSpan.Zero restores notifications immediately.
        if (_chat!.Muted) await Chat.MuteForAsync(_chat.Id, TimeSpan.Zero);
        else _muteDialog = true;
    }

    private async Task Mute(TimeSpan? d)
    {
        _muteDialog = false;
        await Chat.MuteForAsync(_chat!.Id, d);
    }

    /// <summary>
    /// The message returned by the export becomes the toast text.
    /// </summary>
    private async Task Export() =>
        _toast = await ExportService.ExportAsync(Chat, Js, ChatId, "txt");

    /// <summary>Receiving reports is an admin function; this client has no
    /// designated reports inbox, so point the user at their administrator.</summary>
    private void Report() =>
        _toast = "Aby zgłosić nadużycie, skontaktuj się z administratorem SYTARA w Twojej firmie.";

    // ---- Add members modal ----------------------------------------------
    private void OpenAdd() { _sel.Clear(); _q = ""; _adding = true; }

    private void TogglePick(string id)
    {
        // Remove returns false when the id was not selected, so one call both selects and
        // deselects.
        if (!_sel.Remove(id)) _sel.Add(id);
    }

    private void ConfirmAdd()
    {
        // The selection is copied to a list before the modal closes.
        Chat.AddMembers(_chat!.Id, _sel.ToList());
        _adding = false;
    }

    private void Leave()
    {
        _confirmLeave = false;
        // Zapamiętaj żeby nie wrócił spóźniony RevokeChatForMeAsync ani new_chat/
        // chat_info z serwera (leave_chat odnotowuje tylko nadawcę i czat zostaje).
        var id = _chat!.Id;
        ChatContextMenu.SelfLeft.Add(id);
        Ui.OpenChat(null);
        Chat.LeaveChat(id);
    }

    /// <summary>
    /// Events can arrive off the renderer's context, so InvokeAsync is used. Only Load reruns here,
    /// so media counters are not refreshed by change events.
    /// </summary>
    private void OnChanged() => InvokeAsync(() => { Load(); StateHasChanged(); });

    /// <summary>
    /// Removes the handlers added in OnInitialized so the services stop invoking this disposed
    /// panel.
    /// </summary>
    public void Dispose()
    {
        Chat.Changed -= OnChanged;
        Ui.Changed -= OnChanged;
    }
}
