/*
 * Draws a full-screen tablet in place of the game's computer and routes mouse input to a set of
 * pages shown inside it. Two paths run side by side. A GameFiber loop started by Open calls
 * TickOnce to read input, hit-test and tick the active page. The RawFrameRender handler, hooked in
 * the constructor, paints the frame, wallpaper, home grid or active page, and cursor. Both paths
 * rebuild the same layout from the game resolution each time. The back button and home-indicator
 * hit rects are written only while drawing and read while ticking, so a click is tested against
 * the last rendered frame.
 */
using pdComp.UI.Input;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Rage;
using Graphics = Rage.Graphics;
using SysPath = System.IO.Path;
using SysTimeSpan = System.TimeSpan;

namespace pdComp.UI.Overlay
{
    /// <summary>
    /// Full-screen replacement for the native LSPDFR computer, drawn over the game
    /// inside the device frame <c>assets/tablet.png</c>:
    /// <list type="bullet">
    ///   <item>The tablet image is used exactly as supplied; the app grid starts inside
    ///   the image screen area.</item>
    ///   <item>A status bar (time / battery / wifi), then either an iOS-style 4-up app grid
    ///   (PED LOOKUP, VEHICLE LOOKUP, NEW CITATION, NEW ARREST, COURT DOCKET, REPORTS,
    ///   CALLOUTS, HISTORY, SETTINGS) or the active tool's page plus a back button.</item>
    ///   <item>A home indicator pill at the bottom.</item>
    /// </list>
    /// Renders under <see cref="Rage.Game.RawFrameRender"/> via a thin <c>GameFiber</c> tick.
    /// While open the game can be paused and the HUD and radar hidden, depending on config.
    /// </summary>
    internal class TabletOverlay
    {
        /// <summary>
        /// Relative folder under the game directory; the tablet and cursor image files are combined
        /// onto it in the constructor.
        /// </summary>
        private const string AssetRoot = "Plugins/LSPDFR/pdComp/assets";
        private const string TabletPath = "tablet.png";

        /// <summary>Native pixel size of <c>assets/tablet.png</c>; layout uses the live
        /// decoded size and falls back to these values.</summary>
        private const float TabletDesignWidth = 3840f;
        private const float TabletDesignHeight = 2160f;

        /// <summary>
        /// Position and size of the screen area inside the tablet image, stored as fractions of the
        /// design size so they scale with any drawn size. At the design size of 3840x2160 the
        /// screen starts 841 px in and 314 px down and is 2144 by 1451 px.
        /// </summary>
        private const float ScreenXRatio = 841f / TabletDesignWidth;
        private const float ScreenYRatio = 314f / TabletDesignHeight;
        private const float ScreenWidthRatio = 2144f / TabletDesignWidth;
        private const float ScreenHeightRatio = 1451f / TabletDesignHeight;
        /// <summary>
        /// Extra scaled pixels the wallpaper is painted past each screen edge so no gap shows under
        /// the bezel; the right bleed also insets the drop shadow in DrawTabletBackdrop.
        /// </summary>
        private const float ScreenBleedLeftPx = 4f;
        private const float ScreenBleedTopPx = 4f;
        private const float ScreenBleedRightPx = 14f;
        private const float ScreenBleedBottomPx = 4f;
        /// <summary>
        /// Fraction of each mugshot slot's height left unpainted by the wallpaper; at 1 the whole
        /// slot is cut out.
        /// </summary>
        private const float MugshotCutoutHeightRatio = 1f;
        /// <summary>
        /// Unscaled cursor height passed to the sprite and silhouette holes; LayoutTiles also uses
        /// it as the side margin of the app grid.
        /// </summary>
        private const float CursorTextureHeight = 28f;

        /// <summary>How much of the screen the tablet should occupy, leaving a little room
        /// around it.</summary>
        private const float TabletWidthRatio = 0.965f;
        private const float TabletHeightRatio = 0.96f;

        /// <summary>
        /// Tablet frame texture and its decoded pixel size; the size stays empty when the image
        /// metadata could not be read, and TabletAspect then falls back to the design size.
        /// </summary>
        private readonly Texture _tablet;
        private readonly Size _tabletSize;
        private readonly Texture _logo;
        private readonly Size _logoSize;
        private readonly CursorSprite _cursor;
        private readonly Config.PluginConfig _config;
        /// <summary>
        /// Part of the logo texture actually drawn; the whole texture unless a logo path is given,
        /// in which case the visible area is detected from the image.
        /// </summary>
        private readonly RectangleF _logoSource = TextureLayout.FullSource;
        private readonly List<IOverlayPage> _pages;
        private readonly MugshotSlots _mugshotSlots;
        /// <summary>
        /// True between Open and Close; it keeps the tick loop running and lets OnFrame draw.
        /// </summary>
        private bool _open;
        /// <summary>
        /// Tick fiber; set when Open starts it and cleared by Loop itself once _open turns false,
        /// so a later Open starts a fresh fiber.
        /// </summary>
        private Rage.GameFiber _fiber;
        private readonly OverlayInput _input = new OverlayInput();
        private readonly List<AppTile> _tiles = new List<AppTile>();
        private int _activeIndex = -1;  // -1 = home screen
        /// <summary>
        /// Back-button and home-pill hit rects, written by DrawActivePage and DrawHomeIndicator
        /// during rendering and read by HandlePointerDown. They stay empty until those parts have
        /// been drawn once.
        /// </summary>
        private RectangleF _backHit;
        private RectangleF _homeIndicatorHit;
        /// <summary>
        /// Press-and-drag state for the active page. A press inside the page captures the pointer,
        /// movement past a threshold turns it into a drag that scrolls, and release without a drag
        /// becomes a click. _pageDragRemainder carries sub-row drag distance between frames.
        /// </summary>
        private bool _pagePointerCaptured;
        private bool _pagePointerDragging;
        private PointF _pagePointerStart;
        private PointF _pagePointerLast;
        private float _pageDragRemainder;

        /// <summary>
        /// Copies the pages into a list, so a null sequence gives an empty overlay that Open
        /// refuses to show. It then loads the frame and cursor assets, loads the optional logo,
        /// builds one tile per page and hooks the render event. The render hook is attached here,
        /// not in Open, so OnFrame runs every frame and exits early while closed. A logo that fails
        /// to load is logged and leaves _logo null, which makes DrawHome show a text title instead.
        /// </summary>
        public TabletOverlay(IEnumerable<IOverlayPage> pages, string logoPath, MugshotSlots mugshotSlots, Config.PluginConfig config)
        {
            _config = config;
            _pages = pages?.ToList() ?? new List<IOverlayPage>();
            _mugshotSlots = mugshotSlots;
            _tablet = LoadTexture(SysPath.Combine(AssetRoot, TabletPath), out _tabletSize);
            _cursor = CursorSprite.Load(SysPath.Combine(AssetRoot, "cursor.png"), "Tablet cursor");

            if (!string.IsNullOrEmpty(logoPath))
            {
                // The visible source rect and the logo size are read before the texture is
                // created, so they are set even if texture creation throws.
                _logoSource = TextureLayout.DetectVisibleSourceRect(logoPath, out _logoSize, "Tablet logo");
                // CreateTextureFromFile tolerates arbitrary dimensions, no power-of-two needed.
                try { _logo = Game.CreateTextureFromFile(logoPath); }
                catch (Exception ex) { Game.LogTrivial("[pdComp] Tablet logo load failed (" + logoPath + "): " + ex.Message); }
            }

            // One icon tile per page, in config order. Tile labels stay consistent even if
            // a page never receives focus.
            for (int i = 0; i < _pages.Count; i++)
            {
                // Each tile keeps its page index, so a tile click maps straight back to _pages;
                // label, glyph and tint all come from the page's NavLabel through the three lookup
                // switches.
                _tiles.Add(new AppTile
                {
                    PageIndex = i,
                    Label = ShortLabel(_pages[i].NavLabel),
                    Glyph = ResolveTileGlyph(_pages[i].NavLabel),
                    Tint = ResolveTileTint(_pages[i].NavLabel)
                });
            }

            // Unhooked only in Shutdown; without that call the handler stays attached for as long
            // as the event lives.
            Game.RawFrameRender += OnFrame;
        }

