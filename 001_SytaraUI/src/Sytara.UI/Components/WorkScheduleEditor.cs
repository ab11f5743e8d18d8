/*
 * Lets the user edit their work schedule and the "notify outside working hours" flag. It also
 * shows a live working/off-hours status taken from the current user. OnInitialized calls Load,
 * which copies the user's schedule into _schedule and fills in missing weekdays. All edits (day
 * toggles, times, the Monday copy, the preset) change only that copy and set _dirty, which reveals
 * Cancel and Save. Save sends the copy to the chat service and then writes a fresh copy back onto
 * the local user. The notify switch is different: it is saved immediately. The component also
 * subscribes to Chat.Changed, so the status re-renders when the service reports changes.
 */
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Sytara.UI.Services;

namespace Sytara.UI.Components;

/// <summary>
/// Edytor grafiku pracy.
///
/// Jedna lista dni z przełącznikiem, zakresem czasu i <c>VDateTime</c> na polach czasu,
/// przełączniki „Korzystaj z grafiku" i „Powiadamiaj poza godzinami pracy" oraz akcje „Skopiuj
/// poniedziałek na dni robocze" i „8:00–16:00, pn–pt". Grafik zapisywany jest na serwerze
/// (<c>Chat.SetWorkScheduleAsync</c>).
/// </summary>
public class WorkScheduleEditor : ComponentBase, IDisposable
{
    /// <summary>
    /// Scope attribute added to every element and repeated inside the literal markup strings, so
    /// scoped CSS applies to both.
    /// </summary>
    private const string Scope = "b-jjfu9bx520";

    [Inject] private UiState Ui { get; set; } = default!;
    [Inject] private IChatService RootChat { get; set; } = default!;
    /// <summary>
    /// A cascaded account-specific service, when one is supplied, takes precedence over the
    /// injected root service for every read and save below.
    /// </summary>
    [CascadingParameter(Name = "AccountService")] public Sytara.UI.Services.IChatService? AccountService { get; set; }
    private Sytara.UI.Services.IChatService Chat => AccountService ?? RootChat;

    /// <summary>
    /// Sorts the days Monday first. ((int)Day + 6) % 7 maps Monday (1) to 0, Saturday (6) to 5 and
    /// Sunday (0) to 6, so Sunday ends up last.
    /// </summary>
    private System.Collections.Generic.IEnumerable<Sytara.Shared.WorkDay> Ordered =>
        _schedule.Days.OrderBy(d => ((int)d.Day + 6) % 7);

