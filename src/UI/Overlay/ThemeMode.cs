namespace pdComp.UI.Overlay
{
    /// <summary>
    /// Overlay visual style.
    /// Win2k = Windows 2000 look; IosLight/IosDark = iOS flat look; *Dark variants are dark.
    /// </summary>
    internal enum ThemeMode
    {
        /// <summary>
        /// Explicit values keep saved theme numbers stable if members are reordered.
        /// </summary>
        Win2k = 0,
        Win2kDark = 1,
        IosLight = 2,
        IosDark = 3,
    }
}
