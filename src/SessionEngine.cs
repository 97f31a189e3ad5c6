using System.Text.Json;

namespace CyleNo.Tray;

/// <summary>
/// The tray's session state machine. Pressing clock-in opens an attendance
/// session; from then on the engine reports idle transitions and sends a
/// heartbeat on an interval, and finally closes the session on clock-out.
///
/// The engine owns no logging UI. It logs through <see cref="LocalStore"/>.
/// </summary>
public sealed partial class SessionEngine
{
    private readonly LocalStore _store;
    private readonly ICyleNoClient _client;
    private readonly TrayState _state;

    private bool _isAway;
    private int _unread;
    private readonly Func<TimeSpan> _idleSource;

    private const string ClockInPath = "/attendance/clock-in";

    public SessionEngine(LocalStore store, ICyleNoClient client, TrayState state, Func<TimeSpan>? idleSource = null)
    {
        _store = store;
        _client = client;
        _state = state;
        _idleSource = idleSource ?? IdleDetector.SinceLastInput;
    }

    /// <summary>
    /// Fired on every outcome that changes the tray's display: paired or
    /// unpaired, clocked in or out, away or back, entering or leaving offline.
    /// Idle readings that change nothing do not fire it.
    /// </summary>
    public event Action? Changed;

    /// <summary>
    /// Fired once when the server closes the session on its own — for instance
    /// an administrator ends it.
    /// </summary>
    public event Action? SessionEndedRemotely;

    /// <summary>
    /// Fired once when a clock-in queued during an outage is settled and
    /// refused.
    /// </summary>
    public event Action? QueuedClockInRefused;

    /// <summary>
    /// Fired whenever a clock-out is settled or queued.
    /// </summary>
    public event Action? ClockedOut;

    /// <summary>One value the overlay renders; the four states never mix.</summary>
    public EngineStatus Status
    {
        get
        {
            if (_state.ProtectedDeviceToken is null)
                return EngineStatus.Unpaired;
            // A clock-in written to the outbox has no session worth beating yet.
            // Clocked out and offline are both answers to SessionId == null -- a
            // queued clock-in is only one of those, so the queue is what moves the
            // tray into Offline.
            return _state.SessionId is null
                ? (_state.PendingClockInEventId is null ? EngineStatus.ClockedOut : EngineStatus.Offline)
                : !_serverReachable ? EngineStatus.Offline
                : _isAway ? EngineStatus.Away : EngineStatus.Working;
        }
    }

    /// <summary>
    /// Reads the store on every access rather than keeping a count.
    /// </summary>
    public int PendingCount => _store.ReadOutbox().Count;

    public int UnreadNotifications => _unread;

    /// <summary>A session is open, or a clock-in waits in the outbox to open one.</summary>
    public bool IsClockedIn => _state.SessionId is not null || _state.PendingClockInEventId is not null;

    /// <summary>
    /// Reopens the open session this tray left behind, if there is one. A
    /// restart neither clocks the employee in nor clocks them out.
    /// </summary>
    public async Task<bool> ResumeOrRecoverAsync(CancellationToken ct)
    {
        if (_state.SessionId is not { } sessionId) return false;

        var response = await _client.HeartbeatAsync(sessionId, ct);
        // An unreachable server says nothing about the session, so it is kept like one that
        // answered: the run loop's beats or crash recovery settle it once the server is back.
        if (response.Outcome is Outcome.Ok or Outcome.Unreachable)
        {
            _store.Log($"resumed session {_state.SessionId} ({response.Outcome})");
            return true;
        }

        // The session is gone — closed while the tray was down, or refused. Clear
        // it so the employee gets clock-in rather than an endless stream of beats.
        _store.Log($"session {_state.SessionId} no longer open ({response.Outcome}); clearing");
        // Both fields are cleared together so crash recovery cannot later try to close a session
        // the server no longer holds.
        _state.SessionId = null;
        _state.LastBeatAt = null;
        _store.Save(_state);
        return false;
    }

