/*
 * Runs two settings journeys against the API backend through the rendered app. The first turns on
 * two-factor sign-in from the profile and confirms it with a code computed from the secret the
 * screen shows. The second picks a message sound, which must play both in the picker and when the
 * other user writes. Each check waits for rendered markup or recorded JS module calls rather than
 * reading state right after a tap.
 */
using Bunit;
using OtpNet;
using Sytara.Tests.Server;

namespace Sytara.Tests.Jobs;

public class ApiSettingsTests : ApiBackend
{
    [Fact]
    public async Task Job24_TwoFactorTurnedOnInTheProfileWithTheAppsCode()
    {
        var app = await SignedInAsync();
        await Tap(app, "nav.nav-rail button[aria-label=Profil]");
        await ClickOn(app, ".tfa-row button", "Włącz");
        // The secret is shown in spaced groups. Removing the spaces gives the Base32 text that
        // Totp needs to compute the same code the server checks.
        var secret = app.WaitForElement(".tfa-secret", Wait).TextContent.Replace(" ", "");
        await Type(app, ".tfa-code", new Totp(Base32Encoding.ToBytes(secret)).ComputeTotp());
        await ClickOn(app, ".tfa-actions button", "Włącz");

        app.WaitForAssertion(() => Assert.NotEmpty(app.FindAll(".tfa-codes li")), Wait);
        app.WaitForAssertion(() => Assert.Contains("Włączona", app.Find(".tfa-row").TextContent), Wait);
        var next = Server.Client();
        // A fresh client with the right password but no code must fail with totp_required. This
        // shows the switch was stored on the server, not only in the UI.
        Assert.False(await next.PasswordLoginAsync("anna", StandIn.AdminPassword, null));
        Assert.Equal("totp_required", next.LastAuthCode);
    }

    [Fact]
    public async Task Job24_SoundPickedForMessagesPlaysWhenTheOtherUserWrites()
    {
        var sound = JSInterop.SetupModule("./_content/Sytara.UI/sytara-sound.js");
        var (app, chatId) = await FromBobAsync("Cześć");
        await AdvancedSettingsAsync(app);
        await ClickOn(app, ".as-link", "Dźwięki i powiadomienia");
        await ClickOn(app, ".sp[aria-label=Wiadomości] .sp-item", "Kropla");

        // Counts only play calls for this file name, so other sounds the app plays don't move the
        // count.
        int Plays() => sound.Invocations["play"].Count(i => i.Arguments[0] is "kropla.wav");
        await StandIn.Until(() => Plays() == 1);                                        // the picker plays it once

        await Bob.SendTextAsync(chatId, "Masz chwilę?");
        await StandIn.Until(() => Plays() == 2);                                        // played outside a render
    }
}
