using Bunit;
using Sytara.UI.Services;

namespace Sytara.Tests.Jobs;

public class PollTests : MockApp
{
    [Fact]
    public async Task Job14_CreateVoteAndClosePoll()
    {
        var app = await OpenChatAsync("c-it");
        app.Find("button[aria-label='Załącz plik']").Click();
        Click(app, ".cp-att", "Ankieta");
        app.WaitForElement(".pc .pc-q", Wait).Input("Pizza czy sushi?");
        app.Find(".pc input[aria-label='Odpowiedź 1']").Input("Pizza");
        app.Find(".pc input[aria-label='Odpowiedź 2']").Input("Sushi");
        Click(app, ".pc button", "Utwórz ankietę");
        var msg = Chat.GetMessages("c-it").Last();
        Assert.Equal(["Pizza", "Sushi"], msg.Poll!.Options.Select(o => o.Text));
        app.WaitForAssertion(() => Assert.Empty(app.FindAll(".pc")), Wait);

        Click(app, $"#msg-{msg.Id} .pm-opt", "Sushi");
        Assert.Equal([MockChatService.MeId], msg.Poll.Options[1].VoterIds);
        app.WaitForAssertion(() => Assert.Contains("1 głos", app.Find($"#msg-{msg.Id} .pm-total").TextContent), Wait);

        Click(app, $"#msg-{msg.Id} .pm-link", "Zakończ głosowanie");
        Assert.True(msg.Poll.Closed);
        app.WaitForAssertion(() => Assert.Contains("Głosowanie zakończone", app.Find($"#msg-{msg.Id} .pm").TextContent), Wait);
    }
}