    /// <summary>
    /// Closes a session that was never closed properly — the tray or the machine
    /// died while clocked in.
    /// </summary>
    public async Task<bool> RecoverCrashedSessionAsync(CancellationToken ct)
    {
        // Recovery needs the last beat time to tell the server when work actually stopped; without
        // it nothing is sent.
        if (_state.SessionId is not { } sessionId || _state.LastBeatAt is not { } lastBeatAt)
            return false;

        var response = await _client.RecoverAsync(sessionId, lastBeatAt, ct);
        if (response.Outcome == Outcome.Ok)
        {
            _state.SessionId = null;
            _state.LastBeatAt = null;
            _store.Save(_state);
            Changed?.Invoke();
            return true;
        }

        _store.Log($"recovery refused: {response.Outcome} {response.Error}");
        return false;
    }

    /// <summary>Heartbeat timing and idle threshold come from the server.</summary>
    public async Task LoadSettingsAsync(CancellationToken ct)
    {
        var settings = await _client.SettingsAsync(ct);
        if (settings is null)
            return;

        // Values are used as given; zero would make every tick send a heartbeat and every tick
        // report away.
        _idleThreshold = TimeSpan.FromMinutes(settings.IdleMinutes);
        _heartbeatInterval = TimeSpan.FromSeconds(settings.HeartbeatSeconds);
        _store.Log($"settings: idle {settings.IdleMinutes}m, beat {settings.HeartbeatSeconds}s");
    }

    // Overlapping clock-ins would mint two session ids for one work period.
    private int _clockInsInFlight;

    /// <summary>True while a clock-in press is being handled.</summary>
    public bool IsClockingIn => Volatile.Read(ref _clockInsInFlight) > 0;

    /// <summary>
    /// Returns null on success, or a message the engine could not report itself
    /// (refused, unauthenticated).
    /// </summary>
    public async Task<string?> ClockInAsync(CancellationToken ct)
    {
        // The counter is raised before the first await, so IsClockingIn is already true when this
        // method returns its task.
        Interlocked.Increment(ref _clockInsInFlight);
        try
        {
            return await ClockInCoreAsync(ct);
        }
        finally
        {
            Interlocked.Decrement(ref _clockInsInFlight);
        }
    }

    private async Task<string?> ClockInCoreAsync(CancellationToken ct)
    {
        if (_state.EmployeeId is null)
            return Strings.T("engine.unpaired");

        if (IsClockedIn)
        {
            // Overwriting SessionId would orphan the session already open.
            _store.Log("clock-in ignored: already in a session");
            return null;
        }

        // Captured before the call so a queued clock-in records the press time, not the time the
        // network failed.
        var pressedAt = DateTimeOffset.UtcNow;
        var eventId = Guid.NewGuid();
        var (outcome, response) = await _client.ClockInAsync(
            _state.EmployeeId.Value, _state.DeviceId, eventId, ct);

        if (outcome == Outcome.Unreachable)
        {
            // Offline: still record the work as it happened.
            _store.Enqueue(new OutboxEntry
            {
                ClientEventId = eventId,
                Path = ClockInPath,
                OccurredAt = pressedAt,
                BodyJson = JsonSerializer.Serialize(new
                {
                    EmployeeId = _state.EmployeeId,
                    DeviceId = _state.DeviceId,
                    Source = "Tray",
                    ClientEventId = eventId,
                    OccurredAt = pressedAt,
                }),
            });
            // The session id is unknown until this replays, but the fact that it
            // must happen is durable -- and is what keeps Status honest about it.
            _state.PendingClockInEventId = eventId;
            _store.Save(_state);
            // Marks the tray offline without waiting for the next heartbeat to find out.
            _serverReachable = false;
            _store.Log("clock-in queued (offline)");
            Changed?.Invoke();
            return null;
        }

        if (outcome != Outcome.Ok || response is null)
        {
            // The engine reports the refusal itself, so the caller has a string
            // for every outcome.
            _store.Log($"clock-in failed: {outcome}");
            // Unreachable is handled above, so that arm is never taken here; an Ok with no
            // body falls through to the generic failure message.
            return outcome switch
            {
                Outcome.Unreachable => Strings.T("engine.unreachable"),
                Outcome.Unauthenticated => Strings.T("engine.unauthenticated"),
                _ => Strings.T("engine.clockInFailed"),
            };
        }

        _state.SessionId = response.SessionId;
        // Counts as a first beat, giving crash recovery a close time if the tray dies before any
        // heartbeat.
        _state.LastBeatAt = DateTimeOffset.UtcNow;
        _store.Save(_state);
        _isAway = false;
        // A clock-in the server answered proves it is reachable, even after a queued one left Offline.
        _serverReachable = true;
        // Resets the heartbeat clock so the first beat comes one full interval after clock-in.
        _lastHeartbeat = DateTimeOffset.UtcNow;
        Changed?.Invoke();
        return null;
    }

