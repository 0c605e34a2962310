using System.Drawing;

namespace pdComp.UI.Overlay
{
    /// <summary>
    /// One toolbar button, or a separator when <see cref="Separator"/> is set.
    /// </summary>
    internal struct ToolbarButton
    {
        public string Label;
        public ToolbarIcon Icon;
        public bool Enabled;
        public bool Separator;

        /// <summary>
        /// Separators are disabled and have no label or icon.
        /// </summary>
        public static ToolbarButton Sep => new ToolbarButton { Separator = true, Enabled = false };

        /// <summary>
        /// Buttons are enabled unless the caller says otherwise.
        /// </summary>
        public static ToolbarButton Of(string label, ToolbarIcon icon, bool enabled = true) =>
            new ToolbarButton { Label = label, Icon = icon, Enabled = enabled };
    }
}
