/*
 * Plays message, group and mention sounds once, and loops the incoming-call ringtone and the
 * outgoing ringback, by calling functions in a JavaScript module that is imported on first use.
 * Every decision reads the user's preferences from UserPrefs, so values stored in the browser
 * apply only after InitAsync has loaded them; until then the defaults are used. Each JavaScript
 * call goes through Call, which logs a failure to the console and never throws it to the caller.
 * The _ringing and _ringback flags pair each Start call with its Stop call, so a repeated start or
 * stop does nothing.
 */
using Microsoft.JSInterop;

namespace Sytara.UI.Services;

/// <summary>Centralna obsługa dźwięków: wiadomości, grupy, wzmianki (jednorazowe) + dzwonek (zapętlony),
/// głośność, „nie przeszkadzać”.</summary>
public sealed class SoundService
{
    /// <summary>
    /// The "none" entry has a null file, so FileOf returns null for it and the play paths skip the
    /// JavaScript call.
    /// </summary>
    public static readonly IReadOnlyList<SoundOption> Notifications = new[]
    {
        new SoundOption("none", "Brak", null),
        new SoundOption("krysztal", "Kryształ", "krysztal.wav"),
        new SoundOption("kropla", "Kropla", "kropla.wav"),
        new SoundOption("puls", "Puls", "puls.wav"),
        new SoundOption("dzwonek", "Dzwonek", "dzwonek.wav"),
        new SoundOption("akord", "Akord", "akord.wav"),
        new SoundOption("echo", "Echo", "echo.wav"),
    };

    public static readonly IReadOnlyList<SoundOption> Ringtones = new[]
    {
        new SoundOption("none", "Brak", null),
        new SoundOption("klasyczny", "Klasyczny", "dzwonek-klasyczny.wav"),
        new SoundOption("marimba", "Tropikalny", "dzwonek-marimba.wav"),
        new SoundOption("swit", "Świt", "dzwonek-swit.wav"),
    };

    /// <summary>
    /// Matches the Id of the silent first entry in both option lists.
    /// </summary>
    public const string None = "none";
    /// <summary>
    /// Loop identifiers passed to the JavaScript "loop" and "stop" functions, so each stop names
    /// the loop it ends.
    /// </summary>
    private const string RingId = "ring";          // zapętlony dzwonek przychodzącego
    private const string RingbackId = "ringback";  // zapętlony sygnał, gdy dzwonimy do kogoś
    public const string RingbackFile = "sygnal-oczekiwania.wav";

    private static SoundService? _shared;
    private readonly IJSRuntime _js;
    private readonly UserPrefs _prefs;
    private Task<IJSObjectReference>? _mod;
    /// <summary>
    /// Set by the Start methods even when nothing audible plays, so the matching Stop still sends
    /// its stop call.
    /// </summary>
    private bool _ringing, _ringback;

    /// <summary>Pojedyncza, wspólna instancja – widok rozmowy i modal połączenia działają na tym samym (jeden dzwonek).</summary>
    public static SoundService For(IJSRuntime js, UserPrefs prefs) => _shared?._js == js ? _shared : _shared = new SoundService(js, prefs);
    private SoundService(IJSRuntime js, UserPrefs prefs) { _js = js; _prefs = prefs; }

    public UserPrefsData Prefs => _prefs.Data;
    public bool IsDnd => _prefs.Data.IsDndActive;

    public static IReadOnlyList<SoundOption> OptionsFor(SoundKind k) => k == SoundKind.Ringtone ? Ringtones : Notifications;
    /// <summary>
    /// An unknown id yields null, and callers then play nothing; NameOf falls back to "Brak" in the
    /// same case.
    /// </summary>
    public static string? FileOf(SoundKind k, string id) => OptionsFor(k).FirstOrDefault(o => o.Id == id)?.File;
    public static string NameOf(SoundKind k, string id) => OptionsFor(k).FirstOrDefault(o => o.Id == id)?.Name ?? "Brak";

    /// <summary>
    /// The default branch covers SoundKind.Message and any other kind that is not listed.
    /// </summary>
    public string SelectedFor(SoundKind k) => k switch
    {
        SoundKind.Group => Prefs.GroupSound,
        SoundKind.Mention => Prefs.MentionSound,
        SoundKind.Ringtone => Prefs.Ringtone,
        _ => Prefs.MessageSound,
    };

    /// <summary>
    /// The import task is cached on first use, so one instance imports the module only once.
    /// </summary>
    private Task<IJSObjectReference> Mod() => _mod ??= _js.InvokeAsync<IJSObjectReference>("import", "./_content/Sytara.UI/sytara-sound.js").AsTask();

    /// <summary>
    /// Loads preferences and warms the module, and discards any failure; later calls work with
    /// default preferences.
    /// </summary>
    public async Task InitAsync() { try { await _prefs.LoadAsync(); await Mod(); } catch { } }

    private async Task Call(string fn, params object?[] args)
    {
        // The module is awaited first, so an import failure is logged here like a failure of the
        // function itself.
        try { await (await Mod()).InvokeVoidAsync(fn, args); }
        catch (Exception ex) { Console.WriteLine($"[SYTARA] sound {fn}: {ex.Message}"); }
    }

    // ===== Nowe wiadomości / dołączenie / wzmianka =====

