/*
 * Checks the demo app's chat list: archived chats stay hidden, the group and unread filters work,
 * search opens a chat, and the context menu marks read, pins and archives. The archive view must
 * then list what was archived. Titles reads each row's title attribute, so the assertions compare
 * the visible list with the service's chat state.
 */
using Bunit;

namespace Sytara.Tests.Jobs;

public class ChatListTests : MockApp
{
    [Fact]
    public async Task Job08_FilterSearchAndOpen()
    {
        var app = await SignedInAsync();
        Assert.Contains("Anna Kowalska", Titles(app));
        Assert.DoesNotContain("Aleksandra Zielińska", Titles(app));        // archived

        await ClickOn(app, ".cl-chips button", "Grupy");
        // Every title left after the group filter must belong to a group chat, looked up by its
        // title.
        Assert.All(Titles(app), t => Assert.Equal(Sytara.Shared.ChatKind.Group, Chat.Chats.First(c => c.Title == t).Kind));
        await ClickOn(app, ".cl-chips button", "Nieprzeczytane");
        // Both the unread class and the row count give five, so the filter shows nothing besides
        // unread chats.
        Assert.Equal(5, app.FindAll(".col-left .cli.unread").Count);
        Assert.Equal(5, Titles(app).Count());

        await Type(app.Find(".cl-search input"), "tomasz");
        // Search results appear in the .gs panel, apart from the normal list rows.
        await Tap(app.WaitForElement(".gs .cli[title='Tomasz Wójcik']", Wait));
        Assert.Equal("c-tomek", Ui.ActiveChatId);
        app.WaitForAssertion(() => Assert.Contains("Tomasz Wójcik", app.Find(".col-main").TextContent), Wait);
    }

    [Fact]
    public async Task Job08_ContextMenuMarksReadPinsAndArchivesAndTheArchiveShowsIt()
    {
        var app = await SignedInAsync();
        // A right-click opens the row's menu. The pin step uses the same route, while the archive
        // step opens the menu from the row's chevron.
        await app.Find(".cli[title='Katarzyna Wiśniewska']").ContextMenuAsync(new());
        await ClickOn(app, ".ccm button", "Oznacz jako przeczytane");
        Assert.Equal(0, Chat.GetChat("c-kasia")!.Unread);
        app.WaitForAssertion(() => Assert.DoesNotContain("unread", app.Find(".cli[title='Katarzyna Wiśniewska']").ClassName), Wait);

        await app.Find(".cli[title='Marcin Lewandowski']").ContextMenuAsync(new());
        await ClickOn(app, ".ccm button", "Przypnij czat");
        Assert.True(Chat.GetChat("c-marcin")!.Pinned);
        // A pinned chat moves up. Checking the first three rows leaves room for other pinned chats
        // above it.
        app.WaitForAssertion(() => Assert.Contains("Marcin Lewandowski", Titles(app).Take(3)), Wait);

        await Tap(app.Find(".cli[title='Piotr Nowak'] .cli-chev"));
        await ClickOn(app, ".ccm button", "Zarchiwizuj czat");
        app.WaitForAssertion(() => Assert.DoesNotContain("Piotr Nowak", Titles(app)), Wait);

        await Tap(app.Find(".cl-head button[aria-label=Menu]"));
        await ClickOn(app, ".cl-menu button", "Zarchiwizowane");
        // The archive view must list the chat just archived before the one archived in the demo
        // data.
        app.WaitForAssertion(() => Assert.Equal(["Piotr Nowak", "Aleksandra Zielińska"], Titles(app)), Wait);
    }
}
