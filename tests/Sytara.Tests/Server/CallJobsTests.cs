/*
 * Runs a call between two CallService instances, each over its own ApiChatService signed in to one
 * StandIn, so ringing, accepting, signals and hang-up travel through the server. CallJs takes the
 * browser's place: its import call hands back a FakeModule that records every module call as one
 * colon-joined string, which the first test reads to see a relayed signal. The second test runs
 * the server's Sweeper by hand with a time past the ring limit and delivers its Outbox through
 * Events, ending an unanswered call.
 */
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.JSInterop;
using SytaraServer;
using Sytara.Shared;
using Sytara.UI.Services;

namespace Sytara.Tests.Server;

/// <summary>A call between two CallServices through the server stand-in's signalling.</summary>
public sealed class CallJobsTests
{
    [Fact]
    public async Task Call_rings_is_accepted_relays_signals_and_ends_with_both_in_it()
    {
        await using var s = await StandIn.StartAsync();
        var (anna, bob, bobId, chatId) = await DirectChatAsync(s);
        // Each side gets its own CallJs, so the module calls each side records are kept apart;
        // UserPrefs shares that side's runtime.
        var (annaJs, bobJs) = (new CallJs(), new CallJs());
        var annaCalls = new CallService(anna, annaJs, new UserPrefs(annaJs));
        var bobCalls = new CallService(bob, bobJs, new UserPrefs(bobJs));

        await annaCalls.StartAsync(chatId, false);
        Assert.Null(annaCalls.Error);
        // The ring reaches the other client through the server asynchronously, so Until polls for
        // IsIncoming instead of checking once.
        await StandIn.Until(() => bobCalls.IsIncoming);
        await bobCalls.AcceptAsync();
        // Accepting on the callee's side turns the caller's CurrentCall to Active only after the
        // server relays it.
        await StandIn.Until(() => annaCalls.CurrentCall?.State == CallState.Active);

        await annaCalls.SendSignal(bobId, "offer", "sdp-1");
        // The callee's module sees identifier signal with the sender id, kind and payload as
        // arguments, recorded as signal:<sender id>:offer:sdp-1, which shows the sender id
        // travelled with the signal.
        await StandIn.Until(() => bobJs.Module.Calls.Contains($"signal:{anna.CurrentUser.Id}:offer:sdp-1"));

        await annaCalls.HangupAsync();
        // Hanging up on one side clears the other's CurrentCall; each history then holds exactly
        // one entry, Ended on the callee's side.
        await StandIn.Until(() => bobCalls.CurrentCall is null);
        Assert.Equal(CallState.Ended, Assert.Single(await bobCalls.GetHistoryAsync()).State);
        // Who hung up first took part too: not a missed call in their history.
        Assert.Contains(anna.CurrentUser.Id, Assert.Single(await annaCalls.GetHistoryAsync()).ParticipantIds);
    }

    [Fact]
    public async Task Unanswered_call_ends_on_both_sides_when_the_server_marks_it_missed()
    {
        await using var s = await StandIn.StartAsync();
        var (anna, bob, _, chatId) = await DirectChatAsync(s);
        // Here each UserPrefs gets a runtime separate from the one its CallService uses; nothing
        // is read back from either.
        var annaCalls = new CallService(anna, new CallJs(), new UserPrefs(new CallJs()));
        var bobCalls = new CallService(bob, new CallJs(), new UserPrefs(new CallJs()));
        await annaCalls.StartAsync(chatId, false);
        await StandIn.Until(() => bobCalls.IsIncoming);

        var box = new Outbox();
        // Sweep runs under Store.Gate, the lock StandIn also takes for store access, with a time
        // one second past RingSeconds so the still-ringing call is past its limit; what it
        // produces collects in the Outbox and goes out only when Events.SendAsync delivers it.
        lock (s.Store.Gate) s.Services.GetServices<IHostedService>().OfType<Sweeper>().Single().Sweep(box, DateTimeOffset.UtcNow.AddSeconds(Sweeper.RingSeconds + 1));
        await s.Services.GetRequiredService<Events>().SendAsync(box);
        await StandIn.Until(() => annaCalls.CurrentCall is null && bobCalls.CurrentCall is null);
        // The caller's Error holds the no-answer message after both sides have dropped the call.
        Assert.Equal("Brak odpowiedzi", annaCalls.Error);
    }

    /// <summary>The admin and Bartek signed in, with the direct chat the admin opened once the server has answered for it.</summary>
    static async Task<(ApiChatService Anna, ApiChatService Bob, string BobId, string ChatId)> DirectChatAsync(StandIn s)
    {
        var bobId = s.AddUser("600100300", "Bartek").Id;
        var anna = await s.SignInAsync(StandIn.AdminPhone);
        var bob = await s.SignInAsync("600100300");
        anna.OpenDirect(bobId);
        // OpenDirect first lists a chat whose id starts with tmp-; an id without that prefix means
        // the server has created the chat, so the id returned is one the server knows.
        await StandIn.Until(() => anna.Chats.Any(c => c.PeerId == bobId && !c.Id.StartsWith("tmp-")));
        return (anna, bob, bobId, anna.Chats.Single(c => c.PeerId == bobId).Id);
    }

    /// <summary>No browser: the call module answers empty results and notes what it was asked.</summary>
    internal sealed class CallJs : IJSRuntime
    {
        public FakeModule Module { get; } = new();

        /// <summary>
        /// Only the import identifier returns the module, cast through object to whatever TValue
        /// was asked for; any other runtime call yields default.
        /// </summary>
        public ValueTask<TValue> InvokeAsync<TValue>(string identifier, object?[]? args) =>
            identifier == "import" ? ValueTask.FromResult((TValue)(object)Module) : ValueTask.FromResult(default(TValue)!);

        /// <summary>
        /// The cancellation overload ignores its token and follows the same rules.
        /// </summary>
        public ValueTask<TValue> InvokeAsync<TValue>(string identifier, CancellationToken cancellationToken, object?[]? args) => InvokeAsync<TValue>(identifier, args);
    }

    internal sealed class FakeModule : IJSObjectReference
    {
        public List<string> Calls { get; } = [];

        public ValueTask<TValue> InvokeAsync<TValue>(string identifier, object?[]? args)
        {
            // Writes are locked; the entry is the identifier followed by each argument's ToString,
            // with null as an empty string, so identifier x with arguments 1 and null is recorded
            // as x:1:.
            lock (Calls) Calls.Add(string.Join(':', new[] { identifier }.Concat((args ?? []).Select(a => a?.ToString() ?? ""))));
            // Class result types other than string get an object deserialized from an empty JSON
            // object, so callers reading its properties don't get null; value types and string get
            // default.
            return ValueTask.FromResult(typeof(TValue).IsClass && typeof(TValue) != typeof(string) ? JsonSerializer.Deserialize<TValue>("{}")! : default!);
        }

        public ValueTask<TValue> InvokeAsync<TValue>(string identifier, CancellationToken cancellationToken, object?[]? args) => InvokeAsync<TValue>(identifier, args);

        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }
}
