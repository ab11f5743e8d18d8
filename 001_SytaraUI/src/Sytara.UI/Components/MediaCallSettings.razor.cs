using Sytara.UI.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Sytara.UI.Components;

/// <summary>
/// Ustawienia: multimedia, połączenia i czat. Główny ekran pokazuje grupy ustawień; przycisk „Sprawdź kamerę i mikrofon” otwiera
/// ekran testu, a przycisk wstecz wraca. Zmiany zapisują się w preferencjach użytkownika.
/// </summary>
public partial class MediaCallSettings : ComponentBase, IAsyncDisposable
{
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private ICallService Calls { get; set; } = default!;
    [Inject] private UserPrefs Prefs { get; set; } = default!;

    /// <summary>Cofnięcie do listy ustawień.</summary>
    [Parameter] public EventCallback OnBack { get; set; }

    private string _conn = "wifi";

    /// <summary>Czy widoczny jest ekran testu kamery i mikrofonu.</summary>
    private bool _test;
    private string? _testError;
    private List<Services.MediaDeviceInfo> _devices = new();
    private IJSObjectReference? _mod;

    private static readonly (MediaQuality, string, string)[] MediaOptions =
    {
        (MediaQuality.Standard, "Standardowa", "Szybsze wysyłanie, mniej danych · do 1280 px"),
        (MediaQuality.High, "Wysoka (zalecana)", "Ostre zdjęcia przy rozsądnym rozmiarze · do 2048 px"),
        (MediaQuality.Original, "Oryginał", "Bez kompresji i zmniejszania – największe pliki"),
    };

    private static readonly (CallQuality, string, string)[] CallOptions =
    {
        (CallQuality.Auto, "Automatyczna", "Dopasowuje się do łącza · do 720p"),
        (CallQuality.DataSaver, "Oszczędzanie danych (360p)", "ok. 0,3 Mb/s – dane komórkowe, słabe łącze"),
        (CallQuality.Standard, "Standardowa (480p)", "ok. 0,8 Mb/s"),
        (CallQuality.HD, "HD (1080p)", "ok. 2,5 Mb/s – szybkie łącze"),
    };

    // ---------------------------------------------------------------- cykl życia

    protected override async Task OnInitializedAsync()
    {
        Prefs.Changed += Refresh;
        await Prefs.LoadAsync();
        _conn = await Prefs.ConnectionTypeAsync();
    }

    /// <summary>
    /// InvokeAsync moves the re-render onto the renderer's context, because Changed may be raised
    /// from elsewhere.
    /// </summary>
    private void Refresh() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Zapisuje zmianę w preferencjach i od razu stosuje ją do trwającej rozmowy, jeśli serwis połączeń to obsługuje.
    /// </summary>
    private async Task Set(Action<UserPrefsData> change)
    {
        await Prefs.UpdateAsync(change);
        // Only the concrete CallService applies changes to an ongoing call. Other implementations
        // just get the stored preferences.
        if (Calls is CallService cs) await cs.ApplyPrefsAsync();
    }

    // ---------------------------------------------------------------- test multimediów

    private async Task<IJSObjectReference> Mod()
        => _mod ??= await JS.InvokeAsync<IJSObjectReference>("import", "./_content/Sytara.UI/sytara-call.js");

    private object Opts()
    {
        // The fourth VideoParams value is not used by the preview.
        var (w, h, fps, _) = Prefs.VideoParams;
        var p = Prefs.Data;
        // Property names must match what the JS module reads.
        return new { width = w, height = h, fps, cameraId = p.CameraId, micId = p.MicId, noiseSuppression = p.NoiseSuppression };
    }

    /// <summary>Wejście na ekran testu: podgląd kamery uruchamia się dopiero tutaj.</summary>
    private async Task OpenTest()
    {
        _test = true;
        _testError = null;
        StateHasChanged();
        // Yielding lets the renderer draw the test screen first, so the elements passed to
        // startPreview can exist when it runs.
        await Task.Yield();
        await StartPreview();
    }

    private async Task StartPreview()
    {
        try
        {
            var mod = await Mod();
            var res = await mod.InvokeAsync<PreviewResult>("startPreview", "mc-prev", "mc-meter", Opts());
            _testError = res.Error;
            _devices = (await mod.InvokeAsync<List<Services.MediaDeviceInfo>>("listDevices")).ToList();
        }
        catch
        {
            // Any exception ends with this fixed message. An error returned by the JS module is
            // shown as it comes.
            _testError = "Nie udało się uruchomić podglądu.";
        }
        StateHasChanged();
    }

    private async Task StopPreview()
    {
        if (_mod is not null)
        {
            // Errors are ignored, so closing the test screen or disposing never fails on the JS
            // side.
            try { await _mod.InvokeVoidAsync("stopPreview"); } catch { }
        }
    }

    // ---------------------------------------------------------------- nawigacja

    /// <summary>Powrót do listy ustawień; z ekranu testu – najpierw zamknięcie podglądu kamery.</summary>
    private async Task BackAsync()
    {
        if (_test)
        {
            await StopPreview();
            _test = false;
            return;
        }
        await OnBack.InvokeAsync();
    }

    /// <summary>Zapisuje wybór urządzenia, a dla kamery/mikrofonu od razu uruchamia podgląd z nowym źródłem.</summary>
    private async Task PickDevice(Action<string?> set, string? value, string kind)
    {
        // An empty selection is stored as null rather than as an empty string.
        await Set(_ => set(string.IsNullOrEmpty(value) ? null : value));
        // Only camera and microphone changes restart the preview. A speaker choice does not affect
        // it.
        if (kind != "audiooutput") await StartPreview();
    }

    /// <summary>Krótki dźwięk testowy na wybranym głośniku.</summary>
    private async Task TestSpeaker()
    {
        try { await (await Mod()).InvokeVoidAsync("testSpeaker", Prefs.Data.SpeakerId); } catch { }
    }

    public async ValueTask DisposeAsync()
    {
        // Unsubscribe first, so a later preference change cannot re-render a disposed component.
        Prefs.Changed -= Refresh;
        await StopPreview();
        if (_mod is not null)
        {
            try { await _mod.DisposeAsync(); } catch { }
        }
    }

    private sealed record PreviewResult(string? Error);
}
