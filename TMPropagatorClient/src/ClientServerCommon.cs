namespace ClientServerCommon
{
    /// <summary>
    /// Placeholder: TextTileRow.cs imports this namespace but uses nothing from it.
    /// </summary>
    internal static class ClientServerCommonPlaceholder
    {
    }
}
