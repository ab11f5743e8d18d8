/*
 * Holds a user's weekly working hours and decides whether an instant falls inside them, after
 * converting it into the schedule's time zone.
 */
namespace Sytara.Shared;

/// <summary>Grafik pracy użytkownika.</summary>
public sealed class WorkSchedule
{
    public bool Enabled { get; set; }
    public string TimeZone { get; init; } = "Europe/Warsaw";
    public List<WorkDay> Days { get; init; } = [];

    /// <summary>Domyślny grafik: pon.–pt. 8:00–16:00, wyłączony.</summary>
    public static WorkSchedule Default() => new()
    {
        Days = Enum.GetValues<DayOfWeek>().Select(d => new WorkDay
        {
            Day = d,
            Active = d is not (DayOfWeek.Saturday or DayOfWeek.Sunday),
            Start = new TimeOnly(8, 0),
            End = new TimeOnly(16, 0)
        }).ToList()
    };

    /// <summary>Czy chwila wypada w godzinach pracy (wyłączony grafik = zawsze dostępny).</summary>
    public bool IsWorkingAt(DateTimeOffset at)
    {
        // A disabled schedule counts every instant as working time.
        if (!Enabled) return true;
        var local = TimeZoneInfo.ConvertTime(at, Zone());
        // A missing day entry leaves day null, which the check below treats as not working.
        var day = Days.FirstOrDefault(d => d.Day == local.DayOfWeek);
        var time = TimeOnly.FromDateTime(local.DateTime);
        // Start is inclusive and End exclusive: with 8:00–16:00, 15:59 matches and 16:00 does not.
        return day is { Active: true } && time >= day.Start && time < day.End;
    }

    /// <summary>
    /// An id the system cannot find falls back to the machine's local zone.
    /// </summary>
    private TimeZoneInfo Zone() =>
        TimeZoneInfo.TryFindSystemTimeZoneById(TimeZone, out var tz) ? tz : TimeZoneInfo.Local;
}

public sealed class WorkDay
{
    public DayOfWeek Day { get; set; }
    public bool Active { get; set; }
    public TimeOnly Start { get; set; }
    public TimeOnly End { get; set; }
}