        public bool IsOpen => _open;

        /// <summary>
        /// Does nothing when already open or when there are no pages. It clears stale input and
        /// drag state before setting _open, so the first tick does not act on a leftover press. The
        /// fiber is started only when none is running; a loop still alive from an earlier open
        /// keeps serving.
        /// </summary>
        public void Open()
        {
            if (_open || _pages.Count == 0) return;
            _input.Reset();
            ClearPagePointerCapture();
            _open = true;
            // Pausing happens only when a config exists and asks for it, while HUD hiding defaults
            // to on when the config is null, matching ShouldHideHudAndRadar.
            InputLock.BeginPause(_config != null && _config.PauseGameWhileComputerOpen, ShouldHideHudAndRadar());
            if (_fiber == null) _fiber = GameFiber.StartNew(Loop);
        }

        /// <summary>
        /// Leaves _activeIndex untouched, so reopening returns to the same page. The pause flag
        /// given to EndPause is computed the same way as in Open so the two calls pair up. Clearing
        /// the mugshot slots drops any cutouts left by the page.
        /// </summary>
        public void Close()
        {
            if (!_open) return;
            _open = false;
            ClearPagePointerCapture();
            InputLock.EndPause(_config != null && _config.PauseGameWhileComputerOpen);
            _mugshotSlots?.Clear();
        }

        /// <summary>Full teardown — unhooks render, closes.</summary>
        public void Shutdown()
        {
            Game.RawFrameRender -= OnFrame;
            Close();
            if (_activeIndex >= 0 && _activeIndex < _pages.Count) SafeOnLeave(_pages[_activeIndex]);
            _activeIndex = -1;
            _mugshotSlots?.Clear();
        }

        /// <summary>
        /// Yields before each tick so the first tick runs on the next game frame. Exceptions are
        /// logged per tick and the loop keeps going, so one failing tick does not stop the tablet.
        /// The loop ends on the first pass after Close sets _open to false.
        /// </summary>
        private void Loop()
        {
            while (_open)
            {
                GameFiber.Yield();
                try { TickOnce(); }
                catch (Exception ex) { Game.LogTrivial("[pdComp] tablet tick: " + ex.Message); }
            }
            _fiber = null;
        }

        /// <summary>
        /// Order matters. The theme and clock update even while the native keyboard is up, but
        /// input and the page tick are skipped then. Layout and tile bounds are rebuilt before
        /// hit-testing so clicks match the current resolution. While a text prompt owns input, the
        /// pointer is ignored but the active page still ticks.
        /// </summary>
        private void TickOnce()
        {
            OverlayTheme.Mode = _config != null && _config.DarkMode ? ThemeMode.IosDark : ThemeMode.IosLight;
            ClockService.Tick(_config);
            if (TextInputPrompt.IsNativeInputActive) return;

            // The HUD cursor is suppressed by the same setting that hides HUD and radar.
            _input.Tick(suppressHudCursor: ShouldHideHudAndRadar());
            TabletLayout layout = ComputeLayout();
            LayoutTiles(layout);

            // Don't process the cursor/click against the underlying page while the keyboard
            // is up — the prompt owns input until the user submits or cancels.
            if (!TextInputPrompt.IsActive)
            {
                // A fresh press and a held button are exclusive in one tick: the press starts
                // capture or acts on the home screen, and later ticks with the button held feed
                // the drag.
                if (_input.LeftClicked)
                {
                    HandlePointerDown(layout, _input.Cursor);
                }
                else if (_input.LeftDown)
                {
                    ContinuePagePointerDrag(_input.Cursor);
                }

                // Release is checked separately from press, so a press and release in the same
                // tick still reach CompletePagePointerAction.
                if (_input.LeftReleased)
                {
                    CompletePagePointerAction(_input.Cursor);
                }

                // Wheel scroll goes to the active page only; on the home screen it is dropped.
                if (_input.ScrollDelta != 0 && _activeIndex >= 0)
                    SafeScroll(_pages[_activeIndex], _input.ScrollDelta);
            }

            if (_activeIndex >= 0) SafeTick(_pages[_activeIndex]);
        }

        private bool ShouldHideHudAndRadar()
        {
            // A missing config counts as hide, so HUD and radar are hidden unless a config
            // explicitly turns it off.
            return _config == null || _config.HideHudAndRadarWhileComputerOpen;
        }

        /// <summary>
        /// Presses outside the drawn screen area are ignored. On the home screen a tile opens at
        /// once on press, and a press on no tile does nothing. On a page, the back button and home
        /// pill go home at once; any other press only starts capture, and the page sees a click on
        /// release. For example, pressing at a point inside the third tile opens page 2 right away.
        /// </summary>
        private void HandlePointerDown(TabletLayout layout, PointF cursor)
        {
            if (!layout.Screen.Contains(cursor)) return;

            if (_activeIndex < 0)
            {
                foreach (AppTile tile in _tiles)
                {
                    if (tile.Bounds.Contains(cursor))
                    {
                        OpenPage(tile.PageIndex);
                        return;
                    }
                }
                return;
            }

            // Active page: back button and home-indicator pill return home. Content
            // headers, breadcrumbs, tabs, and back controls are pages' own responsibility.
            if (_backHit.Contains(cursor) || _homeIndicatorHit.Contains(cursor))
            {
                GoHome();
                return;
            }

            _pagePointerCaptured = true;
            _pagePointerDragging = false;
            _pagePointerStart = cursor;
            _pagePointerLast = cursor;
            _pageDragRemainder = 0f;
        }

        /// <summary>
        /// Movement under the threshold is ignored until the pointer first leaves that radius;
        /// after that every move scrolls. Example with a threshold of 8: offsets of 5 and 5 give
        /// 50, below 64, so no drag yet. Scrolling uses the change since the last move, not since
        /// the press, so the distance crossed before the threshold is not scrolled.
        /// </summary>
        private void ContinuePagePointerDrag(PointF cursor)
        {
            if (!_pagePointerCaptured || _activeIndex < 0) return;

            float dx = cursor.X - _pagePointerStart.X;
            float dy = cursor.Y - _pagePointerStart.Y;
            float threshold = OverlayTheme.S(8f);
            if (!_pagePointerDragging && (dx * dx + dy * dy) < threshold * threshold) return;

            _pagePointerDragging = true;
            ScrollActivePageByDrag(cursor.Y - _pagePointerLast.Y);
            _pagePointerLast = cursor;
        }

