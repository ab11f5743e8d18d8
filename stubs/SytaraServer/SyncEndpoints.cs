// Stand-in for the Sytara server: the session snapshot (api/sync) and the files (api/files, capability URLs).
using Microsoft.AspNetCore.Mvc;
using Microsoft.Net.Http.Headers;
using Sytara.Shared;
using Sytara.Shared.Contracts;

namespace SytaraServer;

public static class SyncEndpoints
{
    public const int SyncPage = 50;
    public const long MaxFileBytes = 50L * 1024 * 1024;

    public static void MapSyncEndpoints(this WebApplication app)
    {
        app.MapGet("api/sync", (ServerStore s, HttpContext ctx) =>
        {
            lock (s.Gate)
            {
                var a = s.Me(ctx)!;
                var uid = a.User.Id;
                var chats = s.ChatsOf(uid).ToList();
                return Results.Ok(new SyncSnapshot
                {
                    CurrentUser = s.UserView(a),
                    Users = s.UserViews().ToList(),
                    Chats = chats.Select(r => s.ChatView(r, uid)).ToList(),
                    Messages = chats.ToDictionary(r => r.Chat.Id, r => s.Visible(r, uid).TakeLast(SyncPage).Select(m => s.MessageView(r, m, uid)).ToList()),
                    Lists = ServerStore.Clone(a.Lists),
                });
            }
        }).RequireAuthorization();
    }

    public static void MapFileEndpoints(this WebApplication app)
    {
        app.MapPost("api/files", async ([FromForm] IFormFile? file, ServerStore s, HttpContext ctx) =>
        {
            if (file is null || file.Length == 0) return Api.Problem(400, "Brak pliku");
            if (file.Length > MaxFileBytes) return Api.Problem(413, "Plik jest za duży (maks. 50 MB)");
            using var ms = new MemoryStream();
            await file.CopyToAsync(ms);
            var name = Path.GetFileName(string.IsNullOrWhiteSpace(file.FileName) ? "plik" : file.FileName);
            var type = string.IsNullOrWhiteSpace(file.ContentType) ? "application/octet-stream" : file.ContentType;
            var stored = new StoredFile(ServerStore.Secret(16), name, type, ms.ToArray(), ctx.User.Uid(), DateTimeOffset.UtcNow);
            lock (s.Gate) s.Files[stored.Id] = stored;
            return Results.Ok(new UploadedFileResponse(stored.Id, name, stored.Bytes.LongLength, type, FileUrl(stored)));
        }).RequireAuthorization().DisableAntiforgery();

        // Read without a header (<img>, downloads, pdf.js): the unguessable id is the capability.
        app.MapGet("files/{id}/{name}", (string id, ServerStore s, HttpContext ctx) =>
        {
            StoredFile? f;
            lock (s.Gate) f = s.Files.GetValueOrDefault(id);
            if (f is null) return Results.NotFound();
            var cd = new ContentDispositionHeaderValue("inline");
            cd.SetHttpFileName(f.FileName);
            ctx.Response.Headers.ContentDisposition = cd.ToString();
            return Results.File(f.Bytes, f.ContentType, enableRangeProcessing: true);
        });

        app.MapGet("api/link-preview", (string? url) =>
            Api.Problem(501, "Podglądy stron zewnętrznych nie są skonfigurowane na tym serwerze")).RequireAuthorization();
    }

    public static string FileUrl(StoredFile f) => $"files/{f.Id}/{Uri.EscapeDataString(f.FileName)}";
}
