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
        foreach (var (to, method, args) in box)
            await (to.StartsWith(SessionGroup) ? hub.Clients.Group(to) : hub.Clients.User(to)).SendCoreAsync(method, args);
    }

    /// <summary>The group of one session's connections; an outbox address like a user id.</summary>
    public const string SessionGroup = "session:";
}
