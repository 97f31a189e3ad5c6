using System.Text.Json.Serialization;

namespace CyleNo.Tray;

/// <summary>
/// What the tray keeps between runs, saved whole by <see cref="LocalStore"/> after every change.
/// </summary>
public sealed class TrayState
{
    public bool ConsentGiven { get; set; }
    public string? ServerUrl { get; set; }
    /// <summary>The device token as <see cref="TokenVault.Protect"/> wrote it; null while unpaired.</summary>
    public string? ProtectedDeviceToken { get; set; }
    public Guid? EmployeeId { get; set; }
    public Guid? DeviceId { get; set; }
    public Guid? SessionId { get; set; }
    public DateTimeOffset? LastBeatAt { get; set; }
    /// <summary>The clientEventId of a clock-in waiting in the outbox.</summary>
    public Guid? PendingClockInEventId { get; set; }
    public bool StartWithWindows { get; set; }
    public string? Locale { get; set; }
    public bool LocaleChosenHere { get; set; }

    /// <summary>
    /// A revoked device loses its token but keeps its id, so the id alone tells that this
    /// device was paired before.
    /// </summary>
    [JsonIgnore]
    public bool PairedBefore => DeviceId is not null;
}

/// <summary>One event waiting in the outbox: its body is replayed to Path as stored.</summary>
public sealed class OutboxEntry
{
    public Guid ClientEventId { get; set; }
    public string Path { get; set; } = "";
    public DateTimeOffset OccurredAt { get; set; }
    public string BodyJson { get; set; } = "";
    public int Attempts { get; set; }
}
