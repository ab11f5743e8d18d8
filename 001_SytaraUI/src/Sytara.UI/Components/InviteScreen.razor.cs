/*
 * Drives a two-step invitation sign-up page that verifies a phone number with an SMS code and
 * creates an account on whichever server the invitation came from. Each parameter change first
 * resolves the target organisation. That yields an existing account's service or a freshly built
 * ApiChatService with a draft account, and every later call goes through Svc. OnParametersSetAsync
 * then loads the invitation and department list. SendCode moves the form from step 1 to step 2,
 * and Register submits everything. After a successful registration, a foreign account is persisted
 * and the app reloads into it. The markup is built by hand in BuildRenderTree, whose branches
 * depend on _loading, _info, _done and _step.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Sytara.Shared.Contracts;
using Sytara.UI.Services;

namespace Sytara.UI.Components;

/// <summary>
/// Public self-service registration from an invitation link
/// (<c>/invite/{token}?server=…</c>): the invitee verifies the phone with a one-time SMS code and
/// creates their own account — pending administrator approval. The screen is <b>multi-organisation
/// aware</b>: a link opens the target organisation's realm right away (its identity + department
/// picker), and if this device already has an account there the verification runs through that
/// account's service.
/// </summary>
[Route("/invite/{Token}")]
public class InviteScreen : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Invitation token from the route; it is passed unchanged to every invite call on Svc.
    /// </summary>
    [Parameter] public string Token { get; set; } = "";

    /// <summary>Optional <c>?server=</c> hint carrying the organisation the invitation was sent from.</summary>
    [SupplyParameterFromQuery(Name = "server")]
    public string? Server { get; set; }

    /// <summary>
    /// NavigationManager is used only to leave the page for the app root, after registration or
    /// from the login links.
    /// </summary>
    [Inject] NavigationManager Nav { get; set; } = default!;
    /// <summary>
    /// Used to read the primary account's token from localStorage and handed to any foreign
    /// ApiChatService.
    /// </summary>
    [Inject] IJSRuntime JS { get; set; } = default!;
    /// <summary>
    /// Looks up existing accounts by server URL, builds drafts and persists the new account after
    /// registration.
    /// </summary>
    [Inject] AccountManager Accounts { get; set; } = default!;
    /// <summary>
    /// The app's main chat service; it also maps account keys to their per-account services.
    /// </summary>
    [Inject] IChatService Chat { get; set; } = default!;

    /// <summary>The account whose realm the invitation belongs to — the foreign registration target.</summary>
    string? _accKey;
    /// <summary>
    /// Unsaved account for an organisation this device has no usable service for; non-null only
    /// while _foreign is in use.
    /// </summary>
    OrgAccount? _draft;
    /// <summary>
    /// Identity fetched for the draft's server; passed to SetPrimaryServerAsync when the new
    /// account becomes primary.
    /// </summary>
    OrgIdentity? _identity;
    /// <summary>
    /// True when the new foreign account should become the device's primary account rather than an
    /// extra one.
    /// </summary>
    bool _makePrimary;
    /// <summary>
    /// Dedicated service for an unknown organisation; owned by this component and released through
    /// DisposeForeign.
    /// </summary>
    ApiChatService? _foreign;

    /// <summary>
    /// Picks the service for every invite call: the foreign service if present, else the service
    /// mapped to _accKey (null stands for the primary account), else Chat itself.
    /// </summary>
    IChatService Svc => _foreign ?? Chat.ServiceForAccount(_accKey) ?? Chat;

    /// <summary>Resolves the invitation's organisation: the device's own realm, a known account
    /// realm, or an identity-only fetched target.</summary>
    async Task ResolveTarget()
    {
        // Cleared up front so that each outcome below either sets it again or leaves the primary
        // account selected.
        _accKey = null;
        // Without a server hint, any previous foreign service and draft are dropped, so Svc falls
        // back to the account-key lookup and then to Chat.
        if (string.IsNullOrWhiteSpace(Server)) { await DisposeForeign(); _draft = null; return; } // no organisation hint → the primary account
        // Normalising first lets FindByServer and the draft comparison below match the same server
        // written differently.
        var url = OrgAccount.NormalizeUrl(Server);
        // Holds the stored account whose server matches the normalised URL; null means this device
        // has none.
        var acct = Accounts.FindByServer(url);
        // A matching account counts only if Chat still has a live service for it; the primary
        // account is looked up with a null key.
        if (acct != null && Chat.ServiceForAccount(acct.IsPrimary ? null : acct.Key) != null)
        {
            // Switching to a known account discards any foreign service left over from an earlier
            // invitation.
            await DisposeForeign(); _draft = null;
            _accKey = acct.IsPrimary ? null : acct.Key; // known account realm, token active here
            return;
        }
        // Same organisation as the current draft: reuse the existing foreign service instead of
        // rebuilding it on every parameter pass.
        if (_foreign != null && _draft?.ServerUrl == url) return; // same invitation, keep going
        // Dispose the previous foreign service before it is replaced with one for a different
        // server.
        await DisposeForeign();
        // Fetched before the draft is built because both the draft and a later
        // SetPrimaryServerAsync use this identity.
        _identity = await AccountManager.FetchIdentityAsync(url);
        _draft = Accounts.Draft(url, _identity);
        // Stays null if localStorage cannot be read, because the call below swallows any interop
        // exception.
        string? primaryToken = null;
        // An interop failure (for example when JS is not yet available) is ignored, which makes
        // the device look as if it has no stored primary token.
        try { primaryToken = await JS.InvokeAsync<string?>("localStorage.getItem", Accounts.Primary.TokenStorageKey); } catch { }
        // The new account becomes primary only on a blank device: nobody signed in, no stored
        // primary token and no secondary accounts.
        _makePrimary = !Chat.IsSignedIn && string.IsNullOrEmpty(primaryToken) && !Accounts.Secondary.Any();
        // Marks the draft itself, so the sub-heading and the post-registration branch both see the
        // same choice.
        if (_makePrimary) _draft.IsPrimary = true;
        // Fresh UiState and options taken from the draft give this service its own base URL and
        // token storage key, separate from the app's accounts.
        _foreign = new ApiChatService(new UiState(), JS, new ApiChatOptions
        {
            BaseUrl = _draft.ServerUrl,
            TokenStorageKey = _draft.TokenStorageKey
        });
    }

    /// <summary>
    /// Clears the field before awaiting disposal, so a concurrent caller sees null and cannot
    /// dispose the same instance twice; disposal errors are swallowed.
    /// </summary>
    async Task DisposeForeign()
    {
        if (_foreign == null) return;
        var f = _foreign; _foreign = null;
        try { await f.DisposeAsync(); } catch { }
    }

    /// <summary>
    /// Releases a foreign service that was never handed over, for example when the user leaves
    /// before finishing.
    /// </summary>
    public async ValueTask DisposeAsync() => await DisposeForeign();

    /// <summary>
    /// Starts true so the first render shows the checking spinner instead of the invalid-invitation
    /// card.
    /// </summary>
    bool _loading = true;   // checking the invitation token + fetching the department list
    InviteInfoResponse? _info;
    /// <summary>
    /// Only values 1 and 2 are used; SendCode moves forward and Back returns to 1.
    /// </summary>
    int _step = 1;          // 1 = data + phone, 2 = SMS code + optional login
    /// <summary>
    /// _busy disables the submit buttons during a server call; _done switches the card to the
    /// success view.
    /// </summary>
    bool _busy, _done;
    string _name = "", _phone = "", _code = "";
    string _username = "", _password = "";
    /// <summary>
    /// When false, Register sends null username and password and the credential fields are not
    /// rendered.
    /// </summary>
    bool _withPassword;
    string _job = "", _dept = "", _email = "";
    /// <summary>
    /// Suggestions for the department datalist; free text is still accepted.
    /// </summary>
    IReadOnlyList<string> _departments = Array.Empty<string>();
    /// <summary>
    /// Message for the current step, shown by RenderError and reset at the start of each action.
    /// </summary>
    string? _error;

    /// <summary>The foreign organisation's own "couldn't send" reason, if its exchanges failed.</summary>
    string? ServerError => (_foreign ?? Chat.ServiceForAccount(_accKey))?.LastAuthError;

    // Invitee input rules — they drive the step-1 checks and keep the buttons honest.
    bool NameOk => _name.Trim().Length >= 3 && _name.Trim().Contains(' ');
    /// <summary>
    /// Trimmed length of at least 2; the department rule below is the same.
    /// </summary>
    bool JobOk => _job.Trim().Length >= 2;
    bool DeptOk => _dept.Trim().Length >= 2;
    bool EmailOk => _email.Trim().Length == 0
        || System.Text.RegularExpressions.Regex.IsMatch(_email.Trim(), "^[^@\\s]+@[^@\\s]+\\.[^@\\s]+$");
    /// <summary>
    /// Counts digits only, so spaces and a plus sign are ignored: "600 100 20" has 8 digits and
    /// fails, while adding one more digit passes.
    /// </summary>
    bool PhoneOk => _phone.Count(char.IsDigit) >= 9;

    /// <summary>
    /// Runs on first load and again whenever Token or the server query changes without remounting,
    /// so everything is recomputed from the parameters.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        // Shows the spinner again during an in-place navigation to another invitation.
        _loading = true;
        // Must come before any Svc call, because Svc reads _foreign and _accKey, which are set
        // here.
        await ResolveTarget();     // the organisation first — checking the token needs its URL
        // The requested Token drives the check — survives fast in-place navigations (no remount).
        _info = await Svc.GetInviteAsync(Token);
        // Departments are fetched only for a valid invitation; the invalid card needs nothing
        // more.
        if (_info?.Valid == true)
        {
            // Both calls go through Svc, so they reach the invitation's own organisation.
            _departments = await Svc.GetInviteDepartmentsAsync(Token);
            // Pre-fill the invited department when nothing was entered yet.
            if (_dept.Length == 0 && !string.IsNullOrEmpty(_info.Department)) _dept = _info.Department;
        }
        // Reset only after both awaits, so the form never renders with a stale department list.
        _loading = false;
    }

    /// <summary>
    /// Checks the step-1 fields in order and reports only the first failure; on success it asks the
    /// server to text a code and moves to step 2.
    /// </summary>
    async Task SendCode()
    {
        // Clears the previous message so a stale one does not stay next to a new attempt.
        _error = null;
        // The phone number is not rechecked here; PhoneOk is enforced through the submit button's
        // disabled state.
        if (!NameOk) { _error = "Podaj imię i nazwisko."; return; }
        if (!JobOk) { _error = "Podaj stanowisko."; return; }
        if (!DeptOk) { _error = "Wybierz lub wpisz dział."; return; }
        if (!EmailOk) { _error = "Nieprawidłowy adres e-mail."; return; }
        // Because the handler is async, Blazor renders once at the first await, so the busy label
        // shows while the request runs.
        _busy = true;
        // The untrimmed phone string is sent as typed, and the code field is emptied for the new
        // SMS.
        if (await Svc.RequestInviteCodeAsync(Token, _phone)) { _step = 2; _code = ""; }
        else _error = ServerError ?? "Nie udało się wysłać kodu.";
        // Reached on both outcomes, so the button is enabled again after a failure.
        _busy = false;
    }

    /// <summary>
    /// Returns to the data form with all entered values kept, so the user can correct the phone and
    /// request a new code.
    /// </summary>
    void Back() { _step = 1; _error = null; }

    /// <summary>
    /// Sends the complete registration in one request; on success it shows the done card, then
    /// leaves the page, persisting the account first when the target is a foreign organisation.
    /// </summary>
    async Task Register()
    {
        // _busy makes the submit button show its progress label and stay disabled while the
        // request is in flight.
        _error = null; _busy = true;
        // Name, code, job, department and email are trimmed; the password is sent as typed;
        // username and password are null unless the credentials box is ticked, and a blank email
        // becomes null.
        var request = new InviteRegisterRequest(_name.Trim(), _phone, _code.Trim(),
            _withPassword ? _username.Trim() : null,
            _withPassword ? _password : null,
            _job.Trim(), _dept.Trim(), _email.Trim().Length == 0 ? null : _email.Trim());
        // On failure the server's own reason is preferred over the generic message.
        if (await Svc.RegisterWithInviteAsync(Token, request))
        {
            // Forces an immediate render so the success card is visible during the delay below.
            _done = true; StateHasChanged();
            // Holds only when ResolveTarget built a draft and foreign service, meaning the device
            // had no account for this server.
            if (_foreign != null && _draft != null)
            {
                // Foreign realm: persist the account, then reload into it.
                if (_makePrimary)
                    await Accounts.SetPrimaryServerAsync(_draft.ServerUrl, _identity);
                else
                    await Accounts.AddAsync(_draft, _foreign.CurrentUser);
                // Disposed before the reload, after the account has been saved.
                await DisposeForeign();
                // Keeps the success card on screen briefly before leaving.
                await Task.Delay(900);
                // A forced reload restarts the app so it starts up with the newly stored account.
                Nav.NavigateTo(Nav.BaseUri, forceLoad: true, replace: true);   // full reload → boots into the new account
                return;
            }
            // Known-account path: the account already exists on this device, so a client-side
            // navigation is enough.
            await Task.Delay(900);                                         // let the "done" state be readable
            Nav.NavigateTo(Nav.BaseUri, forceLoad: false, replace: true);  // back to login;
                                                                           // after approval the user logs in with SMS.
        }
        else _error = ServerError ?? "Nie udało się utworzyć konta.";
        // Not reached on the foreign success path, which returns early and reloads the page
        // instead.
        _busy = false;
    }

    /// <summary>
    /// Client-side navigation to the app root, replacing this page in history.
    /// </summary>
    void GoLogin() => Nav.NavigateTo(Nav.BaseUri, forceLoad: false, replace: true);

    // ---- Layout ----

    /// <summary>Scoped-CSS attribute of this component's stylesheet.</summary>
    const string Scope = "b-eamjw0jqe6";

    /// <summary>
    /// Builds the page by hand. Sequence numbers are fixed constants per source position so Blazor
    /// can diff renders, and the gaps leave room for the helper methods' numbers.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        // Sets the browser tab title through the PageTitle component.
        b.OpenComponent<PageTitle>(0);
        b.AddAttribute(1, "ChildContent", (RenderFragment)(t => t.AddMarkupContent(2, "Zaproszenie – SYTARA")));
        b.CloseComponent();

        b.OpenElement(4, "div");
        b.AddAttribute(5, "class", "inv");
        // Every element carries the Scope attribute so the component's scoped stylesheet applies;
        // raw markup strings embed the same attribute literally.
        b.AddAttribute(6, Scope);
        // Decorative background layers, emitted as static markup.
        b.AddMarkupContent(7, "<div class=\"glow g1\" b-eamjw0jqe6></div><div class=\"glow g2\" b-eamjw0jqe6></div>");

        b.OpenElement(8, "div");
        b.AddAttribute(9, "class", "inv-inner");
        b.AddAttribute(10, Scope);

        b.OpenElement(11, "div");
        b.AddAttribute(12, "class", "logo-wrap");
        b.AddAttribute(13, Scope);
        b.OpenComponent<SytaraLogo>(14);
        b.AddComponentParameter(15, "Size", 44);
        b.AddComponentParameter(16, "ShowWordmark", true);
        b.CloseComponent();
        b.CloseElement();

        b.OpenElement(18, "div");
        b.AddAttribute(19, "class", "v-card card");
        b.AddAttribute(20, Scope);
        // Order matters: the spinner wins while loading, a missing or invalid invitation beats the
        // done state, and the form is shown only when valid and not finished.
        if (_loading)
            b.AddMarkupContent(21, "<div class=\"loading\" b-eamjw0jqe6><span class=\"spin\" b-eamjw0jqe6></span> Sprawdzanie zaproszenia…</div>");
        else if (_info == null || !_info.Valid)
            RenderInvalid(b);
        else if (_done)
            RenderDone(b);
        else
            RenderInvite(b, _info);
        b.CloseElement();

        // Footer numbers start at 296, above every number used by the body helpers (which end at
        // 294), so they never collide.
        b.OpenElement(296, "p");
        b.AddAttribute(297, "class", "foot");
        b.AddAttribute(298, Scope);
        // Login link shown under every card state.
        b.AddMarkupContent(299, "Masz już konto? ");
        b.OpenElement(300, "button");
        b.AddAttribute(301, "class", "linkbtn");
        b.AddAttribute(302, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoLogin));
        b.AddAttribute(303, Scope);
        b.AddMarkupContent(304, "Zaloguj się");
        b.CloseElement();
        b.CloseElement();

        // Shared footer links in dark style, with downloads hidden.
        b.OpenComponent<AppFooterLinks>(306);
        b.AddComponentParameter(307, "Dark", true);
        b.AddComponentParameter(308, "ShowDownloads", false);
        b.CloseComponent();

        b.CloseElement();
        b.CloseElement();
    }

    /// <summary>
    /// Card for a missing or rejected invitation; its only action leads to the login page.
    /// </summary>
    void RenderInvalid(RenderTreeBuilder b)
    {
        b.OpenElement(22, "div");
        b.AddAttribute(23, "class", "bad-ic");
        b.AddAttribute(24, Scope);
        b.OpenComponent<Icon>(25);
        b.AddComponentParameter(26, "Name", "link");
        b.AddComponentParameter(27, "Size", 28);
        b.CloseComponent();
        b.CloseElement();
        b.AddMarkupContent(29, "<h1 b-eamjw0jqe6>Zaproszenie nieważne</h1>");
        b.AddMarkupContent(30, "<p class=\"lead\" b-eamjw0jqe6>Ten link wygasł, został wykorzystany lub odwołany. Poproś administratora o nowe zaproszenie.</p>");
        b.OpenElement(31, "button");
        b.AddAttribute(32, "class", "v-btn v-btn-primary wide");
        b.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoLogin));
        b.AddAttribute(34, Scope);
        b.AddMarkupContent(35, "Przejdź do logowania");
        b.CloseElement();
    }

    /// <summary>
    /// Success card shown during the pause in Register before navigation.
    /// </summary>
    void RenderDone(RenderTreeBuilder b)
    {
        b.OpenElement(36, "div");
        b.AddAttribute(37, "class", "ok-ic");
        b.AddAttribute(38, Scope);
        b.OpenComponent<Icon>(39);
        b.AddComponentParameter(40, "Name", "check");
        b.AddComponentParameter(41, "Size", 30);
        b.CloseComponent();
        b.CloseElement();
        b.AddMarkupContent(43, "<h1 b-eamjw0jqe6>Witaj w SYTARA!</h1>");
        b.AddMarkupContent(44, "<p class=\"lead\" b-eamjw0jqe6>Konto zostało utworzone. Administrator zatwierdzi je wkrótce – do tego czasu możesz przejrzeć i poprawić swoje dane. Za chwilę przeniesiemy Cię dalej…</p>");
    }

    /// <summary>
    /// Main invitation card: heading, who invited, facts, step indicator, then the form for the
    /// current step.
    /// </summary>
    void RenderInvite(RenderTreeBuilder b, InviteInfoResponse info)
    {
        b.OpenElement(45, "div");
        b.AddAttribute(46, "class", "badge");
        b.AddAttribute(47, Scope);
        b.OpenComponent<Icon>(48);
        b.AddComponentParameter(49, "Name", "user-plus");
        b.AddComponentParameter(50, "Size", 14);
        b.CloseComponent();
        b.AddContent(51, " Zaproszenie do SYTARA");
        b.CloseElement();

        b.OpenElement(53, "h1");
        b.AddAttribute(54, Scope);
        // With a draft, the foreign organisation's name is shown; for known accounts a generic
        // heading is used.
        b.AddContent(55, _draft != null ? "Dołącz do organizacji " + _draft.OrgName : "Dołącz do zespołu");
        b.CloseElement();

        // Tells the invitee which server the account is created on and whether it becomes their
        // main or an additional account.
        if (_draft != null)
        {
            b.OpenElement(56, "p");
            b.AddAttribute(57, "class", "sub");
            b.AddAttribute(58, Scope);
            b.AddContent(59, "Konto zostanie utworzone na serwerze tej organizacji (");
            b.AddContent(60, _draft.ServerUrl);
            b.AddContent(61, ") i dodane jako ");
            b.AddContent(62, _makePrimary ? "Twoje konto" : "kolejne konto w aplikacji");
            b.AddContent(63, ".");
            b.CloseElement();
        }

        b.OpenElement(64, "p");
        b.AddAttribute(65, "class", "lead");
        b.AddAttribute(66, Scope);
        // Uses the inviter's name when the server provides one, otherwise a neutral sentence.
        if (!string.IsNullOrEmpty(info.InvitedBy))
        {
            b.OpenElement(67, "span");
            b.AddAttribute(68, Scope);
            b.OpenElement(69, "b");
            b.AddAttribute(70, Scope);
            // Added as content rather than markup, so the server-supplied name is HTML-encoded.
            b.AddContent(71, info.InvitedBy);
            b.CloseElement();
            b.AddMarkupContent(72, " zaprasza Cię do firmowego komunikatora.");
            b.CloseElement();
        }
        else
        {
            b.AddMarkupContent(73, "<span b-eamjw0jqe6>Zostałeś zaproszony do firmowego komunikatora.</span>");
        }
        b.CloseElement();

        RenderFacts(b, info);
        RenderSteps(b);

        // Any step value other than 1 shows the code form.
        if (_step == 1) RenderDataForm(b);
        else RenderCodeForm(b);
    }

    /// <summary>
    /// Lists up to three optional facts from the invitation: department, groups to join and expiry;
    /// each is rendered only when present.
    /// </summary>
    void RenderFacts(RenderTreeBuilder b, InviteInfoResponse info)
    {
        b.OpenElement(74, "div");
        b.AddAttribute(75, "class", "facts");
        b.AddAttribute(76, Scope);

        if (!string.IsNullOrEmpty(info.Department))
        {
            b.OpenElement(77, "div");
            b.AddAttribute(78, "class", "fact");
            b.AddAttribute(79, Scope);
            b.OpenComponent<Icon>(80);
            b.AddComponentParameter(81, "Name", "building");
            b.AddComponentParameter(82, "Size", 16);
            b.CloseComponent();
            b.OpenElement(83, "span");
            b.AddAttribute(84, Scope);
            b.AddMarkupContent(85, "<small b-eamjw0jqe6>Dział</small>");
            b.AddContent(86, info.Department);
            b.CloseElement();
            b.CloseElement();
        }

        // Every group title gets its own chip; an empty list hides the whole fact.
        if (info.GroupTitles.Count > 0)
        {
            b.OpenElement(87, "div");
            b.AddAttribute(88, "class", "fact");
            b.AddAttribute(89, Scope);
            b.OpenComponent<Icon>(90);
            b.AddComponentParameter(91, "Name", "users");
            b.AddComponentParameter(92, "Size", 16);
            b.CloseComponent();
            b.OpenElement(93, "span");
            b.AddAttribute(94, Scope);
            b.AddMarkupContent(95, "<small b-eamjw0jqe6>Dołączysz do grup</small>");
            b.OpenElement(96, "span");
            b.AddAttribute(97, "class", "chips");
            b.AddAttribute(98, Scope);
            foreach (var title in info.GroupTitles)
            {
                b.OpenElement(99, "span");
                b.AddAttribute(100, "class", "v-chip");
                b.AddAttribute(101, Scope);
                b.AddContent(102, title);
                b.CloseElement();
            }
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
        }

        // Pattern match skips the row when no expiry is set and unwraps the value otherwise.
        if (info.ExpiresAt is DateTimeOffset expires)
        {
            b.OpenElement(103, "div");
            b.AddAttribute(104, "class", "fact");
            b.AddAttribute(105, Scope);
            b.OpenComponent<Icon>(106);
            b.AddComponentParameter(107, "Name", "calls");
            b.AddComponentParameter(108, "Size", 16);
            b.CloseComponent();
            b.OpenElement(109, "span");
            b.AddAttribute(110, Scope);
            b.AddMarkupContent(111, "<small b-eamjw0jqe6>Ważne do</small>");
            // Converted to the browser's local time and formatted with Polish month names,
            // regardless of the browser's culture.
            b.AddContent(112, expires.ToLocalTime().ToString("d MMMM yyyy, HH:mm", new CultureInfo("pl-PL")));
            b.CloseElement();
            b.CloseElement();
        }

        b.CloseElement();
    }

    /// <summary>
    /// The first item is always marked on; the second is marked on once _step reaches 2.
    /// </summary>
    void RenderSteps(RenderTreeBuilder b)
    {
        b.OpenElement(113, "ol");
        b.AddAttribute(114, "class", "steps");
        b.AddAttribute(115, Scope);
        b.OpenElement(116, "li");
        b.AddAttribute(117, "class", _step >= 1 ? "on" : "");
        b.AddAttribute(118, Scope);
        b.AddContent(119, "Dane");
        b.CloseElement();
        b.OpenElement(121, "li");
        b.AddAttribute(122, "class", _step >= 2 ? "on" : "");
        b.AddAttribute(123, Scope);
        b.AddContent(124, "Weryfikacja SMS");
        b.CloseElement();
        b.CloseElement();
    }

    /// <summary>
    /// Uses five consecutive sequence numbers starting at seq, so callers leave a gap: 206 covers
    /// 206–210 before the button at 211, and 284 covers 284–288 before 289.
    /// </summary>
    void RenderError(RenderTreeBuilder b, int seq)
    {
        // Renders nothing when there is no message; the alert role lets screen readers announce
        // it.
        if (_error == null) return;
        b.OpenElement(seq, "div");
        b.AddAttribute(seq + 1, "class", "err");
        b.AddAttribute(seq + 2, "role", "alert");
        b.AddAttribute(seq + 3, Scope);
        b.AddContent(seq + 4, _error);
        b.CloseElement();
    }

    /// <summary>
    /// Step-1 form; submitting runs SendCode, and the submit button stays disabled until every
    /// field rule holds.
    /// </summary>
    void RenderDataForm(RenderTreeBuilder b)
    {
        b.OpenElement(125, "form");
        b.AddAttribute(126, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, SendCode));
        // Stops the browser's native form post so only the Blazor handler runs.
        b.AddEventPreventDefaultAttribute(127, "onsubmit", true);
        b.AddAttribute(128, Scope);

        b.AddMarkupContent(129, "<label class=\"lbl\" for=\"iname\" b-eamjw0jqe6>Imię i nazwisko</label>");
        b.OpenElement(130, "input");
        b.AddAttribute(131, "id", "iname");
        b.AddAttribute(132, "class", "v-input");
        b.AddAttribute(133, "autocomplete", "name");
        b.AddAttribute(134, "maxlength", "60");
        b.AddAttribute(135, "placeholder", "Jan Kowalski");
        b.AddAttribute(136, "value", BindConverter.FormatValue(_name));
        // Binding on oninput updates the field on every keystroke, so the rule properties and the
        // button's disabled state follow live.
        b.AddAttribute(137, "oninput", EventCallback.Factory.CreateBinder(this, value => _name = value, _name));
        b.SetUpdatesAttributeName("value");
        b.AddAttribute(138, Scope);
        b.CloseElement();

        b.OpenElement(140, "div");
        b.AddAttribute(141, "class", "row2");
        b.AddAttribute(142, Scope);

        b.OpenElement(143, "div");
        b.AddAttribute(144, Scope);
        b.AddMarkupContent(145, "<label class=\"lbl mt\" for=\"ijob\" b-eamjw0jqe6>Stanowisko</label>");
        b.OpenElement(146, "input");
        b.AddAttribute(147, "id", "ijob");
        b.AddAttribute(148, "class", "v-input");
        b.AddAttribute(149, "autocomplete", "organization-title");
        b.AddAttribute(150, "maxlength", "80");
        b.AddAttribute(151, "placeholder", "np. Specjalista ds. sprzedaży");
        b.AddAttribute(152, "value", BindConverter.FormatValue(_job));
        b.AddAttribute(153, "oninput", EventCallback.Factory.CreateBinder(this, value => _job = value, _job));
        b.SetUpdatesAttributeName("value");
        b.AddAttribute(154, Scope);
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(156, "div");
        b.AddAttribute(157, Scope);
        b.AddMarkupContent(158, "<label class=\"lbl mt\" for=\"idept\" b-eamjw0jqe6>Dział</label>");
        b.OpenElement(159, "input");
        b.AddAttribute(160, "id", "idept");
        b.AddAttribute(161, "class", "v-input");
        // Links the input to the datalist below, which offers the fetched departments while still
        // allowing free text.
        b.AddAttribute(162, "list", "inv-dept-list");
        b.AddAttribute(163, "maxlength", "80");
        b.AddAttribute(164, "placeholder", "Wybierz lub wpisz");
        b.AddAttribute(165, "value", BindConverter.FormatValue(_dept));
        b.AddAttribute(166, "oninput", EventCallback.Factory.CreateBinder(this, value => _dept = value, _dept));
        b.SetUpdatesAttributeName("value");
        b.AddAttribute(167, Scope);
        b.CloseElement();
        b.OpenElement(169, "datalist");
        b.AddAttribute(170, "id", "inv-dept-list");
        b.AddAttribute(171, Scope);
        foreach (var department in _departments)
        {
            b.OpenElement(172, "option");
            b.AddAttribute(173, "value", department);
            b.AddAttribute(174, Scope);
            b.CloseElement();
        }
        b.CloseElement();
        b.CloseElement();

        b.CloseElement();

        b.AddMarkupContent(176, "<label class=\"lbl mt\" for=\"imail\" b-eamjw0jqe6>E-mail <small class=\"opt\" b-eamjw0jqe6>(opcjonalnie)</small></label>");
        b.OpenElement(177, "input");
        b.AddAttribute(178, "id", "imail");
        b.AddAttribute(179, "class", "v-input");
        b.AddAttribute(180, "type", "email");
        b.AddAttribute(181, "autocomplete", "email");
        b.AddAttribute(182, "maxlength", "200");
        b.AddAttribute(183, "placeholder", "jan.kowalski@firma.example");
        b.AddAttribute(184, "value", BindConverter.FormatValue(_email));
        b.AddAttribute(185, "oninput", EventCallback.Factory.CreateBinder(this, value => _email = value, _email));
        b.SetUpdatesAttributeName("value");
        b.AddAttribute(186, Scope);
        b.CloseElement();
        b.OpenElement(188, "p");
        b.AddAttribute(189, "class", "sub");
        b.AddAttribute(190, Scope);
        // Shared explanatory text for the email field.
        b.AddContent(191, OrgModelText.EmailHint);
        b.CloseElement();

        b.AddMarkupContent(193, "<label class=\"lbl mt\" for=\"iphone\" b-eamjw0jqe6>Numer telefonu</label>");
        b.OpenElement(194, "input");
        b.AddAttribute(195, "id", "iphone");
        b.AddAttribute(196, "class", "v-input");
        b.AddAttribute(197, "type", "tel");
        b.AddAttribute(198, "inputmode", "tel");
        b.AddAttribute(199, "autocomplete", "tel");
        b.AddAttribute(200, "placeholder", "+48 600 100 200");
        b.AddAttribute(201, "value", BindConverter.FormatValue(_phone));
        b.AddAttribute(202, "oninput", EventCallback.Factory.CreateBinder(this, value => _phone = value, _phone));
        b.SetUpdatesAttributeName("value");
        b.AddAttribute(203, Scope);
        b.CloseElement();
        b.AddMarkupContent(205, "<p class=\"sub\" b-eamjw0jqe6>Numer służy do logowania i powiadomień. Wyślemy kod SMS.</p>");

        RenderError(b, 206);

        b.OpenElement(211, "button");
        b.AddAttribute(212, "type", "submit");
        b.AddAttribute(213, "class", "v-btn v-btn-primary wide");
        // Mirrors the SendCode checks and adds the phone digit count, so an incomplete form cannot
        // be submitted with the button.
        b.AddAttribute(214, "disabled", _busy || !NameOk || !PhoneOk || !JobOk || !DeptOk || !EmailOk);
        b.AddAttribute(215, Scope);
        b.AddContent(216, _busy ? "Wysyłanie…" : "Wyślij kod SMS");
        b.CloseElement();

        b.CloseElement();
    }

    /// <summary>
    /// Step-2 form; submitting runs Register with the code and, if ticked, the chosen login and
    /// password.
    /// </summary>
    void RenderCodeForm(RenderTreeBuilder b)
    {
        b.OpenElement(217, "form");
        b.AddAttribute(218, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, Register));
        b.AddEventPreventDefaultAttribute(219, "onsubmit", true);
        b.AddAttribute(220, Scope);

        b.OpenElement(221, "button");
        // Type button keeps this from submitting the form, so it only runs Back.
        b.AddAttribute(222, "type", "button");
        b.AddAttribute(223, "class", "v-btn v-btn-ghost back");
        b.AddAttribute(224, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Back));
        b.AddAttribute(225, Scope);
        b.OpenComponent<Icon>(226);
        b.AddComponentParameter(227, "Name", "back");
        b.AddComponentParameter(228, "Size", 16);
        b.CloseComponent();
        b.AddMarkupContent(229, " Zmień dane");
        b.CloseElement();

        b.OpenElement(231, "label");
        b.AddAttribute(232, "class", "lbl");
        b.AddAttribute(233, "for", "icode");
        b.AddAttribute(234, Scope);
        b.AddMarkupContent(235, "Kod z SMS wysłany na ");
        // Shows the number the code was sent to, normalised and formatted for display.
        b.AddContent(236, Format.Phone(Format.NormalizePhone(_phone)));
        b.CloseElement();

        b.OpenElement(238, "input");
        b.AddAttribute(239, "id", "icode");
        b.AddAttribute(240, "class", "v-input code");
        b.AddAttribute(241, "inputmode", "numeric");
        // Limits entry to six characters, which matches the submit rule below.
        b.AddAttribute(242, "maxlength", "6");
        b.AddAttribute(243, "autocomplete", "one-time-code");
        b.AddAttribute(244, "placeholder", "••••••");
        b.AddAttribute(245, "value", BindConverter.FormatValue(_code));
        b.AddAttribute(246, "oninput", EventCallback.Factory.CreateBinder(this, value => _code = value, _code));
        b.SetUpdatesAttributeName("value");
        b.AddAttribute(247, Scope);
        b.CloseElement();
        b.AddMarkupContent(249, "<div class=\"hint\" b-eamjw0jqe6>Kod demo: <b b-eamjw0jqe6>123456</b></div>");

        b.OpenElement(250, "label");
        b.AddAttribute(251, "class", "check");
        b.AddAttribute(252, Scope);
        b.OpenElement(253, "input");
        b.AddAttribute(254, "type", "checkbox");
        b.AddAttribute(255, "checked", BindConverter.FormatValue(_withPassword));
        // Checkbox binding uses onchange and the checked attribute; ticking it renders the
        // credentials box on the next render.
        b.AddAttribute(256, "onchange", EventCallback.Factory.CreateBinder(this, value => _withPassword = value, _withPassword));
        b.SetUpdatesAttributeName("checked");
        b.AddAttribute(257, Scope);
        b.CloseElement();
        b.AddMarkupContent(259, "<span b-eamjw0jqe6>Ustaw też login i hasło <small b-eamjw0jqe6>(opcjonalnie – logowanie bez SMS)</small></span>");
        b.CloseElement();

        // Rendered only when the box is ticked; values typed earlier stay in the fields after
        // unticking and are simply not sent.
        if (_withPassword)
        {
            b.OpenElement(260, "div");
            b.AddAttribute(261, "class", "pwd-box");
            b.AddAttribute(262, Scope);
            b.AddMarkupContent(263, "<label class=\"lbl\" for=\"iuser\" b-eamjw0jqe6>Login</label>");
            b.OpenElement(264, "input");
            b.AddAttribute(265, "id", "iuser");
            b.AddAttribute(266, "class", "v-input");
            b.AddAttribute(267, "autocomplete", "username");
            b.AddAttribute(268, "placeholder", "np. jan.kowalski");
            b.AddAttribute(269, "value", BindConverter.FormatValue(_username));
            b.AddAttribute(270, "oninput", EventCallback.Factory.CreateBinder(this, value => _username = value, _username));
            b.SetUpdatesAttributeName("value");
            b.AddAttribute(271, Scope);
            b.CloseElement();
            b.AddMarkupContent(273, "<label class=\"lbl mt\" for=\"ipwd\" b-eamjw0jqe6>Hasło</label>");
            b.OpenElement(274, "input");
            b.AddAttribute(275, "id", "ipwd");
            b.AddAttribute(276, "class", "v-input");
            b.AddAttribute(277, "type", "password");
            b.AddAttribute(278, "autocomplete", "new-password");
            b.AddAttribute(279, "value", BindConverter.FormatValue(_password));
            b.AddAttribute(280, "oninput", EventCallback.Factory.CreateBinder(this, value => _password = value, _password));
            b.SetUpdatesAttributeName("value");
            b.AddAttribute(281, Scope);
            b.CloseElement();
            b.AddMarkupContent(283, "<p class=\"sub\" b-eamjw0jqe6>Min. 8 znaków, w tym litera i cyfra.</p>");
            b.CloseElement();
        }

        RenderError(b, 284);

        b.OpenElement(289, "button");
        b.AddAttribute(290, "type", "submit");
        b.AddAttribute(291, "class", "v-btn v-btn-primary wide");
        // Enabled only for a code of exactly six characters after trimming and, if credentials are
        // wanted, a username of at least 3 trimmed characters and a password of at least 8.
        b.AddAttribute(292, "disabled", _busy || _code.Trim().Length != 6
            || _withPassword && (_username.Trim().Length < 3 || _password.Length < 8));
        b.AddAttribute(293, Scope);
        b.AddContent(294, _busy ? "Tworzenie konta…" : "Utwórz konto i dołącz");
        b.CloseElement();

        b.CloseElement();
    }
}
