/*
 * Shows a full-screen dialog for the image or video message held in ChatNav.Image, and renders
 * nothing while that message or its attachment is null. Each render rebuilds the ordered media
 * list of that message's chat and finds the current index. The keyboard, touch, arrow and
 * thumbnail handlers capture that list and index, and they move by passing a neighbour to
 * ChatNav.ShowImage. The component subscribes to ChatNav.Changed, resets zoom whenever the shown
 * id changes, and moves focus into the dialog after the render that follows opening. The header
 * actions close the viewer first and then update UiState so the chat view takes over.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Sytara.Shared;
using Sytara.UI.Services;

namespace Sytara.UI.Components;

/// <summary>
/// Pełnoekranowy podgląd multimediów - zdjęć i filmów. Poruszanie się odbywa
/// w obrębie multimediów tej samej rozmowy (strzałki, miniatury, swipe na telefonie),
/// przeciągnięcie w dół lub Esc zamyka podgląd.
/// </summary>
public class Lightbox : ComponentBase, IDisposable
{
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private UiState Ui { get; set; } = default!;
    [Inject] private IChatService Chat { get; set; } = default!;

    /// <summary>
    /// Root dialog element, captured during render and passed to the JS focus call once the dialog
    /// has opened.
    /// </summary>
    private ElementReference _root;
    /// <summary>
    /// Zoom toggle for images, flipped by clicking the picture. Refresh resets it when the shown
    /// message changes, and while it is set TouchEnd ignores swipes.
    /// </summary>
    private bool _zoom;
    /// <summary>
    /// One-shot flag: Refresh sets it only on the transition from nothing shown to something shown,
    /// and OnAfterRenderAsync consumes it.
    /// </summary>
    private bool _focus;
    /// <summary>
    /// Last message id Refresh saw, compared with ChatNav.Image to detect a change of item.
    /// </summary>
    private string? _shown;       // id pokazywanego zdjęcia
    /// <summary>
    /// Start point of the current touch, written by TouchStart and read by TouchEnd to compute the
    /// swipe distance.
    /// </summary>
    private double _tx, _ty;      // początek gestu swipe

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // A null message or attachment is also how the closed viewer looks: the component emits no
        // markup at all.
        var m = ChatNav.Image;
        if (m == null || m.Attachment == null) return;

        var user = Chat.GetUser(m.SenderId);
        // Items appends the current message when it is missing, so idx always resolves to a real
        // position. The handlers below capture list and idx as of this render.
        var list = Items(m);
        var idx = list.FindIndex(x => x.Id == m.Id);
        var caption = Caption(m);

        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "lb");
        __builder.AddAttribute(2, "role", "dialog");
        __builder.AddAttribute(3, "aria-modal", "true");
        __builder.AddAttribute(4, "aria-label", "Podgląd multimediów");
        __builder.AddAttribute(5, "tabindex", "-1");
        // tabindex -1 lets the dialog take focus through the JS call, so key presses reach this
        // handler without the user clicking first.
        __builder.AddAttribute(6, "onkeydown", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.KeyboardEventArgs>(this, e => Key(e, list, idx)));
        __builder.AddAttribute(7, "ontouchstart", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.TouchEventArgs>(this, TouchStart));
        __builder.AddAttribute(8, "ontouchend", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.TouchEventArgs>(this, e => TouchEnd(e, list, idx)));
        __builder.AddElementReferenceCapture(10, __value => _root = __value);
        __builder.OpenElement(12, "header");
        __builder.AddAttribute(13, "class", "lb-head");
        __builder.OpenElement(15, "div");
        __builder.AddAttribute(16, "class", "lb-who");
        if (user != null)
        {
            __builder.OpenComponent<Avatar>(18);
            __builder.AddComponentParameter(19, "User", user);
            __builder.AddComponentParameter(20, "Size", 36);
            __builder.CloseComponent();
        }
        __builder.OpenElement(22, "div");
        __builder.OpenElement(24, "div");
        __builder.AddAttribute(25, "class", "lb-name");
        // Shows "Ty" when the sender's id matches the current user's id; otherwise it shows the
        // display name, or empty text when there is none.
        __builder.AddContent(26, user?.Id == Chat.CurrentUser?.Id ? "Ty" : user?.DisplayName ?? "");
        __builder.CloseElement();
        __builder.AddMarkupContent(27, "\n                    ");
        __builder.OpenElement(28, "div");
        __builder.AddAttribute(29, "class", "lb-sub");
        __builder.AddContent(30, Format.DayLabel(m.SentAt));
        __builder.AddContent(31, ", ");
        __builder.AddContent(32, Format.Time(m.SentAt));
        // Position counter, e.g. the third of five items gives " · 3 z 5". A single-item list
        // shows nothing here.
        __builder.AddContent(33, list.Count > 1 ? $" · {idx + 1} z {list.Count}" : "");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(36, "\n            ");
        __builder.OpenElement(37, "div");
        __builder.AddAttribute(38, "class", "lb-actions");
        __builder.OpenElement(40, "button");
        __builder.AddAttribute(41, "class", "v-icon-btn");
        __builder.AddAttribute(42, "title", "Pokaż w czacie");
        __builder.AddAttribute(43, "aria-label", "Pokaż w czacie");
        __builder.AddAttribute(44, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => ShowInChat(m)));
        __builder.OpenComponent<Icon>(45);
        __builder.AddComponentParameter(46, "Name", "chat");
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.AddMarkupContent(47, "\n                ");
        __builder.OpenElement(48, "button");
        __builder.AddAttribute(49, "class", "v-icon-btn");
        __builder.AddAttribute(50, "title", "Odpowiedz (R)");
        __builder.AddAttribute(51, "aria-label", "Odpowiedz");
        __builder.AddAttribute(52, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => Reply(m)));
        __builder.OpenComponent<Icon>(53);
        __builder.AddComponentParameter(54, "Name", "reply");
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.AddMarkupContent(55, "\n                ");
        __builder.OpenElement(56, "button");
        __builder.AddAttribute(57, "class", "v-icon-btn");
        __builder.AddAttribute(58, "title", "Przekaż");
        __builder.AddAttribute(59, "aria-label", "Przekaż");
        __builder.AddAttribute(60, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => Forward(m)));
        __builder.OpenComponent<Icon>(61);
        __builder.AddComponentParameter(62, "Name", "forward");
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.AddMarkupContent(63, "\n                ");
        __builder.OpenElement(64, "a");
        __builder.AddAttribute(65, "class", "v-icon-btn");
        __builder.AddAttribute(66, "href", m.Attachment.Url);
        __builder.AddAttribute(67, "download", m.Attachment.FileName);
        __builder.AddAttribute(68, "target", "_blank");
        __builder.AddAttribute(69, "rel", "noopener");
        __builder.AddAttribute(70, "title", "Pobierz");
        __builder.AddAttribute(71, "aria-label", "Pobierz");
        __builder.OpenComponent<Icon>(72);
        __builder.AddComponentParameter(73, "Name", "download");
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.AddMarkupContent(74, "\n                ");
        __builder.OpenElement(75, "button");
        __builder.AddAttribute(76, "class", "v-icon-btn");
        __builder.AddAttribute(77, "title", "Zamknij (Esc)");
        __builder.AddAttribute(78, "aria-label", "Zamknij");
        __builder.AddAttribute(79, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, Close));
        __builder.OpenComponent<Icon>(80);
        __builder.AddComponentParameter(81, "Name", "close");
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(84, "\n\n        ");
        __builder.OpenElement(85, "div");
        __builder.AddAttribute(86, "class", "lb-stage");
        // A click on the empty stage closes the viewer. The image, the video and the arrow buttons
        // stop propagation, so clicks on them never reach this handler.
        __builder.AddAttribute(87, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, Close));
        // The previous arrow appears only when an earlier item exists. On the first item it is
        // left out.
        if (idx > 0)
        {
            __builder.OpenElement(89, "button");
            __builder.AddAttribute(90, "class", "lb-nav prev");
            __builder.AddAttribute(91, "title", "Poprzednie (←)");
            __builder.AddAttribute(92, "aria-label", "Poprzednie");
            __builder.AddAttribute(93, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => Go(list, idx - 1)));
            __builder.AddEventStopPropagationAttribute(94, "onclick", true);
            __builder.OpenComponent<Icon>(95);
            __builder.AddComponentParameter(96, "Name", "back");
            __builder.CloseComponent();
            __builder.CloseElement();
        }
        if (m.Kind == MessageKind.Video)
        {
            __builder.OpenElement(98, "video");
            __builder.AddAttribute(99, "class", "lb-img");
            __builder.AddAttribute(100, "src", m.Attachment.Url);
            __builder.AddAttribute(101, "poster", m.Attachment.ThumbnailUrl);
            __builder.AddAttribute(102, "controls");
            __builder.AddAttribute(103, "autoplay");
            __builder.AddAttribute(104, "playsinline");
            __builder.AddEventStopPropagationAttribute(105, "onclick", true);
            // Keying on the message id makes Blazor replace the element when the item changes
            // rather than reuse it, so the new video loads and autoplays from its own source.
            __builder.SetKey(m.Id);
            __builder.CloseElement();
        }
        else
        {
            __builder.OpenElement(106, "img");
            __builder.AddAttribute(107, "class", "lb-img " + (_zoom ? "zoom" : ""));
            __builder.AddAttribute(108, "src", m.Attachment.Url);
            __builder.AddAttribute(109, "alt", m.Attachment.FileName);
            __builder.AddAttribute(110, "title", _zoom ? "Pomniejsz" : "Powiększ");
            __builder.AddAttribute(111, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => _zoom = !_zoom));
            __builder.AddEventStopPropagationAttribute(112, "onclick", true);
            __builder.SetKey(m.Id);
            __builder.CloseElement();
        }
        // The next arrow appears only when the current item is not the last one in the list.
        if (idx >= 0 && idx < list.Count - 1)
        {
            __builder.OpenElement(114, "button");
            __builder.AddAttribute(115, "class", "lb-nav next");
            __builder.AddAttribute(116, "title", "Następne (→)");
            __builder.AddAttribute(117, "aria-label", "Następne");
            __builder.AddAttribute(118, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => Go(list, idx + 1)));
            __builder.AddEventStopPropagationAttribute(119, "onclick", true);
            __builder.OpenComponent<Icon>(120);
            __builder.AddComponentParameter(121, "Name", "chevron-right");
            __builder.CloseComponent();
            __builder.CloseElement();
        }
        __builder.CloseElement();
        // The caption comes from Caption, so a photo inside an album can show the album's text
        // even when the photo has none of its own.
        if (!string.IsNullOrEmpty(caption))
        {
            __builder.OpenElement(124, "div");
            __builder.AddAttribute(125, "class", "lb-cap");
            __builder.AddContent(127, caption);
            __builder.CloseElement();
        }
        if (list.Count > 1)
        {
            __builder.OpenElement(130, "div");
            __builder.AddAttribute(131, "class", "lb-strip");
            foreach (var x in list)
            {
                // Videos use their thumbnail, while images reuse their full URL as the preview. A
                // null thumbnail falls back to a video icon.
                var thumb = x.Kind == MessageKind.Video ? x.Attachment.ThumbnailUrl : x.Attachment.Url;
                __builder.OpenElement(133, "button");
                __builder.AddAttribute(134, "class", "lb-th " + (x.Id == m.Id ? "on" : ""));
                __builder.AddAttribute(135, "title", x.Attachment.FileName);
                // IndexOf runs on the list captured in this render, so a click jumps to that
                // thumbnail's position in the same list.
                __builder.AddAttribute(136, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => Go(list, list.IndexOf(x))));
                __builder.SetKey(x.Id);
                if (thumb != null)
                {
                    __builder.OpenElement(138, "img");
                    __builder.AddAttribute(139, "src", thumb);
                    __builder.AddAttribute(140, "alt");
                    __builder.AddAttribute(141, "loading", "lazy");
                    __builder.AddAttribute(142, "decoding", "async");
                    __builder.CloseElement();
                }
                else
                {
                    __builder.OpenComponent<Icon>(143);
                    __builder.AddComponentParameter(144, "Name", "video");
                    __builder.AddComponentParameter(145, "Size", 16);
                    __builder.CloseComponent();
                }
                __builder.CloseElement();
            }
            __builder.CloseElement();
        }
        __builder.CloseElement();
    }

    /// <summary>
    /// Subscribes so that any change of ChatNav.Image re-renders the viewer. Dispose removes the
    /// handler again.
    /// </summary>
    protected override void OnInitialized() => ChatNav.Changed += Refresh;

    /// <summary>
    /// InvokeAsync moves the work onto the renderer's context, because the Changed event may be
    /// raised outside it.
    /// </summary>
    private void Refresh() => InvokeAsync(() =>
    {
        var id = ChatNav.Image?.Id;
        if (id != _shown)
        {
            // Only opening moves focus. For example, null → "a" sets the focus flag, while "a" →
            // "b" only resets zoom, and "a" → null clears the id.
            _focus = id != null && _shown == null;   // przy otwarciu - wejdź w dialog
            _shown = id;
            _zoom = false;
        }
        // Re-renders even when the id is unchanged, so other changes behind the same message still
        // show.
        StateHasChanged();
    });

    protected override async Task OnAfterRenderAsync(bool first)
    {
        if (_focus)
        {
            // Cleared before the await so that a later render cannot issue a second focus call.
            // Any JS failure is swallowed and the viewer keeps working unfocused.
            _focus = false;
            try { await JS.InvokeVoidAsync("sytara.focus", _root); } catch { }
        }
    }

    /// <summary>
    /// Multimedia tej samej rozmowy (w kolejności). Każde zdjęcie albumu jest
    /// osobną wiadomością, więc jest tu osobnym elementem. Zdjęcie spoza bufora
    /// rozmowy trafia na koniec zbioru.
    /// </summary>
    private List<Message> Items(Message cur)
    {
        // Keeps only messages that are not deleted, carry an attachment with a non-empty URL, and
        // are an image, a video or a GIF. The chat's message order is preserved.
        var list = Chat.GetMessages(cur.ChatId).Where(x => x is { Attachment: not null, Deleted: false, Kind: MessageKind.Image or MessageKind.Video or MessageKind.Gif } && !string.IsNullOrEmpty(x.Attachment.Url)).ToList();
        // A message outside the chat buffer is appended, so it becomes the last item. The viewer
        // can still show it and step back into the buffer.
        if (list.All(x => x.Id != cur.Id)) list.Add(cur);
        return list;
    }

    /// <summary>Opis galerii leży na ostatniej pozycji jej albumu - w podglądzie
    /// pojedynczej fotki ma wrócić pod nią, a nie zginąć.</summary>
    private string? Caption(Message m)
        => !string.IsNullOrEmpty(m.Text) || m.AlbumId == null
            ? m.Text
            : Chat.GetMessages(m.ChatId).LastOrDefault(x => x.AlbumId == m.AlbumId)?.Text;

    /// <summary>
    /// Out-of-range indices are ignored, so ArrowLeft on the first item or a left swipe on the last
    /// item does nothing.
    /// </summary>
    private void Go(List<Message> list, int i)
    {
        if (i < 0 || i >= list.Count) return;
        ChatNav.ShowImage(list[i]);
    }

    /// <summary>
    /// The list and idx come from the render that created this handler, so arrow keys step relative
    /// to the item shown at that time.
    /// </summary>
    private async Task Key(KeyboardEventArgs e, List<Message> list, int idx)
    {
        switch (e.Key)
        {
            case "Escape": Close(); break;
            case "ArrowLeft": Go(list, idx - 1); break;
            case "ArrowRight": Go(list, idx + 1); break;
            // The R key only replies without Ctrl, Alt or Meta, so combinations such as Ctrl+R do
            // not start a reply.
            case "r" or "R":
                if (!e.CtrlKey && !e.AltKey && !e.MetaKey && idx >= 0 && idx < list.Count)
                    Reply(list[idx]);
                break;
        }
        await Task.CompletedTask;
    }

    private void TouchStart(TouchEventArgs e)
    {
        // The start point is taken from the first finger only. An event without touches leaves the
        // previous start point unchanged.
        if (e.Touches.Length == 0) return;
        _tx = e.Touches[0].ClientX;
        _ty = e.Touches[0].ClientY;
    }

    private void TouchEnd(TouchEventArgs e, List<Message> list, int idx)
    {
        // While zoomed, gestures neither navigate nor close, so dragging around an enlarged image
        // is left alone.
        if (_zoom || e.ChangedTouches.Length == 0) return;
        var dx = e.ChangedTouches[0].ClientX - _tx;
        var dy = e.ChangedTouches[0].ClientY - _ty;
        // A horizontal swipe needs more than 60 px and must be 1.5 times longer than its vertical
        // part: dx −80, dy 20 moves to the next item. Closing needs a downward drag over 120 px
        // that dominates the same way: dy 150, dx 40 closes. An upward drag never closes.
        if (Math.Abs(dx) > 60 && Math.Abs(dx) > Math.Abs(dy) * 1.5)
            Go(list, dx < 0 ? idx + 1 : idx - 1);         // swipe w lewo - następne, w prawo - poprzednie
        else if (dy > 120 && Math.Abs(dy) > Math.Abs(dx) * 1.5)
            Close();                                       // przeciągnij w dół - zamknij
    }

    /// <summary>
    /// Closes the viewer, opens the message's chat if another chat is active, and then asks ChatNav
    /// to scroll to that message.
    /// </summary>
    private void ShowInChat(Message m)
    {
        Close();
        if (Ui.ActiveChatId != m.ChatId)
            Ui.OpenChat(m.ChatId);
        ChatNav.JumpTo(m.ChatId, m.Id);
    }

    /// <summary>
    /// Clears any edit in progress before setting the reply target, so the composer is never
    /// editing and replying at once. Notify then publishes the change.
    /// </summary>
    private void Reply(Message m)
    {
        Close();
        if (Ui.ActiveChatId != m.ChatId)
            Ui.OpenChat(m.ChatId);
        Ui.EditingMessageId = null;
        Ui.ReplyToMessageId = m.Id;
        Ui.Notify();
    }

    /// <summary>
    /// Like Reply, this switches to the message's chat first, then marks the message for forwarding
    /// and notifies UiState listeners.
    /// </summary>
    private void Forward(Message m)
    {
        Close();
        if (Ui.ActiveChatId != m.ChatId)
            Ui.OpenChat(m.ChatId);
        Ui.ForwardMessageId = m.Id;
        Ui.Notify();
    }

    /// <summary>
    /// Clearing _shown here means the next message shown is treated as an opening, which moves
    /// focus into the dialog again.
    /// </summary>
    private void Close()
    {
        _shown = null;
        ChatNav.ShowImage(null);
    }

    public void Dispose() => ChatNav.Changed -= Refresh;
}
