namespace pdComp.UI.Overlay
{
    /// <summary>Toolbar action icons.</summary>
    internal enum ToolbarIcon
    {
        /// <summary>
        /// None is the default value, used when no icon is set.
        /// </summary>
        None,
        New,
        Open,
        Save,
        Print,
        Refresh,
        Find,
        Delete,
        Filter,
        Edit,
        Add,
        Cancel,
        Properties,
        Lock,
        BoloFlag,
        Gavel,
        Document,
        Trash,
        Eye,
        Phone,
        Help,
        /// <summary>Returns from a sub-view (charge catalog) to the form it was opened from.</summary>
        Back,
    }
}
