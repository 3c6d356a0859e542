namespace GALNONIX.Ccsds.Ccsds
{
    /// <summary>
    /// Placeholder: EventsPage.cs imports this namespace but uses nothing from it.
    /// </summary>
    internal static class CcsdsPlaceholder
    {
    }
}
