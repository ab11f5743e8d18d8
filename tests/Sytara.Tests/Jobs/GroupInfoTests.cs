using Bunit;
using Sytara.UI.Services;

namespace Sytara.Tests.Jobs;

public class GroupInfoTests : MockApp
{
    [Fact]
    public async Task Job20_AddAndRemoveMembersThenLeave()
    {
        var app = await OpenChatAsync("c-it");
        app.Find(".cv-who").Click();
        Click(app, ".info-panel .act", "Dodaj");
        app.WaitForAssertion(() => app.FindAll(".add-modal li").First(li => li.TextContent.Contains("Ewa Woźniak")).QuerySelector("input")!.Change(true), Wait);
        Click(app, ".add-modal button", "Dodaj (1)");
        Assert.Contains("u-ewa", Chat.GetChat("c-it")!.MemberIds);
        app.WaitForAssertion(() => Assert.Contains(app.FindAll(".members .m-name"), n => n.TextContent == "Ewa Woźniak"), Wait);

        app.Find("button[aria-label='Opcje: Paweł Jankowski']").Click();
        Click(app, ".m-menu button", "Usuń z grupy");
        Assert.DoesNotContain("u-pawel", Chat.GetChat("c-it")!.MemberIds);

        Click(app, ".info-panel .danger-row", "Wyjdź z grupy");
        Click(app, ".confirm button", "Wyjdź");
        Assert.DoesNotContain(MockChatService.MeId, Chat.GetChat("c-it")!.MemberIds);
        Assert.Null(Ui.ActiveChatId);
        app.WaitForAssertion(() => Assert.DoesNotContain("Zespół IT", Titles(app)), Wait);
    }
}
