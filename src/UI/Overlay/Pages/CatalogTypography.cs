/*
 * Turns the configured catalog font scale into font sizes and layout offsets for catalog pages.
 * From clamps the setting to the configuration's minimum and maximum and uses the default when
 * config is null. Most properties add a fixed base to a part that grows with the scale, then pass
 * through OverlayTheme scaling; Gap stays fixed.
 */
namespace pdComp.UI.Overlay.Pages
{
    internal sealed class CatalogTypography
    {
        private readonly float _scale;

        private CatalogTypography(float scale)
        {
            _scale = scale;
        }

        public static CatalogTypography From(Config.PluginConfig config)
        {
            double scale = Clamp(config?.CatalogFontScale ?? Config.PluginConfig.DefaultCatalogFontScale, Config.PluginConfig.MinCatalogFontScale, Config.PluginConfig.MaxCatalogFontScale);
            return new CatalogTypography((float)scale);
        }

        /// <summary>
        /// Font sizes go through SF and layout distances through S. At scale 1 a row is 62 units
        /// tall and the note line sits 42 units down.
        /// </summary>
        public float HeaderSize { get { return OverlayTheme.SF(20f * _scale); } }
        public float BodySize { get { return OverlayTheme.SF(16f * _scale); } }
        public float SmallSize { get { return OverlayTheme.SF(13f * _scale); } }
        public float HeaderHeight { get { return OverlayTheme.S(18f + (18f * _scale)); } }
        public float RowHeight { get { return OverlayTheme.S(32f + (30f * _scale)); } }
        public float Gap { get { return OverlayTheme.S(4f); } }
        public float HeaderTextY { get { return OverlayTheme.S(4f + (2f * _scale)); } }
        public float CodeY { get { return OverlayTheme.S(4f + (2f * _scale)); } }
        public float BodyY { get { return OverlayTheme.S(12f + (10f * _scale)); } }
        public float NoteY { get { return OverlayTheme.S(24f + (18f * _scale)); } }

        /// <summary>
        /// Both bounds are inclusive.
        /// </summary>
        private static double Clamp(double value, double min, double max)
        {
            if (value < min)
            {
                return min;
            }

            if (value > max)
            {
                return max;
            }

            return value;
        }
    }
}
