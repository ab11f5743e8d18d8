/*
 * Shows the pins of one chat as a bar with one pin at a time, a progress strip, a button that
 * jumps to the pinned message and then steps to the next pin, an options capsule and a popup
 * listing all pins. The pin list is never stored: the Pins property rebuilds it from the chat
 * service's cache on every read, so _index is only a position that must be clamped again whenever
 * the cache shrinks. Pins are fetched once per ChatId. Later cache updates arrive through the
 * service's Changed event, subscribed in OnInitialized and removed in Dispose. Clicks report a
 * message id to the parent through OnJump.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Sytara.Shared;
using Sytara.Shared.Contracts;
using Sytara.UI.Services;

namespace Sytara.UI.Components;

/// <summary>Pasek przypiętych wiadomości nad listą (jak w Telegramie): nazwa+treść, licznik postępu,
/// rotacja po kolei i menu „wszystkie przypięte” z przechodzeniem do wiadomości.</summary>
public class PinnedBar : ComponentBase, IDisposable
{
    [Parameter, EditorRequired] public string ChatId { get; set; } = "";
    [Parameter] public Func<string, Task>? OnJump { get; set; }    // przewiń listę do wiadomości (messageId)
    [Inject] private IChatService Chat { get; set; } = default!;

    private const string Css = "b-bdsvnc37gz";   // atrybut zakresu stylów komponentu

    private int _index;           // aktualnie wyświetlona przypięta (0 = najnowsza)
    private bool _menu;           // mały kapsuła-menu pod przyciskiem rozwinięcia
    private bool _all;            // okno „wszystkie przypięte wiadomości”
    private string? _loadedChatId;         // ostatni pobrany czat (żeby nie ładować w kółko)

    /// <summary>
    /// Rebuilt on each access, so callers that read it several times in one pass, as
    /// BuildRenderTree does, should take a local copy. Expired pins are dropped against the current
    /// UTC time. Everyone-scope pins sort before personal ones, and within each group the most
    /// recently pinned comes first, which is why index 0 is the newest shared pin when one exists.
    /// </summary>
    private IReadOnlyList<PinInfo> Pins => Chat.GetCachedPins(ChatId)
        .Where(p => p.ExpiresAt == null || p.ExpiresAt > DateTimeOffset.UtcNow)
        .OrderByDescending(p => p.Scope == PinScope.Everyone)
        .ThenByDescending(p => p.PinnedAt).ToList();
    /// <summary>
    /// Clamps instead of trusting _index, because the cache can shrink between the moment _index
    /// was set and this read. With 2 pins and _index 5, this returns Pins[1].
    /// </summary>
    private PinInfo? Current => Pins.Count > 0 ? Pins[Math.Clamp(_index, 0, Pins.Count - 1)] : null;

    protected override void OnInitialized() => Chat.Changed += OnChanged;
    public void Dispose() => Chat.Changed -= OnChanged;

    /// <summary>
    /// The event can be raised off the renderer's context, so the reset and re-render are
    /// marshalled through InvokeAsync. An index past the end wraps to 0 instead of sticking on the
    /// last pin.
    /// </summary>
    private void OnChanged() => InvokeAsync(() => { if (_index >= Pins.Count) _index = 0; StateHasChanged(); });

    protected override async Task OnParametersSetAsync()
    {
        // Parameter sets that keep the same chat do not refetch. Switching chats resets the
        // rotation and closes both popups.
        if (_loadedChatId == ChatId) return;
        _loadedChatId = ChatId;
        _index = 0; _menu = false; _all = false;
        // A failed fetch is swallowed; the bar then shows whatever the cache already holds, or
        // nothing.
        try { await Chat.GetPinsAsync(ChatId); } catch { }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var pins = Pins;
        // With no active pins the component renders no markup at all, not even the wrapper div.
        if (pins.Count == 0) return;
        var p = Current!;
        int count = pins.Count;
        // Same clamped position as Current, kept as a number for the segment strip, the tooltip
        // and the highlighted list row.
        int cur = Math.Clamp(_index, 0, count - 1);

        // Sequence numbers are fixed literals per call site and stay unique across the helper
        // methods, which lets the diff match elements between renders. AddIcon consumes seq
        // through seq+2, hence the gaps after each icon call.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "pb");
        builder.AddAttribute(2, "role", "region");
        builder.AddAttribute(3, "aria-label", "Przypięte wiadomości");
        builder.AddAttribute(4, Css);
        // A single pin gets no progress strip.
        if (count > 1) RenderSegments(builder, count, cur);
        RenderMain(builder, pins, p, count, cur);
        builder.AddMarkupContent(38, "\n        ");

        builder.OpenElement(39, "div");
        builder.AddAttribute(40, "class", "pb-more");
        builder.AddAttribute(41, Css);

        builder.OpenElement(42, "button");
        builder.AddAttribute(43, "class", "v-icon-btn pb-chev " + (_menu ? "on" : ""));
        builder.AddAttribute(44, "title", "Opcje przypięcia");
        builder.AddAttribute(45, "aria-label", "Opcje przypięcia");
        builder.AddAttribute(46, "aria-haspopup", "menu");
        builder.AddAttribute(47, "aria-expanded", _menu);
        // Toggling the capsule always closes the full list, so at most one popup is open after
        // this click.
        builder.AddAttribute(48, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _menu = !_menu; _all = false; }));
        builder.AddAttribute(49, Css);
        AddIcon(builder, 50, "chevron-down", 18);
        builder.CloseElement();

        // One shared backdrop sits under whichever popup is open, and a click on it closes both.
        if (_menu || _all)
        {
            builder.OpenElement(53, "div");
            builder.AddAttribute(54, "class", "pb-backdrop");
            builder.AddAttribute(55, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _menu = false; _all = false; }));
            builder.AddAttribute(56, Css);
            builder.CloseElement();
        }
        if (_menu) RenderMenu(builder, p, count);
        if (_all) RenderAll(builder, pins, count, cur);

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>Paski postępu – okno maks. 4 segmentów wokół aktualnej przypiętej.</summary>
    private static void RenderSegments(RenderTreeBuilder builder, int count, int cur)
    {
        // The strip shows at most 4 segments, in a window that slides to keep the current pin
        // roughly centred. With count 7 and cur 5: shown is 4 and first is clamp(3, 0, 3) = 3, so
        // segments 3 to 6 appear and the third one is lit. With cur 0, first clamps to 0.
        int shown = Math.Min(count, 4);
        int first = Math.Clamp(cur - shown / 2, 0, count - shown);
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "pb-seg");
        builder.AddAttribute(7, "aria-hidden", "true");
        builder.AddAttribute(8, Css);
        for (int i = first; i < first + shown; i++)
        {
            builder.OpenElement(9, "i");
            builder.AddAttribute(10, "class", i == cur ? "on" : "");
            builder.AddAttribute(11, Css);
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    private void RenderMain(RenderTreeBuilder builder, IReadOnlyList<PinInfo> pins, PinInfo p, int count, int cur)
    {
        builder.OpenElement(12, "button");
        builder.AddAttribute(13, "class", "pb-main");
        // The tooltip uses 1-based numbering, so cur 0 of 3 reads as 1 of 3.
        builder.AddAttribute(14, "title", count > 1 ? $"Przypięta wiadomość {cur + 1} z {count} – kliknij, aby przejść" : "Przejdź do przypiętej wiadomości");
        builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Jump));
        builder.AddAttribute(16, Css);

        builder.OpenElement(17, "span");
        builder.AddAttribute(18, "class", "pb-ic " + (p.Scope == PinScope.Everyone ? "all" : ""));
        builder.AddAttribute(19, Css);
        AddIcon(builder, 20, "pin", 16);
        builder.CloseElement();
        builder.AddMarkupContent(23, "\n            ");

        builder.OpenElement(24, "span");
        builder.AddAttribute(25, "class", "pb-text");
        builder.AddAttribute(26, Css);
        builder.OpenElement(27, "b");
        builder.AddAttribute(28, Css);
        builder.AddContent(29, Who(p));
        builder.CloseElement();
        builder.AddContent(30, Body(p));
        builder.CloseElement();

        // The lock badge only appears when personal and shared pins are mixed, because only then
        // does the scope need to be told apart.
        if (p.Scope == PinScope.User && pins.Any(x => x.Scope == PinScope.Everyone))
        {
            builder.OpenElement(31, "span");
            builder.AddAttribute(32, "class", "pb-me");
            builder.AddAttribute(33, "title", "Przypięta tylko dla mnie");
            builder.AddAttribute(34, Css);
            AddIcon(builder, 35, "lock", 12);
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    private void RenderMenu(RenderTreeBuilder builder, PinInfo p, int count)
    {
        builder.OpenElement(57, "div");
        builder.AddAttribute(58, "class", "v-menu pb-menu");
        builder.AddAttribute(59, "role", "menu");
        builder.AddAttribute(60, Css);

        // The unpin entry is hidden when the user lacks the right to remove this pin.
        if (CanUnpin(p))
        {
            builder.OpenElement(61, "button");
            builder.AddAttribute(62, "role", "menuitem");
            builder.AddAttribute(63, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Unpin(p)));
            builder.AddAttribute(64, Css);
            AddIcon(builder, 65, "pin", 16);
            builder.AddContent(68, " Odepnij");
            builder.CloseElement();
        }

        builder.OpenElement(69, "button");
        builder.AddAttribute(70, "role", "menuitem");
        builder.AddAttribute(71, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, JumpOnly));
        builder.AddAttribute(72, Css);
        AddIcon(builder, 73, "chevron-right", 16);
        builder.AddMarkupContent(76, " Przejdź do wiadomości");
        builder.CloseElement();
        builder.AddMarkupContent(77, "\n                    ");

        builder.OpenElement(78, "button");
        builder.AddAttribute(79, "role", "menuitem");
        builder.AddAttribute(80, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _menu = false; _all = true; }));
        builder.AddAttribute(81, Css);
        AddIcon(builder, 82, "menu", 16);
        builder.AddMarkupContent(85, " Wszystkie przypięte ");
        builder.OpenElement(86, "small");
        builder.AddAttribute(87, "class", "pb-count");
        builder.AddAttribute(88, Css);
        builder.AddContent(89, count);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(90, "\n                    ");

        builder.OpenElement(91, "div");
        builder.AddAttribute(92, "class", "pb-exp");
        builder.AddAttribute(93, Css);
        // The expiry is converted to the viewer's local time before formatting.
        builder.AddContent(94, p.ExpiresAt is { } until ? $"Wygasa {until.LocalDateTime:dd.MM.yyyy HH:mm}" : "Przypięta na zawsze");
        builder.AddMarkupContent(95, " · ");
        builder.AddContent(96, p.Scope == PinScope.Everyone ? "dla wszystkich" : "tylko dla mnie");
        builder.CloseElement();

        builder.CloseElement();
    }

    private void RenderAll(RenderTreeBuilder builder, IReadOnlyList<PinInfo> pins, int count, int cur)
    {
        builder.OpenElement(97, "div");
        builder.AddAttribute(98, "class", "v-menu pb-all");
        builder.AddAttribute(99, "role", "dialog");
        builder.AddAttribute(100, "aria-label", "Wszystkie przypięte wiadomości");
        builder.AddAttribute(101, Css);

        builder.OpenElement(102, "div");
        builder.AddAttribute(103, "class", "pb-all-head");
        builder.AddAttribute(104, Css);
        builder.AddMarkupContent(105, $"<b {Css}>Przypięte wiadomości</b>");
        builder.OpenElement(106, "span");
        builder.AddAttribute(107, Css);
        builder.AddContent(108, count);
        builder.CloseElement();
        builder.AddMarkupContent(109, "\n                        ");
        builder.OpenElement(110, "button");
        builder.AddAttribute(111, "class", "v-icon-btn");
        builder.AddAttribute(112, "title", "Zamknij");
        builder.AddAttribute(113, "aria-label", "Zamknij");
        builder.AddAttribute(114, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _all = false; }));
        builder.AddAttribute(115, Css);
        AddIcon(builder, 116, "close", 16);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(119, "\n                    ");

        builder.OpenElement(120, "div");
        builder.AddAttribute(121, "class", "pb-all-list v-scroll");
        builder.AddAttribute(122, Css);
        for (int k = 0; k < count; k++)
        {
            var q = pins[k];
            // Copies k so each row's lambda keeps its own index; the loop variable itself would
            // hold count by the time a click runs.
            int qi = k;
            builder.OpenElement(123, "div");
            builder.AddAttribute(124, "class", "pb-item " + (qi == cur ? "cur" : ""));
            builder.AddAttribute(125, Css);

            builder.OpenElement(126, "button");
            builder.AddAttribute(127, "class", "pb-item-main");
            builder.AddAttribute(128, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => JumpToIndex(qi)));
            builder.AddAttribute(129, Css);
            builder.OpenElement(130, "span");
            builder.AddAttribute(131, "class", "pb-item-ic " + (q.Scope == PinScope.Everyone ? "all" : ""));
            builder.AddAttribute(132, Css);
            AddIcon(builder, 133, q.Scope == PinScope.Everyone ? "pin" : "lock", 13);
            builder.CloseElement();
            builder.AddMarkupContent(136, "\n                                    ");
            builder.OpenElement(137, "span");
            builder.AddAttribute(138, "class", "pb-item-body");
            builder.AddAttribute(139, Css);
            builder.OpenElement(140, "span");
            builder.AddAttribute(141, "class", "pb-item-top");
            builder.AddAttribute(142, Css);
            builder.OpenElement(143, "b");
            builder.AddAttribute(144, Css);
            // Strips the trailing ": " that Who appends for the bar, since here the name stands
            // alone in bold.
            builder.AddContent(145, Who(q).TrimEnd(' ', ':'));
            builder.CloseElement();
            builder.OpenElement(146, "small");
            builder.AddAttribute(147, Css);
            // Dates by the message's send time when the message is known, otherwise by the pin
            // time.
            builder.AddContent(148, Format.DayLabel(MsgOf(q)?.SentAt ?? q.PinnedAt));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(149, "\n                                        ");
            builder.OpenElement(150, "span");
            builder.AddAttribute(151, "class", "pb-item-text");
            builder.AddAttribute(152, Css);
            builder.AddContent(153, Body(q));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            if (CanUnpin(q))
            {
                builder.OpenElement(154, "button");
                builder.AddAttribute(155, "class", "v-icon-btn pb-item-x");
                builder.AddAttribute(156, "title", "Odepnij");
                builder.AddAttribute(157, "aria-label", "Odepnij");
                builder.AddAttribute(158, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Unpin(q)));
                builder.AddAttribute(159, Css);
                AddIcon(builder, 160, "close", 14);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>Ikona (komponent Icon) – zajmuje numery sekwencji seq..seq+2.</summary>
    private static void AddIcon(RenderTreeBuilder builder, int seq, string name, int size)
    {
        builder.OpenComponent<Icon>(seq);
        builder.AddComponentParameter(seq + 1, "Name", name);
        builder.AddComponentParameter(seq + 2, "Size", size);
        builder.CloseComponent();
    }

    /// <summary>Wiadomość z paska (cache czatu lub ta zapisana w pinie).</summary>
    private Message? MsgOf(PinInfo p) => Chat.GetMessage(ChatId, p.MessageId) ?? p.Message;

    private string Who(PinInfo p)
    {
        // Prefers the chat's live cache over the copy stored in the pin. An unknown message or
        // sender yields an empty name, and the text then starts with no prefix.
        var m = MsgOf(p); if (m == null) return "";
        var u = Chat.GetUser(m.SenderId);
        // The current user is shown as "Ty"; others are shown by the first space-separated word of
        // the display name.
        return u == null ? "" : (u.Id == Chat.CurrentUser?.Id ? "Ty" : u.DisplayName.Split(' ')[0]) + ": ";
    }
    private string Body(PinInfo p)
    {
        // An unknown message falls back to a generic label instead of an empty line.
        var m = MsgOf(p); return m == null ? "Wiadomość" : MessageBubble.Preview(m);
    }

    /// <summary>Zespół pinów (scope 0) może odpinać każdy z praw; prywatny (scope 1) tylko jego właściciel.</summary>
    private bool CanUnpin(PinInfo p) => p.Scope == PinScope.User || Chat.CanPinForEveryone(ChatId);

    private async Task Jump()                                   // przejście do aktualnej i kolejna rotacja
    {
        // The jump is sent first and the rotation advances afterwards. With 3 pins and _index 2,
        // the index wraps to 0, so repeated clicks cycle through every pin.
        var p = Current; if (p == null) return;
        if (OnJump != null) await OnJump(p.MessageId);
        // Pins is re-read after the await, so the modulus uses the count as it stands then.
        if (Pins.Count > 1) _index = (_index + 1) % Pins.Count;
    }
    /// <summary>
    /// Unlike Jump, this leaves _index unchanged, so the bar keeps showing the same pin.
    /// </summary>
    private async Task JumpOnly() { _menu = false; var p = Current; if (p != null && OnJump != null) await OnJump(p.MessageId); }
    /// <summary>
    /// Sets _index before reading Current, so the bar switches to the chosen row, clamped if the
    /// list shrank meanwhile.
    /// </summary>
    private async Task JumpToIndex(int i) { _all = false; _index = i; var p = Current; if (p != null && OnJump != null) await OnJump(p.MessageId); }

    private async Task Unpin(PinInfo p)
    {
        _menu = false;
        // The unpin and the refetch run in order, and a failure in either is swallowed, leaving
        // the cache as the service left it.
        try { await Chat.UnpinMessageAsync(ChatId, p.Id); await Chat.GetPinsAsync(ChatId); } catch { }
        // Runs after the refetch so the checks see the reduced list. When the last pin goes, the
        // list popup closes and the bar renders nothing.
        if (_index >= Pins.Count) _index = 0;
        if (Pins.Count == 0) _all = false;
    }
}
