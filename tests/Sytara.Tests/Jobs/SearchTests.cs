/*
 * Covers in-chat search, which counts and highlights hits, and global search, which opens the chat
 * holding a found message. It also covers the starred panel, which lists a starred message and
 * opens its chat.
 */
using Bunit;

namespace Sytara.Tests.Jobs;

public class SearchTests : MockApp
{
    [Fact]
    public async Task Job17_SearchInChatMarksTheHits()
    {
        var app = await OpenChatAsync("c-tomek");
        await Tap(app.Find("button[aria-label='Szukaj wiadomości']"));
        await Type(app.WaitForElement(".csp input", Wait), "firewall");
        // The count shows one message, found with firewall while the stored text reads firewalla,
        // so the search matches part of a word.
        app.WaitForAssertion(() => Assert.Equal("1 wiadomość", app.Find(".csp-count").TextContent), Wait);
        var hit = Chat.GetMessages("c-tomek").Single(m => m.Text.Contains("firewalla"));
        // Only the searched part is wrapped in mark, not the whole word.
        Assert.Equal("firewall", app.Find($"#msg-{hit.Id} mark").TextContent);
    }

    [Fact]
    public async Task Job17_GlobalSearchOpensTheMessagesChat()
    {
        var app = await SignedInAsync();
        await Type(app.Find(".cl-search input"), "firewall");
        await ClickOn(app, ".gs .gs-row", "firewall");
        Assert.Equal("c-tomek", Ui.ActiveChatId);
    }

    [Fact]
    public async Task Job17_StarredPanelListsStarredAndOpensTheChat()
    {
        var app = await SignedInAsync();
        var msg = Chat.GetMessages("c-magda")[0];
        // The message is starred straight through the service, so the panel has an entry to list.
        Chat.ToggleStar("c-magda", msg.Id);
        await Tap(app.Find(".cl-head button[aria-label=Menu]"));
        await ClickOn(app, ".cl-menu button", "Wiadomości oznaczone gwiazdką");
        await ClickOn(app, ".sp .sr", msg.Text);
        app.WaitForAssertion(() => Assert.Equal("c-magda", Ui.ActiveChatId), Wait);
    }
}
