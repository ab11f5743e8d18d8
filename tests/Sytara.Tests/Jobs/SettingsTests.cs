using Bunit;
using Microsoft.Extensions.DependencyInjection;
using Sytara.UI.Services;

namespace Sytara.Tests.Jobs;

public class SettingsTests : MockApp
{
    [Fact]
    public async Task Job24_DarkModeNotificationsAndFontSize()
    {
        var app = await SignedInAsync();
        var prefs = Services.GetRequiredService<UserPrefs>();
        app.Find("nav.nav-rail button[aria-label=Ustawienia]").Click();

        app.WaitForElement("input[aria-label='Tryb ciemny']", Wait).Change(true);
        app.WaitForAssertion(() => Assert.Contains(JSInterop.Invocations["sytara.setTheme"], i => i.Arguments[0] is true), Wait);

        app.Find("input[aria-label=Powiadomienia]").Change(false);
        Assert.False(prefs.Data.MessageNotify || prefs.Data.GroupNotify || prefs.Data.MentionNotify);
        app.WaitForAssertion(() => Assert.Contains("Wyłączone", app.Find("#row-notify").TextContent), Wait);

        Click(app, ".st-link", "Rozmiar tekstu");
        Click(app, ".fs-chip", "Duży");
        Assert.Equal(1.15, prefs.Data.FontScale);
        app.WaitForAssertion(() => Assert.Contains(JSInterop.Invocations["sytara.setFontScale"], i => i.Arguments[0] is 1.15), Wait);
        Assert.Contains(JSInterop.Invocations["localStorage.setItem"], i => i.Arguments[0] is "sytara.prefs" && ((string)i.Arguments[1]!).Contains("\"FontScale\":1.15"));
    }
}
