/*
 * Renders a contact's details card as a modal dialog with Blazor's render tree builder. Markup is
 * written by hand through small static helpers that open elements, add the component's scope
 * attribute and reserve fixed sequence numbers. The card first shows the Contact parameter's data.
 * OnParametersSetAsync then loads a richer status once per user id, and the computed properties
 * prefer that status over the contact fields. The action handlers open chats, start calls, create
 * invites or copy to the clipboard. They report results through the shared _msg/_err pair, which
 * the next render shows.
 */
#pragma warning disable 1591

namespace Sytara.UI.Components
{
    using Microsoft.AspNetCore.Components;
    using Microsoft.AspNetCore.Components.Rendering;
    using Microsoft.AspNetCore.Components.Web;
    using Microsoft.JSInterop;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net.Http.Json;
    using System.Threading.Tasks;
    using Sytara.Shared;
    using Sytara.Shared.Contracts;
    using Sytara.UI.Services;

    public class ContactCard : ComponentBase
    {
        [Parameter, EditorRequired] public ContactInfo Contact { get; set; } = default!;
        [Parameter] public EventCallback OnClose { get; set; }

        [Inject] NavigationManager Nav { get; set; } = default!;
        [Inject] IJSRuntime Js { get; set; } = default!;
        [Inject] ICallService Calls { get; set; } = default!;
        [Inject] UiState Ui { get; set; } = default!;

        [Inject] IChatService Chat { get; set; } = default!;
        /// <summary>
        /// _busy disables the admin invite button while Invite is running; _err only picks the
        /// styling of _msg, the single message line shared by Call, Invite and Copy.
        /// </summary>
        bool _busy, _err;
        string? _msg, _inviteLink;

        /// <summary>
        /// Null for contacts without a user id; otherwise whatever the chat service resolves, which
        /// also decides whether the avatar shows presence and which action row is rendered.
        /// </summary>
        SytaraUser? User => Contact.UserId is null
            ? null : Chat.GetUser(Contact.UserId);
        bool IsAdmin => Chat.CurrentUser?.Role == UserRole.Administrator;

        // bogata kartka – pobierana jednorazowo dla danej osoby
        UserStatusInfo? _status;
        /// <summary>
        /// Holds the user id that the last status load was started for, so repeated parameter sets
        /// for the same person do not fetch again.
        /// </summary>
        string? _loadedFor;
        /// <summary>
        /// Each of these properties falls back from the loaded status to the contact's own field,
        /// so the card gets fuller once the status arrives without changing its layout.
        /// </summary>
        string? JobTitle => _status?.JobTitle ?? Contact.JobTitle;
        string? Department => _status?.Department ?? Contact.Department;
        string? CompanyName => _status?.CompanyName ?? Contact.CompanyName;
        string CompanyColor => _status?.CompanyColor
            ?? Chat.GetCompany(Contact.CompanyId)?.Color ?? "var(--muted)";
        // linia eyebrow: stanowisko · dział
        string JobLine => string.Join(" · ",
            new[] { JobTitle, Department }.Where(x => !string.IsNullOrWhiteSpace(x)));
        /// <summary>
        /// The status value wins; otherwise only contacts whose Source is "microsoft" get an
        /// account, taken from Upn or else Mail, so a contact from any other source with a mail
        /// address still has no Teams link.
        /// </summary>
        string? TeamsUpn => _status?.TeamsUpn
            ?? (Contact.Source == "microsoft" ? (Contact.Upn ?? Contact.Mail) : null);
        /// <summary>
        /// The account is escaped into the query string; a null or blank account gives null, and
        /// callers use that to show a disabled Teams button or none at all.
        /// </summary>
        string? TeamsUrl => string.IsNullOrWhiteSpace(TeamsUpn) ? null
            : $"https://teams.microsoft.com/l/chat/0/0?users={Uri.EscapeDataString(TeamsUpn)}";

        // atrybut zakresu izolowanych stylów komponentu
        const string Scope = "b-kcqoepar40";

