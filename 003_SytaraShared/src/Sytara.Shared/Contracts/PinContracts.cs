/*
 * Describes one pinned message as the API returns it, naming the chat, the message, who pinned it
 * and when.
 */
namespace Sytara.Shared.Contracts;

/// Przypięta wiadomość (widok API), z wiadomością dołączoną do wyświetlania.
public sealed class PinInfo {
    public required string Id { get; init; }
    public required string ChatId { get; init; }
    public required string MessageId { get; init; }
    public PinScope Scope { get; init; }
    public required string PinnedBy { get; init; }
    public DateTimeOffset PinnedAt { get; init; }
    public DateTimeOffset? ExpiresAt { get; init; }
    /// <summary>
    /// Message may be null, so code that shows it must handle a pin without the attached message.
    /// </summary>
    public Message? Message { get; init; }
}
