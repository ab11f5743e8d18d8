/*
 * Renders one voice message: a play button, a bar waveform and a meta row holding the duration or
 * an error, an unread dot and a speed button. Playback itself runs in a JavaScript module. Bar
 * heights come from the attachment's comma-separated Waveform when present, otherwise from a hash
 * of the message id, and are rebuilt only when that pair changes. After rendering, the component
 * imports the module once and binds it to its root element and audio URL under the key "vm-" plus
 * the id. Later toggle, setRate and unbind calls use that key, and the module reports back through
 * OnVoiceState and OnVoiceError.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Sytara.Shared;
using Sytara.UI.Services;

namespace Sytara.UI.Components;

/// <summary>
/// Wiadomość głosowa — fala z pasków (druga warstwa pokazuje postęp
/// odtwarzania), 1×/1,5×/2×, tryb podglądu przed wysyłką.
/// Dźwięk: <c>sytara-voice.js</c>.
/// </summary>
public class VoiceMessage : ComponentBase, IAsyncDisposable
{
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private IChatService Chat { get; set; } = null!;

    // jedna globalna lista odsłuchanych, wspólna dla wszystkich instancji
    private static readonly HashSet<string> _heard = new();

    /// <summary>
    /// Message.Id feeds four things: the JS key, the listened set, the peaks cache key and the seed
    /// of the generated waveform.
    /// </summary>
    [Parameter, EditorRequired] public Message Message { get; set; } = null!;
    /// <summary>Skin "moje": ciemniejsza fala, ciemny przycisk.</summary>
    [Parameter] public bool Outgoing { get; set; }
    /// <summary>Podgląd: bez avatara, bez kropki, nie oznacza jako odsłuchanej.</summary>
    [Parameter] public bool Preview { get; set; }

    /// <summary>
    /// Indexed by _rate. RateLabel turns each rate into a comma-decimal label such as 1,5×.
    /// </summary>
    private static readonly double[] Rates = [1, 1.5, 2];

    // kontener przekazywany do bind() w JS
    private ElementReference _root;
    /// <summary>
    /// Imported on the first bind attempt and reused for every call after that. While it is null,
    /// Toggle does nothing.
    /// </summary>
    private IJSObjectReference? _mod;
    /// <summary>
    /// Created once and passed to bind, so the module can call OnVoiceState and OnVoiceError. It is
    /// disposed in DisposeAsync.
    /// </summary>
    private DotNetObjectReference<VoiceMessage>? _self;
    /// <summary>
    /// Holds the URL the module was last bound to. OnAfterRenderAsync binds again when the
    /// message's URL differs.
    /// </summary>
    private string? _boundUrl;

    /// <summary>
    /// Cache key "id|waveform" for _peaks. For example, id "42" with no waveform gives "42|".
    /// </summary>
    private string? _peaksFor;
    private int[] _peaks = [];

    private bool _playing;
    private int _rate;
    private string? _error;

    private string Id => "vm-" + Message.Id;
    private string? Url => Message.Attachment?.Url;
    /// <summary>
    /// Backed by the static in-memory set. Playing a message in one instance therefore marks it
    /// heard in every other instance that shows the same id.
    /// </summary>
    private bool Listened => _heard.Contains(Message.Id);
    private string RateLabel => Rates[_rate] switch { 1.5 => "1,5×", 2 => "2×", _ => "1×" };

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder)
    {
        // user may be null, in which case the avatar block is skipped.
        var user = Chat.GetUser(Message.SenderId);
        // A missing attachment or duration renders as 0 seconds, with an aria-valuemax of 0.
        var dur = Message.Attachment?.DurationSeconds ?? 0;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", $"vm {(Outgoing ? "out" : "in")} {(_playing ? "playing" : "")} {(Listened ? "heard" : "")} {(Preview ? "preview" : "")}");
        builder.AddAttribute(2, "b-6xgtk52e60");
        // _root is assigned only after rendering runs, which is why binding happens in
        // OnAfterRenderAsync.
        builder.AddElementReferenceCapture(3, __value => { _root = __value; });

        // avatar nadawcy z ikoną mikrofonu (tylko przychodzące)
        if (!Preview && !Outgoing && user is not null)
        {
            builder.OpenElement(4, "span");
            builder.AddAttribute(5, "class", "vm-av");
            builder.AddAttribute(6, "b-6xgtk52e60");
            builder.OpenComponent<Avatar>(7);
            builder.AddComponentParameter(8, "User", user);
            builder.AddComponentParameter(9, "Size", 40);
            builder.CloseComponent();
            builder.AddMarkupContent(10, "\n            ");
            builder.OpenElement(11, "span");
            builder.AddAttribute(12, "class", "vm-mic");
            builder.AddAttribute(13, "b-6xgtk52e60");
            builder.OpenComponent<Icon>(14);
            builder.AddComponentParameter(15, "Name", "mic");
            builder.AddComponentParameter(16, "Size", 11);
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(17, "button");
        builder.AddAttribute(18, "class", "vm-play");
        builder.AddAttribute(19, "type", "button");
        // Without an attachment URL nothing can be bound, so the button is disabled.
        builder.AddAttribute(20, "disabled", Url is null);
        builder.AddAttribute(21, "title", _playing ? "Pauza" : "Odtwórz");
        builder.AddAttribute(22, "aria-label", _playing ? "Wstrzymaj wiadomość głosową" : "Odtwórz wiadomość głosową");
        builder.AddAttribute(23, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, Toggle));
        builder.AddAttribute(24, "b-6xgtk52e60");
        builder.OpenComponent<Icon>(25);
        builder.AddComponentParameter(26, "Name", (_playing ? "pause" : "play"));
        builder.AddComponentParameter(27, "Size", 20);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(28, "\n    ");

        builder.OpenElement(29, "div");
        builder.AddAttribute(30, "class", "vm-body");
        builder.AddAttribute(31, "b-6xgtk52e60");

        // fala: paski tła, nad nimi ta sama warstwa vm-fill dla postępu
        builder.OpenElement(32, "div");
        builder.AddAttribute(33, "class", "vm-wave");
        builder.AddAttribute(34, "role", "slider");
        builder.AddAttribute(35, "tabindex", "0");
        builder.AddAttribute(36, "aria-label", "Pozycja odtwarzania");
        builder.AddAttribute(37, "aria-valuemin", "0");
        builder.AddAttribute(38, "aria-valuemax", dur);
        builder.AddAttribute(39, "b-6xgtk52e60");
        builder.OpenElement(40, "div");
        builder.AddAttribute(41, "class", "vm-bars");
        builder.AddAttribute(42, "b-6xgtk52e60");
        // An empty _peaks renders no bars. OnParametersSet fills it before the first render.
        foreach (var h in _peaks)
        {
            builder.OpenElement(43, "i");
            builder.AddAttribute(44, "style", "height:" + h + "%");
            builder.AddAttribute(45, "b-6xgtk52e60");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(46, "\n            ");
        builder.OpenElement(47, "div");
        builder.AddAttribute(48, "class", "vm-bars vm-fill");
        // Both layers get identical bars. This copy is hidden from assistive technology, so screen
        // readers see a single waveform.
        builder.AddAttribute(49, "aria-hidden", "true");
        builder.AddAttribute(50, "b-6xgtk52e60");
        foreach (var h in _peaks)
        {
            builder.OpenElement(51, "i");
            builder.AddAttribute(52, "style", "height:" + h + "%");
            builder.AddAttribute(53, "b-6xgtk52e60");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(54, "\n        ");

        builder.OpenElement(55, "div");
        builder.AddAttribute(56, "class", "vm-meta");
        builder.AddAttribute(57, "b-6xgtk52e60");
        // An error replaces the duration text until Toggle clears it.
        if (_error is not null)
        {
            builder.OpenElement(58, "span");
            builder.AddAttribute(59, "class", "vm-err");
            builder.AddAttribute(60, "role", "alert");
            builder.AddAttribute(61, "b-6xgtk52e60");
            builder.AddContent(62, _error);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(63, "span");
            builder.AddAttribute(64, "class", "vm-time");
            builder.AddAttribute(65, "b-6xgtk52e60");
            builder.AddContent(66, Format.Duration(dur));
            builder.CloseElement();
        }
        // The unread dot goes away only on a re-render after the id enters the set, which
        // OnVoiceState triggers.
        if (!Outgoing && !Preview && !Listened)
            builder.AddMarkupContent(67, "<span class=\"vm-dot\" title=\"Nieodsłuchana\" b-6xgtk52e60></span>");
        builder.OpenElement(68, "button");
        builder.AddAttribute(69, "class", "vm-rate");
        builder.AddAttribute(70, "type", "button");
        builder.AddAttribute(71, "title", "Prędkość odtwarzania");
        builder.AddAttribute(72, "aria-label", "Prędkość odtwarzania " + RateLabel);
        builder.AddAttribute(73, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, CycleRate));
        builder.AddAttribute(74, "b-6xgtk52e60");
        builder.AddContent(75, RateLabel);
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    protected override void OnParametersSet()
    {
        // brak zapisanej fali → generuj
        var key = Message.Id + "|" + Message.Attachment?.Waveform;
        // Skips the rebuild when neither the id nor the waveform string has changed, so re-renders
        // of the same message keep the same array.
        if (_peaksFor == key) return;
        _peaksFor = key;
        // Parse returns null for a blank waveform, which selects the generated fallback.
        _peaks = Parse(Message.Attachment?.Waveform) ?? Generate(Message.Id);
    }

    // 0..100 równomiernie → 48 pasków (max w przedziale; bezpośredni sampling gubi piki).
    // Pusty Waveform = "bez prawdziwej fali", nie błąd.
    private static int[]? Parse(string? w)
    {
        // Each comma field is trimmed and parsed. Non-numeric fields become 0, and numbers are
        // clamped to 0..100.
        if (string.IsNullOrWhiteSpace(w)) return null;
        var vals = w.Split(',').Select(s => int.TryParse(s.Trim(), out var v) ? Math.Clamp(v, 0, 100) : 0).ToArray();
        if (vals.Length == 0) return null;
        var out_ = new int[Bars];
        for (var i = 0; i < Bars; i++)
        {
            // Bar i takes vals[from..to) with from = i*n/48, and to is at least from+1 so every
            // bar gets a value. Example: with n=96, bar 3 takes the max of vals[6..8). With n=10,
            // bar 0 reads vals[0] and bar 47 reads vals[9], and neighboring bars repeat values.
            var from = i * vals.Length / Bars;
            var to = Math.Max(from + 1, (i + 1) * vals.Length / Bars);
            // Peaks below 8 are raised to 8, so quiet stretches still show a visible bar.
            out_[i] = Math.Max(8, vals[from..Math.Min(to, vals.Length)].Max());
        }
        return out_;
    }

    // zastępcza fala, gdy brak Waveform —
    // deterministyczny FNV-1a + xorshift + obwiednia sinusa, żeby ta sama wiadomość zawsze miała tę samą
    private const int Bars = 48;

    private static int[] Generate(string id)
    {
        // FNV-1a 32-bit offset basis and prime, applied to the id's UTF-16 code units. unchecked
        // lets the multiplication wrap.
        uint h = 2166136261;
        foreach (var c in id) unchecked { h = (h ^ c) * 16777619u; }
        var peaks = new int[Bars];
        for (var i = 0; i < Bars; i++)
        {
            // One xorshift32 step per bar advances the state, so each id yields a fixed sequence
            // of heights.
            unchecked { h ^= h << 13; h ^= h >> 17; h ^= h << 5; }
            // The envelope runs from about 0.52 at the ends to about 1.0 in the middle. For
            // example, bar 0 gets sin(pi*0.5/48)*0.5+0.5 ≈ 0.516.
            var env = Math.Sin(Math.PI * (i + 0.5) / Bars) * 0.5 + 0.5;
            // h%100 lies in 0..99, so the end bars reach about 51 and the middle bars about 99,
            // with a floor of 10.
            peaks[i] = (int)Math.Max(10, (h % 100) * env);
        }
        return peaks;
    }

    protected override async Task OnAfterRenderAsync(bool first)
    {
        // Waits until there is a URL and skips when the module is already bound to it. A changed
        // URL leads to a new bind.
        if (Url is null || _boundUrl == Url) return;
        try
        {
            // ??= makes the import and the object reference one-time, even when bind runs again
            // for a new URL.
            _mod ??= await JS.InvokeAsync<IJSObjectReference>("import", "./_content/Sytara.UI/sytara-voice.js");
            _self ??= DotNetObjectReference.Create(this);
            await _mod.InvokeVoidAsync("bind", Id, _root, Url, Message.Attachment?.DurationSeconds ?? 0, _self);
            // Set only after bind succeeds, so a failed bind is tried again after the next render.
            // Failures are only written to the console.
            _boundUrl = Url;
        }
        catch (Exception ex) { Console.WriteLine("[SYTARA] voice js: " + ex.Message); }
    }

    private async Task Toggle()
    {
        // Returns silently until the module has been imported.
        if (_mod is null || Url is null) return;
        // The previous error is cleared before each attempt and set again if the call throws. The
        // playing state itself changes only through OnVoiceState.
        _error = null;
        try { await _mod.InvokeVoidAsync("toggle", Id); }
        catch { _error = "Nie można odtworzyć nagrania"; }
    }

    private async Task CycleRate()
    {
        // Cycles 0→1→2→0, that is 1×, 1.5×, 2×, then 1× again. The label advances even when the
        // module is not loaded or setRate fails, because errors are swallowed.
        _rate = (_rate + 1) % Rates.Length;
        try { if (_mod is not null) await _mod.InvokeVoidAsync("setRate", Id, Rates[_rate]); }
        catch { }
    }

    [JSInvokable]
    public void OnVoiceState(bool playing, bool ended)
    {
        // Called from JavaScript outside a Blazor event, so StateHasChanged is needed to show the
        // change. Preview playback never enters the listened set.
        _playing = playing;
        if (playing && !Preview) _heard.Add(Message.Id);
        StateHasChanged();
    }

    [JSInvokable]
    public void OnVoiceError()
    {
        // Clears the playing look and shows the error until the next Toggle.
        _playing = false;
        _error = "Nie można odtworzyć nagrania";
        StateHasChanged();
    }

    public async ValueTask DisposeAsync()
    {
        try
        {
            // unbind runs before the module is disposed, while the module can still be called.
            // Errors during teardown are ignored, and the object reference is disposed either way.
            if (_mod is not null)
            {
                await _mod.InvokeVoidAsync("unbind", Id);
                await _mod.DisposeAsync();
            }
        }
        catch { }
        _self?.Dispose();
    }
}