        /// <summary>
        /// Sequence numbers are literal and spaced so each helper's fixed offsets fit between
        /// calls, which keeps them stable across renders for Blazor's diffing. For example,
        /// ActButton at 160 uses 160 to 173, and the next button starts at 180.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder b)
        {
            Open(b, 0, "div", "v-modal-backdrop cc-bd");
            // A click on the backdrop closes the card; the inner dialog stops click propagation so
            // clicks inside it do not reach this handler.
            b.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
            Open(b, 10, "div", "v-modal cc");
            b.AddEventStopPropagationAttribute(13, "onclick", true);
            b.AddAttribute(14, "role", "dialog");
            b.AddAttribute(15, "aria-modal", "true");
            b.AddAttribute(16, "aria-label", "Kontakt: " + Contact.DisplayName);

            Open(b, 20, "button", "v-icon-btn cc-close");
            b.AddAttribute(23, "aria-label", "Zamknij");
            b.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
            AddIcon(b, 25, "close", 20);
            b.CloseElement();

            Open(b, 40, "div", "cc-head");
            b.OpenComponent<Avatar>(43);
            // Without a resolved user a placeholder built from the contact is passed instead, and
            // presence is turned off because there is no live user behind it.
            b.AddComponentParameter(44, "User", User ?? ContactsPanel.Fake(Contact));
            b.AddComponentParameter(45, "Size", 84);
            b.AddComponentParameter(46, "ShowPresence", User is not null);
            b.CloseComponent();
            Open(b, 50, "h3");
            b.AddContent(53, Contact.DisplayName);
            b.CloseElement();
            var jobLine = JobLine;
            if (!string.IsNullOrEmpty(jobLine))
            {
                Open(b, 60, "p", "cc-job");
                b.AddContent(63, jobLine);
                b.CloseElement();
            }
            // The company badge appears only when a company name is known; the source badges
            // depend only on the contact itself.
            Open(b, 70, "div", "cc-badges");
            var company = CompanyName;
            if (!string.IsNullOrEmpty(company))
            {
                Open(b, 80, "span", "cc-company");
                CompanyDot(b, 83);
                b.AddContent(87, company);
                b.CloseElement();
            }
            if (Contact.IsSytaraUser) Span(b, 90, "ct-badge sytara", "SYTARA");
            if (Contact.Source == "microsoft") Span(b, 100, "ct-badge ms", "Microsoft 365");
            b.CloseElement();
            // Closes the head block; the first CloseElement above ended the badge row.
            b.CloseElement();

            // Once the status is loaded it replaces the last-seen line; before that, or if loading
            // failed, a known user still gets the last-seen text.
            if (_status is not null)
            {
                Open(b, 120, "div", "cc-status");
                b.OpenComponent<UserStatusBlock>(123);
                b.AddComponentParameter(124, "Status", _status);
                b.CloseComponent();
                b.CloseElement();
            }
            else if (User is not null)
            {
                Open(b, 130, "p", "cc-pres");
                b.AddContent(133, Format.LastSeen(User));
                b.CloseElement();
            }

            // Full actions (chat, voice, video, Teams, more info) need both the flag and a user
            // id, because Write, Call and Info use Contact.UserId. Every other contact only gets a
            // Teams link and the invite button.
            if (Contact.IsSytaraUser && Contact.UserId is not null)
            {
                Open(b, 140, "div", "cc-actions4");
                ActButton(b, 160, "cc-act primary", Write, "chat", "Napisz");
                ActButton(b, 180, "cc-act", () => Call(false), "phone", "Zadzwoń");
                ActButton(b, 200, "cc-act", () => Call(true), "video", "Wideo");
                var teamsUrl = TeamsUrl;
                if (teamsUrl is not null)
                {
                    Open(b, 220, "a", "cc-act");
                    b.AddAttribute(223, "href", teamsUrl);
                    b.AddAttribute(224, "target", "_blank");
                    b.AddAttribute(225, "rel", "noopener noreferrer");
                    b.AddAttribute(226, "title", "Otwórz czat w Microsoft Teams");
                    ActIcon(b, 227, "teams");
                    Span(b, 233, null, "Teams");
                    b.CloseElement();
                }
                else
                {
                    // Without a Teams account the button stays visible but disabled, with the
                    // explanatory tooltip placed on the wrapping span.
                    Open(b, 240, "span", "cc-act-wrap");
                    b.AddAttribute(243, "title", "Brak konta Microsoft 365");
                    Open(b, 244, "button", "cc-act");
                    b.AddAttribute(247, "disabled");
                    b.AddAttribute(248, "aria-label", "Teams – brak konta Microsoft 365");
                    ActIcon(b, 249, "teams");
                    Span(b, 255, null, "Teams");
                    b.CloseElement();
                    b.CloseElement();
                }
                b.CloseElement();

                Open(b, 280, "button", "cc-more");
                b.AddAttribute(283, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Info));
                Span(b, 284, null, "Informacje o kontakcie");
                AddIcon(b, 288, "chevron-right", 16);
                b.CloseElement();
            }
            else
            {
                Open(b, 300, "div", "cc-actions");
                var teamsUrl = TeamsUrl;
                if (teamsUrl is not null)
                {
                    Open(b, 320, "a", "v-btn v-btn-ghost");
                    b.AddAttribute(323, "href", teamsUrl);
                    b.AddAttribute(324, "target", "_blank");
                    b.AddAttribute(325, "rel", "noopener noreferrer");
                    AddIcon(b, 326, "teams", 18);
                    b.AddContent(329, " Teams");
                    b.CloseElement();
                }
                // Only administrators get a working invite button; for everyone else a disabled
                // copy is rendered with a tooltip naming the administrator.
                if (IsAdmin)
                {
                    Open(b, 340, "button", "v-btn v-btn-mint");
                    b.AddAttribute(343, "disabled", _busy);
                    b.AddAttribute(344, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Invite));
                    AddIcon(b, 345, "user-plus", 18);
                    b.AddContent(348, " Zaproś do SYTARA");
                    b.CloseElement();
                }
                else
                {
                    Open(b, 360, "span");
                    b.AddAttribute(363, "title", "Zaproszenia do SYTARA wysyła administrator");
                    Open(b, 364, "button", "v-btn v-btn-ghost");
                    b.AddAttribute(367, "disabled");
                    AddIcon(b, 368, "user-plus", 18);
                    b.AddContent(371, " Zaproś do SYTARA");
                    b.CloseElement();
                    b.CloseElement();
                }
                b.CloseElement();
            }

