/*
 * Drives SessionEngine, CyleNoClient and LocalStore end to end against a StandIn server process,
 * with a fresh server for each test. Each test pairs through a portal code and then checks what
 * the server records. Tray.PairedWith builds the joined objects, and Restart rebuilds the engine
 * from the saved state, so several tests save, restart and check that the engine picks up where
 * the store left off. Changes on the server side are made by StandIn.Act posts to portal paths.
 * RunUntil drives the engine's loop while the test waits for the effect.
 */
using Xunit;

namespace CyleNo.Tray.Tests;

/// <summary>The engine's jobs against the stand-in, through SessionEngine, CyleNoClient and LocalStore.</summary>
public class EngineTests
{
    [Fact]
    public async Task Pairs_with_a_portal_code_and_tells_a_wrong_code_from_an_unreachable_server()
    {
        using var server = new StandIn();
        var client = new CyleNoClient();
        // The first call expects a code the server refuses, and the second an address where
        // nothing answers; the two failures must come back as distinct outcomes.
        Assert.Equal(Outcome.Refused, (await client.PairAsync(server.ApiUrl, "000000", "f", "test", default)).Outcome);
        Assert.Equal(Outcome.Unreachable, (await client.PairAsync("http://127.0.0.1:1", server.Code(), "f", "test", default)).Outcome);

        // Code() reads the devices page, which issues a new code on each read, so the two pairings
        // use different codes. Both resolve to the same employee, but each gets its own device
        // token.
        var first = await client.PairAsync(server.ApiUrl, server.Code(), "f", "test", default);
        var again = await client.PairAsync(server.ApiUrl, server.Code(), "f", "test", default);
        Assert.Equal(Outcome.Ok, first.Outcome);
        Assert.Equal(Outcome.Ok, again.Outcome);
        Assert.Equal(first.Result!.EmployeeId, again.Result!.EmployeeId);
        Assert.NotEqual(first.Result.DeviceToken, again.Result.DeviceToken);
    }

    [Fact]
    public async Task Clocks_in_and_out_and_the_server_records_the_session()
    {
        using var server = new StandIn();
        var tray = await Tray.PairedWith(server);
        var clockedOut = 0;
        // Counts ClockedOut raises; exactly one is expected after the single clock-out below.
        tray.Engine.ClockedOut += () => clockedOut++;

        Assert.Null(await tray.Engine.ClockInAsync(default));
        Assert.Equal(EngineStatus.Working, tray.Engine.Status);
        // The devices page is expected to show an End button once a session is open, which shows
        // the clock-in reached the server rather than being queued.
        Assert.Contains("End</button>", server.DevicesPage());

        Assert.Null(await tray.Engine.ClockOutAsync(default));
        Assert.Equal(EngineStatus.ClockedOut, tray.Engine.Status);
        Assert.Equal(1, clockedOut);
        // Exactly one record for the day is expected, with its clock-out filled.
        var record = Assert.Single(await tray.Client.RecordsAsync(tray.State.EmployeeId!.Value, Today, Today, default));
        Assert.NotNull(record.ClockOut);
    }

    [Fact]
    public async Task Heartbeats_move_last_seen_and_carry_the_unread_count()
    {
        // A one-second heartbeat keeps the RunUntil wait short.
        using var server = new StandIn("--heartbeat-seconds", "1");
        var tray = await Tray.PairedWith(server);
        await tray.Engine.ClockInAsync(default);
        // Taken right after clock-in; the assert below needs a saved beat newer than this.
        var clockedInAt = tray.State.LastBeatAt;
        // Each post adds one notification, and the heartbeat answer is expected to carry the count
        // of two into UnreadNotifications.
        server.Act("/notifications");
        server.Act("/notifications");

        await tray.RunUntil(() => tray.Engine.UnreadNotifications == 2);
        Assert.True(tray.Store.Load().LastBeatAt > clockedInAt);
    }

    [Fact]
    public async Task Idle_past_the_threshold_reports_away_backdated_and_input_ends_it()
    {
        using var server = new StandIn("--idle-minutes", "1");
        var tray = await Tray.PairedWith(server);
        await tray.Engine.ClockInAsync(default);

        // The engine reads idle time only through the callback Tray.Restart passes in, so setting
        // Idle controls it. Six minutes is well past the one-minute threshold.
        tray.Idle = TimeSpan.FromMinutes(6);
        await tray.Engine.CheckIdleAsync(default);
        Assert.Equal(EngineStatus.Away, tray.Engine.Status);
        tray.Idle = TimeSpan.Zero;
        await tray.Engine.CheckIdleAsync(default);
        Assert.Equal(EngineStatus.Working, tray.Engine.Status);

        // Away began when the one-minute threshold was crossed: five minutes ago.
        var record = Assert.Single(await tray.Client.RecordsAsync(tray.State.EmployeeId!.Value, Today, Today, default));
        // 300 seconds lie between the backdated start and the return of input; the range allows a
        // few seconds for the test's own run time.
        Assert.InRange(record.AwaySec, 295, 310);
    }

