using Microsoft.JSInterop;
using Sytara.Shared;

namespace Sytara.UI.Services;

/// <summary>
/// Decides what to pull the user's attention to and how: an in-app toast, a system
/// notification (shown through the service worker so it can be tapped to jump to the
/// chat) and a sound — while honouring the user's settings:
/// • the work schedule (no sounds / no notifications outside working hours, unless the
///   user allows them anyway) and a manual "do not disturb" override;
/// • per-chat mute (a muted chat only speaks up for important messages);
/// • the user's own messages and messages of a chat that's already open produce
///   nothing.
/// </summary>
public sealed class NotificationCoordinator
{
    private readonly IJSRuntime _js;
    private readonly IChatService _chat;
    private readonly UiState _ui;
    private readonly UserPrefs _prefs;
    private readonly SoundService _sound;
    private readonly Func<bool> _systemNotifyAllowed;
    private readonly HashSet<string> _seen = new();
    private bool _visible = true;

    /// <summary>In-app toast fired when the app is open but another chat is active.</summary>
    public event Action<string, string, string>? InAppNotification;

    public NotificationCoordinator(IJSRuntime js, IChatService chat, UiState ui, UserPrefs prefs,
                                   SoundService sound, Func<bool> systemNotifyAllowed)
    {
        _js = js; _chat = chat; _ui = ui; _prefs = prefs; _sound = sound; _systemNotifyAllowed = systemNotifyAllowed;
    }

    internal void SetVisible(bool v) => _visible = v;

    private async Task<bool> HiddenAsync()
    {
        try { return await _js.InvokeAsync<bool>("sytaraPush.isHidden"); }
        catch { return !_visible; }
    }

    public async Task OnMessageAsync(Message m)
    {
        // De-dup: the same event can arrive more than once.
        if (!_seen.Add(m.Id)) return;
        // Clearing everything at 5000 ids bounds memory. A repeat of an already-seen id can then
        // get through once, but the two-minute staleness check below drops most such repeats.
        if (_seen.Count > 5000) _seen.Clear();

        var me = _chat.CurrentUser;
        if (me == null || m.SenderId == me.Id || m.Kind == MessageKind.System) return;
        // Ignore stale arrivals (reconnect backlog).
        if (DateTimeOffset.UtcNow - m.SentAt.ToUniversalTime() > TimeSpan.FromMinutes(2)) return;

        // Without this yield, GetChat or the reply lookup below may run before the message is in
        // the chat.
        await Task.Yield(); // let the service finish adding the message to the chat first

        var chat = _chat.GetChat(m.ChatId);
        if (chat == null) return;

        // A "*" entry in Mentions addresses everyone. A reply to one of my own messages also
        // counts as a mention.
        var mentioned = (m.Mentions is { Count: > 0 } mentions && (mentions.Contains(me.Id) || mentions.Contains("*"))) ||
                IsImportant(m.Text, me) ||
                (m.ReplyToId != null && _chat.GetMessage(m.ChatId, m.ReplyToId)?.SenderId == me.Id);

        var sender = _chat.GetUser(m.SenderId);
        var senderName = sender?.DisplayName ?? "SYTARA";
        var title = chat.Kind == ChatKind.Direct ? senderName : chat.Title;
        var body = _prefs.Data.PreviewInNotifications ? Preview(m) : "Nowa wiadomość";
        if (_prefs.Data.PreviewInNotifications && chat.Kind != ChatKind.Direct) body = senderName + ": " + body;
        // A mention outranks the chat kind, so a mention in a direct chat plays the mention sound.
        var kind = mentioned ? SoundKind.Mention : chat.Kind == ChatKind.Direct ? SoundKind.DirectMessage : SoundKind.GroupMessage;
        await DeliverAsync(chat, kind, mentioned ? "❗ " + title : title, body, mentioned, icon: IconOf(sender?.AvatarUrl));
    }

    /// <summary>
    /// A call reaching the signed-in user — ringing, or a missed call. Goes through
    /// the same rules as messages: DND, working schedule, notification permission,
    /// and the worker rings only for a running call (a missed call doesn't ring).
    /// </summary>
    public async Task OnCallAsync(string chatId, string callId, string callerId, bool isVideo, bool missed)
    {
        var me = _chat.CurrentUser;
        var chat = _chat.GetChat(chatId);
        if (me == null || chat == null || callerId == me.Id) return;
        // Mute silences only missed calls. A ringing call still comes through in a muted chat.
        if (missed && IsMuted(chat)) return;
        // Unlike messages, calls have no importance exception to the work schedule.
        if (!(me.WorkSchedule?.IsWorkingAt(DateTimeOffset.UtcNow) ?? me.IsWorkingNow) && !me.NotifyOutsideWork) return;
        if (_prefs.Data.IsDndActive || !_systemNotifyAllowed()) return;
        // Calls never produce a toast or a sound here; they notify only while the page is hidden.
        if (!await HiddenAsync()) return; // a call screen is already in front — nothing to pull

        var caller = _chat.GetUser(callerId);
        var name = caller?.DisplayName ?? "SYTARA";
        var kind = isVideo ? "wideo" : "głosowe";
        var title = missed ? $"Nieodebrane połączenie {kind}" : $"📞 Połączenie {kind}";
        var body = chat.Kind == ChatKind.Direct ? name : $"{name} · {chat.Title}";
        try
        {
            // The missed:/call: prefixes keep the ringing and missed entries of one call under
            // different tags.
            await _js.InvokeAsync<bool>("sytaraPush.show", title, body, (missed ? "missed:" : "call:") + callId, chatId,
                IconOf(caller?.AvatarUrl), !missed /* ring only for a call we can answer */);
        }
        catch { /* worker/permission issues — there's no in-app incoming-call UI to fall back to */ }
    }

