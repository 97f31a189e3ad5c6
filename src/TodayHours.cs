using System.Linq;

namespace CyleNo.Tray;

/// <summary>
/// What the main window says about today's working hours, as two notes that
/// fit above the time boxes and one verdict.
///
/// The fallback schedule, meaning no company hours are configured, reads as
/// exactly that and nothing more: no due times and no lateness are guessed.
/// </summary>
public static class TodayHours
{
    /// <summary>
    /// isToday false or no schedule hides the verdict; a fallback schedule says only that hours are
    /// unset; otherwise late and early leave are joined as a warning, else on time once clocked in.
    /// </summary>
    public static TodayHoursView Describe(
        DaySchedule? schedule,
        bool isToday,
        bool clockedIn,
        string sessionNote)
    {
        // Due times are shown only for today and only for real company hours; a fallback schedule
        // never produces "due 09:00" even if it carries times.
        var real = isToday && schedule is { IsFallback: false };
        // The session note is kept when there is no due time; Join drops the empty part, so no
        // leading " · " appears.
        var inNote = Join(
            real && schedule!.ScheduledStart is { } start
                ? Strings.T("today.planned", start)
                : "",
            sessionNote);
        // The clock-out note never carries the session note; only the clock-in side does.
        var outNote = real && schedule!.ScheduledEnd is { } end
            ? Strings.T("today.planned", end)
            : "";

        // For a past day the notes are still returned, which here are both empty because real is
        // false, and the sessionNote alone may remain.
        if (!isToday || schedule is null)
            return new(inNote, outNote, "", VerdictTone.Hidden);

        // Reached only with isToday true and a non-null schedule, so the null-forgiving uses above
        // were never the ones relied on when real was false.
        if (schedule.IsFallback)
        {
            return new(inNote, outNote, Strings.T("today.noHours"), VerdictTone.Muted);
        }

        // Late and early leave can both appear, for example "12 min late · left 5 min early".
        var problems = new List<string>();
        if (schedule.LateMinutes > 0)
            problems.Add(Strings.T("today.late", schedule.LateMinutes));
        // Early leave is not judged while the day is still pending, so leaving the desk mid-shift
        // does not read as an early departure.
        if (!schedule.IsPending && schedule.EarlyLeaveMinutes > 0)
            problems.Add(Strings.T("today.earlyLeave", schedule.EarlyLeaveMinutes));

        if (problems.Count > 0)
            return new(inNote, outNote, Join([.. problems]), VerdictTone.Warning);
        // "On time" needs both a clock-in and a planned start; with no planned start there is
        // nothing to be on time for, and the verdict is hidden.
        if (clockedIn && schedule.ScheduledStart is not null)
            return new(inNote, outNote, Strings.T("today.onTime"), VerdictTone.Positive);
        return new(inNote, outNote, "", VerdictTone.Hidden);
    }

    /// <summary>
    /// Empty parts are dropped, so Join("", "x") gives "x" and Join("", "") gives "".
    /// </summary>
    private static string Join(params string[] parts)
        => string.Join(" · ", parts.Where(part => part.Length > 0));
}

public sealed record TodayHoursView(
    string ClockInNote,
    string ClockOutNote,
    string Verdict,
    VerdictTone Tone);