        /// <summary>
        /// A release after a drag only ends the capture. A release without a drag plays the click
        /// sound and passes the release position to the page. Capture is cleared before the page
        /// runs, so whatever the page does cannot see a half-cleared drag state.
        /// </summary>
        private void CompletePagePointerAction(PointF cursor)
        {
            if (!_pagePointerCaptured) return;

            bool shouldClick = !_pagePointerDragging && _activeIndex >= 0;
            ClearPagePointerCapture();
            if (shouldClick)
            {
                Audio.SoundService.Play(Audio.PdSound.ButtonClick);
                SafeClick(_pages[_activeIndex], cursor);
                // Keeps the input layer from reporting another click until the button has been
                // released.
                _input.SuppressClickUntilReleased();
            }
        }

        /// <summary>
        /// Converts pixel drag into whole scroll lines and keeps the fraction for later. With a row
        /// height of 10, drags of 6 then 7 give a remainder of 13, one line is sent and 3 is kept.
        /// A drag of -25 sends -2 lines, since the cast truncates toward zero, and keeps -5. The
        /// row height never drops below 8 pixels whatever the UI scale.
        /// </summary>
        private void ScrollActivePageByDrag(float deltaY)
        {
            if (_activeIndex < 0 || Math.Abs(deltaY) < 0.01f) return;

            float rowHeight = Math.Max(OverlayTheme.S(10f), 8f);
            _pageDragRemainder += deltaY;
            int lines = (int)(_pageDragRemainder / rowHeight);
            if (lines == 0) return;

            _pageDragRemainder -= lines * rowHeight;
            SafeScroll(_pages[_activeIndex], lines);
        }

        /// <summary>
        /// Called on open, close, page change and release so no drag survives into a different page
        /// or session.
        /// </summary>
        private void ClearPagePointerCapture()
        {
            _pagePointerCaptured = false;
            _pagePointerDragging = false;
            _pagePointerStart = PointF.Empty;
            _pagePointerLast = PointF.Empty;
            _pageDragRemainder = 0f;
        }

        /// <summary>
        /// Out-of-range indices and re-opening the current page are no-ops, so OnEnter runs once
        /// per visit. The old page gets OnLeave before the index changes, and the new one gets
        /// OnEnter after.
        /// </summary>
        private void OpenPage(int index)
        {
            if (index < 0 || index >= _pages.Count) return;
            if (_activeIndex == index) return;
            if (_activeIndex >= 0) SafeOnLeave(_pages[_activeIndex]);
            _activeIndex = index;
            ClearPagePointerCapture();
            SafeOnEnter(_pages[_activeIndex]);
            Audio.SoundService.Play(Audio.PdSound.WindowOpen);
        }

        /// <summary>
        /// Clears capture before the page leaves, so a pending release cannot click a page that is
        /// no longer active. Mugshot slots are cleared so cutouts from the page do not remain in
        /// the home wallpaper.
        /// </summary>
        private void GoHome()
        {
            ClearPagePointerCapture();
            if (_activeIndex >= 0) SafeOnLeave(_pages[_activeIndex]);
            _activeIndex = -1;
            Audio.SoundService.Play(Audio.PdSound.WindowClose);
            _mugshotSlots?.Clear();
        }

        // --- layout ---------------------------------------------------------

        private TabletLayout ComputeLayout()
        {
            // Fits the tablet to 96.5% of the screen width unless that makes it taller than 96% of
            // the height, then fits height instead, keeping the image aspect. At 1920x1080 with a
            // 3840x2160 image: width 1852.8 gives height 1042.2, above the 1036.8 cap, so the
            // tablet is 1843.2 by 1036.8 at 38.4, 21.6. The screen is then 1029.12 by 696.48 at
            // 442.08, 172.32.
            Size res = Game.Resolution;
            float aspect = TabletAspect();

            float width = res.Width * TabletWidthRatio;
            float height = width / aspect;
            float maxHeight = res.Height * TabletHeightRatio;
            if (height > maxHeight) { height = maxHeight; width = height * aspect; }

            var tablet = new RectangleF(
                (res.Width - width) / 2f,
                (res.Height - height) / 2f,
                width,
                height);

            var screen = new RectangleF(
                tablet.X + tablet.Width * ScreenXRatio,
                tablet.Y + tablet.Height * ScreenYRatio,
                tablet.Width * ScreenWidthRatio,
                tablet.Height * ScreenHeightRatio);

            // Status bar along the top edge of the screen, home indicator along the bottom,
            // content in between.
            float statusH = Math.Max(OverlayTheme.S(30f), screen.Height * 0.068f);
            // The status bar and home strip each have a scaled minimum height and grow with the
            // screen; content gets whatever lies between them.
            float homeIndH = Math.Max(OverlayTheme.S(22f), screen.Height * 0.045f);

            var status = new RectangleF(screen.X, screen.Y, screen.Width, statusH);
            var homeInd = new RectangleF(screen.X, screen.Bottom - homeIndH, screen.Width, homeIndH);
            var content = new RectangleF(screen.X, status.Bottom, screen.Width, homeInd.Y - status.Bottom);

            return new TabletLayout
            {
                Full = new RectangleF(0, 0, res.Width, res.Height),
                Tablet = tablet,
                Screen = screen,
                Status = status,
                Content = content,
                HomeIndicator = homeInd
            };
        }

        /// <summary>
        /// Uses the decoded image size when known, so a replacement image with another shape keeps
        /// its proportions. The height is floored at 1 to avoid dividing by zero.
        /// </summary>
        private float TabletAspect()
        {
            float w = _tabletSize.Width > 0 ? _tabletSize.Width : TabletDesignWidth;
            float h = _tabletSize.Height > 0 ? _tabletSize.Height : TabletDesignHeight;
            return w / Math.Max(1f, h);
        }

        /// <summary>
        /// Lays tiles in rows of four, left to right, then downward, with the row gap equal to the
        /// column gap. Example: content 1029.12 wide at scale 1 gives margin 28, gap 20, tile width
        /// (1029.12 - 56 - 60) / 4 = 228.28 and height 246.5. Tile 5 lands in column 1 of row 1. No
        /// row limit is applied, so more pages extend the grid further down.
        /// </summary>
        private void LayoutTiles(TabletLayout layout)
        {
            int cols = 4;
            float margin = OverlayTheme.S(CursorTextureHeight);
            float topGap = OverlayTheme.S(32f);
            float gapX = OverlayTheme.S(20f);
            float tileW = (layout.Content.Width - margin * 2 - gapX * (cols - 1)) / cols;
            float tileH = tileW * 1.08f;
            float startY = layout.Content.Y + OverlayTheme.S(96f); // reserve room for the date header
            for (int i = 0; i < _tiles.Count; i++)
            {
                int col = i % cols;
                int row = i / cols;
                float x = layout.Content.X + margin + col * (tileW + gapX);
                float y = startY + row * (tileH + gapX);
                _tiles[i].Bounds = new RectangleF(x, y, tileW, tileH);
            }
        }

        // --- drawing ---------------------------------------------------------

