/*
 * Checks SessionEngine's outbox rules without a server. ScriptedClient answers every replay
 * through a function the test supplies and records the paths in order, while every direct call
 * reports the server unreachable, so each press lands in the LocalStore outbox. Engine builds a
 * store in a fresh temp folder and a state with ids and a token, and the tests then flush and read
 * what is left.
 */
using Xunit;

namespace CyleNo.Tray.Tests;

/// <summary>The outbox rules the offline job rests on, with a client that answers as each test says.</summary>
public class OutboxTests
{
    private sealed class ScriptedClient(Func<string, string, CallResult> replay) : ICyleNoClient
    {
        /// <summary>
        /// Paths in the order the flush sent them, so a test can see where the flush stopped.
        /// </summary>
        public List<string> Replayed { get; } = [];

        public Task<CallResult> ReplayAsync(string path, string bodyJson, CancellationToken ct)
        {
            Replayed.Add(path);
            return Task.FromResult(replay(path, bodyJson));
        }

        public Task<(Outcome Outcome, ClockInResult? Result)> ClockInAsync(Guid employeeId, Guid? deviceId, Guid clientEventId, CancellationToken ct) =>
            Task.FromResult<(Outcome, ClockInResult?)>((Outcome.Unreachable, null));
        public Task<CallResult> ClockOutAsync(Guid employeeId, Guid? deviceId, Guid clientEventId, CancellationToken ct) => Unreachable;
        public Task<CallResult> HeartbeatAsync(Guid sessionId, CancellationToken ct) => Unreachable;
        public Task<CallResult> IdleStartAsync(Guid sessionId, Guid clientEventId, DateTimeOffset at, CancellationToken ct) => Unreachable;
        public Task<CallResult> IdleEndAsync(Guid sessionId, Guid clientEventId, DateTimeOffset at, CancellationToken ct) => Unreachable;
        public Task<CallResult> RecoverAsync(Guid sessionId, DateTimeOffset clientClockOutAt, CancellationToken ct) => Unreachable;
        public Task<ServerSettings?> SettingsAsync(CancellationToken ct) => Task.FromResult<ServerSettings?>(null);
        private static Task<CallResult> Unreachable => Task.FromResult(new CallResult(Outcome.Unreachable, null, "down"));
    }

    private static (SessionEngine Engine, LocalStore Store, TrayState State) Engine(ScriptedClient client)
    {
        var store = new LocalStore(StoreTests.TempFolder());
        // Fresh employee and device ids give the engine ids to put in the events it queues.
        var state = new TrayState { ProtectedDeviceToken = "plain:dA==", EmployeeId = Guid.NewGuid(), DeviceId = Guid.NewGuid() };
        // The idle callback returns zero, so idle checks here never report away.
        return (new SessionEngine(store, client, state, () => TimeSpan.Zero), store, state);
    }

    /// <summary>
    /// Each entry gets its own ClientEventId and an empty body; only Path matters to the script.
    /// </summary>
    private static OutboxEntry Entry(string path) => new() { ClientEventId = Guid.NewGuid(), Path = path, BodyJson = "{}" };

    [Fact]
    public async Task The_flush_stops_at_the_first_unreachable_row_keeps_order_and_drops_a_refused_one()
    {
        var client = new ScriptedClient((path, _) => path switch
        {
            "/refused" => new CallResult(Outcome.Refused, null, "no"),
            "/down" => new CallResult(Outcome.Unreachable, null, "down"),
            _ => new CallResult(Outcome.Ok, "{}", null),
        });
        var (engine, store, _) = Engine(client);
        // Queued in this order; the script refuses the second row and reports the third
        // unreachable.
        foreach (var path in new[] { "/ok", "/refused", "/down", "/after" }) store.Enqueue(Entry(path));

        await engine.FlushOutboxAsync(default);

        // /after was never sent, which shows the flush stops at the first unreachable row.
        Assert.Equal(new[] { "/ok", "/refused", "/down" }, client.Replayed);
        var left = store.ReadOutbox();
        // The refused row is dropped and not retried. The unreachable row stays at the head with
        // Attempts raised to 1, and /after keeps 0 since it was never tried.
        Assert.Equal(new[] { "/down", "/after" }, left.Select(e => e.Path));
        Assert.Equal(new[] { 1, 0 }, left.Select(e => e.Attempts));
    }

    [Fact]
    public async Task A_queued_clock_in_is_settled_by_its_replay_with_or_without_a_session()
    {
        var sessionId = Guid.NewGuid();
        // The lambda captures answer, so reassigning it below changes what later replays return.
        var answer = new CallResult(Outcome.Ok, $"{{\"sessionId\":\"{sessionId}\"}}", null);
        Func<Task<string?>>? pressed = null;
        var (engine, store, state) = Engine(new ScriptedClient((_, _) =>
        {
            // Interlocked.Exchange takes the one-shot action and clears it, so it runs during only
            // the first replay after it is set, like a press while that replay is in flight.
            Interlocked.Exchange(ref pressed, null)?.Invoke();
            return answer;
        }));
        var refused = 0;
        engine.QueuedClockInRefused += () => refused++;

        // The direct clock-in fails, so the press is queued, yet IsClockedIn is already true. The
        // flush then takes the session id from the replay's answer and clears the pending clock-in
        // id.
        await engine.ClockInAsync(default);
        Assert.True(engine.IsClockedIn);
        await engine.FlushOutboxAsync(default);
        Assert.Equal(sessionId, state.SessionId);
        Assert.Null(state.PendingClockInEventId);

        // Refused: the tray stays clocked out and says so.
        state.SessionId = null;
        answer = new CallResult(Outcome.Refused, "{}", "no");
        await engine.ClockInAsync(default);
        await engine.FlushOutboxAsync(default);
        Assert.False(engine.IsClockedIn);
        Assert.Equal(1, refused);

        // Already on record with no session to take: clocked out, nothing to say.
        answer = new CallResult(Outcome.Ok, "{\"sessionId\":null}", null);
        // An Ok answer with a null sessionId settles the press as clocked out without raising the
        // refused event, and leaves the outbox empty.
        await engine.ClockInAsync(default);
        await engine.FlushOutboxAsync(default);
        Assert.False(engine.IsClockedIn);
        Assert.Equal(1, refused);
        Assert.Empty(store.ReadOutbox());

        // A clock-out pressed while the clock-in's replay is on its way stays queued behind it.
        await engine.ClockInAsync(default);
        // The task the press returns is not awaited by the script; the test checks only the
        // clock-out row left queued after the flush.
        pressed = () => engine.ClockOutAsync(default);
        await engine.FlushOutboxAsync(default);
        Assert.Equal("/attendance/clock-out", Assert.Single(store.ReadOutbox()).Path);
    }
}
