namespace CyleNo.Tray;

/// <summary>One step of the history period selector: day/week/month/year, then the span between two days.</summary>
public enum PeriodStep
{
    /// <summary>
    /// Order matches the selector, narrowest to widest, before Span.
    /// </summary>
    Day,
    Week,
    Month,
    Year,
    /// <summary>The difference between two calendar days.</summary>
    Span
}
