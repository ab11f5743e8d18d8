/*
 * Renders the profile and accounts panel as a hand-built Blazor render tree. It shows the selected
 * account's user, the editable name and about text, the organization list with per-account menus,
 * and the phone, password and Microsoft linking forms, followed by read-only work details and the
 * logout and disconnect dialogs. The selected account lives in _accKey, which is null for the
 * primary account. Chat, Me, ServerError and SelAcc are all derived from _accKey, so switching
 * accounts through OnAccount re-targets every field and action at once. Handlers only change
 * private fields or await service calls, and BuildRenderTree reads those fields to decide which
 * forms, menus and modals appear. Change events from Root and Accounts are subscribed in
 * OnInitializedAsync and removed in Dispose, and each one triggers a re-render through Refresh.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Sytara.UI.Services;

namespace Sytara.UI.Components;
/// <summary>
/// IDisposable is used to detach the Refresh handlers added in OnInitializedAsync, so the Root and
/// Accounts services stop calling into a component that has been removed.
/// </summary>
public class ProfilePanel : ComponentBase, IDisposable
{
    /// <summary>
    /// Used only by Unsub, which acts solely when the injected instance is the concrete
    /// PushService.
    /// </summary>
    [Inject] private IPushService Push { get; set; } = default!;
    [Inject] private UiState Ui { get; set; } = default!;
    [Inject] private AccountManager Accounts { get; set; } = default!;
    /// <summary>
    /// Top-level chat service; per-account services are reached through ServiceForAccount, and
    /// DoLogout chooses its logout path from this object's concrete type.
    /// </summary>
    [Inject] private IChatService Root { get; set; } = default!;

    /// <summary>
    /// Each flag switches its card between a read-only value and an input; Save clears both, and
    /// OnAccount clears them when the account changes.
    /// </summary>
    private bool editName, editAbout;
    /// <summary>
    /// name and about buffer the inputs while editing and are seeded from Me when the edit icon is
    /// clicked; _newPhone and _otp back the phone-linking form.
    /// </summary>
    string name = "", about = "", _newPhone = "", _otp = "";
    string? _accKey;                       // konto organizacji; null = podstawowe

    int _phoneStep;                        // 0 = widok, 1 = numer, 2 = kod
    /// <summary>
    /// _busy disables the submit buttons of the phone, password, logout and disconnect actions
    /// while a call runs; the other strings back the password form and are reset by OpenPwd.
    /// </summary>
    bool _pwdOpen; string _username = "", _curPwd = "", _newPwd = "", _newPwd2 = ""; bool _busy;
    /// <summary>
    /// True when the selected account's service offers Microsoft sign-in; it is read on init and
    /// again on every account switch, and it enables the link button.
    /// </summary>
    bool _msAvailable;
    /// <summary>
    /// Shared by the phone and password actions; each of those actions clears both before it
    /// starts.
    /// </summary>
    string? _secErr, _secOk;
    string? _menuKey;                       // „…" — które konto ma otwarte menu
    string? _addAddress;                    // aktualizacja konta zablokowanego / nowa org.
    Sytara.UI.Services.OrgAccount? _confirm;   // konto do odłączenia (pytanie TAK/NIE)
    /// <summary>
    /// A non-null value here, or _logoutAll being set, opens the logout modal; CloseLogout clears
    /// both.
    /// </summary>
    Sytara.UI.Services.OrgAccount? _logoutAcc; // wylogowanie z jednego konta
    bool _add;                              // dodawanie organizacji
    bool _logoutAll;

    /// <summary>
    /// Added as a bare attribute to each element built here and written inline in every literal
    /// markup string, so the scoped stylesheet matches them; a change must be made in both places.
    /// </summary>
    const string Scope = "b-2zt2a4h0b2";    // atrybut izolacji stylów komponentu

    /// <summary>
    /// Read through Chat, so it follows the selected account and falls back to the root service's
    /// user.
    /// </summary>
    Sytara.Shared.SytaraUser? Me => Chat.CurrentUser;
    /// <summary>
    /// Falls back to Root when no service exists for the key; the primary account is looked up with
    /// a null key.
    /// </summary>
    IChatService Chat => Root.ServiceForAccount(_accKey) ?? Root;
    /// <summary>
    /// There is no fallback to Root here. When the selected account has no service of its own this
    /// is null, and callers show their own default message.
    /// </summary>
    string? ServerError => Root.ServiceForAccount(_accKey)?.LastAuthError;

    /// <summary>
    /// A phone counts as linked only when it starts with '+'; any other stored value is shown as
    /// not connected.
    /// </summary>
    static bool HasPhone(Sytara.Shared.SytaraUser u) => u.Phone.StartsWith('+');
    static bool HasMs(Sytara.Shared.SytaraUser u) => u.AuthProviders.Contains("microsoft");

    // Wybrane konto (null = podstawowe).
    Sytara.UI.Services.OrgAccount SelAcc => (_accKey is null ? null : Accounts.Find(_accKey)) ?? Accounts.Primary;

    // Wylogowanie — nagłówkiem jest organizacja (SYTARA nie identyfikuje się jako SYTARA, dopóki
    // użytkownik nie ma tylko jednego konta).
    string LogoutTitle => _logoutAll
        ? "Wylogować ze wszystkich kont?"
        : Accounts.IsMulti ? $"Wylogować z „{_logoutAcc?.OrgName}”?" : "Wylogować z SYTARA?";

    /// <summary>
    /// Clears both triggers of the logout modal; it is called by the backdrop, by Cancel and at the
    /// end of DoLogout.
    /// </summary>
    void CloseLogout() { _logoutAcc = null; _logoutAll = false; }

    // Użytkownik w wybranej organizacji; null, gdy konto nie ma aktywnej usługi.
    Sytara.Shared.SytaraUser? MeOf(Sytara.UI.Services.OrgAccount a)
    {
        // The primary account uses a null key and falls back to Root. A secondary account with no
        // active service yields null, so its row shows the stored DisplayName instead of a role.
        var ch = Root.ServiceForAccount(a.IsPrimary ? null : a.Key) ?? (a.IsPrimary ? Root : null);
        return ch?.CurrentUser;
    }

    // Klasa koloru statusu konta (zielony / pomarańczowy / czerwony).
    static string StatusClass(Sytara.UI.Services.OrgAccount a) => a.Status switch
    {
        Sytara.UI.Services.OrgAccountStatus.Pending => "pending",
        Sytara.UI.Services.OrgAccountStatus.Blocked => "blocked",
        _ => "active",
    };

    /// <summary>
    /// Only unsubscribes when the push service is the concrete PushService; with any other
    /// implementation it completes without doing anything.
    /// </summary>
    async Task Unsub(Sytara.UI.Services.ApiChatService s)
    {
        if (Push is Sytara.UI.Services.PushService p) await p.UnsubscribeAccountAsync(s);
    }

    /// <summary>
    /// The multi-org service logs out one account or all of them. A single API service is
    /// unsubscribed from push and then logged out. Any other service is simply signed out.
    /// </summary>
    async Task DoLogout()
    {
        _busy = true;
        try
        {
            if (Root is Sytara.UI.Services.MultiOrgChatService multi)
            {
                // Unsub is passed as the callback, so push unsubscription for the affected
                // services happens inside the multi-org service's logout.
                if (_logoutAll) await multi.LogoutAllAsync(Unsub);
                else await multi.LogoutAccountAsync(_logoutAcc!.IsPrimary ? null : _logoutAcc.Key, Unsub);
                // Returning here still runs the finally block, so _busy is reset and the modal
                // closes on this path too.
                return;
            }
            // Push is unsubscribed before LogoutAsync runs.
            if (Root is Sytara.UI.Services.ApiChatService api) { await Unsub(api); await api.LogoutAsync(); }
            else Root.SignOut();
        }
        finally { _busy = false; CloseLogout(); }
    }

    // Rozłączenie organizacji na tym urządzeniu — dane zostają po stronie serwera.
    async Task Disconnect(Sytara.UI.Services.OrgAccount a)
    {
        // Disables the Odłącz button in the confirmation modal while the teardown runs.
        _busy = true;
        var svc = Root.ServiceForAccount(a.IsPrimary ? null : a.Key);
        if (svc is not null)
        {
            await Unsub(svc);
            // Exceptions from disposal are swallowed so that the account is still removed from
            // this device.
            try { await svc.DisposeAsync(); } catch { }
        }
        // Removal and reload also run when svc is null, that is, when the account has no live
        // service.
        await Accounts.RemoveAsync(a.Key);
        await Accounts.ReloadAppAsync();
    }

    protected override async Task OnInitializedAsync()
    {
        // Both subscriptions are undone in Dispose.
        Root.Changed += Refresh;
        Accounts.Changed += Refresh;
        Accounts.RefreshIdentitiesAsync();   // nazwy i role kont wpiętych — asynchronicznie
        // Queried through Chat, so on the first render this reflects the primary account, because
        // _accKey starts as null.
        _msAvailable = (await Chat.GetAuthProvidersAsync()).Microsoft;
    }

    // ── Telefon ──
    void StartPhone() { _phoneStep = 1; _newPhone = ""; _otp = ""; _secErr = _secOk = null; }
    /// <summary>
    /// Leaves _newPhone and _otp as typed; StartPhone clears them when the next attempt begins.
    /// </summary>
    void CancelPhone() { _phoneStep = 0; _secErr = null; }
    void ClosePwd() { _pwdOpen = false; _secErr = null; }
    /// <summary>
    /// Goes through Chat, so the Microsoft sign-in is started on the currently selected account's
    /// service.
    /// </summary>
    Task LinkMs() => Chat.MicrosoftLoginAsync();

    /// <summary>
    /// Moves from step 1 to step 2. On success the form switches to code entry with an empty code.
    /// On failure it stays on step 1 and shows the server's error or a fallback text.
    /// </summary>
    async Task RequestPhone()
    {
        _busy = true; _secErr = _secOk = null;
        if (await Chat.RequestLinkPhoneAsync(_newPhone)) { _phoneStep = 2; _otp = ""; }
        else _secErr = ServerError ?? "Nie udało się wysłać kodu.";
        _busy = false;
    }

    /// <summary>
    /// Sends the same _newPhone that requested the code together with the typed code. Success
    /// closes the form and shows a confirmation; failure keeps step 2 open for another try.
    /// </summary>
    async Task ConfirmPhone()
    {
        _busy = true; _secErr = _secOk = null;
        if (await Chat.ConfirmLinkPhoneAsync(_newPhone, _otp))
        {
            _phoneStep = 0; _secOk = "Numer telefonu został zapisany.";
        }
        else _secErr = ServerError ?? "Nieprawidłowy kod.";
        _busy = false;
    }

    // ── Hasło ──
    void OpenPwd()
    {
        _pwdOpen = true;
        _secErr = _secOk = null;
        // Pre-fills the login with the current username, so saving without touching the field
        // keeps it.
        _username = Me?.Username ?? "";
        // The chained assignment clears all three password buffers.
        _curPwd = _newPwd = _newPwd2 = "";
    }

    /// <summary>
    /// A blank current password is sent as null; the form hides that field when no password exists
    /// yet. A blank or whitespace-only login is also sent as null, otherwise it is trimmed, so '
    /// jan ' becomes 'jan'.
    /// </summary>
    async Task SavePwd()
    {
        _busy = true; _secErr = _secOk = null;
        if (await Chat.SetPasswordAsync(string.IsNullOrEmpty(_curPwd) ? null : _curPwd, _newPwd,
                                          string.IsNullOrWhiteSpace(_username) ? null : _username.Trim()))
        {
            _pwdOpen = false; _secOk = "Hasło zostało zapisane. Możesz logować się loginem lub numerem telefonu.";
        }
        else _secErr = ServerError ?? "Nie udało się zapisać hasła.";
        _busy = false;
    }

    /// <summary>
    /// Handler for both Changed events. InvokeAsync runs StateHasChanged on the renderer's
    /// synchronization context, which events raised on other threads need. The returned task is not
    /// awaited.
    /// </summary>
    void Refresh() => InvokeAsync(StateHasChanged);

    // Przełącza widok na dane wybranego konta.
    async Task OnAccount(string? key)
    {
        // Changing the key re-targets Chat, Me, SelAcc and ServerError. Closing the menu and
        // editors and resetting the phone and password forms keeps half-filled input from being
        // submitted to the newly selected account.
        _accKey = key; _menuKey = null; editName = editAbout = false;
        _phoneStep = 0; _pwdOpen = false; _secErr = _secOk = null;
        // If asking the new account for its providers fails, the Microsoft link button is disabled
        // rather than the switch failing.
        try { _msAvailable = (await Chat.GetAuthProvidersAsync()).Microsoft; }
        catch { _msAvailable = false; }
    }

    /// <summary>
    /// Removes the handlers added in OnInitializedAsync.
    /// </summary>
    public void Dispose() { Root.Changed -= Refresh; Accounts.Changed -= Refresh; }

    /// <summary>
    /// Shared by both Zapisz buttons. A field that is not in edit mode is sent unchanged from Me,
    /// so saving the name also resends the current about text.
    /// </summary>
    void Save()
    {
        // With no user there is nothing to update, and the edit flags are left as they are.
        if (Me is null) return;
        // An empty or whitespace-only name keeps the current display name; otherwise the name is
        // trimmed, so '  abc ' becomes 'abc'.
        var n = editName && !string.IsNullOrWhiteSpace(name) ? name.Trim() : Me.DisplayName;
        // Unlike the name, the about text may be saved empty.
        var a = editAbout ? about.Trim() : Me.About;
        Chat.UpdateProfile(n, a);
        editName = editAbout = false;
    }

    /// <summary>
    /// Any role outside the three listed maps to the guest label.
    /// </summary>
    public static string RoleName(Sytara.Shared.UserRole r) => r switch
    {
        Sytara.Shared.UserRole.Administrator => "Administrator",
        Sytara.Shared.UserRole.Supervisor    => "Kierownik",
        Sytara.Shared.UserRole.Employee      => "Pracownik",
        _                                  => "Gość",
    };

    // ── Widok ──
    static void AddIcon(RenderTreeBuilder b, int seq, string icon, int size)
    {
        // Uses three sequence numbers, seq to seq+2, and callers skip past them: the icon at 31 is
        // followed by content at 34.
        b.OpenComponent<Icon>(seq);
        b.AddComponentParameter(seq + 1, "Name", icon);
        b.AddComponentParameter(seq + 2, "Size", size);
        b.CloseComponent();
    }

    /// <summary>
    /// Uses nine sequence numbers: seq to seq+5 for the button and its attributes, and seq+6 to
    /// seq+8 for the nested icon. The header call at 6 therefore uses 6 to 14, and the next frame
    /// is 15.
    /// </summary>
    void AddIconButton(RenderTreeBuilder b, int seq, string title, EventCallback<MouseEventArgs> onClick, string icon, int size)
    {
        b.OpenElement(seq, "button");
        b.AddAttribute(seq + 1, "class", "v-icon-btn");
        b.AddAttribute(seq + 2, "title", title);
        b.AddAttribute(seq + 3, "aria-label", title);
        b.AddAttribute(seq + 4, "onclick", onClick);
        b.AddAttribute(seq + 5, Scope);
        AddIcon(b, seq + 6, icon, size);
        b.CloseElement();
    }

    void AddBind(RenderTreeBuilder b, int seq, string value, Action<string?> set)
    {
        b.AddAttribute(seq, "value", BindConverter.FormatValue(value));
        b.AddAttribute(seq + 1, "oninput", EventCallback.Factory.CreateBinder(this, set, value));
        // Tells the renderer that the binder updates the value attribute, so the value in the DOM
        // and the rendered value stay in step.
        b.SetUpdatesAttributeName("value");
    }

    /// <summary>
    /// Wraps handlers in EventCallbacks tied to this component, so Blazor re-renders after they
    /// run; with the Func&lt;Task&gt; overload it re-renders again once the task completes.
    /// </summary>
    EventCallback<MouseEventArgs> Click(Action action) => EventCallback.Factory.Create<MouseEventArgs>(this, action);
    EventCallback<MouseEventArgs> Click(Func<Task> action) => EventCallback.Factory.Create<MouseEventArgs>(this, action);

    /// <summary>
    /// Each source position keeps its own fixed sequence number, which lets the diff match frames
    /// across renders. A new frame needs an unused number placed in order, and the ranges taken by
    /// the helper methods must stay free.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenElement(0, "section");
        b.AddAttribute(1, "class", "sp v-slide-in");
        b.AddAttribute(2, Scope);
        b.OpenElement(3, "header");
        b.AddAttribute(4, "class", "v-panel-header");
        b.AddAttribute(5, Scope);
        // Returns the left panel to the chat list; nothing is saved on the way out.
        AddIconButton(b, 6, "Wstecz", Click(() => { Ui.ShowLeft(LeftPanel.Chats); }), "back", 22);
        b.AddMarkupContent(15, "\n");
        // Literal markup carries the scope attribute inline because AddMarkupContent strings get
        // no separate attribute frames.
        b.AddMarkupContent(16, "<h2 b-2zt2a4h0b2>Profil i konta</h2>");
        b.CloseElement();

        // Captured once so the whole render uses one user object; when it is null only the header
        // and any open dialog are drawn.
        var me = Me;
        if (me is not null)
        {
            b.OpenElement(17, "div");
            b.AddAttribute(18, "class", "sp-body v-scroll pp");
            b.AddAttribute(19, Scope);

            // Awatar i rola
            b.OpenElement(20, "div");
            b.AddAttribute(21, "class", "pp-hero");
            b.AddAttribute(22, Scope);
            b.OpenComponent<AvatarPicker>(23);
            b.AddComponentParameter(24, "User", me);
            b.AddComponentParameter(25, "Size", 120);
            b.AddComponentParameter(26, "AccountKey", _accKey);
            b.CloseComponent();
            b.AddMarkupContent(27, "\n");
            b.OpenElement(28, "div");
            b.AddAttribute(29, "class", "pp-role");
            b.AddAttribute(30, Scope);
            AddIcon(b, 31, "shield", 12);
            b.AddContent(34, " ");
            b.AddContent(35, RoleName(me.Role));
            // The organization name appears next to the role only when more than one account
            // exists.
            if (Accounts.IsMulti)
            {
                b.OpenElement(36, "span");
                b.AddAttribute(37, Scope);
                b.AddMarkupContent(38, " · ");
                b.AddContent(39, SelAcc.OrgName);
                b.CloseElement();
            }
            b.CloseElement();
            b.CloseElement();
            b.AddMarkupContent(40, "\n");

            // Imię i nazwisko
            b.OpenElement(41, "div");
            b.AddAttribute(42, "class", "v-card pp-card");
            b.AddAttribute(43, Scope);
            b.AddMarkupContent(44, "<div class=\"v-section-label\" b-2zt2a4h0b2>Imię i nazwisko</div>");
            // Editing replaces the value row with an input and a save button. The else branch uses
            // its own sequence numbers (65 onward), so the two states are never diffed against
            // each other.
            if (editName)
            {
                b.OpenElement(45, "div");
                b.AddAttribute(46, "class", "pp-edit");
                b.AddAttribute(47, Scope);
                b.OpenElement(48, "input");
                b.AddAttribute(49, "class", "v-input");
                b.AddAttribute(50, "maxlength", "60");
                b.AddAttribute(51, "aria-label", "Imię i nazwisko");
                AddBind(b, 52, name, v => name = v ?? "");
                b.AddAttribute(54, Scope);
                b.CloseElement();
                b.AddMarkupContent(55, "\n");
                AddIconButton(b, 56, "Zapisz", Click(Save), "check", 20);
                b.CloseElement();
            }
            else
            {
                b.OpenElement(65, "div");
                b.AddAttribute(66, "class", "pp-val");
                b.AddAttribute(67, Scope);
                b.AddContent(68, me.DisplayName);
                b.AddMarkupContent(69, "\n");
                // Seeds the input with the current name every time editing starts, discarding
                // earlier unsaved text.
                AddIconButton(b, 70, "Edytuj nazwę", Click(() => { name = me.DisplayName; editName = true; }), "edit", 18);
                b.CloseElement();
            }
            b.AddMarkupContent(79, "<p class=\"pp-hint\" b-2zt2a4h0b2>Ta nazwa jest widoczna dla współpracowników w SYTARA.</p>");
            b.CloseElement();
            b.AddMarkupContent(80, "\n");

            // Informacje
            b.OpenElement(81, "div");
            b.AddAttribute(82, "class", "v-card pp-card");
            b.AddAttribute(83, Scope);
            b.AddMarkupContent(84, "<div class=\"v-section-label\" b-2zt2a4h0b2>Informacje</div>");
            // Same edit/view switch as the name card, with its own number range (85 and 105
            // onward) and a longer maxlength.
            if (editAbout)
            {
                b.OpenElement(85, "div");
                b.AddAttribute(86, "class", "pp-edit");
                b.AddAttribute(87, Scope);
                b.OpenElement(88, "input");
                b.AddAttribute(89, "class", "v-input");
                b.AddAttribute(90, "maxlength", "140");
                b.AddAttribute(91, "aria-label", "Informacje");
                AddBind(b, 92, about, v => about = v ?? "");
                b.AddAttribute(94, Scope);
                b.CloseElement();
                b.AddMarkupContent(95, "\n");
                AddIconButton(b, 96, "Zapisz", Click(Save), "check", 20);
                b.CloseElement();
            }
            else
            {
                b.OpenElement(105, "div");
                b.AddAttribute(106, "class", "pp-val");
                b.AddAttribute(107, Scope);
                b.AddContent(108, me.About);
                b.AddMarkupContent(109, "\n");
                // Seeds the input from the current about text whenever editing starts.
                AddIconButton(b, 110, "Edytuj informacje", Click(() => { about = me.About; editAbout = true; }), "edit", 18);
                b.CloseElement();
            }
            b.CloseElement();
            b.AddMarkupContent(119, "\n");

            // Organizacje
            b.OpenElement(120, "div");
            b.AddAttribute(121, "class", "v-card pp-card pp-orgs");
            b.AddAttribute(122, Scope);
            b.OpenElement(123, "div");
            b.AddAttribute(124, "class", "v-section-label");
            b.AddAttribute(125, Scope);
            AddIcon(b, 126, "building", 14);
            b.AddContent(129, " ");
            b.AddContent(130, Accounts.IsMulti ? "Organizacje" : "Organizacja");
            b.CloseElement();
            b.AddMarkupContent(131, "\n");
            b.OpenElement(132, "ul");
            b.AddAttribute(133, "class", "pp-org-list");
            b.AddAttribute(134, "aria-label", "Organizacje");
            b.AddAttribute(135, Scope);
            // Rows follow the order of Accounts.Accounts. Every row reuses the same sequence
            // numbers, so the diff matches rows by position.
            foreach (var acc in Accounts.Accounts)
            {
                // The primary account is represented by a null key, the same value _accKey holds
                // when it is selected, so the comparison below works for both kinds of account.
                string? key = acc.IsPrimary ? null : acc.Key;
                bool selected = key == _accKey;
                var user = MeOf(acc);
                b.OpenElement(136, "li");
                // The status class is always applied; the 'on' highlight is added only for the
                // selected row in multi-account mode.
                b.AddAttribute(137, "class", "pp-org " + StatusClass(acc) + " " + (selected && Accounts.IsMulti ? "on" : ""));
                b.AddAttribute(138, Scope);

                b.OpenElement(139, "button");
                b.AddAttribute(140, "type", "button");
                b.AddAttribute(141, "class", "pp-org-main");
                b.AddAttribute(142, "aria-pressed", selected ? "true" : "false");
                b.AddAttribute(143, "title", "Pokaż dane tego konta");
                // key is a per-iteration local, so each row's lambda switches to its own account.
                b.AddAttribute(144, "onclick", Click(() => OnAccount(key)));
                b.AddAttribute(145, Scope);
                b.OpenComponent<OrgBadge>(146);
                b.AddComponentParameter(147, "Account", acc);
                b.CloseComponent();
                b.AddMarkupContent(148, "\n");
                b.OpenElement(149, "span");
                b.AddAttribute(150, "class", "pp-org-txt");
                b.AddAttribute(151, Scope);
                b.OpenElement(152, "b");
                b.AddAttribute(153, Scope);
                b.AddContent(154, acc.OrgName);
                b.CloseElement();
                b.AddMarkupContent(155, "\n");
                b.OpenElement(156, "span");
                b.AddAttribute(157, "class", "pp-org-sub");
                b.AddAttribute(158, Scope);
                // Shows the role when a live user exists for the account, otherwise the stored
                // display name, otherwise a dash.
                b.AddContent(159, user is not null ? RoleName(user.Role) : acc.DisplayName ?? "—");
                b.AddMarkupContent(160, " · ");
                b.OpenElement(161, "span");
                b.AddAttribute(162, "class", "pp-org-url");
                b.AddAttribute(163, Scope);
                b.AddContent(164, acc.ServerUrl);
                b.CloseElement();
                b.CloseElement();
                b.CloseElement();
                b.AddMarkupContent(165, "\n");
                b.OpenElement(166, "span");
                b.AddAttribute(167, "class", "pp-st");
                b.AddAttribute(168, Scope);
                b.AddContent(169, acc.StatusLabel);
                b.CloseElement();
                b.CloseElement();
                b.AddMarkupContent(170, "\n");

                b.OpenElement(171, "span");
                b.AddAttribute(172, "class", "pp-org-act");
                b.AddAttribute(173, Scope);
                b.OpenElement(174, "button");
                b.AddAttribute(175, "class", "v-icon-btn");
                b.AddAttribute(176, "title", "Opcje konta");
                b.AddAttribute(177, "aria-label", "Opcje konta " + acc.OrgName);
                b.AddAttribute(178, "aria-haspopup", "menu");
                // Clicking the same account's button again closes its menu, and clicking another
                // account's button moves the menu there; a single _menuKey means at most one menu
                // is open.
                b.AddAttribute(179, "onclick", Click(() => { _menuKey = _menuKey == acc.Key ? null : acc.Key; }));
                b.AddAttribute(180, Scope);
                AddIcon(b, 181, "more", 18);
                b.CloseElement();
                // Matches on acc.Key, so the primary account's menu uses its own Key rather than
                // the null key used for selection.
                if (_menuKey == acc.Key)
                {
                    b.OpenElement(184, "span");
                    b.AddAttribute(185, "class", "pp-menu");
                    b.AddAttribute(186, "role", "menu");
                    b.AddAttribute(187, Scope);
                    // Re-login is offered only for a blocked secondary account; it opens the add
                    // dialog pre-filled with that account's server address.
                    if (acc.Status == OrgAccountStatus.Blocked && !acc.IsPrimary)
                    {
                        b.OpenElement(188, "button");
                        b.AddAttribute(189, "role", "menuitem");
                        b.AddAttribute(190, "onclick", Click(() => { _menuKey = null; _addAddress = acc.ServerUrl; _add = true; }));
                        b.AddAttribute(191, Scope);
                        AddIcon(b, 192, "key", 16);
                        b.AddContent(195, " Zaloguj ponownie");
                        b.CloseElement();
                    }
                    // Logging out is offered for every account that is not blocked.
                    if (acc.Status != OrgAccountStatus.Blocked)
                    {
                        b.OpenElement(196, "button");
                        b.AddAttribute(197, "role", "menuitem");
                        b.AddAttribute(198, "onclick", Click(() => { _menuKey = null; _logoutAcc = acc; }));
                        b.AddAttribute(199, Scope);
                        AddIcon(b, 200, "logout", 16);
                        b.AddContent(203, " Wyloguj z tego konta");
                        b.CloseElement();
                    }
                    // Disconnecting is offered only when several accounts exist. It only sets
                    // _confirm; the actual removal waits for the confirmation modal.
                    if (Accounts.IsMulti)
                    {
                        b.OpenElement(204, "button");
                        b.AddAttribute(205, "role", "menuitem");
                        b.AddAttribute(206, "class", "pp-danger");
                        b.AddAttribute(207, "onclick", Click(() => { _menuKey = null; _confirm = acc; }));
                        b.AddAttribute(208, Scope);
                        AddIcon(b, 209, "exit", 16);
                        b.AddContent(212, " Odłącz konto");
                        b.CloseElement();
                    }
                    b.CloseElement();
                }
                b.CloseElement();
                b.CloseElement();
            }
            b.CloseElement();
            b.AddMarkupContent(213, "\n");
            b.OpenElement(214, "button");
            b.AddAttribute(215, "class", "v-btn v-btn-ghost sm pp-add");
            // A null address opens the add dialog empty, unlike the re-login entry, which passes
            // the server URL.
            b.AddAttribute(216, "onclick", Click(() => { _addAddress = null; _add = true; }));
            b.AddAttribute(217, Scope);
            AddIcon(b, 218, "plus", 16);
            b.AddContent(221, " Dodaj organizację");
            b.CloseElement();
            b.CloseElement();
            b.AddMarkupContent(222, "\n");

            // Logowanie i bezpieczeństwo
            b.OpenElement(223, "div");
            b.AddAttribute(224, "class", "v-card pp-card pp-sec");
            b.AddAttribute(225, Scope);
            b.OpenElement(226, "div");
            b.AddAttribute(227, "class", "v-section-label");
            b.AddAttribute(228, Scope);
            AddIcon(b, 229, "shield", 14);
            b.AddContent(232, " Logowanie i bezpieczeństwo");
            // In multi-account mode the heading carries the selected organization's name, since
            // the phone, password and Microsoft actions below act on that account.
            b.AddContent(233, Accounts.IsMulti ? " · " + SelAcc.OrgName : "");
            b.CloseElement();
            b.AddMarkupContent(234, "\n");

            b.OpenElement(235, "div");
            b.AddAttribute(236, "class", "pp-row");
            b.AddAttribute(237, Scope);
            AddIcon(b, 238, "phone", 20);
            b.AddMarkupContent(241, "\n");
            b.OpenElement(242, "span");
            b.AddAttribute(243, Scope);
            b.AddMarkupContent(244, "<small b-2zt2a4h0b2>Numer telefonu</small>");
            // Format.Phone is applied only to numbers that pass HasPhone.
            b.AddContent(245, HasPhone(me) ? Format.Phone(me.Phone) : "Nie połączono");
            b.CloseElement();
            // The change button is hidden while the form is open, so the flow cannot be restarted
            // midway.
            if (_phoneStep == 0)
            {
                b.OpenElement(246, "button");
                b.AddAttribute(247, "class", "v-btn v-btn-ghost sm");
                b.AddAttribute(248, "onclick", Click(StartPhone));
                b.AddAttribute(249, Scope);
                b.AddContent(250, HasPhone(me) ? "Zmień" : "Połącz");
                b.CloseElement();
            }
            b.CloseElement();
            if (_phoneStep > 0)
            {
                b.OpenElement(251, "div");
                b.AddAttribute(252, "class", "pp-form");
                b.AddAttribute(253, Scope);
                // Step 1 collects the number; any other non-zero step shows code entry.
                if (_phoneStep == 1)
                {
                    b.OpenElement(254, "input");
                    b.AddAttribute(255, "class", "v-input");
                    b.AddAttribute(256, "type", "tel");
                    b.AddAttribute(257, "inputmode", "tel");
                    b.AddAttribute(258, "placeholder", "+48 600 100 200");
                    b.AddAttribute(259, "aria-label", "Nowy numer telefonu");
                    AddBind(b, 260, _newPhone, v => _newPhone = v ?? "");
                    b.AddAttribute(262, Scope);
                    b.CloseElement();
                    b.AddMarkupContent(263, "\n");
                    b.OpenElement(264, "div");
                    b.AddAttribute(265, "class", "pp-actions");
                    b.AddAttribute(266, Scope);
                    b.OpenElement(267, "button");
                    b.AddAttribute(268, "class", "v-btn v-btn-ghost sm");
                    b.AddAttribute(269, "onclick", Click(CancelPhone));
                    b.AddAttribute(270, Scope);
                    b.AddContent(271, "Anuluj");
                    b.CloseElement();
                    b.AddMarkupContent(272, "\n");
                    b.OpenElement(273, "button");
                    b.AddAttribute(274, "class", "v-btn v-btn-primary sm");
                    // Send is enabled only when the text has at least nine digits, wherever they
                    // are. '+48 600 100 200' has 11 and passes, while '600 100' has 6 and does
                    // not; spaces and the plus sign are not counted.
                    b.AddAttribute(275, "disabled", _busy || _newPhone.Count(char.IsDigit) < 9);
                    b.AddAttribute(276, "onclick", Click(RequestPhone));
                    b.AddAttribute(277, Scope);
                    b.AddContent(278, "Wyślij kod SMS");
                    b.CloseElement();
                    b.CloseElement();
                }
                else
                {
                    b.OpenElement(279, "p");
                    b.AddAttribute(280, "class", "pp-hint");
                    b.AddAttribute(281, Scope);
                    b.AddContent(282, "Wpisz kod wysłany na ");
                    // The number is shown normalized and formatted, while _newPhone itself is sent
                    // to the server as typed.
                    b.AddContent(283, Format.Phone(Format.NormalizePhone(_newPhone)));
                    b.AddContent(284, ".");
                    b.CloseElement();
                    b.AddMarkupContent(285, "\n");
                    b.OpenElement(286, "input");
                    b.AddAttribute(287, "class", "v-input otp");
                    b.AddAttribute(288, "inputmode", "numeric");
                    b.AddAttribute(289, "maxlength", "6");
                    b.AddAttribute(290, "autocomplete", "one-time-code");
                    b.AddAttribute(291, "placeholder", "••••••");
                    b.AddAttribute(292, "aria-label", "Kod SMS");
                    AddBind(b, 293, _otp, v => _otp = v ?? "");
                    b.AddAttribute(295, Scope);
                    b.CloseElement();
                    b.AddMarkupContent(296, "\n");
                    b.OpenElement(297, "div");
                    b.AddAttribute(298, "class", "pp-actions");
                    b.AddAttribute(299, Scope);
                    b.OpenElement(300, "button");
                    b.AddAttribute(301, "class", "v-btn v-btn-ghost sm");
                    b.AddAttribute(302, "onclick", Click(CancelPhone));
                    b.AddAttribute(303, Scope);
                    b.AddContent(304, "Anuluj");
                    b.CloseElement();
                    b.AddMarkupContent(305, "\n");
                    b.OpenElement(306, "button");
                    b.AddAttribute(307, "class", "v-btn v-btn-primary sm");
                    // Confirm requires exactly six characters after trimming; the input's
                    // maxlength also caps typing at six.
                    b.AddAttribute(308, "disabled", _busy || _otp.Trim().Length != 6);
                    b.AddAttribute(309, "onclick", Click(ConfirmPhone));
                    b.AddAttribute(310, Scope);
                    b.AddContent(311, "Potwierdź");
                    b.CloseElement();
                    b.CloseElement();
                }
                b.CloseElement();
            }

            b.OpenElement(312, "div");
            b.AddAttribute(313, "class", "pp-row");
            b.AddAttribute(314, Scope);
            AddIcon(b, 315, "key", 20);
            b.AddMarkupContent(318, "\n");
            b.OpenElement(319, "span");
            b.AddAttribute(320, Scope);
            b.AddMarkupContent(321, "<small b-2zt2a4h0b2>Login i hasło</small>");
            // Without a password this shows that none is set; with one it shows the username, or a
            // generic text when there is no username.
            b.AddContent(322, !me.HasPassword ? "Nie ustawiono" : me.Username ?? "Hasło ustawione");
            b.CloseElement();
            if (!_pwdOpen)
            {
                b.OpenElement(323, "button");
                b.AddAttribute(324, "class", "v-btn v-btn-ghost sm");
                b.AddAttribute(325, "onclick", Click(OpenPwd));
                b.AddAttribute(326, Scope);
                b.AddContent(327, me.HasPassword ? "Zmień" : "Ustaw");
                b.CloseElement();
            }
            b.CloseElement();
            // As in the phone row, the open form replaces the Zmień/Ustaw button.
            if (_pwdOpen)
            {
                b.OpenElement(328, "div");
                b.AddAttribute(329, "class", "pp-form");
                b.AddAttribute(330, Scope);
                b.AddMarkupContent(331, "<label class=\"pp-lbl\" b-2zt2a4h0b2>Login (opcjonalnie)</label>\n");
                b.OpenElement(332, "input");
                b.AddAttribute(333, "class", "v-input");
                b.AddAttribute(334, "autocomplete", "username");
                b.AddAttribute(335, "placeholder", "np. jan.kowalski");
                AddBind(b, 336, _username, v => _username = v ?? "");
                b.AddAttribute(338, Scope);
                b.CloseElement();
                // The current-password field appears only when a password already exists;
                // otherwise _curPwd stays empty and SavePwd sends null.
                if (me.HasPassword)
                {
                    b.AddMarkupContent(339, "<label class=\"pp-lbl\" b-2zt2a4h0b2>Obecne hasło</label>\n");
                    b.OpenElement(340, "input");
                    b.AddAttribute(341, "class", "v-input");
                    b.AddAttribute(342, "type", "password");
                    b.AddAttribute(343, "autocomplete", "current-password");
                    AddBind(b, 344, _curPwd, v => _curPwd = v ?? "");
                    b.AddAttribute(346, Scope);
                    b.CloseElement();
                }
                b.AddMarkupContent(347, "<label class=\"pp-lbl\" b-2zt2a4h0b2>Nowe hasło</label>\n");
                b.OpenElement(348, "input");
                b.AddAttribute(349, "class", "v-input");
                b.AddAttribute(350, "type", "password");
                b.AddAttribute(351, "autocomplete", "new-password");
                AddBind(b, 352, _newPwd, v => _newPwd = v ?? "");
                b.AddAttribute(354, Scope);
                b.CloseElement();
                b.AddMarkupContent(355, "\n");
                b.AddMarkupContent(356, "<label class=\"pp-lbl\" b-2zt2a4h0b2>Powtórz nowe hasło</label>\n");
                b.OpenElement(357, "input");
                b.AddAttribute(358, "class", "v-input");
                b.AddAttribute(359, "type", "password");
                b.AddAttribute(360, "autocomplete", "new-password");
                AddBind(b, 361, _newPwd2, v => _newPwd2 = v ?? "");
                b.AddAttribute(363, Scope);
                b.CloseElement();
                b.AddMarkupContent(364, "\n");
                b.OpenElement(365, "p");
                b.AddAttribute(366, "class", "pp-hint");
                b.AddAttribute(367, Scope);
                // The rules come from the selected account's own service; with no service or no
                // policy, the built-in hint text is shown.
                var rules = Root.ServiceForAccount(_accKey)?.SecurityPolicy?.PasswordRules;
                b.AddContent(368, rules is not null ? "Wymagania organizacji: " + rules + "." : "Min. 8 znaków, w tym litera i cyfra.");
                b.CloseElement();
                b.AddMarkupContent(369, "\n");
                b.OpenElement(370, "div");
                b.AddAttribute(371, "class", "pp-actions");
                b.AddAttribute(372, Scope);
                b.OpenElement(373, "button");
                b.AddAttribute(374, "class", "v-btn v-btn-ghost sm");
                b.AddAttribute(375, "onclick", Click(ClosePwd));
                b.AddAttribute(376, Scope);
                b.AddContent(377, "Anuluj");
                b.CloseElement();
                b.AddMarkupContent(378, "\n");
                b.OpenElement(379, "button");
                b.AddAttribute(380, "class", "v-btn v-btn-primary sm");
                // Saving needs at least six characters in the new password and an exact match with
                // the repeat field.
                b.AddAttribute(381, "disabled", _busy || _newPwd.Length < 6 || _newPwd != _newPwd2);
                b.AddAttribute(382, "onclick", Click(SavePwd));
                b.AddAttribute(383, Scope);
                b.AddContent(384, "Zapisz");
                b.CloseElement();
                b.CloseElement();
                b.CloseElement();
            }

            b.OpenElement(385, "div");
            b.AddAttribute(386, "class", "pp-row");
            b.AddAttribute(387, Scope);
            // Inline static icon made of four squares; its markup carries the scope attribute so
            // scoped styles reach it.
            b.AddMarkupContent(388, "<svg width=\"20\" height=\"20\" viewBox=\"0 0 21 21\" aria-hidden=\"true\" b-2zt2a4h0b2>"
                + "<rect x=\"1\" y=\"1\" width=\"9\" height=\"9\" fill=\"#F25022\" b-2zt2a4h0b2></rect>"
                + "<rect x=\"11\" y=\"1\" width=\"9\" height=\"9\" fill=\"#7FBA00\" b-2zt2a4h0b2></rect>"
                + "<rect x=\"1\" y=\"11\" width=\"9\" height=\"9\" fill=\"#00A4EF\" b-2zt2a4h0b2></rect>"
                + "<rect x=\"11\" y=\"11\" width=\"9\" height=\"9\" fill=\"#FFB900\" b-2zt2a4h0b2></rect></svg>\n");
            b.OpenElement(389, "span");
            b.AddAttribute(390, Scope);
            b.AddMarkupContent(391, "<small b-2zt2a4h0b2>Microsoft 365</small>");
            // The linked state comes from the provider list; the UPN is shown when present,
            // otherwise a generic connected label.
            b.AddContent(392, !HasMs(me) ? "Nie połączono" : me.MicrosoftUpn ?? "Połączono");
            b.CloseElement();
            if (!HasMs(me))
            {
                b.OpenElement(393, "span");
                b.AddAttribute(394, "class", "pp-ms");
                // The tooltip explains why the button is disabled when Microsoft sign-in is not
                // available for this account.
                b.AddAttribute(395, "title", _msAvailable ? "Połącz konto Microsoft 365" : "Skonfiguruj Entra ID w appsettings");
                b.AddAttribute(396, Scope);
                b.OpenElement(397, "button");
                b.AddAttribute(398, "class", "v-btn v-btn-ghost sm");
                b.AddAttribute(399, "disabled", !_msAvailable);
                b.AddAttribute(400, "onclick", Click(LinkMs));
                b.AddAttribute(401, Scope);
                b.AddContent(402, "Połącz");
                b.CloseElement();
                b.CloseElement();
            }
            else
            {
                b.AddMarkupContent(403, "<span class=\"pp-dot on\" b-2zt2a4h0b2></span>");
            }
            b.CloseElement();
            b.AddMarkupContent(404, "\n");
            b.OpenComponent<TwoFactorSettings>(405);
            // Receives the account-specific service, which is null when the selected account has
            // none; Chat's fallback to Root is not used here.
            b.AddComponentParameter(406, "Api", Root.ServiceForAccount(_accKey));
            b.CloseComponent();
            // Both messages are shared by the phone and password forms, and whichever action ran
            // last set them.
            if (_secErr is not null)
            {
                b.OpenElement(407, "div");
                b.AddAttribute(408, "class", "pp-err");
                b.AddAttribute(409, "role", "alert");
                b.AddAttribute(410, Scope);
                b.AddContent(411, _secErr);
                b.CloseElement();
            }
            if (_secOk is not null)
            {
                b.OpenElement(412, "div");
                b.AddAttribute(413, "class", "pp-ok");
                b.AddAttribute(414, "role", "status");
                b.AddAttribute(415, Scope);
                b.AddContent(416, _secOk);
                b.CloseElement();
            }
            b.CloseElement();
            b.AddMarkupContent(417, "\n");

            // Dział, stanowisko, Teams
            b.OpenElement(418, "div");
            b.AddAttribute(419, "class", "v-card pp-card pp-list");
            b.AddAttribute(420, Scope);
            b.OpenElement(421, "div");
            b.AddAttribute(422, "class", "pp-row");
            b.AddAttribute(423, Scope);
            AddIcon(b, 424, "users", 20);
            b.OpenElement(427, "span");
            b.AddAttribute(428, Scope);
            b.AddMarkupContent(429, "<small b-2zt2a4h0b2>Dział</small>");
            b.AddContent(430, me.Department ?? "—");
            b.CloseElement();
            b.CloseElement();
            b.AddMarkupContent(431, "\n");
            b.OpenElement(432, "div");
            b.AddAttribute(433, "class", "pp-row");
            b.AddAttribute(434, Scope);
            AddIcon(b, 435, "user", 20);
            b.OpenElement(438, "span");
            b.AddAttribute(439, Scope);
            b.AddMarkupContent(440, "<small b-2zt2a4h0b2>Stanowisko</small>");
            b.AddContent(441, me.JobTitle ?? "—");
            b.CloseElement();
            b.CloseElement();
            b.AddMarkupContent(442, "\n");
            b.OpenElement(443, "div");
            b.AddAttribute(444, "class", "pp-row");
            b.AddAttribute(445, Scope);
            AddIcon(b, 446, "teams", 20);
            b.AddMarkupContent(449, "\n");
            b.OpenElement(450, "span");
            b.AddAttribute(451, Scope);
            b.AddMarkupContent(452, "<small b-2zt2a4h0b2>Microsoft Teams</small>");
            b.AddContent(453, me.TeamsLinked ? "Połączono" : "Niepołączono");
            b.CloseElement();
            b.AddMarkupContent(454, "\n");
            b.OpenElement(455, "span");
            // The dot lights up through the 'on' class when Teams is linked.
            b.AddAttribute(456, "class", "pp-dot " + (me.TeamsLinked ? "on" : ""));
            b.AddAttribute(457, Scope);
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
            b.AddMarkupContent(458, "\n");

            // Wylogowanie
            b.OpenElement(459, "div");
            b.AddAttribute(460, "class", "pp-out");
            b.AddAttribute(461, Scope);
            b.OpenElement(462, "button");
            b.AddAttribute(463, "class", "v-btn v-btn-danger");
            // Targets the selected account; SelAcc falls back to the primary account when the key
            // is not found.
            b.AddAttribute(464, "onclick", Click(() => { _logoutAcc = SelAcc; }));
            b.AddAttribute(465, Scope);
            AddIcon(b, 466, "logout", 18);
            b.AddContent(469, " Wyloguj");
            b.AddContent(470, Accounts.IsMulti ? " z " + SelAcc.OrgName : "");
            b.CloseElement();
            // The log-out-from-all button exists only when several accounts are present.
            if (Accounts.IsMulti)
            {
                b.OpenElement(471, "button");
                b.AddAttribute(472, "class", "v-btn v-btn-ghost pp-danger");
                b.AddAttribute(473, "onclick", Click(() => { _logoutAll = true; }));
                b.AddAttribute(474, Scope);
                b.AddContent(475, "Wyloguj ze wszystkich kont");
                b.CloseElement();
            }
            b.CloseElement();
            b.CloseElement();
        }
        // The dialogs below are rendered after the section closes, as its siblings, so they
        // overlay the panel.
        b.CloseElement();

        // Pytanie o odłączenie konta
        var confirm = _confirm;
        // The local copy is captured by the Disconnect lambda, so the click acts on the account
        // shown in this render.
        if (confirm is not null)
        {
            b.OpenElement(476, "div");
            b.AddAttribute(477, "class", "v-modal-backdrop");
            // Clicking the backdrop dismisses the modal. The dialog below stops click propagation,
            // so clicks inside it do not reach this handler.
            b.AddAttribute(478, "onclick", Click(() => { _confirm = null; }));
            b.AddAttribute(479, Scope);
            b.OpenElement(480, "div");
            b.AddAttribute(481, "class", "v-modal pp-dlg");
            b.AddAttribute(482, "role", "alertdialog");
            b.AddAttribute(483, "aria-label", "Odłącz konto");
            b.AddEventStopPropagationAttribute(484, "onclick", true);
            b.AddAttribute(485, Scope);
            b.OpenElement(486, "h3");
            b.AddAttribute(487, Scope);
            b.AddContent(488, "Odłączyć konto „");
            b.AddContent(489, confirm.OrgName);
            b.AddContent(490, "”?");
            b.CloseElement();
            b.AddMarkupContent(491, "\n");
            b.AddMarkupContent(492, "<p b-2zt2a4h0b2>Czaty tej organizacji znikną z tego urządzenia; dane zostają u organizacji.</p>\n");
            b.OpenElement(493, "div");
            b.AddAttribute(494, "class", "pp-actions");
            b.AddAttribute(495, Scope);
            b.OpenElement(496, "button");
            b.AddAttribute(497, "class", "v-btn v-btn-ghost");
            b.AddAttribute(498, "onclick", Click(() => { _confirm = null; }));
            b.AddAttribute(499, Scope);
            b.AddContent(500, "Anuluj");
            b.CloseElement();
            b.AddMarkupContent(501, "\n");
            b.OpenElement(502, "button");
            b.AddAttribute(503, "class", "v-btn v-btn-danger");
            // Stays disabled while Disconnect runs, because _busy is set at its start.
            b.AddAttribute(504, "disabled", _busy);
            b.AddAttribute(505, "onclick", Click(() => Disconnect(confirm)));
            b.AddAttribute(506, Scope);
            b.AddContent(507, "Odłącz");
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
        }

        // Pytanie o wylogowanie
        if (_logoutAcc is not null || _logoutAll)
        {
            // Opens when a single account or all accounts were chosen; LogoutTitle and the text
            // below choose their wording from the same two fields.
            b.OpenElement(508, "div");
            b.AddAttribute(509, "class", "v-modal-backdrop");
            b.AddAttribute(510, "onclick", Click(CloseLogout));
            b.AddAttribute(511, Scope);
            b.OpenElement(512, "div");
            b.AddAttribute(513, "class", "v-modal pp-dlg");
            b.AddAttribute(514, "role", "alertdialog");
            b.AddAttribute(515, "aria-label", "Wyloguj");
            b.AddEventStopPropagationAttribute(516, "onclick", true);
            b.AddAttribute(517, Scope);
            b.OpenElement(518, "h3");
            b.AddAttribute(519, Scope);
            b.AddContent(520, LogoutTitle);
            b.CloseElement();
            b.AddMarkupContent(521, "\n");
            b.OpenElement(522, "p");
            b.AddAttribute(523, Scope);
            // Logout-all and the single-account case get the full-session warning; logging out of
            // one of several accounts instead says the other organizations keep working.
            b.AddContent(524, _logoutAll || !Accounts.IsMulti
                ? "Na tym urządzeniu nie będzie aktywnej sesji – zalogujesz się ponownie numerem telefonu, hasłem lub Microsoft 365."
                : "Pozostałe organizacje będą działać bez zmian. Konto zniknie z listy na tym urządzeniu.");
            b.CloseElement();
            b.AddMarkupContent(525, "\n");
            b.OpenElement(526, "div");
            b.AddAttribute(527, "class", "pp-actions");
            b.AddAttribute(528, Scope);
            b.OpenElement(529, "button");
            b.AddAttribute(530, "class", "v-btn v-btn-ghost");
            b.AddAttribute(531, "onclick", Click(CloseLogout));
            b.AddAttribute(532, Scope);
            b.AddContent(533, "Anuluj");
            b.CloseElement();
            b.AddMarkupContent(534, "\n");
            b.OpenElement(535, "button");
            b.AddAttribute(536, "class", "v-btn v-btn-danger");
            b.AddAttribute(537, "disabled", _busy);
            // DoLogout closes this modal in its finally block, whether it succeeds or throws.
            b.AddAttribute(538, "onclick", Click(DoLogout));
            b.AddAttribute(539, Scope);
            b.AddContent(540, "Wyloguj");
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
        }

        // The add dialog is mounted only while _add is true; its OnClose callback clears the flag,
        // which removes the dialog on the next render.
        if (_add)
        {
            b.OpenComponent<AddAccountDialog>(541);
            // Null for a new organization, or a blocked account's server URL for re-login.
            b.AddComponentParameter(542, "Address", _addAddress);
            b.AddComponentParameter(543, "OnClose", EventCallback.Factory.Create(this, () => { _add = false; }));
            b.CloseComponent();
        }
    }
}
