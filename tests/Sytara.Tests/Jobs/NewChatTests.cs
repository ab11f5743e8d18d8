using Bunit;
using Sytara.Shared;

namespace Sytara.Tests.Jobs;

public class NewChatTests : MockApp
{
    [Fact]
    public async Task Job19_NewDirectChatWithSomeoneNew()
    {
        var app = await SignedInAsync();
        app.Find("button[aria-label='Nowy czat']").Click();
        app.WaitForElement(".sp input[aria-label='Szukaj osoby']", Wait).Input("Agata");
        Click(app, ".nc-user", "Agata Mazur");
        var chat = Chat.Chats.Single(c => c.Kind == ChatKind.Direct && c.PeerId == "u-agata");
        Assert.Equal(chat.Id, Ui.ActiveChatId);
        app.WaitForAssertion(() => Assert.Contains("Agata Mazur", app.Find(".cv-title").TextContent), Wait);
    }

    [Fact]
    public async Task Job19_NewGroupWithTwoPeople()
    {
        var app = await SignedInAsync();
        app.Find("button[aria-label='Nowy czat']").Click();
        Click(app, ".nc-action", "Nowa grupa");
        Click(app, ".nc-user", "Ewa Woźniak");
        Click(app, ".nc-user", "Paweł Jankowski");
        Click(app, ".ng-foot button", "Dalej");
        app.WaitForElement(".ng-subject-in", Wait).Input("Wdrożenie CRM");
        app.Find("button[aria-label='Utwórz grupę']").Click();
        var chat = Chat.Chats.Single(c => c.Title == "Wdrożenie CRM");
        Assert.Equal(["u-me", "u-ewa", "u-pawel"], chat.MemberIds);
        Assert.Equal(chat.Id, Ui.ActiveChatId);
        app.WaitForAssertion(() => Assert.Contains("utworzył(a) grupę", app.Find(".cv .mb-system").TextContent), Wait);
    }
}
