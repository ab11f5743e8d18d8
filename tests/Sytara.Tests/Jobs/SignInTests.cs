using Bunit;
using Sytara.UI.Components;

namespace Sytara.Tests.Jobs;

public class SignInTests : MockApp
{
    [Fact]
    public async Task Job03_DemoNumberAndCodeOpenTheShellAndSignOutReturnsToLogin()
    {
        var app = await StartAsync();
        app.WaitForElement("#phone", Wait).Input("600 100 200");
        app.Find("form").Submit();
        app.WaitForElement(".otp-input", Wait).Input("123456");
        app.WaitForElement("nav.nav-rail", Wait);
        Assert.Equal("Grzegorz Solnovan", Chat.CurrentUser?.DisplayName);

        app.Find("nav.nav-rail button[aria-label=Ustawienia]").Click();
        app.WaitForElement("#row-logout", Wait).Click();
        app.WaitForElement("#phone", Wait);
        Assert.False(Chat.IsSignedIn);
    }
}
