using Bunit;

namespace Sytara.Tests.Jobs;

public class SearchTests : MockApp
{
    [Fact]
    public async Task Job17_SearchInChatMarksTheHits()
    {
        var app = await OpenChatAsync("c-tomek");
        app.Find("button[aria-label='Szukaj wiadomości']").Click();
        app.WaitForElement(".csp input", Wait).Input("firewall");
        app.WaitForAssertion(() => Assert.Equal("1 wiadomość", app.Find(".csp-count").TextContent), Wait);
        var hit = Chat.GetMessages("c-tomek").Single(m => m.Text.Contains("firewalla"));
        Assert.Equal("firewall", app.Find($"#msg-{hit.Id} mark").TextContent);
    }

    [Fact]
    public async Task Job17_GlobalSearchOpensTheMessagesChat()
    {
        var app = await SignedInAsync();
        app.Find(".cl-search input").Input("firewall");
        Click(app, ".gs .gs-row", "firewall");
        Assert.Equal("c-tomek", Ui.ActiveChatId);
    }

    [Fact]
    public async Task Job17_StarredPanelListsStarredAndOpensTheChat()
    {
        var app = await SignedInAsync();
        var msg = Chat.GetMessages("c-magda")[0];
        Chat.ToggleStar("c-magda", msg.Id);
        app.Find(".cl-head button[aria-label=Menu]").Click();
        Click(app, ".cl-menu button", "Wiadomości oznaczone gwiazdką");
        Click(app, ".sp .sr", msg.Text);
        app.WaitForAssertion(() => Assert.Equal("c-magda", Ui.ActiveChatId), Wait);
    }
}