        private void OnFrame(object sender, GraphicsEventArgs e)
        {
            // Draws nothing while closed, with no pages, or while the native keyboard is on
            // screen.
            if (!_open || _pages.Count == 0) return;
            if (TextInputPrompt.IsNativeInputActive) return;

            // The theme mode is set here as well as in TickOnce because this handler can run
            // before the fiber's first tick.
            OverlayTheme.Mode = _config != null && _config.DarkMode ? ThemeMode.IosDark : ThemeMode.IosLight;

            try
            {
                Graphics g = e.Graphics;
                TabletLayout layout = ComputeLayout();
                LayoutTiles(layout);

                // Text holes stay in force only while the tablet itself is drawn; the cursor is
                // drawn after the scope ends, on top of everything. The frame image is drawn after
                // the screen so its bezel covers the wallpaper bleed.
                using (OverlayUI.PushTextHoles(BuildCursorTextHoles(_input.Cursor)))
                {
                    DrawTabletBackdrop(g, layout);
                    DrawScreen(g, layout);
                    DrawTablet(g, layout);
                    DrawTextInputReturnHighlight(g, layout.Screen);
                }
                DrawCursor(g, _input.Cursor);
            }
            catch (Exception ex)
            {
                // Any render exception is logged in full and the rest of that frame is skipped;
                // the next frame tries again.
                Game.LogTrivial(string.Format("[pdComp] tablet frame render: {0}", ex));
            }
        }

        /// <summary>Soft dark drop-shadow along the bottom and right edges of the device.</summary>
        private static void DrawTabletBackdrop(Graphics g, TabletLayout layout)
        {
            // Draws ten strips per edge, each one step farther out, with alpha falling as 54 times
            // (1 - t) squared. The first strip is 54, the seventh is 6, the eighth is 2, and the
            // last two are 0 and are skipped. The right edge uses two thirds of that alpha and
            // only where it is above 4, so it ends sooner than the bottom edge. Tablets no wider
            // or taller than twice the bleed get no shadow.
            RectangleF r = layout.Tablet;
            float step = OverlayTheme.S(20f) / 10f;
            float bleed = OverlayTheme.S(ScreenBleedRightPx);
            if (r.Width <= bleed * 2f || r.Height <= bleed * 2f) return;

            for (int i = 0; i < 10; i++)
            {
                float t = i / 9f;
                int alpha = (int)(54f * (1f - t) * (1f - t));
                if (alpha <= 0) continue;

                Color shade = Color.FromArgb(alpha, 0, 0, 0);
                float bottomW = r.Width - bleed + i * step;
                if (bottomW > 0f)
                    g.DrawRectangle(new RectangleF(r.X + bleed, r.Bottom + i * step, bottomW, step + 0.5f), shade);

                float rightH = r.Height - bleed;
                if (alpha > 4 && rightH > 0f)
                    g.DrawRectangle(new RectangleF(r.Right + i * step, r.Y + bleed, step + 0.5f, rightH), Color.FromArgb(alpha * 2 / 3, 0, 0, 0));
            }
        }

        private void DrawScreen(Graphics g, TabletLayout layout)
        {
            // Mugshot slots that do not touch the painted area are dropped before painting each
            // strip.
            RectangleF paintScreen = ScreenPaintRect(layout.Screen);
            var mugshotHoles = ActiveMugshotHoles().Where((RectangleF r) => r.IntersectsWith(paintScreen)).ToList();
            DrawWallpaperGradient(g, paintScreen, mugshotHoles);

            DrawStatusBar(g, layout);
            if (_activeIndex < 0)
                DrawHome(g, layout);
            else
                DrawActivePage(g, layout);

            DrawHomeIndicator(g, layout);
        }

        /// <summary>The screen rect expanded slightly so the wallpaper bleeds under the bezel.</summary>
        private static RectangleF ScreenPaintRect(RectangleF screen)
        {
            // Expands the screen by the scaled bleed on each side. With a scale of 1 the rect
            // grows 4 px left, top and bottom and 14 px right.
            float bleedL = OverlayTheme.S(ScreenBleedLeftPx);
            float bleedT = OverlayTheme.S(ScreenBleedTopPx);
            float bleedR = OverlayTheme.S(ScreenBleedRightPx);
            float bleedB = OverlayTheme.S(ScreenBleedBottomPx);
            return new RectangleF(
                screen.X - bleedL,
                screen.Y - bleedT,
                screen.Width + bleedL + bleedR,
                screen.Height + bleedT + bleedB);
        }

        /// <summary>Vertical white-to-gray gradient wallpaper, approximated as a stack of
        /// horizontal strips since <see cref="Graphics"/> has no native gradient primitive.</summary>
        private static void DrawWallpaperGradient(Graphics g, RectangleF screen, List<RectangleF> holes)
        {
            // The color runs from the background toward the panel color but stops at 82% of the
            // way on the last strip, since t reaches 1 there. Each strip is half a pixel taller
            // than its share to hide seams between strips, and each strip is painted around only
            // the holes it overlaps.
            const int strips = 24;
            float stripHeight = screen.Height / strips;
            for (int i = 0; i < strips; i++)
            {
                float t = i / (float)(strips - 1);
                Color c = Mix(OverlayTheme.IosBackground, OverlayTheme.PanelBg, t * 0.82f);
                var strip = new RectangleF(screen.X, screen.Y + i * stripHeight, screen.Width, stripHeight + 0.5f);
                OverlayUI.PaintWithHoles(g, strip, c, holes.Where(h => h.IntersectsWith(strip)).ToList());
            }
        }

        private static Color Mix(Color a, Color b, float t)
        {
            // t is clamped to 0..1 so the channel values stay within 0..255. Each channel moves
            // linearly, and the result is cut to an int, not rounded.
            t = Math.Max(0f, Math.Min(1f, t));
            return Color.FromArgb(
                (int)(a.A + (b.A - a.A) * t),
                (int)(a.R + (b.R - a.R) * t),
                (int)(a.G + (b.G - a.G) * t),
                (int)(a.B + (b.B - a.B) * t));
        }

        private void DrawStatusBar(Graphics g, TabletLayout layout)
        {
            // Clock on the left in 24-hour form from ClockService, which can differ from the
            // system clock. The icons are then placed right to left, each one moving the right
            // edge inward by its width plus a gap.
            string left = ClockService.Now(_config).ToString("HH:mm");
            g.DrawText(left, OverlayTheme.FontTitle, OverlayTheme.SizeSmall,
                new PointF(layout.Status.X + OverlayTheme.S(20f),
                        OverlayUI.CenterTextY(layout.Status, left, OverlayTheme.FontTitle, OverlayTheme.SizeSmall)),
                OverlayTheme.TextPrimary);

            float iconH = OverlayTheme.S(11f);
            float right = layout.Status.Right - OverlayTheme.S(18f);
            float iconY = layout.Status.Y + (layout.Status.Height - iconH) / 2f;

            // Battery.
            DrawBatteryIcon(g, new RectangleF(right - OverlayTheme.S(28f), iconY, OverlayTheme.S(28f), OverlayTheme.S(13f)), 0.86f, OverlayTheme.TextPrimary);
            right -= OverlayTheme.S(34f);
            // Wi-Fi.
            DrawWifiIcon(g, new RectangleF(right - OverlayTheme.S(20f), iconY - OverlayTheme.S(2f), OverlayTheme.S(20f), OverlayTheme.S(14f)), OverlayTheme.TextPrimary);
            right -= OverlayTheme.S(26f);
            // Signal bars.
            DrawSignalBars(g, new RectangleF(right - OverlayTheme.S(20f), iconY, OverlayTheme.S(20f), OverlayTheme.S(13f)), OverlayTheme.TextPrimary);
        }

