using System;
using System.Drawing;
using Rage;

namespace pdComp.UI.Overlay
{
    /// <summary>
    /// The look of the overlays: one palette, font pair and corner set for each
    /// <see cref="ThemeMode"/>. The overlays set <see cref="Mode"/> every frame (the car terminal a
    /// Win2k mode, the tablet an iOS mode, the config's DarkMode picking the dark one), and every
    /// member reads it at the time of the call, so pages never keep colours of their own.
    /// </summary>
    internal static class OverlayTheme
    {
        /// <summary>Layout numbers all over the pages are written for a 1920x1080 screen.</summary>
        private const float DesignWidth = 1920f;
        private const float DesignHeight = 1080f;
        /// <summary>Smallest font size SF hands out, so text stays legible in small windows.</summary>
        private const float MinFontSize = 9f;

        private static float _scale = 1f;
        private static int _scaleReadAt = int.MinValue;
        private static bool _scaleFailureLogged;

        public static ThemeMode Mode { get; set; } = ThemeMode.Win2k;

        public static bool IsDark => Mode == ThemeMode.Win2kDark || Mode == ThemeMode.IosDark;
        public static bool IsIos => Mode == ThemeMode.IosLight || Mode == ThemeMode.IosDark;
        public static bool IsWin2k => !IsIos;

        /// <summary>
        /// Scales a size in design pixels to the screen. The smaller of the two axis ratios is used,
        /// so a layout that fits 1920x1080 also fits narrower or shorter screens.
        /// </summary>
        public static float S(float designPixels) => designPixels * Scale;

        /// <summary>
        /// Scales a font size like <see cref="S"/>, but never below 9 px: lines can shrink with
        /// the screen, text that shrinks below that can no longer be read.
        /// </summary>
        public static float SF(float designSize) => Math.Max(MinFontSize, designSize * Scale);

        /// <summary>
        /// The resolution is read at most every half second: S is called thousands of times a frame
        /// and the resolution only changes when the player resizes the game.
        /// </summary>
        private static float Scale
        {
            get
            {
                int now = Environment.TickCount;
                if (unchecked(now - _scaleReadAt) > 500 || _scaleReadAt == int.MinValue)
                {
                    _scaleReadAt = now;
                    try
                    {
                        Size res = Game.Resolution;
                        if (res.Width > 0 && res.Height > 0)
                            _scale = Math.Min(res.Width / DesignWidth, res.Height / DesignHeight);
                    }
                    catch (Exception ex)
                    {
                        // Logged once: the read is retried twice a second and keeps the last scale.
                        if (!_scaleFailureLogged) Game.LogTrivial("[pdComp] overlay scale: " + ex.Message);
                        _scaleFailureLogged = true;
                    }
                }
                return _scale;
            }
        }

        // --- fonts and sizes ---------------------------------------------------

        /// <summary>Win2k used Tahoma for its controls; the tablet uses the closest Windows font to iOS.</summary>
        public static string FontUI => IsIos ? "Segoe UI" : "Tahoma";
        public static string FontTitle => IsIos ? "Segoe UI Semibold" : "Verdana";

        public static float SizeSmall => SF(14f);
        public static float SizeBody => SF(16f);
        public static float SizeSubheading => SF(20f);
        public static float SizeHeading => SF(26f);
        public static float SizeJumbo => SF(36f);

        /// <summary>Win2k has square corners everywhere; the iOS look rounds cards, fields and app tiles.</summary>
        public static float CornerCard => IsIos ? S(14f) : 0f;
        public static float CornerField => IsIos ? S(10f) : 0f;
        public static float CornerTile => IsIos ? S(28f) : 0f;

        // --- colours ------------------------------------------------------------
        // Each colour is given as Win2k, Win2kDark, IosLight, IosDark.

