// Stand-in for the Sytara server: admin history import, membership report (CSV) and chat export.
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc;
using Sytara.Shared;
using Sytara.Shared.Contracts;

namespace SytaraServer;

public static class DataEndpoints
{
    public static void MapDataEndpoints(this WebApplication app)
    {
        app.MapPost("api/admin/chats/{chatId}/import", async (string chatId, [FromForm] IFormFile? file, ServerStore s, Events ev, HttpContext ctx) =>
        {
            if (file is null) return Results.BadRequest(new { error = "Brak pliku" });
            List<ImportedMessage>? items;
            try { items = await JsonSerializer.DeserializeAsync<List<ImportedMessage>>(file.OpenReadStream(), ServerStore.Json); }
            catch (JsonException ex) { return Results.BadRequest(new { error = "Nieprawidłowy JSON: " + ex.Message }); }
            var box = new Outbox();
            int n;
            lock (s.Gate)
            {
                if (s.Me(ctx) is not { User.Role: UserRole.Admin } admin) return Results.Json(new { error = "Brak uprawnień" }, statusCode: 403);
                if (s.ChatOf(chatId) is not { } r) return Results.NotFound(new { error = "Nie znaleziono czatu" });
                n = Import(s, r, items ?? [], admin.User.Id);
                s.AddAudit(admin.User.Id, "chat.import", $"{r.Chat.Title}: {n}");
                foreach (var m in r.Chat.MemberIds) box.To(m, "ChatUpserted", s.ChatView(r, m));
            }
            await ev.SendAsync(box);
            return Results.Ok(new ImportResult(n));
        }).RequireAuthorization().DisableAntiforgery();

        app.MapGet(OrgRoutes.ReportCsv, (string? companyId, ServerStore s, HttpContext ctx) =>
        {
            lock (s.Gate)
            {
                if (s.Me(ctx) is not { User.Role: UserRole.Admin }) return Api.Problem(403, "Brak uprawnień");
                var csv = new StringBuilder("Użytkownik;Telefon;Spółka;Dział;Stanowisko;Rola;Aktywny;Grupa;Rodzaj;Admin grupy;Od\n");
                foreach (var row in Report(s, companyId))
                    foreach (var g in row.Groups.DefaultIfEmpty())
                        csv.AppendLine(string.Join(';', new[]
                        {
                            row.DisplayName, row.Phone, row.Company, row.Department, row.JobTitle, RolePermissions.Name(row.Role),
                            row.IsActive ? "tak" : "nie", g?.Title, g?.Kind.ToString(), g is null ? "" : g.IsAdmin ? "tak" : "nie",
                            g?.JoinedAt.ToString("yyyy-MM-dd"),
                        }.Select(Cell)));
                return Results.File(Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes(csv.ToString())).ToArray(), "text/csv", "raport-czlonkostwa.csv");
            }
        }).RequireAuthorization();

        app.MapGet("api/admin/chats/{chatId}/export", (string chatId, string? format, ServerStore s, HttpContext ctx) =>
        {
            lock (s.Gate)
            {
                if (s.Me(ctx) is not { User.Role: UserRole.Admin }) return Api.Problem(403, "Brak uprawnień");
                if (s.ChatOf(chatId) is not { } r) return Api.Problem(404, "Nie znaleziono czatu");
                var msgs = r.Messages.Where(m => !m.Deleted).ToList();
                string Name(string id) => s.Accounts.GetValueOrDefault(id)?.User.DisplayName ?? id;
                if (format == "json")
                    return Results.File(JsonSerializer.SerializeToUtf8Bytes(msgs.Select(m => new ImportedMessage(m.SenderId, Name(m.SenderId), m.SentAt, m.Text)), ServerStore.Json),
                        "application/json", $"czat-{chatId}.json");
                var txt = new StringBuilder($"{r.Chat.Title}\n\n");
                foreach (var m in msgs)
                    txt.AppendLine($"[{m.SentAt:yyyy-MM-dd HH:mm}] {Name(m.SenderId)}: {(m.Attachment is { } a ? $"[{a.FileName}] " : "")}{m.Text}");
                return Results.File(Encoding.UTF8.GetBytes(txt.ToString()), "text/plain; charset=utf-8", $"czat-{chatId}.txt");
            }
        }).RequireAuthorization();
    }

    static string Cell(string? v) => v is null ? "" : v.Contains(';') || v.Contains('"') || v.Contains('\n') ? "\"" + v.Replace("\"", "\"\"") + "\"" : v;

    /// <summary>Adds imported messages in time order; a sender not matched to a user is named in the text.</summary>
    public static int Import(ServerStore s, ChatRecord r, List<ImportedMessage> items, string importerId)
    {
        foreach (var i in items.Where(i => !string.IsNullOrWhiteSpace(i.Text)))
        {
            var known = i.SenderId is not null && s.Accounts.ContainsKey(i.SenderId);
            r.Messages.Add(new Message
            {
                Id = ServerStore.NewId("m"), ChatId = r.Chat.Id, SenderId = known ? i.SenderId! : importerId, SentAt = i.SentAt,
                Text = known ? i.Text : $"{i.SenderName}: {i.Text}", Status = MessageStatus.Sent,
            });
        }
        r.Messages.Sort((a, b) => a.SentAt.CompareTo(b.SentAt));
        return items.Count(i => !string.IsNullOrWhiteSpace(i.Text));
    }

    /// <summary>Who is in which group or channel, optionally for one company.</summary>
    public static List<ReportRow> Report(ServerStore s, string? companyId) =>
        s.Accounts.Values
            .Where(a => companyId is null || a.User.CompanyId == companyId || a.Org.CompanyIds.Contains(companyId))
            .OrderBy(a => a.User.DisplayName)
            .Select(a => new ReportRow
            {
                UserId = a.User.Id, DisplayName = a.User.DisplayName, CompanyId = a.User.CompanyId, Company = a.User.CompanyName,
                CompanyIds = [.. a.Org.CompanyIds], Companies = a.Org.CompanyIds.Select(id => s.Companies.FirstOrDefault(c => c.Id == id)?.Name ?? id).ToList(),
                Department = a.User.Department, JobTitle = a.User.JobTitle, Phone = a.User.Phone, Role = a.User.Role, IsActive = a.User.IsActive,
                Groups = s.ChatsOf(a.User.Id).Where(r => r.Chat.Kind != ChatKind.Direct).Select(r => new ReportGroup
                {
                    ChatId = r.Chat.Id, Title = r.Chat.Title, Kind = r.Chat.Kind, IsAdmin = r.Chat.AdminIds.Contains(a.User.Id),
                    JoinedAt = r.State(a.User.Id).JoinedAt, HistoryFrom = r.State(a.User.Id).HistoryFrom, CompanyId = r.Chat.CompanyId,
                }).ToList(),
            }).ToList();
}
