/*
 * Creates a two-option poll in a group chat, votes for the second option and closes the poll.
 * After each step it checks the stored poll, then the rendered vote total and the closed notice.
 */
using Bunit;
using Sytara.UI.Services;

namespace Sytara.Tests.Jobs;

public class PollTests : MockApp
{
    [Fact]
    public async Task Job14_CreateVoteAndClosePoll()
    {
        var app = await OpenChatAsync("c-it");
        await Tap(app.Find("button[aria-label='Załącz plik']"));
        await ClickOn(app, ".cp-att", "Ankieta");
        await Type(app.WaitForElement(".pc .pc-q", Wait), "Pizza czy sushi?");
        await Type(app.Find(".pc input[aria-label='Odpowiedź 1']"), "Pizza");
        await Type(app.Find(".pc input[aria-label='Odpowiedź 2']"), "Sushi");
        await ClickOn(app, ".pc button", "Utwórz ankietę");
        var msg = Chat.GetMessages("c-it").Last();
        // Options keep the order of the answer fields.
        Assert.Equal(["Pizza", "Sushi"], msg.Poll!.Options.Select(o => o.Text));
        app.WaitForAssertion(() => Assert.Empty(app.FindAll(".pc")), Wait);

        await ClickOn(app, $"#msg-{msg.Id} .pm-opt", "Sushi");
        // The vote adds only the signed-in user's id to the option at index 1.
        Assert.Equal([MockChatService.MeId], msg.Poll.Options[1].VoterIds);
        app.WaitForAssertion(() => Assert.Contains("1 głos", app.Find($"#msg-{msg.Id} .pm-total").TextContent), Wait);

        await ClickOn(app, $"#msg-{msg.Id} .pm-link", "Zakończ głosowanie");
        // The poll object held since creation is updated in place by closing.
        Assert.True(msg.Poll.Closed);
        app.WaitForAssertion(() => Assert.Contains("Głosowanie zakończone", app.Find($"#msg-{msg.Id} .pm").TextContent), Wait);
    }
}
