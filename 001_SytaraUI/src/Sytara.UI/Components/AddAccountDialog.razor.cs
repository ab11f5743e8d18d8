/*
 * Adds a second organization account through a modal with two steps, choosing which step to render
 * from whether `_draft` is set. Submitting an address or invite link calls `Lookup`, which parses
 * it, fetches the server identity and checks the existing accounts. On success it fills `_draft`
 * and builds a separate `ApiChatService` for that server, and `LoginScreen` then signs in through
 * that service. `Done` registers the account and reloads the app, while `Back`, `DisposeAsync` and
 * `Done` all release the working service through `DisposeSvc`.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Sytara.UI.Services;

namespace Sytara.UI.Components;

// Dodawanie konta z innego serwera organizacji.
// Krok A – adres serwera (lub link zaproszenia z SMS-a): sprawdzamy tożsamość
//   serwera; konto już dodane → komunikat; konto zablokowane → odblokowanie.
// Krok B – strona logowania na instancji roboczej wskazującej serwer
//   nowego konta: po zalogowaniu dodajemy konto i przeładowujemy aplikację.
public class AddAccountDialog : ComponentBase, IAsyncDisposable
{
    private const string Scope = "b-i45rz5wm23";   // atrybut izolacji CSS

    [Inject] IJSRuntime JS { get; set; } = default!;
    [Inject] UiState Ui { get; set; } = default!;
    [Inject] AccountManager Accounts { get; set; } = default!;

    [Parameter] public EventCallback OnClose { get; set; }
    [Parameter] public string? Address { get; set; }

    private string _addr = "";
    private string? _error;
    private string? _invite;     // zaproszenie ze skopiowanego linku
    private string? _inviteUrl;  // ten sam link – do wyświetlenia w podpowiedzi
    private bool _busy;

    private OrgAccount? _draft;
    private ApiChatService? _svc;  // instancja robocza dla wybranej organizacji

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        // Tło modalu – kliknięcie poza oknem zamyka dialog.
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "v-modal-backdrop");
        // A click on the backdrop itself closes the dialog through `OnClose`.
        b.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        b.AddAttribute(3, Scope);

        b.OpenElement(4, "div");
        b.AddAttribute(5, "class", "v-modal aad");
        b.AddAttribute(6, "role", "dialog");
        b.AddAttribute(7, "aria-label", "Dodaj konto");
        // Stops clicks inside the window from bubbling to the backdrop, which would otherwise
        // close the dialog on every click in the form.
        b.AddEventStopPropagationAttribute(8, "onclick", true);
        b.AddAttribute(9, Scope);

        // Nagłówek: Wstecz (tylko w kroku B), tytuł, Zamknij.
        b.OpenElement(10, "header");
        b.AddAttribute(11, "class", "aad-head");
        b.AddAttribute(12, Scope);
        if (_draft is not null)
            RenderIconButton(b, 13, "Wstecz", "back", Back);
        // The back button is a region opened at sequence 13, so the heading's sequence 22 stays
        // stable whether or not that button is rendered.
        b.AddMarkupContent(22, $"<h2 {Scope}>Dodaj konto</h2>\n");
        RenderIconButton(b, 23, "Zamknij", "close", Close);
        b.CloseElement();

        b.OpenElement(33, "div");
        b.AddAttribute(34, "class", "aad-body");
        b.AddAttribute(35, Scope);
        if (_draft is null)
            RenderAddressStep(b);
        else
            RenderLoginStep(b, _draft);
        b.CloseElement();

        b.CloseElement();
        b.CloseElement();
    }

    private void RenderIconButton(RenderTreeBuilder b, int seq, string title, string icon, Func<Task> onClick)
    {
        // The region gives the button its own sequence space starting at 0, so both header buttons
        // can share this code without colliding sequence numbers.
        b.OpenRegion(seq);
        b.OpenElement(0, "button");
        b.AddAttribute(1, "class", "v-icon-btn");
        b.AddAttribute(2, "title", title);
        b.AddAttribute(3, "aria-label", title);
        b.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
        b.AddAttribute(5, Scope);
        b.OpenComponent<Icon>(6);
        b.AddComponentParameter(7, "Name", icon);
        b.AddComponentParameter(8, "Size", 18);
        b.CloseComponent();
        b.CloseElement();
        b.CloseRegion();
    }

    // Krok A – formularz adresu.
    private void RenderAddressStep(RenderTreeBuilder b)
    {
        // Step A and step B use different region sequences (36 and 61), so switching steps
        // replaces the body content instead of diffing one form against the other.
        b.OpenRegion(36);
        b.AddMarkupContent(0, $"<p class=\"aad-lead\" {Scope}>Wpisz adres serwera organizacji albo wklej link z zaproszenia SMS. Czaty nowego konta pojawią się na wspólnej liście – bez przełączania.</p>\n");

        b.OpenElement(1, "form");
        b.AddAttribute(2, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, Lookup));
        // Prevents the browser's native form submission, so Enter or the submit button only runs
        // `Lookup`.
        b.AddEventPreventDefaultAttribute(3, "onsubmit", true);
        b.AddAttribute(4, Scope);
        b.AddMarkupContent(5, $"<label class=\"aad-lbl\" for=\"aad-addr\" {Scope}>Adres organizacji lub link zaproszenia</label>\n");

        b.OpenElement(6, "input");
        b.AddAttribute(7, "id", "aad-addr");
        b.AddAttribute(8, "class", "v-input");
        b.AddAttribute(9, "placeholder", "np. sytara.firma.example");
        b.AddAttribute(10, "autocomplete", "url");
        b.AddAttribute(11, "value", BindConverter.FormatValue(_addr));
        // A null input value is stored as an empty string, which keeps the `IsNullOrWhiteSpace`
        // checks and `ParseAddress` working on a non-null `_addr`.
        b.AddAttribute(12, "oninput", EventCallback.Factory.CreateBinder(this, value => _addr = value ?? "", _addr));
        b.SetUpdatesAttributeName("value");
        b.AddAttribute(13, Scope);
        b.CloseElement();

        if (_error is not null)
        {
            b.OpenElement(14, "div");
            b.AddAttribute(15, "class", "aad-err");
            b.AddAttribute(16, "role", "alert");
            b.AddAttribute(17, Scope);
            b.AddContent(18, _error);
            b.CloseElement();
        }

        b.OpenElement(19, "button");
        b.AddAttribute(20, "type", "submit");
        b.AddAttribute(21, "class", "v-btn v-btn-primary aad-wide");
        // The button stays disabled while a lookup runs or the field is blank, so a lookup cannot
        // be started twice at once.
        b.AddAttribute(22, "disabled", _busy || string.IsNullOrWhiteSpace(_addr));
        b.AddAttribute(23, Scope);
        b.AddContent(24, _busy ? "Sprawdzanie…" : "Dalej");
        b.CloseElement();

        b.CloseElement();
        b.CloseRegion();
    }

    // Krok B – wizytówka organizacji, ewentualne zaproszenie i logowanie.
    private void RenderLoginStep(RenderTreeBuilder b, OrgAccount draft)
    {
        b.OpenRegion(61);
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "aad-org");
        // Exposes the organization colour as a CSS custom property, which keeps an unblocked
        // account's previous colour because `Lookup` copies it into the draft.
        b.AddAttribute(2, "style", "--org-c:" + draft.Color);
        b.AddAttribute(3, Scope);

        b.OpenElement(4, "span");
        b.AddAttribute(5, "class", "aad-logo");
        b.AddAttribute(6, Scope);
        var logo = draft.LogoUrl;
        // Shows the organization logo when one is known and falls back to the text badge
        // otherwise.
        if (logo is not null)
        {
            b.OpenElement(7, "img");
            b.AddAttribute(8, "src", logo);
            b.AddAttribute(9, "alt");
            b.AddAttribute(10, Scope);
            b.CloseElement();
        }
        else
        {
            b.AddContent(11, draft.Badge);
        }
        b.CloseElement();
        b.AddMarkupContent(12, "\n");

        b.OpenElement(13, "span");
        b.AddAttribute(14, "class", "aad-org-txt");
        b.AddAttribute(15, Scope);
        b.OpenElement(16, "b");
        b.AddAttribute(17, Scope);
        b.AddContent(18, draft.OrgName);
        b.CloseElement();
        b.OpenElement(19, "span");
        b.AddAttribute(20, Scope);
        b.AddContent(21, draft.ServerUrl);
        b.CloseElement();
        b.CloseElement();

        b.CloseElement();

        // The invite note appears only when the parsed address carried an invite; the link opens
        // in a new tab so this dialog keeps its state while the user registers.
        if (_invite is not null)
        {
            b.OpenElement(22, "p");
            b.AddAttribute(23, "class", "aad-note");
            b.AddAttribute(24, Scope);
            b.AddMarkupContent(25, "Link zawiera zaproszenie. Nie masz jeszcze konta w tej organizacji?\n");
            b.OpenElement(26, "a");
            b.AddAttribute(27, "href", _inviteUrl);
            b.AddAttribute(28, "target", "_blank");
            b.AddAttribute(29, "rel", "noopener");
            b.AddAttribute(30, Scope);
            b.AddMarkupContent(31, "Zarejestruj się z zaproszenia");
            b.CloseElement();
            b.AddMarkupContent(32, ", a potem zaloguj się poniżej.");
            b.CloseElement();
        }

        // `LoginScreen` needs the working service, so it renders only while `_svc` exists; `Back`
        // clears it and the form disappears.
        if (_svc is not null)
        {
            b.OpenComponent<LoginScreen>(33);
            b.AddComponentParameter(34, "AddMode", true);
            b.AddComponentParameter(35, "Service", _svc);
            b.AddComponentParameter(36, "AddAccount", draft);
            b.AddComponentParameter(37, "OnSignedIn", EventCallback.Factory.Create(this, Done));
            b.CloseComponent();
        }
        b.CloseRegion();
    }

    // Adres podany z góry: od razu go sprawdź.
    protected override async Task OnInitializedAsync()
    {
        // With a preset address the lookup runs immediately, so a valid address opens the dialog
        // directly on the login step.
        if (!string.IsNullOrWhiteSpace(Address))
        {
            _addr = Address!;
            await Lookup();
        }
    }

    private async Task Lookup()
    {
        // Clears the previous error first so that a successful retry removes it from the form.
        _error = null;
        var (url, invite) = AccountManager.ParseAddress(_addr);
        // `ParseAddress` splits the typed text into a server URL and an optional invite; an empty
        // URL stops the lookup before any network call.
        if (string.IsNullOrWhiteSpace(url)) { _error = "Podaj adres organizacji."; return; }
        _busy = true;
        // In an async event handler Blazor re-renders at this first await, so the button shows
        // "Sprawdzanie…" until the identity request completes.
        var id = await AccountManager.FetchIdentityAsync(url);
        _busy = false;
        if (id is null)
        { _error = "Nie znaleziono serwera SYTARA pod tym adresem."; return; }

        var draft = Accounts.Draft(url, id);
        // Już w komunikacji? Konto aktywne blokuje dodanie, zablokowane – odblokowuje.
        var existing = Accounts.Find(draft.Key);
        if (existing is not null)
        {
            // Only a non-primary blocked account may be added again. Any other match, including
            // the primary account, ends with the already-added message.
            if (!existing.IsPrimary && existing.Status == OrgAccountStatus.Blocked)
                draft.Color = existing.Color; // odblokowanie – zachowaj wybrany kolor
            else
            {
                _error = $"Konto w organizacji „{existing.OrgName}\u201d jest już dodane.";
                return;
            }
        }

        _invite = invite;
        _inviteUrl = invite is null ? null : (_addr.Contains("://") ? _addr.Trim() : "https://" + _addr.Trim());
        _draft = draft;
        // Instancja robocza dla serwera nowego konta.
        _svc = new ApiChatService(new UiState(), JS, new ApiChatOptions
        {
            BaseUrl = draft.ServerUrl,
            TokenStorageKey = draft.TokenStorageKey
        });
    }

    /// <summary>Cofnij wybór organizacji.</summary>
    private async Task Back()
    {
        // Disposes the working service before `_draft` is cleared, so returning to step A leaves
        // no instance pointing at the abandoned server.
        await DisposeSvc(false);
        _draft = null;
        _invite = null;
    }

    /// <summary>Po udanym logowaniu na nowym serwerze: zarejestruj konto i wczytaj całość od nowa.</summary>
    private async Task Done()
    {
        // Both the draft and the signed-in service are required, since the account is registered
        // with the service's current user.
        if (_draft is null || _svc is null) return;
        // _draft i _svc mają podmieniony token na serwerze tego konta – nie unieważniaj go
        // przy sprzątaniu instancji roboczej.
        await Accounts.AddAsync(_draft, _svc.CurrentUser);
        await DisposeSvc(keepToken: true);
        // A full reload is used here so that the whole app starts again with the new account
        // included.
        await Accounts.ReloadAppAsync(); // twardy refresh
    }

    async Task DisposeSvc(bool keepToken = false)
    {
        if (_svc is null) return;
        // The field is cleared before disposing, so a later call from `Back`, `Done` or component
        // disposal finds null and returns instead of disposing the same instance twice.
        var svc = _svc;
        _svc = null;
        // Any failure during disposal is swallowed so that closing or going back continues
        // regardless.
        try { await svc.DisposeAsync(); } catch { }
    }

    /// <summary>
    /// Closing only raises `OnClose`; the parent removes the component, which then triggers
    /// `DisposeAsync`.
    /// </summary>
    private Task Close() => OnClose.InvokeAsync();

    /// <summary>
    /// Disposing the component releases a working service that is still alive, for example when the
    /// dialog closes during step B.
    /// </summary>
    public async ValueTask DisposeAsync() => await DisposeSvc(true);
}
