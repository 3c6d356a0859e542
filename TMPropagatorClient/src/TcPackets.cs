namespace GALNONIX.TMPropagator.TcPackets
{
    /// <summary>
    /// Placeholder: ORSFDataSource.cs imports this namespace but uses nothing from it.
    /// </summary>
    internal static class TcPacketsPlaceholder
    {
    }
}