        /// <summary>
        /// Shows the logo texture when loaded, otherwise a text title, then a subtitle, the date
        /// pinned to the right edge and the tile grid. The tiles start far enough below the header
        /// for these to fit.
        /// </summary>
        private void DrawHome(Graphics g, TabletLayout layout)
        {
            // Logo and subtitle on the left of the header.
            float headerX = layout.Content.X + OverlayTheme.S(28f);
            float headerY = layout.Content.Y + OverlayTheme.S(20f);
            if (_logo != null)
            {
                float logoH = OverlayTheme.S(38f);
                // The aspect comes from the visible part of the logo, with a fixed ratio used when
                // the size cannot be read. A logo that would pass 34% of the content width is
                // shrunk to that width with its height rescaled; the aspect is floored at 0.1
                // before dividing.
                float aspect = TextureLayout.SourceAspect(_logoSize, _logoSource, 597f / 170f);
                float logoW = logoH * aspect;
                float logoMax = layout.Content.Width * 0.34f;
                if (logoW > logoMax) { logoW = logoMax; logoH = logoW / Math.Max(0.1f, aspect); }
                g.DrawTexture(_logo, new RectangleF(headerX, headerY, logoW, logoH), _logoSource.X, _logoSource.Y, _logoSource.Right, _logoSource.Bottom);
            }
            else
            {
                g.DrawText(Localization.L.Source("pdComp"), OverlayTheme.FontTitle, OverlayTheme.SizeJumbo,
                    new PointF(headerX, headerY), OverlayTheme.TextPrimary);
            }
            g.DrawText(Localization.L.Source("Field Tablet"), OverlayTheme.FontUI, OverlayTheme.SizeBody,
                new PointF(headerX, headerY + OverlayTheme.S(44f)), OverlayTheme.TextSecondary);

            // Date on the right edge of the header.
            string date = ClockService.Now(_config).ToString("dddd, MMMM d");
            SizeF ds = Graphics.MeasureText(date, OverlayTheme.FontTitle, OverlayTheme.SizeBody);
            g.DrawText(date, OverlayTheme.FontTitle, OverlayTheme.SizeBody,
                new PointF(layout.Content.Right - ds.Width - OverlayTheme.S(28f), headerY + OverlayTheme.S(4f)),
                OverlayTheme.TextPrimary);

            foreach (AppTile tile in _tiles)
                DrawTile(g, tile, _input.Cursor);
        }

        /// <summary>
        /// The card is a square 62% of the tile width, centered horizontally and set slightly below
        /// the tile top. It lightens by 18% toward white when the cursor is over the tile bounds,
        /// not just the card. The label is centered on the tile and is not clipped, so a long label
        /// can spread past it.
        /// </summary>
        private static void DrawTile(Graphics g, AppTile tile, PointF cursor)
        {
            bool hovered = tile.Bounds.Contains(cursor);
            float radius = OverlayTheme.CornerTile;

            // Square, centered tile card.
            float size = tile.Bounds.Width * 0.62f;
            var card = new RectangleF(
                tile.Bounds.X + (tile.Bounds.Width - size) / 2f,
                tile.Bounds.Y + OverlayTheme.S(6f),
                size,
                size);

            // Two soft offset shadows under the card.
            for (int i = 1; i <= 2; i++)
            {
                // The first shadow sits 1.5 scaled px out at alpha 35 and the second 3 px out at
                // alpha 18, both pushed a further 2 px down.
                float off = OverlayTheme.S(i * 1.5f);
                OverlayUI.FillRoundedRect(g, new RectangleF(card.X + off, card.Y + off + OverlayTheme.S(2f), card.Width, card.Height),
                    Color.FromArgb(i == 1 ? 35 : 18, 0, 0, 0), radius);
            }

            Color fill = tile.Tint;
            if (hovered) fill = Brighten(fill, 0.18f);
            OverlayUI.FillRoundedRect(g, card, fill, radius);

            DrawTileGlyph(g, card, tile.Glyph);

            string label = Localization.L.Source(tile.Label);
            SizeF labelSize = Graphics.MeasureText(label, OverlayTheme.FontTitle, OverlayTheme.SizeBody);
            float labelX = tile.Bounds.X + (tile.Bounds.Width - labelSize.Width) / 2f;
            float labelY = card.Bottom + OverlayTheme.S(10f);
            g.DrawText(label, OverlayTheme.FontTitle, OverlayTheme.SizeBody,
                new PointF(labelX, labelY), OverlayTheme.TextPrimary);
        }

