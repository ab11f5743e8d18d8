/*
 * Checks pure rules in the shared library: working hours in a schedule's time zone, which users
 * manage which chats, parsing chat exports from text or JSON and matching their senders to users,
 * and the labels for disappearing-message times.
 */
using Sytara.Shared;
using Sytara.Shared.Contracts;

namespace Sytara.Tests.Shared;

public class SharedRulesTests
{
    /// <summary>
    /// Enabled with a time zone and the default days; each test call builds a new schedule.
    /// </summary>
    private static WorkSchedule Schedule() => new() { Enabled = true, TimeZone = "Europe/Warsaw", Days = WorkSchedule.Default().Days };

    [Fact]
    public void WorkScheduleCountsOnlyActiveHoursInItsTimeZone()
    {
        // Poniedziałek 2026-12-07: 8:00–16:00 czasu warszawskiego (UTC+1).
        Assert.True(Schedule().IsWorkingAt(new DateTimeOffset(2026, 12, 7, 7, 0, 0, TimeSpan.Zero)));
        // 15:00 UTC is 16:00 local, the end of the day's hours, and is not counted, so the end is
        // exclusive while the start at 07:00 UTC (08:00 local) is counted.
        Assert.False(Schedule().IsWorkingAt(new DateTimeOffset(2026, 12, 7, 15, 0, 0, TimeSpan.Zero)));
        // Two days before that Monday is a Saturday, which the default days leave out.
        Assert.False(Schedule().IsWorkingAt(new DateTimeOffset(2026, 12, 5, 10, 0, 0, TimeSpan.Zero)));
        // The default schedule as returned answers working even late on that Saturday; only
        // Schedule() adds Enabled and a time zone to the same days.
        Assert.True(WorkSchedule.Default().IsWorkingAt(new DateTimeOffset(2026, 12, 5, 23, 0, 0, TimeSpan.Zero)));
    }

    [Fact]
    public void ManagerManagesOnlyHisCompanyChatsWhereHeIsMember()
    {
        var manager = new SytaraUser { Id = "m", Role = UserRole.Manager, CompanyId = "c1" };
        var own = new Chat { Kind = ChatKind.Group, CompanyId = "c1", MemberIds = ["m"] };
        // A manager counts only for a group in the manager's own CompanyId that lists them as
        // member; another company or a direct chat fails, while an admin passes with no CompanyId
        // at all.
        Assert.True(RolePermissions.IsChatManager(manager, own));
        Assert.False(RolePermissions.IsChatManager(manager, new Chat { Kind = ChatKind.Group, CompanyId = "c2", MemberIds = ["m"] }));
        Assert.False(RolePermissions.IsChatManager(manager, new Chat { Kind = ChatKind.Direct, CompanyId = "c1", MemberIds = ["m"] }));
        Assert.True(RolePermissions.IsChatManager(new SytaraUser { Id = "a", Role = UserRole.Admin }, own));
        Assert.False(RolePermissions.CanCreateChannel(UserRole.Employee));
    }

    [Fact]
    public void WhatsAppExportIsParsedAndSendersMatched()
    {
        const string text = "21.11.2026, 14:05 - Jan Kowalski: Cześć\ndruga linia\n21.11.2026, 14:06 - +48 600 100 200: Hej\n21.11.2026, 14:07 - Szyfrowanie włączone";
        var msgs = AdminChatImportParser.Parse("chat.txt", text);
        // A line with a date, time and dash starts a message, a line without that prefix joins the
        // previous text, and the dated system notice with no sender is dropped, leaving 2.
        Assert.Equal(2, msgs.Count);
        Assert.Equal("Cześć\ndruga linia", msgs[0].Text);
        // Only SentAt.DateTime is compared, so the parsed local time is checked without its
        // offset.
        Assert.Equal(new DateTime(2026, 11, 21, 14, 5, 0), msgs[0].SentAt.DateTime);
        Assert.Equal(["Jan Kowalski", "+48 600 100 200"], AdminChatImportParser.SenderNames(msgs));
        SytaraUser[] users = [new() { Id = "u1", DisplayName = "jan kowalski" }, new() { Id = "u2", Phone = "+48600100200" }];
        // Matching ignores letter case in the display name and spaces in the phone number; no
        // match gives null.
        Assert.Equal("u1", AdminChatImportParser.MatchUser("Jan Kowalski", users));
        Assert.Equal("u2", AdminChatImportParser.MatchUser("+48 600 100 200", users));
        Assert.Null(AdminChatImportParser.MatchUser("Anna", users));

        // The export with the time in brackets is text too, not JSON.
        var bracketed = AdminChatImportParser.Parse("chat.txt", "[21.11.2026, 14:05:33] Jan Kowalski: Cześć\r\n[21.11.2026, 14:06:01] Jan Kowalski: Hej");
        // Times here carry seconds and lines end in CRLF; only the two texts are checked.
        Assert.Equal(["Cześć", "Hej"], bracketed.Select(m => m.Text));
    }

    [Fact]
    public void JsonImportKeepsSenderIdsAndRejectsBrokenJson()
    {
        var msgs = AdminChatImportParser.Parse("h.json", """[{"senderId":"u1","senderName":null,"sentAt":"2026-11-21T14:05:00+01:00","text":"A"}]""");
        // The JSON form keeps the senderId as given even with a null senderName.
        Assert.Equal("u1", Assert.Single(msgs).SenderId);
        // Truncated JSON surfaces as a JsonException or a subtype of it, which ThrowsAny accepts.
        Assert.ThrowsAny<System.Text.Json.JsonException>(() => AdminChatImportParser.Parse("h.json", "[{"));
    }

    [Fact]
    public void DisappearLabelsNameKnownModesAndOtherTimes()
    {
        // 0 reads as off; 7 days in seconds has its own label, while 2 days is given as a day
        // count and 5 hours in hours.
        Assert.Equal("Wyłączone", DisappearModes.Label(0));
        Assert.Equal("7 dni", DisappearModes.Label(7 * 86400));
        Assert.Equal("2 dni", DisappearModes.Label(2 * 86400));
        Assert.Equal("5 godz.", DisappearModes.Label(5 * 3600));
    }
}
