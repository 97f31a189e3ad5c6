namespace CyleNo.Tray;

/// <summary>The tray engine's working phase.</summary>
public enum EngineStatus { Unpaired, ClockedOut, Working, Away, Offline }

/// <summary>How a call came back. Distinct outcomes for the same input are a bug, not a style choice.</summary>
public enum Outcome
{
    Ok,            // server applied it
    /// <summary>
    /// Stored requests with this outcome can be dropped rather than replayed.
    /// </summary>
    Refused,       // server read it, said no — re-sending can never change this
    /// <summary>
    /// The server may have applied the call; the clientEventId lets a resend be recognised as the
    /// same event.
    /// </summary>
    Unreachable,   // network/timeout — unknown outcome, retry
    Unauthenticated
}

/// <remarks>
/// <see cref="ReplayAsync"/> re-sends a stored request body to its path.
/// </remarks>
public interface ICyleNoClient
{
    Task<(Outcome Outcome, ClockInResult? Result)> ClockInAsync(Guid employeeId, Guid? deviceId, Guid clientEventId, CancellationToken ct);
    Task<CallResult> ClockOutAsync(Guid employeeId, Guid? deviceId, Guid clientEventId, CancellationToken ct);
    Task<CallResult> HeartbeatAsync(Guid sessionId, CancellationToken ct);
    Task<CallResult> IdleStartAsync(Guid sessionId, Guid clientEventId, DateTimeOffset at, CancellationToken ct);
    Task<CallResult> IdleEndAsync(Guid sessionId, Guid clientEventId, DateTimeOffset at, CancellationToken ct);
    Task<CallResult> RecoverAsync(Guid sessionId, DateTimeOffset clientClockOutAt, CancellationToken ct);
    /// <summary>
    /// bodyJson is sent as stored, so the event ids inside it stay the same across retries.
    /// </summary>
    Task<CallResult> ReplayAsync(string path, string bodyJson, CancellationToken ct);
    Task<ServerSettings?> SettingsAsync(CancellationToken ct);
}

/// <summary>The state of the staged update.</summary>
public enum UpdateStatus
{
    None,
    Ready,
    GaveUp
}

/// <summary>The result of one update check.</summary>
public enum UpdateCheck
{
    NotSupported, Unreachable, UpToDate, AlreadyStaged, Downloaded, HashMismatch, DownloadFailed
}
