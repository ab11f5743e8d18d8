namespace Sytara.UI.Services;

/// <summary>
/// Ошибка операции Platform Admin API с сообщением для UI.
/// </summary>
public sealed class AdminOperationException : Exception
{
    /// <summary>
    /// Message is meant for UI display; phrase it for users.
    /// </summary>
    public AdminOperationException(string message) : base(message)
    {
    }
}
