/*
 * Checks the client service registrations and the notification rules. The theory calls
 * AddSytaraClient for each backend name, gathers by reflection the type of every [Inject] property
 * on component types in the UI assembly, and requires each to resolve. NotificationsFor signs in
 * to the mock backend, scripts the browser calls the push service makes, adjusts a group chat or
 * the current user, passes one message to NotificationCoordinator and counts the sytaraPush.show
 * calls.
 */
using System.Reflection;
using System.Text.Json;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Sytara.Shared;
using Sytara.UI.Services;

namespace Sytara.Tests.Services;

public class ClientServicesTests
{
    [Theory]
    [InlineData("api")]
    [InlineData("mock")]
    public async Task AddSytaraClientResolvesEveryComponentInjection(string backend)
    {
        await using var ctx = new BunitContext();
        // Loose mode lets JS calls with no setup return defaults instead of failing.
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        ctx.Services.AddSytaraClient("http://localhost:5181", backend);

        // Public and non-public instance properties are scanned so private [Inject] members count
        // too; Distinct keeps each service type once.
        var injected = typeof(UiState).Assembly.GetTypes()
            .Where(t => typeof(IComponent).IsAssignableFrom(t) && !t.IsAbstract)
            .SelectMany(t => t.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            .Where(p => p.IsDefined(typeof(InjectAttribute)))
            .Select(p => p.PropertyType).Distinct().ToList();
        // Guards the scan: without IPushService in the list, the loop below could pass with
        // nothing found.
        Assert.Contains(typeof(IPushService), injected);
        foreach (var type in injected)
            Assert.True(ctx.Services.GetService(type) != null, type.Name);
        Assert.IsType(backend == "api" ? typeof(ApiChatService) : typeof(MockChatService), ctx.Services.GetRequiredService<IChatService>());
    }

    /// <summary>How many system notifications one group message from someone else brings.</summary>
    private static async Task<int> NotificationsFor(bool hidden, Action<Chat, SytaraUser> arrange, string text = "Cześć")
    {
        await using var ctx = new BunitContext();
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        // Permission is granted, the hidden flag comes from the parameter, and show answers true
        // for any arguments.
        ctx.JSInterop.Setup<string>("Notification.requestPermission").SetResult("granted");
        ctx.JSInterop.Setup<bool>("sytaraPush.isHidden").SetResult(hidden);
        ctx.JSInterop.Setup<bool>("sytaraPush.show", _ => true).SetResult(true);
        ctx.Services.AddSytaraClient("http://localhost:5181", "mock");
        var chat = ctx.Services.GetRequiredService<IChatService>();
        await chat.VerifyCodeAsync("+48 600 100 200", "123456");
        await ctx.Services.GetRequiredService<IPushService>().RequestPermissionAsync();
        var group = chat.Chats.First(c => c.Kind == ChatKind.Group);
        var me = chat.CurrentUser!;
        (me.WorkSchedule, me.IsWorkingNow) = (null, true);
        arrange(group, me);

        // The sender is a group member other than MockChatService.MeId, so the message counts as
        // coming from someone else.
        await ctx.Services.GetRequiredService<NotificationCoordinator>().OnMessageAsync(new Message
        {
            Id = Guid.NewGuid().ToString(), ChatId = group.Id, Text = text, SentAt = DateTimeOffset.UtcNow,
            SenderId = group.MemberIds.First(id => id != MockChatService.MeId)
        });
        return ctx.JSInterop.Invocations.Count(i => i.Identifier == "sytaraPush.show");
    }

    [Fact]
    public async Task CoordinatorNotifiesAHiddenWindowWithinItsRules()
    {
        // Hidden window gives 1, visible window 0, muted chat 0 unless the text holds the @wszyscy
        // mention, and a user off work 0.
        Assert.Equal(1, await NotificationsFor(hidden: true, (_, _) => { }));
        Assert.Equal(0, await NotificationsFor(hidden: false, (_, _) => { }));
        Assert.Equal(0, await NotificationsFor(hidden: true, (c, _) => c.Muted = true));
        Assert.Equal(1, await NotificationsFor(hidden: true, (c, _) => c.Muted = true, "@wszyscy pilne"));
        Assert.Equal(0, await NotificationsFor(hidden: true, (_, me) => me.IsWorkingNow = false));
    }
}
