/*
 * Shows a side panel with a preview of one message and who has received or read it, using data
 * from the injected chat service. On init it subscribes to the service's receipt and change
 * events, reads the message and the chat kind, then loads the receipts. Each event handler reloads
 * the receipts through the renderer's dispatcher and then re-renders. BuildRenderTree shows one of
 * four bodies: error text, a loading note while receipts are null, a two-row read/delivered view
 * for direct chats, or MessageInfoSection lists for other chats. Dispose removes both handlers.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Sytara.Shared;
using Sytara.Shared.Contracts;
using Sytara.UI.Services;

namespace Sytara.UI.Components;

public class MessageInfoPanel : ComponentBase, IDisposable
{
    [Parameter, EditorRequired] public string ChatId { get; set; } = "";
    [Parameter, EditorRequired] public string MessageId { get; set; } = "";
    [Parameter] public EventCallback OnClose { get; set; }
    [Inject] private IChatService Chat { get; set; } = default!;

    private Message? _msg;
    private MessageReceipts? _receipts;
    private string? _error;
    /// <summary>
    /// _loading is true only while Load awaits the service; _direct is set once at init from the
    /// chat kind and is not updated afterwards.
    /// </summary>
    private bool _direct, _loading;
    /// <summary>
    /// Holds the status seen at the last Changed event. It starts null, so the first Changed event
    /// that finds the message always triggers a receipts reload.
    /// </summary>
    private MessageStatus? _lastStatus;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "aside");
        builder.AddAttribute(1, "class", "csp mip");
        builder.AddAttribute(2, "aria-label", "Informacje o wiadomości");

        builder.OpenElement(3, "header");
        builder.AddAttribute(4, "class", "csp-head");
        builder.OpenElement(5, "button");
        builder.AddAttribute(6, "class", "v-icon-btn");
        builder.AddAttribute(7, "title", "Zamknij");
        builder.AddAttribute(8, "aria-label", "Zamknij informacje o wiadomości");
        // Closing only raises OnClose; the parent decides whether the panel is removed.
        builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnClose.InvokeAsync()));
        builder.OpenComponent<Icon>(10);
        builder.AddComponentParameter(11, "Name", "close");
        builder.AddComponentParameter(12, "Size", 20);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(13, "<h3>Informacje o wiadomości</h3>");
        builder.CloseElement();

        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "mip-body");

        // The preview is skipped when the message was not found at init and no later Changed event
        // has supplied it.
        if (_msg is not null)
        {
            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "mip-preview");
            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "mip-bubble");

            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "mip-text");
            builder.AddContent(22, Preview(_msg));
            builder.CloseElement();

            builder.OpenElement(23, "div");
            builder.AddAttribute(24, "class", "mip-meta");
            builder.AddContent(25, _msg.SentAt.ToLocalTime().ToString("HH:mm"));
            builder.AddContent(26, " ");
            builder.OpenElement(27, "span");
            // Double ticks show for Delivered or Read and a single tick for any other status; only
            // Read adds the read class.
            builder.AddAttribute(28, "class", "mip-ticks " + (_msg.Status == MessageStatus.Read ? "read" : ""));
            builder.OpenComponent<Icon>(29);
            builder.AddComponentParameter(30, "Name",
                _msg.Status is MessageStatus.Delivered or MessageStatus.Read ? "check-double" : "check");
            builder.AddComponentParameter(31, "Size", 15);
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        // An error takes precedence over receipts, including older receipts still held after a
        // failed reload.
        if (_error is not null)
        {
            builder.OpenElement(32, "div");
            builder.AddAttribute(33, "class", "csp-empty");
            builder.AddContent(34, _error);
            builder.CloseElement();
        }
        else if (_receipts is null)
        {
            builder.AddMarkupContent(35, "<div class=\"csp-empty\">Wczytywanie…</div>");
        }
        else if (_direct)
        {
            // The direct layout looks only at the first entry of each list.
            var read = _receipts.ReadBy.FirstOrDefault();
            var readText = read is not null
                ? When(read.At)
                : _receipts.ReceiptsHidden ? "Potwierdzenia odczytu są wyłączone" : "—";
            // If DeliveredTo is empty but someone has read the message, the delivery time falls
            // back to the read time, so a read message never shows a dash for delivery.
            var deliveredAt = _receipts.DeliveredTo.FirstOrDefault()?.At ?? _receipts.ReadBy.FirstOrDefault()?.At;
            var deliveredText = deliveredAt is { } at ? When(at) : "—";

            builder.OpenElement(36, "div");
            builder.AddAttribute(37, "class", "mip-sec");

            builder.OpenElement(38, "div");
            builder.AddAttribute(39, "class", "mip-row1");
            builder.OpenElement(40, "span");
            builder.AddAttribute(41, "class", "mip-ic read");
            builder.OpenComponent<Icon>(42);
            builder.AddComponentParameter(43, "Name", "check-double");
            builder.AddComponentParameter(44, "Size", 18);
            builder.CloseComponent();
            builder.CloseElement();
            builder.OpenElement(45, "div");
            builder.AddMarkupContent(46, "<b>Odczytano</b>");
            builder.OpenElement(47, "small");
            builder.AddContent(48, readText);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(49, "div");
            builder.AddAttribute(50, "class", "mip-row1");
            builder.OpenElement(51, "span");
            builder.AddAttribute(52, "class", "mip-ic");
            builder.OpenComponent<Icon>(53);
            builder.AddComponentParameter(54, "Name", "check-double");
            builder.AddComponentParameter(55, "Size", 18);
            builder.CloseComponent();
            builder.CloseElement();
            builder.OpenElement(56, "div");
            builder.AddMarkupContent(57, "<b>Dostarczono</b>");
            builder.OpenElement(58, "small");
            builder.AddContent(59, deliveredText);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }
        else
        {
            // When receipts are hidden, a note replaces the read-by list, but the delivered and
            // pending lists still render.
            if (_receipts.ReceiptsHidden)
            {
                builder.AddMarkupContent(60, "<div class=\"mip-note\">Wyłączyłeś potwierdzenia odczytu, więc nie widzisz, kto przeczytał wiadomość.</div>");
            }
            else
            {
                builder.OpenComponent<MessageInfoSection>(61);
                builder.AddComponentParameter(62, "Title", "Odczytano przez");
                builder.AddComponentParameter(63, "Icon", "check-double");
                builder.AddComponentParameter(64, "Read", true);
                builder.AddComponentParameter(65, "Items", _receipts.ReadBy);
                builder.AddComponentParameter(66, "Svc", Chat);
                builder.CloseComponent();
            }

            builder.OpenComponent<MessageInfoSection>(67);
            builder.AddComponentParameter(68, "Title", "Dostarczono do");
            builder.AddComponentParameter(69, "Icon", "check-double");
            builder.AddComponentParameter(70, "Items", _receipts.DeliveredTo);
            builder.AddComponentParameter(71, "Svc", Chat);
            builder.CloseComponent();

            if (_receipts.Pending.Count > 0)
            {
                // Pending holds user ids only, so each one is wrapped with a default time, which
                // MessageInfoSection treats as "no time to show".
                var pending = _receipts.Pending.Select(p => new ReceiptEntry(p, default)).ToList();
                builder.OpenComponent<MessageInfoSection>(72);
                builder.AddComponentParameter(73, "Title", "Oczekuje");
                builder.AddComponentParameter(74, "Icon", "check");
                builder.AddComponentParameter(75, "Items", pending);
                builder.AddComponentParameter(76, "Svc", Chat);
                builder.CloseComponent();
            }
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        Chat.ReceiptsChanged += OnReceipts;
        Chat.Changed += OnChanged;
        _msg = Chat.GetMessage(ChatId, MessageId);
        // If the service cannot find the chat, this gives false and the group layout is used.
        _direct = Chat.GetChat(ChatId)?.Kind == ChatKind.Direct;
        await Load();
    }

    private async Task Load()
    {
        // A call made while another load is in flight returns at once without fetching, so
        // overlapping events never start a second request.
        if (_loading) return;
        _loading = true;
        try
        {
            _receipts = await Chat.GetMessageReceiptsAsync(ChatId, MessageId);
            // A null result clears the receipts and sets an error. An exception leaves the
            // previous receipts in place but sets its own error.
            _error = _receipts is null ? "Informacje o wiadomości są niedostępne." : null;
        }
        catch
        {
            _error = "Nie udało się wczytać informacji o wiadomości.";
        }
        finally
        {
            _loading = false;
        }
    }

    private void OnReceipts(string chatId)
    {
        // Receipt events for other chats are ignored. The event carries only a chat id, so any
        // receipt change in this chat reloads this message's receipts.
        if (chatId != ChatId) return;
        // InvokeAsync runs the reload and re-render on the component's dispatcher, because the
        // service event may be raised on any thread. The returned task is discarded.
        _ = InvokeAsync(async () => { await Load(); StateHasChanged(); });
    }

    private void OnChanged()
    {
        var m = Chat.GetMessage(ChatId, MessageId);
        // If the message has vanished from the service, the current preview stays as it is.
        if (m is null) return;
        // Receipts reload only when the status changes, for example from Delivered to Read. Other
        // edits just replace _msg without scheduling a render.
        var refreshReceipts = m.Status != _lastStatus;
        _msg = m;
        _lastStatus = m.Status;
        if (refreshReceipts) _ = InvokeAsync(async () => { await Load(); StateHasChanged(); });
    }

    private static string Preview(Message m)
    {
        if (m.Deleted) return "Wiadomość usunięta";
        if (!string.IsNullOrWhiteSpace(m.Text)) return m.Text!;
        // With no text, an attachment file name wins over the kind label, and kinds not listed
        // here get the generic label.
        return m.Attachment?.FileName ?? m.Kind switch
        {
            MessageKind.Image => "Zdjęcie",
            MessageKind.Video => "Film",
            MessageKind.Voice => "Wiadomość głosowa",
            _ => "Wiadomość"
        };
    }

    /// <summary>
    /// Also used by MessageInfoSection. It converts to local time and compares calendar days with
    /// today. A time of 14:05 yesterday gives "wczoraj o 14:05", while older days use d.MM.yyyy:
    /// the day is unpadded and the month has two digits.
    /// </summary>
    public static string When(DateTimeOffset at)
    {
        var l = at.ToLocalTime();
        var today = DateTime.Today;
        var time = l.ToString("HH:mm");
        if (l.Date == today) return "dziś o " + time;
        if (l.Date == today.AddDays(-1)) return "wczoraj o " + time;
        return l.ToString("d.MM.yyyy") + " o " + time;
    }

    public void Dispose()
    {
        // Unsubscribing stops the service from calling into a disposed component and from keeping
        // it reachable.
        Chat.ReceiptsChanged -= OnReceipts;
        Chat.Changed -= OnChanged;
    }
}
