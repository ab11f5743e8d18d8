/*
 * Renders a modal dialog that collects a calendar event for one chat and submits it through the
 * chat service. The form fields write straight into private state on each input, and the Error
 * property re-checks that state on every render. Create turns the state into an EventInfo with UTC
 * times and sends it with any pending reply id from UiState. On success it clears that reply and
 * closes the dialog through OnClose. Escape, the backdrop, the close button and Anuluj also close
 * it, and Ctrl+Enter inside the panel submits it.
 */
#pragma warning disable ASP0006, CA1822
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Sytara.Shared;
using Sytara.UI.Services;

namespace Sytara.UI.Components;

/// <summary>
/// Modalne tworzenie wydarzenia kalendarza. Dodanie do kalendarza Outlook jest opcjonalne
/// i dostępne tylko dla kont powiązanych z Microsoft.
/// </summary>
public class EventCreateDialog : ComponentBase
{
    /// <summary>
    /// Passed unchanged to CreateEventAsync as the target chat.
    /// </summary>
    [Parameter, EditorRequired] public string ChatId { get; set; } = "";
    /// <summary>
    /// Invoked on cancel, close, Escape, a backdrop click, and after a successful create; the
    /// dialog never hides itself.
    /// </summary>
    [Parameter] public EventCallback OnClose { get; set; }
    /// <summary>
    /// Supplies ReplyToMessageId, which goes with the event and is cleared after success.
    /// </summary>
    [Inject] private UiState Ui { get; set; } = null!;
    [Inject] private IChatService Chat { get; set; } = null!;

    private string _title = "";
    private string _desc = "";
    private string _loc = "";
    private DateTime _date = DateTime.Today;
    private TimeOnly _start;
    private TimeOnly _end;
    /// <summary>
    /// Must match one of the Reminders minutes, or no chip shows as active.
    /// </summary>
    private int _reminder = 15;      // domyślnie 15 min przed (0/15/30/60)
    /// <summary>
    /// Sent only when CanOutlook is also true, so a stale true is ignored for accounts without
    /// Microsoft access.
    /// </summary>
    private bool _outlook = true;
    /// <summary>
    /// _busy blocks a second submit while a request is in flight. _touched hides validation
    /// messages until the first submit attempt.
    /// </summary>
    private bool _busy, _touched;
    /// <summary>
    /// Non-null text returned by CreateEventAsync, shown beside the validation message and reset at
    /// the start of each attempt.
    /// </summary>
    private string? _serverError;

    /// <summary>
    /// Filled by the reference capture on the title input and used to focus it after the first
    /// render.
    /// </summary>
    private ElementReference _titleBox;

    /// <summary>
    /// Array order is the order the reminder chips appear in.
    /// </summary>
    private static readonly (int min, string label)[] Reminders =
        [(0, "Brak"), (15, "15 min"), (30, "30 min"), (60, "1 godz.")];

    /// <summary>
    /// Added as a valueless attribute to each element this component renders, including the raw
    /// markup strings, so scoped styles match them.
    /// </summary>
    private const string Scope = "b-764v2tu7ng";

    /// <summary>Opcja Outlook widoczna tylko, gdy jest z czego wysyłać (konto Microsoft
    /// lub spięty Teams - to samo źródło uprawnień co Outlook).</summary>
    private bool CanOutlook
    {
        get
        {
            // With no current user, the Outlook option is off and hidden.
            if (Chat.CurrentUser is not { } u) return false;
            return !string.IsNullOrEmpty(u.MicrosoftUpn) || u.TeamsLinked;
        }
    }

