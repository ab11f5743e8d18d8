using System.Net.Http.Json;
using System.Web;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Sytara.UI.Services;

namespace Sytara.UI.Components;

/// <summary>
/// Wspólny korzeń Blazora: ekran pierwszej konfiguracji albo routing
/// z bramką regulaminu i banerem aktualizacji.
/// </summary>
public class SytaraRoot : ComponentBase
{
    /// <summary>
    /// Shape of the JSON returned by api/setup/status.
    /// </summary>
    private sealed record SetupStatusDto(bool NeedsSetup);

    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private IChatService ChatService { get; set; } = null!;
    [Inject] private IServiceProvider Services { get; set; } = null!;

    [Parameter] public IEnumerable<System.Reflection.Assembly>? AdditionalAssemblies { get; set; }

    private bool _ready;
    private bool _needsSetup;
    private string? _apiBase;

    /// <summary>
    /// Nothing renders until initialization finishes. The setup screen needs both a configured API
    /// base and a status that asks for setup.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (_ready && _needsSetup && _apiBase != null)
        {
            builder.OpenComponent<SetupScreen>(0);
            builder.AddComponentParameter(1, "ApiBaseUrl", _apiBase);
            builder.AddComponentParameter(2, "OnCompleted", EventCallback.Factory.Create(this, SetupCompleted));
            builder.CloseComponent();
            return;
        }

        if (_ready)
        {
            builder.OpenComponent<Router>(3);
            builder.AddComponentParameter(4, "AppAssembly", typeof(SytaraRoot).Assembly);
            builder.AddComponentParameter(5, "AdditionalAssemblies", AdditionalAssemblies ?? Array.Empty<System.Reflection.Assembly>());
            builder.AddComponentParameter(6, "Found", (RenderFragment<RouteData>)(routeData => inner =>
            {
                inner.OpenComponent<RouteView>(7);
                inner.AddComponentParameter(8, "RouteData", routeData);
                inner.CloseComponent();
            }));
            builder.AddComponentParameter(9, "NotFound", (RenderFragment)(inner =>
            {
                inner.OpenComponent<SytaraApp>(10);
                inner.CloseComponent();
            }));
            builder.CloseComponent();
            builder.AddMarkupContent(11, "\r\n    ");
            builder.OpenComponent<AppTermsGate>(12);
            builder.CloseComponent();
            builder.AddMarkupContent(13, "\r\n    ");
            builder.OpenComponent<UpdateBanner>(14);
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// Order matters: the login token and join link are read from the original address before it
    /// may be reset to the base URI.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        var uri = new Uri(Nav.Uri);

        // Powrót z logowania zewnętrznego: token przychodzi we fragmencie adresu —
        // dokończ sesję w kliencie.
        var fragment = uri.Fragment.TrimStart('#');
        if (fragment.StartsWith("token=", StringComparison.Ordinal))
        {
            // Clearing the fragment lets the reset below run, which replaces the history entry and
            // drops the token from the visible address.
            var token = Uri.UnescapeDataString(fragment["token=".Length..]);
            await ChatService.CompleteExternalLoginAsync(token);
            fragment = "";
        }

        var path = uri.AbsolutePath.TrimStart('/');

        // Link dołączenia (…?join=CODE): zapamiętaj na czas sesji — dokończenie po zalogowaniu.
        if (!string.IsNullOrWhiteSpace(HttpUtility.ParseQueryString(uri.Query)["join"]))
        {
            // Stores the whole address, because the reset below would otherwise lose the query
            // string.
            ViewPersistence.PendingJoinLink = uri.ToString();
        }

        // Ekrany /invite/…, /setup i błędy we fragmencie zachowują swój adres.
        if (path.StartsWith("invite/", StringComparison.OrdinalIgnoreCase)
            || path.StartsWith("setup", StringComparison.OrdinalIgnoreCase)
            || fragment.StartsWith("error=", StringComparison.Ordinal))
        {
            // zostaw parametry ścieżki/fragmentu
        }
        else if (!string.Equals(Nav.Uri, Nav.BaseUri, StringComparison.Ordinal))
        {
            // Po odświeżeniu (F5) adres zostaje „żywy” (/chat/x, /settings, /updates),
            // ale w Blazorze zawsze startujemy na ekranie głównym — cofnij adres do bazowego,
            // żeby URL nie rozjeżdżał się ze stanem i nie gubił zakładek.
            Nav.NavigateTo(Nav.BaseUri, false, true);
        }

        await CheckSetupAsync();
        // Set only after the setup check, so the router never appears before the setup decision is
        // known.
        _ready = true;
    }

    /// <summary>
    /// Czy połączony backend zarejestrował pierwszego kierownika? Gdy nie — pokaż inicjalny
    /// ekran rejestracji zamiast logowania.
    /// </summary>
    private async Task CheckSetupAsync()
    {
        // Without ApiChatOptions there is no backend to ask, so _needsSetup stays false.
        _apiBase = (Services.GetService(typeof(ApiChatOptions)) as ApiChatOptions)?.BaseUrl;
        if (_apiBase is null) return;

        try
        {
            // The trailing slash makes the relative path append to the base instead of replacing
            // its last segment. Five seconds caps the wait at startup.
            using var http = new HttpClient { BaseAddress = new Uri(_apiBase.TrimEnd('/') + "/"), Timeout = TimeSpan.FromSeconds(5) };
            var status = await http.GetFromJsonAsync<SetupStatusDto>("api/setup/status");
            // An empty response body counts as no setup needed.
            _needsSetup = status?.NeedsSetup ?? false;
        }
        catch
        {
            // Backend niedostępny — pozostaw zwykły ekran logowania (komunikat o braku połączenia).
            _needsSetup = false;
        }

        // A /setup address is only kept while setup is actually required.
        if (!_needsSetup && new Uri(Nav.Uri).AbsolutePath.TrimStart('/').StartsWith("setup", StringComparison.OrdinalIgnoreCase))
        {
            Nav.NavigateTo(Nav.BaseUri, false, true);
        }
    }

    private void SetupCompleted()
    {
        _needsSetup = false;
        // Replaces the history entry so going back does not return to the setup address.
        Nav.NavigateTo(Nav.BaseUri, false, true);
    }
}