    /// <summary>System image reference for a profile picture: https:// URLs or
    /// data:image/... URIs under 200 000 characters (the notification tray only takes small images).</summary>
    private static string? IconOf(string? url) =>
        url is { Length: > 0 } s && (s.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
            s.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase)) && s.Length < 200_000
            ? s : null;

    /// <summary>Task due reminders and other chat activity.</summary>
    public async Task OnActivityAsync(string chatId, bool isMention, string title, string body)
    {
        var me = _chat.CurrentUser;
        var chat = _chat.GetChat(chatId);
        if (me == null || chat == null) return;
        // Activity uses a per-chat "act-" tag, separate from message notifications, which are
        // tagged with the bare chat id.
        await DeliverAsync(chat, isMention ? SoundKind.Mention : SoundKind.GroupMessage, title, body,
            isMention, tag: "act-" + chatId);
    }

    private async Task DeliverAsync(Chat chat, SoundKind kind, string title, string body, bool important, string? tag = null, string? icon = null)
    {
        // The null-forgiving operator holds because every caller returns early when CurrentUser is
        // null.
        var me = _chat.CurrentUser!;
        if (IsMuted(chat) && !important) return;

        var inWork = me.WorkSchedule?.IsWorkingAt(DateTimeOffset.UtcNow) ?? me.IsWorkingNow;
        if (!inWork && !me.NotifyOutsideWork && !important) return;
        // DND is checked after mute and the schedule, and it alone also silences important
        // messages.
        if (_prefs.Data.IsDndActive) return;

        var hidden = await HiddenAsync();
        var looking = !hidden && _ui.ActiveChatId == chat.Id;
        // When the user is already looking at this chat, the only possible output is a sound, and
        // only if the preference allows it.
        if (looking && !_prefs.Data.InAppSoundsWhenFocused) return;

        await _sound.PlayNotificationAsync(kind);
        if (looking) return; // the in-chat view and badges already show it

        // When the page is hidden and system notifications aren't allowed, the sound is all the
        // user gets.
        if (hidden && _systemNotifyAllowed())
        {
            // Through the service worker: clicking it focuses/opens the app and jumps
            // to the chat.
            try { await _js.InvokeAsync<bool>("sytaraPush.show", title, body, tag ?? chat.Id, chat.Id, icon, false); }
            catch { /* worker/permission issues — the sound and badges still cover it */ }
        }
        else if (!hidden)
        {
            InAppNotification?.Invoke(chat.Id, title, body); // toast + tray entry
        }
    }

    /// <summary>"Muted" chats stay quiet — unless the mute has a deadline that's already passed.</summary>
    internal static bool IsMuted(Chat c) => c.Muted && (c.MutedUntil == null || c.MutedUntil > DateTimeOffset.UtcNow);

    /// <summary>True only for messages that really need attention: an explicit mention
    /// (@wszyscy / @all / !pilne / #pilne, or @ followed by my name, first name or
    /// username). Names without an @ don't count.</summary>
    private static bool IsImportant(string? text, SytaraUser me)
    {
        if (string.IsNullOrEmpty(text)) return false;
        bool Has(string s) => text.Contains(s, StringComparison.OrdinalIgnoreCase);
        var first = me.DisplayName.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
        // A first name of one or two letters is skipped to avoid matching short fragments. The
        // null entries are filtered out on the next line.
        var phrases = new[] { "@wszyscy", "@all", "!pilne", "#pilne", "@" + me.DisplayName, first is { Length: > 2 } ? "@" + first : null, string.IsNullOrEmpty(me.Username) ? null : "@" + me.Username };
        return phrases.Any(p => p is { Length: > 0 } && Has(p));
    }

    /// <summary>
    /// A 200-character text becomes its first 140 characters plus "…", 141 in all.
    /// </summary>
    private static string Preview(Message m) => m.Kind switch
    {
        MessageKind.Image => "📷 Zdjęcie",
        MessageKind.File => "📎 Plik",
        MessageKind.Voice => "🎤 Wiadomość głosowa",
        MessageKind.Poll => "📊 Ankieta",
        _ => m.Text.Length > 140 ? m.Text[..140] + "…" : m.Text
    };
}
