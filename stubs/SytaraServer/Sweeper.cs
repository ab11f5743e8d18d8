// Stand-in for the Sytara server: the timers — unanswered calls are missed, disappearing messages expire, timed pins end.
using Sytara.Shared;
using Sytara.Shared.Contracts;

namespace SytaraServer;

public sealed class Sweeper(ServerStore store, Events events) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stop)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(2));
        while (await timer.WaitForNextTickAsync(stop))
        {
            var box = new Outbox();
            lock (store.Gate) Sweep(box, DateTimeOffset.UtcNow);
            await events.SendAsync(box);
        }
    }

    public const int RingSeconds = 45;

    public void Sweep(Outbox box, DateTimeOffset now)
    {
        foreach (var c in store.Calls.Values.Where(c => c.State == CallState.Ringing && now - c.StartedAt > TimeSpan.FromSeconds(RingSeconds)))
        {
            c.State = CallState.Missed;
            c.EndedAt = now;
            if (store.ChatOf(c.ChatId) is { } chat) box.To(chat.Chat.MemberIds, "CallUpdated", store.CallView(c));
        }
        foreach (var r in store.Chats.Values)
        {
            var gone = r.Messages.Where(m => m.ExpiresAt <= now && !r.Expired.Contains(m.Id)).Select(m => m.Id).ToList();
            if (gone.Count > 0)
            {
                r.Expired.UnionWith(gone);
                r.Pins.RemoveAll(p => gone.Contains(p.MessageId));
                box.To(r.Chat.MemberIds, "ChatMessagesExpired", r.Chat.Id, gone);
            }
            if (r.Pins.RemoveAll(p => p.ExpiresAt <= now) > 0 || gone.Count > 0)
                foreach (var u in r.Chat.MemberIds) box.To(u, "PinsChanged", r.Chat.Id, store.PinViews(r, u));
        }
    }
}