            if (_msg is not null)
            {
                // With _err false the class ends with a trailing space, which the browser ignores.
                Open(b, 400, "p", "cc-msg " + (_err ? "err" : ""));
                b.AddAttribute(403, "role", "status");
                b.AddContent(404, _msg);
                b.CloseElement();
            }

            // The invite block appears only after a successful Invite; the mail button also needs
            // a non-blank address, since MailTo puts Contact.Mail straight into the link.
            if (_inviteLink is not null)
            {
                Open(b, 420, "div", "cc-invite");
                Open(b, 423, "code");
                b.AddContent(426, _inviteLink);
                b.CloseElement();
                Open(b, 430, "button", "v-btn v-btn-primary");
                b.AddAttribute(433, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CopyInvite));
                AddIcon(b, 434, "copy", 16);
                b.AddContent(437, " Kopiuj");
                b.CloseElement();
                if (!string.IsNullOrWhiteSpace(Contact.Mail))
                {
                    Open(b, 440, "a", "v-btn v-btn-ghost");
                    b.AddAttribute(443, "href", MailTo());
                    AddIcon(b, 444, "send", 16);
                    b.AddContent(447, " Wyślij e-mailem");
                    b.CloseElement();
                }
                b.CloseElement();
            }

            Open(b, 500, "dl", "cc-details");
            // Each Row is its own fragment with its own sequence numbering, and it renders nothing
            // for a blank value, so missing fields leave no empty rows.
            b.AddContent(503, Row("phone", "Telefon komórkowy", Contact.MobilePhone, true));
            b.AddContent(504, Row("phone", "Telefon służbowy", Contact.BusinessPhone, true));
            b.AddContent(505, Row("doc", "E-mail", Contact.Mail, false));
            // The Microsoft account row is skipped when it matches the mail address ignoring case,
            // so the same address is not listed twice.
            if (!string.IsNullOrWhiteSpace(Contact.Upn)
                && !string.Equals(Contact.Upn, Contact.Mail, StringComparison.OrdinalIgnoreCase))
                b.AddContent(506, Row("key", "Konto Microsoft", Contact.Upn, false));
            // Read again because the company row needs the same value as the badge; the company
            // row is built inline instead of with Row because it includes the colour dot.
            company = CompanyName;
            if (!string.IsNullOrEmpty(company))
            {
                Open(b, 520, "div", "cc-row");
                AddIcon(b, 523, "building", 18);
                Open(b, 526, "div");
                Span(b, 529, null, "Firma", "dt");
                Open(b, 533, "dd");
                CompanyDot(b, 536);
                b.AddContent(540, company);
                b.CloseElement();
                b.CloseElement();
                b.CloseElement();
            }
            b.AddContent(560, Row("users", "Dział", Department, false));
            b.AddContent(561, Row("user", "Stanowisko", JobTitle, false));
            // These three closes end the details list, the dialog and the backdrop, in that order.
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
        }

        /// <summary>
        /// Uses seq for the element, seq + 1 for the optional class and seq + 2 for the scope
        /// attribute, so every element gets the scoped-style attribute. Callers leave at least
        /// three numbers per Open.
        /// </summary>
        static void Open(RenderTreeBuilder b, int seq, string tag, string? cls = null)
        {
            b.OpenElement(seq, tag);
            if (cls is not null) b.AddAttribute(seq + 1, "class", cls);
            b.AddAttribute(seq + 2, Scope);
        }

        static void AddIcon(RenderTreeBuilder b, int seq, string name, int size)
        {
            b.OpenComponent<Icon>(seq);
            b.AddComponentParameter(seq + 1, "Name", name);
            b.AddComponentParameter(seq + 2, "Size", size);
            b.CloseComponent();
        }

        /// <summary>
        /// Occupies seq to seq + 3; the tag parameter lets the same helper emit the dt label cells.
        /// </summary>
        static void Span(RenderTreeBuilder b, int seq, string? cls, string text, string tag = "span")
        {
            Open(b, seq, tag, cls);
            b.AddContent(seq + 3, text);
            b.CloseElement();
        }

        static void ActIcon(RenderTreeBuilder b, int seq, string name)
        {
            // Occupies seq to seq + 5: the wrapper span through Open, then the 20-pixel icon from
            // seq + 3.
            Open(b, seq, "span", "cc-ic");
            AddIcon(b, seq + 3, name, 20);
            b.CloseElement();
        }

        void ActButton(RenderTreeBuilder b, int seq, string cls, Func<Task> onClick, string icon, string label)
        {
            Open(b, seq, "button", cls);
            // The handler goes at seq + 3, right after Open's three numbers; the icon and label
            // follow at seq + 4 and seq + 10.
            b.AddAttribute(seq + 3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
            ActIcon(b, seq + 4, icon);
            Span(b, seq + 10, null, label);
            b.CloseElement();
        }

        void CompanyDot(RenderTreeBuilder b, int seq)
        {
            Open(b, seq, "span", "cc-cdot");
            // The colour may be a CSS variable expression such as the muted fallback, which works
            // as a background value.
            b.AddAttribute(seq + 3, "style", "background:" + CompanyColor);
            b.CloseElement();
        }

        protected override async Task OnParametersSetAsync()
        {
            var uid = Contact.UserId;
            // Only a change of user id resets and reloads; for a contact without an id, _status is
            // cleared and nothing is fetched.
            if (uid == _loadedFor) return;
            // _loadedFor is set before the await, so a parameter update for the same person while
            // the request is pending does not start a second one.
            _loadedFor = uid; _status = null;
            if (uid is null) return;
            try
            {
                // wynik akceptowany tylko gdy karta wciąż dotyczy tej osoby
                var s = await Chat.GetUserStatusAsync(uid);
                // For example, if the card switches from person A to person B before A's status
                // returns, the uid no longer matches Contact.UserId, and A's result is dropped.
                if (uid == Contact.UserId) _status = s;
            }
            catch { }  // brak połączenia / starszy serwer – zostaje podstawowa kartka
        }

        // wiersz tylko gdy jest co pokazać
        RenderFragment Row(string icon, string label, string? value, bool phone) => b =>
        {
            // The label also selects the behaviour: phone rows get a tel link and a copy button,
            // and only the label "E-mail" gets a mailto link and copy. Other labels render as
            // plain text.
            if (string.IsNullOrWhiteSpace(value)) return;
            Open(b, 0, "div", "cc-row");
            AddIcon(b, 3, icon, 18);
            Open(b, 6, "div");
            Span(b, 9, null, label, "dt");
            Open(b, 13, "dd");
            if (phone)
            {
                Open(b, 16, "a");
                // Spaces are stripped only for the link target, so "600 100 200" becomes
                // "tel:600100200" while the shown text goes through Format.Phone.
                b.AddAttribute(19, "href", "tel:" + value.Replace(" ", ""));
                b.AddContent(20, Format.Phone(value));
                b.CloseElement();
            }
            else if (label == "E-mail")
            {
                Open(b, 21, "a");
                b.AddAttribute(24, "href", "mailto:" + value);
                b.AddContent(25, value);
                b.CloseElement();
            }
            else b.AddContent(26, value);
            b.CloseElement();
            b.CloseElement();
            // Closes dd, then the inner div; the copy button sits beside them inside the row, and
            // the last CloseElement ends the row itself.
            if (phone || label == "E-mail")
            {
                Open(b, 27, "button", "v-icon-btn");
                b.AddAttribute(30, "title", "Kopiuj");
                b.AddAttribute(31, "aria-label", "Kopiuj: " + label);
                b.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                    () => Copy(value!, label.ToLowerInvariant())));
                AddIcon(b, 33, "copy", 16);
                b.CloseElement();
            }
            b.CloseElement();
        };

        async Task Close() => await OnClose.InvokeAsync();

        /// <summary>
        /// The direct chat is opened before the card closes; afterwards the UI switches to the
        /// chats section and selects that chat.
        /// </summary>
        async Task Write()
        {
            var chat = Chat.OpenDirect(Contact.UserId!);
            await Close();
            Ui.ShowSection(NavSection.Chats);
            Ui.OpenChat(chat.Id);
        }

        /// <summary>
        /// The card closes only after the call has started; on failure it stays open and shows the
        /// exception message.
        /// </summary>
        async Task Call(bool video)
        {
            try
            {
                var chat = Chat.OpenDirect(Contact.UserId!);
                await Calls.StartAsync(chat.Id, video);
                await Close();
            }
            catch (Exception ex) { _msg = "Nie udało się rozpocząć połączenia: " + ex.Message; _err = true; }
        }

        /// <summary>
        /// The request sets expiry to fourteen days from now in UTC, the User role and the
        /// contact's department. A null result, or an exception, leaves _inviteLink unchanged and
        /// shows an error, and finally always enables the button again.
        /// </summary>
        async Task Invite()
        {
            _busy = true; _msg = null;
            try
            {
                var inv = await Chat.CreateInviteAsync(new CreateInviteRequest(
                    DateTimeOffset.UtcNow.AddDays(14), 1, UserRole.User, Contact.Department,
                    new List<string>(), false, null));
                if (inv is null) { _msg = "Nie udało się utworzyć zaproszenia."; _err = true; return; }
                // The link is built from the navigation manager and the base URL of the service
                // for a null account, which may itself be null.
                _inviteLink = PublicLinks.Invite(Nav,
                    Chat.ServiceForAccount(null)?.BaseUrl, inv.Token);
                _msg = "Utworzono zaproszenie (ważne 14 dni, jednorazowe).";
                _err = false;
            }
            catch (Exception ex) { _msg = ex.Message; _err = true; }
            finally { _busy = false; }
        }

        /// <summary>
        /// The subject and body are percent-escaped so the line break and the invite link survive
        /// inside the mailto URL.
        /// </summary>
        string MailTo() =>
            $"mailto:{Contact.Mail}?subject={Uri.EscapeDataString("Zaproszenie do SYTARA")}" +
            $"&body={Uri.EscapeDataString($"Cześć {Contact.DisplayName},\n\nzapraszam do komunikatora" +
            $" SYTARA: {_inviteLink}\n")}";

        /// <summary>
        /// Only reachable from the invite block, which is rendered only when _inviteLink is set.
        /// </summary>
        Task CopyInvite() => Copy(_inviteLink!, "link zaproszenia");

        /// <summary>
        /// Uses the browser clipboard API through JS interop; any failure, such as a denied
        /// permission, becomes an error message instead of an exception.
        /// </summary>
        async Task Copy(string value, string what)
        {
            try
            {
                await Js.InvokeVoidAsync("navigator.clipboard.writeText", value);
                _msg = $"Skopiowano {what}"; _err = false;
            }
            catch { _msg = "Nie udało się skopiować"; _err = true; }
        }

        /// <summary>
        /// Hands the user id to ContactNav and then closes the card; for a contact without a user
        /// id it does nothing and the card stays open.
        /// </summary>
        async Task Info()
        {
            if (Contact.UserId is null) return;
            ContactNav.OpenContact(Contact.UserId, null);
            await OnClose.InvokeAsync();
        }
    }
}
