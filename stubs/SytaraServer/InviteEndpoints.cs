// Stand-in for the Sytara server: registration from an invitation link (the SMS code is written to the console).
using Sytara.Shared;
using Sytara.Shared.Contracts;

namespace SytaraServer;

public static class InviteEndpoints
{
    public static void MapInviteEndpoints(this WebApplication app)
    {
        app.MapGet("api/invites/{token}", (string token, ServerStore s) =>
        {
            lock (s.Gate)
            {
                if (Live(s, token) is not { } r) return Results.Ok(new InviteInfoResponse(false, "", "", [], null));
                var by = s.Accounts.GetValueOrDefault(r.Invite.CreatedBy)?.User.DisplayName ?? s.Org.Name;
                var groups = r.Invite.GroupIds.Select(s.ChatOf).OfType<ChatRecord>().Select(c => c.Chat.Title).ToList();
                return Results.Ok(new InviteInfoResponse(true, by, r.Invite.DefaultDepartment, groups, r.Invite.ExpiresAt));
            }
        });

        app.MapGet("api/invites/{token}/departments", (string token, ServerStore s) =>
        {
            lock (s.Gate)
            {
                if (Live(s, token) is not { } r) return Results.Ok(new List<string>());
                return Results.Ok(s.Accounts.Values.Select(a => a.User.Department).Append(r.Invite.DefaultDepartment)
                    .Where(d => !string.IsNullOrWhiteSpace(d)).Distinct().Order().ToList());
            }
        });

        app.MapPost("api/invites/{token}/request-code", (string token, RequestCodeRequest req, ServerStore s) =>
        {
            lock (s.Gate)
            {
                if (Live(s, token) is null || !s.Security.AllowInvites) return Api.Problem(404, "Zaproszenie jest nieważne");
                if (ServerStore.Digits(req.Phone).Length < 9) return Api.Problem(400, "Nieprawidłowy numer telefonu");
                if (s.ByPhone(req.Phone) is not null) return Api.Problem(409, "Konto z tym numerem już istnieje – zaloguj się");
                s.IssueCode("invite", req.Phone);
                return Results.Ok();
            }
        });

        app.MapPost("api/invites/{token}/register", async (string token, InviteRegisterRequest req, ServerStore s, Events ev, HttpContext ctx) =>
        {
            var box = new Outbox();
            IResult result;
            lock (s.Gate)
            {
                if (Live(s, token) is not { } r || !s.Security.AllowInvites) return Api.Problem(404, "Zaproszenie jest nieważne");
                if (string.IsNullOrWhiteSpace(req.DisplayName)) return Api.Problem(400, "Podaj imię i nazwisko");
                if (s.ByPhone(req.Phone) is not null) return Api.Problem(409, "Konto z tym numerem już istnieje – zaloguj się");
                if (!string.IsNullOrWhiteSpace(req.Username)
                    && s.Accounts.Values.Any(a => string.Equals(a.User.Username, req.Username.Trim(), StringComparison.OrdinalIgnoreCase)))
                    return Api.Problem(409, "Ten login jest już zajęty");
                if (!string.IsNullOrEmpty(req.Password) && s.Security.ValidatePassword(req.Password) is { } bad) return Api.Problem(400, bad);
                if (!s.TakeCode("invite", req.Phone, req.Code ?? "")) return Api.Problem(400, "Nieprawidłowy lub wygasły kod");

                var company = s.Companies.FirstOrDefault(c => c.Id == r.CompanyId);
                var user = Api.NewUser(req.Phone, req.DisplayName, r.Invite.DefaultRole,
                    string.IsNullOrWhiteSpace(req.Department) ? r.Invite.DefaultDepartment : req.Department.Trim(), req.JobTitle)
                    .Init(nameof(SytaraUser.Username), string.IsNullOrWhiteSpace(req.Username) ? null : req.Username.Trim())
                    .Init(nameof(SytaraUser.CompanyId), company?.Id).Init(nameof(SytaraUser.CompanyName), company?.Name);
                user.Email = req.Email;
                var a = s.AddAccount(user, r.AutoApprove ? AccountStatus.Active : AccountStatus.Pending);
                a.Org.RegisteredVia = "invite:" + r.Invite.Id;
                a.Org.AutoApproved = r.AutoApprove;
                if (!string.IsNullOrEmpty(req.Password)) ServerStore.SetPassword(a, req.Password);
                s.QueueWebhooks("user.created", null);
                r.Invite = r.Invite.Init(nameof(Invite.Uses), r.Invite.Uses + 1);
                foreach (var chat in r.Invite.GroupIds.Select(s.ChatOf).OfType<ChatRecord>())
                {
                    chat.Chat.MemberIds.Add(user.Id);
                    chat.State(user.Id);
                    foreach (var m in chat.Chat.MemberIds) box.To(m, "ChatUpserted", s.ChatView(chat, m));
                }
                var view = s.UserView(a);
                box.To(s.Accounts.Keys.Where(id => id != user.Id), "UserUpserted", view);
                var pending = s.Accounts.Values.Count(x => x.Org.Status == AccountStatus.Pending);
                box.To(s.Accounts.Values.Where(x => x.User.Role == UserRole.Admin).Select(x => x.User.Id), "PendingUsersChanged", pending);
                var session = s.NewSession(user.Id, ctx.Request.Headers.UserAgent.ToString());
                result = Results.Ok(new AuthResponse(session.Token, s.UserView(a)));
            }
            await ev.SendAsync(box);
            return result;
        });
    }

    /// <summary>The invitation of a token while it can still be used.</summary>
    public static InviteRecord? Live(ServerStore s, string token) =>
        s.Invites.FirstOrDefault(r => r.Invite.Token == token && !r.Invite.Revoked
            && (r.Invite.ExpiresAt is null || r.Invite.ExpiresAt > DateTimeOffset.UtcNow)
            && (r.Invite.MaxUses == 0 || r.Invite.Uses < r.Invite.MaxUses));
}
