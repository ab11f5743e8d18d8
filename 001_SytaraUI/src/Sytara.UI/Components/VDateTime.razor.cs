/*
 * Implements a Blazor date/time picker that keeps the parent's text Value parsed into a date part
 * and a time part, lets the user pick a day from a Monday-first month grid or a time from a
 * stepped slot list, and reports changes back through OnChange as invariant-format text.
 * OnParametersSet re-parses Value on every parameter update. PickDate, PickTime and Clear change
 * the internal pair and the open state before emitting. OnAfterRenderAsync scrolls the time list
 * once after the popup opens.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Sytara.UI.Components;

/// <summary>
/// Pole data/czas w jednym szeregu z ikoną kalendarza — zastępuje natywny &lt;input type=date|time|datetime-local&gt;
/// własnym popupem z polskimi dniami/miesiącami.
/// Trzyma wewnętrzną parę DateTime?/TimeOnly?; OnChange oddaje tekst formatu: date "2026-05-09",
/// time "09:15", datetime-local "2026-05-09T09:15" (InvariantCulture).
/// </summary>
public partial class VDateTime : ComponentBase
{
    [Inject] private IJSRuntime JS { get; set; } = default!;

    /// <summary>Format wejściowy/wyjściowy: "date" | "time" | "datetime-local".</summary>
    [Parameter] public string Mode { get; set; } = "date";
    [Parameter] public string? Value { get; set; }
    [Parameter] public EventCallback<ChangeEventArgs> OnChange { get; set; }
    [Parameter] public DateTime? MinDate { get; set; }
    [Parameter] public DateTime? MaxDate { get; set; }
    /// <summary>Krok list czasu w minutach (15 = co kwadrans).</summary>
    [Parameter] public int Step { get; set; } = 15;
    [Parameter] public bool Disabled { get; set; }
    [Parameter] public string? AriaLabel { get; set; }
    [Parameter] public string? Placeholder { get; set; }
    [Parameter] public bool Clearable { get; set; } = true;
    [Parameter] public string? Class { get; set; }
    /// <summary>Wyrównuje popup do prawej krawędzi przycisku.</summary>
    [Parameter] public bool AlignRight { get; set; }

    private bool _open;
    private bool _scroll;
    private DateTime? _date;
    private TimeOnly? _time;
    /// <summary>
    /// First day of the month the grid shows; it starts at the current month until a date is parsed
    /// or picked.
    /// </summary>
    private DateTime _month = new(DateTime.Today.Year, DateTime.Today.Month, 1);

    private static readonly CultureInfo Pl = CultureInfo.GetCultureInfo("pl-PL");
    private static readonly string[] WeekDays = ["pn", "wt", "śr", "cz", "pt", "sb", "nd"];

    /// <summary>
    /// Example: if the 1st is a Sunday, DayOfWeek is 0, (0+6)%7 is 6, and the grid starts six days
    /// earlier on a Monday.
    /// </summary>
    private DateTime GridStart => _month.AddDays(-(((int)_month.DayOfWeek + 6) % 7)); // tydzień od poniedziałku
    private List<TimeOnly> Slots
    {
        get
        {
            // Clamping stops a zero or negative Step from looping forever; Step 15 yields 96 slots
            // from 00:00 to 23:45.
            var step = Math.Clamp(Step, 1, 60);
            var list = new List<TimeOnly>();
            for (var m = 0; m < 1440; m += step) list.Add(new TimeOnly(m / 60, m % 60));
            if (_time is { } cur && !list.Contains(cur)) { list.Add(cur); list.Sort(); } // zachowaj czas spoza siatki
            return list;
        }
    }
    /// <summary>
    /// Falls back to the raw Value text when parsing failed, so unparseable input is still shown.
    /// </summary>
    private string Display => string.IsNullOrEmpty(Value)
        ? Placeholder ?? (Mode == "time" ? "--:--" : "Wybierz datę")
        : Mode switch
        {
            "time" => _time?.ToString("HH:mm") ?? Value!,
            "date" => _date?.ToString("d.MM.yyyy", Pl) ?? Value!,
            _ => _date is { } d ? d.ToString("d.MM.yyyy", Pl) + ", " + _time.GetValueOrDefault().ToString("HH:mm") : Value!
        };

    protected override void OnParametersSet()
    {
        // Clearing first means a Value that fails to parse leaves both parts empty.
        _date = null; _time = null;
        var raw = Value ?? "";
        if (Mode == "time")
        {
            if (TimeOnly.TryParse(raw, CultureInfo.InvariantCulture, out var t)) _time = t;
        }
        else if (DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
        {
            _date = d.Date;
            if (Mode == "datetime-local") _time = TimeOnly.FromDateTime(d);
        }
        // The month is only moved while closed, so a parent re-render cannot reset the month the
        // user is browsing in the open popup.
        if (!_open && _date is { } dd) _month = new DateTime(dd.Year, dd.Month, 1);
    }

    private void Toggle() { _open = !_open; _scroll = _open; }   // przewiń listę do bieżącego czasu tylko przy otwarciu
    private void OnFocusOut() => _open = false;
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Date mode has no time list, so nothing needs scrolling.
        if (!_scroll || Mode == "date") return;
        _scroll = false;                                  // jednorazowo po otwarciu, nie co render
        try
        {
            // Centres each element marked data-vdt-sel inside .vdt-times. The catch covers the
            // case where the call fails before JS is available.
            await JS.InvokeVoidAsync("eval", "document.querySelectorAll('.vdt-times [data-vdt-sel]').forEach(function(e){e.scrollIntoView({block:'center'})})");
        }
        catch { /* JS niedostępny (prerender) — pomiń */ }
    }

    private async Task PickDate(DateTime d)
    {
        _date = d.Date;
        _month = new DateTime(d.Year, d.Month, 1);
        if (Mode == "date") _open = false;
        else _time ??= new TimeOnly(9, 0);
        await Emit();
    }

    private async Task PickTime(TimeOnly t)
    {
        _time = t;
        // Picking a time before any date in datetime-local mode assumes today.
        if (Mode == "datetime-local") _date ??= DateTime.Today;
        _open = false;
        await Emit();
    }

    /// <summary>
    /// Emits the empty string directly, matching what Emit yields when the parts are empty.
    /// </summary>
    private async Task Clear() { _date = null; _time = null; _open = false; await OnChange.InvokeAsync(new ChangeEventArgs { Value = "" }); }

    private Task Emit()
    {
        var v = Mode switch
        {
            "time" => _time?.ToString("HH:mm", CultureInfo.InvariantCulture) ?? "",
            "date" => _date?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "",
            _ => _date is { } d ? (d.Date + _time.GetValueOrDefault().ToTimeSpan()).ToString("yyyy-MM-ddTHH:mm", CultureInfo.InvariantCulture) : ""
        };
        return OnChange.InvokeAsync(new ChangeEventArgs { Value = v });
    }
}
