namespace Sytara.Shared;

/// <summary>Kiedy działa autoodpowiedź.</summary>
public enum AutoReplySchedule
{
    Always,

    /// <summary>Poza godzinami pracy</summary>
    OutsideWork,
    Period
}

public enum AutoReplyAudience
{
    Everyone,

    /// <summary>Wszyscy oprócz listy.</summary>
    EveryoneExcept,

    /// <summary>Tylko lista.</summary>
    Only
}

public enum CallState
{
    Ringing,
    Active,
    Ended,
    Missed,
    Declined
}

public enum ChatKind
{
    Direct,
    Group,
    Channel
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
    ContactCard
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
    Offline
}

public enum UserRole
{
    Admin,
    Manager,
    Employee,
    Guest
}
