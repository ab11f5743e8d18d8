/*
 * Exports a chat for admins only: it fetches the exported bytes from the chat service, wraps them
 * in a base64 data URL and triggers a browser download through a script, returning a status
 * message for the user on every path.
 */
using System.Text.Json;
using Microsoft.JSInterop;

namespace Sytara.UI.Services;

/// <summary>
/// Eksport czatu
/// </summary>
public static class ExportService
{
    /// <summary>
    /// Czy bieżący użytkownik może eksportować czat (robi to admin)
    /// </summary>
    public static bool CanExport(IChatService chat) => chat.CurrentUser?.Role == Sytara.Shared.UserRole.Admin;
    /// <summary>
    /// Eksport czatu
    /// </summary>
    public static async Task<string> ExportAsync(IChatService chat, IJSRuntime js, string chatId, string format = "txt")
    {
        if (!CanExport(chat)) return "Eksport czatu jest dostępny tylko dla administratora.";
        var res = await chat.ExportChatAsync(chatId, format);
        if (res is not { } r) return "Nie udało się wyeksportować czatu.";
        // Any format other than "json" is labelled as plain text.
        var mime = format == "json" ? "application/json" : "text/plain";
        var dataUrl = "data:" + mime + ";charset=utf-8;base64," + Convert.ToBase64String(r.Bytes);
        try
        {
            // Both values are JSON-serialized so they land in the script as quoted, escaped string
            // literals.
            await js.InvokeVoidAsync("eval", $"(function(){{var a=document.createElement('a');a.href={JsonSerializer.Serialize(dataUrl)};a.download={JsonSerializer.Serialize(r.FileName)};document.body.appendChild(a);a.click();a.remove();}})()");
        }
        catch { return "Nie udało się zapisać pliku."; }
        return "Wyeksportowano: " + r.FileName;
    }
}
