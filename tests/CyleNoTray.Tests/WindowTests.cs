/*
 * Builds MainWindow on a paired Tray and checks what its today view, period bars, rows and saved
 * files show for sessions placed on the server by replayed clock events. Also checks the helpers
 * behind those views: TodayHours for the day's verdict, RecordPeriod for date ranges and
 * VerdictNotes for notes on each row. Every test that compares text sets English first, since
 * Strings is static. Replays let a test place sessions at chosen past times.
 */
using MiniExcelLibs;
using Xunit;

namespace CyleNo.Tray.Tests;

/// <summary>The main window against the stand-in, built as TrayApplication builds it.</summary>
public class WindowTests
{
    /// <summary>With no message loop here, awaits go on on the thread pool rather than to the window's thread.</summary>
    private static MainWindow Window(Tray tray)
    {
        System.Windows.Forms.WindowsFormsSynchronizationContext.AutoInstall = false;
        // Most delegates are no-ops; the engine, the client and the employee id supply the data
        // the view shows.
        return new(() => tray.Engine, tray.Client, () => tray.State.EmployeeId, () => default,
            _ => { }, () => false, _ => { }, _ => { }, () => Task.FromResult(false), () => "menu.repair");
    }

    [Fact]
    public async Task Today_shows_the_times_totals_and_a_late_verdict()
    {
        Strings.Use("en");
        // Company hours start at 00:00, so any clock-in today counts as late by its minutes since
        // midnight.
        using var server = new StandIn("--company-hours", "00:00-23:59/0123456");
        var tray = await Tray.PairedWith(server);
        var clockIn = DateTimeOffset.Now.AddMinutes(-10);
        await tray.Replay("/attendance/clock-in", clockIn);
        await tray.Replay("/attendance/clock-out", clockIn.AddMinutes(5));

        using var window = Window(tray);
        await window.RefreshAsync();

        Assert.Equal(clockIn.ToString("HH:mm"), window.ClockIn.Text);
        Assert.Equal(clockIn.AddMinutes(5).ToString("HH:mm"), window.ClockOut.Text);
        // Ten minutes ago for five minutes gives 0:05 at work and no time away.
        Assert.Equal("0:05", window.AtWork.Text);
        Assert.Equal("0:00", window.Away.Text);
        // Late is measured from the 00:00 start: the minutes from midnight to the clock-in.
        Assert.Equal(Strings.T("today.late", (int)(clockIn - DateTime.Today).TotalMinutes), window.Verdict.Text);
        Assert.Equal(Strings.T("today.planned", "00:00"), window.ClockInNote.Text);
        Assert.Contains("Kim Minji", window.Header.Text);
    }

    [Fact]
    public void Todays_verdict_follows_the_schedule()
    {
        Strings.Use("en");
        // A schedule from 09:00 to 18:00 with 12 late minutes and 5 early-leave minutes.
        var late = new DaySchedule("09:00", "18:00", false, 12, 5, false);
        // A day other than today hides the verdict, and a fallback schedule shows only a muted
        // note. On a real schedule, late and early figures join with a middle dot and tone
        // Warning. Pending keeps only the late part, and zero for both gives Positive.
        Assert.Equal(VerdictTone.Hidden, TodayHours.Describe(late, isToday: false, clockedIn: true, "").Tone);
        Assert.Equal(new TodayHoursView("", "", "Company hours not set", VerdictTone.Muted),
            TodayHours.Describe(late with { IsFallback = true }, true, true, ""));
        Assert.Equal(new TodayHoursView("due 09:00 · #2 today", "due 18:00", "12 min late · left 5 min early", VerdictTone.Warning),
            TodayHours.Describe(late, true, true, "#2 today"));
        Assert.Equal("12 min late", TodayHours.Describe(late with { IsPending = true }, true, true, "").Verdict);
        Assert.Equal(VerdictTone.Positive, TodayHours.Describe(late with { LateMinutes = 0, EarlyLeaveMinutes = 0 }, true, true, "").Tone);
    }