    /// <summary>
    /// Working copy being edited. It starts as the default schedule and is replaced by Load before
    /// the first render.
    /// </summary>
    private Sytara.Shared.WorkSchedule _schedule = Sytara.Shared.WorkSchedule.Default();
    /// <summary>
    /// _dirty shows Cancel/Save, _saving disables Save and changes its label, and _saved shows the
    /// "Zapisano" badge, but only while nothing is dirty.
    /// </summary>
    private bool _dirty, _saving, _saved;
    /// <summary>
    /// Shown below the actions when not null. Load and Save clear it before doing their work.
    /// </summary>
    private string? _error;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "ws");
        builder.AddAttribute(2, Scope);

        builder.OpenElement(3, "div");
        // Working comes from the user's saved schedule evaluated at the current UTC time. Without
        // a schedule it falls back to IsWorkingNow. Without a user it treats the status as
        // working.
        builder.AddAttribute(4, "class", "ws-status " + (Working ? "on" : "off"));
        builder.AddAttribute(5, Scope);
        builder.OpenElement(6, "span");
        builder.AddAttribute(7, "class", "ws-dot");
        builder.AddAttribute(8, Scope);
        builder.OpenComponent<Icon>(9);
        builder.AddComponentParameter(10, "Name", Working ? "sun" : "moon");
        builder.AddComponentParameter(11, "Size", 16);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(12, "\r\n        ");
        builder.OpenElement(13, "span");
        builder.AddAttribute(14, Scope);
        builder.OpenElement(15, "b");
        builder.AddAttribute(16, Scope);
        builder.AddContent(17, Working ? "W godzinach pracy" : "Poza godzinami pracy");
        builder.CloseElement();
        builder.AddMarkupContent(18, "\r\n            ");
        builder.OpenElement(19, "small");
        builder.AddAttribute(20, Scope);
        builder.AddContent(21, StatusHint);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(22, "\r\n\r\n    ");

        builder.OpenElement(23, "label");
        builder.AddAttribute(24, "class", "ws-row");
        builder.AddAttribute(25, Scope);
        builder.AddMarkupContent(26, "<span b-jjfu9bx520>Korzystaj z grafiku pracy<small b-jjfu9bx520>Poza grafikiem status zmienia się na „Poza godzinami pracy”</small></span>\r\n        ");
        builder.OpenElement(27, "input");
        builder.AddAttribute(28, "type", "checkbox");
        builder.AddAttribute(29, "class", "ws-switch");
        builder.AddAttribute(30, "checked", _schedule.Enabled);
        // Only a boxed true counts as checked; any other value disables the schedule.
        builder.AddAttribute(31, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
        {
            _schedule.Enabled = e.Value is true;
            _dirty = true;
        }));
        builder.AddAttribute(32, "aria-label", "Korzystaj z grafiku pracy");
        builder.AddAttribute(33, Scope);
        builder.CloseElement();
        builder.CloseElement();

        // The day rows and presets are hidden while the schedule is off. The day data stays in
        // _schedule and is still saved.
        if (_schedule.Enabled)
        {
            builder.OpenElement(34, "div");
            builder.AddAttribute(35, "class", "ws-days");
            builder.AddAttribute(36, "role", "group");
            builder.AddAttribute(37, "aria-label", "Dni pracy");
            builder.AddAttribute(38, Scope);
            foreach (var day in Ordered)
            {
                builder.OpenElement(39, "div");
                builder.AddAttribute(40, "class", "ws-day " + (day.Active ? "active" : ""));
                builder.AddAttribute(41, Scope);
                builder.OpenElement(42, "button");
                builder.AddAttribute(43, "type", "button");
                builder.AddAttribute(44, "class", "ws-daybtn");
                builder.AddAttribute(45, "aria-pressed", day.Active);
                builder.AddAttribute(46, "title", LongName(day.Day));
                // The lambda captures this WorkDay from _schedule, so toggling mutates the working
                // copy in place.
                builder.AddAttribute(47, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
                {
                    day.Active = !day.Active;
                    _dirty = true;
                }));
                builder.AddAttribute(48, Scope);
                builder.AddContent(49, ShortName(day.Day));
                builder.CloseElement();
                if (day.Active)
                {
                    builder.OpenComponent<VDateTime>(50);
                    builder.AddComponentParameter(51, "Mode", "time");
                    builder.AddComponentParameter(52, "Clearable", false);
                    builder.AddComponentParameter(53, "Class", "ws-time");
                    // Times are shown as 24-hour HH:mm, for example 08:00. Edits go back through
                    // SetTime, which parses the text into a TimeOnly.
                    builder.AddComponentParameter(54, "Value", day.Start.ToString("HH:mm"));
                    builder.AddComponentParameter(55, "AriaLabel", "Początek – " + LongName(day.Day));
                    builder.AddComponentParameter(56, "OnChange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetTime(day, true, e.Value)));
                    builder.CloseComponent();
                    builder.AddMarkupContent(57, "\r\n                        ");
                    builder.AddMarkupContent(58, "<span class=\"ws-sep\" b-jjfu9bx520>–</span>\r\n                        ");
                    builder.OpenComponent<VDateTime>(59);
                    builder.AddComponentParameter(60, "Mode", "time");
                    builder.AddComponentParameter(61, "Clearable", false);
                    builder.AddComponentParameter(62, "Class", "ws-time");
                    builder.AddComponentParameter(63, "Value", day.End.ToString("HH:mm"));
                    builder.AddComponentParameter(64, "AriaLabel", "Koniec – " + LongName(day.Day));
                    builder.AddComponentParameter(65, "OnChange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetTime(day, false, e.Value)));
                    builder.CloseComponent();
                }
                else
                {
                    builder.AddMarkupContent(66, "<span class=\"ws-free\" b-jjfu9bx520>Wolne</span>");
                }
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(67, "\r\n        ");

            builder.OpenElement(68, "div");
            builder.AddAttribute(69, "class", "ws-tools");
            builder.AddAttribute(70, Scope);
            builder.OpenElement(71, "button");
            builder.AddAttribute(72, "type", "button");
            builder.AddAttribute(73, "class", "v-chip");
            // Copies Monday's settings to Tuesday–Friday. It does not touch the weekend.
            builder.AddAttribute(74, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CopyMonday));
            builder.AddAttribute(75, Scope);
            builder.AddMarkupContent(76, "Skopiuj poniedziałek na dni robocze");
            builder.CloseElement();
            builder.AddMarkupContent(77, "\r\n            ");
            builder.OpenElement(78, "button");
            builder.AddAttribute(79, "type", "button");
            builder.AddAttribute(80, "class", "v-chip");
            // Replaces every day with the default preset, while keeping the current on/off switch.
            builder.AddAttribute(81, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ResetDefault));
            builder.AddAttribute(82, Scope);
            builder.AddMarkupContent(83, "8:00–16:00, pn–pt");
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(84, "label");
        builder.AddAttribute(85, "class", "ws-row");
        builder.AddAttribute(86, Scope);
        builder.AddMarkupContent(87, "<span b-jjfu9bx520>Powiadamiaj poza godzinami pracy<small b-jjfu9bx520>Wzmianki (@Ty, @wszyscy) i wiadomości pilne docierają zawsze</small></span>\r\n        ");
        builder.OpenElement(88, "input");
        builder.AddAttribute(89, "type", "checkbox");
        builder.AddAttribute(90, "class", "ws-switch");
        // This switch reads the server-side user value, not the working copy. A change is saved at
        // once by SetOutside and does not set _dirty.
        builder.AddAttribute(91, "checked", Chat.CurrentUser?.NotifyOutsideWork ?? false);
        builder.AddAttribute(92, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, SetOutside));
        builder.AddAttribute(93, "aria-label", "Powiadamiaj poza godzinami pracy");
        builder.AddAttribute(94, Scope);
        builder.CloseElement();
        builder.CloseElement();

        if (_dirty)
        {
            builder.OpenElement(95, "div");
            builder.AddAttribute(96, "class", "ws-actions");
            builder.AddAttribute(97, Scope);
            builder.OpenElement(98, "button");
            builder.AddAttribute(99, "class", "v-btn v-btn-ghost");
            // Cancel reloads from the user's stored schedule, which throws away all unsaved edits.
            builder.AddAttribute(100, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Load));
            builder.AddAttribute(101, Scope);
            builder.AddContent(102, "Anuluj");
            builder.CloseElement();
            builder.AddMarkupContent(103, "\r\n            ");
            builder.OpenElement(104, "button");
            builder.AddAttribute(105, "class", "v-btn v-btn-primary");
            // Disabled while a save is in flight, so repeated clicks cannot start a second
            // concurrent save.
            builder.AddAttribute(106, "disabled", _saving);
            builder.AddAttribute(107, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Save));
            builder.AddAttribute(108, Scope);
            builder.AddContent(109, _saving ? "Zapisywanie…" : "Zapisz grafik");
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (_saved)
        {
            builder.OpenElement(110, "div");
            builder.AddAttribute(111, "class", "ws-saved");
            builder.AddAttribute(112, Scope);
            builder.OpenComponent<Icon>(113);
            builder.AddComponentParameter(114, "Name", "check");
            builder.AddComponentParameter(115, "Size", 14);
            builder.CloseComponent();
            builder.AddContent(116, " Zapisano");
            builder.CloseElement();
        }

        if (_error is not null)
        {
            builder.OpenElement(117, "div");
            builder.AddAttribute(118, "class", "ws-err");
            builder.AddAttribute(119, Scope);
            builder.AddContent(120, _error);
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    // ----- stan na żywo -----

    private bool Working => Chat.CurrentUser?.WorkSchedule?.IsWorkingAt(System.DateTimeOffset.UtcNow)
                            ?? (Chat.CurrentUser?.IsWorkingNow ?? true);

    /// <summary>
    /// Hint under the status line. The weekday is picked from the local clock's DayOfWeek, while
    /// Working evaluates the schedule at UTC.
    /// </summary>
    private string StatusHint
    {
        get
        {
            var sch = Chat.CurrentUser?.WorkSchedule;
            if (sch is null || !sch.Enabled) return "Grafik wyłączony – zawsze dostępny(a)";
            var dzis = sch.Days.FirstOrDefault(d => d.Day == System.DateTime.Now.DayOfWeek);
            if (dzis is null || !dzis.Active) return "Dziś dzień wolny";
            // The colon is escaped inside the format, so an 8–16 day renders as "Dziś
            // 08:00–16:00".
            return $"Dziś {dzis.Start:HH\\:mm}–{dzis.End:HH\\:mm}";
        }
    }

    /// <summary>
    /// Load runs before subscribing, so the first render already has a complete copy.
    /// </summary>
    protected override void OnInitialized()
    {
        Load();
        Chat.Changed += Refresh;
    }

    /// <summary>
    /// InvokeAsync moves the re-render onto the component's dispatcher, so Changed may be raised
    /// from any thread.
    /// </summary>
    private void Refresh() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Unsubscribes from Changed, so the service no longer calls into a removed component.
    /// </summary>
    public void Dispose() => Chat.Changed -= Refresh;

    /// <summary>Wczytuje grafik z serwera (albo domyślny, gdy nie był ustawiany).</summary>
    private void Load()
    {
        var wh = Chat.CurrentUser?.WorkSchedule;
        // A schedule that was never set becomes the default. An existing one is deep-copied, so
        // edits do not leak into the user object before Save. The loop that follows adds any
        // missing weekday as inactive, which guarantees all seven days are listed.
        _schedule = wh is null ? Sytara.Shared.WorkSchedule.Default() : Copy(wh);
        // Wszystkie siedem dni zawsze ma być na liście.
        foreach (var d in System.Enum.GetValues<System.DayOfWeek>())
            if (_schedule.Days.All(x => x.Day != d)) _schedule.Days.Add(new Sytara.Shared.WorkDay { Day = d, Active = false });
        // Resets the dirty and error state. _saved is left as it was.
        _dirty = false;
        _error = null;
    }

    /// <summary>Kopia grafiku: edycja nie zmienia grafiku użytkownika przed zapisem.</summary>
    private static Sytara.Shared.WorkSchedule Copy(Sytara.Shared.WorkSchedule s) => new()
    {
        Enabled = s.Enabled,
        TimeZone = s.TimeZone,
        Days = s.Days.Select(d => new Sytara.Shared.WorkDay { Day = d.Day, Active = d.Active, Start = d.Start, End = d.End }).ToList()
    };

    /// <summary>
    /// Invalid or null input returns early, so the day and _dirty stay unchanged. "09:30" sets the
    /// start or end to 09:30. Nothing checks that the end is after the start.
    /// </summary>
    private void SetTime(Sytara.Shared.WorkDay d, bool start, object? v)
    {
        if (!System.TimeOnly.TryParse(v?.ToString(), out var t)) return;
        if (start) d.Start = t; else d.End = t;
        _dirty = true;
    }

    private void CopyMonday()
    {
        // First requires a Monday entry. Load guarantees one by filling in missing days.
        var pn = _schedule.Days.First(d => d.Day == System.DayOfWeek.Monday);
        // DayOfWeek values 2 to 5 are Tuesday to Friday. Saturday (6) and Sunday (0) fall outside
        // the range.
        foreach (var d in _schedule.Days.Where(d => d.Day is >= System.DayOfWeek.Tuesday and <= System.DayOfWeek.Friday))
        {
            d.Active = pn.Active; d.Start = pn.Start; d.End = pn.End;
        }
        _dirty = true;
    }

    private void ResetDefault()
    {
        // The Enabled flag is saved before the swap and restored afterwards, so the preset only
        // replaces the days.
        var enabled = _schedule.Enabled;
        _schedule = Sytara.Shared.WorkSchedule.Default(); _schedule.Enabled = enabled;
        _dirty = true;
    }

    private async System.Threading.Tasks.Task Save()
    {
        // The flag is set before the await, so the render that follows the first await shows
        // "Zapisywanie…" with the button disabled.
        _saving = true;
        _error = null;
        try
        {
            await Chat.SetWorkScheduleAsync(_schedule);
            // Lokalna kopia usera od razu pokazuje nowy status bez czekania na powtórkę od serwera.
            var me = Chat.CurrentUser;
            // The user gets a separate copy, so further edits to _schedule do not change the
            // stored schedule. IsWorkingNow is recomputed from the new schedule for the current
            // UTC time.
            if (me is not null) { me.WorkSchedule = Copy(_schedule); me.IsWorkingNow = _schedule.IsWorkingAt(System.DateTimeOffset.UtcNow); }
            _dirty = false;
            _saved = true;
            Ui.Notify();
        }
        catch (System.Exception ex) { _error = "Nie udało się zapisać grafiku: " + ex.Message; }
        finally { _saving = false; }
    }

    private async System.Threading.Tasks.Task SetOutside(ChangeEventArgs e)
    {
        // Only a boxed true enables notifications. The local user is updated only after the server
        // call succeeds.
        var v = e.Value is true;
        try
        {
            await Chat.SetNotifyOutsideWorkAsync(v);
            var me = Chat.CurrentUser;
            if (me is not null) me.NotifyOutsideWork = v;
            Ui.Notify();
        }
        catch (System.Exception ex) { _error = ex.Message; }
    }

    /// <summary>
    /// The discard arm covers Sunday, which is the only value left after the six explicit arms.
    /// </summary>
    private static string ShortName(System.DayOfWeek d) => d switch
    {
        System.DayOfWeek.Monday => "Pn",
        System.DayOfWeek.Tuesday => "Wt",
        System.DayOfWeek.Wednesday => "Śr",
        System.DayOfWeek.Thursday => "Cz",
        System.DayOfWeek.Friday => "Pt",
        System.DayOfWeek.Saturday => "So",
        _ => "Nd"
    };

    private static string LongName(System.DayOfWeek d) => d switch
    {
        System.DayOfWeek.Monday => "Poniedziałek",
        System.DayOfWeek.Tuesday => "Wtorek",
        System.DayOfWeek.Wednesday => "Środa",
        System.DayOfWeek.Thursday => "Czwartek",
        System.DayOfWeek.Friday => "Piątek",
        System.DayOfWeek.Saturday => "Sobota",
        _ => "Niedziela"
    };
}