    protected override void OnInitialized()
    {
        // Start domyślny = następna pełna godzina, koniec = start + 1h.
        var now = DateTime.Now;
        // Truncates to the hour and adds one, so 14:37 gives 15:00. At 23:20 it gives 00:00 and
        // _date becomes the next day.
        var t = new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0).AddHours(1);
        _date = t.Date;
        _start = TimeOnly.FromDateTime(t);
        _end = _start.AddHours(1);
        // Only a 23:00 start wraps: 23:00 plus one hour is 00:00, which is below the start, so the
        // end is clamped to 23:59.
        if (_end < _start) _end = new TimeOnly(23, 59);
    }

    protected override async Task OnAfterRenderAsync(bool first)
    {
        // Focus only on first render. Any exception from focusing is ignored so the dialog still
        // opens.
        if (first) { try { await _titleBox.FocusAsync(); } catch { } }
    }

    // Zmiana godziny rozpoczęcia trzyma odstęp do zakończenia (domyślnie 1h),
    // a przeskok poza północ → zakończenie na 23:59.
    private void SetStart(ChangeEventArgs e)
    {
        if (!TimeOnly.TryParse(e.Value?.ToString(), out var s)) return;
        // Read before _start is overwritten, so the gap reflects the user's previous choice. For
        // example, 10:00–11:30 keeps 1:30.
        var span = _end - _start;                       // odstęp zachowywany z wyboru
        _start = s;
        // A zero gap (end equal to start) falls back to one hour. The out value counts days
        // wrapped past midnight: a new start of 22:30 plus 1:30 wraps once, so the end becomes
        // 23:59.
        var fitted = s.Add(span <= TimeSpan.Zero ? TimeSpan.FromHours(1) : span, out var days);
        _end = days > 0 ? new TimeOnly(23, 59) : fitted;
    }

    /// <summary>Godzina zakończenia wprost z pickera; poprawność względem startu
    /// sprawdza <see cref="Error"/>.</summary>
    private void SetEnd(ChangeEventArgs e)
    {
        // Unparseable input leaves _end unchanged. An end before the start is accepted here and
        // reported by Error.
        if (TimeOnly.TryParse(e.Value?.ToString(), out var v)) _end = v;
    }

    /// <summary>
    /// The offset is taken for the event's own local moment, so a daylight-saving change between
    /// today and the event date is respected. Both use _date.Date, so any time part in _date is
    /// dropped.
    /// </summary>
    private DateTimeOffset StartAt => new(_date.Date + _start.ToTimeSpan(), TimeZoneInfo.Local.GetUtcOffset(_date.Date + _start.ToTimeSpan()));
    private DateTimeOffset EndAt => new(_date.Date + _end.ToTimeSpan(), TimeZoneInfo.Local.GetUtcOffset(_date.Date + _end.ToTimeSpan()));

    private string? Error
    {
        get
        {
            if (string.IsNullOrWhiteSpace(_title)) return "Podaj tytuł wydarzenia";
            // With a single date, this rule keeps every event inside one day.
            if (_end <= _start) return "Godzina zakończenia musi być późniejsza niż rozpoczęcia";
            // Only the end is compared with now, so an event that has already started but not
            // ended is allowed.
            if (EndAt < DateTimeOffset.Now) return "Wydarzenie nie może kończyć się w przeszłości";
            return null;
        }
    }

    private async Task Create()
    {
        // Set before validation so a failed attempt still reveals the error message.
        _touched = true;
        _serverError = null;
        // Returns silently on invalid input; the next render shows the error.
        if (Error is not null || _busy) return;
        _busy = true;
        // Blank description and location become null rather than empty strings, and both times are
        // converted to UTC.
        var info = new EventInfo
        {
            Title = _title.Trim(),
            Description = string.IsNullOrWhiteSpace(_desc) ? null : _desc.Trim(),
            Start = StartAt.ToUniversalTime(),
            End = EndAt.ToUniversalTime(),
            Location = string.IsNullOrWhiteSpace(_loc) ? null : _loc.Trim(),
            ReminderMinutes = _reminder,
            AddToOutlook = CanOutlook && _outlook,
        };
        // Captured before the await so the same value decides whether to clear the reply
        // afterwards.
        var reply = Ui.ReplyToMessageId;
        var err = await Chat.CreateEventAsync(ChatId, info, reply);
        // Reset before the result is checked so the button is re-enabled on both success and
        // server error.
        _busy = false;
        if (err is not null) { _serverError = err; return; }
        // Notify lets other components see that the reply target was cleared; this only happens
        // when there was one.
        if (reply is not null) { Ui.ReplyToMessageId = null; Ui.Notify(); }
        await OnClose.InvokeAsync();
    }

    private Task Close() => OnClose.InvokeAsync();

    private async Task Key(KeyboardEventArgs e)
    {
        // The handler sits on the panel, so these keys work from any field inside it.
        if (e.Key == "Escape") await Close();
        else if (e.Key == "Enter" && e.CtrlKey) await Create();
    }

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        // Tło modala – kliknięcie poza oknem zamyka.
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "v-modal-backdrop");
        // Closes on a backdrop click; the panel stops click propagation so clicks inside it never
        // reach here.
        b.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        b.AddAttribute(3, Scope);

        b.OpenElement(4, "div");
        b.AddAttribute(5, "class", "v-modal ecd");
        b.AddAttribute(6, "role", "dialog");
        b.AddAttribute(7, "aria-modal", "true");
        b.AddAttribute(8, "aria-label", "Nowe wydarzenie");
        // Keeps clicks inside the dialog from bubbling to the backdrop's close handler.
        b.AddEventStopPropagationAttribute(9, "onclick", true);
        b.AddAttribute(10, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, Key));
        b.AddAttribute(11, Scope);

        // Nagłówek
        b.OpenElement(12, "div");
        b.AddAttribute(13, "class", "ecd-head");
        b.AddAttribute(14, Scope);
        b.AddMarkupContent(15, "<h3 b-764v2tu7ng><svg width=\"20\" height=\"20\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.8\" stroke-linecap=\"round\" aria-hidden=\"true\" b-764v2tu7ng><rect x=\"3.5\" y=\"5\" width=\"17\" height=\"15\" rx=\"2.5\" b-764v2tu7ng></rect><path d=\"M3.5 10h17M8 3v4M16 3v4\" b-764v2tu7ng></path></svg>\r\n                Nowe wydarzenie\r\n            </h3>\r\n            ");
        b.OpenElement(16, "button");
        b.AddAttribute(17, "class", "v-icon-btn");
        b.AddAttribute(18, "title", "Zamknij (Esc)");
        b.AddAttribute(19, "aria-label", "Zamknij");
        b.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        b.AddAttribute(21, Scope);
        b.OpenComponent<Icon>(22);
        b.AddComponentParameter(23, "Name", "close");
        b.CloseComponent();
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(24, "\r\n        ");

        // Treść
        b.OpenElement(25, "div");
        b.AddAttribute(26, "class", "ecd-body v-scroll");
        b.AddAttribute(27, Scope);

        b.AddMarkupContent(28, "<label class=\"ecd-label\" for=\"ecd-t\" b-764v2tu7ng>Tytuł</label>\r\n            ");
        b.OpenElement(29, "input");
        b.AddAttribute(30, "id", "ecd-t");
        b.AddAttribute(31, "class", "v-input ecd-in");
        b.AddAttribute(32, "maxlength", "200");
        b.AddAttribute(33, "placeholder", "Np. Przegląd sprintu");
        b.AddAttribute(34, "value", BindConverter.FormatValue(_title));
        // Binds on every keystroke, so the Error check and the disabled submit button follow the
        // typing immediately.
        b.AddAttribute(35, "oninput", EventCallback.Factory.CreateBinder(this, (string? v) => _title = v!, _title));
        b.SetUpdatesAttributeName("value");
        b.AddAttribute(36, Scope);
        // Stores the rendered input so OnAfterRenderAsync can focus it.
        b.AddElementReferenceCapture(37, r => _titleBox = r);
        b.CloseElement();
        b.AddMarkupContent(38, "\r\n\r\n            ");

        b.AddMarkupContent(39, "<label class=\"ecd-label\" for=\"ecd-d\" b-764v2tu7ng>Opis <span class=\"ecd-opt\" b-764v2tu7ng>(opcjonalnie)</span></label>\r\n            ");
        b.OpenElement(40, "textarea");
        b.AddAttribute(41, "id", "ecd-d");
        b.AddAttribute(42, "class", "v-input ecd-in ecd-ta");
        b.AddAttribute(43, "rows", "3");
        b.AddAttribute(44, "maxlength", "2000");
        b.AddAttribute(45, "placeholder", "Agenda, materiały…");
        b.AddAttribute(46, "value", BindConverter.FormatValue(_desc));
        b.AddAttribute(47, "oninput", EventCallback.Factory.CreateBinder(this, (string? v) => _desc = v!, _desc));
        b.SetUpdatesAttributeName("value");
        b.AddAttribute(48, Scope);
        b.CloseElement();
        b.AddMarkupContent(49, "\r\n\r\n            ");

        // Data i godziny
        b.OpenElement(50, "div");
        b.AddAttribute(51, "class", "ecd-row");
        b.AddAttribute(52, Scope);

        b.OpenElement(53, "div");
        b.AddAttribute(54, "class", "ecd-f ecd-date");
        b.AddAttribute(55, Scope);
        b.AddMarkupContent(56, "<label class=\"ecd-label\" for=\"ecd-day\" b-764v2tu7ng>Data</label>\r\n                    ");
        b.OpenComponent<VDateTime>(57);
        b.AddComponentParameter(58, "Mode", "date");
        b.AddComponentParameter(59, "Clearable", false);
        b.AddComponentParameter(60, "AriaLabel", "Dzień");
        // The picker gets the date as yyyy-MM-dd. Text that DateTime.TryParse cannot read is
        // ignored and keeps the old date.
        b.AddComponentParameter(61, "Value", _date.ToString("yyyy-MM-dd"));
        b.AddComponentParameter(62, "OnChange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) =>
        {
            if (DateTime.TryParse(e.Value?.ToString(), out var g)) _date = g;
        }));
        b.CloseComponent();
        b.CloseElement();
        b.AddMarkupContent(63, "\r\n                ");

        b.OpenElement(64, "div");
        b.AddAttribute(65, "class", "ecd-f");
        b.AddAttribute(66, Scope);
        b.AddMarkupContent(67, "<label class=\"ecd-label\" for=\"ecd-s\" b-764v2tu7ng>Od</label>\r\n                    ");
        b.OpenComponent<VDateTime>(68);
        b.AddComponentParameter(69, "Mode", "time");
        b.AddComponentParameter(70, "Clearable", false);
        b.AddComponentParameter(71, "AriaLabel", "Początek");
        b.AddComponentParameter(72, "Value", _start.ToString("HH:mm"));
        // Moving the start also moves the end through SetStart; the end picker below sets only the
        // end.
        b.AddComponentParameter(73, "OnChange", EventCallback.Factory.Create<ChangeEventArgs>(this, SetStart));
        b.CloseComponent();
        b.CloseElement();
        b.AddMarkupContent(74, "\r\n                ");

        b.OpenElement(75, "div");
        b.AddAttribute(76, "class", "ecd-f");
        b.AddAttribute(77, Scope);
        b.AddMarkupContent(78, "<label class=\"ecd-label\" for=\"ecd-e\" b-764v2tu7ng>Do</label>\r\n                    ");
        b.OpenComponent<VDateTime>(79);
        b.AddComponentParameter(80, "Mode", "time");
        b.AddComponentParameter(81, "Clearable", false);
        b.AddComponentParameter(82, "AlignRight", true);
        b.AddComponentParameter(83, "AriaLabel", "Koniec");
        b.AddComponentParameter(84, "Value", _end.ToString("HH:mm"));
        b.AddComponentParameter(85, "OnChange", EventCallback.Factory.Create<ChangeEventArgs>(this, SetEnd));
        b.CloseComponent();
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(86, "\r\n\r\n            ");

        // Miejsce
        b.AddMarkupContent(87, "<label class=\"ecd-label\" for=\"ecd-l\" b-764v2tu7ng>Miejsce lub link do spotkania Teams <span class=\"ecd-opt\" b-764v2tu7ng>(opcjonalnie)</span></label>\r\n            ");
        b.OpenElement(88, "input");
        b.AddAttribute(89, "id", "ecd-l");
        b.AddAttribute(90, "class", "v-input ecd-in");
        b.AddAttribute(91, "maxlength", "500");
        b.AddAttribute(92, "placeholder", "Sala 2.14 lub https://teams.microsoft.com/…");
        b.AddAttribute(93, "value", BindConverter.FormatValue(_loc));
        b.AddAttribute(94, "oninput", EventCallback.Factory.CreateBinder(this, (string? v) => _loc = v!, _loc));
        b.SetUpdatesAttributeName("value");
        b.AddAttribute(95, Scope);
        b.CloseElement();
        b.AddMarkupContent(96, "\r\n\r\n            ");

        // Przypomnienie
        b.AddMarkupContent(97, "<div class=\"ecd-label\" b-764v2tu7ng>Przypomnienie</div>\r\n            ");
        b.OpenElement(98, "div");
        b.AddAttribute(99, "class", "ecd-chips");
        b.AddAttribute(100, "role", "radiogroup");
        b.AddAttribute(101, "aria-label", "Przypomnienie");
        b.AddAttribute(102, Scope);
        // Each lambda captures its own min, so a click sets that chip's reminder value.
        foreach (var (min, label) in Reminders)
        {
            b.OpenElement(103, "button");
            b.AddAttribute(104, "type", "button");
            b.AddAttribute(105, "class", "v-chip " + (_reminder == min ? "active" : ""));
            b.AddAttribute(106, "role", "radio");
            b.AddAttribute(107, "aria-checked", _reminder == min);
            b.AddAttribute(108, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _reminder = min));
            b.AddAttribute(109, Scope);
            b.AddContent(110, label);
            b.CloseElement();
        }
        b.CloseElement();

        // Hidden for accounts that cannot reach Outlook; _outlook keeps its value but is not sent
        // in that case.
        if (CanOutlook)
        {
            b.OpenElement(111, "label");
            b.AddAttribute(112, "class", "ecd-outlook");
            b.AddAttribute(113, Scope);
            b.OpenElement(114, "input");
            b.AddAttribute(115, "type", "checkbox");
            b.AddAttribute(116, "checked", BindConverter.FormatValue(_outlook));
            b.AddAttribute(117, "onchange", EventCallback.Factory.CreateBinder(this, (bool v) => _outlook = v, _outlook));
            b.SetUpdatesAttributeName("checked");
            b.AddAttribute(118, Scope);
            b.CloseElement();
            b.AddContent(119, " Dodaj do mojego kalendarza Outlook");
            b.CloseElement();
        }

        var error = Error;
        // Validation text appears only after a submit attempt, so an empty form does not open with
        // an error.
        if (error is not null && _touched)
        {
            b.OpenElement(120, "div");
            b.AddAttribute(121, "class", "ecd-err");
            b.AddAttribute(122, "role", "alert");
            b.AddAttribute(123, Scope);
            b.AddContent(124, error);
            b.CloseElement();
        }

        if (_serverError is not null)
        {
            b.OpenElement(125, "div");
            b.AddAttribute(126, "class", "ecd-err");
            b.AddAttribute(127, "role", "alert");
            b.AddAttribute(128, Scope);
            b.AddContent(129, _serverError);
            b.CloseElement();
        }
        b.CloseElement();
        b.AddMarkupContent(130, "\r\n        ");

        // Stopka
        b.OpenElement(131, "div");
        b.AddAttribute(132, "class", "ecd-foot");
        b.AddAttribute(133, Scope);
        b.OpenElement(134, "button");
        b.AddAttribute(135, "class", "v-btn v-btn-ghost");
        b.AddAttribute(136, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        b.AddAttribute(137, Scope);
        b.AddContent(138, "Anuluj");
        b.CloseElement();
        b.AddMarkupContent(139, "\r\n            ");
        b.OpenElement(140, "button");
        b.AddAttribute(141, "class", "v-btn v-btn-primary");
        // && binds tighter than ||. Before the first attempt an invalid form stays clickable, so
        // the click can reveal the error. After that, the button stays disabled until the input is
        // fixed.
        b.AddAttribute(142, "disabled", _busy || Error is not null && _touched);
        b.AddAttribute(143, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Create));
        b.AddAttribute(144, Scope);
        b.OpenComponent<Icon>(145);
        b.AddComponentParameter(146, "Name", "send");
        b.AddComponentParameter(147, "Size", 16);
        b.CloseComponent();
        b.AddContent(148, " ");
        // The label switches while the request runs, matching the disabled state.
        b.AddContent(149, _busy ? "Wysyłanie…" : "Wyślij zaproszenie");
        b.CloseElement();
        b.CloseElement();

        b.CloseElement();
        b.CloseElement();
    }
}
