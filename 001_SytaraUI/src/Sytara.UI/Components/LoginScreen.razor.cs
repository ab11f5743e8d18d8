/*
 * Renders the sign-in screen of the messenger and drives its sign-in flows: SMS code by phone
 * number, login and password, and an external Microsoft 365 sign-in. The component builds its
 * markup by hand in BuildRenderTree, and its private fields decide which branch each render shows.
 * On the phone path, SendCode moves `_step` from 1 to 2, and the code step then auto-submits
 * through Verify. When the server answers "totp_required", Verify and PasswordLogin set
 * `_needTotp`, and the matching form asks for a second code before it allows another submit. In
 * add mode the screen signs into an extra organization account and reports success through
 * OnSignedIn; otherwise it also lets the user change the primary server address, which reloads the
 * app.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Sytara.Shared.Contracts;
using Sytara.UI.Services;

namespace Sytara.UI.Components;

/// <summary>
/// Implements IDisposable only so that the resend countdown timer is stopped when the renderer
/// removes the component.
/// </summary>
public class LoginScreen : ComponentBase, IDisposable
{
    // Tryb logowania: telefon (kod SMS) albo login i hasło
    private enum Mode { Phone, Password }

    /// <summary>
    /// Attribute name added to every element this component renders, and written into each raw
    /// markup string, so that the component's scoped stylesheet rules match these elements.
    /// </summary>
    private const string Scope = "b-vithuzxmhy";

    /// <summary>Logowanie do kolejnego konta organizacji, nie do konta głównego.</summary>
    [Parameter] public bool AddMode { get; set; }
    /// <summary>
    /// Declared non-null, but it may be left unset; Svc then falls back to the injected Chat
    /// service.
    /// </summary>
    [Parameter] public IChatService Service { get; set; } = null!;
    [Parameter] public OrgAccount? AddAccount { get; set; }
    [Parameter] public EventCallback OnSignedIn { get; set; }
    [Inject] private AccountManager Accounts { get; set; } = null!;
    /// <summary>
    /// Set only when the active service is an ApiChatService, either the Service parameter itself
    /// or, failing that, what Chat.ServiceForAccount(null) returns. When it is null, the
    /// organization address editor is hidden, TotpRequested is false, and Verify and PasswordLogin
    /// call the overloads that take no TOTP argument.
    /// </summary>
    private ApiChatService? Api => Service as ApiChatService ?? Chat.ServiceForAccount(null);
    /// <summary>
    /// The service that every sign-in call goes through: the Service parameter when given, else the
    /// injected Chat.
    /// </summary>
    private IChatService Svc => Service ?? Chat;

    /// <summary>
    /// True while the primary server address is shown as an editable form instead of plain text.
    /// </summary>
    private bool _editOrg;
    private string? _orgError;
    private Mode _mode;
    private string? _error;
    private bool _busy;
    private bool _showPwd;
    /// <summary>
    /// Seconds left before the resend link appears. It counts down from 30 in StartTimer, and while
    /// it is above zero the code step shows a countdown instead of the button.
    /// </summary>
    private int _resendIn;
    /// <summary>
    /// Set after the server asks for a second factor. It adds the TOTP field to the current form
    /// and keeps submit disabled until at least 6 non-blank characters are entered.
    /// </summary>
    private bool _needTotp;
    private ElementReference _otpRef;
    private System.Threading.Timer? _timer;
    /// <summary>
    /// Asks OnAfterRenderAsync to focus the code input once step 2 has rendered, because `_otpRef`
    /// only exists after that render.
    /// </summary>
    private bool _focusOtp;
    private string _orgAddr = "";
    /// <summary>
    /// 1 shows the number entry form and 2 shows the code entry form. Step 2 is shown only while
    /// `_mode` is Phone.
    /// </summary>
    private int _step = 1;
    /// <summary>
    /// The selected country prefix. It sets the digit limit in OnPhoneInput (9 for +48, else 12)
    /// and the length check in SendCode.
    /// </summary>
    private string _prefix = "+48";
    private string _phone = "";
    private string _code = "";
    private string _login = "";
    private string _password = "";
    private string _totp = "";
    private AppInfo _appInfo = new();
    /// <summary>
    /// Defaults used by the first render, which runs before OnInitializedAsync has loaded the
    /// server's actual providers and app info.
    /// </summary>
    private AuthProvidersResponse _providers = new(true, true, false);

    /// <summary>
    /// Sequence numbers passed to the builder are fixed per source position so the renderer can
    /// diff renders. Each helper below is given a base number and uses a fixed offset range from
    /// it, and callers skip that whole range. For example, AddIcon at 73 uses 73 to 75, so the next
    /// element starts at 76.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "login " + (AddMode ? "add-mode" : ""));
        builder.AddAttribute(2, Scope);
        // The branding hero panel appears only on the primary sign-in screen, not when adding
        // another organization.
        if (!AddMode) RenderHero(builder);

        builder.OpenElement(66, "section");
        builder.AddAttribute(67, "class", "side");
        builder.AddAttribute(68, Scope);
        if (!string.IsNullOrWhiteSpace(_appInfo.LoginBanner))
        {
            builder.OpenElement(69, "div");
            builder.AddAttribute(70, "class", "banner");
            builder.AddAttribute(71, "role", "status");
            builder.AddAttribute(72, Scope);
            AddIcon(builder, 73, "info", 16);
            builder.OpenElement(76, "span");
            builder.AddAttribute(77, Scope);
            builder.AddContent(78, _appInfo.LoginBanner);
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(79, "div");
        builder.AddAttribute(80, "class", "v-card card");
        builder.AddAttribute(81, Scope);
        // The code step replaces the whole sign-in form, but only in phone mode at step 2.
        // Switching to password mode therefore hides it without resetting `_step`.
        if (_mode == Mode.Phone && _step == 2) RenderCodeStep(builder);
        else RenderSignIn(builder);
        builder.AddMarkupContent(388, "<p class=\"note\" b-vithuzxmhy>Konto zakłada administrator firmy lub otrzymasz link z zaproszeniem. Nie masz dostępu? Skontaktuj się z działem IT.</p>");
        // The demo button and the footer links are left out in add mode, so that screen shows only
        // the card with its forms.
        if (!AddMode)
        {
            builder.OpenElement(389, "button");
            builder.AddAttribute(390, "class", "linkbtn demo");
            builder.AddAttribute(391, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DemoLogin));
            builder.AddAttribute(392, "disabled", _busy);
            builder.AddAttribute(393, Scope);
            builder.AddContent(394, "Demo: zaloguj jako administrator");
            builder.CloseElement();
        }
        builder.CloseElement();

        if (!AddMode)
        {
            builder.OpenComponent<AppFooterLinks>(395);
            builder.AddComponentParameter(396, "Class", "side-foot");
            builder.CloseComponent();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderHero(RenderTreeBuilder builder)
    {
        builder.OpenElement(3, "section");
        builder.AddAttribute(4, "class", "hero");
        builder.AddAttribute(5, Scope);
        builder.AddMarkupContent(6, "<div class=\"glow g1\" b-vithuzxmhy></div><div class=\"glow g2\" b-vithuzxmhy></div>\n");
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "hero-inner");
        builder.AddAttribute(9, Scope);
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "logo-wrap");
        builder.AddAttribute(12, Scope);
        builder.OpenComponent<SytaraLogo>(13);
        builder.AddComponentParameter(14, "Size", 56);
        builder.AddComponentParameter(15, "ShowWordmark", true);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(16, "\n");
        // AddProp uses numbers seq to seq+8, so each list item starts 10 after the previous one
        // (21, 31, 41, 51).
        builder.AddMarkupContent(17, "<p class=\"tagline\" b-vithuzxmhy>Business Messenger</p>\n");
        builder.OpenElement(18, "ul");
        builder.AddAttribute(19, "class", "props");
        builder.AddAttribute(20, Scope);
        AddProp(builder, 21, "phone", "Logowanie numerem telefonu, loginem lub kontem Microsoft 365");
        builder.AddMarkupContent(30, "\n");
        AddProp(builder, 31, "chat", "Czaty, grupy i kanały firmowe");
        builder.AddMarkupContent(40, "\n");
        AddProp(builder, 41, "video", "Rozmowy głosowe i wideo w zespole");
        builder.AddMarkupContent(50, "\n");
        AddProp(builder, 51, "shield", "Dostęp kontrolowany przez administratora");
        builder.CloseElement();
        builder.AddMarkupContent(60, "\n");
        builder.OpenComponent<AppFooterLinks>(61);
        builder.AddComponentParameter(62, "Dark", true);
        builder.AddComponentParameter(63, "ShowLinks", false);
        builder.AddComponentParameter(64, "ShowVersion", false);
        builder.AddComponentParameter(65, "Class", "hero-dl");
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderCodeStep(RenderTreeBuilder builder)
    {
        builder.OpenElement(82, "button");
        builder.AddAttribute(83, "class", "v-btn v-btn-ghost back");
        builder.AddAttribute(84, "title", "Zmień numer");
        // ChangeNumber goes back to step 1 and keeps `_phone`, so the user edits the number they
        // entered instead of retyping it.
        builder.AddAttribute(85, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ChangeNumber));
        builder.AddAttribute(86, Scope);
        AddIcon(builder, 87, "back", 16);
        builder.AddMarkupContent(90, " Zmień numer");
        builder.CloseElement();
        builder.AddMarkupContent(91, "\n");
        builder.AddMarkupContent(92, "<h1 b-vithuzxmhy>Wpisz kod</h1>\n");
        builder.OpenElement(93, "p");
        builder.AddAttribute(94, "class", "lead");
        builder.AddAttribute(95, Scope);
        builder.AddMarkupContent(96, "Wysłaliśmy 6-cyfrowy kod na numer ");
        builder.OpenElement(97, "b");
        builder.AddAttribute(98, Scope);
        builder.AddContent(99, FullPhone);
        builder.CloseElement();
        builder.AddContent(100, ".");
        builder.CloseElement();
        builder.AddMarkupContent(101, "\n");

        builder.OpenElement(102, "form");
        builder.AddAttribute(103, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, Verify));
        // Stops the browser's native form submission, so pressing Enter runs only the Verify
        // handler and does not reload the page.
        builder.AddEventPreventDefaultAttribute(104, "onsubmit", true);
        builder.AddAttribute(105, Scope);
        builder.OpenElement(106, "div");
        builder.AddAttribute(107, "class", "otp");
        // The six span boxes below only mirror `_code`. Typing goes into the single input, so a
        // click anywhere in the box row moves focus to that input.
        builder.AddAttribute(108, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, FocusOtp));
        builder.AddAttribute(109, Scope);
        builder.OpenElement(110, "input");
        builder.AddAttribute(111, "class", "otp-input");
        builder.AddAttribute(112, "type", "text");
        builder.AddAttribute(113, "inputmode", "numeric");
        builder.AddAttribute(114, "autocomplete", "one-time-code");
        // Matches the 6-digit limit applied again in OnCodeInput, which also strips any non-digit
        // characters from pasted text.
        builder.AddAttribute(115, "maxlength", "6");
        builder.AddAttribute(116, "value", _code);
        builder.AddAttribute(117, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnCodeInput));
        builder.AddAttribute(118, "aria-label", "Kod weryfikacyjny");
        builder.AddAttribute(119, Scope);
        // Stores the input's reference so that FocusOtp can move focus to it after a render.
        builder.AddElementReferenceCapture(120, r => _otpRef = r);
        builder.CloseElement();
        // Every box reuses sequence numbers 121 to 124 on each pass, which the renderer accepts
        // for elements produced in a loop.
        for (int i = 0; i < 6; i++)
        {
            builder.OpenElement(121, "span");
            // Worked example: with `_code` = "12", boxes 0 and 1 are filled and box 2 gets "cur".
            // With 6 digits, Math.Min keeps "cur" on box 5 instead of moving past the last box.
            // Any pending error marks every box "bad".
            builder.AddAttribute(122, "class", "box " + (i < _code.Length ? "filled" : "") + " "
                + (i == Math.Min(_code.Length, 5) ? "cur" : "") + " " + (_error != null ? "bad" : ""));
            builder.AddAttribute(123, Scope);
            builder.AddContent(124, i < _code.Length ? _code[i].ToString() : "");
            builder.CloseElement();
        }
        builder.CloseElement();
        // AddTotp takes 125 to 135, so the error block starts at 136. AddError takes 136 to 140,
        // so the submit button starts at 141.
        if (_needTotp) AddTotp(builder, 125, "totp-sms");
        if (_error != null) AddError(builder, 136, _error);
        builder.OpenElement(141, "button");
        builder.AddAttribute(142, "type", "submit");
        builder.AddAttribute(143, "class", "v-btn v-btn-primary wide");
        // Submit stays disabled until all six digits are present and, when a second factor is
        // required, until the trimmed TOTP entry is at least 6 characters long.
        builder.AddAttribute(144, "disabled", _busy || _code.Length != 6 || _needTotp && _totp.Trim().Length < 6);
        builder.AddAttribute(145, Scope);
        builder.AddContent(146, _busy ? "Weryfikacja…" : "Zaloguj");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(147, "\n");

        builder.OpenElement(148, "div");
        builder.AddAttribute(149, "class", "resend");
        builder.AddAttribute(150, Scope);
        if (_resendIn > 0)
        {
            builder.OpenElement(151, "span");
            builder.AddAttribute(152, Scope);
            builder.AddMarkupContent(153, "Wyślij ponownie za 0:");
            // Two-digit format, so 30 shows as "0:30" and 5 as "0:05". The fixed "0:" prefix only
            // fits because the countdown starts at 30 seconds.
            builder.AddContent(154, _resendIn.ToString("00"));
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(155, "button");
            builder.AddAttribute(156, "class", "linkbtn");
            builder.AddAttribute(157, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Resend));
            builder.AddAttribute(158, Scope);
            builder.AddMarkupContent(159, "Wyślij kod ponownie");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(160, "\n");
        builder.AddMarkupContent(161, "<div class=\"hint\" b-vithuzxmhy>Kod demo: <b b-vithuzxmhy>123456</b></div>");
    }

    private void RenderSignIn(RenderTreeBuilder builder)
    {
        builder.OpenElement(162, "h1");
        builder.AddAttribute(163, Scope);
        builder.AddContent(164, AddMode ? "Zaloguj się do organizacji" : "Zaloguj się");
        builder.CloseElement();
        builder.AddMarkupContent(165, "\n");
        builder.AddMarkupContent(166, "<p class=\"lead\" b-vithuzxmhy>Wybierz sposób logowania do firmowego komunikatora.</p>");

        // In add mode the target organization is fixed by AddAccount and shown read-only. The
        // editable address appears only on the primary screen, and only when an ApiChatService is
        // available.
        if (AddMode && AddAccount is { } account)
        {
            builder.OpenElement(167, "div");
            builder.AddAttribute(168, "class", "org-addr");
            builder.AddAttribute(169, Scope);
            builder.OpenComponent<OrgBadge>(170);
            builder.AddComponentParameter(171, "Account", account);
            builder.CloseComponent();
            builder.AddContent(172, " ");
            builder.OpenElement(173, "b");
            builder.AddAttribute(174, Scope);
            builder.AddContent(175, account.OrgName);
            builder.CloseElement();
            builder.AddContent(176, " ");
            builder.OpenElement(177, "span");
            builder.AddAttribute(178, "class", "org-host");
            builder.AddAttribute(179, Scope);
            builder.AddContent(180, account.ServerUrl);
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (!AddMode && Api != null)
        {
            builder.OpenElement(181, "div");
            builder.AddAttribute(182, "class", "org-addr");
            builder.AddAttribute(183, Scope);
            builder.AddMarkupContent(184, "<label class=\"lbl\" for=\"orgaddr\" b-vithuzxmhy>Adres organizacji</label>");
            if (_editOrg)
            {
                builder.OpenElement(185, "form");
                builder.AddAttribute(186, "class", "org-row");
                builder.AddAttribute(187, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, SaveOrg));
                builder.AddEventPreventDefaultAttribute(188, "onsubmit", true);
                builder.AddAttribute(189, Scope);
                builder.OpenElement(190, "input");
                builder.AddAttribute(191, "id", "orgaddr");
                builder.AddAttribute(192, "class", "v-input");
                builder.AddAttribute(193, "placeholder", "np. sytara.firma.pl");
                builder.AddAttribute(194, "value", BindConverter.FormatValue(_orgAddr));
                // Binder plus SetUpdatesAttributeName gives two-way binding that updates
                // `_orgAddr` on every keystroke, not only on change.
                builder.AddAttribute(195, "oninput", EventCallback.Factory.CreateBinder(this, v => _orgAddr = v, _orgAddr));
                builder.SetUpdatesAttributeName("value");
                builder.AddAttribute(196, Scope);
                builder.CloseElement();
                builder.AddMarkupContent(197, "\n");
                builder.OpenElement(198, "button");
                builder.AddAttribute(199, "type", "submit");
                builder.AddAttribute(200, "class", "v-btn v-btn-primary");
                builder.AddAttribute(201, "disabled", _busy || string.IsNullOrWhiteSpace(_orgAddr));
                builder.AddAttribute(202, Scope);
                builder.AddContent(203, "Zapisz");
                builder.CloseElement();
                builder.CloseElement();
                if (_orgError != null) AddError(builder, 204, _orgError);
            }
            else
            {
                builder.OpenElement(209, "div");
                builder.AddAttribute(210, "class", "org-row");
                builder.AddAttribute(211, Scope);
                builder.OpenElement(212, "span");
                builder.AddAttribute(213, "class", "org-host");
                builder.AddAttribute(214, Scope);
                // The organization name and a separator are shown only when the name differs from
                // the account key. Otherwise only the server URL appears.
                builder.AddContent(215, Accounts.Primary.OrgName != Accounts.Primary.Key ? Accounts.Primary.OrgName + " · " : "");
                builder.AddContent(216, Accounts.Primary.ServerUrl);
                builder.CloseElement();
                builder.AddMarkupContent(217, "\n");
                builder.OpenElement(218, "button");
                builder.AddAttribute(219, "type", "button");
                builder.AddAttribute(220, "class", "linkbtn");
                // Entering edit mode fills the field with the current server URL, so the user
                // edits it instead of starting from empty.
                builder.AddAttribute(221, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
                {
                    _editOrg = true;
                    _orgAddr = Accounts.Primary.ServerUrl;
                }));
                builder.AddAttribute(222, Scope);
                builder.AddMarkupContent(223, "Zmień");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.OpenElement(224, "span");
        builder.AddAttribute(225, "class", "ms-wrap");
        builder.AddAttribute(226, "title", _providers.Microsoft ? "Zaloguj się kontem firmowym Microsoft 365 (Entra ID)" : "Skonfiguruj Entra ID w appsettings");
        builder.AddAttribute(227, Scope);
        builder.OpenElement(228, "button");
        builder.AddAttribute(229, "type", "button");
        builder.AddAttribute(230, "class", "ms-btn");
        // Disabled both when the server has not enabled Microsoft sign-in and while another
        // request is running.
        builder.AddAttribute(231, "disabled", !_providers.Microsoft || _busy);
        builder.AddAttribute(232, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Microsoft));
        builder.AddAttribute(233, Scope);
        builder.AddMarkupContent(234, "<svg width=\"20\" height=\"20\" viewBox=\"0 0 21 21\" aria-hidden=\"true\" b-vithuzxmhy><rect x=\"1\" y=\"1\" width=\"9\" height=\"9\" fill=\"#F25022\" b-vithuzxmhy></rect><rect x=\"11\" y=\"1\" width=\"9\" height=\"9\" fill=\"#7FBA00\" b-vithuzxmhy></rect>\n<rect x=\"1\" y=\"11\" width=\"9\" height=\"9\" fill=\"#00A4EF\" b-vithuzxmhy></rect><rect x=\"11\" y=\"11\" width=\"9\" height=\"9\" fill=\"#FFB900\" b-vithuzxmhy></rect></svg>\n");
        builder.AddMarkupContent(235, "<span b-vithuzxmhy>Zaloguj przez Microsoft 365</span>");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(236, "<div class=\"or\" b-vithuzxmhy><span b-vithuzxmhy>lub</span></div>");

        // The Phone / Password tabs appear only when password sign-in is enabled. Without it, the
        // phone form below is rendered whatever `_mode` holds.
        if (_providers.Password)
        {
            builder.OpenElement(237, "div");
            builder.AddAttribute(238, "class", "seg");
            builder.AddAttribute(239, "role", "tablist");
            builder.AddAttribute(240, "aria-label", "Sposób logowania");
            builder.AddAttribute(241, Scope);
            builder.OpenElement(242, "button");
            builder.AddAttribute(243, "role", "tab");
            builder.AddAttribute(244, "type", "button");
            builder.AddAttribute(245, "class", _mode == Mode.Phone ? "on" : "");
            builder.AddAttribute(246, "aria-selected", _mode == Mode.Phone);
            builder.AddAttribute(247, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetMode(Mode.Phone)));
            builder.AddAttribute(248, Scope);
            AddIcon(builder, 249, "phone", 15);
            builder.AddContent(252, " Telefon");
            builder.CloseElement();
            builder.AddMarkupContent(253, "\n");
            builder.OpenElement(254, "button");
            builder.AddAttribute(255, "role", "tab");
            builder.AddAttribute(256, "type", "button");
            builder.AddAttribute(257, "class", _mode == Mode.Password ? "on" : "");
            builder.AddAttribute(258, "aria-selected", _mode == Mode.Password);
            builder.AddAttribute(259, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetMode(Mode.Password)));
            builder.AddAttribute(260, Scope);
            AddIcon(builder, 261, "key", 15);
            builder.AddMarkupContent(264, " Login i hasło");
            builder.CloseElement();
            builder.AddMarkupContent(265, "\n");
            builder.OpenElement(266, "span");
            // The extra "right" class places the tab indicator under the second tab while password
            // mode is active.
            builder.AddAttribute(267, "class", "seg-ind " + (_mode == Mode.Password ? "right" : ""));
            builder.AddAttribute(268, Scope);
            builder.CloseElement();
            builder.CloseElement();
        }

        // Falls back to the phone form whenever password sign-in is disabled, even if `_mode` is
        // still Password from an earlier choice.
        if (_mode == Mode.Phone || !_providers.Password) RenderPhoneForm(builder);
        else RenderPasswordForm(builder);
    }

    private void RenderPhoneForm(RenderTreeBuilder builder)
    {
        builder.OpenElement(269, "form");
        builder.AddAttribute(270, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, SendCode));
        builder.AddEventPreventDefaultAttribute(271, "onsubmit", true);
        builder.AddAttribute(272, Scope);
        builder.AddMarkupContent(273, "<label class=\"lbl\" for=\"phone\" b-vithuzxmhy>Numer telefonu</label>\n");
        builder.OpenElement(274, "div");
        builder.AddAttribute(275, "class", "phone-row");
        builder.AddAttribute(276, Scope);
        builder.OpenElement(277, "select");
        builder.AddAttribute(278, "class", "v-input prefix");
        builder.AddAttribute(279, "aria-label", "Kierunkowy kraju");
        builder.AddAttribute(280, "value", BindConverter.FormatValue(_prefix));
        // The country prefix select updates on change, while the number field uses its own
        // OnPhoneInput handler instead of a binder so it can reformat what was typed.
        builder.AddAttribute(281, "onchange", EventCallback.Factory.CreateBinder(this, v => _prefix = v, _prefix));
        builder.SetUpdatesAttributeName("value");
        builder.AddAttribute(282, Scope);
        AddOption(builder, 283, "+48", "🇵🇱 +48");
        AddOption(builder, 288, "+49", "🇩🇪 +49");
        AddOption(builder, 293, "+44", "🇬🇧 +44");
        AddOption(builder, 298, "+420", "🇨🇿 +420");
        builder.CloseElement();
        builder.AddMarkupContent(302, "\n");
        builder.OpenElement(303, "input");
        builder.AddAttribute(304, "id", "phone");
        builder.AddAttribute(305, "class", "v-input num");
        builder.AddAttribute(306, "type", "tel");
        builder.AddAttribute(307, "inputmode", "tel");
        builder.AddAttribute(308, "autocomplete", "tel-national");
        builder.AddAttribute(309, "placeholder", "600 100 200");
        // Shows the grouped form built by OnPhoneInput. The bare digits are recovered later
        // through Digits.
        builder.AddAttribute(310, "value", _phone);
        builder.AddAttribute(311, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnPhoneInput));
        builder.AddAttribute(312, "aria-label", "Numer telefonu");
        builder.AddAttribute(313, Scope);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(314, "\n");
        builder.AddMarkupContent(315, "<p class=\"sub\" b-vithuzxmhy>Wyślemy jednorazowy kod SMS.</p>");
        if (_error != null) AddError(builder, 316, _error);
        builder.OpenElement(321, "button");
        builder.AddAttribute(322, "type", "submit");
        builder.AddAttribute(323, "class", "v-btn v-btn-primary wide");
        builder.AddAttribute(324, "disabled", _busy);
        builder.AddAttribute(325, Scope);
        builder.AddContent(326, _busy ? "Wysyłanie…" : "Dalej");
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderPasswordForm(RenderTreeBuilder builder)
    {
        builder.OpenElement(327, "form");
        builder.AddAttribute(328, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, PasswordLogin));
        builder.AddEventPreventDefaultAttribute(329, "onsubmit", true);
        builder.AddAttribute(330, Scope);
        builder.AddMarkupContent(331, "<label class=\"lbl\" for=\"login\" b-vithuzxmhy>Login lub numer telefonu</label>\n");
        builder.OpenElement(332, "input");
        builder.AddAttribute(333, "id", "login");
        builder.AddAttribute(334, "class", "v-input");
        builder.AddAttribute(335, "autocomplete", "username");
        builder.AddAttribute(336, "placeholder", "np. jan.kowalski");
        builder.AddAttribute(337, "value", BindConverter.FormatValue(_login));
        builder.AddAttribute(338, "oninput", EventCallback.Factory.CreateBinder(this, v => _login = v, _login));
        builder.SetUpdatesAttributeName("value");
        builder.AddAttribute(339, Scope);
        builder.CloseElement();
        builder.AddMarkupContent(340, "\n");
        builder.AddMarkupContent(341, "<label class=\"lbl mt\" for=\"pwd\" b-vithuzxmhy>Hasło</label>\n");
        builder.OpenElement(342, "div");
        builder.AddAttribute(343, "class", "pwd");
        builder.AddAttribute(344, Scope);
        builder.OpenElement(345, "input");
        builder.AddAttribute(346, "id", "pwd");
        builder.AddAttribute(347, "class", "v-input");
        // The visibility toggle switches only the input type. The typed value in `_password` is
        // unchanged.
        builder.AddAttribute(348, "type", _showPwd ? "text" : "password");
        builder.AddAttribute(349, "autocomplete", "current-password");
        builder.AddAttribute(350, "value", BindConverter.FormatValue(_password));
        builder.AddAttribute(351, "oninput", EventCallback.Factory.CreateBinder(this, v => _password = v, _password));
        builder.SetUpdatesAttributeName("value");
        builder.AddAttribute(352, Scope);
        builder.CloseElement();
        builder.AddMarkupContent(353, "\n");
        builder.OpenElement(354, "button");
        builder.AddAttribute(355, "type", "button");
        builder.AddAttribute(356, "class", "v-icon-btn eye");
        builder.AddAttribute(357, "title", _showPwd ? "Ukryj hasło" : "Pokaż hasło");
        builder.AddAttribute(358, "aria-label", "Pokaż hasło");
        builder.AddAttribute(359, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _showPwd = !_showPwd; }));
        builder.AddAttribute(360, Scope);
        AddIcon(builder, 361, _showPwd ? "lock" : "key", 16);
        builder.CloseElement();
        builder.CloseElement();
        if (_needTotp) AddTotp(builder, 364, "totp");
        if (_error != null) AddError(builder, 375, _error);
        builder.OpenElement(380, "button");
        builder.AddAttribute(381, "type", "submit");
        builder.AddAttribute(382, "class", "v-btn v-btn-primary wide");
        // Requires a non-blank login and a non-empty password. The password is not trimmed, so a
        // password of spaces counts as entered, while the login is trimmed.
        builder.AddAttribute(383, "disabled", _busy || _login.Trim().Length == 0 || _password.Length == 0 || _needTotp && _totp.Trim().Length < 6);
        builder.AddAttribute(384, Scope);
        builder.AddContent(385, _busy ? "Logowanie…" : "Zaloguj");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(386, "\n");
        builder.AddMarkupContent(387, "<p class=\"sub center\" b-vithuzxmhy>Hasło ustawisz w swoim profilu po zalogowaniu telefonem. Zapomniałeś? Administrator może je zresetować.</p>");
    }

    /// <summary>
    /// Uses numbers seq to seq+10. The `id` argument differs between the SMS step ("totp-sms") and
    /// the password form ("totp"), so each label's `for` points to its own input.
    /// </summary>
    private void AddTotp(RenderTreeBuilder builder, int seq, string id)
    {
        builder.AddMarkupContent(seq, $"<label class=\"lbl mt\" for=\"{id}\" {Scope}>Kod z aplikacji uwierzytelniającej</label>\n");
        builder.OpenElement(seq + 1, "input");
        builder.AddAttribute(seq + 2, "id", id);
        builder.AddAttribute(seq + 3, "class", "v-input");
        builder.AddAttribute(seq + 4, "inputmode", "text");
        builder.AddAttribute(seq + 5, "autocomplete", "one-time-code");
        // Allows up to 12 characters, longer than a 6-digit code, because the placeholder also
        // invites a recovery code.
        builder.AddAttribute(seq + 6, "maxlength", "12");
        builder.AddAttribute(seq + 7, "placeholder", "123456 lub kod odzyskiwania");
        builder.AddAttribute(seq + 8, "value", BindConverter.FormatValue(_totp));
        builder.AddAttribute(seq + 9, "oninput", EventCallback.Factory.CreateBinder(this, v => _totp = v, _totp));
        builder.SetUpdatesAttributeName("value");
        builder.AddAttribute(seq + 10, Scope);
        builder.CloseElement();
    }

    /// <summary>
    /// Uses numbers seq to seq+4, which is why callers leave five numbers free after it, for
    /// example 316 to 320 before the button at 321.
    /// </summary>
    private static void AddError(RenderTreeBuilder builder, int seq, string text)
    {
        builder.OpenElement(seq, "div");
        builder.AddAttribute(seq + 1, "class", "err");
        builder.AddAttribute(seq + 2, "role", "alert");
        builder.AddAttribute(seq + 3, Scope);
        builder.AddContent(seq + 4, text);
        builder.CloseElement();
    }

    private static void AddIcon(RenderTreeBuilder builder, int seq, string name, int size)
    {
        builder.OpenComponent<Icon>(seq);
        builder.AddComponentParameter(seq + 1, "Name", name);
        builder.AddComponentParameter(seq + 2, "Size", size);
        builder.CloseComponent();
    }

    private static void AddProp(RenderTreeBuilder builder, int seq, string icon, string text)
    {
        builder.OpenElement(seq, "li");
        builder.AddAttribute(seq + 1, Scope);
        builder.OpenElement(seq + 2, "span");
        builder.AddAttribute(seq + 3, "class", "dot");
        builder.AddAttribute(seq + 4, Scope);
        AddIcon(builder, seq + 5, icon, 16);
        builder.CloseElement();
        builder.AddContent(seq + 8, text);
        builder.CloseElement();
    }

    /// <summary>
    /// Option text is added as raw markup, so the flag emoji in the labels go in without any
    /// escaping.
    /// </summary>
    private static void AddOption(RenderTreeBuilder builder, int seq, string value, string text)
    {
        builder.OpenElement(seq, "option");
        builder.AddAttribute(seq + 1, "value", value);
        builder.AddAttribute(seq + 2, Scope);
        builder.AddMarkupContent(seq + 3, text);
        builder.CloseElement();
    }

    /// <summary>
    /// Resolves the typed address, then asks that server to identify itself. Only a non-null
    /// identity is saved as the new primary server. `_busy` covers just the identity lookup and
    /// keeps the Save button disabled while it runs.
    /// </summary>
    private async Task SaveOrg()
    {
        _orgError = null;
        _busy = true;
        // ParseAddress returns a tuple, and only its first item, the URL, is used here.
        var url = AccountManager.ParseAddress(_orgAddr).Item1;
        var identity = await AccountManager.FetchIdentityAsync(url);
        _busy = false;
        // On failure the form stays open with the error, and the saved primary server is
        // unchanged.
        if (identity is null) { _orgError = "Nie znaleziono serwera SYTARA pod tym adresem."; return; }
        await Accounts.SetPrimaryServerAsync(url, identity);
        await Accounts.ReloadAppAsync();       // nowy adres → przeładowanie aplikacji
    }
    private async Task AfterSignIn()
    {
        // Only add mode reports success to the parent, and only when the service actually shows a
        // signed-in state after the call.
        if (AddMode && Svc.IsSignedIn) await OnSignedIn.InvokeAsync();
    }
    // Serwer zażądał drugiego składnika (TOTP)
    private bool TotpRequested => Api?.LastAuthCode == "totp_required";
    /// <summary>
    /// Bare digits of the phone field with the grouping spaces removed, so "600 111 222" becomes
    /// "600111222".
    /// </summary>
    private string Digits => new string(_phone.Where(char.IsDigit).ToArray());
    private string FullPhone => Format.Phone(_prefix + Digits);
    /// <summary>
    /// The server's last authentication message, shown instead of this screen's fallback text
    /// whenever it is non-null.
    /// </summary>
    private string? ServerError => Api?.LastAuthError;

    protected override async Task OnInitializedAsync()
    {
        // fragment #error=… z powrotu logowania zewnętrznego; adres jest potem czyszczony
        var f = new Uri(Nav.Uri).Fragment.TrimStart('#');
        // Worked example: a fragment "#error=Access%20denied" becomes `_error` = "Access denied".
        // The navigation then goes to the base address with replace set to true, so the fragment
        // leaves the address bar without adding a history entry.
        if (f.StartsWith("error=", StringComparison.Ordinal))
        {
            _error = Uri.UnescapeDataString(f["error=".Length..]);
            Nav.NavigateTo(Nav.BaseUri, false, replace: true);
        }
        // The provider flags and app info replace the constructor defaults. The banner and the
        // Microsoft and password options appear or change on the render after these calls
        // complete.
        _providers = await Svc.GetAuthProvidersAsync();
        _appInfo = await Svc.GetAppInfoAsync();
    }

    /// <summary>
    /// Clears the error and any pending second-factor prompt, so a TOTP request raised by one
    /// method does not carry over to the other.
    /// </summary>
    private void SetMode(Mode m) { _mode = m; _error = null; _needTotp = false; _totp = ""; }

    // Numer w grupach po 3 cyfry, np. 600 111 222.
    private void OnPhoneInput(ChangeEventArgs e)
    {
        var max = _prefix == "+48" ? 9 : 12;
        string d = new((e.Value?.ToString() ?? "").Where(char.IsDigit).Take(max).ToArray());
        _phone = string.Join(" ", Enumerable.Range(0, (d.Length + 2) / 3)
            .Select(i => d.Substring(i * 3, Math.Min(3, d.Length - i * 3))));
        _error = null;
    }

    private async Task SendCode()
    {
        _error = null;
        // +48 numbers must have exactly 9 digits. Other prefixes need at least 6, and their upper
        // limit of 12 is already applied while typing.
        if (_prefix == "+48" ? Digits.Length != 9 : Digits.Length < 6)
        { _error = "Podaj poprawny numer telefonu."; return; }
        _busy = true;
        // The number is sent in full international form, for example "+48" + "600111222" gives
        // "+48600111222".
        var ok = await Svc.RequestCodeAsync(_prefix + Digits);
        _busy = false;
        // A false result is reported as no account for the number, and the screen stays on step 1.
        if (!ok) { _error = "Nie znaleziono konta dla tego numeru."; return; }
        // Clears any previous code, asks for focus on the code input after the next render, and
        // starts the 30-second resend countdown.
        _step = 2; _code = ""; _focusOtp = true;
        StartTimer();
    }

    private async Task OnCodeInput(ChangeEventArgs e)
    {
        // Keeps at most six digits from whatever was typed or pasted. Reaching six submits at
        // once, so the Zaloguj button is only needed when Verify returned early.
        _code = new((e.Value?.ToString() ?? "").Where(char.IsDigit).Take(6).ToArray());
        _error = null;
        if (_code.Length == 6) await Verify();
    }

    private async Task Verify()
    {
        // The `_busy` guard stops a second verification from starting while one is running, for
        // example when the auto-submit from OnCodeInput and a form submit overlap.
        if (_code.Length != 6 || _busy) return;
        _busy = true;
        // The TOTP value is passed only once the server has asked for it. Before that, the code
        // alone is sent.
        var ok = Api is { } a ? await a.VerifyCodeAsync(_prefix + Digits, _code, _needTotp ? _totp : null)
                              : await Svc.VerifyCodeAsync(_prefix + Digits, _code);
        _busy = false;
        if (ok) { await AfterSignIn(); return; }
        // The first "totp_required" answer only reveals the TOTP field, with no error. A repeat
        // while the field is already shown means the second factor was rejected, so the server's
        // message appears and the TOTP entry is cleared. Any other failure clears the SMS code and
        // refocuses the input for another try.
        if (TotpRequested) { if (_needTotp) { _error = ServerError; _totp = ""; } else { _error = null; } _needTotp = true; }
        else { _error = ServerError ?? "Nieprawidłowy kod. Spróbuj ponownie."; _code = ""; _focusOtp = true; }
    }

    private async Task PasswordLogin()
    {
        // Ignores a submit while a request is running. The button is also disabled then, but Enter
        // in a field can still submit the form.
        if (_busy) return;
        _busy = true; _error = null;
        var ok = Api is { } a ? await a.PasswordLoginAsync(_login, _password, _needTotp ? _totp : null)
                              : await Svc.PasswordLoginAsync(_login, _password);
        _busy = false;
        if (ok) { await AfterSignIn(); return; }
        // Follows the same TOTP rules as Verify. A plain failure clears only the password and
        // keeps the login, so the user can retype just the password.
        if (TotpRequested) { if (_needTotp) { _error = ServerError; _totp = ""; } else { _error = null; } _needTotp = true; }
        else { _error = ServerError ?? "Nieprawidłowy login lub hasło."; _password = ""; }
    }

    private async Task Microsoft()
    {
        _busy = true;
        // In add mode the target account is recorded before the external sign-in starts, which is
        // why this call must come before MicrosoftLoginAsync.
        if (AddMode && AddAccount is not null) await Accounts.BeginExternalAddAsync(AddAccount);
        await Svc.MicrosoftLoginAsync(null);
    }

    private async Task Resend()
    {
        _error = null;
        // Sends the code again to the same prefix and digits as the first request, then restarts
        // the countdown once the request returns.
        await Svc.RequestCodeAsync(_prefix + Digits);
        StartTimer();
    }

    private void ChangeNumber()
    {
        // Clears the code and any second-factor state along with the step, so the next number
        // starts a fresh flow. Stopping the timer leaves `_resendIn` at its current value.
        _step = 1; _code = ""; _error = null; _needTotp = false; _totp = "";
        StopTimer();
    }

    private async Task FocusOtp()
    {
        try { await _otpRef.FocusAsync(); } catch { /* element może jeszcze nie istnieć */ }
    }

    private async Task DemoLogin()
    {
        _busy = true; _error = null;
        // Signs in with a fixed number and the demo code that the code step's hint shows. The
        // verification is sent only if the code request succeeded.
        if (await Svc.RequestCodeAsync("+48600100200"))
            await Svc.VerifyCodeAsync("+48600100200", "123456");
        _busy = false;
    }

    private void StartTimer()
    {
        // Disposes any running timer first, so repeated sends never leave two timers counting down
        // the same field.
        StopTimer();
        _resendIn = 30;
        // The timer fires on a background thread after 1 second, then every second. InvokeAsync
        // moves each tick onto the component's dispatcher before it changes state and re-renders.
        _timer = new System.Threading.Timer(_ => _ = InvokeAsync(() =>
        {
            if (_resendIn > 0) _resendIn--;
            // The timer disposes itself on reaching zero, so no ticks run after the resend link
            // has appeared.
            if (_resendIn == 0) StopTimer();
            StateHasChanged();
        }), null, 1000, 1000);
    }

    private void StopTimer() { _timer?.Dispose(); _timer = null; }

    // Fokus dopiero po wyrenderowaniu kroku 2, gdy pole kodu istnieje już w drzewie komponentu.
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The focus request waits until after a render at step 2, because only then is the code
        // input in the page and `_otpRef` set. The flag is cleared first so later renders do not
        // steal focus again.
        if (_focusOtp && _step == 2)
        {
            _focusOtp = false;
            await FocusOtp();
        }
    }

    /// <summary>
    /// Disposing the timer here stops further ticks from calling InvokeAsync and StateHasChanged on
    /// a component that has been removed.
    /// </summary>
    public void Dispose() => StopTimer();
    /// <summary>
    /// Used in OnInitializedAsync to read the error fragment and then clear it from the address.
    /// </summary>
    [Inject] private NavigationManager Nav { get; set; } = null!;
    /// <summary>
    /// Fallback service for Svc, and the source of Api when the Service parameter is not an
    /// ApiChatService.
    /// </summary>
    [Inject] private IChatService Chat { get; set; } = null!;
}
