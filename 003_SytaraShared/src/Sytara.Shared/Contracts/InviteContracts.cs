namespace Sytara.Shared.Contracts;

// ─── Invites ───────────────────────────────────────────────────────────────
public sealed record CreateInviteRequest(
    DateTimeOffset? ExpiresAt, int MaxUses, UserRole DefaultRole,
    string DefaultDepartment, List<string> GroupIds,
    // Default UIT: join-verzoeken eerst in review laten, tenzij de beheerder expliciet auto-approve kiest
    bool AutoApprove = false, string? CompanyId = null);

/// <summary>
/// Публичная инфа по инвайту — что показывать до заполнения формы.
/// </summary>
public sealed record InviteInfoResponse(
    bool Valid,
    string InvitedBy,
    string Department,
    List<string> GroupTitles,
    DateTimeOffset? ExpiresAt);

/// <summary>
/// Only DisplayName, Phone and Code are required. The remaining fields default to null, so callers
/// and request bodies may omit any of them without supplying a placeholder value.
/// </summary>
public sealed record InviteRegisterRequest(
    string DisplayName,
    string Phone,
    string Code,
    string? Username = null,
    string? Password = null,
    string? JobTitle = null,
    string? Department = null,
    string? Email = null);