        /// <summary>
        /// Builds each icon from rounded rects, circles and bars sized by s, 15% of the card width,
        /// around the card center. Dark shapes at alpha 220 cut detail such as wheels and the gear
        /// center into the white shape beneath.
        /// </summary>
        private static void DrawTileGlyph(Graphics g, RectangleF r, TileGlyph glyph)
        {
            Color c = Color.White;
            float cx = r.X + r.Width / 2f;
            float cy = r.Y + r.Height / 2f;
            float s = r.Width * 0.15f;

            switch (glyph)
            {
                case TileGlyph.Person:
                    DrawCircle(g, new RectangleF(cx - s, cy - s * 1.6f, s * 2, s * 2), c);
                    OverlayUI.FillRoundedRect(g, new RectangleF(cx - s * 1.8f, cy + s * 0.2f, s * 3.6f, s * 1.8f), c, s * 0.9f);
                    break;
                case TileGlyph.Car:
                    OverlayUI.FillRoundedRect(g, new RectangleF(cx - s * 2.2f, cy - s * 0.6f, s * 4.4f, s * 1.4f), c, s * 0.4f);
                    OverlayUI.FillRoundedRect(g, new RectangleF(cx - s * 1.6f, cy - s * 1.4f, s * 3.2f, s * 1.0f), c, s * 0.45f);
                    DrawCircle(g, new RectangleF(cx - s * 1.9f, cy + s * 0.5f, s * 0.9f, s * 0.9f), Color.FromArgb(220, 0, 0, 0));
                    DrawCircle(g, new RectangleF(cx + s * 1.0f, cy + s * 0.5f, s * 0.9f, s * 0.9f), Color.FromArgb(220, 0, 0, 0));
                    break;
                case TileGlyph.Citation:
                    RectangleF paper = new RectangleF(cx - s * 1.4f, cy - s * 1.8f, s * 2.8f, s * 3.6f);
                    OverlayUI.FillRoundedRect(g, paper, c, s * 0.3f);
                    for (int i = 0; i < 4; i++)
                        g.DrawRectangle(new RectangleF(paper.X + s * 0.3f, paper.Y + s * 0.6f + i * s * 0.6f, paper.Width - s * 0.6f, s * 0.18f), Color.FromArgb(200, 0, 0, 0));
                    break;
                case TileGlyph.Arrest:
                    OverlayUI.StrokeRoundedRect(g, new RectangleF(cx - s * 2.0f, cy - s * 0.9f, s * 1.8f, s * 1.8f), c, s * 0.9f, OverlayTheme.S(3f));
                    OverlayUI.StrokeRoundedRect(g, new RectangleF(cx + s * 0.2f, cy - s * 0.9f, s * 1.8f, s * 1.8f), c, s * 0.9f, OverlayTheme.S(3f));
                    g.DrawRectangle(new RectangleF(cx - s * 0.4f, cy - OverlayTheme.S(2f), s * 0.8f, OverlayTheme.S(4f)), c);
                    break;
                case TileGlyph.Court:
                    OverlayUI.FillRoundedRect(g, new RectangleF(cx - s * 0.4f, cy - s * 0.4f, s * 2.4f, s * 0.8f), c, s * 0.3f);
                    OverlayUI.FillRoundedRect(g, new RectangleF(cx - s * 1.4f, cy - s * 1.2f, s * 1.4f, s * 2.4f), c, s * 0.3f);
                    g.DrawRectangle(new RectangleF(cx - s * 2.2f, cy + s * 1.4f, s * 4.4f, s * 0.4f), c);
                    break;
                case TileGlyph.Reports:
                    for (int i = 0; i < 3; i++)
                    {
                        float off = (i - 1) * s * 0.4f;
                        RectangleF doc = new RectangleF(cx - s * 1.4f + off, cy - s * 1.6f + i * s * 0.4f, s * 2.8f, s * 3.2f);
                        OverlayUI.FillRoundedRect(g, doc, c, s * 0.3f);
                    }
                    break;
                case TileGlyph.Callouts:
                    RectangleF callout = new RectangleF(cx - s * 2.0f, cy - s * 1.6f, s * 4.0f, s * 2.6f);
                    OverlayUI.FillRoundedRect(g, callout, c, s * 0.7f);
                    g.DrawRectangle(new RectangleF(cx - s * 0.4f, callout.Bottom - OverlayTheme.S(1f), s * 0.8f, s * 0.8f), c);
                    break;
                case TileGlyph.History:
                    DrawCircleOutline(g, new RectangleF(cx - s * 2.0f, cy - s * 2.0f, s * 4.0f, s * 4.0f), c, OverlayTheme.S(3f));
                    g.DrawRectangle(new RectangleF(cx - OverlayTheme.S(2f), cy - s * 1.5f, OverlayTheme.S(3f), s * 1.6f), c);
                    g.DrawRectangle(new RectangleF(cx, cy - OverlayTheme.S(1.5f), s * 1.4f, OverlayTheme.S(3f)), c);
                    break;
                case TileGlyph.Settings:
                    DrawCircle(g, new RectangleF(cx - s * 1.4f, cy - s * 1.4f, s * 2.8f, s * 2.8f), c);
                    DrawCircle(g, new RectangleF(cx - s * 0.7f, cy - s * 0.7f, s * 1.4f, s * 1.4f), Color.FromArgb(220, 0, 0, 0));
                    for (int i = 0; i < 8; i++)
                    {
                        // Eight small squares, one every 45 degrees on a circle 1.9 s from the
                        // center, form the gear teeth.
                        double a = i * System.Math.PI / 4.0;
                        float tx = (float)System.Math.Cos(a) * s * 1.9f;
                        float ty = (float)System.Math.Sin(a) * s * 1.9f;
                        g.DrawRectangle(new RectangleF(cx + tx - s * 0.3f, cy + ty - s * 0.3f, s * 0.6f, s * 0.6f), c);
                    }
                    break;
                default:
                    // Used for Home and any other unmatched glyph: a base rectangle with twelve
                    // thin bars above it, each wider than the one below, the top one the full base
                    // width.
                    g.DrawRectangle(new RectangleF(cx - s * 1.8f, cy - s * 0.4f, s * 3.6f, s * 2.4f), c);
                    for (int i = 0; i < 12; i++)
                    {
                        float w = s * 3.6f * (i + 1) / 12f;
                        g.DrawRectangle(new RectangleF(cx - w / 2f, cy - s * 0.4f - i * s * 0.18f, w, s * 0.2f), c);
                    }
                    break;
            }
        }

        /// <summary>
        /// Sets the back-button hit rect during drawing, so it is valid for clicks only after the
        /// page has been drawn once. The page gets the area below the title bar, inset 12 px on
        /// each side. A page that throws while drawing is logged and skipped, and the rest of the
        /// tablet still draws.
        /// </summary>
        private void DrawActivePage(Graphics g, TabletLayout layout)
        {
            float backFieldH = OverlayTheme.S(48f);
            var backField = new RectangleF(layout.Content.X, layout.Content.Y, layout.Content.Width, backFieldH);
            _backHit = new RectangleF(backField.X + OverlayTheme.S(8f), backField.Y, OverlayTheme.S(96f), backField.Height);

            OverlayUI.DrawBackButton(g, _backHit, _input.Cursor);
            var page = _pages[_activeIndex];
            string title = Localization.L.Source(page.Title);
            SizeF ts = Graphics.MeasureText(title, OverlayTheme.FontTitle, OverlayTheme.SizeSubheading);
            g.DrawText(title, OverlayTheme.FontTitle, OverlayTheme.SizeSubheading,
                new PointF(backField.X + (backField.Width - ts.Width) / 2f,
                    OverlayUI.CenterTextY(backField, title, OverlayTheme.FontTitle, OverlayTheme.SizeSubheading)),
                OverlayTheme.TextPrimary);
            g.DrawRectangle(new RectangleF(backField.X, backField.Bottom, backField.Width, 1), OverlayTheme.IosSeparator);

            var pageRect = new RectangleF(
                layout.Content.X + OverlayTheme.S(12f),
                backField.Bottom + OverlayTheme.S(10f),
                layout.Content.Width - OverlayTheme.S(24f),
                layout.Content.Bottom - backField.Bottom - OverlayTheme.S(18f));

            try { page.Draw(g, pageRect, _input.Cursor); }
            catch (Exception ex) { Game.LogTrivial("[pdComp] tablet page draw: " + ex.Message); }
        }

        /// <summary>
        /// The hit area is the whole strip height minus 40 px at each end, much larger than the
        /// drawn pill, so a press near the pill also goes home.
        /// </summary>
        private void DrawHomeIndicator(Graphics g, TabletLayout layout)
        {
            float barW = OverlayTheme.S(140f);
            float barH = OverlayTheme.S(5f);
            var bar = new RectangleF(
                layout.HomeIndicator.X + (layout.HomeIndicator.Width - barW) / 2f,
                layout.HomeIndicator.Bottom - barH - OverlayTheme.S(6f),
                barW,
                barH);
            OverlayUI.FillRoundedRect(g, bar, OverlayTheme.TextPrimary, barH / 2f);

            // Home indicator doubles as a "go home" button in this overlay.
            _homeIndicatorHit = new RectangleF(
                layout.HomeIndicator.X + OverlayTheme.S(40f),
                layout.HomeIndicator.Y,
                layout.HomeIndicator.Width - OverlayTheme.S(80f),
                layout.HomeIndicator.Height);
        }

        private void DrawTablet(Graphics g, TabletLayout layout)
        {
            // With no frame texture only the screen contents are drawn.
            if (_tablet == null) return;
            g.DrawTexture(_tablet, layout.Tablet);
        }

