// Stand-in for the Sytara server: events collected under the store's lock, then sent to the users they concern.
using Microsoft.AspNetCore.SignalR;

namespace SytaraServer;

public sealed class Outbox : List<(string UserId, string Method, object?[] Args)>
{
    public void To(string userId, string method, params object?[] args) => Add((userId, method, args));
    public void To(IEnumerable<string> userIds, string method, params object?[] args)
    {
        foreach (var u in userIds.Distinct()) To(u, method, args);
    }
}

public sealed class Events(IHubContext<ChatHub> hub)
{
    public async Task SendAsync(Outbox box)
    {
        foreach (var (user, method, args) in box)
            await hub.Clients.User(user).SendCoreAsync(method, args);
    }

    /// <summary>Ends a session's live connections.</summary>
    public Task RevokeAsync(string sessionId, string reason) => hub.Clients.Group("session:" + sessionId).SendAsync("SessionRevoked", reason);
}
