// Stand-in for the Sytara server: sign-in by SMS code (the code is written to the console) or password, the TOTP
// second factor, linking a phone, setting a password, logout. Microsoft sign-in answers "not configured".
using Sytara.Shared;
using Sytara.Shared.Contracts;

namespace SytaraServer;

public static class AuthEndpoints
{
    const string NotConfigured = "Logowanie kontem Microsoft nie jest skonfigurowane na tym serwerze";

    public static void MapAuthEndpoints(this WebApplication app)
    {
        app.MapPost("api/auth/request-code", (RequestCodeRequest r, ServerStore s) =>
        {
            lock (s.Gate)
            {
                if (s.ByPhone(r.Phone) is not { User.IsActive: true } a) return Results.Ok(new RequestCodeResponse(false));
                s.IssueCode("login", a.User.Phone);
                return Results.Ok(new RequestCodeResponse(true));
            }
        });

        app.MapPost("api/auth/verify", (VerifyCodeRequest r, ServerStore s, HttpContext ctx) =>
        {
            lock (s.Gate)
            {
                if (s.ByPhone(r.Phone) is not { } a || !s.Codes.TryGetValue(ServerStore.CodeKey("login", a.User.Phone), out var c)
                    || c.Code != r.Code?.Trim() || c.ExpiresAt < DateTimeOffset.UtcNow)
                    return Api.Problem(400, "Nieprawidłowy lub wygasły kod");
                if (SecondFactor(s, a, r.TotpCode, sms: true) is { } fail) return fail;
                s.Codes.Remove(ServerStore.CodeKey("login", a.User.Phone));
                return SignIn(s, a, ctx);
            }
        });

        app.MapPost("api/auth/password", (PasswordLoginRequest r, ServerStore s, HttpContext ctx) =>
        {
            lock (s.Gate)
            {
                if (!s.Security.AllowPasswordLogin) return Api.Problem(403, "Logowanie hasłem jest wyłączone");
                var a = s.ByLogin(r.Login?.Trim() ?? "");
                if (a?.LockedUntil > DateTimeOffset.UtcNow)
                    return Api.Problem(429, $"Zbyt wiele nieudanych prób. Spróbuj ponownie za {s.Security.LockoutMinutes} min.", "locked");
                if (a is null || !ServerStore.CheckPassword(a, r.Password ?? ""))
                {
                    if (a is not null && ++a.FailedLogins >= s.Security.MaxFailedLogins)
                    {
                        a.FailedLogins = 0;
                        a.LockedUntil = DateTimeOffset.UtcNow.AddMinutes(s.Security.LockoutMinutes);
                    }
                    return Api.Problem(401, "Nieprawidłowy login lub hasło", "invalid_credentials");
                }
                a.FailedLogins = 0;
                if (SecondFactor(s, a, r.TotpCode, sms: false) is { } fail) return fail;
                return SignIn(s, a, ctx);
            }
        });

        app.MapGet("api/auth/microsoft/start", (string? returnUrl) =>
            Uri.TryCreate(returnUrl, UriKind.Absolute, out var u) && u.Scheme is "http" or "https"
                ? Results.Redirect(u.GetLeftPart(UriPartial.Path) + "#error=" + Uri.EscapeDataString(NotConfigured))
                : Api.Problem(501, NotConfigured));

        var me = app.MapGroup("api/auth").RequireAuthorization();
        me.MapPost("microsoft/use-photo", () => Api.Problem(501, NotConfigured));

        me.MapPost("logout", (ServerStore s, HttpContext ctx) =>
        {
            lock (s.Gate)
                foreach (var x in s.Sessions.Values.Where(x => x.Id == ctx.User.Sid())) x.RevokedAt = DateTimeOffset.UtcNow;
            return Results.Ok();
        });

        me.MapPost("link-phone/request", (LinkPhoneRequest r, ServerStore s, HttpContext ctx) =>
        {
            lock (s.Gate)
            {
                if (ServerStore.Digits(r.Phone).Length < 9) return Api.Problem(400, "Nieprawidłowy numer telefonu");
                if (s.ByPhone(r.Phone) is { } other && other.User.Id != ctx.User.Uid())
                    return Api.Problem(409, "Ten numer jest już przypisany do innego konta");
                s.IssueCode("link", r.Phone);
                return Results.Ok();
            }
        });

        me.MapPost("link-phone/confirm", async (LinkPhoneConfirmRequest r, ServerStore s, Events ev, HttpContext ctx) =>
        {
            var box = new Outbox();
            SytaraUser view;
            lock (s.Gate)
            {
                if (!s.TakeCode("link", r.Phone, r.Code)) return Api.Problem(400, "Nieprawidłowy lub wygasły kod");
                var a = s.Me(ctx)!;
                a.User.Init(nameof(SytaraUser.Phone), Api.NormalizePhone(r.Phone));
                view = s.UserView(a);
                box.To(s.Accounts.Keys, "UserUpserted", view);
            }
            await ev.SendAsync(box);
            return Results.Ok(view);
        });

        me.MapPost("set-password", async (SetPasswordRequest r, ServerStore s, Events ev, HttpContext ctx) =>
        {
            var box = new Outbox();
            SytaraUser view;
            lock (s.Gate)
            {
                var a = s.Me(ctx)!;
                if (a.PasswordHash is not null && !ServerStore.CheckPassword(a, r.CurrentPassword ?? ""))
                    return Api.Problem(400, "Obecne hasło jest nieprawidłowe");
                if (s.Security.ValidatePassword(r.NewPassword) is { } err) return Api.Problem(400, err);
                if (!string.IsNullOrWhiteSpace(r.Username))
                {
                    var name = r.Username.Trim();
                    if (s.Accounts.Values.Any(x => x != a && string.Equals(x.User.Username, name, StringComparison.OrdinalIgnoreCase)))
                        return Api.Problem(409, "Ten login jest już zajęty");
                    a.User.Init(nameof(SytaraUser.Username), name);
                }
                if (string.IsNullOrWhiteSpace(a.User.Username)) return Api.Problem(400, "Podaj login");
                ServerStore.SetPassword(a, r.NewPassword);
                view = s.UserView(a);
                box.To(s.Accounts.Keys, "UserUpserted", view);
            }
            await ev.SendAsync(box);
            return Results.Ok(view);
        });

        me.MapPost(SecurityRoutes.TotpSetup["api/auth/".Length..], (ServerStore s, HttpContext ctx) =>
        {
            lock (s.Gate)
            {
                var a = s.Me(ctx)!;
                a.PendingTotpSecret = Totp.NewSecret();
                var uri = Totp.Uri(s.Org.Name, a.User.Username ?? a.User.Phone, a.PendingTotpSecret);
                return Results.Ok(new TotpSetupResponse(a.PendingTotpSecret, uri, Totp.QrDataUri(uri)));
            }
        });

        me.MapPost(SecurityRoutes.TotpEnable["api/auth/".Length..], (TotpCodeRequest r, ServerStore s, HttpContext ctx) =>
        {
            lock (s.Gate)
            {
                var a = s.Me(ctx)!;
                if (a.PendingTotpSecret is null) return Api.Problem(400, "Najpierw rozpocznij konfigurację");
                if (!Totp.Verify(a.PendingTotpSecret, r.Code?.Trim())) return Api.Problem(400, "Nieprawidłowy kod");
                a.TotpSecret = a.PendingTotpSecret;
                a.PendingTotpSecret = null;
                a.RecoveryCodes = Totp.NewRecoveryCodes();
                return Results.Ok(new TotpEnabledResponse([.. a.RecoveryCodes]));
            }
        });

        me.MapPost(SecurityRoutes.TotpDisable["api/auth/".Length..], (TotpCodeRequest r, ServerStore s, HttpContext ctx) =>
        {
            lock (s.Gate)
            {
                var a = s.Me(ctx)!;
                if (!Totp.Check(a, r.Code)) return Api.Problem(400, "Nieprawidłowy kod");
                a.TotpSecret = null;
                a.RecoveryCodes = [];
                return Results.Ok();
            }
        });

        me.MapPost(SecurityRoutes.TotpRecovery["api/auth/".Length..], (TotpCodeRequest r, ServerStore s, HttpContext ctx) =>
        {
            lock (s.Gate)
            {
                var a = s.Me(ctx)!;
                if (!Totp.Check(a, r.Code)) return Api.Problem(400, "Nieprawidłowy kod");
                a.RecoveryCodes = Totp.NewRecoveryCodes();
                return Results.Ok(new TotpEnabledResponse([.. a.RecoveryCodes]));
            }
        });
    }

    /// <summary>null when no second factor is due or the given one is right; otherwise the answer with <c>totp_required</c>.</summary>
    static IResult? SecondFactor(ServerStore s, Account a, string? totpCode, bool sms)
    {
        if (a.TotpSecret is null || (sms && !s.Security.TwoFactorForSms)) return null;
        if (string.IsNullOrWhiteSpace(totpCode))
            return Api.Problem(401, "Podaj kod z aplikacji uwierzytelniającej", SecurityRoutes.TotpRequiredCode);
        return Totp.Check(a, totpCode) ? null : Api.Problem(401, "Nieprawidłowy kod weryfikacyjny", SecurityRoutes.TotpRequiredCode);
    }

    static IResult SignIn(ServerStore s, Account a, HttpContext ctx)
    {
        if (!a.User.IsActive) return Api.Problem(403, "Konto zostało zablokowane przez administratora", AccessCodes.AccountBlocked);
        var session = s.NewSession(a.User.Id, ctx.Request.Headers.UserAgent.ToString());
        return Results.Ok(new AuthResponse(session.Token, s.UserView(a)));
    }
}