    public async Task<string?> ClockOutAsync(CancellationToken ct)
    {
        if (_state.EmployeeId is null || !IsClockedIn) return null;

        var pressedAt = DateTimeOffset.UtcNow;

        // Clocking out before the queued clock-in has delivered: the clock-out
        // is queued behind it.
        if (_state.SessionId is null)
        {
            // No session id exists yet, so the clock-out is queued after the clock-in instead of
            // being sent; the pending marker is cleared so Status reads ClockedOut.
            QueueClockOut(Guid.NewGuid(), pressedAt);
            _state.PendingClockInEventId = null;
            _store.Save(_state);
            _store.Log("clock-out queued behind a queued clock-in");
            Changed?.Invoke();
            ClockedOut?.Invoke();
            return null;
        }

        // Any open away period is closed before the session ends, so the server never sees an idle
        // span outliving its session.
        await SetAwayAsync(away: false, DateTimeOffset.UtcNow, ct);

        var eventId = Guid.NewGuid();
        var response = await _client.ClockOutAsync(_state.EmployeeId.Value, _state.DeviceId, eventId, ct);
        if (response.Outcome == Outcome.Unreachable)
        {
            // Queued rather than dropped: a clock-out that never reaches the
            // server leaves the day permanently unable to book.
            QueueClockOut(eventId, pressedAt);
            _store.Log("clock-out queued (offline)");
        }
        else if (response.Outcome != Outcome.Ok)
        {
            _store.Log("clock-out refused: " + response.Error);
            return Strings.T("engine.clockOutFailed");
        }

        // Reached on Ok and on a queued Unreachable clock-out alike; either way the tray
        // treats the employee as clocked out.
        _state.SessionId = null;
        _state.LastBeatAt = null;
        _store.Save(_state);
        _isAway = false;
        Changed?.Invoke();
        ClockedOut?.Invoke();
        return null;
    }

    private void QueueClockOut(Guid eventId, DateTimeOffset pressedAt) =>
        _store.Enqueue(new OutboxEntry
        {
            ClientEventId = eventId,
            Path = ClockOutPath,
            OccurredAt = pressedAt,
            BodyJson = JsonSerializer.Serialize(new
            {
                EmployeeId = _state.EmployeeId,
                DeviceId = _state.DeviceId,
                Note = (string?)null,
                ClientEventId = eventId,
                OccurredAt = pressedAt,
            }),
        });

    /// <summary>
    /// Runs until cancelled: delivers queued events, then drives the
    /// idle/heartbeat loop while a session is open.
    /// </summary>
    public async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Any failure other than cancellation is logged and the loop carries on, so one
                // bad tick cannot stop delivery or heartbeats.
                await TickAsync(ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                _store.Log($"tick failed: {ex}");
            }