    [Fact]
    public async Task Events_pressed_while_offline_are_queued_and_replayed_in_order_with_their_times()
    {
        using var server = new StandIn();
        var tray = await Tray.PairedWith(server);
        // With the process killed, each press has nowhere to go and is expected to be queued,
        // while the engine still tracks the clock-in locally.
        server.Stop();

        // Taken before the press, at minute resolution, so the replayed record should show the
        // press time and not the time of the later flush.
        var pressedAt = DateTime.Now.ToString("HH:mm");
        Assert.Null(await tray.Engine.ClockInAsync(default));
        Assert.True(tray.Engine.IsClockedIn);
        Assert.Equal(EngineStatus.Offline, tray.Engine.Status);
        Assert.Null(await tray.Engine.ClockOutAsync(default));
        Assert.Equal(2, tray.Engine.PendingCount);

        server.Start();
        // The flush replays both queued events in order; the outbox must then be empty, and one
        // completed session must appear.
        await tray.Engine.FlushOutboxAsync(default);
        Assert.Equal(0, tray.Engine.PendingCount);
        var record = Assert.Single(await tray.Client.RecordsAsync(tray.State.EmployeeId!.Value, Today, Today, default));
        Assert.Equal(pressedAt, record.ClockIn);
        Assert.NotNull(record.ClockOut);
    }

    [Fact]
    public async Task A_restart_resumes_the_open_session_or_closes_it_at_the_last_beat()
    {
        using var server = new StandIn();
        var tray = await Tray.PairedWith(server);
        await tray.Engine.ClockInAsync(default);

        // With the server down at restart the session is kept for the question.
        server.Stop();
        await tray.Restart();
        Assert.True(await tray.Engine.ResumeOrRecoverAsync(default));
        // LastBeatAt must survive the restart, since recovery closes the session at that time.
        Assert.NotNull(tray.Store.Load().LastBeatAt);
        server.Start();

        // With the server up, the session is still open, so the question comes again. Answering it
        // with RecoverCrashedSessionAsync clears SessionId and leaves a record marked Recovered.
        await tray.Restart();
        Assert.True(await tray.Engine.ResumeOrRecoverAsync(default));
        Assert.True(await tray.Engine.RecoverCrashedSessionAsync(default));
        Assert.Null(tray.Store.Load().SessionId);
        Assert.True(Assert.Single(await tray.Client.RecordsAsync(tray.State.EmployeeId!.Value, Today, Today, default)).Recovered);

        // A session closed while the tray was down is cleared, with nothing to ask.
        await tray.Engine.ClockInAsync(default);
        // The end is posted on the portal while no engine loop is running, so only the restart's
        // ResumeOrRecoverAsync can learn of it.
        server.Act($"/sessions/{tray.State.SessionId}/end");
        await tray.Restart();
        Assert.False(await tray.Engine.ResumeOrRecoverAsync(default));
        Assert.Null(tray.State.SessionId);
    }

    [Fact]
    public async Task A_session_ended_on_the_portal_ends_here_and_a_revoked_device_is_unpaired()
    {
        // A one-second heartbeat lets the running loop notice the portal's changes quickly.
        using var server = new StandIn("--heartbeat-seconds", "1");
        var tray = await Tray.PairedWith(server);
        var ended = 0;
        tray.Engine.SessionEndedRemotely += () => ended++;
        await tray.Engine.ClockInAsync(default);
        server.Act($"/sessions/{tray.State.SessionId}/end");
        // The remote end is learned by the running loop, which must raise SessionEndedRemotely
        // once and return the engine to ClockedOut.
        await tray.RunUntil(() => ended == 1);
        Assert.Equal(EngineStatus.ClockedOut, tray.Engine.Status);

        await tray.Engine.ClockInAsync(default);
        server.Act($"/devices/{tray.State.DeviceId}/revoke");
        await tray.RunUntil(() => tray.Engine.Status == EngineStatus.Unpaired);
        // PairedBefore stays true after revocation because it follows the kept DeviceId, as
        // StoreTests checks.
        Assert.True(tray.Store.Load().PairedBefore);
    }

    [Fact]
    public async Task The_accounts_language_is_adopted_at_start()
    {
        using var server = new StandIn("--locale", "en");
        var tray = await Tray.PairedWith(server);
        Strings.Use("ko");
        var profile = await tray.Client.ProfileAsync(tray.State.EmployeeId!.Value, default);
        // The account's locale is en while the tray shows ko. Adopt returns true because no
        // language was chosen here, so it switches Strings and saves the locale.
        Assert.True(Strings.Adopt(profile?.Locale, tray.State, tray.Store));
        Assert.Equal("en", Strings.Locale);
        Assert.Equal("en", tray.Store.Load().Locale);
        // Strings is static, so ko is put back for the tests that run after this one.
        Strings.Use("ko");
    }

    /// <summary>
    /// Local date as yyyy-MM-dd, passed as both ends of the RecordsAsync range.
    /// </summary>
    internal static string Today => DateTime.Today.ToString("yyyy-MM-dd");
}
