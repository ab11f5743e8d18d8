/*
 * Drives the rendered app through the phone sign-in: a number is typed and the form submitted, a
 * code goes into the code box, and the nav rail showing up marks the signed-in shell. One test
 * then logs out from settings and expects the phone field back; the other types a different code
 * and expects the error text, no session and an empty code box.
 */
using Bunit;
using Sytara.UI.Components;

namespace Sytara.Tests.Jobs;

public class SignInTests : MockApp
{
    [Fact]
    public async Task Job03_DemoNumberAndCodeOpenTheShellAndSignOutReturnsToLogin()
    {
        var app = await StartAsync();
        await Type(app.WaitForElement("#phone", Wait), "600 100 200");
        await app.Find("form").SubmitAsync(EventArgs.Empty);
        await Type(app.WaitForElement(".otp-input", Wait), "123456");
        app.WaitForElement("nav.nav-rail", Wait);
        Assert.Equal("Grzegorz Solnovan", Chat.CurrentUser?.DisplayName);

        await Tap(app.Find("nav.nav-rail button[aria-label=Ustawienia]"));
        await Tap(app.WaitForElement("#row-logout", Wait));
        app.WaitForElement("#phone", Wait);
        Assert.False(Chat.IsSignedIn);
    }

    [Fact]
    public async Task Job03_WrongCodeIsRefusedAndTheCodeBoxEmptied()
    {
        var app = await StartAsync();
        await Type(app.WaitForElement("#phone", Wait), "600 100 200");
        await app.Find("form").SubmitAsync(EventArgs.Empty);
        await Type(app.WaitForElement(".otp-input", Wait), "654321");
        // WaitForAssertion retries the check until it passes or Wait runs out, so the error text
        // may render some time after Type returns.
        app.WaitForAssertion(() => Assert.Equal("Nieprawidłowy kod. Spróbuj ponownie.", app.Find(".err").TextContent), Wait);
        Assert.False(Chat.IsSignedIn);
        Assert.Empty(app.Find(".otp-input").GetAttribute("value")!);
    }
}
