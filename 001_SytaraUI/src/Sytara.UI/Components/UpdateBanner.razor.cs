/*
 * Banner that checks for app updates once at start and then every 20 minutes, but only if the
 * updater reports support. The check loop runs unawaited, so CheckAsync catches every error
 * itself. The loop ends on cancellation when Dispose cancels the shared token. A new version
 * clears an earlier dismissal. ApplyAsync installs the update with progress reports and sets
 * _busy, which makes checks skip while an install runs.
 */
#pragma warning disable RZ10012 // Found markup element with unexpected name
using Microsoft.AspNetCore.Components;

namespace Sytara.UI.Components;

/// <summary>
/// Pasek o nowszej wersji. Cyklicznie sprawdza dostępność aktualizacji
/// i pozwala ją zainstalować albo odłożyć na później.
/// </summary>
public partial class UpdateBanner : ComponentBase, IDisposable
{
    [Inject] private Services.IAppUpdater Updater { get; set; } = default!;

    private static readonly TimeSpan Interval = TimeSpan.FromMinutes(20);

    private readonly CancellationTokenSource _cts = new();
    private Services.AppUpdateInfo? _update;
    private bool _dismissed;
    private bool _busy;
    private int _progress;
    private string? _error;
    private PeriodicTimer? _timer;

    protected override void OnInitialized()
    {
        if (!Updater.IsSupported)
        {
            return;
        }
        // The loop is not awaited, so initialisation does not wait for the first check.
        _ = LoopAsync();
    }

    private async Task LoopAsync()
    {
        await CheckAsync();
        _timer = new PeriodicTimer(Interval);
        try
        {
            while (await _timer.WaitForNextTickAsync(_cts.Token))
            {
                await CheckAsync();
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async Task CheckAsync()
    {
        // Skips the check during an install so _update is not replaced under ApplyAsync.
        if (_busy)
        {
            return;
        }
        try
        {
            var info = await Updater.CheckAsync(_cts.Token);
            // Ten sam komunikat co zamknięty przez użytkownika nie wraca.
            if (info is not null && info.Version != _update?.Version)
            {
                _dismissed = false;
            }
            // A null result also clears the banner.
            _update = info;
            await InvokeAsync(StateHasChanged);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[SYTARA] update check: {ex.Message}");
        }
    }

    private async Task ApplyAsync()
    {
        if (_update is null)
        {
            return;
        }
        _busy = true;
        _error = null;
        _progress = 0;
        var p = new Progress<int>(v =>
        {
            // Keeps the bar within 0–100, e.g. a report of 120 shows as 100.
            _progress = Math.Clamp(v, 0, 100);
            // Progress callbacks may arrive off the render context, so the re-render goes through
            // InvokeAsync.
            InvokeAsync(StateHasChanged);
        });
        try
        {
            await Updater.ApplyAsync(_update, p, _cts.Token);
            _update = null;
        }
        catch (Exception ex)
        {
            _error = $"Nie udało się zaktualizować: {ex.Message}";
        }
        finally
        {
            // Runs on success and on failure, so the banner always leaves the busy state.
            _busy = false;
            await InvokeAsync(StateHasChanged);
        }
    }

    public void Dispose()
    {
        // Cancelling makes WaitForNextTickAsync throw, and the loop catches it and ends.
        _cts.Cancel();
        _timer?.Dispose();
    }
}
