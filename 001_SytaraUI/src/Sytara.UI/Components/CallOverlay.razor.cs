/*
 * Renders the on-screen call UI from the injected call service: an error banner, then, for an
 * active call that is not incoming, either a compact pill (when minimized) or a full dialog with a
 * participant grid, a local preview, a settings menu and a control bar. The component re-renders
 * whenever the service raises Changed, and once per second while a call is connected so the clock
 * advances. After each render it asks the service to attach media to the video elements, which it
 * finds by their ids, and it wires dragging onto the preview once per full-view appearance. The
 * settings menu writes user preferences and then asks the concrete CallService to apply them. The
 * device list is loaded only when the menu opens.
 */
#pragma warning disable CA1513
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Sytara.Shared;
using Sytara.UI.Services;

namespace Sytara.UI.Components;

public class CallOverlay : ComponentBase, IDisposable
{
    /// <summary>
    /// Added as an attribute to every element built here, and also written literally inside the raw
    /// markup strings, so the two must stay identical for the scoped styles to reach both kinds of
    /// element.
    /// </summary>
    private const string Scope = "b-wq8piexrrc";

    /// <summary>
    /// Whether the settings menu is open; it is flipped only by ToggleMenu.
    /// </summary>
    private bool _menu;
    private Timer? _tick;
    /// <summary>
    /// True once MakeDraggableAsync has run for the current preview element. It is reset whenever
    /// that element leaves the DOM, so the next one gets wired again.
    /// </summary>
    private bool _dragWired;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // The banner shows when an error exists and there is either no call or the call is not
        // incoming. During an incoming call it stays hidden.
        if (Calls.Error is { } err && (Calls.CurrentCall is null || !Calls.IsIncoming))
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "co-error");
            __builder.AddAttribute(2, "role", "status");
            __builder.AddAttribute(3, "aria-live", "polite");
            __builder.AddAttribute(4, Scope);
            AddIcon(__builder, 5, "info", 16);
            __builder.AddContent(8, " ");
            __builder.OpenElement(9, "span");
            __builder.AddAttribute(10, Scope);
            __builder.AddContent(11, err);
            __builder.CloseElement();
            __builder.AddMarkupContent(12, "\n        ");
            __builder.OpenElement(13, "button");
            __builder.AddAttribute(14, "class", "v-icon-btn");
            __builder.AddAttribute(15, "aria-label", "Zamknij komunikat");
            // The close button hands the service's ClearError to the event callback. Once the
            // error is cleared, the next render skips this block.
            __builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Calls.ClearError));
            __builder.AddAttribute(17, Scope);
            AddIcon(__builder, 18, "close", 16);
            __builder.CloseElement();
            __builder.CloseElement();
        }
        // Incoming calls are excluded here as well, so neither the pill nor the dialog renders
        // while a call is ringing in.
        if (Calls.CurrentCall is { } call && !Calls.IsIncoming)
        {
            var chat = Chat.GetChat(call.ChatId);
            var title = chat?.Title ?? "Połączenie";
            // "Connecting" means the local side placed the call and no connect time is set yet. It
            // selects the waiting text, the animated dots, the waiting tile text and the disabled
            // share and record buttons.
            var connecting = call.State == CallState.Outgoing && Calls.ConnectedAt is null;
            // Three-way choice: an outgoing call with no connect time gets the ringing text; a
            // call with ConnectedAt gets the running clock from Elapsed; anything else gets the
            // generic connecting text.
            var elapsed = connecting ? "Dzwonię…" : Calls.ConnectedAt is { } at ? Elapsed(at) : "Łączenie…";

            if (Calls.IsMinimized)
            {
                // Minimized layout: a single button that restores the dialog through
                // ToggleMinimize. It shows the call type icon, the chat title and the same elapsed
                // text as the full view.
                __builder.OpenElement(21, "button");
                __builder.AddAttribute(22, "class", "co-pill");
                __builder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Calls.ToggleMinimize));
                __builder.AddAttribute(24, "title", "Wróć do rozmowy");
                __builder.AddAttribute(25, "aria-label", "Wróć do rozmowy z " + title);
                __builder.AddAttribute(26, Scope);
                // The scope attribute is typed out here because raw markup does not pass through
                // the AddAttribute calls.
                __builder.AddMarkupContent(27, "<span class=\"co-pill-dot\" b-wq8piexrrc></span>\n            ");
                AddIcon(__builder, 28, call.IsVideo ? "video" : "phone", 16);
                __builder.AddMarkupContent(31, "\n            ");
                __builder.OpenElement(32, "span");
                __builder.AddAttribute(33, "class", "co-pill-name");
                __builder.AddAttribute(34, Scope);
                __builder.AddContent(35, title);
                __builder.CloseElement();
                __builder.AddMarkupContent(36, "\n            ");
                __builder.OpenElement(37, "span");
                __builder.AddAttribute(38, "class", "co-pill-time");
                __builder.AddAttribute(39, Scope);
                __builder.AddContent(40, elapsed);
                __builder.CloseElement();
                __builder.CloseElement();

                // Keeps one hidden autoplaying video element per peer while minimized. Each uses
                // the same "vc-v-" id as the full-view tile, so AttachMediaAsync, which runs after
                // every render, still finds a target for each peer.
                __builder.OpenElement(41, "div");
                __builder.AddAttribute(42, "class", "co-hidden");
                __builder.AddAttribute(43, "aria-hidden", "true");
                __builder.AddAttribute(44, Scope);
                foreach (var peer in Calls.Peers)
                {
                    __builder.OpenElement(45, "video");
                    __builder.AddAttribute(46, "id", "vc-v-" + Calls.MediaId(peer.UserId));
                    __builder.AddAttribute(47, "autoplay");
                    __builder.AddAttribute(48, "playsinline");
                    __builder.AddAttribute(49, Scope);
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                // Returning here skips the entire dialog, including the preview element, which is
                // why OnAfterRenderAsync resets the drag flag while minimized.
                return;
            }

            __builder.OpenElement(50, "div");
            __builder.AddAttribute(51, "class", "co");
            __builder.AddAttribute(52, "role", "dialog");
            __builder.AddAttribute(53, "aria-modal", "true");
            __builder.AddAttribute(54, "aria-label", "Rozmowa: " + title);
            __builder.AddAttribute(55, Scope);

            __builder.OpenElement(56, "header");
            __builder.AddAttribute(57, "class", "co-top");
            __builder.AddAttribute(58, Scope);
            __builder.OpenElement(59, "div");
            __builder.AddAttribute(60, "class", "co-title");
            __builder.AddAttribute(61, Scope);
            __builder.OpenElement(62, "div");
            __builder.AddAttribute(63, "class", "co-name");
            __builder.AddAttribute(64, Scope);
            __builder.AddContent(65, title);
            __builder.CloseElement();
            __builder.AddMarkupContent(66, "\n                    ");
            __builder.OpenElement(67, "div");
            __builder.AddAttribute(68, "class", "co-status");
            __builder.AddAttribute(69, Scope);
            if (connecting)
            {
                __builder.AddMarkupContent(70, "<span class=\"co-dots\" b-wq8piexrrc><i b-wq8piexrrc></i><i b-wq8piexrrc></i><i b-wq8piexrrc></i></span>");
            }
            __builder.AddContent(71, elapsed);
            __builder.AddContent(72, " ");
            // The extra one counts the local user. For example, two peers show "3", while a single
            // peer shows no count at all.
            __builder.AddContent(73, Calls.Peers.Count > 1 ? $"· {Calls.Peers.Count + 1} osób" : "");
            __builder.CloseElement();
            // The recording badge appears only when the service reports an active recording. Mode
            // "egress" picks one tooltip and any other mode picks the other.
            if (Calls.Recording is { IsRecording: true } rec)
            {
                __builder.OpenElement(74, "div");
                __builder.AddAttribute(75, "class", "co-rec");
                __builder.AddAttribute(76, "role", "status");
                __builder.AddAttribute(77, "aria-live", "polite");
                __builder.AddAttribute(78, "title", rec.Mode == "egress" ? "Rozmowa jest nagrywana na serwerze" : "Rozmowa jest nagrywana przez uczestnika");
                __builder.AddAttribute(79, Scope);
                __builder.AddMarkupContent(80, "<span class=\"co-rec-dot\" b-wq8piexrrc></span> Nagrywanie");
                // The recorder's name is appended only when RecordingBy is set and Chat.GetUser
                // resolves it; otherwise nothing is appended.
                __builder.AddContent(81, rec.RecordingBy is { } recName && Chat.GetUser(recName) is { } recUser ? " · " + recUser.DisplayName : "");
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.AddMarkupContent(82, "\n                ");
            __builder.OpenElement(83, "button");
            // The "on" class and aria-expanded both mirror _menu, so the button's look matches the
            // menu's visibility.
            __builder.AddAttribute(84, "class", "co-round ghost " + (_menu ? "on" : ""));
            __builder.AddAttribute(85, "title", "Ustawienia rozmowy");
            __builder.AddAttribute(86, "aria-label", "Ustawienia rozmowy");
            __builder.AddAttribute(87, "aria-expanded", _menu ? "true" : "false");
            __builder.AddAttribute(88, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleMenu));
            __builder.AddAttribute(89, Scope);
            AddIcon(__builder, 90, "settings", 20);
            __builder.CloseElement();
            __builder.AddMarkupContent(93, "\n                ");
            __builder.OpenElement(94, "button");
            __builder.AddAttribute(95, "class", "co-round ghost");
            __builder.AddAttribute(96, "title", "Minimalizuj");
            __builder.AddAttribute(97, "aria-label", "Minimalizuj rozmowę");
            __builder.AddAttribute(98, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Calls.ToggleMinimize));
            __builder.AddAttribute(99, Scope);
            AddIcon(__builder, 100, "chevron-down", 22);
            __builder.CloseElement();
            __builder.CloseElement();

            if (_menu)
            {
                __builder.OpenElement(103, "div");
                __builder.AddAttribute(104, "class", "co-menu");
                __builder.AddAttribute(105, "role", "dialog");
                __builder.AddAttribute(106, "aria-label", "Ustawienia rozmowy");
                __builder.AddAttribute(107, Scope);
                __builder.AddMarkupContent(108, "<div class=\"co-menu-h\" b-wq8piexrrc>Jakość wideo</div>");
                // Each option button sets the quality from its own tuple. The lambda captures that
                // iteration's q, and the active option gets the "on" class and a check icon.
                // Button order follows the Qualities array.
                foreach (var (q, label) in Qualities)
                {
                    __builder.OpenElement(109, "button");
                    __builder.AddAttribute(110, "class", "co-menu-opt " + (Prefs.Data.CallQuality == q ? "on" : ""));
                    __builder.AddAttribute(111, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetPref(d => d.CallQuality = q)));
                    __builder.AddAttribute(112, Scope);
                    __builder.OpenElement(113, "span");
                    __builder.AddAttribute(114, Scope);
                    __builder.AddContent(115, label);
                    __builder.CloseElement();
                    if (Prefs.Data.CallQuality == q) AddIcon(__builder, 116, "check", 16);
                    __builder.CloseElement();
                }
                __builder.AddMarkupContent(119, "<div class=\"co-menu-h\" b-wq8piexrrc>Urządzenia</div>\n                    ");
                // Each device row comes from DeviceSelect, filtered by kind. A kind with no
                // devices in _devices renders nothing, and so do all three rows until ToggleMenu
                // has loaded the list.
                __builder.AddContent(120, DeviceSelect("videoinput", "Kamera", Prefs.Data.CameraId, v => Prefs.Data.CameraId = v));
                __builder.AddMarkupContent(121, "\n                    ");
                __builder.AddContent(122, DeviceSelect("audioinput", "Mikrofon", Prefs.Data.MicId, v => Prefs.Data.MicId = v));
                __builder.AddMarkupContent(123, "\n                    ");
                __builder.AddContent(124, DeviceSelect("audiooutput", "Głośnik", Prefs.Data.SpeakerId, v => Prefs.Data.SpeakerId = v));
                __builder.AddMarkupContent(125, "\n                    ");
                __builder.OpenElement(126, "label");
                __builder.AddAttribute(127, "class", "co-menu-tog");
                __builder.AddAttribute(128, Scope);
                __builder.AddMarkupContent(129, "<span b-wq8piexrrc>Redukcja szumów i echa</span>\n                        ");
                __builder.OpenElement(130, "input");
                __builder.AddAttribute(131, "type", "checkbox");
                __builder.AddAttribute(132, "checked", Prefs.Data.NoiseSuppression);
                // Only a boolean true in the change value turns the option on; any other value,
                // null included, stores false.
                __builder.AddAttribute(133, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetPref(d => d.NoiseSuppression = e.Value is true)));
                __builder.AddAttribute(134, Scope);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
            }

            __builder.OpenElement(135, "div");
            // The class suffix is the peer count with a floor of one. With no peers the grid is
            // "n1", matching the single waiting tile rendered below; with three peers it is "n3".
            __builder.AddAttribute(136, "class", "co-grid n" + Math.Max(1, Calls.Peers.Count));
            __builder.AddAttribute(137, Scope);
            // With no peers yet, the chat's avatar (if the chat is known) and a waiting or
            // connecting caption fill the grid.
            if (Calls.Peers.Count == 0)
            {
                __builder.OpenElement(138, "div");
                __builder.AddAttribute(139, "class", "co-tile waiting");
                __builder.AddAttribute(140, Scope);
                __builder.OpenElement(141, "div");
                __builder.AddAttribute(142, "class", "co-ava");
                __builder.AddAttribute(143, Scope);
                // AddAvatar uses four sequence numbers (144 to 147), so the next literal sequence
                // is 148.
                if (chat is not null) AddAvatar(__builder, 144, "Chat", chat, 120);
                __builder.CloseElement();
                __builder.AddMarkupContent(148, "\n                        ");
                __builder.OpenElement(149, "div");
                __builder.AddAttribute(150, "class", "co-tile-name");
                __builder.AddAttribute(151, Scope);
                __builder.AddContent(152, connecting ? "Oczekiwanie na odebranie…" : "Łączenie…");
                __builder.CloseElement();
                __builder.CloseElement();
            }
            foreach (var p in Calls.Peers)
            {
                var u = Chat.GetUser(p.UserId);
                __builder.OpenElement(153, "div");
                __builder.AddAttribute(154, "class", "co-tile " + (p.HasVideo ? "has-video" : ""));
                __builder.AddAttribute(155, Scope);
                // Keying by user id lets the renderer match each tile to its peer across renders,
                // so a peer joining or leaving does not shift video elements between users.
                __builder.SetKey(p.UserId);
                __builder.OpenElement(156, "video");
                // The id must be the same MediaId-based value the service uses when attaching
                // streams. The hidden minimized elements use the same scheme.
                __builder.AddAttribute(157, "id", "vc-v-" + Calls.MediaId(p.UserId));
                __builder.AddAttribute(158, "autoplay");
                __builder.AddAttribute(159, "playsinline");
                __builder.AddAttribute(160, Scope);
                __builder.CloseElement();
                // The avatar overlay appears only when the peer sends no video; the video element
                // itself is always present.
                if (!p.HasVideo)
                {
                    __builder.OpenElement(161, "div");
                    __builder.AddAttribute(162, "class", "co-ava");
                    __builder.AddAttribute(163, Scope);
                    if (u is not null) AddAvatar(__builder, 164, "User", u, 96);
                    __builder.CloseElement();
                }
                __builder.OpenElement(168, "div");
                __builder.AddAttribute(169, "class", "co-tile-name");
                __builder.AddAttribute(170, Scope);
                __builder.AddContent(171, u?.DisplayName ?? "Uczestnik");
                // Only these four state strings add a suffix. States "connecting" and "new" show
                // the connecting note, "disconnected" and "failed" show the weak-connection note,
                // and any other state shows the bare name.
                if (p.State is "connecting" or "new")
                {
                    __builder.AddMarkupContent(172, "<small b-wq8piexrrc> · łączenie…</small>");
                }
                else if (p.State is "disconnected" or "failed")
                {
                    __builder.AddMarkupContent(173, "<small b-wq8piexrrc> · słabe połączenie</small>");
                }
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.AddMarkupContent(174, "\n\n            ");

            // Local preview
            __builder.OpenElement(175, "div");
            // This id is what MakeDraggableAsync receives in OnAfterRenderAsync.
            __builder.AddAttribute(176, "id", "vc-pip");
            // The preview gets the "off" class unless the camera or screen sharing is active. In
            // that case the user's own avatar is drawn in place of video.
            __builder.AddAttribute(177, "class", "co-pip " + (Calls.IsCameraOn || Calls.IsScreenSharing ? "" : "off"));
            __builder.AddAttribute(178, "title", "Przeciągnij, aby przesunąć");
            __builder.AddAttribute(179, Scope);
            __builder.OpenElement(180, "video");
            __builder.AddAttribute(181, "id", "vc-local");
            __builder.AddAttribute(182, "autoplay");
            __builder.AddAttribute(183, "playsinline");
            // The local element is muted so the user's own microphone is not played back.
            __builder.AddAttribute(184, "muted");
            // The camera preview is mirrored, but shared-screen content is shown unmirrored.
            __builder.AddAttribute(185, "class", Calls.IsScreenSharing ? "" : "mirror");
            __builder.AddAttribute(186, Scope);
            __builder.CloseElement();
            if (!Calls.IsCameraOn && !Calls.IsScreenSharing)
            {
                __builder.OpenElement(187, "div");
                __builder.AddAttribute(188, "class", "co-pip-off");
                __builder.AddAttribute(189, Scope);
                if (Chat.CurrentUser is { } me) AddAvatar(__builder, 190, "User", me, 44);
                __builder.CloseElement();
            }
            if (Calls.IsMuted)
            {
                __builder.OpenElement(194, "span");
                __builder.AddAttribute(195, "class", "co-pip-mute");
                __builder.AddAttribute(196, "title", "Wyciszony");
                __builder.AddAttribute(197, Scope);
                AddIcon(__builder, 198, "mic", 14);
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.AddMarkupContent(201, "\n\n            ");

            __builder.OpenElement(202, "footer");
            __builder.AddAttribute(203, "class", "co-bar");
            __builder.AddAttribute(204, Scope);

            __builder.OpenElement(205, "button");
            __builder.AddAttribute(206, "class", "co-round " + (Calls.IsMuted ? "off" : ""));
            __builder.AddAttribute(207, "title", Calls.IsMuted ? "Włącz mikrofon" : "Wycisz mikrofon");
            __builder.AddAttribute(208, "aria-pressed", Calls.IsMuted);
            // The toggle handlers are service methods passed directly as callbacks; the component
            // keeps no mute, camera or share state of its own.
            __builder.AddAttribute(209, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Calls.ToggleMuteAsync));
            __builder.AddAttribute(210, Scope);
            AddIcon(__builder, 211, "mic", 22);
            __builder.AddMarkupContent(214, "\n                    ");
            __builder.AddMarkupContent(215, "<span class=\"lbl\" b-wq8piexrrc>Mikrofon</span>");
            __builder.CloseElement();
            __builder.AddMarkupContent(216, "\n                ");

            __builder.OpenElement(217, "button");
            __builder.AddAttribute(218, "class", "co-round " + (Calls.IsCameraOn ? "" : "off"));
            __builder.AddAttribute(219, "title", Calls.IsCameraOn ? "Wyłącz kamerę" : "Włącz kamerę");
            __builder.AddAttribute(220, "aria-pressed", Calls.IsCameraOn);
            // The camera button is disabled only when the chat is known and has video turned off.
            // If the chat cannot be found, it stays enabled.
            __builder.AddAttribute(221, "disabled", chat is not null && !chat.VideoEnabled);
            __builder.AddAttribute(222, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Calls.ToggleCameraAsync));
            __builder.AddAttribute(223, Scope);
            AddIcon(__builder, 224, "video", 22);
            __builder.AddMarkupContent(227, "\n                    ");
            __builder.AddMarkupContent(228, "<span class=\"lbl\" b-wq8piexrrc>Kamera</span>");
            __builder.CloseElement();
            __builder.AddMarkupContent(229, "\n                ");

            __builder.OpenElement(230, "button");
            __builder.AddAttribute(231, "class", "co-round " + (Calls.IsScreenSharing ? "on" : ""));
            __builder.AddAttribute(232, "title", Calls.IsScreenSharing ? "Zakończ udostępnianie" : "Udostępnij ekran");
            __builder.AddAttribute(233, "aria-pressed", Calls.IsScreenSharing);
            // Screen sharing cannot start until the outgoing call has connected.
            __builder.AddAttribute(234, "disabled", connecting);
            __builder.AddAttribute(235, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Calls.ToggleScreenShareAsync));
            __builder.AddAttribute(236, Scope);
            __builder.AddMarkupContent(237, "<svg viewBox=\"0 0 24 24\" width=\"22\" height=\"22\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.8\" stroke-linecap=\"round\" stroke-linejoin=\"round\" b-wq8piexrrc><rect x=\"3\" y=\"4\" width=\"18\" height=\"12\" rx=\"2\" b-wq8piexrrc></rect><path d=\"M8 20h8M12 16v4M12 13V8M9.5 10.5L12 8l2.5 2.5\" b-wq8piexrrc></path></svg>\n                    ");
            __builder.AddMarkupContent(238, "<span class=\"lbl\" b-wq8piexrrc>Ekran</span>");
            __builder.CloseElement();

            // The record button appears only when the service reports recording data, the mode is
            // not "off", and the user either may record or a recording is already running.
            if (Calls.Recording is { } recOffer && recOffer.Mode != "off" && (recOffer.CanRecord || recOffer.IsRecording))
            {
                __builder.OpenElement(239, "button");
                __builder.AddAttribute(240, "class", "co-round " + (recOffer.IsRecording ? "rec-on" : ""));
                __builder.AddAttribute(241, "title", recOffer.IsRecording ? "Zatrzymaj nagrywanie" : "Nagrywaj rozmowę (wszyscy uczestnicy zobaczą informację)");
                __builder.AddAttribute(242, "aria-pressed", recOffer.IsRecording);
                // Disabled while connecting, or while someone else's recording is running: it is
                // recording, this user lacks the right to record, and nothing is being recorded
                // locally.
                __builder.AddAttribute(243, "disabled", connecting || (recOffer.IsRecording && !recOffer.CanRecord && !Calls.IsRecordingLocally));
                __builder.AddAttribute(244, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Calls.ToggleRecordingAsync));
                __builder.AddAttribute(245, Scope);
                __builder.AddMarkupContent(246, "<svg viewBox=\"0 0 24 24\" width=\"22\" height=\"22\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.8\" b-wq8piexrrc><circle cx=\"12\" cy=\"12\" r=\"8\" b-wq8piexrrc></circle><circle cx=\"12\" cy=\"12\" r=\"3.5\" fill=\"currentColor\" b-wq8piexrrc></circle></svg>\n                        ");
                __builder.OpenElement(247, "span");
                __builder.AddAttribute(248, "class", "lbl");
                __builder.AddAttribute(249, Scope);
                __builder.AddContent(250, recOffer.IsRecording ? "Stop" : "Nagraj");
                __builder.CloseElement();
                __builder.CloseElement();
            }

            __builder.OpenElement(251, "button");
            __builder.AddAttribute(252, "class", "co-round hang");
            __builder.AddAttribute(253, "title", "Rozłącz");
            __builder.AddAttribute(254, "aria-label", "Rozłącz");
            // Hang-up is always available in the full view, even while still ringing out.
            __builder.AddAttribute(255, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Calls.HangupAsync));
            __builder.AddAttribute(256, Scope);
            __builder.AddMarkupContent(257, "<svg viewBox=\"0 0 24 24\" width=\"24\" height=\"24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\" b-wq8piexrrc><path d=\"M3 14.5c5-4.7 13-4.7 18 0l-2.3 2.6-3.6-1.4v-2.6a9.5 9.5 0 00-6.2 0v2.6l-3.6 1.4z\" b-wq8piexrrc></path></svg>\n                    ");
            __builder.AddMarkupContent(258, "<span class=\"lbl\" b-wq8piexrrc>Rozłącz</span>");
            __builder.CloseElement();

            __builder.CloseElement();
            __builder.CloseElement();
        }
    }

    /// <summary>
    /// Adds an Icon with Name and Size at seq, seq+1 and seq+2. Callers therefore reserve three
    /// numbers; for example, the banner icon at 5 is followed by literal 8.
    /// </summary>
    private static void AddIcon(RenderTreeBuilder builder, int seq, string name, int size)
    {
        builder.OpenComponent<Icon>(seq);
        builder.AddComponentParameter(seq + 1, "Name", name);
        builder.AddComponentParameter(seq + 2, "Size", size);
        builder.CloseComponent();
    }

    /// <summary>
    /// Adds an Avatar whose first parameter name is chosen by the caller ("Chat" or "User" here),
    /// plus Size and ShowPresence=false. It uses four sequence numbers starting at seq.
    /// </summary>
    private static void AddAvatar(RenderTreeBuilder builder, int seq, string parameter, object value, int size)
    {
        builder.OpenComponent<Avatar>(seq);
        builder.AddComponentParameter(seq + 1, parameter, value);
        builder.AddComponentParameter(seq + 2, "Size", size);
        builder.AddComponentParameter(seq + 3, "ShowPresence", false);
        builder.CloseComponent();
    }

    /// <summary>
    /// Device enumeration happens only when opening the menu and only if the service is the
    /// concrete CallService. Otherwise _devices keeps its previous contents, initially empty. The
    /// re-render after the event callback shows the refreshed list.
    /// </summary>
    private async Task ToggleMenu()
    {
        _menu = !_menu;
        if (_menu && Calls is CallService svc)
        {
            _devices = (await svc.ListDevicesAsync()).ToList();
        }
    }

    /// <summary>
    /// Preferences are saved first and then applied, so ApplyPrefsAsync sees the new values.
    /// Applying is skipped when the service is not a CallService.
    /// </summary>
    private async Task SetPref(Action<UserPrefsData> change)
    {
        await Prefs.UpdateAsync(change);
        if (Calls is CallService svc) await svc.ApplyPrefsAsync();
    }

    /// <summary>
    /// Returns a fragment for one device picker. The passed setter writes the chosen id into the
    /// preferences, and saving and applying go through SetPref. Its sequence numbers (259 onward)
    /// live in this fragment's own frame.
    /// </summary>
    private RenderFragment DeviceSelect(string kind, string label, string? current, Action<string?> set) => __builder =>
    {
        var devs = _devices.Where(d => d.Kind == kind).ToList();
        if (devs.Count == 0) return;
        __builder.OpenElement(259, "label");
        __builder.AddAttribute(260, "class", "co-menu-dev");
        __builder.AddAttribute(261, Scope);
        __builder.OpenElement(262, "span");
        __builder.AddAttribute(263, Scope);
        __builder.AddContent(264, label);
        __builder.CloseElement();
        __builder.AddMarkupContent(265, "\n            ");
        __builder.OpenElement(266, "select");
        // A null current id maps to the empty value, which selects the default option added below.
        __builder.AddAttribute(267, "value", current ?? "");
        // Choosing the empty default option stores null rather than an empty string, so "no
        // preference" is kept as null.
        __builder.AddAttribute(268, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetPref(_ => set(string.IsNullOrEmpty(e.Value?.ToString()) ? null : e.Value!.ToString()))));
        __builder.AddAttribute(269, Scope);
        __builder.OpenElement(270, "option");
        __builder.AddAttribute(271, "value");
        __builder.AddAttribute(272, Scope);
        __builder.AddMarkupContent(273, "Domyślne");
        __builder.CloseElement();
        foreach (var d in devs)
        {
            __builder.OpenElement(274, "option");
            __builder.AddAttribute(275, "value", d.Id);
            __builder.AddAttribute(276, Scope);
            __builder.AddContent(277, d.Label);
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();
    };

    /// <summary>
    /// Menu order and labels for the quality options. Each tuple's first item is compared with and
    /// written to Prefs.Data.CallQuality.
    /// </summary>
    private static readonly (CallQuality Q, string Label)[] Qualities =
    {
        (CallQuality.Auto, "Automatyczna"),
        (CallQuality.DataSaver, "Oszczędzanie danych (360p)"),
        (CallQuality.Standard, "Standardowa (480p)"),
        (CallQuality.HD, "HD (1080p)"),
    };
    [Inject] private IChatService Chat { get; set; } = default!;
    [Inject] private ICallService Calls { get; set; } = default!;
    [Inject] private UserPrefs Prefs { get; set; } = default!;
    /// <summary>
    /// Filled by ToggleMenu from the service's device list and read by DeviceSelect by Kind.
    /// </summary>
    private List<MediaDeviceInfo> _devices = new();

    /// <summary>
    /// Formats the time since the connect moment as m:ss under one hour and h:mm:ss from one hour
    /// up. For example, 125 s gives "2:05" and 3725 s gives "1:02:05". A connect time in the future
    /// clamps to "0:00".
    /// </summary>
    private static string Elapsed(DateTimeOffset at)
    {
        var s = (int)Math.Max(0, (DateTimeOffset.Now - at).TotalSeconds);
        return s < 3600 ? $"{s / 60}:{s % 60:00}" : $"{s / 3600}:{(s / 60) % 60:00}:{s % 60:00}";
    }

    protected override void OnInitialized()
    {
        // Changed may be raised off the render context, so OnChanged goes through InvokeAsync.
        Calls.Changed += OnChanged;
        // The timer first fires after one second and then every second. It requests a render only
        // while a call has a connect time, so an idle overlay does not re-render.
        _tick = new Timer(_ =>
        {
            if (Calls.CurrentCall is not null && Calls.ConnectedAt is not null) InvokeAsync(StateHasChanged);
        }, null, 1000, 1000);
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // With no active outgoing or accepted call, nothing needs media. Clearing the flag ensures
        // the next call's preview gets drag wiring.
        if (Calls.CurrentCall is null || Calls.IsIncoming) { _dragWired = false; return; }
        // Runs after every render, including timer ticks and minimized renders, so newly added
        // video elements get their streams.
        await Calls.AttachMediaAsync();
        // Wiring happens once per appearance of the full view. Minimizing removes the preview
        // element and resets the flag, so restoring wires the new element.
        if (!Calls.IsMinimized && !_dragWired)
        {
            _dragWired = true;
            await Calls.MakeDraggableAsync("vc-pip");
        }
        if (Calls.IsMinimized) _dragWired = false;
    }

    /// <summary>
    /// The re-render is marshalled onto the component's dispatcher through InvokeAsync.
    /// </summary>
    private void OnChanged() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Unsubscribing keeps the service from calling back into a removed component; disposing the
    /// timer stops the per-second callbacks.
    /// </summary>
    public void Dispose()
    {
        Calls.Changed -= OnChanged;
        _tick?.Dispose();
    }
}
