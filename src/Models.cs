namespace CyleNo.Tray;

/// <summary>
/// 勤怠チェック画面の WorkReport。
/// </summary>
public sealed record WorkReport(
    string From,
    string To,
    int StandardDaySec,
    IReadOnlyList<ReportRow> Rows);

/// <summary>設定画面の値。</summary>
public sealed record ServerSettings(int IdleMinutes, int HeartbeatSeconds);

/// <summary>日の所定枠＋判定。</summary>
public sealed record DaySchedule(
    string? ScheduledStart,
    string? ScheduledEnd,
    bool IsFallback,
    int LateMinutes,
    int EarlyLeaveMinutes,
    bool IsPending);

/// <summary>図表示用 verdict 行。</summary>
public sealed record DayVerdict(
    string Date,
    int LateMinutes,
    int EarlyLeaveMinutes,
    bool IsAbsent);

/// <summary>従業員＋組織。</summary>
public sealed record EmployeeProfile(
    string EmployeeName,
    string CompanyName,
    string OrgUnitName,
    string CountryCode,
    string Locale);

/// <summary>サーバー呼び出しの結果。</summary>
public sealed record CallResult(
    Outcome Outcome,
    string? Body,
    string? Error);
