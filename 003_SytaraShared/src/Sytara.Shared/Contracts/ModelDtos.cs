/*
 * Record holding a client's security policy: screenshot blocking, time limits, password rules and
 * two-factor state.
 */
namespace Sytara.Shared.Contracts
{
    public sealed record ClientSecurityPolicy(
            bool BlockScreenshots, int IdleLogoutMinutes,
            int SessionMaxDays, string PasswordRules,
            bool TwoFactorRequired, bool TwoFactorEnabled, int RecoveryCodesLeft);
}
