namespace Sytara.Shared.Contracts;

/// Grupa z udziałem użytkownika – dla raportu organizacyjnego.
public sealed class ReportGroup
{
    /// <summary>
    /// Required members: an initializer that leaves ChatId or Title unset does not compile.
    /// </summary>
    public required string ChatId { get; init; }
    public required string Title { get; init; }

    /// Rodzaj grupy (Group / Channel).
    public ChatKind Kind { get; init; }

    public bool IsAdmin { get; init; }
    public DateTimeOffset JoinedAt { get; init; }

    /// Od kiedy użytkownik widzi historię grupy.
    public DateTimeOffset? HistoryFrom { get; init; }

    /// Firma grupy.
    public string? CompanyId { get; init; }
}

/// Wiersz raportu organizacyjnego – który użytkownik w jakiej grupie.
public sealed class ReportRow
{
    public required string UserId { get; init; }
    public required string DisplayName { get; init; }

    /// Firma podstawowa użytkownika.
    public string? CompanyId { get; init; }

    public string? Company { get; init; }
    /// <summary>
    /// CompanyIds and Companies start empty rather than null when an initializer does not set them.
    /// </summary>
    public List<string> CompanyIds { get; init; } = [];
    public List<string> Companies { get; init; } = [];
    public string? Department { get; init; }
    public string? JobTitle { get; init; }
    /// <summary>
    /// Empty string rather than null when not set, unlike the nullable text fields around it.
    /// </summary>
    public string Phone { get; init; } = "";

    /// Rola użytkownika.
    public UserRole Role { get; init; }

    public bool IsActive { get; init; }

    /// <summary>
    /// Empty when not set, so a row can stand for a user who is in no group.
    /// </summary>
    public List<ReportGroup> Groups { get; init; } = [];
}

/// Podsumowanie czatu w panelu admina.
public sealed class AdminChatSummary
{
    /// <summary>
    /// Required: every initializer must set Chat; the other fields default to null, zero or false.
    /// </summary>
    public required Chat Chat { get; init; }
    public string? CompanyId { get; init; }
    public string? CompanyName { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset? LastActivityAt { get; init; }
    public int MessageCount { get; init; }
    public bool AdminIsMember { get; init; }
    public string? CreatedById { get; init; }
    public string? CreatedByName { get; init; }
    public bool CreatedByAdmin { get; init; }
    public bool CreatorKnown { get; init; }
    public string? CreatorCompanyId { get; init; }
    public string? CreatorCompanyName { get; init; }
}

/// Ścieżki raportu organizacyjnego.
public static class OrgRoutes
{
    /// <summary>
    /// Relative path with no leading slash, so against a base address it is appended to the base
    /// path instead of replacing it. ReportCsvFor returns this bare path for a null or empty
    /// companyId and otherwise appends the escaped id, e.g. "a b&amp;c" gives
    /// "api/admin/report.csv?companyId=a%20b%26c".
    /// </summary>
    public const string ReportCsv = "api/admin/report.csv";

    /// Raport CSV, opcjonalnie zawężony do jednej firmy.
    public static string ReportCsvFor(string? companyId) =>
        string.IsNullOrEmpty(companyId)
            ? ReportCsv
            : ReportCsv + "?companyId=" + Uri.EscapeDataString(companyId);

    /// Eksport czatu do pliku ("txt" albo "json").
    public static string Export(string chatId, string format) =>
        "api/admin/chats/" + Uri.EscapeDataString(chatId) + "/export?format=" + Uri.EscapeDataString(format);
}