        public static Color ButtonFace => Pick(Rgb(212, 208, 200), Rgb(58, 60, 66), Rgb(229, 229, 234), Rgb(44, 44, 46));
        public static Color ButtonFaceHover => Pick(Rgb(228, 225, 218), Rgb(74, 77, 85), Rgb(209, 209, 214), Rgb(58, 58, 60));
        public static Color ButtonHighlight => Pick(Rgb(255, 255, 255), Rgb(100, 104, 112), Rgb(255, 255, 255), Rgb(72, 72, 74));
        public static Color ButtonShadow => Pick(Rgb(128, 128, 128), Rgb(30, 31, 35), Rgb(174, 174, 178), Rgb(28, 28, 30));
        public static Color ButtonDkShadow => Pick(Rgb(64, 64, 64), Rgb(15, 15, 18), Rgb(142, 142, 147), Rgb(10, 10, 12));
        /// <summary>Background of a window body, behind panes and sunken frames.</summary>
        public static Color WindowFace => Pick(Rgb(212, 208, 200), Rgb(48, 50, 56), Rgb(242, 242, 247), Rgb(18, 18, 20));
        /// <summary>Text on window chrome (menus, toolbars, status bars, captions).</summary>
        public static Color ChromeText => Pick(Rgb(0, 0, 0), Rgb(225, 225, 225), Rgb(0, 0, 0), Rgb(235, 235, 245));
        public static Color TitleBarActive => Pick(Rgb(10, 36, 106), Rgb(38, 79, 150), Rgb(0, 122, 255), Rgb(10, 132, 255));
        public static Color ToolbarCoverHover => Pick(Rgb(228, 225, 218), Rgb(74, 77, 85), Rgb(209, 209, 214), Rgb(58, 58, 60));

        public static Color TextPrimary => Pick(Rgb(0, 0, 0), Rgb(230, 230, 230), Rgb(0, 0, 0), Rgb(255, 255, 255));
        public static Color TextSecondary => Pick(Rgb(64, 64, 64), Rgb(180, 184, 190), Rgb(60, 60, 67), Rgb(174, 174, 178));
        public static Color TextMuted => Pick(Rgb(128, 128, 128), Rgb(130, 135, 142), Rgb(142, 142, 147), Rgb(118, 118, 124));
        /// <summary>Text drawn on an accent fill (title bars, selected rows, coloured buttons).</summary>
        public static Color TextOnAccent => Color.White;

        public static Color FieldBg => Pick(Rgb(255, 255, 255), Rgb(30, 32, 36), Rgb(255, 255, 255), Rgb(28, 28, 30));
        public static Color FieldBgHover => Pick(Rgb(240, 244, 250), Rgb(40, 44, 52), Rgb(235, 240, 250), Rgb(44, 44, 46));
        public static Color CardBg => Pick(Rgb(255, 255, 255), Rgb(38, 40, 46), Rgb(255, 255, 255), Rgb(28, 28, 30));
        public static Color CardBgHover => Pick(Rgb(220, 230, 245), Rgb(52, 60, 78), Rgb(229, 236, 248), Rgb(44, 44, 50));
        public static Color PanelBg => Pick(Rgb(236, 233, 226), Rgb(44, 46, 52), Rgb(214, 218, 228), Rgb(36, 36, 40));
        public static Color HeaderBg => Pick(Rgb(230, 227, 220), Rgb(44, 48, 58), Rgb(242, 242, 247), Rgb(36, 36, 38));
        public static Color SidebarItemHover => Pick(Rgb(214, 226, 244), Rgb(56, 66, 90), Rgb(229, 236, 248), Rgb(48, 52, 64));
        public static Color SelectionSoftBg => Pick(Rgb(200, 214, 238), Rgb(40, 60, 100), Rgb(214, 230, 255), Rgb(20, 50, 90));
        public static Color DividerLine => Pick(Rgb(200, 196, 188), Rgb(70, 72, 80), Rgb(198, 198, 200), Rgb(56, 56, 58));
        public static Color HistoryRowDivider => Pick(Rgb(220, 216, 208), Rgb(60, 62, 70), Rgb(229, 229, 234), Rgb(44, 44, 46));
        public static Color RowEven => Pick(Rgb(255, 255, 255), Rgb(30, 32, 36), Rgb(255, 255, 255), Rgb(28, 28, 30));
        public static Color RowOdd => Pick(Rgb(242, 240, 236), Rgb(36, 38, 44), Rgb(248, 248, 250), Rgb(34, 34, 36));
        public static Color TableHeaderBg => Pick(Rgb(10, 36, 106), Rgb(38, 79, 150), Rgb(0, 122, 255), Rgb(10, 132, 255));
        public static Color HeaderDivider => Pick(Rgb(90, 110, 160), Rgb(90, 120, 180), Rgb(120, 180, 255), Rgb(100, 170, 255));
        public static Color ScrollbarThumb => Pick(Color.FromArgb(160, 128, 128, 128), Color.FromArgb(160, 150, 150, 160),
            Color.FromArgb(120, 60, 60, 67), Color.FromArgb(120, 200, 200, 205));
        /// <summary>Veil over the licence card art so the printed fields stay readable.</summary>
        public static Color LicenseCardVeil => Pick(Color.FromArgb(170, 255, 255, 255), Color.FromArgb(170, 20, 22, 26),
            Color.FromArgb(150, 255, 255, 255), Color.FromArgb(160, 0, 0, 0));

