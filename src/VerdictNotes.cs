namespace CyleNo.Tray;

/// <summary>
/// Which sessions in the month toast carry a tardy or early-leave note — as the <c>today.late</c>/<c>today.earlyLeave</c>
/// strings, each given the day's minutes.
/// </summary>
/// <remarks>
/// A day is late against its FIRST session, early against its LAST. A day with one session has it as both.
/// Early leave is skipped for today, which is not closed yet.
/// </remarks>
public sealed class VerdictNotes(
    IReadOnlyList<RecordRow> records,
    IReadOnlyDictionary<string, DayVerdict> verdicts,
    string today)
{
    private readonly IReadOnlyDictionary<string, DayVerdict> _verdicts = verdicts;

    // clockIn is the engine's zero-padded "HH:mm" — ordinal order is clock order.
    private readonly Dictionary<string, RecordRow> _first = records.GroupBy(r => r.WorkDate)
        .ToDictionary(g => g.Key, g => g.MinBy(r => r.ClockIn, StringComparer.Ordinal)!);
    /// <summary>
    /// A day whose sessions share a clock-in time keeps whichever row the comparer picks for each,
    /// and that row alone gets the note.
    /// </summary>
    private readonly Dictionary<string, RecordRow> _last = records.GroupBy(r => r.WorkDate)
        .ToDictionary(g => g.Key, g => g.MaxBy(r => r.ClockIn, StringComparer.Ordinal)!);

    /// <summary>
    /// Notes come lazily; a row whose date has no verdict yields nothing, so the _first/_last
    /// lookups only run for verdict days.
    /// </summary>
    public IEnumerable<string> For(RecordRow row)
    {
        if (!_verdicts.TryGetValue(row.WorkDate, out var verdict)) yield break;
        // ReferenceEquals means the row must be the very instance passed in the records list, not
        // an equal copy.
        if (verdict.LateMinutes > 0 && ReferenceEquals(_first[row.WorkDate], row))
            yield return Strings.T("today.late", verdict.LateMinutes);
        // today is compared as the same date string as WorkDate, so both must share one format.
        if (verdict.EarlyLeaveMinutes > 0 && row.WorkDate != today && ReferenceEquals(_last[row.WorkDate], row))
            yield return Strings.T("today.earlyLeave", verdict.EarlyLeaveMinutes);
    }
}
