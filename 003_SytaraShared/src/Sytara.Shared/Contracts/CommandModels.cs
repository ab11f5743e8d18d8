/*
 * Immutable positional records that carry the arguments of chat commands, with chats, messages and
 * users named by string ids; as records, they compare by value.
 */
namespace Sytara.Shared.Contracts;

/// <summary>Identifies a message instance.</summary>
public sealed record MessageRef(string ChatId, string MessageId);

public sealed record ToggleReactionRequest(string ChatId, string MessageId, string Emoji);

public sealed record ForwardRequest(string FromChatId, string MessageId, string ToChatId);

public sealed record SetDraftRequest(string ChatId, string Text);

/// <summary>
/// Description and IsChannel are optional and default to null and false.
/// </summary>
public sealed record CreateGroupRequest(string Title, List<string> MemberIds,
                                        string? Description = null, bool IsChannel = false);

public sealed record SetChatFlagRequest(string ChatId, ChatFlag Flag, bool Value);

public sealed record AddMembersRequest(string ChatId, List<string> UserIds);

public sealed record RemoveMemberRequest(string ChatId, string UserId);

/// <summary>
/// Both fields accept null.
/// </summary>
public sealed record UpdateProfileRequest(string? DisplayName, string? About);
