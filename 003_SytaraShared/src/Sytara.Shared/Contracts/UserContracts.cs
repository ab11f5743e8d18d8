/*
 * Mutable status snapshot for one user that combines presence, today's working hours, auto-reply
 * state, organisation details and external calendar or presence fields. Every property has a
 * public setter, and most optional details are nullable.
 */
using System;

namespace Sytara.Shared.Contracts;

/// <summary>
/// Stan użytkownika: obecność, godziny pracy, autoodpowiedź i dane organizacyjne.
/// </summary>
public sealed class UserStatusInfo
{
    /// <summary>
    /// Defaults to an empty string rather than null.
    /// </summary>
    public string UserId { get; set; } = "";
    /// <summary>
    /// Defaults to true, so a new instance counts as logged in unless this is set to false.
    /// </summary>
    public bool HasLoggedIn { get; set; } = true;

    // Obecność
    public Presence Presence { get; set; }
    public DateTimeOffset LastSeen { get; set; }

    /// <summary>Godziny pracy.</summary>
    public bool HasSchedule { get; set; }
    /// <summary>
    /// Defaults to true, so a user with no schedule reads as working now.
    /// </summary>
    public bool IsWorkingNow { get; set; } = true;
    public string? TodayHours { get; set; }
    /// <summary>
    /// These stay null when there is no schedule or the time is not known.
    /// </summary>
    public DateTimeOffset? WorkEnd { get; set; }
    public DateTimeOffset? NextWorkStart { get; set; }

    // Autoodpowiedź
    public bool AutoReplyActive { get; set; }
    public string? AutoReplyText { get; set; }
    /// <summary>
    /// This stays null when the auto-reply has no end time.
    /// </summary>
    public DateTimeOffset? AutoReplyUntil { get; set; }

    // Organizacja
    public string? TeamsUpn { get; set; }
    public string? CompanyId { get; set; }
    public string? CompanyName { get; set; }
    public string? CompanyColor { get; set; }
    public string? Department { get; set; }
    public string? JobTitle { get; set; }

    public string? TeamsAvailability { get; set; }
    public string? TeamsLabel { get; set; }

    public string? OutlookStatus { get; set; }
    public DateTimeOffset? OutlookUntil { get; set; }
}
