using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.JSInterop;
using Sytara.Shared;
using Sytara.Shared.Contracts;

namespace Sytara.UI.Services;

/// <summary>Registers the shared Blazor client in a host and starts its accounts.</summary>
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Every client service, per page scope (they use the page's IJSRuntime). Backend "mock" runs on the demo data;
    /// "api" on the organization servers: the stored primary account, with the others through MultiOrgChatService.
    /// A host's own IAppUpdater, registered before, stays.
    /// </summary>
    public static IServiceCollection AddSytaraClient(this IServiceCollection services, string apiBaseUrl, string backend)
    {
        services.AddScoped<UiState>();
        services.AddScoped<UserPrefs>();
        services.AddScoped(sp => SoundService.For(sp.GetRequiredService<IJSRuntime>(), sp.GetRequiredService<UserPrefs>()));
        services.AddScoped(sp => new AccountManager(sp.GetRequiredService<IJSRuntime>(), apiBaseUrl));
        services.AddScoped<ICallService, CallService>();
        // TryAdd keeps an IPushService or IAppUpdater the host registered earlier; the other
        // services are always added.
        services.TryAddScoped<IPushService, PushService>();
        services.TryAddSingleton<IAppUpdater, NoAppUpdater>();
        // IsEnabled is read through a delegate on each use, so the coordinator sees the current
        // push state instead of the value at construction.
        services.AddScoped(sp => new NotificationCoordinator(sp.GetRequiredService<IJSRuntime>(),
            sp.GetRequiredService<IChatService>(), sp.GetRequiredService<UiState>(), sp.GetRequiredService<UserPrefs>(),
            sp.GetRequiredService<SoundService>(), () => sp.GetRequiredService<IPushService>().IsEnabled));

        // Any other value, including null or empty, falls through to the API backend.
        if (string.Equals(backend, "mock", StringComparison.OrdinalIgnoreCase))
        {
            services.AddScoped<IChatService>(sp => new MockChatService(sp.GetRequiredService<UiState>()));
            return services;
        }

        // Options are taken from the primary account when first resolved, so the accounts must be
        // loaded before anything resolves the chat service.
        services.AddScoped(sp => Options(sp.GetRequiredService<AccountManager>().Primary));
        services.AddScoped<IChatService>(sp =>
        {
            var ui = sp.GetRequiredService<UiState>();
            var js = sp.GetRequiredService<IJSRuntime>();
            var accounts = sp.GetRequiredService<AccountManager>();
            var primary = new ApiChatService(ui, js, sp.GetRequiredService<ApiChatOptions>());
            var secondary = accounts.Secondary.Select(a => (a, new ApiChatService(ui, js, Options(a)))).ToList();
            // With no secondary accounts the primary service is returned directly, without the
            // multi-org wrapper.
            return secondary.Count == 0 ? primary : new MultiOrgChatService(primary, secondary, accounts, ui);
        });
        return services;
    }

    private static ApiChatOptions Options(OrgAccount account) =>
        new() { BaseUrl = account.ServerUrl, TokenStorageKey = account.TokenStorageKey };

    /// <summary>
    /// Loads the stored accounts and completes a pending external add, before anything builds the chat service;
    /// then hands the notification coordinator what reaches each account.
    /// </summary>
    public static async Task InitSytaraAccountsAsync(IServiceProvider services)
    {
        var accounts = services.GetRequiredService<AccountManager>();
        await accounts.LoadAsync();
        await accounts.CompletePendingExternalAddAsync();
        // Resolving IChatService here fixes the account set, and only these accounts get their
        // hubs wired.
        FeedNotifications(services.GetRequiredService<IChatService>(), services.GetRequiredService<NotificationCoordinator>());
    }

    /// <summary>New messages, incoming and missed calls, reactions and pins from every account's hub.</summary>
    private static void FeedNotifications(IChatService chat, NotificationCoordinator notifications)
    {
        foreach (var (key, svc) in chat.AllAccounts)
        {
            // Ids are composed with the account key only when the key is non-empty; an empty key
            // leaves the server ids unchanged.
            string Id(string id) => string.IsNullOrEmpty(key) ? id : MultiOrgChatService.Compose(key, id);
            void Wire(HubConnection hub)
            {
                hub.On<Message>("MessageUpserted", m => notifications.OnMessageAsync(MultiOrgChatService.MapForAccount(key, m)));
                hub.On<CallInfo>("IncomingCall", c => notifications.OnCallAsync(Id(c.ChatId), c.Id, Id(c.CallerId), c.IsVideo, false));
                // Only missed or cancelled calls notify, flagged with true; every other state
                // change is ignored.
                hub.On<CallInfo>("CallUpdated", c => c.State is CallState.Missed or CallState.Cancelled
                    ? notifications.OnCallAsync(Id(c.ChatId), c.Id, Id(c.CallerId), c.IsVideo, true)
                    : Task.CompletedTask);
                hub.On<ActivityItem>("ActivityAdded", a => a.Type switch
                {
                    ActivityType.Reaction => notifications.OnActivityAsync(Id(a.ChatId), false, a.ChatTitle ?? "SYTARA",
                        $"{a.ActorName} reaguje {a.Emoji} na Twoją wiadomość"),
                    ActivityType.Pin => notifications.OnActivityAsync(Id(a.ChatId), false, a.ChatTitle ?? "SYTARA",
                        $"{a.ActorName} przypina wiadomość"),
                    _ => Task.CompletedTask // wzmianki i odpowiedzi przychodzą jako wiadomości
                });
            }
            // Handlers are attached on each later connection through HubConnected, and at once
            // when a hub already exists.
            svc.HubConnected += Wire;
            if (svc.Hub is { } hub) Wire(hub);
        }
    }
}
