namespace CyleNo.Tray;

/// <summary>
/// The work record's report for a period: one row per group, and the length of a standard day.
/// </summary>
public sealed record WorkReport(
    string From,
    string To,
    int StandardDaySec,
    IReadOnlyList<ReportRow> Rows);

/// <summary>The server's idle threshold and heartbeat interval.</summary>
public sealed record ServerSettings(int IdleMinutes, int HeartbeatSeconds);

/// <summary>Today's scheduled hours and verdict.</summary>
public sealed record DaySchedule(
    string? ScheduledStart,
    string? ScheduledEnd,
    bool IsFallback,
    int LateMinutes,
    int EarlyLeaveMinutes,
    bool IsPending);

/// <summary>One day's verdict, for the work record's notes.</summary>
public sealed record DayVerdict(
    string Date,
    int LateMinutes,
    int EarlyLeaveMinutes,
    bool IsAbsent);

/// <summary>The employee and their organisation.</summary>
public sealed record EmployeeProfile(
    string EmployeeName,
    string CompanyName,
    string OrgUnitName,
    string CountryCode,
    string Locale);

/// <summary>How a server call came back, with its body or error.</summary>
public sealed record CallResult(
    Outcome Outcome,
    string? Body,
    string? Error);