    /// <summary>Odsłuch w karcie „Dźwięki i wibracje” – zawsze gra (bez filtra „Nie przeszkadzać”),
    /// głośnością z parametru lub, gdy nie podana, z profilu.</summary>
    public Task PreviewAsync(SoundKind kind, string id, int? volume = null)
    {
        var f = FileOf(kind, id);
        // Only a null volume falls back to the profile value, so an explicit 0 is passed through
        // unchanged.
        return f != null ? Call("play", f, volume ?? Prefs.Volume) : Task.CompletedTask;
    }

    /// <summary>Gra odpowiedni dźwięk dla nowej wiadomości / dołączenia / wzmianki.</summary>
    public async Task PlayNotificationAsync(SoundKind kind)
    {
        // The checks run in this order: DND, then the per-kind flag, then vibration, then the
        // sound switch. With Vibrate on and SoundsEnabled off, the device only vibrates.
        if (IsDnd) return;
        var enabled = kind switch { SoundKind.Group => Prefs.GroupNotify, SoundKind.Mention => Prefs.MentionNotify, _ => Prefs.MessageNotify };
        if (!enabled) return;
        if (Prefs.Vibrate) await Call("vibrate", new[] { 120, 60, 120 });
        if (!Prefs.SoundsEnabled) return;
        var f = FileOf(kind, SelectedFor(kind));
        if (f != null) await Call("play", f, Prefs.Volume);
    }

    /// <summary>Dzwonek połączenia (zapętla się, aż do odebrania/odrzucenia). Nie gra przy „Nie przeszkadzać”.</summary>
    public async Task StartRingtoneAsync()
    {
        // The flag is set before the DND check. A ringtone started during DND stays "ringing"
        // until it is stopped, even if DND ends in the meantime.
        if (_ringing) return;
        _ringing = true;
        if (IsDnd || !Prefs.CallRingtoneEnabled) return;
        if (Prefs.Vibrate) await Call("vibrate", new[] { 600, 400, 600, 400, 600 });
        if (!Prefs.SoundsEnabled) return;
        var f = FileOf(SoundKind.Ringtone, Prefs.Ringtone);
        if (f != null) await Call("loop", RingId, f, Prefs.Volume);
    }

    /// <summary>
    /// Sending vibrate 0 cancels the vibration pattern started together with the ringtone.
    /// </summary>
    public async Task StopRingtoneAsync() { if (!_ringing) return; _ringing = false; await Call("stop", RingId); await Call("vibrate", 0); }

    /// <summary>Sygnał oczekiwania, gdy dzwonimy i czekamy na odpowiedź.</summary>
    public async Task StartRingbackAsync()
    {
        if (_ringback) return; _ringback = true;
        if (!Prefs.SoundsEnabled || !Prefs.RingbackEnabled) return;
        // The volume is capped at 60, so a profile volume of 80 plays at 60 and a volume of 40
        // stays 40. DND does not suppress the ringback.
        await Call("loop", RingbackId, RingbackFile, Math.Min(Prefs.Volume, 60));
    }

    /// <summary>Krótki dźwięk po rozłączeniu się (gdy użytkownik zakończył rozmowę, np. „Nie odebrano”).
    /// Osobny od StopRingback — respektuje tylko SoundsEnabled.</summary>
    public async Task PlayHangupAsync()
    {
        if (!Prefs.SoundsEnabled) return;
        // The volume is capped at 70, and the sound plays regardless of DND.
        await Call("play", "rozlaczenie.wav", Math.Min(Prefs.Volume, 70));
    }

    public async Task StopRingbackAsync() { if (!_ringback) return; _ringback = false; await Call("stop", RingbackId); }

    // ===== Nie przeszkadzać =====

    public static DateTimeOffset DndPreset(string preset, DateTimeOffset nowLocal) => preset switch
    {
        "1h" => nowLocal.AddHours(1),
        "8h" => nowLocal.AddHours(8),
        "tomorrow" => new DateTimeOffset(nowLocal.Date.AddDays(1).AddHours(8), nowLocal.Offset),
        _ => DateTimeOffset.MaxValue, // „do czasu odwołania”
    };

    /// <summary>
    /// A null preset turns DND off. Any other value is converted with DndPreset from the current
    /// local time, so an unrecognised preset means indefinite.
    /// </summary>
    public Task SetDndAsync(string? preset) => _prefs.UpdateAsync(p => p.DndUntil = preset == null ? null : DndPreset(preset, DateTimeOffset.Now));

    public string? DndLabel()
    {
        // A null result means no label; this includes a DndUntil that has already passed.
        if (!IsDnd || Prefs.DndUntil is not { } until) return null;
        // A year past 9000 also counts as indefinite, so "until cancelled" values that changed
        // slightly in storage still get the right label.
        if (until == DateTimeOffset.MaxValue || until.Year > 9000) return "Nie przeszkadzać do odwołania";
        var local = until.ToLocalTime();
        // Example: an end time of 22:30 today shows "do 22:30", 07:00 tomorrow shows "do jutra
        // 07:00", and anything later shows the day and month.
        return local.Date == DateTime.Today ? $"Nie przeszkadzać do {local:HH:mm}"
             : local.Date == DateTime.Today.AddDays(1) ? $"Nie przeszkadzać do jutra {local:HH:mm}"
             : $"Nie przeszkadzać do {local:dd.MM HH:mm}";
    }
}

/// <summary>
/// File is null for the silent option; Id is the value stored in preferences.
/// </summary>
public sealed record SoundOption(string Id, string Name, string? File);
