// Stand-in for the Sytara server: opaque session tokens, from "Authorization: Bearer" or "?access_token=" (SignalR).
using System.Security.Claims;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Options;
using Sytara.Shared.Contracts;

namespace SytaraServer;

public sealed class TokenAuth(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder, ServerStore store)
    : AuthenticationHandler<AuthenticationSchemeOptions>(options, logger, encoder)
{
    public const string Name = "SytaraToken";
    public const string SessionClaim = "sid";

    public static string? TokenOf(HttpRequest req)
    {
        var h = req.Headers.Authorization.ToString();
        if (h.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return h[7..].Trim();
        var q = req.Query["access_token"].ToString();
        return string.IsNullOrEmpty(q) ? null : q;
    }

    protected override Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        var token = TokenOf(Request);
        if (token is null) return Task.FromResult(AuthenticateResult.NoResult());
        lock (store.Gate)
        {
            var (session, blocked) = store.Resolve(token);
            if (session is null)
            {
                Context.Items["blocked"] = blocked;
                return Task.FromResult(AuthenticateResult.Fail("session"));
            }
            var id = new ClaimsIdentity(
                [new Claim(ClaimTypes.NameIdentifier, session.UserId), new Claim(SessionClaim, session.Id)], Name);
            return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(id), Name)));
        }
    }

    /// <summary>401/403 with the body the client reads for its blocked-access screen.</summary>
    protected override async Task HandleChallengeAsync(AuthenticationProperties properties)
    {
        var blocked = Context.Items["blocked"] is true;
        Response.StatusCode = blocked ? 403 : 401;
        string org;
        lock (store.Gate) org = store.Org.Name;
        await Response.WriteAsJsonAsync(new
        {
            code = blocked ? AccessCodes.AccountBlocked : AccessCodes.SessionRevoked,
            message = blocked ? "Konto zostało zablokowane przez administratora" : "Sesja wygasła lub została zakończona. Zaloguj się ponownie.",
            orgName = org,
            contact = store.AppInfo.ContactEmail ?? store.AppInfo.ContactPhone,
        });
    }
}

public static class UserExt
{
    public static string Uid(this ClaimsPrincipal p) => p.FindFirstValue(ClaimTypes.NameIdentifier)!;
    public static string Sid(this ClaimsPrincipal p) => p.FindFirstValue(TokenAuth.SessionClaim)!;
}
