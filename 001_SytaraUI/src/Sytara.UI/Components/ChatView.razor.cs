using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Sytara.Shared;
using Sytara.UI.Services;

namespace Sytara.UI.Components;

public partial class ChatView : ComponentBase, IAsyncDisposable
{
    [Inject] private ICallService Calls { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private UiState Ui { get; set; } = null!;
    [Inject] private IChatService Chat { get; set; } = null!;

    [Parameter] public string ChatId { get; set; } = "";

    private bool _atBottom = true;
    private string MediaKey => "media-" + ChatId;

    private bool VideoAllowed => _chat is { CallsEnabled: true, VideoEnabled: true };

    private bool HasMore => !s_done.Contains(ChatId) && Chat.HasMoreHistory(ChatId);

    private const int PageSize = 50;
    private Chat? _chat;
    private ElementReference _scrollRef;
    private ElementReference _sentinelRef;
    private IJSObjectReference? _mod;
    private DotNetObjectReference<ChatView>? _self;
    private string? _loadedId;
    private string? _lastMsgId;
    private int _unreadAtOpen;
    private string? _unreadFromId;   // the first unread message, so arrivals don't move the marker
    private int _newWhileAway;

    private string? _infoMsg;
    private bool _scrollPending, _smooth;
    private bool _menuOpen, _searchOpen, _loadingOlder, _observe;
    private string _search = "";
    private (double h, double top)? _restore;
    private string? _jumpTo;
    private (string chat, string msg)? _pinReq;
    /// True while we're switching INTO search by closing another panel —
    /// so OnSidePanel (fired by that close) doesn't then close search itself.
    private bool _openingSearch;

    // Multi-select mode — lets the user check several messages at once.
    private bool _selectMode;
    private readonly HashSet<string> _selected = new();
    private string? _saveContact;    // userId to prefill the save-contact dialog

    /// Cross-component request: asks this chat to enter select mode (optionally
    /// with a message pre-selected). Consumed in <see cref="ConsumeSelect"/>
    /// whenever its target chat is the one rendered.
    private static (string chat, string? msg)? s_selectReq;
    private static event Action? SelectRequested;

    /// <summary>
    /// Every live ChatView is notified, but only the one whose ChatId matches consumes the request.
    /// If none matches, it stays pending until that chat is opened.
    /// </summary>
    public static void RequestSelect(string chatId, string? messageId = null)
    {
        s_selectReq = (chatId, messageId);
        SelectRequested?.Invoke();
    }

    // Chats whose history is fully loaded — a short page means nothing older exists.
    internal static readonly HashSet<string> s_done = new();

    protected override void OnInitialized()
    {
        PinDialog.Requested += OnPinRequested;
        Chat.Changed += OnChanged;
        Chat.Typing += OnTyping;
        Ui.Changed += OnUi;
        ChatNav.Changed += OnNav;
        ContactNav.Changed += OnContactNav;
        SelectRequested += OnSelectRequested;
        SaveContactDialog.Requested += OnSaveContactRequested;
    }

    protected override void OnParametersSet()
    {
        _chat = Chat.GetChat(ChatId);

        if (_loadedId != ChatId)
        {
            _loadedId = ChatId;
            // Baseline the real unread count BEFORE MarkRead zeroes it —
            // the unread divider is drawn from this count.
            _unreadAtOpen = _chat?.Unread ?? 0;
            _unreadFromId = null;
            var msgs0 = Chat.GetMessages(ChatId);
            // This is the baseline for OnChanged, so only messages arriving after opening count as
            // new.
            _lastMsgId = msgs0.Count > 0 ? msgs0[^1].Id : null;
            // A short first page already means "nothing older" — skip the auto-fetch.
            if (msgs0.Count > 0)
            {
                // Only server-confirmed messages count toward the page, since "tmp-" ids are local
                // sends. For example, 30 real messages plus 2 pending give 30 < 50, so the chat is
                // marked done and the top observer never fetches older history for it.
                if (msgs0.Count(m => !m.Id.StartsWith("tmp-")) < PageSize)
                    s_done.Add(ChatId);
            }
            _newWhileAway = 0;
            _atBottom = true;
            _searchOpen = false; _search = "";
            _menuOpen = false;
            _infoMsg = null;
            if (_selectMode)
            {
                _selectMode = false;
                _selected.Clear();
                // Leaving the previous chat's select mode also removes its Escape listener.
                _ = UnlistenEsc();
            }
            // This runs after the previous chat's select state is cleared, so a request aimed at
            // the newly opened chat survives the reset.
            if (ConsumeSelect())
                _ = InvokeAsync(ListenEsc);
            _scrollPending = true;
            _smooth = false;
            _observe = true;
            if (_chat is not null)
            {
                Chat.MarkRead(ChatId);
                // Opening the chat clears a manual unread mark.
                if (_chat.MarkedUnread)
                    _ = Chat.MarkUnreadAsync(ChatId, false);
            }
            // Jump to a message on opening (from a pinned/result link).
            if (ChatNav.PendingJump is { } pj && pj.chat == ChatId)
            {
                _jumpTo = pj.msg;
                ChatNav.ConsumeJump();
            }

            // Open straight into chat search.
            if (ChatNav.SearchRequest == ChatId)
            {
                ChatNav.ConsumeSearch();
                _searchOpen = true;
            }

            // Open a message's info panel — via MessageInfoPanel.
            if (ChatNav.InfoRequest is var iq && iq?.chat == ChatId)
            {
                ChatNav.ConsumeInfo();
                _infoMsg = iq.Value.msg;
                _searchOpen = false;
            }
        }
    }

    // Live subtitle: last seen for 1:1, follower count for channels, otherwise
    // member names — replaced by the typing text while someone here types.
    private string Subtitle
    {
        get
        {
            if (_chat is null) return "";
            var typing = TypingText.Describe(Chat, _chat, false);
            // The trailing ellipsis is dropped from the typing text in the header.
            if (typing is not null) return typing.TrimEnd('…');
            if (_chat.Kind == ChatKind.OneToOne)
            {
                var peer = _chat.PeerId is null ? null : Chat.GetUser(_chat.PeerId);
                return peer is null ? "" : Format.LastSeen(peer);
            }
            if (_chat.Kind == ChatKind.Channel) return $"Kanał · {_chat.MemberIds.Count} obserwujących";
            // Each member shows by the first word of their display name, or "Ty" for the current
            // user. Users the service doesn't know are left out.
            var names = _chat.MemberIds.Select(id => id == Chat.CurrentUser?.Id ? "Ty" : Chat.GetUser(id)?.DisplayName.Split(' ')[0])
                .Where(n => n is not null);
            return string.Join(", ", names);
        }
    }

    private async Task Call(bool video)
    {
        // This is the same condition as VideoAllowed, checked again in case the chat changed after
        // the buttons rendered.
        if (_chat is null || !_chat.CallsEnabled || (video && !_chat.VideoEnabled))
            return;
        try { await Calls.StartAsync(ChatId, video); }
        catch (Exception ex) { Console.WriteLine("[SYTARA] call: " + ex.Message); }
    }

    // ---- JS: scroll behaviour ----

    private async Task EnsureModule()
    {
        if (_mod is not null) return;
        try
        {
            _mod = await JS.InvokeAsync<IJSObjectReference>("import", "./_content/Sytara.UI/sytara-chat.js");
        }
        catch (Exception ex) { Console.WriteLine("[SYTARA] sytara-chat.js: " + ex.Message); }
    }

    /// Called from JS when the user scrolls near the top.
    [JSInvokable]
    public Task OnTopReached() => InvokeAsync(LoadOlder);

    private async Task<int> LoadOlder()
    {
        // This is a re-entrancy guard. Returning 0 lets the paging loops in JumpTo and JumpToDate
        // stop.
        if (_loadingOlder || !HasMore || _chat is null) return 0;
        _loadingOlder = true;
        // The loading state is rendered before the fetch starts.
        StateHasChanged();

        double h = 0, top = 0;
        await EnsureModule();
        try
        {
            if (_mod is not null)
            {
                var s = await _mod.InvokeAsync<ScrollInfo>("getScroll", _scrollRef);
                h = s.Height; top = s.Top;
            }
        }
        catch { }

        var id = ChatId;
        var added = 0;
        try
        {
            added = await Chat.LoadOlderAsync(id);
            if (added < PageSize) s_done.Add(id);   // a short page: the start was reached
        }
        catch (Exception ex) { Console.WriteLine("[SYTARA] older: " + ex.Message); }
        _loadingOlder = false;

        // The scroll snapshot belongs to the chat that started the load, so it is not applied to a
        // chat opened in the meantime. s_done was still updated under the captured id.
        if (id != ChatId) return added; // the chat changed while loading
        // This is the scroll height and top taken before the older page was prepended. It is
        // handed to restoreScroll after the next render, once the new messages are in the DOM.
        _restore = (h, top);
        StateHasChanged();
        return added;
    }

    private async Task ToggleSearch()
    {
        // Opening search from a closed state: only one side panel at a time.
        if (!_searchOpen)
        {
            // This flag is set only while other panels are closed, and finally resets it even if a
            // close throws.
            _openingSearch = true;
            try
            {
                if (ContactNav.UserId is not null) ContactNav.Close();
                if (Ui.InfoPanelOpen) Ui.CloseInfo();
            }
            finally { _openingSearch = false; }
        }
        _searchOpen = !_searchOpen;
        _search = "";
        await Task.CompletedTask;
    }

    /// Another panel (contact / chat info) opened over the chat view — the search
    /// panel lives in the same grid side slot, so it must give way.
    private void OnSidePanel()
    {
        if (_openingSearch || !_searchOpen) return;
        if (Ui.InfoPanelOpen || ContactNav.UserId is not null)
        {
            _searchOpen = false; _search = "";
        }
    }

    private void CloseSearch() { _searchOpen = false; _search = ""; }

    /// Jump to the first message on/after a chosen calendar day (calendar picker).
    /// Loads older pages just enough to reach that date, then scrolls to it.
    private async Task JumpToDate(DateTime day)
    {
        // Page back while the oldest loaded message is still after the target day.
        for (var page = 0; page < 60; page++)
        {
            var cur = Chat.GetMessages(ChatId);
            if (cur.Count > 0 && cur[0].SentAt.LocalDateTime.Date < day) break;
            if (!HasMore) break;
            var added = await LoadOlder();
            if (added == 0 && !HasMore) break;
            await Task.Delay(20);
        }
        // Land on the first message of that day (it's near the top now).
        var target = Chat.GetMessages(ChatId)
                         .FirstOrDefault(m => m.SentAt.LocalDateTime.Date >= day)
                  ?? Chat.GetMessages(ChatId).LastOrDefault();
        if (target is not null) await JumpTo(target.Id);
    }

    // ---- multi-select mode ----

    private void OnSelectRequested() => InvokeAsync(async () =>
    {
        if (ConsumeSelect()) { StateHasChanged(); await ListenEsc(); }
    });

    /// Picks up a pending select request for THIS chat from <see cref="s_selectReq"/>.
    private bool ConsumeSelect()
    {
        if (s_selectReq is not { } req || req.chat != ChatId) return false;
        s_selectReq = null;
        _selectMode = true;
        _menuOpen = false;
        if (req.msg is not null) _selected.Add(req.msg);
        return true;
    }

    private void ToggleSelect(string[] ids)
    {
        // If any of the ids is already selected, all of them are deselected; otherwise all are
        // selected. For example, with {a, b} where a is checked, both end up unchecked.
        if (ids.Any(_selected.Contains))
            foreach (var id in ids) _selected.Remove(id);
        else
            foreach (var id in ids) _selected.Add(id);
    }

    private void ExitSelect()
    {
        _selectMode = false;
        _selected.Clear();
        _ = UnlistenEsc();
        StateHasChanged();
    }

    private async Task ListenEsc()
    {
        await EnsureModule();
        // One reference is shared by the Escape listener and the top observer, and it is disposed
        // once in DisposeAsync.
        _self ??= DotNetObjectReference.Create(this);
        try { if (_mod is not null) await _mod.InvokeVoidAsync("listenEscape", _self); } catch { }
    }

    private async Task UnlistenEsc()
    {
        try { if (_mod is not null) await _mod.InvokeVoidAsync("unlistenEscape"); } catch { }
    }

    /// Called from JS on Esc — leaves select mode.
    [JSInvokable]
    public Task OnEscape() => InvokeAsync(() =>
    {
        if (_selectMode) ExitSelect();
    });

    // ---- save-contact dialog ----

    private void OnSaveContactRequested(string userId) => InvokeAsync(() =>
    {
        // A null id becomes an empty string, so _saveContact is non-null after any request.
        _saveContact = userId ?? "";
        StateHasChanged();
    });

    /// Scroll to a specific message (load older pages if it isn't rendered yet).
    private async Task JumpTo(string messageId)
    {
        await EnsureModule();
        // At most 40 pages, which is 2000 messages at PageSize 50, are loaded while looking for
        // the target.
        const int maxPages = 40;
        for (var page = 0; page < maxPages; page++)
        {
            if (Chat.GetMessage(ChatId, messageId) is not null)
            {
                StateHasChanged();
                // This gives the render time to put the message element into the DOM before
                // scrolling to it.
                await Task.Delay(30);
                try
                {
                    if (_mod is not null
                        && await _mod.InvokeAsync<bool>("scrollToMessage", "msg-" + messageId))
                    {
                        _atBottom = false;   // we're away from the bottom now
                        StateHasChanged();   // show the scroll-to-bottom button
                    }
                }
                catch { }
                return;
            }
            if (!HasMore) return; // reached the beginning — not found
            var added = await LoadOlder();
            // A page that added nothing, with no more history left, ends the search.
            if (added == 0 && !HasMore) return;
            await Task.Delay(20);
        }
    }

    /// JS scroll listener: keep the scroll-to-bottom button in sync with the actual
    /// position, so scrolling back down by hand hides it (not only the button click).
    private async Task OnScroll()
    {
        try
        {
            var near = await JS.InvokeAsync<bool>("sytara.isNearBottom", _scrollRef);
            if (near != _atBottom)
            {
                _atBottom = near;
                if (near) _newWhileAway = 0; // reached the end — badge no longer relevant
                StateHasChanged();
            }
        }
        catch { }
    }

    /// Scroll to the bottom and align the state — the button simply hides.
    private async Task ScrollBottom(bool smooth)
    {
        _newWhileAway = 0;
        _atBottom = true;
        try { await JS.InvokeVoidAsync("sytara.scrollToBottom", _scrollRef, smooth); }
        catch { }
    }

    private void OnChanged()
    {
        InvokeAsync(async () =>
        {
            _chat = Chat.GetChat(ChatId);

            var msgs = Chat.GetMessages(ChatId);
            var lastId = msgs.Count > 0 ? msgs[^1].Id : null;
            // Follow new messages only when the last message actually CHANGED —
            // availability/typing touches must not drag the view.
            if (lastId != _lastMsgId && lastId is not null)
            {
                var prev = _lastMsgId is null ? -1 : FindIndex(msgs, _lastMsgId);
                // This counts the messages appended after the previous last one. With 10 messages
                // and the old last at index 6, that gives 10 − 1 − 6 = 3. If the old last can't be
                // found, or there was none, it counts as a single arrival.
                var added = prev < 0 ? 1 : msgs.Count - 1 - prev;
                var last = msgs[^1];
                var near = true;
                try { near = await JS.InvokeAsync<bool>("sytara.isNearBottom", _scrollRef); }
                catch { }

                // Your own sends always follow to the bottom, even when scrolled away. Only other
                // people's messages feed the "new while away" badge.
                if (near || last.SenderId == Chat.CurrentUser?.Id)
                {
                    _scrollPending = true;
                    _smooth = true;
                }
                else if (added > 0)
                {
                    _newWhileAway += added;
                }
                // Open view: the new message arrived while we're already at the bottom —
                // mark the chat read.
                if (_chat is not null && _chat.Unread > 0 && near) Chat.MarkRead(ChatId);
            }
            // This is updated on every change, so the next comparison is against the current last
            // message.
            _lastMsgId = lastId;
            StateHasChanged();
        });
    }

    private static int FindIndex(IReadOnlyList<Sytara.Shared.Message> l, string id)
    {
        // The search runs from the end because the previous last message is normally near the
        // tail.
        for (int i = l.Count - 1; i >= 0; i--) if (l[i].Id == id) return i;
        return -1;
    }

    private void OnTyping(string chatId, string userId)
    {
        if (chatId == ChatId) InvokeAsync(StateHasChanged);
    }
    private void OnUi() { OnSidePanel(); InvokeAsync(StateHasChanged); }
    private void OnContactNav() { OnSidePanel(); InvokeAsync(StateHasChanged); }

    private void OnPinRequested(string chatId, string messageId)
    {
        InvokeAsync(() => { _pinReq = (chatId, messageId); StateHasChanged(); });
    }

    /// Jump from the pinned bar to a pinned message.
    private Task JumpToPinned(string messageId) => JumpTo(messageId);

    private void OnNav() => InvokeAsync(async () =>
    {
        // This is the same consumption as in OnParametersSet, but for a chat that is already open.
        if (ChatNav.PendingJump is { } pj && pj.chat == ChatId)
        {
            ChatNav.ConsumeJump();
            await JumpTo(pj.msg);
        }
        if (ChatNav.InfoRequest is var iq && iq?.chat == ChatId)
        {
            ChatNav.ConsumeInfo();
            _infoMsg = iq.Value.msg;
            _searchOpen = false;                // one panel at a time
            StateHasChanged();
        }
        // A search request for this chat: open search over it.
        if (ChatNav.SearchRequest == ChatId)
        {
            ChatNav.ConsumeSearch();
            if (!_searchOpen) await ToggleSearch();
        }
    });

    /// Banner text for the history horizon.
    private static string HistoryText(DateTimeOffset from, IReadOnlyList<Sytara.Shared.Message> msgs)
    {
        // A system notice right at the horizon (the join itself) means nothing
        // older is visible.
        var firstMsg = msgs.Count > 0 ? msgs[0] : null;
        // The notice counts if it falls within 2 minutes of the horizon on either side, since
        // Duration is absolute.
        if (firstMsg is not null && firstMsg.Kind == MessageKind.System
            && (firstMsg.SentAt - from).Duration() < TimeSpan.FromMinutes(2))
            return "Dołączono do grupy – brak dostępu do wcześniejszej historii";
        // An empty history joined less than 2 minutes ago gets the same notice.
        if (msgs.Count == 0 && DateTimeOffset.UtcNow - from < TimeSpan.FromMinutes(2))
            return "Dołączono do grupy – brak dostępu do wcześniejszej historii";
        return $"Historia dostępna od {from.LocalDateTime:dd.MM.yyyy}";
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // A pending jump takes precedence over snapping to the bottom.
        if (_chat is null) return;
        // Restoring after a prepend runs before any bottom snap, in the same render pass.
        if (_restore is var r && r is not null)
        {
            _restore = null;
            await EnsureModule();
            try
            {
                if (_mod is not null) await _mod.InvokeVoidAsync("restoreScroll", _scrollRef, r.Value.h, r.Value.top);
            }
            catch { }
        }
        // While a jump is pending, the bottom snap is skipped. Clearing _scrollPending below keeps
        // it from firing on a later render and undoing the jump.
        if (_scrollPending && _jumpTo is null)
        {
            _scrollPending = false;
            await ScrollBottom(_smooth);
        }

        // This runs once per chat switch, after render, so _scrollRef and _sentinelRef are bound
        // before the top observer is attached.
        if (_observe)
        {
            _observe = false;
            await EnsureModule();
            _self ??= DotNetObjectReference.Create(this);
            try { if (_mod is not null) await _mod.InvokeVoidAsync("observeTop", _scrollRef, _sentinelRef, _self); }
            catch { }
            // Nothing loaded yet but history exists — fetch the first page.
            if (Chat.GetMessages(ChatId).Count == 0 && HasMore)
                _ = InvokeAsync(LoadOlder);
        }

        if (_jumpTo is { } target)
        {
            _jumpTo = null;
            _scrollPending = false;
            await JumpTo(target);
        }
    }

    public async ValueTask DisposeAsync()
    {
        PinDialog.Requested -= OnPinRequested;
        Chat.Changed -= OnChanged;
        Chat.Typing -= OnTyping;
        Ui.Changed -= OnUi;
        ContactNav.Changed -= OnContactNav;
        ChatNav.Changed -= OnNav;
        SelectRequested -= OnSelectRequested;
        SaveContactDialog.Requested -= OnSaveContactRequested;
        // The Escape listener and observer are unhooked before the module is disposed, since the
        // module can't be called afterwards. _self is released last, after JS no longer holds it.
        await UnlistenEsc();
        try
        {
            if (_mod is not null)
            {
                await _mod.InvokeVoidAsync("unobserve", _scrollRef);
                await _mod.DisposeAsync();
            }
        }
        catch { }
        _self?.Dispose();
    }

    private sealed record ScrollInfo(double Top, double Height, double Client);
}
