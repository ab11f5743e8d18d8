/*
 * UserPrefsData is the preference object with its defaults, stored as a single JSON value in
 * localStorage. UserPrefs reads it once, rewrites the whole object after each change, and raises
 * Changed after both steps. It also derives image and call-video limits from the stored quality
 * settings. It decides automatic downloads from the browser's connection type.
 */
using System.Text.Json;
using Microsoft.JSInterop;

namespace Sytara.UI.Services;

/// <summary>Preferencje użytkownika (ustawienia → Przeglądarka) – synchronizowane do localStorage.</summary>
public sealed class UserPrefsData
{
    public MediaQuality MediaQuality { get; set; } = MediaQuality.High;
    public bool NoiseSuppression { get; set; } = true;
    public CallQuality CallQuality { get; set; }
    public bool StartCallsWithCameraOff { get; set; }
    public AutoDownload AutoDownloadPhotos { get; set; }
    public AutoDownload AutoDownloadVideos { get; set; } = AutoDownload.WifiOnly;
    public AutoDownload AutoDownloadDocuments { get; set; } = AutoDownload.Never;
    public bool AutoplayGifs { get; set; } = true;
    public bool LinkPreviews { get; set; } = true;
    public bool EnterToSend { get; set; } = true;
    public string? CameraId { get; set; }
    public string? MicId { get; set; }
    public string? SpeakerId { get; set; }
    /// <summary>Dźwięki i wibracje (Ustawienia → „Dźwięki i wibracje”).</summary>
    public bool SoundsEnabled { get; set; } = true;
    /// <summary>
    /// Not clamped here; SoundService passes it straight to JavaScript, capping it only for
    /// ringback and hang-up.
    /// </summary>
    public int Volume { get; set; } = 80;            // 0–100
    public bool Vibrate { get; set; } = true;
    public string MessageSound { get; set; } = "krysztal";
    public bool MessageNotify { get; set; } = true;
    public string GroupSound { get; set; } = "kropla";
    public bool GroupNotify { get; set; } = true;
    public string MentionSound { get; set; } = "akord";
    public bool MentionNotify { get; set; } = true;
    public string Ringtone { get; set; } = "klasyczny";
    public bool CallRingtoneEnabled { get; set; } = true;
    public bool RingbackEnabled { get; set; } = true;
    /// <summary>„Podgląd w powiadomieniach”.</summary>
    public bool PreviewInNotifications { get; set; } = true;
    /// <summary>„Nie przeszkadzać”: null = wyłączone; MaxValue = do odwołania; inaczej czas wyłączenia.</summary>
    public DateTimeOffset? DndUntil { get; set; }
    /// <summary>Dźwięki w aplikacji, gdy okno jest na pierwszym planie.</summary>
    public bool InAppSoundsWhenFocused { get; set; }
    /// <summary>Skala wielkości wiadomości (0,85…1,2) – CSS var --msg-scale na #app.</summary>
    public double FontScale { get; set; } = 1.0;
    /// <summary>Tło rozmowy: default | none | mint | sky | peach | lavender | rose | sand | sage | slate (CSS var --bg-pattern).</summary>
    public string Wallpaper { get; set; } = "default";

    /// <summary>
    /// DateTimeOffset compares instants, so the stored offset does not matter. An expired value
    /// makes this false without clearing DndUntil.
    /// </summary>
    public bool IsDndActive => DndUntil is { } u && u > DateTimeOffset.UtcNow;
}

public sealed class UserPrefs
{
    private const string Key = "sytara.prefs";
    /// <summary>
    /// Used only for reading, so keys written with the default (PascalCase) options still match.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };
    private readonly IJSRuntime _js;
    private bool _loaded;

    public UserPrefs(IJSRuntime js) { _js = js; Data = new UserPrefsData(); }

    public UserPrefsData Data { get; private set; }
    public event Action? Changed;

    public async Task LoadAsync()
    {
        // Set before the await, so a repeated call, even while the first one is running, does not
        // reload.
        if (_loaded) return;
        _loaded = true;
        try
        {
            var raw = await _js.InvokeAsync<string?>("localStorage.getItem", Key);
            // Properties missing from the stored JSON keep their initializer defaults; a stored
            // "null" becomes a fresh object.
            if (!string.IsNullOrWhiteSpace(raw)) Data = JsonSerializer.Deserialize<UserPrefsData>(raw, Json) ?? new UserPrefsData();
        }
        catch { Data = new UserPrefsData(); }
        // Raised after every first load, whether it succeeded or fell back to defaults.
        Changed?.Invoke();
    }

    public async Task UpdateAsync(Action<UserPrefsData> change)
    {
        // The change is applied in memory first. A failed write only loses persistence, and
        // Changed is still raised.
        change(Data);
        try { await _js.InvokeVoidAsync("localStorage.setItem", Key, JsonSerializer.Serialize(Data)); }
        catch { /* sesja bez storage */ }
        Changed?.Invoke();
    }

    /// <summary>Rodzaj połączenia sieciowego (navigator.connection): wifi | cellular | unknown.</summary>
    public async Task<string> ConnectionTypeAsync()
    {
        try
        {
            // The module is imported for each query and disposed afterwards.
            var m = await _js.InvokeAsync<IJSObjectReference>("import", "./_content/Sytara.UI/sytara-call.js");
            try { return await m.InvokeAsync<string>("connectionType"); }
            finally { await m.DisposeAsync(); }
        }
        catch { return "wifi"; }
    }

    /// <summary>
    /// Example: WifiOnly returns false only for "cellular"; "unknown" and "wifi" both return true.
    /// </summary>
    public async Task<bool> ShouldAutoDownloadAsync(AutoDownload mode) => mode switch
    {
        AutoDownload.Always => true,
        AutoDownload.Never => false,
        _ => await ConnectionTypeAsync() != "cellular", // WifiOnly / InSecondaryNetwork
    };

    /// <summary>Parametry przetwarzania obrazu przed wysłaniem (UploadBytes).</summary>
    public (int maxEdge, double quality) ImageParams => Data.MediaQuality switch
    {
        MediaQuality.Standard => (1280, 0.75),
        MediaQuality.Original => (0, 1.0),
        _ => (2048, 0.85),
    };

    /// <summary>Parametry ograniczenia wysyłania wideo.</summary>
    public (int maxWidth, int maxHeight, int minFps, int maxBitrateKbps) VideoParams => Data.CallQuality switch
    {
        CallQuality.DataSaver => (640, 360, 15, 300),
        CallQuality.Standard => (854, 480, 24, 800),
        CallQuality.HD => (1920, 1080, 30, 2500),
        _ => (1280, 720, 30, 0), // Auto
    };
}
