/*
 * Registers the client services by hand in a bUnit context, with MockChatService as the chat
 * backend and NoAppUpdater as updater, and checks that PushService follows the browser's
 * Notification permission answer and can be switched off afterwards.
 */
using Bunit;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using Sytara.UI.Components;
using Sytara.UI.Services;

namespace Sytara.Tests.UI;

public class ShellTests : BunitContext, IAsyncLifetime
{
    public ShellTests()
    {
        JSInterop.Mode = JSRuntimeMode.Loose;
        Services.AddSingleton<UiState>();
        Services.AddSingleton<UserPrefs>();
        Services.AddSingleton<IChatService>(sp => new MockChatService(sp.GetRequiredService<UiState>()));
        Services.AddSingleton(sp => new AccountManager(sp.GetRequiredService<IJSRuntime>(), "http://localhost:5181"));
        Services.AddSingleton<IPushService, PushService>();
        Services.AddSingleton<ICallService, CallService>();
        Services.AddSingleton<IAppUpdater, NoAppUpdater>();
    }

    public Task InitializeAsync() => Task.CompletedTask;
    /// <summary>
    /// The context is also an xUnit IAsyncLifetime, so this explicit DisposeAsync lets xUnit
    /// dispose the context asynchronously after the test.
    /// </summary>
    Task IAsyncLifetime.DisposeAsync() => DisposeAsync().AsTask();

    [Fact]
    public async Task PushIsEnabledOnlyWithBrowserPermission()
    {
        var push = Services.GetRequiredService<IPushService>();
        JSInterop.Setup<string>("Notification.requestPermission").SetResult("denied");
        // A denied answer leaves push off and is kept in Permission as the browser's text.
        Assert.False(await push.RequestPermissionAsync());
        Assert.Equal("denied", push.Permission);
        JSInterop.Setup<string>("Notification.requestPermission").SetResult("granted");
        Assert.True(await push.RequestPermissionAsync());
        // DisableAsync turns IsEnabled off even though permission was granted.
        await push.DisableAsync();
        Assert.False(push.IsEnabled);
    }
}
