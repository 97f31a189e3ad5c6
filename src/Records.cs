/*
 * Immutable positional records that group timing, pairing and reporting values; each compares by
 * value, and durations are plain integers.
 */
namespace CyleNo.Tray;

public sealed record ChartBar(string Label, int AtWorkSec, int RealWorkSec);

public sealed record PairingResult(Guid DeviceId, Guid EmployeeId, string DeviceToken);

public sealed record ClockInResult(Guid SessionId, string Status);

public sealed record DaySummary(string Date, int TimeAtWorkSec, int AwaySec, int SessionCount);

public sealed record ReportRow(string Label, string From, string To, int TimeAtWorkSec, int RealWorkSec, int AwaySec, bool IdleMeasured, decimal LeaveDays);

/// <summary>
/// ClockOut is the only nullable member in these records, so readers must handle a missing value
/// here.
/// </summary>
public sealed record RecordRow(string WorkDate, string ClockIn, string? ClockOut, int TimeAtWorkSec, int RealWorkSec, int AwaySec, bool IdleMeasurable, bool Recovered);
