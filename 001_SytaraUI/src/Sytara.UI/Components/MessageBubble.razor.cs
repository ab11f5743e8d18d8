/*
 * Renders one chat message as a Blazor bubble by building the render tree by hand: a system line,
 * or a row with the optional selection check, avatar, bubble body and reaction chips. The bubble
 * body shows the sender label, the quoted reply, content that depends on the message kind, and
 * text with mentions, links and search highlighting. It also shows metadata, the hover toolbar,
 * the emoji picker and the context menu. Actions go to the injected chat service and the shared UI
 * state. The open or closed state of the menu, picker and reactions dialog is kept in private
 * flags. After a render, a JavaScript popover module positions whichever of them has just opened,
 * and it can close them again by calling back into ClosePopovers.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Sytara.Shared;
using Sytara.Shared.Contracts;
using Sytara.UI.Services;

namespace Sytara.UI.Components;

/// <summary>
/// Disposal only releases the object reference handed to JavaScript for popover callbacks.
/// </summary>
public class MessageBubble : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Required, and read on every render with no null check, so the parent must always supply it.
    /// </summary>
    [Parameter, EditorRequired] public Message Message { get; set; } = null!;

    /// <summary>Czy pokazać etykietę nadawcy (pierwsza wiadomość serii w grupie).</summary>
    [Parameter] public bool ShowSender { get; set; }

    /// <summary>Czy to pierwsza wiadomość serii (dostaje ogon dymka).</summary>
    [Parameter] public bool FirstInGroup { get; set; } = true;

    /// <summary>Fraza do podświetlenia wyników wyszukiwania.</summary>
    [Parameter] public string? Highlight { get; set; }

    /// <summary>Elementy tego samego albumu (gdy to grupa zdjęć).</summary>
    [Parameter] public IReadOnlyList<Message>? Album { get; set; }

    /// <summary>Pas awatara po lewej w czacie grupowym — wiadomości innych dostają wcięcie.</summary>
    [Parameter] public bool AvatarGutter { get; set; }

    /// <summary>Czy w pasie rysować awatar nadawcy.</summary>
    [Parameter] public bool ShowAvatar { get; set; }

    /// <summary>
    /// In select mode, a click on the row toggles selection through OnToggleSelect and suppresses
    /// opening the sender's contact. A long press does not open the menu in this mode.
    /// </summary>
    [Parameter] public bool SelectMode { get; set; }
    [Parameter] public bool Selected { get; set; }
    [Parameter] public EventCallback<string> OnToggleSelect { get; set; }

    // ── Widok ─────────────────────────────────────────────────────────────

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        // System messages skip the sender lookup, event handlers, toolbar and reactions entirely,
        // and get only an id so scroll-to-message can still find them.
        if (Message.Kind == MessageKind.System)
        {
            b.OpenElement(0, "div");
            b.AddAttribute(1, "class", "mb-system");
            b.AddAttribute(2, "id", "msg-" + Message.Id);
            b.OpenElement(3, "span");
            b.AddContent(4, Message.Text);
            b.CloseElement();
            b.CloseElement();
            return;
        }

        // May be null for an unknown sender; the avatar, sender label and some menu items are then
        // left out.
        var sender = Chat.GetUser(Message.SenderId);
        b.OpenElement(5, "div");
        b.AddAttribute(6, "id", "msg-" + Message.Id);
        // Unused conditions leave empty tokens and extra spaces in the class list, which the
        // browser ignores.
        b.AddAttribute(7, "class", $"mb-row {(Mine ? "out" : "in")} {(FirstInGroup ? "first" : "")} {(AvatarGutter && !Mine ? "gutter" : "")} {(SelectMode ? "sel-mode" : "")} {(Selected ? "selected" : "")}");
        // Leaving the row starts a delayed close of the menu and picker, and re-entering cancels
        // it, so moving the pointer into a popover that overflows the row does not close it.
        b.AddAttribute(8, "onmouseleave", EventCallback.Factory.Create<MouseEventArgs>(this, ScheduleClose));
        b.AddAttribute(9, "onmouseenter", EventCallback.Factory.Create<MouseEventArgs>(this, CancelClose));
        b.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RowClick));
        b.AddAttribute(11, "ontouchstart", EventCallback.Factory.Create<TouchEventArgs>(this, TouchStart));
        b.AddAttribute(12, "ontouchend", EventCallback.Factory.Create<TouchEventArgs>(this, TouchEnd));
        // Touch movement cancels the long-press timer just like lifting the finger, so scrolling
        // does not open the menu.
        b.AddAttribute(13, "ontouchmove", EventCallback.Factory.Create<TouchEventArgs>(this, TouchEnd));

        if (SelectMode)
        {
            b.OpenElement(14, "span");
            b.AddAttribute(15, "class", "mb-check " + (Selected ? "on" : ""));
            b.AddAttribute(16, "role", "checkbox");
            b.AddAttribute(17, "aria-checked", Selected);
            b.AddAttribute(18, "aria-label", "Zaznacz wiadomość");
            // AddIcon takes three sequence numbers (seq to seq+2), which is why the next free
            // number after 19 is 22; the same spacing appears at every AddIcon call.
            if (Selected) AddIcon(b, 19, "check", 14);
            b.CloseElement();
        }

        // The avatar appears only for other people's messages in the gutter layout, and only where
        // the parent asks for it (ShowAvatar).
        if (AvatarGutter && !Mine && ShowAvatar && sender != null)
        {
            b.OpenElement(22, "button");
            b.AddAttribute(23, "class", "mb-avatar");
            b.AddAttribute(24, "title", sender.DisplayName);
            b.AddAttribute(25, "aria-label", "Kontakt: " + sender.DisplayName);
            b.AddAttribute(26, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenSender));
            // Stops the click from bubbling to the row, so opening the contact never toggles
            // selection.
            b.AddEventStopPropagationAttribute(27, "onclick", true);
            b.OpenComponent<Avatar>(28);
            b.AddComponentParameter(29, "User", sender);
            b.AddComponentParameter(30, "Size", 30);
            b.AddComponentParameter(31, "ShowPresence", false);
            b.CloseComponent();
            b.CloseElement();
        }

        RenderBubble(b, sender);

        // Chips are skipped for deleted messages even if reaction data remains.
        if (Message.Reactions.Count > 0 && !Message.Deleted)
            RenderReactions(b);

        b.CloseElement();
    }

    static void AddIcon(RenderTreeBuilder b, int seq, string name, int size)
    {
        b.OpenComponent<Icon>(seq);
        b.AddComponentParameter(seq + 1, "Name", name);
        b.AddComponentParameter(seq + 2, "Size", size);
        b.CloseComponent();
    }

    void RenderBubble(RenderTreeBuilder b, SytaraUser? sender)
    {
        b.OpenElement(100, "div");
        // Kind-specific classes are dropped once a message is deleted, because the deleted
        // placeholder replaces the kind's content. "bare" marks media with no caption.
        b.AddAttribute(101, "class", "mb-bubble " + (FirstInGroup ? "tail" : "") + " " + (IsMedia ? "media" : "") + " "
            + (Message.Kind == MessageKind.Voice && !Message.Deleted ? "voice" : "") + " "
            + (Message.Kind == MessageKind.Poll && !Message.Deleted ? "poll" : "") + " "
            + (Message.Kind == MessageKind.Sticker && !Message.Deleted ? "sticker" : "") + " "
            + (Message.Kind == MessageKind.Event && !Message.Deleted ? "event" : "") + " "
            + (IsMedia && string.IsNullOrEmpty(Message.Text) ? "bare" : "") + " "
            + (MentionsMe ? "mentioned" : ""));

        // An album is rendered by the bubble of one of its items, which receives the whole group
        // in Album.
        if (Album is { Count: > 1 })
        {
            // Kotwice pozostałych elementów albumu — przewijanie do nich trafia w ten dymek.
            foreach (var item in Album.Where(x => x.Id != Message.Id))
            {
                b.OpenElement(102, "i");
                b.AddAttribute(103, "class", "mb-anchor");
                b.AddAttribute(104, "id", "msg-" + item.Id);
                b.CloseElement();
            }
        }

        if (ShowSender && sender != null)
        {
            b.OpenElement(105, "div");
            b.AddAttribute(106, "class", "mb-sender");
            b.AddAttribute(107, "style", "--uc:" + sender.AvatarColor);
            b.OpenElement(108, "button");
            b.AddAttribute(109, "class", "mb-sender-name");
            b.AddAttribute(110, "title", "Pokaż kontakt");
            b.AddAttribute(111, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenSender));
            b.AddContent(112, sender.DisplayName);
            b.CloseElement();
            // The phone number is shown only for senders who are not saved contacts, where it is
            // the only identifying detail besides the display name.
            if (!SaveContactDialog.IsKnown(Chat, sender) && !string.IsNullOrEmpty(sender.Phone))
            {
                b.OpenElement(113, "span");
                b.AddAttribute(114, "class", "mb-sender-phone");
                b.AddContent(115, Format.Phone(sender.Phone));
                b.CloseElement();
            }
            b.CloseElement();
        }

        // A deleted message keeps its sender label and meta line, but its content is replaced by a
        // fixed notice.
        if (Message.Deleted)
        {
            b.OpenElement(116, "div");
            b.AddAttribute(117, "class", "mb-deleted");
            AddIcon(b, 118, "close", 14);
            b.AddContent(121, " Ta wiadomość została usunięta");
            b.CloseElement();
        }
        else
        {
            RenderContent(b);
        }

        RenderMeta(b);

        // The floating forward button is shown for media even when deleted, unlike the toolbar,
        // which is skipped for deleted messages.
        if (IsMedia)
        {
            b.OpenElement(250, "button");
            b.AddAttribute(251, "class", "mb-fwd-float");
            b.AddAttribute(252, "title", "Przekaż");
            b.AddAttribute(253, "aria-label", "Przekaż dalej");
            b.AddAttribute(254, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Forward));
            AddIcon(b, 255, "forward", 16);
            b.CloseElement();
        }

        if (!Message.Deleted) RenderTools(b);
        // The picker and menu are rendered inside the bubble. Their on-screen position is set
        // afterwards by the popover module in OnAfterRenderAsync.
        if (_react) RenderPicker(b);
        if (_menu) RenderMenu(b, sender);

        b.CloseElement();
    }

    void RenderContent(RenderTreeBuilder b)
    {
        // Content order is fixed: forwarded label, quote, auto-reply badge, kind-specific
        // component, caption text and finally the link preview.
        if (Message.Forwarded)
        {
            b.OpenElement(130, "div");
            b.AddAttribute(131, "class", "mb-fwd");
            AddIcon(b, 132, "forward", 14);
            b.AddContent(135, " Przekazano");
            b.CloseElement();
        }

        // ReplyId rather than Message.ReplyToId is used, so an album quotes whatever its first
        // item replies to.
        if (ReplyId != null) RenderQuote(b);

        if (Message.IsAutoReply)
            b.AddMarkupContent(136, "<div class=\"mb-autoreply\">Odpowiedź automatyczna</div>");

        // Kinds without a case here, plain text among them, render no component and fall through
        // to the text block below.
        switch (Message.Kind)
        {
            case MessageKind.Event:
                b.OpenComponent<EventMessage>(137);
                b.AddComponentParameter(138, "Message", Message);
                b.AddComponentParameter(139, "Outgoing", Mine);
                b.CloseComponent();
                break;
            case MessageKind.Sticker:
                b.OpenComponent<StickerMessage>(140);
                b.AddComponentParameter(141, "Message", Message);
                b.CloseComponent();
                break;
            case MessageKind.Image:
            case MessageKind.Video:
            case MessageKind.Gif:
                // With more than one item the whole album goes to a single MediaAlbum. A one-item
                // album still uses MediaMessage for this message.
                if (Album is { Count: > 1 })
                {
                    b.OpenComponent<MediaAlbum>(142);
                    b.AddComponentParameter(143, "Items", Album);
                    b.CloseComponent();
                }
                else
                {
                    b.OpenComponent<MediaMessage>(144);
                    b.AddComponentParameter(145, "Message", Message);
                    b.CloseComponent();
                }
                break;
            case MessageKind.File:
                b.OpenComponent<FileMessage>(146);
                b.AddComponentParameter(147, "Message", Message);
                b.AddComponentParameter(148, "Outgoing", Mine);
                b.CloseComponent();
                break;
            case MessageKind.Voice:
                b.OpenComponent<VoiceMessage>(149);
                b.AddComponentParameter(150, "Message", Message);
                b.AddComponentParameter(151, "Outgoing", Mine);
                b.CloseComponent();
                break;
            case MessageKind.Poll:
                b.OpenComponent<PollMessage>(152);
                b.AddComponentParameter(153, "Message", Message);
                b.AddComponentParameter(154, "Outgoing", Mine);
                b.CloseComponent();
                break;
            case MessageKind.ContactCard:
                b.OpenComponent<ContactCardMessage>(155);
                b.AddComponentParameter(156, "Message", Message);
                b.AddComponentParameter(157, "Outgoing", Mine);
                b.CloseComponent();
                break;
        }

        // Ankiety, wydarzenia, naklejki i wizytówki same pokazują swój tekst.
        var hasText = !string.IsNullOrEmpty(Message.Text)
            && Message.Kind is not (MessageKind.Poll or MessageKind.Event or MessageKind.Sticker or MessageKind.ContactCard);
        // Text that is null or empty ends the method here, so no link preview is attempted either.
        if (!hasText) return;

        b.OpenElement(158, "div");
        b.AddAttribute(159, "class", "mb-text");
        // RenderText returns a fragment that becomes its own region in the tree, so its sequence
        // counter can start at 0 without clashing with the fixed numbers used here.
        b.AddContent(160, RenderText());
        b.CloseElement();

        // A preview card is built only for plain text messages not flagged NoPreview, and only for
        // the first web URL found.
        if (Message.Kind == MessageKind.Text && !Message.NoPreview)
        {
            var url = Sytara.UI.Services.LinkText.FirstWebUrl(Message.Text);
            if (url != null)
            {
                b.OpenComponent<LinkPreviewCard>(161);
                b.AddComponentParameter(162, "ChatId", Message.ChatId);
                b.AddComponentParameter(163, "Url", url);
                b.CloseComponent();
            }
        }
    }

    void RenderQuote(RenderTreeBuilder b)
    {
        // The quoted message may be absent from the local store. Then the author is unknown, the
        // name reads "Wiadomość", the text reads "Wiadomość niedostępna" and the border falls back
        // to the accent colour.
        var quoted = Chat.GetMessage(Message.ChatId, ReplyId!);
        var author = quoted == null ? null : Chat.GetUser(quoted.SenderId);
        var color = author?.AvatarColor ?? "var(--accent)";

        b.OpenElement(170, "button");
        b.AddAttribute(171, "class", "mb-quote");
        b.AddAttribute(172, "style", "border-color:" + color);
        b.AddAttribute(173, "title", "Przejdź do wiadomości");
        b.AddAttribute(174, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoToReply));

        b.OpenElement(175, "span");
        b.AddAttribute(176, "class", "mb-quote-body");
        b.OpenElement(177, "span");
        b.AddAttribute(178, "class", "mb-quote-name");
        b.AddAttribute(179, "style", "--uc:" + color);
        // The current user's own quoted messages are labelled "Ty" instead of their display name.
        b.AddContent(180, author == null ? "Wiadomość" : author.Id == Chat.CurrentUser?.Id ? "Ty" : author.DisplayName);
        b.CloseElement();
        b.OpenElement(181, "span");
        b.AddAttribute(182, "class", "mb-quote-text");
        b.AddContent(183, quoted == null ? "Wiadomość niedostępna" : quoted.Deleted ? "Usunięta wiadomość" : Preview(quoted));
        b.CloseElement();
        b.CloseElement();

        // A picture thumbnail takes precedence; the generic file icon is used only for file
        // messages that have none.
        var thumb = quoted is { Deleted: false } ? QuoteThumb(quoted) : null;
        if (thumb != null)
        {
            b.OpenElement(184, "img");
            b.AddAttribute(185, "class", "mb-quote-thumb");
            b.AddAttribute(186, "src", thumb);
            b.AddAttribute(187, "alt");
            b.AddAttribute(188, "loading", "lazy");
            b.CloseElement();
        }
        else if (quoted is { Deleted: false, Kind: MessageKind.File })
        {
            b.OpenElement(189, "span");
            b.AddAttribute(190, "class", "mb-quote-file");
            AddIcon(b, 191, "file", 18);
            b.CloseElement();
        }

        b.CloseElement();
    }

    void RenderMeta(RenderTreeBuilder b)
    {
        b.OpenElement(200, "div");
        // "ov" marks the meta line of a captionless media message.
        b.AddAttribute(201, "class", "mb-meta " + (IsMedia && string.IsNullOrEmpty(Message.Text) ? "ov" : ""));

        var pins = MyPins;
        // MyPins includes pins on any album item, so a pinned photo marks the whole album's
        // bubble.
        if (pins.Count > 0)
        {
            // If any matching pin is for everyone, the icon shows the shared style, even when a
            // private pin also exists.
            var forAll = pins.Any(p => p.Scope == PinScope.Everyone);
            b.OpenElement(202, "span");
            b.AddAttribute(203, "class", "mb-pin " + (forAll ? "all" : ""));
            b.AddAttribute(204, "title", forAll ? "Przypięta dla wszystkich" : "Przypięta tylko dla mnie");
            AddIcon(b, 205, "pin", 12);
            b.CloseElement();
        }

        if (Message.Starred)
        {
            b.OpenComponent<Icon>(208);
            b.AddComponentParameter(209, "Name", "star");
            b.AddComponentParameter(210, "Size", 12);
            b.AddComponentParameter(211, "Class", "mb-star");
            b.CloseComponent();
        }

        if (Message.Edited && !Message.Deleted)
            b.AddMarkupContent(212, "<span>edytowano</span>");

        if (Message.Disappearing && !Message.Deleted)
        {
            // An expiry already in the past means the message is still shown locally after it
            // lapsed, so a "zachowane" badge is added next to the clock icon.
            if (Message.ExpiresAt is { } gone && gone <= DateTimeOffset.UtcNow)
                b.AddMarkupContent(213, "<span style=\"font-size:10.5px;padding:0 5px;border-radius:6px;background:var(--surface-2);white-space:nowrap\" title=\"Wiadomość zniknęła dla innych – zachowana dla Ciebie\">zachowane</span>");

            b.OpenElement(214, "svg");
            b.AddAttribute(215, "viewBox", "0 0 24 24");
            b.AddAttribute(216, "width", "12");
            b.AddAttribute(217, "height", "12");
            b.AddAttribute(218, "aria-label", "Znikająca wiadomość");
            b.AddAttribute(219, "role", "img");
            b.AddAttribute(220, "style", "flex:none");
            b.OpenElement(221, "title");
            // With no ExpiresAt the tooltip says the message disappears after reading; otherwise
            // the expiry is shown in local time as day.month hour:minute.
            b.AddContent(222, Message.ExpiresAt is { } at ? $"Zniknie {at.ToLocalTime():dd.MM HH:mm}" : "Zniknie po przeczytaniu");
            b.CloseElement();
            b.AddMarkupContent(223, "<circle cx=\"12\" cy=\"12\" r=\"9\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2.2\" stroke-dasharray=\"3 2.4\"></circle><path d=\"M12 7v5l3 2\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2.2\" stroke-linecap=\"round\"></path>");
            b.CloseElement();
        }

        b.OpenElement(224, "span");
        b.AddContent(225, Format.Time(Message.SentAt));
        b.CloseElement();

        // Delivery status is shown only on the user's own, non-deleted messages. A status value
        // outside these four cases renders no indicator.
        if (Mine && !Message.Deleted)
        {
            switch (Message.Status)
            {
                case MessageStatus.Sending:
                    b.AddMarkupContent(226, "<span title=\"Wysyłanie\" class=\"mb-clock\"></span>");
                    break;
                case MessageStatus.Sent:
                    b.OpenElement(227, "span");
                    b.AddAttribute(228, "title", "Wysłano");
                    AddIcon(b, 229, "check", 15);
                    b.CloseElement();
                    break;
                case MessageStatus.Delivered:
                    b.OpenElement(232, "span");
                    b.AddAttribute(233, "title", "Dostarczono");
                    AddIcon(b, 234, "check-double", 15);
                    b.CloseElement();
                    break;
                case MessageStatus.Read:
                    b.OpenElement(237, "span");
                    b.AddAttribute(238, "title", "Przeczytano");
                    b.AddAttribute(239, "class", "mb-read");
                    AddIcon(b, 240, "check-double", 15);
                    b.CloseElement();
                    break;
            }
        }

        b.CloseElement();
    }

    void RenderTools(RenderTreeBuilder b)
    {
        b.OpenElement(260, "div");
        // "open" keeps the toolbar visible while the menu or picker is open, even after the
        // pointer leaves.
        b.AddAttribute(261, "class", "mb-tools " + (_menu || _react ? "open" : ""));
        b.AddAttribute(262, "role", "toolbar");
        b.AddAttribute(263, "aria-label", "Akcje wiadomości");
        b.AddAttribute(264, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, ToolsKey));
        // The toolbar element is the anchor the popover module uses to place the menu and picker.
        b.AddElementReferenceCapture(265, r => _toolsRef = r);

        // Each quick reaction toggles that emoji for the current user at once. The foreach
        // variable is captured fresh per iteration, so every button sends its own emoji.
        foreach (var e in Quick)
        {
            b.OpenElement(266, "button");
            b.AddAttribute(267, "class", "mb-qr");
            b.AddAttribute(268, "title", "Reaguj " + e);
            b.AddAttribute(269, "aria-label", "Reaguj " + e);
            b.AddAttribute(270, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => React(e)));
            b.AddEventStopPropagationAttribute(271, "onclick", true);
            b.AddContent(272, e);
            b.CloseElement();
        }

        b.OpenElement(273, "button");
        b.AddAttribute(274, "class", "mb-tool");
        b.AddAttribute(275, "title", "Więcej reakcji");
        b.AddAttribute(276, "aria-label", "Więcej reakcji");
        // Opening the picker closes the menu, and the "more" button does the reverse, so at most
        // one of the two is open at a time.
        b.AddAttribute(277, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _react = !_react; _menu = false; }));
        b.AddEventStopPropagationAttribute(278, "onclick", true);
        AddIcon(b, 279, "plus", 16);
        b.CloseElement();

        b.AddMarkupContent(282, "<span class=\"mb-tsep\"></span>");

        b.OpenElement(283, "button");
        b.AddAttribute(284, "class", "mb-tool");
        b.AddAttribute(285, "title", "Odpowiedz");
        b.AddAttribute(286, "aria-label", "Odpowiedz");
        b.AddAttribute(287, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Reply));
        b.AddEventStopPropagationAttribute(288, "onclick", true);
        AddIcon(b, 289, "reply", 16);
        b.CloseElement();

        // A direct download link is offered only for single media items with an attachment URL,
        // not for albums.
        if (IsMedia && Album is not { Count: > 1 } && !string.IsNullOrEmpty(Message.Attachment?.Url))
        {
            b.OpenElement(292, "a");
            b.AddAttribute(293, "class", "mb-tool");
            b.AddAttribute(294, "href", Message.Attachment!.Url);
            b.AddAttribute(295, "download", Message.Attachment.FileName);
            b.AddAttribute(296, "target", "_blank");
            b.AddAttribute(297, "rel", "noopener");
            b.AddAttribute(298, "title", "Pobierz");
            b.AddAttribute(299, "aria-label", "Pobierz");
            AddIcon(b, 300, "download", 16);
            b.CloseElement();
        }

        b.OpenElement(303, "button");
        b.AddAttribute(304, "class", "mb-tool");
        b.AddAttribute(305, "title", "Więcej");
        b.AddAttribute(306, "aria-label", "Więcej akcji");
        b.AddAttribute(307, "aria-haspopup", "menu");
        b.AddAttribute(308, "aria-expanded", _menu);
        b.AddAttribute(309, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _menu = !_menu; _react = false; }));
        b.AddEventStopPropagationAttribute(310, "onclick", true);
        AddIcon(b, 311, "more", 16);
        b.CloseElement();

        b.CloseElement();
    }

    void RenderPicker(RenderTreeBuilder b)
    {
        b.OpenElement(320, "div");
        b.AddAttribute(321, "class", "mb-picker vp-pop");
        b.AddAttribute(322, "data-align", Mine ? "end" : "start");
        // Clicks inside the picker stop here, so picking an emoji does not reach the row's click
        // handler.
        b.AddEventStopPropagationAttribute(323, "onclick", true);
        b.AddAttribute(324, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, ToolsKey));
        b.AddElementReferenceCapture(325, r => _pickerRef = r);
        b.OpenComponent<EmojiPicker>(326);
        // A picked emoji goes through React, which toggles it and closes the picker.
        b.AddComponentParameter(327, "OnPick", EventCallback.Factory.Create<string>(this, React));
        b.CloseComponent();
        b.CloseElement();
    }

    /// <summary>
    /// Each item uses numbers seq to seq+7: the optional class at seq+2, the handler at seq+3, the
    /// icon at seq+4 to seq+6 and the label at seq+7. Callers step by 10 so the items never share
    /// numbers.
    /// </summary>
    static void MenuItem(RenderTreeBuilder b, int seq, string icon, string label, EventCallback<MouseEventArgs> onClick, bool danger = false)
    {
        b.OpenElement(seq, "button");
        b.AddAttribute(seq + 1, "role", "menuitem");
        if (danger) b.AddAttribute(seq + 2, "class", "danger");
        b.AddAttribute(seq + 3, "onclick", onClick);
        AddIcon(b, seq + 4, icon, 18);
        b.AddContent(seq + 7, " " + label);
        b.CloseElement();
    }

    void RenderMenu(RenderTreeBuilder b, SytaraUser? sender)
    {
        var chat = Chat.GetChat(Message.ChatId);
        // Any chat kind other than Direct counts as a group here. isAdmin is false when the chat
        // is not found or no user is signed in.
        var isGroup = chat != null && chat.Kind != ChatKind.Direct;
        var isAdmin = chat?.AdminIds.Contains(Chat.CurrentUser?.Id ?? "") ?? false;

        b.OpenElement(330, "div");
        b.AddAttribute(331, "class", "v-menu mb-menu vp-pop");
        b.AddAttribute(332, "role", "menu");
        b.AddAttribute(333, "data-align", Mine ? "end" : "start");
        b.AddEventStopPropagationAttribute(334, "onclick", true);
        b.AddAttribute(335, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, ToolsKey));
        b.AddElementReferenceCapture(336, r => _menuRef = r);

        MenuItem(b, 340, "reply", "Odpowiedz", EventCallback.Factory.Create<MouseEventArgs>(this, Reply));
        // Private reply and direct message are offered only for other people's messages in groups
        // whose sender is known.
        if (isGroup && !Mine && sender != null)
        {
            MenuItem(b, 350, "reply", "Odpowiedz prywatnie", EventCallback.Factory.Create<MouseEventArgs>(this, ReplyPrivately));
            MenuItem(b, 360, "chat", "Napisz do: " + sender.DisplayName, EventCallback.Factory.Create<MouseEventArgs>(this, WriteTo));
        }
        b.AddMarkupContent(370, "<div class=\"mb-msep\"></div>");
        MenuItem(b, 380, "copy", "Kopiuj", EventCallback.Factory.Create<MouseEventArgs>(this, Copy));
        // Only the user's own plain text messages can be edited.
        if (Mine && Message.Kind == MessageKind.Text)
            MenuItem(b, 390, "edit", "Edytuj", EventCallback.Factory.Create<MouseEventArgs>(this, Edit));
        MenuItem(b, 400, "forward", "Przekaż", EventCallback.Factory.Create<MouseEventArgs>(this, Forward));
        // "Odepnij" appears when at least one pin can be removed. Otherwise "Przypnij" appears,
        // except for ids starting with "tmp-". So a message whose pins all belong to others still
        // shows "Przypnij".
        if (Removable.Count > 0)
            MenuItem(b, 410, "pin", "Odepnij", EventCallback.Factory.Create<MouseEventArgs>(this, Unpin));
        else if (!Message.Id.StartsWith("tmp-"))
            MenuItem(b, 420, "pin", "Przypnij", EventCallback.Factory.Create<MouseEventArgs>(this, Pin));
        // && binds tighter than ||, so this reads: own message, or group admin; in both cases the
        // id must not start with "tmp-".
        if ((Mine || isGroup && isAdmin) && !Message.Id.StartsWith("tmp-") && Message.Kind != MessageKind.System)
            MenuItem(b, 430, "info", "Informacje o wiadomości", EventCallback.Factory.Create<MouseEventArgs>(this, Info));
        MenuItem(b, 440, "star", Message.Starred ? "Usuń gwiazdkę" : "Oznacz gwiazdką", EventCallback.Factory.Create<MouseEventArgs>(this, Star));
        MenuItem(b, 450, "check", "Wybierz", EventCallback.Factory.Create<MouseEventArgs>(this, SelectThis));
        if (!Mine && sender != null && !SaveContactDialog.IsKnown(Chat, sender))
            MenuItem(b, 460, "user-plus", "Zapisz w kontaktach", EventCallback.Factory.Create<MouseEventArgs>(this, SaveContact));
        b.AddMarkupContent(470, "<div class=\"mb-msep\"></div>");
        if (!Mine)
            MenuItem(b, 480, "flag", "Zgłoś", EventCallback.Factory.Create<MouseEventArgs>(this, Report), danger: true);
        // Delete-for-everyone uses the same own-or-group-admin rule as message info.
        if (Mine || isGroup && isAdmin)
            MenuItem(b, 490, "trash", "Usuń dla wszystkich", EventCallback.Factory.Create<MouseEventArgs>(this, Delete), danger: true);

        b.CloseElement();
    }

    void RenderReactions(RenderTreeBuilder b)
    {
        // With no signed-in user the id is empty, so no reaction is treated as the user's own.
        var myId = Chat.CurrentUser?.Id ?? "";

        b.OpenElement(500, "div");
        b.AddAttribute(501, "class", "mb-reactions");
        b.AddElementReferenceCapture(502, r => _rxChipsRef = r);
        // Reactions with no users left are skipped, both in the chips and in the dialog below.
        foreach (var r in Message.Reactions.Where(r => r.UserIds.Count > 0))
        {
            var mine = r.UserIds.Contains(myId);
            b.OpenElement(503, "button");
            b.AddAttribute(504, "class", "mb-reaction " + (mine ? "me" : ""));
            b.AddAttribute(505, "title", "Zobacz reakcje");
            b.AddAttribute(506, "aria-haspopup", "dialog");
            b.AddAttribute(507, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenReactions(r.Emoji)));
            b.AddEventStopPropagationAttribute(508, "onclick", true);
            b.AddContent(509, r.Emoji);
            // The count is printed only when more than one person used the emoji; a single
            // reaction shows just the emoji.
            if (r.UserIds.Count > 1)
            {
                b.OpenElement(510, "b");
                b.AddContent(511, r.UserIds.Count);
                b.CloseElement();
            }
            b.CloseElement();
        }
        b.CloseElement();

        // The statistics dialog is rendered next to the chips and only while _rxOpen is set.
        if (!_rxOpen) return;

        b.OpenElement(512, "div");
        b.AddAttribute(513, "class", "mb-rx-backdrop");
        b.AddAttribute(514, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _rxOpen = false));
        b.CloseElement();

        var shown = Message.Reactions.Where(r => r.UserIds.Count > 0).ToList();
        // Example: 👍 by users a and b plus ❤️ by the current user gives a total of 3. With no
        // filter, the rows are (❤️, me), (👍, a), (👍, b), because the ordering below puts true
        // first and is stable.
        var total = shown.Sum(r => r.UserIds.Count);
        // Moje reakcje na górze listy.
        var rows = shown
            .Where(r => _rxFilter == null || r.Emoji == _rxFilter)
            .SelectMany(r => r.UserIds.Select(u => (Emoji: r.Emoji, UserId: u)))
            .OrderByDescending(x => x.UserId == myId)
            .ToList();

        b.OpenElement(515, "div");
        b.AddAttribute(516, "class", "mb-rx vp-pop");
        b.AddAttribute(517, "role", "dialog");
        b.AddAttribute(518, "aria-label", "Reakcje");
        b.AddAttribute(519, "data-align", Mine ? "end" : "start");
        b.AddEventStopPropagationAttribute(520, "onclick", true);
        b.AddAttribute(521, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, ToolsKey));
        b.AddElementReferenceCapture(522, r => _rxRef = r);

        b.OpenElement(523, "div");
        b.AddAttribute(524, "class", "mb-rx-head");
        // The Polish noun follows the count: 1 gives "reakcja", 2 to 4 give "reakcje", and every
        // other total, such as 0 or 5, gives "reakcji".
        b.AddContent(525, $"{total} {(total == 1 ? "reakcja" : total >= 2 && total <= 4 ? "reakcje" : "reakcji")}");
        b.CloseElement();

        b.OpenElement(526, "div");
        b.AddAttribute(527, "class", "mb-rx-tabs");
        b.OpenElement(528, "button");
        b.AddAttribute(529, "class", "mb-rx-add");
        b.AddAttribute(530, "title", "Dodaj reakcję");
        // "Add reaction" swaps the dialog for the emoji picker and closes the menu.
        b.AddAttribute(531, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _rxOpen = false; _react = true; _menu = false; }));
        AddIcon(b, 532, "smile", 18);
        b.CloseElement();
        b.OpenElement(535, "button");
        b.AddAttribute(536, "class", "mb-rx-tab " + (_rxFilter == null ? "on" : ""));
        // A tab click only sets the filter; the list is rebuilt on the re-render that follows the
        // event.
        b.AddAttribute(537, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _rxFilter = null));
        b.AddContent(538, "Wszystkie ");
        b.OpenElement(539, "b");
        b.AddContent(540, total);
        b.CloseElement();
        b.CloseElement();
        foreach (var r in shown)
        {
            b.OpenElement(541, "button");
            b.AddAttribute(542, "class", "mb-rx-tab " + (_rxFilter == r.Emoji ? "on" : ""));
            b.AddAttribute(543, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _rxFilter = r.Emoji));
            b.AddContent(544, r.Emoji + " ");
            b.OpenElement(545, "b");
            b.AddContent(546, r.UserIds.Count);
            b.CloseElement();
            b.CloseElement();
        }
        b.CloseElement();

        b.OpenElement(547, "div");
        b.AddAttribute(548, "class", "mb-rx-list");
        foreach (var x in rows)
        {
            var user = Chat.GetUser(x.UserId);
            // The user's own rows are buttons that remove that reaction; other people's rows are
            // plain, non-interactive divs.
            if (x.UserId == myId)
            {
                b.OpenElement(549, "button");
                b.AddAttribute(550, "class", "mb-rx-row me");
                b.AddAttribute(551, "title", "Usuń moją reakcję");
                b.AddAttribute(552, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveMyReaction(x.Emoji)));
                if (user != null)
                {
                    b.OpenComponent<Avatar>(553);
                    b.AddComponentParameter(554, "User", user);
                    b.AddComponentParameter(555, "Size", 36);
                    b.CloseComponent();
                }
                b.AddMarkupContent(556, "<span class=\"mb-rx-name\"><b>Ty</b><small>Kliknij, aby usunąć</small></span>");
                b.OpenElement(557, "span");
                b.AddAttribute(558, "class", "mb-rx-emoji");
                b.AddContent(559, x.Emoji);
                b.CloseElement();
                b.CloseElement();
            }
            else
            {
                b.OpenElement(560, "div");
                b.AddAttribute(561, "class", "mb-rx-row");
                if (user != null)
                {
                    b.OpenComponent<Avatar>(562);
                    b.AddComponentParameter(563, "User", user);
                    b.AddComponentParameter(564, "Size", 36);
                    b.CloseComponent();
                }
                b.OpenElement(565, "span");
                b.AddAttribute(566, "class", "mb-rx-name");
                b.OpenElement(567, "b");
                // Unknown users keep their row with a generic name and no avatar.
                b.AddContent(568, user?.DisplayName ?? "Użytkownik");
                b.CloseElement();
                b.CloseElement();
                b.OpenElement(569, "span");
                b.AddAttribute(570, "class", "mb-rx-emoji");
                b.AddContent(571, x.Emoji);
                b.CloseElement();
                b.CloseElement();
            }
        }
        b.CloseElement();

        b.CloseElement();
    }

    async Task RowClick()
    {
        // Selection toggling is limited to select mode and skips system and deleted messages,
        // which have no checkbox to reflect it.
        if (SelectMode && Message.Kind != MessageKind.System && !Message.Deleted)
            await OnToggleSelect.InvokeAsync(Message.Id);
    }

    void OpenSender()
    {
        // In select mode, clicks on the avatar or name do nothing, so they cannot interfere with
        // selecting.
        if (!SelectMode) ContactNav.OpenContact(Message.SenderId, Message.ChatId);
    }

    void SelectThis()
    {
        _menu = false;
        // Selection mode is requested from the chat view with this message as the first pick; the
        // parent then passes SelectMode back in.
        ChatView.RequestSelect(Message.ChatId, Message.Id);
    }

    void SaveContact()
    {
        _menu = false;
        SaveContactDialog.Request(Message.SenderId);
    }

    /// <summary>
    /// The media test is delegated to ChatNav so the bubble classes, the forward button and the
    /// download link all agree with the rest of the chat.
    /// </summary>
    bool IsMedia => ChatNav.IsMedia(Message);

    /// <summary>Odpowiedź dotyczy całego albumu — cytat bierzemy z pierwszego elementu.</summary>
    string? ReplyId => Album is { Count: > 0 } ? Album[0].ReplyToId ?? Message.ReplyToId : Message.ReplyToId;

    // ── Zbiorcze statystyki reakcji ───────────────────────────────────────

    /// <summary>Otwiera listę reakcji (zawsze na karcie „Wszystkie”).</summary>
    void OpenReactions(string emoji)
    {
        // The emoji argument is not used: the dialog always opens on the "Wszystkie" tab, with the
        // menu and picker closed.
        _rxFilter = null;
        _rxOpen = true;
        _menu = _react = false;
    }

    void RemoveMyReaction(string emoji)
    {
        // Clicking a row of the user's own reaction toggles that emoji off.
        Chat.ToggleReaction(Message.ChatId, Message.Id, emoji);
        // Po ostatniej zdjętej reakcji nie ma czego oglądać.
        if (Message.Reactions.Sum(r => r.UserIds.Count) <= 1) _rxOpen = false;
    }

    /// <summary>
    /// _menu, _react and _rxOpen are the visibility flags. The _placed flags record whether the
    /// popover module has already positioned the matching element since it opened. The element
    /// references are captured in the render methods and used as popover and anchor targets.
    /// </summary>
    bool _menu, _react;
    ElementReference _toolsRef, _menuRef, _pickerRef;
    bool _placedMenu, _placedReact;
    bool _rxOpen, _placedRx;
    /// <summary>
    /// null means the "Wszystkie" tab; otherwise only rows with exactly this emoji are listed.
    /// </summary>
    string? _rxFilter;                // null = wszystkie, inaczej jeden emoji
    ElementReference _rxRef, _rxChipsRef;
    IJSObjectReference? _pop;
    DotNetObjectReference<MessageBubble>? _self;

    async Task<IJSObjectReference?> Pop()
    {
        // The module is imported once and cached.
        if (_pop != null) return _pop;
        try
        {
            // After the import, init is called before any place call is made on the module.
            _pop = await JS.InvokeAsync<IJSObjectReference>("import", "./_content/Sytara.UI/sytara-popover.js");
            await _pop.InvokeVoidAsync("init");
        }
        catch { _pop = null; }
        return _pop;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Each popover is placed once per opening; the flag is cleared once it closes, so the next
        // opening positions it again.
        if (_menu && !_placedMenu)
        {
            _placedMenu = true;
            var pop = await Pop();
            if (pop != null)
            {
                // One callback reference is created lazily and reused by all three popovers, so
                // the module can call ClosePopovers on this component.
                _self ??= DotNetObjectReference.Create(this);
                // Placement errors are swallowed; the popover then stays where the CSS puts it.
                try { await pop.InvokeVoidAsync("place", _menuRef, _toolsRef, _self, "below"); }
                catch { }
            }
        }
        else if (!_menu) _placedMenu = false;

        if (_react && !_placedReact)
        {
            _placedReact = true;
            var pop = await Pop();
            if (pop != null)
            {
                _self ??= DotNetObjectReference.Create(this);
                try { await pop.InvokeVoidAsync("place", _pickerRef, _toolsRef, _self, "below"); }
                catch { }
            }
        }
        else if (!_react) _placedReact = false;

        // Statystyki reakcji otwierają się od chipów, nie od paska z narzędziami — stąd własna kotwica.
        if (_rxOpen && !_placedRx)
        {
            _placedRx = true;
            var pop = await Pop();
            if (pop != null)
            {
                _self ??= DotNetObjectReference.Create(this);
                try { await pop.InvokeVoidAsync("place", _rxRef, _rxChipsRef, _self, "below"); }
                catch { }
            }
        }
        else if (!_rxOpen) _placedRx = false;

        // On first render the module is loaded in the background, without waiting, so the first
        // menu opening does not wait on the import.
        if (firstRender) _ = Pop();
    }

    [JSInvokable]
    public void ClosePopovers()
    {
        // Returning early when nothing is open avoids needless re-renders when the module closes
        // popovers across the whole page.
        if (!(_menu || _react || _rxOpen)) return;
        _menu = _react = _rxOpen = false;
        StateHasChanged();
    }

    public async ValueTask DisposeAsync()
    {
        // The JavaScript module reference is not released here; only the callback reference is
        // disposed.
        _self?.Dispose();
        await Task.CompletedTask;
    }

    /// <summary>
    /// Each timer source is replaced on every start. Cancelling the previous one makes sure only
    /// the latest pending close or long press can complete.
    /// </summary>
    CancellationTokenSource? _closeCts;
    CancellationTokenSource? _touchCts;

    /// <summary>Dłuższe przytrzymanie na dotyku otwiera to samo menu kontekstowe co prawy przycisk na komputerze.</summary>
    async Task TouchStart()
    {
        // Long press is disabled in select mode and for deleted messages.
        if (SelectMode || Message.Deleted) return;
        _touchCts?.Cancel();
        var cts = _touchCts = new CancellationTokenSource();
        // A hold of 500 ms opens the menu unless touchend or touchmove cancels the delay first.
        try { await Task.Delay(500, cts.Token); } catch (TaskCanceledException) { return; }
        // The picker is closed so that menu and picker stay mutually exclusive.
        _menu = true;
        _react = false;
        // StateHasChanged is needed because this code resumes after the delay, outside the render
        // that the original touch event triggered.
        StateHasChanged();
    }

    void TouchEnd() => _touchCts?.Cancel();

    /// <summary>Klawiatura: <c>Esc</c> zamyka menu, wybór reakcji i listę reakcji.</summary>
    void ToolsKey(KeyboardEventArgs e)
    {
        // Blazor re-renders after this handler finishes, so no explicit StateHasChanged is needed.
        if (e.Key == "Escape") _menu = _react = _rxOpen = false;
    }

    async Task ScheduleClose()
    {
        // The close timer runs only when the menu or picker is open; the reactions dialog is not
        // closed by pointer movement.
        if (!_menu && !_react) return;
        _closeCts?.Cancel();
        var cts = _closeCts = new CancellationTokenSource();
        // 450 ms gives the pointer time to re-enter the row, which cancels the close through
        // CancelClose.
        try { await Task.Delay(450, cts.Token); }
        catch (TaskCanceledException) { return; }
        _menu = _react = false;
        StateHasChanged();
    }

    void CancelClose() => _closeCts?.Cancel();

    /// <summary>Odpowiedź prywatna: cytat ze wskazaniem wiadomości i grupy w szkicu rozmowy 1:1.</summary>
    void ReplyPrivately()
    {
        _menu = false;
        var chat = Chat.GetChat(Message.ChatId);
        var sender = Chat.GetUser(Message.SenderId)?.DisplayName ?? "";
        var dm = Chat.OpenDirect(Message.SenderId);
        // Every line of the preview gets a "> " prefix: "a\nb" becomes "> a\n> b".
        var quote = string.Join("\n", Preview(Message).Split('\n').Select(l => "> " + l));
        // The quote is placed in front of any existing draft in the direct chat. Its header names
        // the group title and the sender, either of which can come out empty.
        dm.DraftText = $"> Z grupy: {chat?.Title} — {sender}\n{quote}\n\n" + dm.DraftText;
        Ui.OpenChat(dm.Id);
    }

    void WriteTo()
    {
        _menu = false;
        Ui.OpenChat(Chat.OpenDirect(Message.SenderId).Id);
    }

    /// <summary>Zgłoszenie wiadomości z podanym powodem.</summary>
    async Task Report()
    {
        _menu = false;
        string? reason = null;
        // Uses the browser's prompt. Cancelling yields null and aborts the report, while an empty
        // answer still sends one; a failed prompt also aborts.
        try { reason = await JS.InvokeAsync<string?>("prompt", "Zgłoś wiadomość – podaj powód:", ""); }
        catch { }
        if (reason == null) return;
        // The report names the sender and carries the message id, its preview and the typed reason
        // in one string.
        await Chat.ReportUserAsync(Message.SenderId, $"[wiadomość {Message.Id}] {Preview(Message)} | Powód: {reason}", Message.ChatId);
    }

    // ── Podgląd do cytatu ─────────────────────────────────────────────────

    /// <summary>Obraz do cytatu: miniatura, a gdy jej brak — pełny obraz (dla filmu nic).</summary>
    public static string? QuoteThumb(Message m)
    {
        // Only image, video and GIF messages with an attachment can supply a quote picture.
        bool media = m.Attachment is not null
            && (m.Kind == MessageKind.Image || m.Kind == MessageKind.Video || m.Kind == MessageKind.Gif);
        if (!media) return null;
        // The full URL stands in for a missing thumbnail on images and GIFs, but never on videos.
        // A video without a thumbnail yields null.
        var url = m.Attachment!.ThumbnailUrl ?? (m.Kind == MessageKind.Video ? null : m.Attachment.Url);
        return string.IsNullOrEmpty(url) ? null : url;
    }

    /// <summary>Podgląd wiadomości do cytatu.</summary>
    public static string Preview(Message m) => m.Kind switch
    {
        MessageKind.Image => "📷 " + (string.IsNullOrEmpty(m.Text) ? "Zdjęcie" : m.Text),
        MessageKind.Video => "🎥 " + (string.IsNullOrEmpty(m.Text) ? "Film" : m.Text),
        MessageKind.Gif => "GIF" + (string.IsNullOrEmpty(m.Text) ? "" : " " + m.Text),
        MessageKind.File => "📄 " + m.Attachment?.FileName,
        MessageKind.Voice => "🎤 Wiadomość głosowa" + (m.Attachment?.DurationSeconds is { } d ? " (" + Format.Duration(d) + ")" : ""),
        MessageKind.Poll => "📊 Ankieta: " + m.Text,
        MessageKind.Event => "📅 " + (m.Event?.Title ?? m.Text),
        MessageKind.Sticker => "Naklejka",
        _ => m.Text.Length > 120 ? m.Text[..120] + "…" : m.Text,
    };

    /// <summary>
    /// If no user is signed in, the comparison is against null, so a message counts as own only
    /// when its SenderId is also null.
    /// </summary>
    bool Mine => Message.SenderId == Chat.CurrentUser?.Id;
    string Ext
    {
        get { var e = Path.GetExtension(Message.Attachment?.FileName ?? "").TrimStart('.').ToUpperInvariant(); return string.IsNullOrEmpty(e) ? "PLIK" : e; }
    }

    // ── Wzmianki ──────────────────────────────────────────────────────────

    /// <summary>Czy cudza wiadomość wspomina mnie (albo wszystkich).</summary>
    bool MentionsMe => !Mine && !Message.Deleted && Message.Mentions is { Count: > 0 } m
        && (m.Contains("*") || Chat.CurrentUser?.Id is { } me && m.Contains(me));

    /// <summary>Wzmianki tej wiadomości, od najdłuższego tekstu — "@Ana Kowalska" zanim "@Ana" skradnie jej fragment.</summary>
    List<(string Text, string? Id)> MentionTokens()
    {
        var list = new List<(string, string?)>();
        // Mention ids that resolve to no known user are dropped, so their text stays plain; "*"
        // becomes "@wszyscy".
        foreach (var id in Message.Mentions ?? [])
        {
            var text = id == "*" ? "@wszyscy" : Chat.GetUser(id) is { } u ? "@" + u.DisplayName : null;
            if (text != null) list.Add((text, id));
        }
        // Sorting by length makes longer names come first, which the tie rule in RenderText relies
        // on.
        return list.OrderByDescending(t => t.Item1.Length).ToList();
    }

    /// <summary>
    /// Tekst wiadomości z klikalnymi wzmiankami, linkami i podświetleniem wyszukiwanej frazy.
    /// </summary>
    RenderFragment RenderText() => b =>
    {
        // Walks through the text from pos, repeatedly taking the earliest remaining mention. Text
        // before it is passed to Plain for links and highlighting, and the mention itself becomes
        // a button. pos then moves past it.
        var text = Message.Text;
        var mentions = MentionTokens();
        var seq = 0;
        var pos = 0;
        while (mentions.Count > 0)
        {
            int hit = -1;
            (string Text, string? Id) who = ("", "");
            foreach (var m in mentions)
            {
                var i = text.IndexOf(m.Text, pos, StringComparison.Ordinal);
                if (i < 0) continue;
                // Najwcześniejsze wystąpienie wygrywa; przy tej samej pozycji — dłuższa nazwa.
                if (hit < 0 || i < hit) { hit = i; who = m; }
            }
            // Żadna wzmianka nie występuje już dalej w tekście.
            if (hit < 0) break;
            Plain(b, ref seq, text[pos..hit]);
            // Mentions of the current user and of everyone get the "me" style.
            var me = who.Id == Chat.CurrentUser?.Id || who.Id == "*";
            b.OpenElement(seq++, "button");
            b.AddAttribute(seq++, "type", "button");
            b.AddAttribute(seq++, "class", "mb-mention" + (me ? " me" : "") + (who.Id == "*" ? " all" : ""));
            b.AddAttribute(seq++, "title", who.Id == "*" ? "Wszyscy członkowie czatu" : "Otwórz czat z tą osobą");
            // The id is copied into a local so the click handler keeps this mention's id after who
            // changes in the next iteration.
            var id = who.Id;
            b.AddAttribute(seq++, "onclick", EventCallback.Factory.Create(this, () => OpenMention(id)));
            b.AddContent(seq++, who.Text);
            b.CloseElement();
            pos = hit + who.Text.Length;
        }
        // The rest of the text after the last mention, or all of it when there are none.
        Plain(b, ref seq, text[pos..]);
    };

    // ── Linki: otwarcie lokalnego zaproszenia w aplikacji ──────────────────

    /// <summary>
    /// Link do tej aplikacji: zaproszenie do grupy obsługiwane jest na miejscu, pozostałe adresy otwiera nawigacja wewnątrz aplikacji.
    /// </summary>
    async Task OpenOwnLink(string href)
    {
        // Only links with a non-empty join query value try to join a group.
        var join = System.Web.HttpUtility.ParseQueryString(new Uri(href).Query)["join"];
        if (!string.IsNullOrEmpty(join))
        {
            try
            {
                var r = (await Chat.JoinGroupByLinkAsync(href)).Result;
                // Joining, or finding the user already a member, with a chat id opens that chat at
                // once.
                if (r is { ChatId: not null and not "", Status: "joined" or "member" })
                {
                    Ui.OpenChat(r.ChatId);
                    return;
                }
                // Any other non-null result ends here without navigation. A null result, or an
                // exception from the join call, falls through to ordinary in-app navigation.
                if (r is not null) return;
            }
            catch (Exception ex) { Console.WriteLine("[SYTARA] join: " + ex.Message); }
        }
        var path = new Uri(href).PathAndQuery;
        // Only the path and query of the link are kept and joined to this app's base URI, so the
        // navigation stays inside the app.
        Nav.NavigateTo(Nav.BaseUri.TrimEnd('/') + path);
    }

    /// <summary>Zwykły tekst: wykryte linki stają się odnośnikami, reszta przechodzi przez podświetlenie.</summary>
    void Plain(RenderTreeBuilder b, ref int seq, string text)
    {
        // Empty pieces between adjacent mentions produce no frames.
        if (text.Length == 0) return;
        var links = Sytara.UI.Services.LinkText.Find(text);
        if (links.Count == 0) { Highlighted(b, ref seq, text); return; }
        int pos = 0;
        foreach (var l in links)
        {
            // Text before each link and after the last one goes through Highlighted, as does the
            // link's own text, so search matches are marked inside links as well.
            Highlighted(b, ref seq, text[pos..l.Start]);
            var href = l.Href;
            // An internal link is a web link that points to the chat's server or to this app's
            // base URI.
            var internalLink = l.Kind == Sytara.UI.Services.LinkText.LinkKind.Web
                && Sytara.UI.Services.LinkText.IsOwnAppLink(href, Chat.ServerUrlFor(Message.ChatId), Nav.BaseUri);
            b.OpenElement(seq++, "a");
            b.AddAttribute(seq++, "class", "mb-link");
            b.AddAttribute(seq++, "href", href);
            if (internalLink)
            {
                b.AddAttribute(seq++, "onclick", EventCallback.Factory.Create(this, () => OpenOwnLink(href)));
                // The browser's default navigation is suppressed and OpenOwnLink handles the link
                // inside the app.
                b.AddEventPreventDefaultAttribute(seq++, "onclick", true);
            }
            else if (l.Kind == Sytara.UI.Services.LinkText.LinkKind.Web)
            {
                // Other web links open in a new tab without passing an opener or referrer. Non-web
                // link kinds keep only their href.
                b.AddAttribute(seq++, "target", "_blank");
                b.AddAttribute(seq++, "rel", "noopener noreferrer nofollow");
            }
            // Kliknięcie w link nie zaznacza całej wiadomości.
            b.AddEventStopPropagationAttribute(seq++, "onclick", true);
            // Substring is used because link positions are given as Start and Length.
            Highlighted(b, ref seq, text.Substring(l.Start, l.Length));
            b.CloseElement();
            pos = l.Start + l.Length;
        }
        Highlighted(b, ref seq, text[pos..]);
    }

    void Highlighted(RenderTreeBuilder b, ref int seq, string text)
    {
        if (text.Length == 0) return;
        // A blank or whitespace-only search phrase turns highlighting off.
        if (string.IsNullOrWhiteSpace(Highlight)) { b.AddContent(seq++, text); return; }
        int pos = 0;
        while (true)
        {
            // Matching ignores case, but the marked text keeps its original casing. With phrase
            // "ab", "xAbyab" renders "x", a marked "Ab", "y", and a marked "ab".
            int at = text.IndexOf(Highlight, pos, StringComparison.OrdinalIgnoreCase);
            if (at < 0) { b.AddContent(seq++, text[pos..]); return; }
            b.AddContent(seq++, text[pos..at]);
            b.OpenElement(seq++, "mark");
            b.AddContent(seq++, text.Substring(at, Highlight.Length));
            b.CloseElement();
            pos = at + Highlight.Length;
        }
    }

    /// <summary>Wzmiankę w grupie otwiera rozmowę 1:1 z daną osobą.</summary>
    void OpenMention(string id)
    {
        // Mentions of everyone, of the user themselves, or of unknown users do nothing when
        // clicked.
        if (id == "*" || id == Chat.CurrentUser?.Id || Chat.GetUser(id) is null) return;
        var dm = Chat.OpenDirect(id);
        Ui.OpenChat(dm.Id);
    }

    async Task GoToReply()
    {
        // Scrolls to the element with id "msg-" plus ReplyId, the same ids that bubbles and album
        // anchors render. Failures, such as the message not being on the page, are ignored.
        try { await JS.InvokeVoidAsync("sytara.scrollIntoView", "msg-" + ReplyId); }
        catch { }
    }

    static readonly string[] Quick = ["👍", "❤️", "😂", "😮", "😢", "🙏"];

    void React(string e)
    {
        // The picker closes before the toggle; the same emoji a second time removes the reaction.
        _react = false;
        Chat.ToggleReaction(Message.ChatId, Message.Id, e);
    }

    void Reply()
    {
        _menu = false;
        // Replying and editing exclude each other in the shared UI state, so starting a reply
        // cancels any edit and Edit does the reverse. Notify tells other components to pick up the
        // change.
        Ui.EditingMessageId = null;
        Ui.ReplyToMessageId = Message.Id;
        Ui.Notify();
    }

    void Edit()
    {
        _menu = false;
        Ui.ReplyToMessageId = null;
        Ui.EditingMessageId = Message.Id;
        Ui.Notify();
    }

    void Forward()
    {
        _menu = false;
        Ui.ForwardMessageId = Message.Id;
        Ui.Notify();
    }

    /// <summary>Przypięcia tej wiadomości (albo dowolnego elementu jej albumu).</summary>
    List<PinInfo> MyPins
    {
        get
        {
            // Only the locally cached pin list is read here; Unpin refreshes it after changing it.
            var all = Chat.GetCachedPins(Message.ChatId);
            if (all.Count == 0) return [];
            // Without an album the set is null and only this message's own id matches.
            var idsOfGroup = Album?.Select(a => a.Id).ToHashSet();
            return all.Where(p => p.MessageId == Message.Id || (idsOfGroup?.Contains(p.MessageId) ?? false)).ToList();
        }
    }

    /// <summary>Przypięcia, które mogę zdjąć: własne zawsze, wspólne — gdy mogę przypinać dla wszystkich.</summary>
    List<PinInfo> Removable => MyPins.Where(p => p.Scope == PinScope.Self || Chat.CanPinForEveryone(Message.ChatId)).ToList();

    void Pin()
    {
        _menu = false;
        // Pinning goes through a dialog, where the pin scope is chosen.
        PinDialog.Request(Message.ChatId, Message.Id);
    }

    async Task Unpin()
    {
        _menu = false;
        try
        {
            // Pins are removed one after another. An exception stops the loop and skips the
            // refresh, and the error is swallowed.
            foreach (var p in Removable)
                await Chat.UnpinMessageAsync(Message.ChatId, p.Id);
            await Chat.GetPinsAsync(Message.ChatId);
        }
        catch { }
    }

    void Info()
    {
        _menu = false;
        ChatNav.RequestInfo(Message.ChatId, Message.Id);
    }

    void Star()
    {
        _menu = false;
        Chat.ToggleStar(Message.ChatId, Message.Id);
    }

    void Delete()
    {
        _menu = false;
        Chat.DeleteMessage(Message.ChatId, Message.Id);
    }

    async Task Copy()
    {
        _menu = false;
        // Copies the message text, or the attachment's file name when there is no text, or an
        // empty string when neither exists. Clipboard failures are ignored.
        try { await JS.InvokeVoidAsync("navigator.clipboard.writeText", string.IsNullOrEmpty(Message.Text) ? (Message.Attachment?.FileName ?? "") : Message.Text); }
        catch { }
    }

    /// <summary>
    /// The injected services give access to navigation, JavaScript interop, the shared UI state and
    /// chat data.
    /// </summary>
    [Inject] NavigationManager Nav { get; set; } = null!;
    [Inject] IJSRuntime JS { get; set; } = null!;
    [Inject] UiState Ui { get; set; } = null!;
    [Inject] IChatService Chat { get; set; } = null!;
}
