namespace pdComp.UI.Overlay
{
    /// <summary>
    /// One reading of the speed radar as the head unit shows it. The scanner builds a fresh
    /// instance per sweep and hands it over whole, so the render handler never sees a reading
    /// that is half front sweep and half rear sweep. Speeds are already in the configured unit.
    /// </summary>
    internal sealed class RadarDisplayState
    {
        public bool Visible;
        /// <summary>Null when the front antenna has no target this sweep.</summary>
        public int? FrontSpeed;
        /// <summary>Null when the rear antenna has no target this sweep.</summary>
        public int? RearSpeed;
        public int SpeedLimit;
        public int PatrolSpeed;
        public bool FrontAlert;
        public bool RearAlert;
    }
}
