using Bunit;
using Sytara.UI.Services;

namespace Sytara.Tests.Jobs;

public class ContactsTests : MockApp
{
    [Fact]
    public async Task Job21_FindAContactSeeCommonGroupsAndWrite()
    {
        var app = await SignedInAsync();
        app.Find("nav.nav-rail button[aria-label=Kontakty]").Click();
        app.WaitForElement(".ct input[aria-label='Szukaj kontaktu']", Wait).Input("magazyn");
        app.WaitForAssertion(() => Assert.StartsWith("Monika Kozłowska", Assert.Single(app.FindAll(".ct-row .nc-name")).TextContent), Wait);

        app.Find(".ct-row").Click();
        Click(app, ".cc-more", "Informacje o kontakcie");
        app.WaitForAssertion(() => Assert.Contains("Logistyka & magazyn", app.Find(".col-info .ci-groups").TextContent), Wait);
        ContactNav.Close();

        app.Find(".ct-row").Click();
        Click(app, ".cc-act", "Napisz");
        Assert.Equal("u-monika", Chat.GetChat(Ui.ActiveChatId!)!.PeerId);
        app.WaitForAssertion(() => Assert.Contains("Monika Kozłowska", app.Find(".cv-title").TextContent), Wait);
    }
}
