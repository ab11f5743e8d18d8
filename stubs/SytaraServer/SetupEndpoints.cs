// Stand-in for the Sytara server: first-admin setup, organisation and app info, terms, auth providers; push answers
// "not configured".
using Sytara.Shared;
using Sytara.Shared.Contracts;

namespace SytaraServer;

public sealed record SetupRequest(string Token, string OrgName, string? OrgShort, string? OrgColor, string AdminName,
    string AdminPhone, string AdminUsername, string AdminPassword, string? AdminEmail, string? CompanyName);

public static class SetupEndpoints
{
    public static void MapSetupEndpoints(this WebApplication app)
    {
        app.MapGet("api/setup/status", (ServerStore s) => { lock (s.Gate) return Results.Ok(new { needsSetup = s.SetupToken is not null }); });

        app.MapPost("api/setup", (SetupRequest r, ServerStore s) =>
        {
            lock (s.Gate)
            {
                if (s.SetupToken is null) return Api.Problem(409, "Organizacja jest już skonfigurowana");
                if (r.Token?.Trim() != s.SetupToken) return Api.Problem(401, "Nieprawidłowy token konfiguracji");
                if (string.IsNullOrWhiteSpace(r.OrgName) || string.IsNullOrWhiteSpace(r.AdminName) || string.IsNullOrWhiteSpace(r.AdminUsername))
                    return Api.Problem(400, "Uzupełnij nazwę organizacji, imię i nazwisko oraz login");
                if (ServerStore.Digits(r.AdminPhone).Length < 8) return Api.Problem(400, "Podaj numer telefonu");
                if (r.AdminPassword is not { Length: >= 12 }) return Api.Problem(400, "Hasło musi mieć co najmniej 12 znaków");

                s.Org.Name = r.OrgName.Trim();
                s.Org.ShortName = r.OrgShort;
                if (!string.IsNullOrWhiteSpace(r.OrgColor)) s.Org.Color = r.OrgColor;
                var company = new Company
                {
                    Id = ServerStore.NewId("co"), Name = string.IsNullOrWhiteSpace(r.CompanyName) ? s.Org.Name : r.CompanyName.Trim(),
                    ShortName = r.OrgShort, Color = s.Org.Color, IsActive = true,
                };
                s.Companies.Add(company);
                var user = Api.NewUser(r.AdminPhone, r.AdminName, UserRole.Admin);
                user.Init(nameof(SytaraUser.Username), r.AdminUsername.Trim())
                    .Init(nameof(SytaraUser.CompanyId), company.Id).Init(nameof(SytaraUser.CompanyName), company.Name);
                user.Email = r.AdminEmail;
                var a = s.AddAccount(user);
                ServerStore.SetPassword(a, r.AdminPassword);
                s.SetupToken = null;
                s.AddAudit(user.Id, "org.setup", s.Org.Name);
                return Results.Ok(new { ok = true });
            }
        });

        app.MapGet(OrgModelRoutes.Org, (ServerStore s, HttpContext ctx) =>
        {
            lock (s.Gate)
                return Results.Ok(new OrgInfo
                {
                    Name = s.Org.Name, ShortName = s.Org.ShortName, Color = s.Org.Color, LogoUrl = s.Org.LogoUrl,
                    AuthProviders = Providers(s), ServerUrl = $"{ctx.Request.Scheme}://{ctx.Request.Host}",
                    ServerVersion = Version, CompanyCount = s.Companies.Count,
                });
        });

        app.MapGet(AppInfoRoutes.AppInfo, (ServerStore s) =>
        {
            lock (s.Gate)
            {
                var info = ServerStore.Clone(s.AppInfo);
                info.Init(nameof(AppInfo.ServerVersion), Version);
                return Results.Ok(info);
            }
        });

        app.MapGet(AppInfoRoutes.Terms, (ServerStore s, HttpContext ctx) =>
        {
            lock (s.Gate) return Results.Ok(new TermsStatus(s.AppInfo.RequireTermsAcceptance, s.Me(ctx)?.TermsAcceptedAt));
        }).RequireAuthorization();

        app.MapPost(AppInfoRoutes.TermsAccept, (ServerStore s, HttpContext ctx) =>
        {
            lock (s.Gate) { if (s.Me(ctx) is { } a) a.TermsAcceptedAt = DateTimeOffset.UtcNow; }
            return Results.Ok();
        }).RequireAuthorization();

        // Web Push needs VAPID keys and a push service outside: not configured here, so no client gets as far as subscribing.
        const string push = "Powiadomienia push nie są skonfigurowane na tym serwerze";
        app.MapGet("api/push/vapid", () => Api.Problem(501, push)).RequireAuthorization();

        app.MapGet("api/auth/providers", (ServerStore s) =>
        {
            lock (s.Gate) return Results.Ok(new AuthProvidersResponse(true, s.Security.AllowPasswordLogin, false));
        });
    }

    public const string Version = "stand-in-1";

    static List<string> Providers(ServerStore s) => s.Security.AllowPasswordLogin ? ["phone", "password"] : ["phone"];
}
