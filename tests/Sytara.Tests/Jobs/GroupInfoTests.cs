/*
 * Drives a group's info panel in the demo app. It adds a member through the add dialog, removes
 * one from the member menu and leaves the group. After each step it checks the service's member
 * list. After leaving, the open chat must be cleared and the group gone from the list.
 */
using Bunit;
using Sytara.UI.Services;

namespace Sytara.Tests.Jobs;

public class GroupInfoTests : MockApp
{
    [Fact]
    public async Task Job20_AddAndRemoveMembersThenLeave()
    {
        var app = await OpenChatAsync("c-it");
        await Tap(app.Find(".cv-who"));
        await ClickOn(app, ".info-panel .act", "Dodaj");
        app.WaitForAssertion(() => Assert.Contains(app.FindAll(".add-modal li"), li => li.TextContent.Contains("Ewa Woźniak")), Wait);
        // Ticks that person's checkbox with a change event carrying true.
        await app.FindAll(".add-modal li").First(li => li.TextContent.Contains("Ewa Woźniak")).QuerySelector("input")!.ChangeAsync(new() { Value = true });
        // The button text holds the number picked, so Dodaj (1) appears only once one person is
        // ticked.
        await ClickOn(app, ".add-modal button", "Dodaj (1)");
        Assert.Contains("u-ewa", Chat.GetChat("c-it")!.MemberIds);
        app.WaitForAssertion(() => Assert.Contains(app.FindAll(".members .m-name"), n => n.TextContent == "Ewa Woźniak"), Wait);

        await Tap(app.Find("button[aria-label='Opcje: Paweł Jankowski']"));
        await ClickOn(app, ".m-menu button", "Usuń z grupy");
        Assert.DoesNotContain("u-pawel", Chat.GetChat("c-it")!.MemberIds);

        await ClickOn(app, ".info-panel .danger-row", "Wyjdź z grupy");
        await ClickOn(app, ".confirm button", "Wyjdź");
        Assert.DoesNotContain(MockChatService.MeId, Chat.GetChat("c-it")!.MemberIds);
        Assert.Null(Ui.ActiveChatId);
        app.WaitForAssertion(() => Assert.DoesNotContain("Zespół IT", Titles(app)), Wait);
    }
}
