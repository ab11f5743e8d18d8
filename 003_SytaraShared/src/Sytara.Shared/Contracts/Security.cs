namespace Sytara.Shared.Contracts;

// Admin-configurable TOTP 2FA policy (scope + enforcement).
public enum TwoFactorScope
{
    /// <summary>
    /// Explicit numbers keep each scope's value fixed if members are reordered or inserted.
    /// </summary>
    Off = 0,            // nobody uses (or is required to have) 2FA
    Admins = 1,         // only system administrators
    AdminsAndManagers = 2,
    All = 3,            // everyone except guests
}

public static class SecurityRoutes
{
    public const string TotpSetup = "api/auth/totp/setup";
    public const string TotpEnable = "api/auth/totp/enable";
    public const string TotpDisable = "api/auth/totp/disable";
    public const string TotpRecovery = "api/auth/totp/recovery-codes";
    // JSON error-body codes the client keys off.
    public const string TotpRequiredCode = "totp_required";
    public const string TotpSetupRequiredCode = "totp_setup_required";
    public const string AuditAction = "security.settings";
}

// Admin app hub methods.
public static class SecurityHub
{
    /// <summary>
    /// These are method names invoked by string; renaming one here without the server side breaks
    /// the call.
    /// </summary>
    public const string AdminGetSecuritySettings = "AdminGetSecuritySettings";
    public const string AdminSaveSecuritySettings = "AdminSaveSecuritySettings";
    // Any (non-guest) user: what is required of them.
    public const string GetSecurityPolicy = "GetSecurityPolicy";
    public const string AdminResetTwoFactor = "AdminResetTwoFactor";
}