            try
            {
                await Task.Delay(PollInterval, ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    private async Task TickAsync(CancellationToken ct)
    {
        // Flush whenever rows are waiting, not only while a session is open.
        // A clock-out queued while offline must reach the server the moment
        // the network returns.
        await FlushOutboxAsync(ct);

        // Idle and heartbeat need a session id; a clock-in still in the outbox has none yet.
        if (_state.SessionId is null)
            return; // nobody is clocked in

        await UpdateIdleAsync(ct);

        // _lastHeartbeat starts at MinValue, so the first tick with a session sends a beat
        // immediately.
        if (DateTimeOffset.UtcNow - _lastHeartbeat >= _heartbeatInterval)
            await SendHeartbeatAsync(ct);
    }

    /// <summary>
    /// Samples idle once and reports any away transition. Exposed separately from
    /// TickAsync so tests can drive the engine from a known idle value.
    /// </summary>
    public Task CheckIdleAsync(CancellationToken ct) => UpdateIdleAsync(ct);

    private async Task UpdateIdleAsync(CancellationToken ct)
    {
        var idle = _idleSource();
        var now = DateTimeOffset.UtcNow;

        // Idle start is backdated to the moment the threshold was crossed: with a 5-minute
        // threshold and 7 minutes idle, away is reported as starting 2 minutes ago.
        if (!_isAway && idle >= _idleThreshold)
        {
            // Idle began when the threshold was crossed, not when we noticed.
            await SetAwayAsync(away: true, now - (idle - _idleThreshold), ct);
        }
        else if (_isAway && idle < _idleThreshold)
        {
            // Returning is backdated by the current idle reading, so idle of 20 seconds reports
            // back-at as 20 seconds before now.
            await SetAwayAsync(away: false, now - idle, ct);
        }
    }

    /// <summary>
    /// Reports an away transition at the moment it actually happened.
    /// </summary>
    public async Task SetAwayAsync(bool away, DateTimeOffset at, CancellationToken ct)
    {
        if (_state.SessionId is not { } sessionId || away == _isAway)
            return;

        var eventId = Guid.NewGuid();
        var path = away ? "/attendance/idle/start" : "/attendance/idle/end";
        var response = away
            ? await _client.IdleStartAsync(sessionId, eventId, at, ct)
            : await _client.IdleEndAsync(sessionId, eventId, at, ct);

        // The away flag flips before the outcome is checked, so an unreachable transition is still
        // recorded locally and queued rather than retried as a fresh call.
        _isAway = away;

        QueueIfUnreachable(response, path, eventId, at);
        Changed?.Invoke();
    }

    // --- heartbeat ------------------------------------------------------

    // Defaults until LoadSettings overrides them.
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(5);
    private TimeSpan _idleThreshold = TimeSpan.FromMinutes(5);
    private TimeSpan _heartbeatInterval = TimeSpan.FromSeconds(30);
    private DateTimeOffset _lastHeartbeat = DateTimeOffset.MinValue;
    private bool _serverReachable = true;

    /// <summary>
    /// Extracts the unread count from a heartbeat response body. Any body the
    /// tray cannot read as an object with an <c>unread</c> number yields null,
    /// which preserves the previously known count.
    /// </summary>
    private static int? ReadUnread(string? body)
    {
        if (string.IsNullOrWhiteSpace(body))
            return null;

        try
        {
            using var doc = JsonDocument.Parse(body);
            return doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("unread", out var unread)
                && unread.TryGetInt32(out var count)
                    ? count
                    : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private async Task SendHeartbeatAsync(CancellationToken ct)
    {
        var response = await _client.HeartbeatAsync(_state.SessionId!.Value, ct);
        // Stamped on every outcome, so an unreachable server is probed once per interval rather
        // than on every poll.
        _lastHeartbeat = DateTimeOffset.UtcNow;

        // Only Unreachable counts as offline; a refused or unauthenticated answer still proves the
        // server is up.
        var reachable = response.Outcome != Outcome.Unreachable;
        if (reachable != _serverReachable)
        {
            _serverReachable = reachable;
            Changed?.Invoke();
        }

        if (response.Outcome == Outcome.Ok)
        {
            _state.LastBeatAt = DateTimeOffset.UtcNow;
            _store.Save(_state);

            // A missing or unreadable count leaves the last known value, and an unchanged count
            // does not fire Changed.
            if (ReadUnread(response.Body) is { } unread && unread != _unread)
            {
                _unread = unread;
                Changed?.Invoke();
            }
        }
        else if (response.Outcome == Outcome.Unauthenticated)
        {
            // The server revoked this device.
            _store.Log("device token rejected; unpairing");
            // Clearing the token moves Status to Unpaired, which takes precedence over every other
            // state.
            _state.ProtectedDeviceToken = null;
            _state.SessionId = null;
            _store.Save(_state);
            Changed?.Invoke();
        }
        else if (response.Outcome == Outcome.Refused)
        {
            // The session is no longer open on the server — an administrator
            // ended it, or it was already closed. Clear it rather than sending
            // idle and heartbeat events for a session that does not exist. A
            // queued clock-in is left for the flush to deliver — its session is
            // new, not the one that just ended.
            _store.Log("session closed by server: " + response.Error);
            // LastBeatAt is kept, unlike a local clock-out.
            _state.SessionId = null;
            _store.Save(_state);
            _isAway = false;
            SessionEndedRemotely?.Invoke();
            Changed?.Invoke();
        }
    }

    // --- outbox ---------------------------------------------------------

    private const string ClockOutPath = "/attendance/clock-out";

    private void QueueIfUnreachable(CallResult response, string path, Guid eventId, DateTimeOffset at)
    {
        if (response.Outcome != Outcome.Unreachable)
            return;

        _store.Enqueue(new OutboxEntry
        {
            ClientEventId = eventId,
            Path = path,
            OccurredAt = at,
            BodyJson = JsonSerializer.Serialize(new
            {
                SessionId = _state.SessionId,
                ClientEventId = eventId,
                OccurredAt = at,
            }),
        });
    }

    /// <summary>
    /// Delivers queued events in order. Stops at the first unreachable one so
    /// ordering survives; a server refusal removes the event (it can never
    /// succeed) so one bad row cannot wedge the queue.
    /// </summary>
    public async Task FlushOutboxAsync(CancellationToken ct)
    {
        var pending = _store.ReadOutbox();
        if (pending.Count == 0) return;

        var remaining = new List<OutboxEntry>();
        var stopped = false;

        foreach (var entry in pending)
        {
            if (stopped)
            {
                remaining.Add(entry);
                continue;
            }

            var response = await _client.ReplayAsync(entry.Path, entry.BodyJson, ct);
            // Only Ok and Refused settle the queued clock-in; an Unreachable replay leaves
            // PendingClockInEventId set so Status stays Offline and the row is retried on the next
            // tick.
            if (entry.ClientEventId == _state.PendingClockInEventId && response.Outcome is Outcome.Ok or Outcome.Refused)
                SettleQueuedClockIn(response);

            if (response.Outcome == Outcome.Ok)
                continue;

            if (response.Outcome == Outcome.Refused)
            {
                _store.Log($"dropping refused event {entry.ClientEventId} {entry.Path}: {response.Error}");
                continue;
            }

            // Only the entry that stopped the flush counts an attempt; entries behind it were
            // never sent.
            entry.Attempts++;
            remaining.Add(entry);
            // Once one entry is unreachable every later entry is kept untouched, so a clock-out is
            // never replayed ahead of the clock-in queued before it.
            stopped = true;
        }

        // The whole outbox is rewritten from this pass, so entries that succeeded or were refused
        // are removed together in one save; rows queued while this pass awaited its replays stay
        // behind it.
        var read = pending.Select(entry => entry.ClientEventId).ToHashSet();
        _store.ReplaceOutbox(remaining.Concat(_store.ReadOutbox().Where(entry => !read.Contains(entry.ClientEventId))));
    }

    private void SettleQueuedClockIn(CallResult response)
    {
        // Unconditional: the queued clock-in is being settled whether bound or
        // refused.
        _state.PendingClockInEventId = null;

        // A session id is taken only when the body carries one, whichever of Ok or Refused
        // brought it here.
        if (ReadSessionId(response.Body) is { } sessionId)
        {
            _state.SessionId = sessionId;
            _state.LastBeatAt = DateTimeOffset.UtcNow;
            _isAway = false;
            // A replay that reached the server proves it is reachable, which moves Status out of
            // Offline.
            _serverReachable = true;
            // MinValue makes the next tick send a heartbeat at once for the newly bound session.
            _lastHeartbeat = DateTimeOffset.MinValue;
            _store.Log($"queued clock-in delivered: session {sessionId}");
        }
        else if (response.Outcome == Outcome.Refused)
        {
            // The office will not honour this clock-in. Leaving the tray clocked
            // out keeps it from heartbeating a session that does not exist.
            _store.Log("queued clock-in refused: " + response.Error);
            QueuedClockInRefused?.Invoke();
        }
        else
        {
            // Success with no session id, or a duplicate the server had already
            // recorded. Either way there is no session for this tray to take.
            _store.Log("queued clock-in already on record; its session is closed");
        }

        _store.Save(_state);
        Changed?.Invoke();
    }

    private static Guid? ReadSessionId(string? body)
    {
        if (string.IsNullOrWhiteSpace(body))
            return null;

        try
        {
            using var doc = JsonDocument.Parse(body);
            return doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("sessionId", out var id)
                && id.ValueKind == JsonValueKind.String
                && id.TryGetGuid(out var guid)
                    ? guid
                    : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
