namespace CyleNo.Tray;

/// <summary>
/// The work record's period: the period.* presets, stepping a period by a <see cref="PeriodStep"/>,
/// and the grouping that "auto" picks for a period's length. Weeks start on Monday.
/// </summary>
public static class RecordPeriod
{
    public static readonly string[] Presets =
        ["period.today", "period.yesterday", "period.thisWeek", "period.lastWeek", "period.last7", "period.thisMonth", "period.lastMonth", "period.thisYear"];

    public static readonly string[] Buckets = ["auto", "day", "week", "month", "year"];

    public static DateTime WeekStart(DateTime day) => day.Date.AddDays(-(((int)day.DayOfWeek + 6) % 7));

    public static (DateTime From, DateTime To) Preset(string key, DateTime today)
    {
        today = today.Date;
        var month = new DateTime(today.Year, today.Month, 1);
        return key switch
        {
            "period.yesterday" => (today.AddDays(-1), today.AddDays(-1)),
            "period.thisWeek" => (WeekStart(today), WeekStart(today).AddDays(6)),
            "period.lastWeek" => (WeekStart(today).AddDays(-7), WeekStart(today).AddDays(-1)),
            "period.last7" => (today.AddDays(-6), today),
            "period.thisMonth" => (month, month.AddMonths(1).AddDays(-1)),
            "period.lastMonth" => (month.AddMonths(-1), month.AddDays(-1)),
            "period.thisYear" => (new DateTime(today.Year, 1, 1), new DateTime(today.Year, 12, 31)),
            _ => (today, today),
        };
    }

    /// <summary>The step a preset moves by.</summary>
    public static PeriodStep StepFor(string key) => key switch
    {
        "period.today" or "period.yesterday" => PeriodStep.Day,
        "period.thisWeek" or "period.lastWeek" => PeriodStep.Week,
        "period.thisMonth" or "period.lastMonth" => PeriodStep.Month,
        "period.thisYear" => PeriodStep.Year,
        _ => PeriodStep.Span,
    };

    /// <summary>
    /// Moves the period one step back (-1) or forward (+1). A period that covers whole months keeps
    /// covering whole months, so March steps to the whole of April; Span moves by the period's own length.
    /// </summary>
    public static (DateTime From, DateTime To) Step(DateTime from, DateTime to, PeriodStep step, int direction)
    {
        switch (step)
        {
            case PeriodStep.Day:
                return (from.AddDays(direction), to.AddDays(direction));
            case PeriodStep.Week:
                return (from.AddDays(7 * direction), to.AddDays(7 * direction));
            case PeriodStep.Month:
            case PeriodStep.Year:
                var months = step == PeriodStep.Month ? direction : 12 * direction;
                var wholeMonths = from.Day == 1 && to.AddDays(1).Day == 1;
                return wholeMonths
                    ? (from.AddMonths(months), to.AddDays(1).AddMonths(months).AddDays(-1))
                    : (from.AddMonths(months), to.AddMonths(months));
            default:
                var length = (to - from).Days + 1;
                return (from.AddDays(length * direction), to.AddDays(length * direction));
        }
    }

    /// <summary>The grouping "auto" gives: days up to a month, weeks up to half a year, then months, then years.</summary>
    public static string AutoBucket(DateTime from, DateTime to) => ((to - from).Days + 1) switch
    {
        <= 31 => "day",
        <= 183 => "week",
        <= 731 => "month",
        _ => "year",
    };
}
