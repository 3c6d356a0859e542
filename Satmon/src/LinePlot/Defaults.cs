using System;

namespace GALNONIX.LinePlot
{
    /// <summary>
    /// Settings shared by all line plots.
    /// </summary>
    public static class Defaults
    {
        /// <summary>The widest time window a line plot shows; the selected entity sets it.</summary>
        public static TimeSpan MaxTimeDelta { get; set; } = TimeSpan.FromHours(24);
    }
}
