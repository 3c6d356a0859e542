namespace GALNONIX.TMPropagator
{
    /// <summary>
    /// Style a sample status maps to (ORSFProject.GetStyleID). The value is the style id that the
    /// data source document's &lt;Style id="..."&gt; elements use.
    /// </summary>
    public enum StatusStyle
    {
        Nominal = 0,
        Stale = 1,
        Questionable = 2,
        HighAlarm = 3,
        LowAlarm = 4,
        HighWarning = 5,
        LowWarning = 6,
        HighDelta = 7,
        LowDelta = 8,
        AccessDenied = 9,
        NotLoggedIn = 10,
        ParamCountExceeded = 11,
        Scc = 12,
        Violation = 13,
        Unexpected = 14
    }
}
