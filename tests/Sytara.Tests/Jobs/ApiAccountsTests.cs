/*
 * Account tests for a second organisation, served by a second StandIn. One test adds it through
 * AddAccountDialog, then mimics the page reload with a fresh BunitContext whose storage reads
 * return what the first context last wrote. The other completes a pending external add from a
 * stored key and a token in location.hash. Stored replays the last sytara.storage.set value for a
 * key and throws if the key was never set.
 */
using System.Text.Json;
using Bunit;
using Microsoft.Extensions.DependencyInjection;
using Sytara.Tests.Server;
using Sytara.UI.Components;
using Sytara.UI.Services;

namespace Sytara.Tests.Jobs;

public class ApiAccountsTests : ApiApp
{
    [Fact]
    public async Task Job25_SecondOrganisationIsAddedSwitchedToAndSignedOutOf()
    {
        await using var beta = await StandIn.StartAsync();
        // The second server's store is changed only under its Gate lock.
        lock (beta.Store.Gate) beta.Store.Org.Name = "Beta";
        beta.AddUser("600100300", "Bartek Nowak");
        await SignedInAsync(StandIn.AdminPhone);

        var add = Render<AddAccountDialog>(p => p.Add(d => d.Address, beta.BaseUrl));
        await Type(add.WaitForElement("#phone", Wait), "600 100 300");
        await add.Find("form").SubmitAsync();
        await Type(add.WaitForElement(".otp-input", Wait), beta.SmsCode("600100300"));
        // A finished add reloads the page exactly once.
        add.WaitForAssertion(() => Assert.Single(JSInterop.Invocations["location.reload"]), Wait);
        var accounts = Services.GetRequiredService<AccountManager>();
        var second = accounts.Secondary.Single();
        Assert.Equal(("Beta", "Bartek Nowak"), (second.OrgName, second.DisplayName));

        // The reload: a new page starts from what was stored.
        await using var page = new BunitContext();
        page.JSInterop.Mode = JSRuntimeMode.Loose;
        // The new page gets the account list, the primary token and the second account's token,
        // which are the three keys the first context wrote.
        foreach (var key in new[] { AccountManager.StorageKey, "sytara.token", second.TokenStorageKey })
            page.JSInterop.Setup<string>("sytara.storage.get", key).SetResult(Stored(key));
        page.Services.AddSytaraClient(Server.BaseUrl, "api");
        // Accounts are initialised before SytaraRoot renders, in the same order as
        // ApiApp.StartAsync.
        await ServiceCollectionExtensions.InitSytaraAccountsAsync(page.Services);
        page.Render<SytaraRoot>().WaitForElement("nav.nav-rail", Wait);
        var multi = Assert.IsType<MultiOrgChatService>(page.Services.GetRequiredService<IChatService>());
        // The per-account service for the second key signs in on its own, so the test polls until
        // its user is known.
        await StandIn.Until(() => multi.ServiceFor(second.Key)?.CurrentUser?.DisplayName == "Bartek Nowak");

        string? picked = null;
        var selector = page.Render<AccountSelector>(p => p.Add(s => s.KeyChanged, k => picked = k));
        await Tap(selector.FindAll(".acc-chip").Single(c => c.TextContent.Contains("Beta")));
        Assert.Equal(second.Key, picked);

        // Logging out the second account leaves one account, revokes every session on the second
        // server and reloads the new page once.
        await multi.LogoutAccountAsync(second.Key);
        Assert.Single(page.Services.GetRequiredService<AccountManager>().Accounts);
        lock (beta.Store.Gate) Assert.All(beta.Store.Sessions.Values, s => Assert.NotNull(s.RevokedAt));
        Assert.Single(page.JSInterop.Invocations["location.reload"]);
    }

    [Fact]
    public async Task Job04_MicrosoftReturnCompletesAPendingOrganisationAdd()
    {
        await using var beta = await StandIn.StartAsync();
        var accounts = Services.GetRequiredService<AccountManager>();
        var draft = accounts.Draft(beta.BaseUrl, await AccountManager.FetchIdentityAsync(beta.BaseUrl));
        // BeginExternalAddAsync records the draft as pending before the sign-in leaves the app.
        await accounts.BeginExternalAddAsync(draft); // as the add dialog's login does before leaving for Microsoft

        var token = await beta.TokenAsync(StandIn.AdminPhone);
        JSInterop.Setup<string>("sytara.storage.get", AccountManager.StorageKey).SetResult(Stored(AccountManager.StorageKey));
        JSInterop.Setup<string>("sytara.storage.get", "sytara.accounts.pending").SetResult(draft.Key);
        // Init reads the pending key from storage and the token from the hash, escaped here as it
        // would be in the URL.
        JSInterop.Setup<string>("eval", "location.hash || ''").SetResult("#token=" + Uri.EscapeDataString(token));
        await ServiceCollectionExtensions.InitSytaraAccountsAsync(Services);

        // The returned token is written under the draft's own storage key, and the chat service
        // becomes multi-organisation.
        Assert.Contains(JSInterop.Invocations["sytara.storage.set"], i => i.Arguments[0] as string == draft.TokenStorageKey && i.Arguments[1] as string == token);
        Assert.IsType<MultiOrgChatService>(Chat);
    }

    /// <summary>
    /// Last picks the most recent write when a key was stored more than once.
    /// </summary>
    string Stored(string key) => (string)JSInterop.Invocations["sytara.storage.set"].Last(i => i.Arguments[0] as string == key).Arguments[1]!;
}
