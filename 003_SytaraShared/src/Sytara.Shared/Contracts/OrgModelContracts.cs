namespace Sytara.Shared.Contracts;

/// Teksty modelu organizacyjnego
public static class OrgModelText {
    public const string EmailHint = "Podaj e-mail – ułatwi odzyskanie konta i powiadomienia";
    public const string PendingMessage = "Konto oczekuje na akceptację administratora";

    /// <summary>
    /// Any value other than Organization reads "Tylko moje spółki".
    /// </summary>
    public static string Label(this ContactReach r) =>
        r == ContactReach.Organization ? "Cała organizacja" : "Tylko moje spółki";

    /// <summary>
    /// Any status other than Pending reads "Aktywne".
    /// </summary>
    public static string Label(this AccountStatus s) =>
        s == AccountStatus.Pending ? "Oczekuje na akceptację" : "Aktywne";

    /// <summary>
    /// Values not listed fall back to "cała historia".
    /// </summary>
    public static string Label(this HistoryAccess a) => a switch
    {
        HistoryAccess.None => "brak historii",
        HistoryAccess.Days7 => "ostatnie 7 dni",
        HistoryAccess.Days30 => "ostatnie 30 dni",
        HistoryAccess.Sixty => "ostatnie 60 dni",
        HistoryAccess.Days90 => "ostatnie 90 dni",
        HistoryAccess.Days365 => "ostatni rok",
        _ => "cała historia"
    };
}

/// Ścieżki i klucze modelu organizacyjnego.
public static class OrgModelRoutes {
    public const string Org = "api/org";
    public const string ActivityPendingKind = "account.pending";
    public const string AuditApproved = "user.approve";
    public const string AuditOrg = "user.org";
    public const string AuditCompleted = "user.completed";

    /// <summary>
    /// The token is escaped so that it stays a single path segment.
    /// </summary>
    public static string InviteDepartments(string token) =>
        "api/invites/" + Uri.EscapeDataString(token) + "/departments";
}

/// Rozszerzenie modelu organizacyjnego użytkownika.
/// Trwałe na serwerze, admin może wprowadzić je w interfejsie do dowolnego użytkownika.
public sealed class OrgUserInfo {
    public required string UserId { get; init; }

    /// Firma podstawowa.
    public string? PrimaryCompanyId { get; set; }

    /// Przynależność do firm.
    /// Używana przy filtrowaniu listy kontaktów.
    public List<string> CompanyIds { get; set; } = [];

    public ContactReach Reach { get; set; }
    public AccountStatus Status { get; set; }

    /// Czy użytkownik sam uzupełnił swój profil.
    public bool CompletedByUser { get; set; }
    public DateTimeOffset? CompletedAt { get; set; }

    public string? RegisteredVia { get; set; }
    public DateTimeOffset? RegisteredAt { get; set; }

    /// Czy użytkownik został zaakceptowany automatycznie.
    public bool AutoApproved { get; set; }
}

/// Żądanie ustawienia modelu organizacyjnego użytkownika.
public sealed record OrgUserInput(
    string UserId,
    List<string> CompanyIds,
    string? PrimaryCompanyId,
    ContactReach Reach);

/// Wiersz interfejsu oczekiwania.
public sealed class PendingUser {
    public required SytaraUser User { get; init; }
    public required OrgUserInfo Org { get; init; }
    public List<string> MissingFields { get; init; } = [];

    /// Tytuły czatów użytkownika.
    public List<string> GroupTitles { get; init; } = [];
}

/// Status własnego konta dla użytkownika.
public sealed class MyOrgStatus
{
    public AccountStatus Status { get; init; }
    public ContactReach Reach { get; init; }
    public List<string> CompanyIds { get; init; } = [];
    public bool EmailMissing { get; init; }
    public List<string> MissingFields { get; init; } = [];

    /// Profil pokazany użytkownikowi.
    public string? DisplayName { get; init; }
    public string? JobTitle { get; init; }
    public List<string> Departments { get; init; } = [];
    public string? Department { get; init; }
    public string? Email { get; init; }

    /// Oczekiwanie → bez czata.
    public bool CanChat => Status == AccountStatus.Active;
}

/// Wypełnienie profilu przez użytkownika.
public sealed record ProfileCompletion(
    string? DisplayName, string? JobTitle, string? Department, string? Email);
