// Stand-in for the Sytara server: REST of the admin panel (app settings) and the incoming-webhook address.
using System.Text.Json;
using Sytara.Shared;
using Sytara.Shared.Contracts;

namespace SytaraServer;

public static class AdminEndpoints
{
    public const string IncomingRoute = "api/hooks";

    public static void MapAdminEndpoints(this WebApplication app)
    {
        app.MapPut(AppInfoRoutes.AdminSettings, (AppInfo info, ServerStore s, HttpContext ctx) =>
        {
            lock (s.Gate)
            {
                if (s.Me(ctx) is not { User.Role: UserRole.Admin } admin) return Api.Problem(403, "Tylko administrator może to zmienić");
                s.AppInfo = info.Clone().Init(nameof(AppInfo.ServerVersion), null);
                s.AddAudit(admin.User.Id, AppInfoRoutes.AuditAction, null);
                return Results.Ok(s.AppInfo.Clone().Init(nameof(AppInfo.ServerVersion), SetupEndpoints.Version));
            }
        }).RequireAuthorization();

        // An outside system posts {"text": "..."}; it lands in the chat as a message from the admin who made the hook.
        app.MapPost(IncomingRoute + "/{secret}", async (string secret, JsonElement body, ServerStore s, Events ev) =>
        {
            var text = body.ValueKind == JsonValueKind.Object && body.TryGetProperty("text", out var t) && t.ValueKind == JsonValueKind.String ? t.GetString() : null;
            if (string.IsNullOrWhiteSpace(text)) return Api.Problem(400, "Brak pola text");
            var box = new Outbox();
            lock (s.Gate)
            {
                if (s.Incoming.FirstOrDefault(i => i.Secret == secret) is not { } hook || s.ChatOf(hook.ChatId) is not { } r) return Results.NotFound();
                hook.Info.Init(nameof(IncomingWebhookInfo.LastUsedAt), DateTimeOffset.UtcNow);
                s.Deliver(box, r, s.NewMessage(r, hook.CreatedBy, MessageKind.Text, $"{hook.Info.Name}: {text.Trim()}"));
            }
            await ev.SendAsync(box);
            return Results.Ok(new { ok = true });
        });
    }
}