        /// <summary>
        /// Brief on-tablet confirmation ("what you typed was used") — drawn over the device after the
        /// native keyboard closes, fading out with <see cref="TextInputPrompt"/>'s highlight alpha.
        /// </summary>
        private static void DrawTextInputReturnHighlight(Graphics g, RectangleF host)
        {
            // Drawn only while the prompt reports a positive alpha. The stroke, card fill and text
            // alphas all scale with it, so at 0.5 the stroke alpha is 92 and the text alpha 127.
            // The badge sits near the bottom-right of the tablet screen and is sized to its text.
            float alpha = TextInputPrompt.ReturnHighlightAlpha;
            if (alpha <= 0f) return;

            string title = Localization.L.Source(TextInputPrompt.ReturnHighlightTitle ?? "Input");
            Color stroke = Color.FromArgb((int)(185f * alpha), OverlayTheme.IosSystemBlue);
            const float inset = 5f;
            var inner = new RectangleF(host.X + OverlayTheme.S(inset), host.Y + OverlayTheme.S(inset),
                host.Width - OverlayTheme.S(inset * 2f), host.Height - OverlayTheme.S(inset * 2f));
            OverlayUI.StrokeRoundedRect(g, inner, stroke, OverlayTheme.CornerCard, 1f);

            string badge = Localization.L.Source("Updated") + ": " + title;
            SizeF bs = Graphics.MeasureText(badge, OverlayTheme.FontUI, OverlayTheme.SizeSmall);
            var pill = new RectangleF(host.Right - bs.Width - OverlayTheme.S(46f),
                host.Bottom - OverlayTheme.S(70f), bs.Width + OverlayTheme.S(30f), OverlayTheme.S(34f));
            OverlayUI.DrawIosCard(g, pill, Color.FromArgb((int)(235f * alpha), OverlayTheme.IosCard), OverlayTheme.S(10f));
            g.DrawText(badge, OverlayTheme.FontUI, OverlayTheme.SizeSmall,
                new PointF(pill.X + OverlayTheme.S(15f), pill.Y + OverlayTheme.S(8f)),
                Color.FromArgb((int)(255f * alpha), OverlayTheme.TextPrimary));
        }

        private List<RectangleF> BuildCursorTextHoles(PointF cursor)
        {
            // Returns null when the option is off or no config exists. Otherwise it prefers the
            // cursor image's own shape and falls back to the procedural arrow's shape, so text is
            // cut under whichever cursor DrawCursor will draw.
            if (_config == null || !_config.HideTextBelowCursor)
                return null;

            var holes = new List<RectangleF>(8);

            if (_cursor != null && _cursor.HasSilhouette)
                _cursor.AddSilhouetteHoles(holes, cursor, OverlayTheme.S(CursorTextureHeight));
            else
                AddProceduralCursorHoles(holes, cursor);

            return holes;
        }

        /// <summary>
        /// Each of the eight rows is widened by the shadow offset and half a pixel so no text shows
        /// through at the arrow's edges.
        /// </summary>
        private static void AddProceduralCursorHoles(List<RectangleF> sink, PointF p)
        {
            // Matches DrawCursorProcedural's staircase plus its shadow offset.
            float dy = OverlayTheme.S(2f);
            float dx = OverlayTheme.S(2f);
            float shadow = OverlayTheme.S(1f);
            for (int i = 0; i < 8; i++)
            {
                float w = (i + 1) * dx;
                sink.Add(new RectangleF(p.X, p.Y + i * dy, w + shadow + 0.5f, dy + shadow + 0.5f));
            }
        }

        /// <summary>
        /// The sprite's Draw result picks the path: when it does not draw, the procedural arrow is
        /// used.
        /// </summary>
        private void DrawCursor(Graphics g, PointF p)
        {
            // Asset-backed when cursor.png decoded.
            if (_cursor != null && _cursor.Draw(g, p, OverlayTheme.S(CursorTextureHeight)))
                return;

            DrawCursorProcedural(g, p);
        }

        /// <summary>Fallback staircase arrow with a dark drop-shadow, used when the cursor
        /// asset is unavailable.</summary>
        private static void DrawCursorProcedural(Graphics g, PointF p)
        {
            // Eight rows, each one step wider than the last, make a staircase arrow. The shadow
            // copy is drawn first, offset by one scaled px, so the arrow covers it. In dark mode
            // the arrow uses the accent color in place of white.
            float dy = OverlayTheme.S(2f);
            float dx = OverlayTheme.S(2f);
            Color shadowCol = Color.FromArgb(200, 0, 0, 0);
            for (int i = 0; i < 8; i++)
            {
                float w = (i + 1) * dx;
                g.DrawRectangle(new RectangleF(p.X + OverlayTheme.S(1f), p.Y + OverlayTheme.S(1f) + i * dy, w + OverlayTheme.S(1f), dy), shadowCol);
            }
            for (int i = 0; i < 8; i++)
            {
                float w = (i + 1) * dx;
                g.DrawRectangle(new RectangleF(p.X, p.Y + i * dy, w, dy),
                    OverlayTheme.IsDark ? OverlayTheme.AccentLight : Color.White);
            }
        }

        private static void DrawBatteryIcon(Graphics g, RectangleF r, float level, Color color)
        {
            // The body leaves 3 scaled px on the right for the tip, and the fill is inset 2 px
            // inside the body. The level is clamped to 0..1, so at 0.86 the fill covers 86% of the
            // inner width.
            OverlayUI.StrokeRoundedRect(g, new RectangleF(r.X, r.Y, r.Width - OverlayTheme.S(3f), r.Height), color, OverlayTheme.S(2f), 1f);
            g.DrawRectangle(new RectangleF(r.Right - OverlayTheme.S(3f), r.Y + r.Height * 0.25f, OverlayTheme.S(3f), r.Height * 0.5f), color);
            float inset = OverlayTheme.S(2f);
            float fillW = (r.Width - OverlayTheme.S(3f) - inset * 2f) * Math.Max(0f, Math.Min(1f, level));
            g.DrawRectangle(new RectangleF(r.X + inset, r.Y + inset, fillW, r.Height - inset * 2f), color);
        }

        private static void DrawWifiIcon(Graphics g, RectangleF r, Color color)
        {
            float cx = r.X + r.Width / 2f;
            float bottom = r.Bottom - OverlayTheme.S(2f);
            // Three half-circle arcs of radius 4, 7 and 10 scaled px share a center with the dot,
            // and line width is at least 1.4 px at any scale.
            float t = Math.Max(OverlayTheme.S(1.4f), 1.4f);
            for (int i = 0; i < 3; i++)
            {
                float rad = OverlayTheme.S(4f + i * 3f);
                OverlayUI.StrokeArc(g, cx, bottom, rad, Math.PI, Math.PI * 2, t, color);
            }
            OverlayUI.FillCircle(g, cx, bottom, Math.Max(OverlayTheme.S(1.4f), 1.4f), color);
        }

        private static void DrawSignalBars(Graphics g, RectangleF r, Color color)
        {
            int bars = 4;
            float gap = OverlayTheme.S(1.5f);
            float barW = (r.Width - gap * (bars - 1)) / bars;
            for (int i = 0; i < bars; i++)
            {
                // Bar heights are 35%, 57%, 79% and 101% of the rect, rising left to right from a
                // shared bottom; the fourth bar is drawn at alpha 140.
                float frac = 0.35f + 0.22f * i;
                float barH = r.Height * frac;
                float x = r.X + i * (barW + gap);
                g.DrawRectangle(new RectangleF(x, r.Bottom - barH, barW, barH), i < 3 ? color : Color.FromArgb(140, color.R, color.G, color.B));
            }
        }

        /// <summary>
        /// A rounded rect with a radius of half the shorter side; a square rect gives a circle.
        /// </summary>
        private static void DrawCircle(Graphics g, RectangleF r, Color fill)
        {
            OverlayUI.FillRoundedRect(g, r, fill, Math.Min(r.Width, r.Height) / 2f);
        }

        private static void DrawCircleOutline(Graphics g, RectangleF r, Color color, float thickness)
        {
            OverlayUI.StrokeRoundedRect(g, r, color, Math.Min(r.Width, r.Height) / 2f, thickness);
        }

