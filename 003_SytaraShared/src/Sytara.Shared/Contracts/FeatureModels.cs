/*
 * Enums for auto-reply timing and audience, call, chat and message kinds, message status, presence
 * and user roles. Several members are aliases that share a value with an earlier member.
 */
namespace Sytara.Shared;

/// <summary>Kiedy działa autoodpowiedź.</summary>
public enum AutoReplySchedule
{
    Always,

    /// <summary>Poza godzinami pracy</summary>
    OutsideWork,
    Period,
    /// <summary>
    /// OutOfHours equals OutsideWork (1), so either name selects the same schedule.
    /// </summary>
    OutOfHours = OutsideWork
}

public enum AutoReplyAudience
{
    Everyone,

    /// <summary>Wszyscy oprócz listy.</summary>
    EveryoneExcept,

    /// <summary>Tylko lista.</summary>
    Only,
    /// <summary>
    /// ExcludeSelected equals EveryoneExcept (1), and OnlySelected equals Only (2).
    /// </summary>
    ExcludeSelected = EveryoneExcept,
    OnlySelected = Only
}

public enum CallState
{
    Ringing,
    Active,
    Ended,
    Missed,
    Declined,
    /// <summary>
    /// Outgoing equals Ringing (0), so an outgoing call cannot be told apart from a ringing one.
    /// </summary>
    Outgoing = Ringing,

    /// <summary>Dzwoniący zrezygnował przed odebraniem.</summary>
    Cancelled = Declined + 1
}

public enum ChatKind
{
    Direct,
    Group,
    Channel,
    /// <summary>
    /// OneToOne and Personal both equal Direct (0), and Announcement equals Channel (2).
    /// </summary>
    OneToOne = Direct,
    Personal = Direct,
    Announcement = Channel
}

public enum MessageKind
{
    Text,
    Image,
    File,
    Voice,
    System,
    Poll,
    Video,
    Gif,
    Event,
    Sticker,
    ContactCard,

    /// <summary>Plik dźwiękowy – odtwarzany jak nagranie głosowe.</summary>
    Audio = Voice
}

public enum MessageStatus
{
    Sending,
    Sent,
    Delivered,
    Read
}

public enum Presence
{
    Online,
    Away,
    Busy,
    Offline,
    Available = Online,
    DoNotDisturb = Busy
}

public enum UserRole
{
    Admin,
    Manager,
    Employee,
    Guest,
    /// <summary>
    /// Administrator, SysAdmin and HrAdmin all equal Admin (0), and Member and User equal Employee
    /// (2), so any check against Admin or Employee also matches these aliases.
    /// </summary>
    Administrator = Admin,
    SysAdmin = Admin,
    HrAdmin = Admin,
    Supervisor = Manager,
    Member = Employee,
    User = Employee
}
