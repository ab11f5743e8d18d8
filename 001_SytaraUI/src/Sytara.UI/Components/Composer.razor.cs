/*
 * A chat message composer component that builds its markup by hand: a text box with a send or
 * microphone button, emoji and attachment popovers, a reply or edit context strip, a link-preview
 * card, a voice recorder, and @mention and /shortcut dropdowns. The shared UiState carries the
 * reply and edit targets. OnUi reacts to its Changed event by loading the edited message's text,
 * and sends call Ui.Notify so other views refresh. Typed text goes through OnInput, which saves
 * the draft, resizes the box through JS, detects mention and quick-reply triggers and schedules a
 * debounced link preview, while OnKey lets an open menu consume keys before Enter sends. Voice
 * recording runs in a lazily imported JS module that calls back through a DotNetObjectReference,
 * and Dispose unhooks events, releases the JS modules in the background and stores the draft.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Sytara.Shared;
using Sytara.UI.Services;

namespace Sytara.UI.Components;

/// <summary>
/// Implements IDisposable because it subscribes to Ui.Changed and MediaSendDialog.TakeComposerText
/// and owns a timer and JS object references, all of which Dispose releases.
/// </summary>
public class Composer : ComponentBase, IDisposable
{
    [Inject] private UserPrefs Prefs { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private UiState Ui { get; set; } = null!;
    [Inject] private IChatService Chat { get; set; } = null!;
    /// <summary>
    /// Scopes drafts, sends, typing activity, mention candidates and upload targets; every
    /// chat-service call in this class passes it.
    /// </summary>
    [Parameter] public string ChatId { get; set; } = "";

    /// <summary>
    /// Textarea reference handed to the JS helpers (focus, autoGrow, caret, setCaret); it is only
    /// filled after the element has rendered, which is why those calls wait for a render first.
    /// </summary>
    private ElementReference _box;
    private string _text = "";
    private bool _emoji;
    private bool _attach;
    private bool _recording;
    /// <summary>
    /// Id of the message whose text was last copied into the box, so OnUi overwrites _text only
    /// when the edit target actually changes, not on every UI notification.
    /// </summary>
    private string? _editLoaded;
    private bool _contacts;
    private string _contactQ = "";
    /// <summary>
    /// The camera probe runs once, on the first opening of the attach menu; _camChecked stops it
    /// from repeating even when the probe threw.
    /// </summary>
    private bool _hasCamera, _camChecked;
    private ElementReference _contactBox;
    /// <summary>
    /// Ready SVG markup for the audio attach item; AddAttachItem inserts it raw because its isSvg
    /// flag is true.
    /// </summary>
    private const string AudioSvg = "<svg width='22' height='22' viewBox='0 0 24 24' fill='none' stroke='currentColor' stroke-width='1.9' stroke-linecap='round' stroke-linejoin='round' aria-hidden='true'><path d='M9 18V6l11-2v12'/><circle cx='6.5' cy='18' r='2.5'/><circle cx='17.5' cy='16' r='2.5'/></svg>";
    private InputFile? _docInput;
    /// <summary>
    /// URL currently shown in the link-preview card; null hides the card.
    /// </summary>
    private string? _lpUrl;
    /// <summary>
    /// Set by the card's OnLoaded callback; false keeps the card in the tree but adds the "hidden"
    /// class.
    /// </summary>
    private bool _lpOk = true;
    /// <summary>
    /// URLs whose preview the user closed; Send checks it to tell the service the preview was
    /// dismissed, then clears it.
    /// </summary>
    private readonly HashSet<string> _lpDismissed = new();
    /// <summary>
    /// Increments on every preview update and on Send, so a delayed UpdateLinkPreviewAsync call
    /// that wakes up with an older number drops its result.
    /// </summary>
    private int _lpSeq;
    /// <summary>
    /// Periodic timer that reports recording activity to the chat; created in OnInitialized and
    /// disposed first in Dispose.
    /// </summary>
    private System.Threading.Timer? _actTimer;
    /// <summary>
    /// Whether the last timer tick reported "recording", so exactly one "stop" is sent when
    /// recording ends, pauses or starts uploading.
    /// </summary>
    private bool _sentRec;
    /// <summary>
    /// Lazily imported voice module, shared by start, pause, stop, upload, release and cancel
    /// calls; null means recording was never started.
    /// </summary>
    private IJSObjectReference? _voice;
    /// <summary>
    /// Handle that lets the voice module call OnRecLimit and OnVoiceUpload back; created once with
    /// the module and disposed in Dispose.
    /// </summary>
    private DotNetObjectReference<Composer>? _voiceSelf;
    /// <summary>
    /// Canvas and timer elements of the live recorder, passed to the module's start call; they
    /// exist only while the recorder shows and no preview is set.
    /// </summary>
    private ElementReference _recCanvas, _recTimer;
    private bool _recPaused, _recSending;
    /// <summary>
    /// Upload percentage reported by OnVoiceUpload, shown next to the recording preview while
    /// sending.
    /// </summary>
    private int _recProgress;
    private string? _recError;
    /// <summary>
    /// Result of the module's stop call; null while still recording or after the recording was sent
    /// or cancelled.
    /// </summary>
    private VoiceRec? _rec;
    /// <summary>
    /// Synthetic voice message built from _rec so the standard VoiceMessage component can play the
    /// recording before it is sent.
    /// </summary>
    private Message? _preview;
    private const string EventSvg = "<svg width='22' height='22' viewBox='0 0 24 24' fill='none' stroke='currentColor' stroke-width='1.9' stroke-linecap='round' aria-hidden='true'><rect x='3.5' y='5' width='17' height='15' rx='2.5'/><path d='M3.5 10h17M8 3v4M16 3v4'/><circle cx='12' cy='15' r='1.4' fill='currentColor'/></svg>";
    private const string QuickSvg = "<svg width='22' height='22' viewBox='0 0 24 24' fill='none' stroke='currentColor' stroke-width='1.9' stroke-linecap='round' stroke-linejoin='round' aria-hidden='true'><path d='M13 3L5 13h6l-1 8 8-10h-6z'/></svg>";
    private bool _stickers;
    private bool _eventOpen;
    private InputFile? _audioInput;

    /// <summary>
    /// Attribute name added to the elements and markup this class renders, so the component's
    /// scoped stylesheet rules match them.
    /// </summary>
    private const string CssScope = "b-21fi6pacnu";

    /// <summary>
    /// Shape returned by the voice module's stop call; Key identifies the recording in later upload
    /// and release calls.
    /// </summary>
    private sealed class VoiceRec
    {
        public string Key { get; set; } = "";
        public string Url { get; set; } = "";
        public string Type { get; set; } = "";
        public long Size { get; set; }
        public int Duration { get; set; }
        public string? Waveform { get; set; }
    }

    /// <summary>
    /// Shape returned by the voice module's upload call; only its URL, name and size are used,
    /// while type, duration and waveform come from VoiceRec.
    /// </summary>
    private sealed class VoiceUpload
    {
        public string Url { get; set; } = "";
        public string FileName { get; set; } = "";
        public string ContentType { get; set; } = "";
        public long SizeBytes { get; set; }
    }

    // === Widok ================================================================================
    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "cp");
        b.AddAttribute(2, CssScope);
        // ContextMsg prefers the edited message over the reply target and is null when the message
        // is not found, which hides the strip.
        if (ContextMsg is { } ctx)
            RenderContext(b, ctx);
        // A preview shows only with a detected URL, outside edit mode, with the preference on and
        // the URL not dismissed by the user.
        if (_lpUrl is not null && !IsEditing && Prefs.Data.LinkPreviews && !_lpDismissed.Contains(_lpUrl))
            RenderLinkPreview(b);
        if (_recError is not null)
        {
            b.OpenElement(70, "div");
            b.AddAttribute(71, "class", "cp-rec-err");
            b.AddAttribute(72, "role", "alert");
            b.AddAttribute(73, CssScope);
            b.AddContent(74, _recError);
            b.CloseElement();
        }
        // While recording, the recorder replaces the whole input bar along with the mention,
        // quick-reply and event popovers.
        if (_recording)
            RenderRecorder(b);
        else
        {
            if (_mOpen)
            {
                b.OpenComponent<MentionPicker>(150);
                b.AddComponentParameter(151, "Items", MentionItems);
                b.AddComponentParameter(152, "Index", _mIndex);
                b.AddComponentParameter(153, "OnPick", EventCallback.Factory.Create<MentionPicker.Option>(this, PickMention));
                b.AddComponentParameter(154, "OnHover", EventCallback.Factory.Create<int>(this, i => { _mIndex = i; }));
                b.CloseComponent();
            }
            if (_qOpen)
                RenderQuickMenu(b);
            if (_eventOpen)
            {
                b.OpenComponent<EventCreateDialog>(200);
                b.AddComponentParameter(201, "ChatId", ChatId);
                b.AddComponentParameter(202, "OnClose", EventCallback.Factory.Create(this, () => { _eventOpen = false; }));
                b.CloseComponent();
            }
            RenderBar(b);
        }
        b.CloseElement();
    }

    /// <summary>
    /// Uses sequence numbers seq to seq+3 whether or not the optional parameters are given, so
    /// callers leave a gap of four after seq (for example 13 here, then 17 for the next item).
    /// </summary>
    private static void AddIcon(RenderTreeBuilder b, int seq, string name, int? size = null, string? cssClass = null)
    {
        b.OpenComponent<Icon>(seq);
        b.AddComponentParameter(seq + 1, "Name", name);
        if (size is { } s) b.AddComponentParameter(seq + 2, "Size", s);
        if (cssClass is not null) b.AddComponentParameter(seq + 3, "Class", cssClass);
        b.CloseComponent();
    }

    /// <summary>
    /// Title says "editing" or "reply to", naming the sender, or "siebie" (oneself) when the sender
    /// is the current user; the body shows raw text for text messages and MessageBubble.Preview for
    /// other kinds.
    /// </summary>
    private void RenderContext(RenderTreeBuilder b, Message msg)
    {
        var sender = Chat.GetUser(msg.SenderId);
        b.OpenElement(10, "div");
        b.AddAttribute(11, "class", "cp-context");
        b.AddAttribute(12, CssScope);
        AddIcon(b, 13, IsEditing ? "edit" : "reply", 18, "cp-context-ic");
        b.AddMarkupContent(17, "\n");
        b.OpenElement(18, "div");
        b.AddAttribute(19, "class", "cp-context-body");
        b.AddAttribute(20, CssScope);
        b.OpenElement(21, "div");
        b.AddAttribute(22, "class", "cp-context-title");
        b.AddAttribute(23, CssScope);
        b.AddContent(24, IsEditing
            ? "Edycja wiadomości"
            : "Odpowiedź do " + (sender?.Id == Chat.CurrentUser?.Id ? "siebie" : sender?.DisplayName));
        b.CloseElement();
        b.AddMarkupContent(25, "\n");
        b.OpenElement(26, "div");
        b.AddAttribute(27, "class", "cp-context-text");
        b.AddAttribute(28, CssScope);
        b.AddContent(29, msg.Kind == MessageKind.Text ? msg.Text : MessageBubble.Preview(msg));
        b.CloseElement();
        b.CloseElement();
        // The thumbnail appears only for replies, never while editing.
        if (!IsEditing && MessageBubble.QuoteThumb(msg) is { } thumb)
        {
            b.OpenElement(30, "img");
            b.AddAttribute(31, "class", "cp-context-thumb");
            b.AddAttribute(32, "src", thumb);
            b.AddAttribute(33, "alt");
            b.AddAttribute(34, CssScope);
            b.CloseElement();
        }
        b.OpenElement(35, "button");
        b.AddAttribute(36, "class", "v-icon-btn");
        b.AddAttribute(37, "title", "Anuluj");
        b.AddAttribute(38, "aria-label", "Anuluj");
        // The close button drops both the reply and the edit target through CancelContext.
        b.AddAttribute(39, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelContext));
        b.AddAttribute(40, CssScope);
        AddIcon(b, 41, "close", 18);
        b.CloseElement();
        b.CloseElement();
    }

    /// <summary>
    /// The card reports success through OnLoaded; a failure only hides the wrapper, so the same URL
    /// is not reloaded on the next render.
    /// </summary>
    private void RenderLinkPreview(RenderTreeBuilder b)
    {
        b.OpenElement(50, "div");
        b.AddAttribute(51, "class", "cp-lp " + (_lpOk ? "" : "hidden"));
        b.AddAttribute(52, CssScope);
        b.OpenComponent<LinkPreviewCard>(53);
        b.AddComponentParameter(54, "ChatId", ChatId);
        b.AddComponentParameter(55, "Url", _lpUrl);
        b.AddComponentParameter(56, "Compact", true);
        b.AddComponentParameter(57, "OnLoaded", EventCallback.Factory.Create<bool>(this, ok => { _lpOk = ok; }));
        b.CloseComponent();
        b.AddMarkupContent(58, "\n");
        b.OpenElement(59, "button");
        b.AddAttribute(60, "class", "v-icon-btn cp-lp-x");
        b.AddAttribute(61, "type", "button");
        b.AddAttribute(62, "title", "Usuń podgląd linku");
        b.AddAttribute(63, "aria-label", "Usuń podgląd linku");
        // The close button adds the current URL to the dismissed set; the card stays hidden for
        // that URL until Send clears the set.
        b.AddAttribute(64, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _lpDismissed.Add(_lpUrl!); }));
        b.AddAttribute(65, CssScope);
        AddIcon(b, 66, "close", 16);
        b.CloseElement();
        b.CloseElement();
    }

    /// <summary>
    /// Two phases share one bar: before stop it shows a pulsing dot, a timer and a canvas driven by
    /// the voice module, plus pause and stop buttons; after stop it shows a playable preview. The
    /// trash and send buttons stay in both, and Escape inside the bar cancels through RecKey.
    /// </summary>
    private void RenderRecorder(RenderTreeBuilder b)
    {
        b.OpenElement(80, "div");
        b.AddAttribute(81, "class", "cp-bar cp-rec " + (_recPaused ? "paused" : ""));
        b.AddAttribute(82, "role", "group");
        b.AddAttribute(83, "aria-label", "Nagrywanie wiadomości głosowej");
        // Keyboard handling sits on the whole group, so Escape works whichever button has focus.
        b.AddAttribute(84, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, RecKey));
        b.AddAttribute(85, CssScope);

        b.OpenElement(86, "button");
        b.AddAttribute(87, "class", "v-icon-btn");
        b.AddAttribute(88, "title", "Kliknij, by anulować");
        b.AddAttribute(89, "aria-label", "Anuluj nagrywanie");
        // Cancelling and sending are both disabled during an upload, matching the early return in
        // CancelRecording.
        b.AddAttribute(90, "disabled", _recSending);
        b.AddAttribute(91, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelRecording));
        b.AddAttribute(92, CssScope);
        AddIcon(b, 93, "trash");
        b.CloseElement();

        if (_preview is null)
        {
            b.AddMarkupContent(97, $"<span class=\"cp-dot\" {CssScope}></span>\n");
            b.OpenElement(98, "span");
            b.AddAttribute(99, "class", "cp-timer");
            b.AddAttribute(100, CssScope);
            b.AddElementReferenceCapture(101, r => _recTimer = r);
            // Only the initial text; the element is handed to the module's start call, and Blazor
            // does not change this content afterwards.
            b.AddContent(102, "0:00");
            b.CloseElement();
            b.AddMarkupContent(103, "\n");
            b.OpenElement(104, "canvas");
            b.AddAttribute(105, "class", "cp-rec-wave");
            b.AddAttribute(106, "aria-hidden", "true");
            b.AddAttribute(107, CssScope);
            b.AddElementReferenceCapture(108, r => _recCanvas = r);
            b.CloseElement();
            b.AddMarkupContent(109, "\n");
            b.OpenElement(110, "span");
            b.AddAttribute(111, "class", "cp-rec-label");
            b.AddAttribute(112, CssScope);
            b.AddContent(113, _recPaused ? "Wstrzymano" : "Kliknij kosz, by anulować");
            b.CloseElement();
            b.AddMarkupContent(114, "\n");
            b.OpenElement(115, "button");
            b.AddAttribute(116, "class", "v-icon-btn cp-rec-pause");
            b.AddAttribute(117, "title", _recPaused ? "Wznów" : "Wstrzymaj");
            b.AddAttribute(118, "aria-label", _recPaused ? "Wznów nagrywanie" : "Wstrzymaj nagrywanie");
            b.AddAttribute(119, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TogglePause));
            b.AddAttribute(120, CssScope);
            AddIcon(b, 121, _recPaused ? "mic" : "pause", 20);
            b.CloseElement();
            b.AddMarkupContent(125, "\n");
            b.OpenElement(126, "button");
            b.AddAttribute(127, "class", "v-icon-btn cp-rec-stop");
            b.AddAttribute(128, "title", "Zakończ i odsłuchaj");
            b.AddAttribute(129, "aria-label", "Zakończ nagrywanie i odsłuchaj");
            b.AddAttribute(130, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StopRecording));
            b.AddAttribute(131, CssScope);
            b.AddMarkupContent(132, $"<span class=\"cp-stop-sq\" {CssScope}></span>");
            b.CloseElement();
        }
        else
        {
            b.OpenElement(133, "div");
            b.AddAttribute(134, "class", "cp-rec-prev");
            b.AddAttribute(135, CssScope);
            b.OpenComponent<VoiceMessage>(136);
            b.AddComponentParameter(137, "Message", _preview);
            b.AddComponentParameter(138, "Outgoing", false);
            b.AddComponentParameter(139, "Preview", true);
            // Keying by the preview id, which comes from the recording key, makes a new recording
            // get a fresh player instead of reusing the old one.
            b.SetKey(_preview.Id);
            b.CloseComponent();
            b.CloseElement();
            if (_recSending)
            {
                b.OpenElement(140, "span");
                b.AddAttribute(141, "class", "cp-rec-prog");
                b.AddAttribute(142, CssScope);
                b.AddContent(143, _recProgress);
                b.AddContent(144, "%");
                b.CloseElement();
            }
        }

        b.OpenElement(145, "button");
        b.AddAttribute(146, "class", "cp-send");
        b.AddAttribute(147, "title", "Wyślij nagranie");
        b.AddAttribute(148, "aria-label", "Wyślij nagranie");
        b.AddAttribute(149, "disabled", _recSending);
        b.AddAttribute(150, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SendRecording));
        b.AddAttribute(151, CssScope);
        if (_recSending)
            b.AddMarkupContent(152, $"<span class=\"cp-spin\" {CssScope}></span>");
        else
            AddIcon(b, 153, "send", 20);
        b.CloseElement();
        b.CloseElement();
    }

    /// <summary>
    /// The listbox lists QuickItems with the highlighted entry marked "on". An empty list shows
    /// either a hint to add templates (no templates at all) or "no matches" (templates exist but
    /// the filter excludes them).
    /// </summary>
    private void RenderQuickMenu(RenderTreeBuilder b)
    {
        var items = QuickItems;
        b.OpenElement(160, "div");
        b.AddAttribute(161, "class", "cp-qr");
        b.AddAttribute(162, "role", "listbox");
        b.AddAttribute(163, "aria-label", "Szybkie odpowiedzi");
        // Preventing mousedown's default keeps focus in the textarea, so clicking an item does not
        // blur the input and fire StopActivity.
        b.AddEventPreventDefaultAttribute(164, "onmousedown", true);
        b.AddAttribute(165, CssScope);
        b.OpenElement(166, "div");
        b.AddAttribute(167, "class", "cp-qr-head");
        b.AddAttribute(168, CssScope);
        b.AddMarkupContent(169, $"<span {CssScope}>Szybkie odpowiedzi</span>\n");
        b.OpenElement(170, "button");
        b.AddAttribute(171, "type", "button");
        b.AddAttribute(172, "class", "cp-qr-manage");
        b.AddAttribute(173, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ManageQuick));
        b.AddAttribute(174, CssScope);
        b.AddMarkupContent(175, "Zarządzaj");
        b.CloseElement();
        b.CloseElement();
        if (items.Count == 0)
        {
            b.OpenElement(176, "div");
            b.AddAttribute(177, "class", "cp-qr-empty");
            b.AddAttribute(178, CssScope);
            b.AddContent(179, Chat.QuickReplies.Count == 0
                ? "Nie masz jeszcze szablonów. Dodaj je w Ustawienia → Szybkie odpowiedzi."
                : "Brak pasujących szablonów");
            b.CloseElement();
        }
        for (var i = 0; i < items.Count; i++)
        {
            var q = items[i];
            // Copies the loop variable because a for loop's variable is shared across iterations;
            // without the copy, every hover lambda would see the final count.
            var idx = i;
            b.OpenElement(180, "button");
            b.AddAttribute(181, "type", "button");
            b.AddAttribute(182, "class", "cp-qr-item " + (idx == _qIndex ? "on" : ""));
            b.AddAttribute(183, "role", "option");
            b.AddAttribute(184, "aria-selected", idx == _qIndex ? "true" : "false");
            b.AddAttribute(185, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PickQuick(q)));
            b.AddAttribute(186, "onmouseenter", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _qIndex = idx; }));
            b.AddAttribute(187, CssScope);
            b.OpenElement(188, "b");
            b.AddAttribute(189, CssScope);
            b.AddContent(190, "/");
            b.AddContent(191, q.Shortcut);
            b.CloseElement();
            b.OpenElement(192, "span");
            b.AddAttribute(193, CssScope);
            b.AddContent(194, q.Text);
            b.CloseElement();
            b.CloseElement();
        }
        b.CloseElement();
    }

    /// <summary>
    /// Emoji button with its popover, attach button with its menu and the two hidden file inputs,
    /// the textarea, and a microphone or send button depending on whether there is text.
    /// </summary>
    private void RenderBar(RenderTreeBuilder b)
    {
        b.OpenElement(210, "div");
        b.AddAttribute(211, "class", "cp-bar");
        b.AddAttribute(212, CssScope);

        b.OpenElement(213, "div");
        b.AddAttribute(214, "class", "cp-pop-wrap");
        b.AddAttribute(215, CssScope);
        b.OpenElement(216, "button");
        b.AddAttribute(217, "class", "v-icon-btn " + (_emoji ? "on" : ""));
        b.AddAttribute(218, "title", "Emoji");
        b.AddAttribute(219, "aria-label", "Wstaw emoji");
        // Opening emoji closes the attach menu so only one popover is open at a time.
        b.AddAttribute(220, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _emoji = !_emoji; _attach = false; }));
        b.AddAttribute(221, CssScope);
        AddIcon(b, 222, "emoji", 22);
        b.CloseElement();
        if (_emoji)
        {
            // Transparent catch layer behind the popover; clicking anywhere outside closes it.
            b.OpenElement(226, "div");
            b.AddAttribute(227, "class", "cp-catch");
            b.AddAttribute(228, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _emoji = false; }));
            b.AddAttribute(229, CssScope);
            b.CloseElement();
            b.AddMarkupContent(230, "\n");
            b.OpenElement(231, "div");
            b.AddAttribute(232, "class", "cp-pop");
            b.AddAttribute(233, CssScope);
            b.OpenComponent<EmojiPicker>(234);
            b.AddComponentParameter(235, "OnPick", EventCallback.Factory.Create<string>(this, InsertEmoji));
            b.CloseComponent();
            b.CloseElement();
        }
        b.CloseElement();
        b.AddMarkupContent(236, "\n");

        b.OpenElement(237, "div");
        b.AddAttribute(238, "class", "cp-pop-wrap");
        b.AddAttribute(239, CssScope);
        b.OpenElement(240, "button");
        b.AddAttribute(241, "class", "v-icon-btn " + (_attach ? "on" : ""));
        b.AddAttribute(242, "title", "Załącz");
        b.AddAttribute(243, "aria-label", "Załącz plik");
        b.AddAttribute(244, "aria-haspopup", "menu");
        b.AddAttribute(245, "aria-expanded", _attach);
        b.AddAttribute(246, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleAttach));
        b.AddAttribute(247, CssScope);
        AddIcon(b, 248, "attach", 22);
        b.CloseElement();
        if (_attach)
            RenderAttachMenu(b);
        // Both file inputs are always rendered but hidden; PickDoc and PickAudio open their
        // dialogs by clicking the captured elements through JS.
        b.OpenComponent<InputFile>(600);
        b.AddComponentParameter(601, "class", "cp-hidden");
        b.AddComponentParameter(602, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, e => OnFile(e, MessageKind.File)));
        b.AddComponentReferenceCapture(603, r => _docInput = (InputFile)r);
        b.CloseComponent();
        b.AddMarkupContent(604, "\n");
        b.OpenComponent<InputFile>(605);
        b.AddComponentParameter(606, "class", "cp-hidden");
        b.AddComponentParameter(607, "accept", "audio/*");
        b.AddComponentParameter(608, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, OnAudio));
        b.AddComponentReferenceCapture(609, r => _audioInput = (InputFile)r);
        b.CloseComponent();
        b.CloseElement();
        b.AddMarkupContent(610, "\n");

        b.OpenElement(620, "textarea");
        b.AddAttribute(621, "class", "cp-input");
        b.AddAttribute(622, "rows", "1");
        // Exposes the Enter-to-send preference on the element as a data attribute, next to a flag
        // for whether a mention or quick-reply menu is open.
        b.AddAttribute(623, "data-enter-send", Prefs.Data.EnterToSend ? "1" : "0");
        b.AddAttribute(624, "data-mention", _mOpen || _qOpen ? "1" : "0");
        b.AddAttribute(625, "placeholder", "Napisz wiadomość");
        b.AddAttribute(626, "aria-label", "Treść wiadomości");
        // One-way value binding; OnInput copies the browser value back into _text on each
        // keystroke.
        b.AddAttribute(627, "value", _text);
        b.AddAttribute(628, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnInput));
        b.AddAttribute(629, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKey));
        b.AddAttribute(630, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, StopActivity));
        b.AddAttribute(631, CssScope);
        b.AddElementReferenceCapture(632, r => _box = r);
        b.CloseElement();

        // Whitespace-only text counts as empty and shows the microphone, matching Send, which
        // ignores a trimmed empty string.
        if (string.IsNullOrWhiteSpace(_text))
        {
            b.OpenElement(640, "button");
            b.AddAttribute(641, "class", "v-icon-btn cp-mic");
            b.AddAttribute(642, "title", "Nagraj wiadomość głosową");
            b.AddAttribute(643, "aria-label", "Nagraj wiadomość głosową");
            b.AddAttribute(644, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartRecording));
            b.AddAttribute(645, CssScope);
            AddIcon(b, 646, "mic", 22);
            b.CloseElement();
        }
        else
        {
            b.OpenElement(650, "button");
            b.AddAttribute(651, "class", "cp-send");
            // Tooltip and icon switch to "save" and a check mark in edit mode, where Send edits
            // the message instead of sending.
            b.AddAttribute(652, "title", IsEditing ? "Zapisz" : "Wyślij");
            b.AddAttribute(653, "aria-label", "Wyślij");
            b.AddAttribute(654, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Send));
            b.AddAttribute(655, CssScope);
            AddIcon(b, 656, IsEditing ? "check" : "send", 22);
            b.CloseElement();
        }
        b.CloseElement();
    }

    /// <summary>
    /// The catch layer closes the menu on an outside click. The menu itself shows one of three
    /// views: the sticker picker, the contact search, or the main list of attach actions.
    /// </summary>
    private void RenderAttachMenu(RenderTreeBuilder b)
    {
        b.OpenElement(300, "div");
        b.AddAttribute(301, "class", "cp-catch");
        b.AddAttribute(302, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseAttach));
        b.AddAttribute(303, CssScope);
        b.CloseElement();
        b.AddMarkupContent(304, "\n");
        b.OpenElement(305, "div");
        b.AddAttribute(306, "class", "cp-attach");
        b.AddAttribute(307, "role", "menu");
        b.AddAttribute(308, "aria-label", "Załącz");
        b.AddAttribute(309, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, AttachKey));
        b.AddAttribute(310, CssScope);
        if (_stickers)
        {
            b.OpenComponent<StickerPicker>(311);
            b.AddComponentParameter(312, "OnPick", EventCallback.Factory.Create<string>(this, SendSticker));
            b.AddComponentParameter(313, "OnBack", EventCallback.Factory.Create(this, () => { _stickers = false; }));
            b.CloseComponent();
        }
        else if (_contacts)
        {
            b.OpenElement(320, "div");
            b.AddAttribute(321, "class", "cp-contacts");
            b.AddAttribute(322, CssScope);
            b.OpenElement(323, "div");
            b.AddAttribute(324, "class", "cp-contacts-head");
            b.AddAttribute(325, CssScope);
            b.OpenElement(326, "button");
            b.AddAttribute(327, "class", "v-icon-btn");
            b.AddAttribute(328, "title", "Wróć");
            b.AddAttribute(329, "aria-label", "Wróć");
            b.AddAttribute(330, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _contacts = false; }));
            b.AddAttribute(331, CssScope);
            AddIcon(b, 332, "back", 18);
            b.CloseElement();
            b.AddMarkupContent(336, "\n");
            b.OpenElement(337, "input");
            b.AddAttribute(338, "class", "v-input");
            b.AddAttribute(339, "placeholder", "Szukaj kontaktu…");
            b.AddAttribute(340, "aria-label", "Szukaj kontaktu");
            // Two-way binding for the search field: the binder writes _contactQ on input, and
            // ContactResults re-filters on the next render.
            b.AddAttribute(341, "value", BindConverter.FormatValue(_contactQ));
            b.AddAttribute(342, "oninput", EventCallback.Factory.CreateBinder(this, v => _contactQ = v!, _contactQ));
            b.SetUpdatesAttributeName("value");
            b.AddAttribute(343, CssScope);
            b.AddElementReferenceCapture(344, r => _contactBox = r);
            b.CloseElement();
            b.CloseElement();
            b.AddMarkupContent(345, "\n");
            b.OpenElement(346, "div");
            b.AddAttribute(347, "class", "cp-contacts-list");
            b.AddAttribute(348, CssScope);
            // ContactResults is a query that runs again on each enumeration, so the list and the
            // empty check below each evaluate it.
            foreach (var c in ContactResults)
            {
                b.OpenElement(349, "button");
                b.AddAttribute(350, "class", "cp-contact");
                b.AddAttribute(351, "role", "menuitem");
                b.AddAttribute(352, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SendContact(c)));
                b.AddAttribute(353, CssScope);
                b.OpenComponent<Avatar>(354);
                b.AddComponentParameter(355, "User", c);
                b.AddComponentParameter(356, "Size", 32);
                b.CloseComponent();
                b.AddMarkupContent(357, "\n");
                b.OpenElement(358, "span");
                b.AddAttribute(359, CssScope);
                b.OpenElement(360, "b");
                b.AddAttribute(361, CssScope);
                b.AddContent(362, c.DisplayName);
                b.CloseElement();
                b.OpenElement(363, "small");
                b.AddAttribute(364, CssScope);
                // Subtitle falls back from job title to department to phone number.
                b.AddContent(365, c.JobTitle ?? c.Department ?? c.Phone);
                b.CloseElement();
                b.CloseElement();
                b.CloseElement();
            }
            if (!ContactResults.Any())
                b.AddMarkupContent(366, $"<div class=\"cp-contacts-empty\" {CssScope}>Brak wyników</div>");
            b.CloseElement();
            b.CloseElement();
        }
        else
        {
            // Each item takes a block of twenty sequence numbers starting at its own base; the
            // index feeds the --i style variable.
            AddAttachItem(b, 400, 0, "doc", "doc", false, "Dokument",
                EventCallback.Factory.Create<MouseEventArgs>(this, PickDoc));
            AddAttachItem(b, 420, 1, "img", "gallery", false, "Zdjęcia i filmy",
                EventCallback.Factory.Create<MouseEventArgs>(this, PickMedia));
            // The camera entry appears only when the one-time probe in ToggleAttach found a
            // camera; the other items keep their fixed indexes.
            if (_hasCamera)
                AddAttachItem(b, 440, 2, "cam", "camera", false, "Kamera",
                    EventCallback.Factory.Create<MouseEventArgs>(this, PickCamera));
            AddAttachItem(b, 460, 3, "audio", AudioSvg, true, "Audio",
                EventCallback.Factory.Create<MouseEventArgs>(this, PickAudio));
            AddAttachItem(b, 480, 4, "contact", "contact", false, "Kontakt",
                EventCallback.Factory.Create<MouseEventArgs>(this, OpenContacts));
            AddAttachItem(b, 500, 5, "poll", "poll", false, "Ankieta",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => { CloseAttach(); ChatNav.RequestPoll(ChatId); }));
            AddAttachItem(b, 520, 6, "event", EventSvg, true, "Wydarzenie",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => { CloseAttach(); _eventOpen = true; }));
            AddAttachItem(b, 540, 7, "sticker", "smile", false, "Naklejka",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => { _stickers = true; }));
            AddAttachItem(b, 560, 8, "quick", QuickSvg, true, "Szybkie odpowiedzi",
                EventCallback.Factory.Create<MouseEventArgs>(this, OpenQuickFromMenu));
        }
        b.CloseElement();
    }

    // Pozycja menu załączników: ikona (nazwa ikony albo gotowe SVG) i podpis.
    private static void AddAttachItem(RenderTreeBuilder b, int seq, int index, string kind, string icon, bool isSvg,
        string label, EventCallback<MouseEventArgs> onClick)
    {
        // Uses sequence numbers seq to seq+15: raw SVG markup goes in at seq+10, while a named
        // icon goes through AddIcon at seq+11, which takes +11 to +14.
        b.AddMarkupContent(seq, "\n");
        b.OpenElement(seq + 1, "button");
        b.AddAttribute(seq + 2, "class", "cp-att");
        b.AddAttribute(seq + 3, "role", "menuitem");
        b.AddAttribute(seq + 4, "style", "--i:" + index);
        b.AddAttribute(seq + 5, "onclick", onClick);
        b.AddAttribute(seq + 6, CssScope);
        b.OpenElement(seq + 7, "span");
        b.AddAttribute(seq + 8, "class", "cp-att-ic " + kind);
        b.AddAttribute(seq + 9, CssScope);
        if (isSvg)
            b.AddContent(seq + 10, (MarkupString)icon);
        else
            AddIcon(b, seq + 11, icon, 22);
        b.CloseElement();
        b.AddMarkupContent(seq + 15, $"<span {CssScope}>{label}</span>");
        b.CloseElement();
    }

    // === Nagrywanie głosu =====================================================================
    private async Task<IJSObjectReference> VoiceJs()
    {
        // The module import and the callback handle are created on first use and cached, so later
        // recordings reuse them until Dispose.
        _voice ??= await JS.InvokeAsync<IJSObjectReference>("import", "./_content/Sytara.UI/sytara-voice.js");
        _voiceSelf ??= DotNetObjectReference.Create(this);
        return _voice;
    }

    /// <summary>
    /// Resets all recorder state and renders the recorder before calling the module, because the
    /// canvas and timer references exist only once it is rendered. A non-null string from start is
    /// an error message: the bar then drops back to normal and shows the error.
    /// </summary>
    private async Task StartRecording()
    {
        _emoji = _attach = false;
        _recError = null;
        _recPaused = false;
        _preview = null;
        _rec = null;
        _recSending = false;
        _recording = true;
        StateHasChanged();
        // Gives the renderer a chance to render the recorder, so _recCanvas and _recTimer are
        // captured before they are sent to JS.
        await Task.Yield();
        try
        {
            // Reloads preferences so the noise-suppression and microphone choice passed to start
            // are current.
            await Prefs.LoadAsync();
            var err = await (await VoiceJs()).InvokeAsync<string?>("start", _voiceSelf, _recCanvas, _recTimer,
                new { noise = Prefs.Data.NoiseSuppression, device = Prefs.Data.MicId });
            if (err is not null) { _recording = false; _recError = err; }
        }
        catch (Exception ex) { _recording = false; _recError = "Nie można rozpocząć nagrywania: " + ex.Message; }
        StateHasChanged();
    }

    private async Task TogglePause()
    {
        if (_voice is null) return;
        // The flag flips before the call, and a failing call is swallowed, so the label and icon
        // follow the flag.
        _recPaused = !_recPaused;
        try { await _voice.InvokeVoidAsync(_recPaused ? "pause" : "resume"); } catch { }
    }

    /// <summary>
    /// A null result from stop means the recording was too short: the recorder closes with that
    /// message. Otherwise a preview message is built and _recording stays true, so the bar switches
    /// to the preview phase.
    /// </summary>
    private async Task StopRecording()
    {
        if (_voice is null) return;
        try
        {
            _rec = await _voice.InvokeAsync<VoiceRec?>("stop");
            if (_rec is null) { _recording = false; _recError = "Nagranie jest za krótkie"; return; }
            _preview = new Message
            {
                Id = "preview-" + _rec.Key,
                ChatId = ChatId,
                SenderId = Chat.CurrentUser?.Id ?? "",
                Kind = MessageKind.Voice,
                Attachment = new Attachment { FileName = "glosowka", Url = _rec.Url, ContentType = _rec.Type, SizeBytes = _rec.Size, DurationSeconds = _rec.Duration, Waveform = _rec.Waveform }
            };
        }
        catch (Exception ex) { _recording = false; _recError = "Nie udało się zakończyć nagrywania: " + ex.Message; }
    }

    /// <summary>
    /// Called by the voice module when the recording hits its limit; InvokeAsync runs the stop and
    /// the re-render on the component's dispatcher.
    /// </summary>
    [JSInvokable]
    public Task OnRecLimit() => InvokeAsync(async () => { await StopRecording(); StateHasChanged(); });

    /// <summary>
    /// Upload progress callback passed to the module's upload call; each report re-renders the
    /// percentage.
    /// </summary>
    [JSInvokable]
    public void OnVoiceUpload(int pct) { _recProgress = pct; StateHasChanged(); }

    /// <summary>
    /// Ignored while sending. Otherwise it cancels the live recording and releases a stopped one
    /// (second argument false); JS errors are swallowed so the state always resets.
    /// </summary>
    private async Task CancelRecording()
    {
        if (_recSending) return;
        try
        {
            if (_voice is not null)
            {
                await _voice.InvokeVoidAsync("cancel");
                if (_rec is not null) await _voice.InvokeVoidAsync("release", _rec.Key, false);
            }
        }
        catch { }
        _rec = null; _preview = null; _recording = false; _recPaused = false;
    }

    private async Task RecKey(KeyboardEventArgs e) { if (e.Key == "Escape") await CancelRecording(); }

    /// <summary>
    /// Sending before stop first stops the recording and returns if it turned out too short. With
    /// no upload endpoint the attachment keeps the recording's own URL; otherwise the module
    /// uploads it and reports progress. State is cleared before the chat send, so the send's result
    /// does not affect the recorder.
    /// </summary>
    private async Task SendRecording()
    {
        if (_recSending || _voice is null) return;
        if (_rec is null) { await StopRecording(); if (_rec is null) return; }
        _recSending = true; _recProgress = 0; _recError = null; StateHasChanged();
        var rec = _rec!;
        try
        {
            var (endpoint, token) = Chat.GetUploadTarget(ChatId);
            // The MIME prefix chooses the file extension: "audio/mp4..." gives m4a, "audio/ogg..."
            // gives ogg, and anything else gives webm, for example
            // "glosowka-20240101-120000.webm".
            var ext = rec.Type.StartsWith("audio/mp4") ? "m4a" : rec.Type.StartsWith("audio/ogg") ? "ogg" : "webm";
            Attachment att;
            if (endpoint is null)
                att = new Attachment { FileName = $"glosowka-{DateTime.Now:yyyyMMdd-HHmmss}.{ext}", Url = rec.Url, ContentType = rec.Type, SizeBytes = rec.Size, DurationSeconds = rec.Duration, Waveform = rec.Waveform };
            else
            {
                var r = await _voice.InvokeAsync<VoiceUpload>("upload", rec.Key, endpoint, token, _voiceSelf);
                att = new Attachment { FileName = r.FileName, Url = r.Url, ContentType = rec.Type, SizeBytes = r.SizeBytes, DurationSeconds = rec.Duration, Waveform = rec.Waveform };
            }
            // The second argument tells the module whether the attachment still points at the
            // recording's own URL (true when there was no upload endpoint).
            await _voice.InvokeVoidAsync("release", rec.Key, endpoint is null);
            _rec = null; _preview = null; _recording = false; _recSending = false;
            // The reply target is taken and cleared before sending, so the next message is not a
            // reply as well.
            var reply = Ui.ReplyToMessageId; Ui.ReplyToMessageId = null; Ui.Notify();
            // Only ApiChatService gets the reply id; other services receive the voice note through
            // the generic attachment call.
            if (Chat is Services.ApiChatService api)
            {
                await api.SendVoiceAsync(ChatId, att, reply);
            }
            else
                await Chat.SendAttachmentAsync(ChatId, att, MessageKind.Voice);
        }
        catch (Exception ex) { _recSending = false; _recError = "Nie udało się wysłać nagrania: " + ex.Message.Split('\n')[0]; }
    }

    // === Załączniki ===========================================================================
    private IEnumerable<SytaraUser> ContactResults => Chat.Users
        .Where(x => x.IsActive && x.Id != Chat.CurrentUser?.Id)
        .Where(x => string.IsNullOrWhiteSpace(_contactQ)
            || x.DisplayName.Contains(_contactQ.Trim(), StringComparison.OrdinalIgnoreCase)
            || (x.Department ?? "").Contains(_contactQ.Trim(), StringComparison.OrdinalIgnoreCase))
        .OrderBy(x => x.DisplayName)
        .Take(30);

    /// <summary>
    /// Toggling closes the emoji popover and the quick-reply menu and resets the contact and
    /// sticker sub-views. The camera probe imports a separate media module, asks it once and
    /// disposes it; any failure counts as no camera.
    /// </summary>
    private async Task ToggleAttach()
    {
        _attach = !_attach;
        _emoji = false;
        _contacts = false;
        _stickers = false;
        _qOpen = false;
        if (_attach && !_camChecked)
        {
            _camChecked = true;
            try
            {
                var mod = await JS.InvokeAsync<IJSObjectReference>("import", "./_content/Sytara.UI/sytara-media.js");
                _hasCamera = await mod.InvokeAsync<bool>("hasCamera");
                await mod.DisposeAsync();
            }
            catch { _hasCamera = false; }
        }
    }

    /// <summary>
    /// Resetting the sub-views makes the next opening start at the main item list.
    /// </summary>
    private void CloseAttach() { _attach = false; _contacts = false; _stickers = false; }

    private void AttachKey(KeyboardEventArgs e) { if (e.Key == "Escape") CloseAttach(); }

    /// <summary>
    /// The menu closes before the hidden document input is clicked; a missing element or a JS
    /// failure just means no dialog opens.
    /// </summary>
    private async Task PickDoc()
    {
        CloseAttach();
        if (_docInput?.Element is { } el)
        {
            try { await JS.InvokeVoidAsync("sytara.click", el); }
            catch { /* wybór pliku jest jedynie wygodą UI */ }
        }
    }

    /// <summary>
    /// Renders the contact view, then yields so _contactBox is captured before it is focused.
    /// </summary>
    private async Task OpenContacts()
    {
        _contacts = true;
        _contactQ = "";
        StateHasChanged();
        await Task.Yield();
        try { await JS.InvokeVoidAsync("sytara.focus", _contactBox); }
        catch { /* brak fokusa jest jedynie wygodą UI */ }
    }

    /// <summary>
    /// The service returns null on success or an error text. The demo-mode error triggers a
    /// plain-text contact card sent as a normal message; any other error is shown with alert. The
    /// reply id is cleared before the call whatever its outcome.
    /// </summary>
    private async Task SendContact(SytaraUser c)
    {
        CloseAttach();
        var reply = Ui.ReplyToMessageId;
        Ui.ReplyToMessageId = null;
        var err = await Chat.SendContactCardAsync(ChatId, c.Id, reply);
        if (err is null) { Ui.Notify(); return; }
        if (err != "Niedostępne w trybie demo")
        {
            try { await JS.InvokeVoidAsync("alert", err); } catch { /* komunikat alert */ }
            return;
        }
        // Tryb demo: zwykły tekst, jak otrzymany tekstowy kontakt.
        var lines = new List<string> { "👤 Kontakt: " + c.DisplayName };
        // Joins only the non-blank parts: job "Engineer" with no department gives "Engineer", and
        // both given give "Engineer · Sales".
        var sub = string.Join(" · ", new[] { c.JobTitle, c.Department }.Where(x => !string.IsNullOrWhiteSpace(x)));
        if (sub.Length > 0) lines.Add("💼 " + sub);
        if (!string.IsNullOrWhiteSpace(c.Phone)) lines.Add("📞 " + c.Phone);
        if (!string.IsNullOrWhiteSpace(c.Email)) lines.Add("✉️ " + c.Email);
        await Chat.SendTextAsync(ChatId, string.Join("\n", lines), reply);
        Ui.Notify();
    }

    private void PickCamera() { CloseAttach(); MediaSendDialog.RequestCamera(ChatId); }

    /// <summary>
    /// On first render it attaches the Enter-to-send, auto-grow and focus behaviour to the
    /// textarea, then the mention guard in a separate try, so a failure in one does not skip the
    /// other.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool first)
    {
        if (first)
        {
            try
            {
                await JS.InvokeVoidAsync("sytara.enterToSend", _box);
                await JS.InvokeVoidAsync("sytara.autoGrow", _box);
                await JS.InvokeVoidAsync("sytara.focus", _box);
            }
            catch { /* inicjalizacja okna czatu jest jedynie wygodą UI */ }
            try { await (await MentionJs()).InvokeVoidAsync("guard", _box); }
            catch { /* bez menu wzmianek czat działa jak dotąd */ }
        }
    }

    /// <summary>
    /// Restores the chat's saved draft and subscribes to the two events that Dispose removes. The
    /// timer's first tick comes after 1 s and then every 2.5 s, each on the component's dispatcher.
    /// </summary>
    protected override void OnInitialized()
    {
        _text = Chat.GetChat(ChatId)?.DraftText ?? "";
        Ui.Changed += OnUi;
        MediaSendDialog.TakeComposerText += TakeText;
        _actTimer = new System.Threading.Timer(_ => InvokeAsync(() =>
        {
            // Example: recording, not paused, not sending, so every tick sends "recording"; after
            // pausing, the next tick sends one "stop" and later ticks send nothing, since _sentRec
            // is then false.
            var rec = _recording && !_recPaused && !_recSending;
            if (rec) Chat.SendActivity(ChatId, "recording");
            else if (_sentRec) Chat.SendActivity(ChatId, "stop");
            _sentRec = rec;
        }), null, 1000, 2500);
    }

    // Bierze tekst z pola wiadomości (czat-docelowy → galeria podglądu wysyła go jako opis),
    // czyści kompozytor i drafty oraz kurczy pole po opróżnieniu — w trybie edycji nie rusza.
    private string? TakeText(string chatId)
    {
        // Returns null when the request is for another chat, in edit mode or with blank text,
        // leaving the box untouched; otherwise it hands over the trimmed text and clears both the
        // box and the stored draft.
        if (chatId != ChatId || IsEditing || string.IsNullOrWhiteSpace(_text)) return null;
        var t = _text.Trim();
        _text = "";
        Chat.SetDraft(ChatId, null);
        // Re-render and resize are scheduled on the dispatcher without waiting, so the text is
        // returned to the caller right away.
        _ = InvokeAsync(async () =>
        {
            StateHasChanged();
            await Task.Yield();
            try { await JS.InvokeVoidAsync("sytara.autoGrow", _box); } catch { }
        });
        return t;
    }

    /// <summary>
    /// Runs on the component's dispatcher. Message text is loaded only when the edit target
    /// changes, so other UI notifications during editing keep what the user typed; leaving edit
    /// mode does not clear the text here, CancelContext does. With a reply or edit target present
    /// the box is focused and resized after rendering.
    /// </summary>
    private void OnUi()
    {
        _ = InvokeAsync(async () =>
        {
            if (Ui.EditingMessageId != _editLoaded)
            {
                _editLoaded = Ui.EditingMessageId;
                if (_editLoaded is not null)
                    _text = Chat.GetMessage(ChatId, _editLoaded)?.Text ?? "";
            }
            StateHasChanged();
            if (ContextMsg is not null)
            {
                await Task.Yield();
                try
                {
                    await JS.InvokeVoidAsync("sytara.focus", _box);
                    await JS.InvokeVoidAsync("sytara.autoGrow", _box);
                }
                catch { /* fokus/auto-grow pola to jedynie wygoda */ }
            }
        });
    }

    /// <summary>
    /// Edit mode is driven entirely by the shared UiState, so another view can start or end it.
    /// </summary>
    private bool IsEditing => Ui.EditingMessageId is not null;

    /// <summary>
    /// Edit target wins over reply target; a message not found in this chat yields null, which
    /// hides the context strip.
    /// </summary>
    private Message? ContextMsg => Ui.EditingMessageId is { } e ? Chat.GetMessage(ChatId, e)
        : Ui.ReplyToMessageId is { } r ? Chat.GetMessage(ChatId, r) : null;

    // Wybrane z menu wzmianki (id → token w tekście); przy wysyłce idą te, których token nadal jest w treści.
    private readonly Dictionary<string, string> _mPicked = new();

    /// <summary>
    /// Order matters: mention detection runs before quick-reply detection because DetectQuick stays
    /// closed while the mention menu is open. The link-preview update is started without being
    /// awaited so its debounce delay does not hold up input handling.
    /// </summary>
    private async Task OnInput(ChangeEventArgs e)
    {
        _text = e.Value?.ToString() ?? "";
        if (!IsEditing) Chat.SetDraft(ChatId, string.IsNullOrWhiteSpace(_text) ? null : _text);
        try { await JS.InvokeVoidAsync("sytara.autoGrow", _box); } catch { }
        await DetectMention();
        await DetectQuick();
        // Live podglad linku z TEKSTU (pierwszy URL) — debounce,
        // wlaczane tylko w Ustawienia → Link preview
        UpdateLinkPreviewAsync();
    }

    /// <summary>
    /// Debounce by sequence number. Typing "a.com" then ".pl" within 700 ms starts two calls, seq 1
    /// and 2; the first wakes, sees 1 != 2 and exits, so only the last URL is applied. Removing the
    /// URL applies at once without delay, and an unchanged URL returns before taking a number.
    /// </summary>
    private async Task UpdateLinkPreviewAsync()
    {
        // Tylko wlaczony; brak URL → czysto
        var url = Prefs.Data.LinkPreviews ? Sytara.UI.Services.LinkText.FirstWebUrl(_text) : null;
        if (url == _lpUrl) return;
        var seq = ++_lpSeq;
        if (url is not null)
            await Task.Delay(700);
        if (seq != _lpSeq) return;
        _lpUrl = url; _lpOk = true;
        StateHasChanged();
    }

    /// <summary>
    /// An open menu gets the key first and may consume it. Enter without Shift and outside IME
    /// composition sends only when Enter-to-send is on, else returns so the key keeps its default
    /// behaviour; Escape drops the reply or edit context.
    /// </summary>
    private async Task OnKey(KeyboardEventArgs e)
    {
        // Najpierw otwarte menu (wzmianka / szybka odpowiedź): strzałki, Enter/Tab, Esc zostają w menu.
        if (_mOpen && await MentionKey(e)) return;
        if (_qOpen && await QuickKey(e)) return;
        if (e.Key == "Enter" && !e.ShiftKey && !e.IsComposing)
        {
            if (!Prefs.Data.EnterToSend) return;
            await Send();
        }
        else if (e.Key == "Escape")
            CancelContext();
    }

    /// <summary>
    /// Appends at the end of the text, regardless of caret position.
    /// </summary>
    private void InsertEmoji(string emoji) => _text += emoji;

    /// <summary>
    /// Text is cleared only when leaving edit mode, so a half-written reply survives cancelling the
    /// reply target.
    /// </summary>
    private void CancelContext()
    {
        if (IsEditing) _text = "";
        Ui.ReplyToMessageId = null;
        Ui.EditingMessageId = null;
        _editLoaded = null;
        Ui.Notify();
    }

    /// <summary>
    /// Bound to the textarea's blur event, so leaving the box reports the typing activity as
    /// stopped.
    /// </summary>
    private void StopActivity() => Chat.SendActivity(ChatId, "stop");

    /// <summary>
    /// Trims and ignores empty text. In edit mode it saves the edit; otherwise it sends a new
    /// message, choosing the dismissed-preview call first, then the mention call, then plain text.
    /// The draft is cleared and the UI notified in both modes.
    /// </summary>
    private async Task Send()
    {
        var t = _text.Trim();
        if (t.Length == 0) return;
        Chat.SendActivity(ChatId, "stop");
        _text = "";
        var previewDismissed = false;
        { var u = Sytara.UI.Services.LinkText.FirstWebUrl(t); previewDismissed = u is not null && _lpDismissed.Contains(u); }
        // Bumping _lpSeq cancels any debounced preview still waiting, so it cannot bring the card
        // back after sending.
        _lpUrl = null; _lpSeq++; _lpDismissed.Clear();
        var editingId = Ui.EditingMessageId;
        if (editingId is not null)
        {
            // Id edytowanej wiadomości brane przed wyczyszczeniem trybu edycji.
            Ui.EditingMessageId = null;
            _editLoaded = null;
            Chat.EditMessage(ChatId, editingId, t);
        }
        else
        {
            var reply = Ui.ReplyToMessageId;
            Ui.ReplyToMessageId = null;
            // Only mentions whose token still appears in the final text are sent; picks are then
            // forgotten for the next message.
            var mentions = MentionsIn(t);
            _mPicked.Clear(); _mOpen = false;
            _qOpen = false;
            if (previewDismissed)
                await Chat.SendTextExAsync(ChatId, t, reply, mentions, true);
            else if (mentions.Count > 0)
                await Chat.SendTextWithMentionsAsync(ChatId, t, reply, mentions);
            else
                await Chat.SendTextAsync(ChatId, t, reply);
        }
        Chat.SetDraft(ChatId, null);
        Ui.Notify();
        try { await JS.InvokeVoidAsync("sytara.autoGrow", _box); } catch { }
    }

    /// <summary>
    /// Generic document upload from the hidden input, sent as a file message without a reply id.
    /// </summary>
    private async Task OnFile(InputFileChangeEventArgs e, MessageKind kind)
    {
        CloseAttach();
        await Chat.SendFileAsync(ChatId, e.File, kind);
    }

    private void PickMedia()
    {
        // otwiera galerię zdjęć/filmów
        _attach = false;
        // Media picking happens outside this component through ChatNav, keyed by the chat id.
        ChatNav.RequestMediaPick(ChatId);
    }

    /// <summary>
    /// Same pattern as PickDoc, but with the audio-only input.
    /// </summary>
    private async Task PickAudio()
    {
        CloseAttach();
        if (_audioInput?.Element is { } el)
        {
            try { await JS.InvokeVoidAsync("sytara.click", el); }
            catch { /* wybór pliku jest jedynie wygodą UI */ }
        }
    }

    // Metadane audio z przeglądarki: czas trwania + amplituda do rysowania fali,
    // żeby plik miał ten sam wygląd co nagrany głos.
    private sealed class AudioMeta
    {
        /// <summary>
        /// Both are nullable because the browser may supply neither; null duration or waveform is
        /// passed on as null.
        /// </summary>
        public int? Duration { get; set; }
        public string? Waveform { get; set; }
    }

    /// <summary>
    /// Reads duration and waveform from the file input through JS before uploading; a JS failure
    /// just sends without metadata. A duration outside 0 to 3600 s is dropped: 4000 becomes null,
    /// while 90 is kept.
    /// </summary>
    private async Task OnAudio(InputFileChangeEventArgs e)
    {
        var file = e.File;
        AudioMeta? meta = null;
        if (_audioInput?.Element is { } el)
        {
            try
            {
                meta = await JS.InvokeAsync<AudioMeta?>("sytara.audioInfo", el);
            }
            catch { /* metryki są jedynie podpowiedzią */ }
        }
        // Takes and clears the reply target and notifies the UI before the upload starts.
        var reply = Ui.ReplyToMessageId;
        Ui.ReplyToMessageId = null;
        Ui.Notify();
        await Chat.SendAudioFileAsync(ChatId, file,
            meta?.Duration is >= 0 and <= 3600 ? meta.Duration : null, meta?.Waveform, reply);
    }

    /// <summary>
    /// Closes the menu, consumes the reply target and sends the chosen sticker id.
    /// </summary>
    private async Task SendSticker(string id)
    {
        CloseAttach();
        var reply = Ui.ReplyToMessageId;
        Ui.ReplyToMessageId = null;
        Ui.Notify();
        await Chat.SendStickerAsync(ChatId, id, reply);
    }

    /// <summary>
    /// Stops the timer first so no tick fires after disposal, then sends a final "stop" if the last
    /// tick reported recording. JS modules are cancelled, released and disposed on background tasks
    /// using local copies of the fields. Finally it unsubscribes from both events and stores the
    /// draft unless editing.
    /// </summary>
    public void Dispose()
    {
        _actTimer?.Dispose();
        if (_sentRec) Chat.SendActivity(ChatId, "stop");
        // Moduły JS zwalniane w tle, bez czekania na przeglądarkę.
        if (_mention is not null) { var m = _mention; _ = Task.Run(async () => { try { await m.DisposeAsync(); } catch { } }); }
        if (_voice is not null)
        {
            var v = _voice;
            var k = _rec?.Key;
            _ = Task.Run(async () => { try { await v.InvokeVoidAsync("cancel"); if (k is not null) await v.InvokeVoidAsync("release", k, false); await v.DisposeAsync(); } catch { } });
        }
        _voiceSelf?.Dispose();
        Ui.Changed -= OnUi;
        MediaSendDialog.TakeComposerText -= TakeText;
        // A blank box stores a null draft, removing any earlier one.
        if (!IsEditing) Chat.SetDraft(ChatId, string.IsNullOrWhiteSpace(_text) ? null : _text);
    }

    // === Autouzupełnianie wzmianek (@Imię) ====================================================
    private IJSObjectReference? _mention;
    /// <summary>
    /// Whether the mention dropdown is shown; it also makes OnKey route keys to MentionKey first.
    /// </summary>
    private bool _mOpen;
    /// <summary>
    /// Highlighted item, the position of the '@', and the caret position at detection; [_mStart,
    /// _mCaret) is the range PickMention replaces.
    /// </summary>
    private int _mIndex, _mStart, _mCaret;
    /// <summary>
    /// Text typed after '@', used by MentionItems to filter.
    /// </summary>
    private string _mQuery = "";

    /// <summary>
    /// Imported once and cached; the quick-reply code also uses its caret and setCaret functions.
    /// </summary>
    private async Task<IJSObjectReference> MentionJs() => _mention ??= await JS.InvokeAsync<IJSObjectReference>(
        "import", "./_content/Sytara.UI/sytara-mention.js");

    /// <summary>
    /// Builds the candidate list on each access: exclude the current user, resolve ids, drop
    /// unknown and inactive users, and match the query against the display name or, when it holds
    /// at least two digits, against phone digits. Names starting with the query sort first, then
    /// alphabetically, capped at 8.
    /// </summary>
    private List<MentionPicker.Option> MentionItems
    {
        get
        {
            var ch = Chat.GetChat(ChatId);
            if (ch is null) return new();
            var me = Chat.CurrentUser?.Id;
            // Osoby z czatu przez wspólny katalog: lista w czacie trzyma też usunięte osoby (deaktywacja),
            // a GetUser dla nieznanego id zwraca null — samo Where(u != null) mija się z deaktywacją.
            var ids = ch.Kind == ChatKind.Direct && ch.PeerId is { } p ? new List<string> { p } : ch.MemberIds;
            var q = _mQuery.Trim();
            // Example: query "51 2" keeps digits "512", which matches phone "+48 512 000 000"
            // because the phone is also reduced to its digits.
            var digits = new string(q.Where(char.IsDigit).ToArray());
            var items = ids
                .Where(id => id != me).Select(id => Chat.GetUser(id)).OfType<SytaraUser>()
                .Where(u => u.IsActive)
                .Where(u => q.Length == 0
                    || u.DisplayName.Contains(q, StringComparison.CurrentCultureIgnoreCase)
                    || (digits.Length >= 2 && new string(u.Phone.Where(char.IsDigit).ToArray()).Contains(digits)))
                .OrderBy(u => u.DisplayName.StartsWith(q, StringComparison.CurrentCultureIgnoreCase) ? 0 : 1)
                .ThenBy(u => u.DisplayName)
                .Take(8)
                .Select(u => new MentionPicker.Option(u))
                .ToList();
            // In group chats an admin also gets an "everyone" option at the top, when the query is
            // empty or a prefix of "wszyscy".
            if (ch.Kind != ChatKind.Direct && me is not null && ch.AdminIds.Contains(me)
                && (q.Length == 0 || "wszyscy".StartsWith(q, StringComparison.CurrentCultureIgnoreCase)))
                items.Insert(0, new MentionPicker.Option(null));
            return items;
        }
    }

    private async Task DetectMention()
    {
        if (IsEditing) { _mOpen = false; return; }
        int caret;
        try { caret = await (await MentionJs()).InvokeAsync<int>("caret", _box); }
        catch { caret = _text.Length; }
        // Clamped because the caret reported by JS, or the fallback, may lag behind the current
        // text.
        caret = Math.Clamp(caret, 0, _text.Length);
        var at = caret > 0 ? _text.LastIndexOf('@', caret - 1) : -1;
        var open = false;
        if (at >= 0 && (at == 0 || char.IsWhiteSpace(_text[at - 1])))
        {
            var q = _text[(at + 1)..caret];
            // Najwyżej jedna spacja, nie na początku, i bez nowej linii. Inaczej każdy mail zawierający "@"
            // (nawet w poprzednim akapicie) zawieszałby dropdown i blokował Enter / Tab.
            if (q.Length <= 30 && !q.Contains('\n') && q.Count(c => c == ' ') <= 1 && !q.StartsWith(' '))
            {
                open = true;
                // The highlight returns to the first item whenever the query changes or the menu
                // reopens.
                if (q != _mQuery || !_mOpen) _mIndex = 0;
                _mQuery = q;
                _mStart = at;
                _mCaret = caret;
            }
        }
        _mOpen = open && MentionItems.Count > 0;
        // Keeps the highlight in range after the list shrinks.
        if (_mIndex >= MentionItems.Count) _mIndex = 0;
    }

    // true = zdarzenie zjedzone przez menu (strzałki/Enter/Tab/Esc)
    private async Task<bool> MentionKey(KeyboardEventArgs e)
    {
        // Returns true when the menu consumed the key. Arrows wrap: with 3 items, ArrowUp from 0
        // gives (0-1+3)%3 = 2. With no items, Enter and Tab close the menu; Tab is still consumed,
        // but Enter falls through so OnKey can send.
        var items = MentionItems;
        switch (e.Key)
        {
            case "ArrowDown":
                if (items.Count > 0) _mIndex = (_mIndex + 1) % items.Count;
                return true;
            case "ArrowUp":
                if (items.Count > 0) _mIndex = (_mIndex - 1 + items.Count) % items.Count;
                return true;
            case "Escape":
                _mOpen = false;
                return true;
            // Shift+Enter and Shift+Tab fall to default and are not consumed.
            case "Enter" when !e.ShiftKey:
            case "Tab" when !e.ShiftKey:
                if (items.Count == 0) { _mOpen = false; return e.Key == "Tab"; }
                await PickMention(items[Math.Clamp(_mIndex, 0, items.Count - 1)]);
                return true;
            default:
                return false;
        }
    }

    private async Task PickMention(MentionPicker.Option o)
    {
        var token = o.Token + " ";
        var at = Math.Clamp(_mStart, 0, _text.Length);
        var end = Math.Clamp(_mCaret, at, _text.Length);
        _text = _text[..at] + token + _text[end..];
        // Picking the same person again overwrites the stored token for that id.
        _mPicked[o.Id] = o.Token;
        _mOpen = false;
        var pos = at + token.Length;
        // The caret is set only after the new value has rendered, otherwise the render would reset
        // it.
        StateHasChanged();
        await Task.Yield();
        try
        {
            await (await MentionJs()).InvokeVoidAsync("setCaret", _box, pos);
            await JS.InvokeVoidAsync("sytara.autoGrow", _box);
        }
        catch { }
    }

    /// <summary>
    /// Ordinal containment check: deleting a token from the text drops that mention, while editing
    /// around it keeps it.
    /// </summary>
    private List<string> MentionsIn(string text) =>
        _mPicked.Where(kv => text.Contains(kv.Value, StringComparison.Ordinal)).Select(kv => kv.Key).ToList();

    // === Szybkie odpowiedzi (/skrót) ==========================================================
    private bool _qOpen;
    /// <summary>
    /// Set before loading so replies load once per component instance; a failed load is not
    /// retried.
    /// </summary>
    private bool _qLoaded;
    /// <summary>
    /// Highlighted item and the replaced range [_qStart, _qCaret), mirroring the mention fields.
    /// </summary>
    private int _qIndex, _qStart, _qCaret;
    private string _qQuery = "";

    /// <summary>
    /// Keeps replies whose shortcut or text contains the query; shortcuts starting with it sort
    /// first, then by shortcut, capped at 30.
    /// </summary>
    private List<QuickReply> QuickItems
    {
        get
        {
            var q = _qQuery.Trim();
            return Chat.QuickReplies
                .Where(x => q.Length == 0
                    || x.Shortcut.Contains(q, StringComparison.CurrentCultureIgnoreCase)
                    || x.Text.Contains(q, StringComparison.CurrentCultureIgnoreCase))
                .OrderBy(x => x.Shortcut.StartsWith(q, StringComparison.CurrentCultureIgnoreCase) ? 0 : 1)
                .ThenBy(x => x.Shortcut)
                .Take(30)
                .ToList();
        }
    }

    /// <summary>
    /// Loads quick replies on first need; errors are swallowed and leave whatever list the service
    /// holds.
    /// </summary>
    private async Task EnsureQuick()
    {
        if (_qLoaded) return;
        _qLoaded = true;
        try { await Chat.LoadQuickRepliesAsync(); } catch { }
    }

    /// <summary>
    /// Closed in edit mode and while the mention menu is open. The trigger is a '/' at the start of
    /// the caret's line: in "ok\n/thx" with caret 7, LastIndexOf finds '\n' at 2, so ls=3, _text[3]
    /// is '/' and the query is "thx". Any whitespace in the query closes the menu.
    /// </summary>
    private async Task DetectQuick()
    {
        if (IsEditing || _mOpen) { _qOpen = false; return; }
        int caret;
        try { caret = await (await MentionJs()).InvokeAsync<int>("caret", _box); }
        catch { caret = _text.Length; }
        caret = Math.Clamp(caret, 0, _text.Length);
        // '/' musi być pierwszym znakiem wiersza (nie ścieżka w środku tekstu)
        var ls = caret > 0 ? _text.LastIndexOf('\n', caret - 1) + 1 : 0;
        var open = false;
        // caret > ls requires the caret to sit after the '/', not before it.
        if (ls < _text.Length && _text[ls] == '/' && caret > ls)
        {
            var q = _text[(ls + 1)..caret];
            if (q.Length <= 30 && !q.Any(char.IsWhiteSpace))
            {
                open = true;
                if (q != _qQuery || !_qOpen) _qIndex = 0;
                _qQuery = q;
                _qStart = ls;
                _qCaret = caret;
            }
        }
        if (open) await EnsureQuick();
        // A bare '/' keeps the menu open even with no templates so the empty-state hint shows; a
        // non-empty query needs at least one match.
        _qOpen = open && (QuickItems.Count > 0 || _qQuery.Length == 0);
        if (_qIndex >= QuickItems.Count) _qIndex = 0;
    }

    /// <summary>
    /// Opens the menu from the attach list with an empty range at the caret, so picking inserts the
    /// template there without removing text, then refocuses the box.
    /// </summary>
    private async Task OpenQuickFromMenu()
    {
        CloseAttach();
        await EnsureQuick();
        int caret;
        try { caret = await (await MentionJs()).InvokeAsync<int>("caret", _box); }
        catch { caret = _text.Length; }
        _qStart = _qCaret = Math.Clamp(caret, 0, _text.Length);
        _qQuery = "";
        _qIndex = 0;
        _qOpen = true;
        try { await JS.InvokeVoidAsync("sytara.focus", _box); } catch { }
    }

    /// <summary>
    /// Same key handling as MentionKey: arrows wrap, Escape closes, Enter and Tab pick, and with no
    /// items only Tab is consumed.
    /// </summary>
    private async Task<bool> QuickKey(KeyboardEventArgs e)
    {
        var items = QuickItems;
        switch (e.Key)
        {
            case "ArrowDown":
                if (items.Count > 0) _qIndex = (_qIndex + 1) % items.Count;
                return true;
            case "ArrowUp":
                if (items.Count > 0) _qIndex = (_qIndex - 1 + items.Count) % items.Count;
                return true;
            case "Escape":
                _qOpen = false;
                return true;
            case "Enter" when !e.ShiftKey:
            case "Tab" when !e.ShiftKey:
                if (items.Count == 0) { _qOpen = false; return e.Key == "Tab"; }
                await PickQuick(items[Math.Clamp(_qIndex, 0, items.Count - 1)]);
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Replaces the "/query" range with the template text, adding no trailing space. Example:
    /// "/thx" at 0 to 4 with template "Thanks!" becomes "Thanks!" with the caret at 7.
    /// </summary>
    private async Task PickQuick(QuickReply q)
    {
        var at = Math.Clamp(_qStart, 0, _text.Length);
        var end = Math.Clamp(_qCaret, at, _text.Length);
        _text = _text[..at] + q.Text + _text[end..];
        _qOpen = false;
        var pos = at + q.Text.Length;
        StateHasChanged();
        await Task.Yield();
        try
        {
            await (await MentionJs()).InvokeVoidAsync("setCaret", _box, pos);
            await JS.InvokeVoidAsync("sytara.autoGrow", _box);
        }
        catch { }
    }

    /// <summary>
    /// Closes the menu and switches the shared UI to the Settings section, where templates are
    /// managed.
    /// </summary>
    private void ManageQuick()
    {
        _qOpen = false;
        Ui.ShowSection(Services.NavSection.Settings);
    }
}
