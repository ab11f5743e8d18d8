/*
 * Declares the data shapes for calls, sign-in, syncing and sending messages as positional records
 * and one settable class, holding values only with no logic of their own.
 */
using System.Text.Json;

namespace Sytara.Shared.Contracts;

public sealed record CallRecordingInfo(string Mode, bool CanRecord, bool IsRecording, string? RecordingBy, DateTimeOffset? Since);
public sealed record CallRecordingFile(string Name, long SizeBytes, DateTimeOffset ModifiedAt);
public sealed record RequestCodeRequest(string Phone);
public sealed record RequestCodeResponse(bool Sent);
/// <summary>
/// TotpCode defaults to null so callers may leave it out; nothing here checks when it is needed.
/// </summary>
public sealed record VerifyCodeRequest(string Phone, string Code, string? TotpCode = null);
public sealed record AuthResponse(string Token, SytaraUser User);
public sealed class SyncSnapshot
{
    /// <summary>
    /// The required modifier makes every object initializer set CurrentUser, while the collections
    /// below start empty rather than null.
    /// </summary>
    public required SytaraUser CurrentUser { get; set; }
    public List<SytaraUser> Users { get; set; } = new();
    public List<Chat> Chats { get; set; } = new();
    public Dictionary<string, List<Message>> Messages { get; set; } = new();
    public List<ChatFolder> Lists { get; set; } = new();
}
public sealed record SendTextRequest(string ChatId, string Text, string? ReplyToId = null);
public sealed record SendAttachmentRequest(string ChatId, Attachment Attachment, MessageKind Kind);
public sealed record EditMessageRequest(string ChatId, string MessageId, string NewText);
