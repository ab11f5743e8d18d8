/*
 * Shows an onboarding gate for the signed-in user, driven by a MyOrgStatus fetched from the chat
 * service. For a Pending account it renders either a one-line banner (Compact and not expanded) or
 * a blocking full-screen wait card. For any other status it renders a modal only while the status
 * lists missing fields and the user has not clicked "Później"; otherwise nothing. Both screens
 * embed the same form: its four text fields are copied from the status and submitted through
 * CompleteProfileAsync. On init the component subscribes to the service's Changed event, reloads
 * when the current user id differs from the one loaded, re-polls a Pending status at most every
 * five seconds, and unsubscribes in Dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Sytara.Shared.Contracts;
using Sytara.UI.Services;

namespace Sytara.UI.Components;

/// <summary>Dialog/baner uzupełnienia profilu. Dwa tryby:
///  • Pending (konto czeka na akceptację admina) – duży BLOKUJĄCY ekran:
///    „dziękujemy za rejestrację, czeka na akceptację" + możliwość uzupełnienia
///    danych (dowolnych). Nie da się wejść do appki przed akceptacją.
///    W zredukowanym oknie (Compact) zwinięty do kompaktowej linii u góry.
///  • Active z brakującymi polami – dialog „Uzupełnij swoje dane" z polami
///    jako POLA EDYCJI. Można go odłożyć („Później") – wtedy znika.</summary>
public class ProfileCompletionDialog : ComponentBase, IDisposable
{
    /// <summary>
    /// Valueless attribute added to every element and written by hand into each raw markup string;
    /// any new element or markup string should carry it the same way as the existing ones.
    /// </summary>
    private const string Scope = "b-xld9aeguck";

    /// <summary>Usługa czatu podana z zewnątrz; domyślnie wstrzyknięta.</summary>
    [Parameter]
    public IChatService Service { get; set; }

    /// <summary>Baner w zredukowanym oknie: zwiń do kompaktowej linii.</summary>
    [Parameter]
    public bool Compact { get; set; }

    /// <summary>Nazwa organizacji użytkownika (do komunikatu w wąskim banerze).</summary>
    [Parameter]
    public string OrgName { get; set; }

    /// <summary>
    /// Used only when the Service parameter is null, through Svc.
    /// </summary>
    [Inject]
    private IChatService Chat { get; set; }

    /// <summary>
    /// Matters only for a Pending account in Compact mode: true shows the full wait card instead of
    /// the banner. "Szczegóły" sets it and "Zamknij" clears it.
    /// </summary>
    private bool _expanded;

    /// <summary>
    /// The parameter takes precedence over the injected service, and every service call in this
    /// class goes through this property.
    /// </summary>
    private IChatService Svc
    {
        get => Service ?? Chat;
    }

    /// <summary>
    /// Stays null until a fetch succeeds. Only Refresh and Save replace it, and EnsureLoaded resets
    /// it to null when no user is signed in; while it is null nothing is rendered.
    /// </summary>
    private MyOrgStatus _status;
    /// <summary>
    /// Id of the user whose status was loaded. Null means "load again on the next Changed event".
    /// </summary>
    private string _loadedFor;
    /// <summary>
    /// Shown under the form after a failed save; Save clears it and _saved before each attempt.
    /// </summary>
    private string _error;
    private string _saved;
    /// <summary>
    /// True while a service call is in flight; it disables the save and status-check buttons.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Hides the missing-data modal. It is reset only when a different user is loaded, so for the
    /// same user the modal stays hidden until the component is recreated.
    /// </summary>
    private bool _dismissed;
    /// <summary>
    /// Starts at DateTime.MinValue, so the first throttled check in OnChanged always passes.
    /// </summary>
    private DateTime _lastRefresh;

    /// <summary>
    /// Local copies edited by the inputs; they start empty and Fill loads them from the status.
    /// </summary>
    private string _name = "";
    private string _job = "";
    private string _dept = "";
    private string _email = "";

    // Imię z pełnego imienia (do „Dziękujemy za rejestrację, X").
    private string FirstName => (_status?.DisplayName ?? "")
        .Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";

    /// <summary>
    /// The trimmed name needs at least 3 characters and an inner space ("Jan Kowalski" passes,
    /// "Jan" fails). Job title and department need at least 2 characters each, and e-mail is not
    /// checked. This applies whichever fields are reported missing.
    /// </summary>
    private bool Valid => _name.Trim().Length >= 3 && _name.Trim().Contains(' ')
        && _job.Trim().Length >= 2 && _dept.Trim().Length >= 2;

    /// <summary>
    /// False when no status is loaded. The keys passed by the form are "displayName", "jobTitle"
    /// and "department".
    /// </summary>
    private bool Missing(string f) => _status?.MissingFields.Contains(f) == true;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var pending = _status is not null && _status.Status == AccountStatus.Pending;

        // Compact banner: shown only for Pending while not expanded, and it returns before any
        // other branch.
        if (pending && Compact && !_expanded)
        {
            // Kompaktowa linia: organizacja, status, rozwinięcie i ponowne sprawdzenie.
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "pcd-banner");
            builder.AddAttribute(2, "role", "status");
            builder.AddAttribute(3, Scope);
            builder.OpenComponent<Icon>(4);
            builder.AddComponentParameter(5, "Name", "lock");
            builder.AddComponentParameter(6, "Size", 18);
            builder.CloseComponent();
            builder.AddMarkupContent(7, "\n");
            builder.OpenElement(8, "span");
            builder.AddAttribute(9, Scope);
            builder.OpenElement(10, "b");
            builder.AddAttribute(11, Scope);
            // Falls back to a fixed label when no organization name is given.
            builder.AddContent(12, OrgName ?? "Organizacja");
            builder.AddContent(13, ":");
            builder.CloseElement();
            builder.AddMarkupContent(14, " konto oczekuje na akceptację administratora.");
            builder.CloseElement();
            builder.AddMarkupContent(15, "\n");
            builder.OpenElement(16, "button");
            builder.AddAttribute(17, "class", "v-btn v-btn-ghost pcd-bbtn");
            // Setting the flag inside an event callback triggers a re-render, which then takes the
            // full wait-card branch below.
            builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _expanded = true; }));
            builder.AddAttribute(19, Scope);
            builder.AddMarkupContent(20, "Szczegóły");
            builder.CloseElement();
            builder.AddMarkupContent(21, "\n");
            builder.OpenElement(22, "button");
            builder.AddAttribute(23, "class", "v-btn v-btn-ghost pcd-bbtn");
            builder.AddAttribute(24, "disabled", _busy);
            builder.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Refresh));
            builder.AddAttribute(26, Scope);
            builder.AddMarkupContent(27, "Sprawdź");
            builder.CloseElement();
            builder.CloseElement();
            return;
        }

        // Reached for Pending when the window is not compact, or when the compact banner was
        // expanded.
        if (pending)
        {
            // Blokujący ekran oczekiwania na akceptację.
            builder.OpenElement(28, "div");
            builder.AddAttribute(29, "class", "pcd-wait");
            builder.AddAttribute(30, "role", "dialog");
            builder.AddAttribute(31, "aria-modal", "true");
            builder.AddAttribute(32, "aria-labelledby", "pcd-wait-h");
            builder.AddAttribute(33, Scope);
            builder.OpenElement(34, "div");
            builder.AddAttribute(35, "class", "v-card pcd-card");
            builder.AddAttribute(36, Scope);
            builder.OpenElement(37, "div");
            builder.AddAttribute(38, "class", "pcd-ic wait");
            builder.AddAttribute(39, Scope);
            builder.OpenComponent<Icon>(40);
            builder.AddComponentParameter(41, "Name", "lock");
            builder.AddComponentParameter(42, "Size", 26);
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(43, "\n");
            // Raw markup skips AddAttribute, so Scope is interpolated into the tag text directly.
            builder.AddMarkupContent(44, $"<h2 id=\"pcd-wait-h\" {Scope}>Konto oczekuje na akceptację</h2>\n");
            builder.OpenElement(45, "p");
            builder.AddAttribute(46, "class", "pcd-lead");
            builder.AddAttribute(47, Scope);
            builder.AddMarkupContent(48, "Dziękujemy za rejestrację, ");
            // The user's first name goes through AddContent, so it is text-encoded; the markup
            // strings around it hold only fixed text.
            builder.AddContent(49, FirstName);
            builder.AddMarkupContent(50, "! Administrator organizacji sprawdzi Twoje dane i aktywuje konto.\n"
                + "Do tego czasu nie możesz jeszcze pisać – otrzymasz dostęp do czatów i grup zaraz po akceptacji.");
            builder.CloseElement();
            builder.AddMarkupContent(51, "\n");
            builder.AddContent(52, Form("Zapisz zmiany"));
            builder.AddMarkupContent(53, "\n");
            builder.OpenElement(54, "div");
            builder.AddAttribute(55, "class", "pcd-foot");
            builder.AddAttribute(56, Scope);
            builder.OpenElement(57, "button");
            builder.AddAttribute(58, "class", "v-btn v-btn-ghost");
            builder.AddAttribute(59, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SignOut));
            builder.AddAttribute(60, Scope);
            builder.AddContent(61, "Wyloguj");
            builder.CloseElement();
            builder.AddMarkupContent(62, "\n");
            builder.OpenElement(63, "button");
            builder.AddAttribute(64, "class", "v-btn v-btn-ghost");
            builder.AddAttribute(65, "disabled", _busy);
            builder.AddAttribute(66, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Refresh));
            builder.AddAttribute(67, Scope);
            builder.AddMarkupContent(68, "Sprawdź status");
            builder.CloseElement();
            // Only in Compact mode is there a banner to return to, so "Zamknij" collapses back to
            // it.
            if (Compact)
            {
                builder.OpenElement(69, "button");
                builder.AddAttribute(70, "class", "v-btn v-btn-ghost");
                builder.AddAttribute(71, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _expanded = false; }));
                builder.AddAttribute(72, Scope);
                builder.AddContent(73, "Zamknij");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            return;
        }

        // Covers every non-Pending status, not only Active; with a null status or an empty list
        // nothing is rendered.
        var missing = _status?.MissingFields;
        if (missing is not null && missing.Count > 0 && !_dismissed)
        {
            // Dialog uzupełnienia brakujących danych (można odłożyć).
            builder.OpenElement(74, "div");
            builder.AddAttribute(75, "class", "v-modal-backdrop");
            builder.AddAttribute(76, Scope);
            builder.OpenElement(77, "div");
            builder.AddAttribute(78, "class", "v-modal pcd-card");
            builder.AddAttribute(79, "role", "dialog");
            builder.AddAttribute(80, "aria-modal", "true");
            builder.AddAttribute(81, "aria-labelledby", "pcd-h");
            builder.AddAttribute(82, Scope);
            builder.OpenElement(83, "div");
            builder.AddAttribute(84, "class", "pcd-ic");
            builder.AddAttribute(85, Scope);
            builder.OpenComponent<Icon>(86);
            builder.AddComponentParameter(87, "Name", "user");
            builder.AddComponentParameter(88, "Size", 24);
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(89, "\n");
            builder.AddMarkupContent(90, $"<h2 id=\"pcd-h\" {Scope}>Uzupełnij swoje dane</h2>\n");
            builder.AddMarkupContent(91, $"<p class=\"pcd-lead\" {Scope}>Część danych z Microsoft 365 jest niepełna. Uzupełnij je, aby współpracownicy łatwiej Cię znaleźli.\n"
                + "Administrator zobaczy, że dane zostały uzupełnione przez Ciebie.</p>\n");
            builder.AddContent(92, Form("Zapisz"));
            builder.AddMarkupContent(93, "\n");
            builder.OpenElement(94, "div");
            builder.AddAttribute(95, "class", "pcd-foot");
            builder.AddAttribute(96, Scope);
            builder.OpenElement(97, "button");
            builder.AddAttribute(98, "class", "v-btn v-btn-ghost");
            // Only hides the modal; the missing fields stay in the status.
            builder.AddAttribute(99, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _dismissed = true; }));
            builder.AddAttribute(100, Scope);
            builder.AddMarkupContent(101, "Później");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    // Formularz danych profilu, wspólny dla obu trybów.
    private RenderFragment Form(string saveLabel) => builder =>
    {
        // The same fragment is used on both screens; only the save label differs.
        builder.OpenElement(102, "form");
        builder.AddAttribute(103, "class", "pcd-form");
        builder.AddAttribute(104, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, Save));
        // Stops the browser's native form submission, so Save alone handles the submit.
        builder.AddEventPreventDefaultAttribute(105, "onsubmit", true);
        builder.AddAttribute(106, Scope);

        builder.OpenElement(107, "label");
        // Adds the "miss" class when the status reports this field as missing.
        builder.AddAttribute(108, "class", "pcd-field " + (Missing("displayName") ? "miss" : ""));
        builder.AddAttribute(109, Scope);
        builder.AddMarkupContent(110, $"<span {Scope}>Imię i nazwisko <b {Scope}>*</b></span>\n");
        builder.OpenElement(111, "input");
        builder.AddAttribute(112, "class", "v-input");
        builder.AddAttribute(113, "maxlength", "60");
        builder.AddAttribute(114, "autocomplete", "name");
        builder.AddAttribute(115, "value", BindConverter.FormatValue(_name));
        // The binder writes the field on every keystroke, so Valid and the save button's disabled
        // state update as the user types.
        builder.AddAttribute(116, "oninput", EventCallback.Factory.CreateBinder(this, (string v) => _name = v, _name));
        builder.SetUpdatesAttributeName("value");
        builder.AddAttribute(117, Scope);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(118, "\n");

        builder.OpenElement(119, "div");
        builder.AddAttribute(120, "class", "pcd-row");
        builder.AddAttribute(121, Scope);
        builder.OpenElement(122, "label");
        builder.AddAttribute(123, "class", "pcd-field " + (Missing("jobTitle") ? "miss" : ""));
        builder.AddAttribute(124, Scope);
        builder.AddMarkupContent(125, $"<span {Scope}>Stanowisko <b {Scope}>*</b></span>\n");
        builder.OpenElement(126, "input");
        builder.AddAttribute(127, "class", "v-input");
        builder.AddAttribute(128, "maxlength", "80");
        builder.AddAttribute(129, "autocomplete", "organization-title");
        builder.AddAttribute(130, "value", BindConverter.FormatValue(_job));
        builder.AddAttribute(131, "oninput", EventCallback.Factory.CreateBinder(this, (string v) => _job = v, _job));
        builder.SetUpdatesAttributeName("value");
        builder.AddAttribute(132, Scope);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(133, "\n");
        builder.OpenElement(134, "label");
        builder.AddAttribute(135, "class", "pcd-field " + (Missing("department") ? "miss" : ""));
        builder.AddAttribute(136, Scope);
        builder.AddMarkupContent(137, $"<span {Scope}>Dział <b {Scope}>*</b></span>\n");
        builder.OpenElement(138, "input");
        builder.AddAttribute(139, "class", "v-input");
        builder.AddAttribute(140, "maxlength", "80");
        // Links the input to the datalist below; its options are suggestions, and any typed value
        // is still accepted.
        builder.AddAttribute(141, "list", "pcd-depts");
        builder.AddAttribute(142, "placeholder", "Wybierz lub wpisz");
        builder.AddAttribute(143, "value", BindConverter.FormatValue(_dept));
        builder.AddAttribute(144, "oninput", EventCallback.Factory.CreateBinder(this, (string v) => _dept = v, _dept));
        builder.SetUpdatesAttributeName("value");
        builder.AddAttribute(145, Scope);
        builder.CloseElement();
        builder.AddMarkupContent(146, "\n");
        builder.OpenElement(147, "datalist");
        builder.AddAttribute(148, "id", "pcd-depts");
        builder.AddAttribute(149, Scope);
        // Renders no options when there is no status or no department list.
        foreach (var dept in _status?.Departments ?? new List<string>())
        {
            builder.OpenElement(150, "option");
            builder.AddAttribute(151, "value", dept);
            builder.AddAttribute(152, Scope);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(153, "\n");

        builder.OpenElement(154, "label");
        builder.AddAttribute(155, "class", "pcd-field");
        builder.AddAttribute(156, Scope);
        builder.AddMarkupContent(157, $"<span {Scope}>E-mail</span>\n");
        builder.OpenElement(158, "input");
        builder.AddAttribute(159, "class", "v-input");
        builder.AddAttribute(160, "type", "email");
        builder.AddAttribute(161, "maxlength", "200");
        builder.AddAttribute(162, "autocomplete", "email");
        builder.AddAttribute(163, "placeholder", "opcjonalnie");
        builder.AddAttribute(164, "value", BindConverter.FormatValue(_email));
        builder.AddAttribute(165, "oninput", EventCallback.Factory.CreateBinder(this, (string v) => _email = v, _email));
        builder.SetUpdatesAttributeName("value");
        builder.AddAttribute(166, Scope);
        builder.CloseElement();
        builder.AddMarkupContent(167, "\n");
        builder.OpenElement(168, "small");
        builder.AddAttribute(169, Scope);
        // Hint text under the optional e-mail field.
        builder.AddContent(170, OrgModelText.EmailHint);
        builder.CloseElement();
        builder.CloseElement();

        if (_error is not null)
        {
            builder.OpenElement(171, "div");
            builder.AddAttribute(172, "class", "pcd-err");
            builder.AddAttribute(173, "role", "alert");
            builder.AddAttribute(174, Scope);
            builder.AddContent(175, _error);
            builder.CloseElement();
        }
        if (_saved is not null)
        {
            builder.OpenElement(176, "div");
            builder.AddAttribute(177, "class", "pcd-ok");
            builder.AddAttribute(178, Scope);
            builder.AddContent(179, _saved);
            builder.CloseElement();
        }

        builder.OpenElement(180, "button");
        builder.AddAttribute(181, "type", "submit");
        builder.AddAttribute(182, "class", "v-btn v-btn-primary pcd-save");
        // Disabled while busy or while Valid fails. Save itself does not re-check Valid.
        builder.AddAttribute(183, "disabled", _busy || !Valid);
        builder.AddAttribute(184, Scope);
        // The label switches while a save is running.
        builder.AddContent(185, _busy ? "Zapisywanie…" : saveLabel);
        builder.CloseElement();
        builder.CloseElement();
    };

    /// <summary>
    /// Subscribing before the first load means changes raised during that load still reach
    /// OnChanged.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        Svc.Changed += OnChanged;
        await EnsureLoaded();
    }

    private void OnChanged()
    {
        // A different user id (sign-in, sign-out or switch) triggers a full reload; InvokeAsync
        // runs it through the component's dispatcher rather than on the raising thread. Otherwise
        // a Pending status is re-fetched only if the last refresh was more than 5 s ago: an event
        // 3 s after a refresh is ignored, one 6 s after triggers Refresh.
        if (Svc.CurrentUser?.Id != _loadedFor) { InvokeAsync(EnsureLoaded); return; }

        // Pending: odśwież status (np. po akceptacji przez admina), najwyżej co 5 s.
        if (_status?.Status == AccountStatus.Pending
            && DateTime.UtcNow - _lastRefresh > TimeSpan.FromSeconds(5))
            InvokeAsync(Refresh);
    }

    private async Task EnsureLoaded()
    {
        var uid = Svc.CurrentUser?.Id;
        // With no signed-in user, clearing the status hides everything, and clearing the id makes
        // the next sign-in load again.
        if (uid is null) { _status = null; _loadedFor = null; StateHasChanged(); return; }
        // The same user is already loaded, so repeated Changed events do no work here.
        if (uid == _loadedFor) return;
        _loadedFor = uid;
        // A newly loaded user sees the missing-data modal again even if the previous user
        // dismissed it.
        _dismissed = false;
        await Refresh();
        if (_status is null) _loadedFor = null;   // brak statusu (hub jeszcze niepołączony): zapytaj przy następnej zmianie
        // Refresh fills the form only when there was no status before. After a switch from user A
        // to user B, Refresh replaces A's status without filling, so this call copies B's data
        // over A's leftover text.
        Fill();
    }

    private async Task Refresh()
    {
        // The timestamp is set before the await, so Changed events arriving during the fetch are
        // throttled as well.
        _lastRefresh = DateTime.UtcNow; _busy = true;
        var s = await Svc.GetMyOrgStatusAsync();
        _busy = false;
        // A null result keeps the previous status and shows no error.
        if (s is not null)
        {
            var first = _status is null;
            _status = s;
            // Fills the form only on the first successful load, so later polls do not overwrite
            // text the user is still editing.
            if (first) Fill();
        }
        // Needed because Refresh also runs through InvokeAsync from OnChanged, outside a UI event
        // handler.
        StateHasChanged();
    }

    private void Fill()
    {
        // Nulls become empty strings, so the Trim calls in Valid and Save never meet null.
        if (_status is null) return;
        _name = _status.DisplayName ?? ""; _job = _status.JobTitle ?? "";
        _dept = _status.Department ?? "";
        _email = _status.Email ?? "";
    }

    private async Task Save()
    {
        _error = null; _saved = null; _busy = true;
        // Values are sent trimmed, and an e-mail that is blank after trimming (for example "   ")
        // is sent as null.
        var (s, error) = await Svc.CompleteProfileAsync(new ProfileCompletion(
            _name.Trim(), _job.Trim(), _dept.Trim(),
            _email.Trim().Length == 0 ? null : _email.Trim()));
        _busy = false;
        // On failure the current status and form text are kept, and the service's message is
        // shown, or a fixed one if it gave none.
        if (s is null) { _error = error ?? "Nie udało się zapisać danych"; return; }
        // The returned status drives the next render. If it is no longer Pending and lists no
        // missing fields, the whole component renders nothing, including the success message.
        _status = s;
        // The confirmation text depends on whether the account is still waiting for approval.
        _saved = s.Status == AccountStatus.Pending
            ? "Zapisano – administrator zobaczy zaktualizowane dane."
            : "Dziękujemy, dane zostały zapisane.";
    }

    /// <summary>Wyloguj konto oczekujące na akceptację.</summary>
    private void SignOut() => Svc.SignOut();

    /// <summary>
    /// Unsubscribes the handler added in OnInitializedAsync so the service no longer calls into
    /// this instance.
    /// </summary>
    public void Dispose() { Svc.Changed -= OnChanged; }
}