    [Fact]
    public async Task A_two_day_period_shows_its_bars_rows_and_notes_and_saves_them()
    {
        Strings.Use("en");
        using var server = new StandIn("--company-hours", "09:00-18:00/0123456");
        var tray = await Tray.PairedWith(server);
        // Two days back at midnight plus fractional hours. 9.5 h is 09:30, half an hour after the
        // 09:00 start, and 17 h leaves an hour before 18:00, giving the 30-late, 60-early note.
        // The second day runs from 08:30 to 18:30: 10 hours and no note.
        var first = new DateTimeOffset(DateTime.Today.AddDays(-2));
        var second = first.AddDays(1);
        await tray.Replay("/attendance/clock-in", first.AddHours(9.5));
        await tray.Replay("/attendance/clock-out", first.AddHours(17));
        await tray.Replay("/attendance/clock-in", second.AddHours(8.5));
        await tray.Replay("/attendance/clock-out", second.AddHours(18.5));

        using var window = Window(tray);
        // Selects the last-7-days preset by its key's index.
        window.Period.SelectedIndex = Array.IndexOf(RecordPeriod.Presets, "period.last7");
        await window.RefreshAsync();

        // One bar per day of the seven-day range; only the two worked days are nonzero, 7.5 h and
        // 10 h in seconds.
        Assert.Equal(7, window.Bars.Count);
        Assert.Equal(new[] { 7.5 * 3600, 10 * 3600 }, window.Bars.Where(b => b.AtWorkSec > 0).Select(b => (double)b.AtWorkSec));
        Assert.Equal(Strings.T("bars.each", 7, Strings.T("bars.unit.day")), window.BarsCaption.Text);
        Assert.Equal(2, window.ShownRows.Count);
        Assert.Equal("30 min late · left 60 min early", window.ShownRows[0][6]);
        Assert.Equal("", window.ShownRows[1][6]);
        // Column 0 starts with the date and then a part in parentheses; column 6 holds the notes.
        Assert.StartsWith(first.ToString("yyyy-MM-dd") + " (", window.ShownRows[0][0]);

        var folder = StoreTests.TempFolder();
        // Each file is read back by MiniExcel using the header row, and its Notes and In columns
        // must match the rows shown.
        foreach (var (file, csv) in new[] { ("record.xlsx", false), ("record.csv", true) })
        {
            window.Save(Path.Combine(folder, file), csv);
            var rows = MiniExcel.Query(Path.Combine(folder, file), useHeaderRow: true, excelType: csv ? ExcelType.CSV : ExcelType.XLSX)
                .Cast<IDictionary<string, object>>().ToList();
            // An empty note may read back as null, so null is compared as an empty string.
            Assert.Equal(window.ShownRows.Select(r => r[6]), rows.Select(r => r["Notes"]?.ToString() ?? ""));
            Assert.Equal(window.ShownRows.Select(r => r[1]), rows.Select(r => r["In"]?.ToString()));
        }
    }

    [Fact]
    public void Periods_start_weeks_on_monday_keep_whole_months_and_step_by_their_span()
    {
        // A Sunday maps to the Monday six days before it, and last week is the full
        // Monday-to-Sunday before that. Last month, taken from a month's final day, is the whole
        // previous month.
        var sunday = new DateTime(2026, 12, 20);
        Assert.Equal(new DateTime(2026, 12, 14), RecordPeriod.WeekStart(sunday));
        Assert.Equal((new DateTime(2026, 12, 7), new DateTime(2026, 12, 13)), RecordPeriod.Preset("period.lastWeek", sunday));
        Assert.Equal((new DateTime(2026, 2, 1), new DateTime(2026, 2, 28)), RecordPeriod.Preset("period.lastMonth", new DateTime(2026, 3, 31)));
        // Month and Year steps move to the adjacent whole month or year; Span moves a seven-day
        // range back by its own length.
        Assert.Equal((new DateTime(2026, 2, 1), new DateTime(2026, 2, 28)),
            RecordPeriod.Step(new DateTime(2026, 1, 1), new DateTime(2026, 1, 31), PeriodStep.Month, +1));
        Assert.Equal((new DateTime(2025, 1, 1), new DateTime(2025, 12, 31)),
            RecordPeriod.Step(new DateTime(2026, 1, 1), new DateTime(2026, 12, 31), PeriodStep.Year, -1));
        Assert.Equal((new DateTime(2026, 11, 24), new DateTime(2026, 11, 30)),
            RecordPeriod.Step(new DateTime(2026, 12, 1), new DateTime(2026, 12, 7), PeriodStep.Span, -1));
        // A three-month range is bucketed by week.
        Assert.Equal("week", RecordPeriod.AutoBucket(new DateTime(2026, 1, 1), new DateTime(2026, 3, 31)));
    }

    [Fact]
    public void Late_is_noted_on_a_days_first_session_and_early_leave_on_its_last_but_not_today()
    {
        Strings.Use("en");
        // Two sessions fall on an earlier day and one on the day passed as today. Late goes only
        // to a day's first session by clock-in, even though the rows are passed out of order, and
        // early leave only to its last. On the today day, early leave is not noted.
        var morning = new RecordRow("2026-12-10", "09:10", "12:00", 0, 0, 0, true, false);
        var afternoon = new RecordRow("2026-12-10", "13:00", "17:40", 0, 0, 0, true, false);
        var today = new RecordRow("2026-12-14", "09:05", "17:00", 0, 0, 0, true, false);
        var notes = new VerdictNotes([afternoon, morning, today], new Dictionary<string, DayVerdict>
        {
            ["2026-12-10"] = new("2026-12-10", 10, 20, false),
            ["2026-12-14"] = new("2026-12-14", 5, 60, false),
        }, "2026-12-14");

        Assert.Equal(new[] { "10 min late" }, notes.For(morning));
        Assert.Equal(new[] { "left 20 min early" }, notes.For(afternoon));
        Assert.Equal(new[] { "5 min late" }, notes.For(today));
    }
}
