namespace Sytara.Shared.Contracts;

// ─── Alternatieve inlog ─────────────────────────────────────────────────────
public sealed record PasswordLoginRequest(string Login, string Password, string? TotpCode = null);

// Welke login-methodes staan aan (publiek, geen geheimen) — voor het login-scherm
public sealed record AuthProvidersResponse(bool Phone, bool Password, bool Microsoft);
