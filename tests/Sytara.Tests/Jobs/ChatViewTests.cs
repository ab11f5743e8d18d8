using Bunit;

namespace Sytara.Tests.Jobs;

public class ChatViewTests : MockApp
{
    [Fact]
    public async Task Job09_HistoryWithDaySeparatorsAndTheUnreadMarker()
    {
        var app = await OpenChatAsync("c-anna");
        var msgs = Chat.GetMessages("c-anna");
        Assert.Equal(msgs.Count, app.FindAll(".cv .mb-row").Count);
        // One separator per distinct local calendar day among the messages.
        Assert.Equal(msgs.Select(m => m.SentAt.LocalDateTime.Date).Distinct().Count(), app.FindAll(".cv-day").Count);
        var marker = app.Find(".cv-unread");
        Assert.Equal("2 nieprzeczytanych", marker.TextContent);
        // With two unread messages, the marker sits right before the second-to-last message.
        Assert.Equal("msg-" + msgs[^2].Id, marker.NextElementSibling!.Id);
        // Opening the chat clears the unread count, but the marker stays visible.
        Assert.Equal(0, Chat.GetChat("c-anna")!.Unread);
    }

    [Fact]
    public async Task Job09_UnreadMarkerStaysPutWhileMessagesArrive()
    {
        var app = await OpenChatAsync("c-prod");
        var firstUnread = app.Find(".cv-unread").NextElementSibling!.Id;
        foreach (var text in new[] { "Jedna", "Druga" })
        {
            await Type(app.Find(".cp-input"), text);
            await Tap(app.Find(".cp-send"));
        }
        // Messages sent after opening must not move the marker off the first unread message.
        app.WaitForAssertion(() => Assert.Equal(firstUnread, app.Find(".cv-unread").NextElementSibling!.Id), Wait);
    }

    [Fact]
    public async Task Job09_DraftStaysOnTheChatAndThePeerIsSeenTyping()
    {
        var app = await OpenChatAsync("c-anna");
        await Type(app.Find(".cp-input"), "Szkic odpowiedzi");
        Ui.OpenChat("c-tomek");
        // After switching chats, the draft shows up as the old chat's preview in the list.
        app.WaitForAssertion(() => Assert.Contains("Szkic odpowiedzi", app.Find(".cli[title='Anna Kowalska'] .cli-preview").TextContent), Wait);

        await Chat.SendTextAsync("c-tomek", "Jesteś?");
        // The peer's typing is awaited with its own eight-second limit rather than Wait.
        app.WaitForAssertion(() => Assert.Contains("pisze", app.Find(".cv-sub.typing").TextContent), TimeSpan.FromSeconds(8));
    }
}
