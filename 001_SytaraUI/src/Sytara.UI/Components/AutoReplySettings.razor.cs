/*
 * Renders an editor for the auto-reply settings, building the render tree by hand in C#. The
 * settings object is loaded once from the chat service and then edited in place. Each input
 * handler changes a field on that object and then calls Dirty, which turns on the Save button.
 * Save sends the same object to SaveAutoReplyAsync and treats a non-null returned string as an
 * error message. The helpers Open, SectionLabel, AddIcon and AddAvatar use fixed offsets from the
 * sequence number they are given, so callers space their numbers apart to keep them from clashing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Sytara.Shared;
using Sytara.UI.Services;

namespace Sytara.UI.Components;

public class AutoReplySettings : ComponentBase
{
    /// <summary>
    /// Chat prefers the cascaded service when one is supplied and otherwise falls back to the
    /// injected one. It is looked up again on every access.
    /// </summary>
    [CascadingParameter(Name = "AccountService")] public IChatService? AccountService { get; set; }
    [Inject] private IChatService RootChat { get; set; } = null!;
    private IChatService Chat => AccountService ?? RootChat;

    [Parameter] public EventCallback OnBack { get; set; }

    /// <summary>
    /// Null until loading finishes, and it stays null if the service returns no settings. The
    /// render methods receive it as a parameter only after that null check.
    /// </summary>
    private Sytara.Shared.AutoReplySettings? _s;
    /// <summary>
    /// _error holds the result of the last save attempt. _loadError is set only when loading
    /// returned null.
    /// </summary>
    private string? _error, _loadError;
    /// <summary>
    /// _busy is true while a save is awaited. _dirty is true after any edit since the last
    /// successful save. _saved marks a successful save and is shown only while nothing has changed
    /// since.
    /// </summary>
    private bool _busy, _dirty, _saved;
    /// <summary>
    /// Search text for the people list. It is not part of the settings, so typing here never marks
    /// the form dirty.
    /// </summary>
    private string _q = "";

    /// <summary>
    /// Added by Open as a valueless attribute on every element it opens. Child components rendered
    /// with OpenComponent do not receive it.
    /// </summary>
    const string Scope = "b-jdlrgprefx";

    /// <summary>
    /// Each entry is the enum value, its title and its hint. The order of the array is the order in
    /// which the radio buttons are shown.
    /// </summary>
    static readonly (AutoReplySchedule v, string t, string s)[] Schedules =
    {
        (AutoReplySchedule.Always,    "Zawsze", "Dopóki jest włączona"),
        (AutoReplySchedule.OutOfHours,"Poza godzinami pracy", "Według Twojego grafiku czasu pracy"),
        (AutoReplySchedule.Period,    "W wybranym okresie", "Np. urlop lub delegacja"),
    };
    static readonly (AutoReplyAudience v, string t)[] Audiences =
    {
        (AutoReplyAudience.Everyone, "Wszyscy"),
        (AutoReplyAudience.ExcludeSelected, "Wszyscy oprócz…"),
        (AutoReplyAudience.OnlySelected, "Tylko…"),
    };
    /// <summary>
    /// Hours offered as chips. A stored CooldownHours value not in this list leaves every chip
    /// inactive.
    /// </summary>
    static readonly int[] CooldownOptions = { 1, 4, 12, 24 };

    /// <summary>
    /// Runs once. Until the await completes, _s is null, so the body shows the loading text.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        _s = await Chat.GetAutoReplyAsync();
        if (_s is null) _loadError = "Ustawienia autoodpowiedzi są dostępne po połączeniu z serwerem.";
    }

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        Open(b, 0, "section", "ar v-slide-in");
        Open(b, 10, "header", "v-panel-header");
        Open(b, 20, "button", "v-icon-btn");
        b.AddAttribute(23, "title", "Wstecz");
        b.AddAttribute(24, "aria-label", "Wstecz");
        b.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnBack));
        AddIcon(b, 26, "back", 22);
        b.CloseElement();
        Open(b, 30, "h2");
        b.AddContent(33, "Autoodpowiedź");
        b.CloseElement();
        b.CloseElement();

        Open(b, 40, "div", "ar-body v-scroll");
        if (_s is null)
        {
            Open(b, 50, "div", "ar-empty");
            b.AddContent(53, _loadError ?? "Wczytywanie…");
            b.CloseElement();
        }
        else
        {
            RenderSwitch(b, _s);
            // When the switch is off, the sections below are still rendered and editable. Only the
            // extra "off" class differs.
            Open(b, 200, "div", "ar-dim " + (_s.Enabled ? "" : "off"));
            RenderText(b, _s);
            RenderSchedule(b, _s);
            RenderAudience(b, _s);
            RenderCooldown(b, _s);
            b.CloseElement();
            RenderSave(b);
        }
        b.CloseElement();
        b.CloseElement();
    }

    void RenderSwitch(RenderTreeBuilder b, Sytara.Shared.AutoReplySettings s)
    {
        Open(b, 100, "div", "v-card ar-group");
        Open(b, 110, "label", "ar-row");
        Open(b, 120, "span", "ar-tile");
        AddIcon(b, 123, "reply", 18);
        b.CloseElement();
        Open(b, 130, "span", "ar-txt");
        b.AddContent(133, "Wysyłaj odpowiedź automatyczną");
        Open(b, 140, "small");
        b.AddContent(143, s.Enabled ? StatusText : "Wyłączona");
        b.CloseElement();
        b.CloseElement();
        Open(b, 150, "input", "ar-switch");
        b.AddAttribute(153, "type", "checkbox");
        b.AddAttribute(154, "checked", s.Enabled);
        // Only a boolean true counts as checked; any other event value disables the reply.
        b.AddAttribute(155, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => { s.Enabled = e.Value is true; Dirty(); }));
        b.AddAttribute(156, "aria-label", "Włącz autoodpowiedź");
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
    }

    void RenderText(RenderTreeBuilder b, Sytara.Shared.AutoReplySettings s)
    {
        SectionLabel(b, 210, "Treść");
        Open(b, 220, "div", "v-card ar-pad");
        Open(b, 230, "textarea", "v-input ar-ta");
        b.AddAttribute(233, "rows", "4");
        b.AddAttribute(234, "maxlength", "2000");
        b.AddAttribute(235, "aria-label", "Treść odpowiedzi automatycznej");
        b.AddAttribute(236, "value", s.Text);
        // CreateBinder is given the current text as its starting value. The
        // SetUpdatesAttributeName call that follows tells the renderer this handler owns the
        // "value" attribute, so text the user types is not overwritten on re-render.
        b.AddAttribute(237, "oninput", EventCallback.Factory.CreateBinder(this, v => { s.Text = v ?? ""; Dirty(); }, s.Text));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();

        Open(b, 240, "div", "ar-vars");
        Open(b, 250, "span");
        b.AddContent(253, "Wstaw:");
        b.CloseElement();
        TokenChip(b, 260, "{imie}");
        TokenChip(b, 270, "{data_powrotu}");
        Open(b, 280, "span", "ar-count");
        // Shows the raw character count of the template, not the length of the preview with tokens
        // filled in.
        b.AddContent(283, s.Text.Length);
        b.AddContent(284, "/2000");
        b.CloseElement();
        b.CloseElement();

        Open(b, 290, "div", "ar-preview");
        Open(b, 300, "small");
        b.AddContent(303, "Podgląd");
        b.CloseElement();
        b.AddContent(310, Preview);
        b.CloseElement();
        b.CloseElement();
    }

    /// <summary>
    /// Uses seq through seq+4: Open takes seq to seq+2, then the click handler and the label
    /// follow.
    /// </summary>
    void TokenChip(RenderTreeBuilder b, int seq, string token)
    {
        Open(b, seq, "button", "v-chip");
        b.AddAttribute(seq + 3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Insert(token)));
        b.AddContent(seq + 4, token);
        b.CloseElement();
    }

    void RenderSchedule(RenderTreeBuilder b, Sytara.Shared.AutoReplySettings s)
    {
        SectionLabel(b, 400, "Kiedy");
        Open(b, 410, "div", "v-card ar-pad");
        // Both radio inputs share the name "ar-sch", so the browser treats them as one group.
        // Which one is checked is worked out again from s.Schedule on every render.
        foreach (var (value, title, hint) in Schedules)
        {
            Open(b, 420, "label", "ar-radio");
            Open(b, 430, "input");
            b.AddAttribute(433, "type", "radio");
            b.AddAttribute(434, "name", "ar-sch");
            b.AddAttribute(435, "checked", s.Schedule == value);
            // value comes from the deconstruction inside each loop pass, so each handler sets its
            // own option.
            b.AddAttribute(436, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => { s.Schedule = value; Dirty(); }));
            b.CloseElement();
            Open(b, 440, "span");
            b.AddContent(443, title);
            Open(b, 450, "small");
            b.AddContent(453, hint);
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
        }
        // The warning also appears when there is no current user or no work schedule, not only
        // when the schedule is turned off.
        if (s.Schedule == AutoReplySchedule.OutOfHours && Chat.CurrentUser?.WorkSchedule?.Enabled != true)
        {
            Open(b, 460, "div", "ar-warn");
            AddIcon(b, 463, "info", 14);
            b.AddContent(466, " Najpierw włącz grafik w sekcji „Czas pracy”.");
            b.CloseElement();
        }
        if (s.Schedule == AutoReplySchedule.Period)
        {
            Open(b, 470, "div", "ar-period");
            // Values are shown through Local and written back through Parse. The two fields use
            // sequence bases 20 apart because DateField uses offsets up to seq+12.
            DateField(b, 480, "Od", false, Local(s.From), v => s.From = v);
            DateField(b, 500, "Do", true, Local(s.Until), v => s.Until = v);
            b.CloseElement();
        }
        b.CloseElement();
    }

    void DateField(RenderTreeBuilder b, int seq, string label, bool alignRight, string value, Action<DateTimeOffset?> set)
    {
        Open(b, seq, "label");
        Open(b, seq + 3, "span");
        b.AddContent(seq + 6, label);
        b.CloseElement();
        b.OpenComponent<VDateTime>(seq + 7);
        b.AddComponentParameter(seq + 8, "Mode", "datetime-local");
        // AlignRight is passed only when it is true, so in every other case the component keeps
        // its default.
        if (alignRight) b.AddComponentParameter(seq + 9, "AlignRight", true);
        b.AddComponentParameter(seq + 10, "AriaLabel", label);
        b.AddComponentParameter(seq + 11, "Value", value);
        // If the text cannot be parsed, null is stored, which clears that end of the period.
        b.AddComponentParameter(seq + 12, "OnChange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => { set(Parse(e.Value)); Dirty(); }));
        b.CloseComponent();
        b.CloseElement();
    }

    void RenderAudience(RenderTreeBuilder b, Sytara.Shared.AutoReplySettings s)
    {
        SectionLabel(b, 600, "Do kogo");
        Open(b, 610, "div", "v-card ar-pad");
        foreach (var (value, title) in Audiences)
        {
            Open(b, 620, "label", "ar-radio");
            Open(b, 630, "input");
            b.AddAttribute(633, "type", "radio");
            b.AddAttribute(634, "name", "ar-aud");
            b.AddAttribute(635, "checked", s.Audience == value);
            b.AddAttribute(636, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => { s.Audience = value; Dirty(); }));
            b.CloseElement();
            Open(b, 640, "span");
            b.AddContent(643, title);
            b.CloseElement();
            b.CloseElement();
        }
        // The list of chosen people is kept when switching back to Everyone; it is only hidden.
        if (s.Audience != AutoReplyAudience.Everyone) RenderPeople(b, s);
        b.CloseElement();
    }

    void RenderPeople(RenderTreeBuilder b, Sytara.Shared.AutoReplySettings s)
    {
        Open(b, 700, "div", "ar-people");
        Open(b, 710, "div", "ar-picked");
        // Ids that GetUser cannot resolve are dropped by OfType and so never appear as pills. They
        // stay in UserIds, though, and the Count check below still counts them.
        foreach (var u in s.UserIds.Select(id => Chat.GetUser(id)).OfType<SytaraUser>())
        {
            Open(b, 720, "span", "ar-pill");
            AddAvatar(b, 723, u, 20);
            b.AddContent(726, " ");
            b.AddContent(727, u.DisplayName);
            Open(b, 730, "button");
            b.AddAttribute(733, "title", "Usuń");
            b.AddAttribute(734, "aria-label", "Usuń " + u.DisplayName);
            b.AddAttribute(735, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Toggle(u.Id)));
            AddIcon(b, 736, "close", 12);
            b.CloseElement();
            b.CloseElement();
        }
        if (s.UserIds.Count == 0)
        {
            Open(b, 740, "small", "ar-muted");
            b.AddContent(743, "Nikogo nie wybrano");
            b.CloseElement();
        }
        b.CloseElement();

        Open(b, 750, "input", "v-input");
        b.AddAttribute(753, "placeholder", "Szukaj osoby…");
        b.AddAttribute(754, "aria-label", "Szukaj osoby");
        b.AddAttribute(755, "value", _q);
        b.AddAttribute(756, "oninput", EventCallback.Factory.CreateBinder(this, v => _q = v ?? "", _q));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();

        Open(b, 760, "div", "ar-plist");
        // Checking a person here and removing the matching pill above both go through Toggle, so
        // the two views stay in step.
        foreach (var u in People)
        {
            Open(b, 770, "label", "ar-person");
            Open(b, 780, "input");
            b.AddAttribute(783, "type", "checkbox");
            b.AddAttribute(784, "checked", s.UserIds.Contains(u.Id));
            b.AddAttribute(785, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => Toggle(u.Id)));
            b.CloseElement();
            AddAvatar(b, 790, u, 28);
            Open(b, 800, "span");
            b.AddContent(803, u.DisplayName);
            Open(b, 810, "small");
            // Shows the job title, or the department when there is no job title.
            b.AddContent(813, u.JobTitle ?? u.Department);
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
        }
        b.CloseElement();
        b.CloseElement();
    }

    void RenderCooldown(RenderTreeBuilder b, Sytara.Shared.AutoReplySettings s)
    {
        SectionLabel(b, 900, "Nie wysyłaj ponownie do tej samej osoby przez");
        Open(b, 910, "div", "v-card ar-pad ar-chips");
        foreach (var h in CooldownOptions)
        {
            Open(b, 920, "button", "v-chip " + (s.CooldownHours == h ? "active" : ""));
            // h is a fresh variable in each foreach pass, so each chip sets its own number of
            // hours.
            b.AddAttribute(923, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { s.CooldownHours = h; Dirty(); }));
            b.AddContent(924, h);
            b.AddContent(925, " godz.");
            b.CloseElement();
        }
        b.CloseElement();
        Open(b, 930, "p", "ar-note");
        b.AddContent(933, "W czatach grupowych odpowiedź wysyłana jest tylko wtedy, gdy ktoś oznaczy Cię wprost (@Imię) – nie przy @wszyscy.");
        b.CloseElement();
    }

    void RenderSave(RenderTreeBuilder b)
    {
        if (_error is not null)
        {
            Open(b, 1000, "div", "ar-err");
            b.AddAttribute(1003, "role", "alert");
            b.AddContent(1004, _error);
            b.CloseElement();
        }
        Open(b, 1010, "div", "ar-save");
        // Dirty clears _saved, so the confirmation disappears on the next edit.
        if (_saved && !_dirty)
        {
            Open(b, 1020, "span", "ar-ok");
            AddIcon(b, 1023, "check", 16);
            b.AddContent(1026, " Zapisano");
            b.CloseElement();
        }
        Open(b, 1030, "button", "v-btn v-btn-mint");
        // Disabled while a save is running or when nothing has changed since loading or since the
        // last successful save.
        b.AddAttribute(1033, "disabled", _busy || !_dirty);
        b.AddAttribute(1034, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Save));
        b.AddContent(1035, _busy ? "Zapisywanie…" : "Zapisz");
        b.CloseElement();
        b.CloseElement();
    }

    /// <summary>
    /// Uses seq for the element, seq+1 for the class (skipped when cls is null) and seq+2 for the
    /// Scope attribute. Callers therefore start their own attributes or content at seq+3.
    /// </summary>
    static void Open(RenderTreeBuilder b, int seq, string tag, string? cls = null)
    {
        b.OpenElement(seq, tag);
        if (cls is not null) b.AddAttribute(seq + 1, "class", cls);
        b.AddAttribute(seq + 2, Scope);
    }
    static void SectionLabel(RenderTreeBuilder b, int seq, string text)
    {
        Open(b, seq, "div", "v-section-label");
        b.AddContent(seq + 3, text);
        b.CloseElement();
    }
    static void AddIcon(RenderTreeBuilder b, int seq, string name, int size)
    {
        b.OpenComponent<Icon>(seq);
        b.AddComponentParameter(seq + 1, "Name", name);
        b.AddComponentParameter(seq + 2, "Size", size);
        b.CloseComponent();
    }
    static void AddAvatar(RenderTreeBuilder b, int seq, SytaraUser user, int size)
    {
        b.OpenComponent<Avatar>(seq);
        b.AddComponentParameter(seq + 1, "User", user);
        b.AddComponentParameter(seq + 2, "Size", size);
        b.CloseComponent();
    }

    /// <summary>
    /// Called after every settings edit. It also clears any stale save error.
    /// </summary>
    void Dirty() { _dirty = true; _saved = false; _error = null; }
    void Insert(string token)
    {
        if (_s is null) return;
        // Puts a space before the token only if the text is not empty and does not already end in
        // whitespace. For example, "Jestem" becomes "Jestem {imie}", "Hi " becomes "Hi {imie}",
        // and empty text becomes just "{imie}".
        _s.Text = (_s.Text.Length > 0 && !char.IsWhiteSpace(_s.Text[^1]) ? _s.Text + " " : _s.Text) + token;
        Dirty();
    }
    void Toggle(string id)
    {
        if (_s is null) return;
        // Remove returns false when the id is absent, and only then is the id added. This makes
        // one call a toggle.
        if (!_s.UserIds.Remove(id)) _s.UserIds.Add(id);
        Dirty();
    }
    /// <summary>
    /// Lists active users other than the current user, filtered by a case-insensitive match of the
    /// trimmed query against DisplayName, sorted by name and capped at 40. A query that is only
    /// whitespace applies no filter.
    /// </summary>
    IEnumerable<SytaraUser> People => Chat.Users
        .Where(u => u.IsActive && u.Id != Chat.CurrentUser?.Id)
        .Where(u => string.IsNullOrWhiteSpace(_q) || u.DisplayName.Contains(_q.Trim(), StringComparison.CurrentCultureIgnoreCase))
        .OrderBy(u => u.DisplayName).Take(40);

    /// <summary>
    /// Called only from RenderSwitch, after _s has been checked. The Period case with both ends set
    /// shows them in local time as "dd.MM HH:mm". Period with either end missing falls through to
    /// the plain enabled text.
    /// </summary>
    string StatusText => _s!.Schedule switch
    {
        AutoReplySchedule.OutOfHours => "Włączona poza godzinami pracy",
        AutoReplySchedule.Period when _s.From is { } f && _s.Until is { } u => $"Włączona {f.ToLocalTime():dd.MM HH:mm} – {u.ToLocalTime():dd.MM HH:mm}",
        _ => "Włączona",
    };
    string Preview
    {
        get
        {
            // Uses the first word of the first listed user who is not the current user, or the
            // built-in fallback name when there is no such user.
            var name = (Chat.Users.FirstOrDefault(u => u.Id != Chat.CurrentUser?.Id)?.DisplayName ?? "Anna").Split(' ')[0];
            // The return text is the formatted local Until time only for Period with Until set.
            // OutOfHours gets a fixed phrase, and every other case, including Period without
            // Until, gets the last phrase.
            var back = _s!.Schedule == AutoReplySchedule.Period && _s.Until is { } u ? u.ToLocalTime().ToString("d.MM.yyyy, HH:mm")
                     : _s.Schedule == AutoReplySchedule.OutOfHours ? "jutro o 8:00" : "wkrótce";
            // Matching ignores case, so "{IMIE}" is filled in as well.
            return _s.Text.Replace("{imie}", name, StringComparison.OrdinalIgnoreCase)
                          .Replace("{data_powrotu}", back, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Produces the "yyyy-MM-ddTHH:mm" form in local time, or an empty string for null.
    /// </summary>
    static string Local(DateTimeOffset? d) => d is { } v ? v.ToLocalTime().ToString("yyyy-MM-ddTHH:mm") : "";
    /// <summary>
    /// Parses the value's text with DateTime.TryParse and attaches the local zone's offset in
    /// effect at that moment. A null value or a failed parse gives null.
    /// </summary>
    static DateTimeOffset? Parse(object? v) => DateTime.TryParse(v?.ToString(), out var d)
        ? new DateTimeOffset(d, TimeZoneInfo.Local.GetUtcOffset(d)) : null;

    async Task Save()
    {
        if (_s is null) return;
        // Setting _busy before the await lets the render during the save show the saving label and
        // the disabled button.
        _busy = true; _error = null;
        // A null result means success. Any string is shown as the error.
        _error = await Chat.SaveAutoReplyAsync(_s);
        _busy = false;
        // On failure _dirty stays true, so the user can try Save again without making another
        // edit.
        if (_error is null) { _dirty = false; _saved = true; }
    }
}