        /// <summary>
        /// Moves each channel toward 255 by t and keeps alpha. At t 0.18 a channel of 0 becomes 45
        /// and 200 becomes 209.
        /// </summary>
        private static Color Brighten(Color c, float t)
        {
            t = Math.Max(0f, Math.Min(1f, t));
            return Color.FromArgb(
                c.A,
                (int)(c.R + (255 - c.R) * t),
                (int)(c.G + (255 - c.G) * t),
                (int)(c.B + (255 - c.B) * t));
        }

        /// <summary>
        /// Reads the pixel size and creates the texture in separate tries, so a metadata failure
        /// still allows a texture and a texture failure still leaves the size. Both failures are
        /// logged, and a blank path returns null with an empty size.
        /// </summary>
        private static Texture LoadTexture(string path, out Size size)
        {
            size = Size.Empty;
            if (string.IsNullOrWhiteSpace(path)) return null;
            try
            {
                // Read the image dimensions so the layout can use the real aspect ratio.
                using (System.Drawing.Image img = System.Drawing.Image.FromFile(path))
                    size = new Size(img.Width, img.Height);
            }
            catch (Exception ex)
            {
                Game.LogTrivial("[pdComp] Tablet texture metadata load failed (" + path + "): " + ex.Message);
            }
            try { return Game.CreateTextureFromFile(path); }
            catch (Exception ex)
            {
                Game.LogTrivial("[pdComp] Tablet texture load failed (" + path + "): " + ex.Message);
                return null;
            }
        }

        /// <summary>Live mugshot slot rects that the wallpaper must leave uncovered.</summary>
        private List<RectangleF> ActiveMugshotHoles()
        {
            // No slots, or slots not refreshed within the last 200 ms, give no holes, so the
            // wallpaper covers areas the pages have stopped reporting.
            if (_mugshotSlots == null) return new List<RectangleF>();
            if (_mugshotSlots.IsStale(SysTimeSpan.FromMilliseconds(200))) return new List<RectangleF>();
            return _mugshotSlots.Snapshot()
                .Select(kv => MugshotCutoutRect(kv.Value))
                .ToList();
        }

        private static RectangleF MugshotCutoutRect(RectangleF r)
        {
            // Zero or negative sized slots become empty rects, which intersect nothing and so cut
            // no hole.
            if (r.Width <= 0f || r.Height <= 0f) return RectangleF.Empty;
            return new RectangleF(r.X, r.Y, r.Width, r.Height * MugshotCutoutHeightRatio);
        }

        private static string ShortLabel(string label)
        {
            // Map the long nav labels to home-screen tile names.
            switch (label)
            {
                case "PED LOOKUP": return "People";
                case "VEHICLE LOOKUP": return "Vehicles";
                case "NEW CITATION": return "Citation";
                case "NEW ARREST": return "Arrest";
                case "COURT DOCKET": return "Court";
                case "COURT": return "Court";
                case "REPORTS": return "Reports";
                case "CALLOUTS": return "Callouts";
                case "HISTORY": return "History";
                case "SETTINGS": return "Settings";
                case "HOME": return "Home";
                default: return label;
            }
        }

        private static TileGlyph ResolveTileGlyph(string navLabel)
        {
            // Unmatched labels fall back to the Home glyph, drawn by the default branch of
            // DrawTileGlyph.
            switch (navLabel)
            {
                case "PED LOOKUP": return TileGlyph.Person;
                case "VEHICLE LOOKUP": return TileGlyph.Car;
                case "NEW CITATION": return TileGlyph.Citation;
                case "NEW ARREST": return TileGlyph.Arrest;
                case "COURT DOCKET": return TileGlyph.Court;
                case "COURT": return TileGlyph.Court;
                case "REPORTS": return TileGlyph.Reports;
                case "CALLOUTS": return TileGlyph.Callouts;
                case "HISTORY": return TileGlyph.History;
                case "SETTINGS": return TileGlyph.Settings;
                case "HOME": return TileGlyph.Home;
                default: return TileGlyph.Home;
            }
        }

        private static Color ResolveTileTint(string navLabel)
        {
            // Unmatched labels get the system blue tint, the same as PED LOOKUP and HOME.
            switch (navLabel)
            {
                case "PED LOOKUP": return OverlayTheme.IosSystemBlue;
                case "VEHICLE LOOKUP": return OverlayTheme.IosSystemOrange;
                case "NEW CITATION": return OverlayTheme.IosSystemGreen;
                case "NEW ARREST": return OverlayTheme.IosSystemRed;
                case "COURT DOCKET": return OverlayTheme.IosSystemIndigo;
                case "COURT": return OverlayTheme.IosSystemIndigo;
                case "REPORTS": return OverlayTheme.IosSystemPurple;
                case "CALLOUTS": return OverlayTheme.IosSystemPink;
                case "HISTORY": return OverlayTheme.IosSystemTeal;
                case "SETTINGS": return Color.FromArgb(255, 142, 142, 147); // iOS system gray
                case "HOME": return OverlayTheme.IosSystemBlue;
                default: return OverlayTheme.IosSystemBlue;
            }
        }

        /// <summary>
        /// Each page callback goes through one of these wrappers, so a page exception is logged and
        /// the tablet carries on in its current state.
        /// </summary>
        private static void SafeOnEnter(IOverlayPage page)
        {
            try { page.OnEnter(); }
            catch (Exception ex) { Game.LogTrivial("[pdComp] tablet page enter: " + ex.Message); }
        }

        private static void SafeOnLeave(IOverlayPage page)
        {
            try { page.OnLeave(); }
            catch (Exception ex) { Game.LogTrivial("[pdComp] tablet page leave: " + ex.Message); }
        }

        private static void SafeTick(IOverlayPage page)
        {
            try { page.OnTick(); }
            catch (Exception ex) { Game.LogTrivial("[pdComp] tablet page tick: " + ex.Message); }
        }

        private static void SafeClick(IOverlayPage page, PointF cursor)
        {
            try { page.OnClick(cursor); }
            catch (Exception ex) { Game.LogTrivial("[pdComp] tablet page click: " + ex.Message); }
        }

        private static void SafeScroll(IOverlayPage page, int delta)
        {
            try { page.OnScroll(delta); }
            catch (Exception ex) { Game.LogTrivial("[pdComp] tablet page scroll: " + ex.Message); }
        }

        // --- nested types ---------------------------------------------------

        private struct TabletLayout
        {
            /// <summary>
            /// Full is the whole game resolution; the other rects are nested, with Status, Content
            /// and HomeIndicator stacked top to bottom inside Screen.
            /// </summary>
            public RectangleF Full;
            public RectangleF Tablet;
            public RectangleF Screen;
            public RectangleF Status;
            public RectangleF Content;
            public RectangleF HomeIndicator;
        }

        private class AppTile
        {
            /// <summary>
            /// Bounds are recomputed every tick and every frame by LayoutTiles; the other fields
            /// are fixed at construction.
            /// </summary>
            public int PageIndex;
            public string Label;
            public TileGlyph Glyph;
            public Color Tint;
            public RectangleF Bounds;
        }

        private enum TileGlyph
        {
            /// <summary>
            /// Home is the first member, so it is also the default value; it is drawn by the
            /// default branch of DrawTileGlyph.
            /// </summary>
            Home,
            Person,
            Car,
            Citation,
            Arrest,
            Court,
            Reports,
            Callouts,
            History,
            Settings
        }
    }
}
