namespace GALNONIX.TMPropagator.Controls.Filters
{
    /// <summary>
    /// A dialog that edits one packet filter for a scrolling table page. The table control sets
    /// ExistingFilterNames and IsEditing before Filter, shows the dialog and, on OK, takes Filter back.
    /// </summary>
    public interface IPacketFilterDialog
    {
        /// <summary>Names a new filter must not take (compared ignoring case).</summary>
        string[] ExistingFilterNames { get; set; }

        /// <summary>True while an existing filter is edited; its name cannot change then.</summary>
        bool IsEditing { get; set; }

        PacketFilter Filter { get; set; }
    }
}
