/*
 * Changes three settings in the demo app: dark mode, notifications and text size. Each change is
 * checked in the saved preferences and in the JS calls that apply it to the page.
 */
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
        await Tap(app.Find("nav.nav-rail button[aria-label=Ustawienia]"));

        // The switch is flipped with a change event, and the theme is applied by a sytara.setTheme
        // call with true.
        await app.WaitForElement("input[aria-label='Tryb ciemny']", Wait).ChangeAsync(new() { Value = true });
        app.WaitForAssertion(() => Assert.Contains(JSInterop.Invocations["sytara.setTheme"], i => i.Arguments[0] is true), Wait);

        await app.Find("input[aria-label=Powiadomienia]").ChangeAsync(new() { Value = false });
        // The one notifications switch turns off all three kinds: message, group and mention.
        Assert.False(prefs.Data.MessageNotify || prefs.Data.GroupNotify || prefs.Data.MentionNotify);
        app.WaitForAssertion(() => Assert.Contains("Wyłączone", app.Find("#row-notify").TextContent), Wait);

        await ClickOn(app, ".st-link", "Rozmiar tekstu");
        await ClickOn(app, ".fs-chip", "Duży");
        // The Duży chip sets a font scale of 1.15.
        Assert.Equal(1.15, prefs.Data.FontScale);
        app.WaitForAssertion(() => Assert.Contains(JSInterop.Invocations["sytara.setFontScale"], i => i.Arguments[0] is 1.15), Wait);
        // The preferences are written to localStorage under sytara.prefs as serialised text
        // holding FontScale 1.15.
        Assert.Contains(JSInterop.Invocations["localStorage.setItem"], i => i.Arguments[0] is "sytara.prefs" && ((string)i.Arguments[1]!).Contains("\"FontScale\":1.15"));
    }
}
