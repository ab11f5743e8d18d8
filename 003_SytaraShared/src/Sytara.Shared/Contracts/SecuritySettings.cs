namespace Sytara.Shared.Contracts;

/// Ustawienia bezpieczeństwa administratora (wszystkie pola z wartościami domyślnymi,
/// żeby deserializacja starszego JSON bez nowych pól dawała sensowne wartości).
public sealed class SecuritySettings
{
    /// Metody logowania.
    public bool AllowPasswordLogin { get; set; } = true;
    public bool AllowMicrosoftLogin { get; set; } = true;

    /// Rejestracja z linków zaproszeniowych.
    public bool AllowInvites { get; set; } = true;

    public int PasswordMinLength { get; set; } = 8;
    public bool PasswordRequireLetterAndDigit { get; set; } = true;
    public bool PasswordRequireMixedCase { get; set; }
    public bool PasswordRequireSymbol { get; set; }

    /// Maksymalny czas sesji w dniach; 0 = bez limitu.
    public int SessionMaxDays { get; set; }

    /// Wylogowanie po bezczynności w minutach; 0 = bez limitu.
    public int IdleLogoutMinutes { get; set; }

    /// Nieudane próby logowania i blokada konta.
    public int MaxFailedLogins { get; set; } = 5;
    public int LockoutMinutes { get; set; } = 5;

    /// Zakres wymaganego logowania dwuetapowego.
    public TwoFactorScope RequireTwoFactor { get; set; } = TwoFactorScope.Off;

    public bool TwoFactorForSms { get; set; }

    public bool BlockScreenshots { get; set; }

    /// Przechowywanie historii wiadomości w dniach; 0 = bez limitu.
    public int RetentionDays { get; set; }

    /// Walidacja hasła na podstawie reguł powyżej. Zwraca `null`, gdy hasło jest poprawne, albo komunikat błędu.
    public string? ValidatePassword(string? p)
    {
        // Null or empty is rejected here first, so the later Any/All checks never see null. Only
        // the first failing rule is reported.
        if (string.IsNullOrEmpty(p) || p.Length < PasswordMinLength) {
            return $"Hasło musi mieć co najmniej {PasswordMinLength} znaków";
        }

        // This cap sits above the 64 limit that Normalized puts on PasswordMinLength, so a
        // normalized minimum can never exceed it.
        if (p.Length > 128) {
            return "Hasło jest za długie";
        }

        if (PasswordRequireLetterAndDigit &&
            (!p.Any(char.IsLetter) || !p.Any(char.IsDigit))) {
            return "Hasło musi zawierać literę i cyfrę";
        }

        if (PasswordRequireMixedCase && (!p.Any(char.IsLower) || !p.Any(char.IsUpper))) {
            return "Hasło musi zawierać małe i wielkie litery";
        }

        // char.IsLetterOrDigit also counts non-ASCII letters, so "Ąb1" has no symbol, while a
        // space or any punctuation satisfies the rule.
        if (PasswordRequireSymbol && p.All(char.IsLetterOrDigit)) {
            return "Hasło musi zawierać znak specjalny (np. ! ? # %)";
        }

        return null;
    }

    /// Tekst obecnych reguł hasła.
    public string PasswordRulesText()
    {
        var parts = new List<string> { $"min. {PasswordMinLength} znaków" };
        if (PasswordRequireLetterAndDigit) {
            parts.Add("litera i cyfra");
        }

        if (PasswordRequireMixedCase) {
            parts.Add("małe i wielkie litery");
        }

        if (PasswordRequireSymbol) {
            parts.Add("znak specjalny");
        }

        return string.Join(", ", parts);
    }

    /// Czy ten poziom wymaga 2FA dla użytkownika o danej roli.
    public bool TwoFactorRequiredFor(UserRole role) => RequireTwoFactor switch {
        TwoFactorScope.All               => true,
        TwoFactorScope.AdminsAndManagers => role is UserRole.Admin or UserRole.Manager,
        TwoFactorScope.Admins            => role == UserRole.Admin,
        _                                => false,
    };

    /// <summary>
    /// The copy is shallow, which is enough here because every field is a value type or an enum.
    /// </summary>
    public SecuritySettings Clone() => (SecuritySettings)MemberwiseClone();

    /// Kopia z wartościami ograniczonymi do rozsądnych granic.
    public SecuritySettings Normalized()
    {
        var s = Clone();
        // For example, 4 becomes 6 and 100 becomes 64.
        s.PasswordMinLength = Math.Clamp(s.PasswordMinLength, 6, 64);
        s.MaxFailedLogins = Math.Clamp(s.MaxFailedLogins, 3, 50);
        s.LockoutMinutes = Math.Clamp(s.LockoutMinutes, 1, 1440);
        s.SessionMaxDays = Math.Clamp(s.SessionMaxDays, 0, 3650);
        // Zero or a negative value means no limit and stays 0. Positive values are raised to at
        // least 15, so 5 becomes 15.
        s.IdleLogoutMinutes = s.IdleLogoutMinutes <= 0 ? 0 : Math.Clamp(s.IdleLogoutMinutes, 15, 129600);
        // Same rule as above with a floor of 30: 10 becomes 30, and 0 still means unlimited.
        s.RetentionDays = s.RetentionDays <= 0 ? 0 : Math.Clamp(s.RetentionDays, 30, 3650);
        // An undefined number from JSON or a cast falls back to Off, so TwoFactorRequiredFor
        // returns false for every role.
        if (!Enum.IsDefined(s.RequireTwoFactor)) {
            s.RequireTwoFactor = TwoFactorScope.Off;
        }

        return s;
    }
}