        public static Color AccentBlue => Pick(Rgb(10, 36, 106), Rgb(70, 130, 220), Rgb(0, 122, 255), Rgb(10, 132, 255));
        /// <summary>Accent for headings and highlighted values; readable on the field and card colours.</summary>
        public static Color AccentLight => Pick(Rgb(0, 60, 140), Rgb(130, 180, 250), Rgb(0, 100, 220), Rgb(100, 170, 255));
        public static Color AccentGold => Pick(Rgb(160, 120, 0), Rgb(230, 190, 80), Rgb(191, 140, 0), Rgb(255, 204, 0));
        /// <summary>Status colours are used as text too, so the light modes take darker shades.</summary>
        public static Color Danger => Pick(Rgb(180, 0, 0), Rgb(240, 90, 80), Rgb(215, 40, 40), Rgb(255, 69, 58));
        public static Color Success => Pick(Rgb(0, 128, 0), Rgb(90, 200, 110), Rgb(36, 150, 66), Rgb(48, 209, 88));
        public static Color Warning => Pick(Rgb(190, 110, 0), Rgb(240, 170, 60), Rgb(200, 120, 0), Rgb(255, 159, 10));

        // The iOS colours follow light and dark only, so a Win2k page that borrows one still matches.
        public static Color IosBackground => IosPick(Rgb(242, 242, 247), Rgb(18, 18, 20));
        public static Color IosCard => IosPick(Rgb(255, 255, 255), Rgb(28, 28, 30));
        public static Color IosCardBorder => IosPick(Color.FromArgb(40, 60, 60, 67), Color.FromArgb(40, 255, 255, 255));
        public static Color IosSeparator => IosPick(Rgb(198, 198, 200), Rgb(56, 56, 58));
        public static Color IosSystemBlue => IosPick(Rgb(0, 122, 255), Rgb(10, 132, 255));
        public static Color IosSystemGreen => IosPick(Rgb(52, 199, 89), Rgb(48, 209, 88));
        public static Color IosSystemIndigo => IosPick(Rgb(88, 86, 214), Rgb(94, 92, 230));
        public static Color IosSystemOrange => IosPick(Rgb(255, 149, 0), Rgb(255, 159, 10));
        public static Color IosSystemPink => IosPick(Rgb(255, 45, 85), Rgb(255, 55, 95));
        public static Color IosSystemPurple => IosPick(Rgb(175, 82, 222), Rgb(191, 90, 242));
        public static Color IosSystemRed => IosPick(Rgb(255, 59, 48), Rgb(255, 69, 58));
        public static Color IosSystemTeal => IosPick(Rgb(48, 176, 199), Rgb(64, 200, 224));

        private static Color Pick(Color win2k, Color win2kDark, Color iosLight, Color iosDark)
        {
            switch (Mode)
            {
                case ThemeMode.Win2kDark: return win2kDark;
                case ThemeMode.IosLight: return iosLight;
                case ThemeMode.IosDark: return iosDark;
                default: return win2k;
            }
        }

        private static Color IosPick(Color light, Color dark) => IsDark ? dark : light;

        private static Color Rgb(int r, int g, int b) => Color.FromArgb(255, r, g, b);
    }
}
