namespace Sytara.UI.Services
{
    /// <summary>Один конкретный пир, который сейчас печатает/записывает голос.</summary>
    public sealed record TypingInfo(string UserId, string Kind);
}
