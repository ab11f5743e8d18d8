/*
 * Shared contract values: account states, fixed access-code and route strings, and enums for
 * contact reach, history range and chat flags.
 */
namespace Sytara.Shared.Contracts;

public enum AccountStatus
{
    Active,
    Pending
}

public static class AccessCodes
{
    /// <summary>Konto zablokowane.</summary>
    public const string AccountBlocked = "account_blocked";
    /// <summary>
    /// These codes are lowercase snake_case strings, so any comparison against them must match
    /// exactly.
    /// </summary>
    public const string SessionRevoked = "session_revoked";
    public const string AccountPending = "account_pending";
}

public static class AppInfoRoutes
{
    /// <summary>
    /// These routes are relative and have no leading slash.
    /// </summary>
    public const string AppInfo = "api/app-info";
    public const string AdminSettings = "api/admin/app-settings";
    public const string Terms = "api/me/terms";
    public const string TermsAccept = "api/me/terms/accept";
    public const string AuditAction = "app.settings";
}

/// <summary>Zasięg wyszukiwania kontaktów.</summary>
public enum ContactReach
{
    /// <summary>Tylko osoby z tej samej firmy.</summary>
    Company,
    /// <summary>Cała organizacja.</summary>
    Organization
}

/// <summary>Zakres dostępnej historii.</summary>
public enum HistoryAccess
{
    None,
    Days7,
    Days30,
    /// <summary>
    /// Sixty has value 3 and sits between Days30 and Days90, so the members stay in ascending order
    /// of length.
    /// </summary>
    Sixty,
    Days90,
    Days365,
    All,
    /// <summary>
    /// Everything is the same value as All (6), and FromNow is the same as None (0), so each pair
    /// compares equal.
    /// </summary>
    Everything = All,
    FromNow = None
}

/// <summary>Flagi czatu.</summary>
public enum ChatFlag
{
    Pinned,
    Muted,
    Archived
}
