/*
 * Keeps one static, app-wide record of the open contact detail and the chat it was opened from;
 * subscribers learn of each change through Changed.
 */
namespace Sytara.UI.Services;

/// <summary>
/// Stan otwartego szczegółu kontaktu
/// </summary>
public static class ContactNav
{
    public static string? UserId { get; private set; }
    public static string? FromChatId { get; private set; }
    public static event Action? Changed;
    public static void OpenContact(string userId, string? fromChatId = null)
    {
        // A blank or whitespace id is ignored without raising Changed.
        if (string.IsNullOrWhiteSpace(userId)) return;
        UserId = userId;
        FromChatId = fromChatId;
        Changed?.Invoke();
    }
    public static void Close()
    {
        if (UserId is null) return;
        UserId = null;
        FromChatId = null;
        Changed?.Invoke();
    }
}
