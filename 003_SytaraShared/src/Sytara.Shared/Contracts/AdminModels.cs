/*
 * Data contracts for the admin panel: a user's sessions, the form for creating or editing a user,
 * login details, audit log entries and the organization's call policy. AdminActions turns audit
 * action codes into Polish display labels.
 */
namespace Sytara.Shared.Contracts;

/// <summary>Sesja (urządzenie) użytkownika.</summary>
public sealed class UserSessionInfo
{
    public string Id { get; init; } = "";
    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset LastSeenAt { get; init; }
    public DateTimeOffset? RevokedAt { get; init; }
    public string? DeviceName { get; init; }
    public string? UserAgent { get; init; }
    public bool IsCurrent { get; init; }
    public bool Online { get; init; }
}

/// <summary>Formularz użytkownika w panelu admina (nowy, gdy Id puste).</summary>
public sealed class AdminUserInput
{
    public string? Id { get; set; }
    public string Phone { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string? Department { get; set; }
    public string? JobTitle { get; set; }
    public string? Email { get; set; }
    public string? Username { get; set; }
    public string? InitialPassword { get; set; }
    /// <summary>
    /// A new form starts with the Employee role and no work schedule.
    /// </summary>
    public UserRole Role { get; set; } = UserRole.Employee;
    public WorkSchedule? WorkSchedule { get; set; }
}

/// <summary>Szczegóły logowania użytkownika dla admina.</summary>
public sealed class AdminUserDetails
{
    public bool HasPassword { get; init; }
    public bool MustChangePassword { get; init; }
    public string? MicrosoftUpn { get; init; }
    public List<string> Providers { get; init; } = [];
}

/// <summary>Wpis dziennika zdarzeń.</summary>
public sealed class AuditEntry
{
    public string Action { get; init; } = "";
    public string ActorId { get; init; } = "";
    public DateTimeOffset At { get; init; }
    public string? Details { get; init; }
}

/// <summary>Polityka połączeń organizacji.</summary>
public sealed class CallSettings
{
    /// <summary>
    /// The first four properties are init-only and stay as built. The last four have setters, so a
    /// settings form can change them on the same object.
    /// </summary>
    public bool SfuConfigured { get; init; }
    public bool EgressAvailable { get; init; }
    public bool RecordingStorageConfigured { get; init; }
    public int MaxParticipants { get; init; }
    public bool ChannelCallsEnabled { get; set; }
    public bool RecordingEnabled { get; set; }
    public bool ClientRecordingFallback { get; set; }
    /// <summary>
    /// RecordingAllowedBy is free text that defaults to "admins"; no other values are defined here.
    /// </summary>
    public string RecordingAllowedBy { get; set; } = "admins";
}

/// <summary>Nazwy akcji z dziennika zdarzeń.</summary>
public static class AdminActions
{
    /// <summary>
    /// The keys come from constants in other classes. Because entries are assigned through the
    /// indexer, two constants with the same value would not throw; the later label would simply
    /// win.
    /// </summary>
    private static readonly Dictionary<string, string> Labels = new()
    {
        [AppInfoRoutes.AuditAction] = "Ustawienia aplikacji",
        [SecurityRoutes.AuditAction] = "Polityka bezpieczeństwa",
        [OrgModelRoutes.AuditApproved] = "Akceptacja konta",
        [OrgModelRoutes.AuditOrg] = "Model organizacyjny użytkownika",
        [OrgModelRoutes.AuditCompleted] = "Uzupełnienie profilu",
        [OrgActions.CompanyCreated] = "Nowa spółka",
        [OrgActions.CompanyUpdated] = "Zmiana spółki",
        [OrgActions.UserCompany] = "Przypisanie do spółki",
        [OrgActions.ChatCompany] = "Spółka czatu",
        [OrgActions.MembersMoved] = "Przeniesienie członków",
        [OrgActions.DirectorySynced] = "Synchronizacja katalogu",
    };

    /// <summary>
    /// An unknown code falls back to the code itself, so a new action shows raw instead of failing.
    /// </summary>
    public static string Label(string action) => Labels.GetValueOrDefault(action, action);
}
