/*
 * Renders the admin page for voice and video call settings directly through RenderTreeBuilder. The
 * page reads the settings and the list of server recordings through the cascading panel's Api, and
 * every server call runs through Panel.Run. The switches and the select write straight into the
 * loaded settings object, and nothing reaches the server until Save sends that object and replaces
 * it with the one the server returns. Each Download fetches a URL for one recording and opens it
 * in a new browser tab through JS interop.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Sytara.Shared.Contracts;

namespace Sytara.UI.Components;

/// <summary>
/// Ustawienia połączeń (czat głosowy/wideo): serwer SFU (LiveKit) dla dużych rozmów, nagrywanie
/// połączeń i prawo uczestników do nagrywania.
/// </summary>
public class AdminCalls : ComponentBase
{
    /// <summary>
    /// Supplied by the enclosing admin panel; when it or its Api is null the page shows only the
    /// header and a notice, and OnInitializedAsync loads nothing.
    /// </summary>
    [CascadingParameter] public AdminPanel? Panel { get; set; }
    [Inject] private IJSRuntime Js { get; set; } = null!;
    /// <summary>
    /// Settings as loaded from the server, edited in place by the bindings below; null until
    /// loaded, which also keeps the Save button disabled.
    /// </summary>
    private CallSettings? _s;
    /// <summary>
    /// Null means the list has not been loaded, while an empty list shows the "no recordings"
    /// notice instead.
    /// </summary>
    private IReadOnlyList<CallRecordingFile>? _files;
    /// <summary>
    /// True only while Save is waiting on the server; it disables the button and swaps its label.
    /// </summary>
    private bool _busy;

    /// <summary>
    /// Each sequence number belongs to one call site so Blazor's diff can match nodes between
    /// renders; give new calls their own numbers, kept rising in code order, rather than reusing or
    /// renumbering.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "header");
        builder.AddAttribute(1, "class", "adm-head");
        builder.AddMarkupContent(2, "<div><h1>Połączenia</h1><p>Rozmowy w kanałach, serwer SFU (LiveKit) dla dużych rozmów i nagrywanie.</p></div>");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "adm-head-acts");
        builder.OpenElement(5, "button");
        builder.AddAttribute(6, "class", "v-btn v-btn-primary");
        // Blocks a second submit during a save and any save before settings exist.
        builder.AddAttribute(7, "disabled", _busy || _s is null);
        builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Save));
        builder.OpenComponent<Icon>(9);
        builder.AddComponentParameter(10, "Name", "check");
        builder.AddComponentParameter(11, "Size", 18);
        builder.CloseComponent();
        builder.AddContent(12, " ");
        builder.AddContent(13, _busy ? "Zapisywanie…" : "Zapisz");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // The header is emitted before this check, so it appears in every state; the early returns
        // end the tree with the header balanced.
        if (Panel?.Api is null)
        {
            builder.AddMarkupContent(14, "<p class=\"acl-muted\">Ustawienia połączeń są dostępne po połączeniu z serwerem.</p>");
            return;
        }
        if (_s is null)
        {
            builder.AddMarkupContent(15, "<p class=\"acl-muted\">Wczytywanie…</p>");
            return;
        }

        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "acl");

        // Infrastruktura
        builder.OpenElement(18, "section");
        builder.AddAttribute(19, "class", "v-card acl-box");
        builder.AddMarkupContent(20, "<h3>Infrastruktura</h3>");

        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "acl-row");
        builder.OpenElement(23, "div");
        builder.AddMarkupContent(24, "<strong>Serwer SFU (LiveKit)</strong>");
        builder.OpenElement(25, "span");
        // SFU, participant limit and egress rows are display-only; this page never edits those
        // fields.
        builder.AddContent(26, _s.SfuConfigured
            ? "Skonfigurowany – rozmowy grupowe i kanały idą przez SFU."
            : "Brak – rozmowy grupowe działają P2P (mesh) do 6 osób. Konfiguracja: Calls:LiveKit w ustawieniach serwera.");
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(27, "span");
        builder.AddAttribute(28, "class", "acl-pill " + (_s.SfuConfigured ? "ok" : ""));
        builder.AddContent(29, _s.SfuConfigured ? "Włączony" : "Wyłączony");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(30, "div");
        builder.AddAttribute(31, "class", "acl-row");
        builder.AddMarkupContent(32, "<div><strong>Maksymalna liczba osób w rozmowie</strong><span>Bez SFU – 6; z SFU – Calls:LiveKit:MaxParticipants (domyślnie 100).</span></div>");
        builder.OpenElement(33, "span");
        builder.AddAttribute(34, "class", "acl-pill");
        builder.AddContent(35, _s.MaxParticipants);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(36, "div");
        builder.AddAttribute(37, "class", "acl-row");
        builder.AddMarkupContent(38, "<div><strong>Nagrywanie na serwerze (LiveKit Egress)</strong><span>Wymaga usługi egress obok LiveKit (deploy/docker-compose.livekit.yml).</span></div>");
        builder.OpenElement(39, "span");
        builder.AddAttribute(40, "class", "acl-pill " + (_s.EgressAvailable ? "ok" : ""));
        builder.AddContent(41, _s.EgressAvailable ? "Dostępne" : "Niedostępne");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Kanały
        builder.OpenElement(42, "section");
        builder.AddAttribute(43, "class", "v-card acl-box");
        builder.AddMarkupContent(44, "<h3>Kanały</h3>");
        builder.OpenElement(45, "div");
        builder.AddAttribute(46, "class", "acl-row");
        builder.AddMarkupContent(47, "<div><strong>Połączenia w kanałach</strong><span>Rozpoczynają administratorzy kanału, członkowie dołączają. Powyżej 6 osób wymagany SFU.</span></div>");
        builder.OpenElement(48, "input");
        builder.AddAttribute(49, "type", "checkbox");
        builder.AddAttribute(50, "class", "switch");
        builder.AddAttribute(51, "aria-label", "Połączenia w kanałach");
        // CreateBinder writes the toggled value straight into _s, so the change lives only in
        // memory until Save.
        builder.AddAttribute(52, "checked", BindConverter.FormatValue(_s.ChannelCallsEnabled));
        builder.AddAttribute(53, "onchange", EventCallback.Factory.CreateBinder<bool>(this, v => _s.ChannelCallsEnabled = v, _s.ChannelCallsEnabled));
        // Marks "checked" as driven by the onchange event so Blazor keeps the DOM value in sync
        // with the field across renders.
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Nagrywanie rozmów
        builder.OpenElement(54, "section");
        builder.AddAttribute(55, "class", "v-card acl-box");
        builder.AddMarkupContent(56, "<h3>Nagrywanie rozmów</h3>");

        builder.OpenElement(57, "div");
        builder.AddAttribute(58, "class", "acl-row");
        builder.AddMarkupContent(59, "<div><strong>Zezwalaj na nagrywanie</strong><span>Wszyscy uczestnicy widzą wskaźnik „Nagrywanie” i komunikat w czacie. Upewnij się, że masz podstawę prawną (RODO).</span></div>");
        builder.OpenElement(60, "input");
        builder.AddAttribute(61, "type", "checkbox");
        builder.AddAttribute(62, "class", "switch");
        builder.AddAttribute(63, "aria-label", "Zezwalaj na nagrywanie");
        builder.AddAttribute(64, "checked", BindConverter.FormatValue(_s.RecordingEnabled));
        builder.AddAttribute(65, "onchange", EventCallback.Factory.CreateBinder<bool>(this, v => _s.RecordingEnabled = v, _s.RecordingEnabled));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(66, "div");
        builder.AddAttribute(67, "class", "acl-row");
        builder.AddMarkupContent(68, "<div><strong>Kto może nagrywać</strong><span>Administratorzy systemu mogą zawsze.</span></div>");
        builder.OpenElement(69, "select");
        builder.AddAttribute(70, "class", "v-input acl-sel");
        // Disabling only blocks editing; the current RecordingAllowedBy value is still sent on
        // Save.
        builder.AddAttribute(71, "disabled", !_s.RecordingEnabled);
        builder.AddAttribute(72, "value", BindConverter.FormatValue(_s.RecordingAllowedBy));
        // The option values are the strings stored in RecordingAllowedBy, so they must match what
        // the server expects.
        builder.AddAttribute(73, "onchange", EventCallback.Factory.CreateBinder<string>(this, v => _s.RecordingAllowedBy = v, _s.RecordingAllowedBy));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(74, "option");
        builder.AddAttribute(75, "value", "chatadmins");
        builder.AddContent(76, "Rozpoczynający i administratorzy czatu");
        builder.CloseElement();
        builder.OpenElement(77, "option");
        builder.AddAttribute(78, "value", "participants");
        builder.AddContent(79, "Każdy uczestnik");
        builder.CloseElement();
        builder.OpenElement(80, "option");
        builder.AddAttribute(81, "value", "admins");
        builder.AddContent(82, "Tylko administratorzy systemu");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(83, "div");
        builder.AddAttribute(84, "class", "acl-row");
        builder.AddMarkupContent(85, "<div><strong>Nagrywanie w przeglądarce (gdy brak Egress)</strong><span>Nagrywa urządzenie uruchamiającego; plik trafia do czatu rozmowy po zakończeniu.</span></div>");
        builder.OpenElement(86, "input");
        builder.AddAttribute(87, "type", "checkbox");
        builder.AddAttribute(88, "class", "switch");
        // Like the select, this is locked while recording is off, but its value is kept and saved.
        builder.AddAttribute(89, "disabled", !_s.RecordingEnabled);
        builder.AddAttribute(90, "aria-label", "Nagrywanie w przeglądarce");
        builder.AddAttribute(91, "checked", BindConverter.FormatValue(_s.ClientRecordingFallback));
        builder.AddAttribute(92, "onchange", EventCallback.Factory.CreateBinder<bool>(this, v => _s.ClientRecordingFallback = v, _s.ClientRecordingFallback));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Nagrania na serwerze
        builder.OpenElement(93, "section");
        builder.AddAttribute(94, "class", "v-card acl-box");
        builder.AddMarkupContent(95, "<h3>Nagrania na serwerze</h3>");
        // Branch order matters: without configured storage the list is never requested, so a null
        // _files there does not mean "loading".
        if (!_s.RecordingStorageConfigured)
        {
            builder.AddMarkupContent(96, "<p class=\"acl-muted\">Katalog nagrań nie jest skonfigurowany (Calls:Recording:StoragePath – wolumen współdzielony z usługą egress).</p>");
        }
        else if (_files is null)
        {
            builder.AddMarkupContent(97, "<p class=\"acl-muted\">Wczytywanie…</p>");
        }
        else if (_files.Count == 0)
        {
            builder.AddMarkupContent(98, "<p class=\"acl-muted\">Brak nagrań.</p>");
        }
        else
        {
            builder.OpenElement(99, "ul");
            builder.AddAttribute(100, "class", "acl-files");
            // Sequence numbers 101 to 115 repeat on every pass, which is normal for loops; each
            // lambda captures its own f, so each button downloads its own file.
            foreach (var f in _files)
            {
                builder.OpenElement(101, "li");
                builder.OpenElement(102, "div");
                builder.OpenElement(103, "strong");
                builder.AddContent(104, f.Name);
                builder.CloseElement();
                builder.OpenElement(105, "small");
                // Converted to the viewer's local time and shown as day.month.year with a 24-hour
                // clock.
                builder.AddContent(106, f.ModifiedAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm"));
                builder.AddContent(107, " · ");
                builder.AddContent(108, Size(f.SizeBytes));
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(109, "button");
                builder.AddAttribute(110, "class", "v-btn");
                builder.AddAttribute(111, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Download(f.Name)));
                builder.OpenComponent<Icon>(112);
                builder.AddComponentParameter(113, "Name", "download");
                builder.AddComponentParameter(114, "Size", 16);
                builder.CloseComponent();
                builder.AddContent(115, " Pobierz");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Runs once. The recordings are requested only after the settings arrive and report configured
    /// storage; if the settings call leaves _s null, no file request is made.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        var api = Panel?.Api;
        if (api is null) return;
        // The first Run must finish first, because its result decides whether the second Run is
        // needed.
        await Panel!.Run(async () => _s = await api.AdminGetCallSettingsAsync());
        if (_s?.RecordingStorageConfigured == true)
            await Panel!.Run(async () => _files = await api.AdminListCallRecordingsAsync());
    }

    /// <summary>
    /// Sends the whole edited object, including values held under disabled controls.
    /// </summary>
    private async Task Save()
    {
        var api = Panel?.Api;
        // Guards against a call before the settings are loaded or without a connection, matching
        // the button's disabled state.
        if (api is null || _s is null) return;
        _busy = true;
        // The server's reply replaces _s, so the form then shows what the server stored; the
        // second argument is passed to Run together with the save.
        await Panel!.Run(async () => _s = await api.AdminSetCallSettingsAsync(_s), "Zapisano ustawienia połączeń");
        // Reset after Run returns so the button becomes active again and the label goes back to
        // "Zapisz".
        _busy = false;
    }

    /// <summary>
    /// Asks for a new URL on each click rather than building one from the file name on the client.
    /// </summary>
    private async Task Download(string name)
    {
        var api = Panel?.Api;
        if (api is null) return;
        await Panel!.Run(async () =>
        {
            var url = await api.AdminGetCallRecordingUrlAsync(name);
            // Calls window.open with a new tab and "noopener", so the opened page gets no
            // reference back to this window.
            await Js.InvokeVoidAsync("open", url, "_blank", "noopener");
        });
    }

    /// <summary>
    /// Uses binary units with one decimal and the current culture's separator: 1 572 864 bytes
    /// gives 1.5 MB, and 3 221 225 472 bytes gives 3.0 GB.
    /// </summary>
    private static string Size(long b) => b >= 1024L * 1024 * 1024 ? $"{b / 1024.0 / 1024 / 1024:0.0} GB"
        : b >= 1024L * 1024 ? $"{b / 1024.0 / 1024:0.0} MB" : $"{Math.Max(1, b / 1024L)} KB";
}
