using Bunit;

namespace Sytara.Tests.Jobs;

public class ProfileTests : MockApp
{
    [Fact]
    public async Task Job23_EditNameAndAbout()
    {
        var app = await SignedInAsync();
        app.Find("nav.nav-rail button[aria-label=Profil]").Click();
        app.WaitForElement(".pp button[aria-label='Edytuj nazwę']", Wait).Click();
        app.WaitForElement(".pp input[aria-label='Imię i nazwisko']", Wait).Input("Grzegorz Nowy");
        app.Find(".pp button[aria-label=Zapisz]").Click();
        app.WaitForElement(".pp button[aria-label='Edytuj informacje']", Wait).Click();
        app.WaitForElement(".pp input[aria-label=Informacje]", Wait).Input("Na urlopie do piątku");
        app.Find(".pp button[aria-label=Zapisz]").Click();

        Assert.Equal(("Grzegorz Nowy", "Na urlopie do piątku"), (Chat.CurrentUser!.DisplayName, Chat.CurrentUser.About));
        app.WaitForAssertion(() => Assert.Equal(["Grzegorz Nowy", "Na urlopie do piątku"], app.FindAll(".pp .pp-val").Take(2).Select(e => e.TextContent.Trim())), Wait);
    }
}
