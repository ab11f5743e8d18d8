/*
 * Lets the user choose an app text scale from presets or a slider and saves it to
 * Prefs.Data.FontScale through UpdateAsync. The component subscribes to Prefs.Changed when
 * initialised so it re-renders, and unsubscribes on Dispose.
 */
using Microsoft.AspNetCore.Components;
using Sytara.UI.Services;

namespace Sytara.UI.Components;

/// <summary>Ekran ustawień: skala tekstu aplikacji (gotowe presety + suwak).</summary>
public partial class FontSizeSettings : ComponentBase, IDisposable
{
    [Inject] private UserPrefs Prefs { get; set; } = null!;
    [Parameter] public EventCallback OnBack { get; set; }

    private const double MinScale = 0.8;
    private const double MaxScale = 1.4;

    private static readonly (string Label, double Value)[] Presets =
    {
        ("Mały", 0.85),
        ("Domyślny", 1.0),
        ("Duży", 1.15),
        ("Bardzo duży", 1.3)
    };

    /// <summary>Etykieta (Mały/Domyślny/…) dla zapisanej skali.</summary>
    public static string Label(double scale)
    {
        // A preset matches within 0.001, so 1.15 gives "Duży" and 1.2 gives "120%".
        foreach (var p in Presets) if (Math.Abs(p.Value - scale) < 0.001) return p.Label;
        return $"{(int)Math.Round(scale * 100)}%";
    }

    private int Pct => (int)Math.Round(Prefs.Data.FontScale * 100);
    private bool Same(double v) => Math.Abs(Prefs.Data.FontScale - v) < 0.001;

    private Task SetAsync(double v)
    {
        // Rounds to two decimals, then clamps, so 1.456 becomes 1.46 and then 1.4; an unchanged
        // value skips the update.
        v = Math.Clamp(Math.Round(v, 2), MinScale, MaxScale);
        return Same(v) ? Task.CompletedTask : Prefs.UpdateAsync(d => d.FontScale = v);
    }

    protected override void OnInitialized() => Prefs.Changed += Refresh;
    /// <summary>
    /// InvokeAsync runs StateHasChanged on the renderer's dispatcher, whatever thread raises
    /// Changed.
    /// </summary>
    private void Refresh() => InvokeAsync(StateHasChanged);
    public void Dispose() => Prefs.Changed -= Refresh;
}
