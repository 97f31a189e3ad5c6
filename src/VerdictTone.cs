namespace CyleNo.Tray;

/// <summary>
/// How the month rail paints a day's verdict dot — one meaning per tone.
/// </summary>
public enum VerdictTone
{
    /// <summary>Silent.</summary>
    Hidden,

    /// <summary>Signal without alarm.</summary>
    Muted,

    /// <summary>The good flag.</summary>
    Positive,

    /// <summary>A breach.</summary>
    Warning
}
