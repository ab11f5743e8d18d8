/*
 * Renders a modal for picking people to add to the user's personal contact list. Candidates come
 * from the chat service's users and are filtered by a search box that matches display names and,
 * once the query has three or more digits, phone numbers. People already known, meaning same
 * company or already saved, are shown checked, disabled and tagged. Ticked ids collect in a set,
 * and Save sends that set to the service and closes the dialog on success. A static Requested
 * event lets other code ask for the dialog for a given user id; InitialUserId is preselected in
 * OnInitialized and sorted to the top.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Sytara.Shared;
using Sytara.UI.Services;

namespace Sytara.UI.Components;

/// <summary>Dialog „Zapisz w kontaktach" — wybór uczestników do zapisania na własnej
/// liście kontaktów. Uczestnicy z własnej firmy i już zapisani są oznaczeni i zablokowani.</summary>
public class SaveContactDialog : ComponentBase
{
    /// <summary>
    /// Attribute name stamped on every element and embedded in the static markup strings; both
    /// places must use the same value.
    /// </summary>
    private const string Scope = "b-z2odbe6ye0";

    /// <summary>Uczestnik do zapisania na wejściu — zaznaczony jako pierwszy.</summary>
    [Parameter] public string? InitialUserId { get; set; }
    /// <summary>
    /// Invoked by a backdrop click, the close button, Cancel, and after a successful Save.
    /// </summary>
    [Parameter] public EventCallback OnClose { get; set; }
    [Inject] private IChatService Chat { get; set; } = default!;

    /// <summary>Prośba o otwarcie dialogu dla podanego uczestnika — obsługuje ją
    /// subskrybent zdarzenia <see cref="Requested"/>.</summary>
    public static event Action<string>? Requested;
    /// <summary>
    /// Static, so any code can raise it without a reference to a dialog instance; with no
    /// subscriber the call does nothing.
    /// </summary>
    public static void Request(string userId) => Requested?.Invoke(userId);

    /// <summary>
    /// A user counts as known when they are the current user, share the current user's company id,
    /// or are already in the saved contacts. When the current user has no company id, the company
    /// test fails, so users without a company are never treated as colleagues.
    /// </summary>
    public static bool IsKnown(IChatService chat, SytaraUser u)
        => u.Id == chat.CurrentUser?.Id
           || (chat.CurrentUser?.CompanyId is { } cid && u.CompanyId == cid)
           || chat.SavedContactIds.Contains(u.Id);

    private string _q = "";
    /// <summary>
    /// Ids ticked in this dialog. Its count drives the footer text and whether Save is enabled.
    /// </summary>
    private readonly HashSet<string> _sel = new();     // doklejone do listy w tej sesji
    private bool _busy;
    private string? _error;

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "v-modal-backdrop");
        b.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        b.AddAttribute(3, Scope);

        b.OpenElement(4, "div");
        b.AddAttribute(5, "class", "v-modal scd");
        b.AddAttribute(6, "role", "dialog");
        b.AddAttribute(7, "aria-labelledby", "scd-title");
        // Stops click propagation inside the dialog; without it, every click inside would bubble
        // to the backdrop and close the dialog.
        b.AddEventStopPropagationAttribute(8, "onclick", true);
        b.AddAttribute(9, Scope);

        b.OpenElement(10, "header");
        b.AddAttribute(11, "class", "scd-head");
        b.AddAttribute(12, Scope);
        b.AddMarkupContent(13, "<h3 id=\"scd-title\" b-z2odbe6ye0>Zapisz w kontaktach</h3>\n            ");
        b.OpenElement(14, "button");
        b.AddAttribute(15, "class", "v-icon-btn");
        b.AddAttribute(16, "title", "Zamknij");
        b.AddAttribute(17, "aria-label", "Zamknij");
        b.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        b.AddAttribute(19, Scope);
        b.OpenComponent<Icon>(20);
        b.AddComponentParameter(21, "Name", "close");
        b.AddComponentParameter(22, "Size", 18);
        b.CloseComponent();
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(23, "\n        ");

        b.OpenElement(24, "label");
        b.AddAttribute(25, "class", "v-search scd-search");
        b.AddAttribute(26, Scope);
        b.OpenComponent<Icon>(27);
        b.AddComponentParameter(28, "Name", "search");
        b.AddComponentParameter(29, "Size", 17);
        b.CloseComponent();
        b.AddMarkupContent(30, "\n            ");
        b.OpenElement(31, "input");
        b.AddAttribute(32, "placeholder", "Szukaj po nazwie lub numerze");
        b.AddAttribute(33, "aria-label", "Szukaj po nazwie lub numerze");
        b.AddAttribute(34, "value", BindConverter.FormatValue(_q));
        b.AddAttribute(35, "oninput", EventCallback.Factory.CreateBinder(this, v => _q = v!, _q));
        b.SetUpdatesAttributeName("value");
        b.AddAttribute(36, Scope);
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(37, "\n        ");

        b.OpenElement(38, "div");
        b.AddAttribute(39, "class", "scd-list v-scroll");
        b.AddAttribute(40, Scope);
        // Candidates is a deferred query, so it is evaluated again on each render and again for
        // the empty check below.
        foreach (var u in Candidates)
        {
            var known = Known(u);
            var selected = _sel.Contains(u.Id);

            b.OpenElement(41, "label");
            b.AddAttribute(42, "class", "scd-row " + (known ? "saved" : ""));
            b.AddAttribute(43, Scope);

            b.OpenElement(44, "input");
            b.AddAttribute(45, "type", "checkbox");
            // Known rows appear checked even though they are not in _sel, and because they are
            // disabled they cannot be toggled into it.
            b.AddAttribute(46, "checked", selected | known);
            b.AddAttribute(47, "disabled", known);
            // Reads the checkbox's new state from the change event value and adds or removes the
            // id accordingly.
            b.AddAttribute(48, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => Toggle(u.Id, (bool)e.Value!)));
            b.AddAttribute(49, Scope);
            b.CloseElement();
            b.AddMarkupContent(50, "\n                    ");

            b.OpenComponent<Avatar>(51);
            b.AddComponentParameter(52, "User", u);
            b.AddComponentParameter(53, "Size", 38);
            b.AddComponentParameter(54, "ShowPresence", false);
            b.CloseComponent();
            b.AddMarkupContent(55, "\n                    ");

            b.OpenElement(56, "span");
            b.AddAttribute(57, "class", "scd-txt");
            b.AddAttribute(58, Scope);
            b.OpenElement(59, "b");
            b.AddAttribute(60, Scope);
            b.AddContent(61, u.DisplayName);
            b.CloseElement();
            b.AddMarkupContent(62, "\n                        ");
            b.OpenElement(63, "small");
            b.AddAttribute(64, Scope);
            b.AddContent(65, Format.Phone(u.Phone));
            // The job title is appended after a middle-dot separator only when it is non-empty.
            b.AddContent(66, u.JobTitle is { Length: > 0 } job ? " · " + job : "");
            b.CloseElement();
            b.CloseElement();

            if (known)
            {
                b.OpenElement(67, "span");
                b.AddAttribute(68, "class", "scd-tag");
                b.AddAttribute(69, Scope);
                // Colleagues get the company tag and other known users get the saved tag; the
                // current user is already excluded from Candidates.
                b.AddContent(70, SameCompany(u) ? "Twoja firma" : "Zapisany");
                b.CloseElement();
            }
            b.CloseElement();
        }
        if (!Candidates.Any())
            b.AddMarkupContent(71, "<div class=\"v-empty\" b-z2odbe6ye0>Brak wyników</div>");
        b.CloseElement();

        if (_error != null)
        {
            b.OpenElement(72, "p");
            b.AddAttribute(73, "class", "scd-error");
            b.AddAttribute(74, Scope);
            b.AddContent(75, _error);
            b.CloseElement();
        }

        b.OpenElement(76, "footer");
        b.AddAttribute(77, "class", "scd-foot");
        b.AddAttribute(78, Scope);
        b.OpenElement(79, "span");
        b.AddAttribute(80, "class", "scd-count");
        b.AddAttribute(81, Scope);
        // Empty when nothing is selected, otherwise for example "Wybrano: 2".
        b.AddContent(82, _sel.Count == 0 ? "" : $"Wybrano: {_sel.Count}");
        b.CloseElement();
        b.AddMarkupContent(83, "\n            ");
        b.OpenElement(84, "button");
        b.AddAttribute(85, "class", "v-btn v-btn-ghost");
        b.AddAttribute(86, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        b.AddAttribute(87, Scope);
        b.AddContent(88, "Anuluj");
        b.CloseElement();
        b.AddMarkupContent(89, "\n            ");
        b.OpenElement(90, "button");
        b.AddAttribute(91, "class", "v-btn v-btn-primary");
        b.AddAttribute(92, "disabled", _sel.Count == 0 || _busy);
        b.AddAttribute(93, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Save));
        b.AddAttribute(94, Scope);
        b.AddContent(95, "Zapisz");
        b.CloseElement();
        b.CloseElement();

        b.CloseElement();
        b.CloseElement();
    }

    protected override void OnInitialized()
    {
        // Preselects the initial user only when the service resolves the id and that user is not
        // already known, so a known person is not preselected.
        if (InitialUserId is { } id && Chat.GetUser(id) is { } u && !Known(u))
            _sel.Add(id);
    }

    private bool Known(SytaraUser u) => IsKnown(Chat, u);
    private bool SameCompany(SytaraUser u) => Chat.CurrentUser?.CompanyId is { } cid
                                            && u.CompanyId == cid;

    private IEnumerable<SytaraUser> Candidates
    {
        get
        {
            // The trimmed query matches names case-insensitively in the current culture, while its
            // digits alone are used for phones. For example, "+48 600 1" becomes 486001 and
            // matches any phone whose digits contain that run; "ab 12" yields only 12, which is
            // under three digits, so only name matching applies.
            var q = _q.Trim();
            var qd = new string(q.Where(char.IsDigit).ToArray());
            return Chat.Users
                .Where(u => u.IsActive && u.Id != Chat.CurrentUser?.Id)
                .Where(u => q.Length == 0
                             || u.DisplayName.Contains(q, StringComparison.CurrentCultureIgnoreCase)
                             || (qd.Length >= 3 && new string(u.Phone.Where(char.IsDigit).ToArray())
                                                     .Contains(qd)))
                .OrderByDescending(u => u.Id == InitialUserId)
                .ThenBy(u => Known(u))
                .ThenBy(u => u.DisplayName)
                .Take(100);
        }
    }

    /// <summary>
    /// Because _sel is a set, adding an id that is already present or removing one that is absent
    /// has no further effect.
    /// </summary>
    private void Toggle(string id, bool on)
    {
        if (on) _sel.Add(id); else _sel.Remove(id);
    }

    private Task Close() => OnClose.InvokeAsync();

    private async Task Save()
    {
        _busy = true; _error = null;
        // Sends the whole selection at once. A false result keeps the dialog open, shows the error
        // and leaves the selection intact for a retry.
        var ok = await Chat.SavePersonalContactsAsync(_sel);
        _busy = false;
        if (!ok) { _error = "Nie udało się zapisać kontaktów"; return; }
        // Closes only after a successful save.
        await Close();
    }
}
