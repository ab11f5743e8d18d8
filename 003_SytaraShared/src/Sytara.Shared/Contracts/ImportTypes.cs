namespace Sytara.Shared.Contracts;

// Gedeelde import-types.
public sealed record ImportedMessage(string? SenderId, string? SenderName, DateTimeOffset SentAt, string Text);
