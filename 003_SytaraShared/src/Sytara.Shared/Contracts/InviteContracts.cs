namespace Sytara.Shared.Contracts;

// ─── Invites ───────────────────────────────────────────────────────────────
public sealed record CreateInviteRequest(
    DateTimeOffset? ExpiresAt, int MaxUses, UserRole DefaultRole,
    string DefaultDepartment, List<string> GroupIds,
    // Default UIT: join-verzoeken eerst in review laten, tenzij de beheerder expliciet auto-approve kiest
    bool AutoApprove = false, string? CompanyId = null);
