using pdComp.UI.Input;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using Rage;
using Graphics = Rage.Graphics;
using SysPath = System.IO.Path;
using SysTimeSpan = System.TimeSpan;

namespace pdComp.UI.Overlay
{
    /// <summary>
    /// The in-car terminal: a Windows 2000 desktop drawn over the game, full-screen or inside the
    /// monitor bezel (config <c>DesktopFullscreen</c>):
    /// <list type="bullet">
    ///   <item>the wallpaper with one desktop icon per page down the left edge, so every page
    ///   stays one click away while another is open;</item>
    ///   <item>one window to the right of the icons showing the active page, closed with its
    ///   title-bar X back to the bare desktop;</item>
    ///   <item>a taskbar with a Start menu listing the pages, the open window's button and the
    ///   clock.</item>
    /// </list>
    /// Works like <see cref="TabletOverlay"/>: a thin <c>GameFiber</c> ticks input and the page,
    /// <see cref="Rage.Game.RawFrameRender"/> draws, and the game can be paused and the HUD
    /// hidden while open, depending on config.
    /// </summary>
    internal class ComputerOverlay
    {
        private const string AssetRoot = "Plugins/LSPDFR/pdComp/assets";
        private const float CursorTextureHeight = 28f;

        /// <summary>Share of the screen the monitor takes when it is not full-screen, as the
        /// tablet does.</summary>
        private const float TerminalWidthRatio = 0.965f;
        private const float TerminalHeightRatio = 0.96f;
        /// <summary>The screen inside a bezel image whose centre is not see-through, as
        /// fractions of the image; a see-through centre gives the opening itself.</summary>
        private static readonly RectangleF DefaultScreenSource = new RectangleF(0.045f, 0.06f, 0.91f, 0.86f);

        private static readonly Color DesktopTeal = Color.FromArgb(255, 58, 110, 165);
        private static readonly Color DesktopTealDark = Color.FromArgb(255, 22, 38, 58);

        private readonly List<IOverlayPage> _pages;
        private readonly MugshotSlots _mugshotSlots;
        private readonly Config.PluginConfig _config;
        private readonly Texture _logo;
        private readonly Size _logoSize;
        private readonly RectangleF _logoSource = TextureLayout.FullSource;
        private readonly CursorSprite _cursor;
        /// <summary>Desktop art by path. It is loaded on the tick side (Open and every tick), so a
        /// wallpaper, bezel or icon folder changed on the Settings page shows on the next frame,
        /// and the render handler only looks it up. A failed load is kept as null and not
        /// retried.</summary>
        private readonly Dictionary<string, Art> _art = new Dictionary<string, Art>(StringComparer.OrdinalIgnoreCase);
        private readonly OverlayInput _input = new OverlayInput();
        private bool _open;
        private GameFiber _fiber;
        private int _activeIndex = -1;  // -1 = bare desktop
        private bool _startMenuOpen;
        private bool _pageDragging;

        public ComputerOverlay(IEnumerable<IOverlayPage> pages, string logoPath, MugshotSlots mugshotSlots, Config.PluginConfig config)
        {
            _config = config;
            _pages = pages?.ToList() ?? new List<IOverlayPage>();
            _mugshotSlots = mugshotSlots;
            _cursor = CursorSprite.Load(SysPath.Combine(AssetRoot, "cursor.png"), "Computer cursor");

            if (!string.IsNullOrEmpty(logoPath))
            {
                _logoSource = TextureLayout.DetectVisibleSourceRect(logoPath, out _logoSize, "Computer logo");
                try { _logo = Game.CreateTextureFromFile(logoPath); }
                catch (Exception ex) { Game.LogTrivial("[pdComp] Computer logo load failed (" + logoPath + "): " + ex.Message); }
            }

            // Hooked for the overlay's whole lifetime; OnFrame returns early while closed.
            Game.RawFrameRender += OnFrame;
        }

        public bool IsOpen => _open;

        public void Open()
        {
            if (_open || _pages.Count == 0) return;
            _input.Reset();
            _pageDragging = false;
            _startMenuOpen = false;
            _open = true;
            LoadArt();
            InputLock.BeginPause(_config != null && _config.PauseGameWhileComputerOpen, ShouldHideHudAndRadar());
            if (_fiber == null) _fiber = GameFiber.StartNew(Loop);
        }

        public void Close()
        {
            if (!_open) return;
            _open = false;
            EndPageDrag();
            InputLock.EndPause(_config != null && _config.PauseGameWhileComputerOpen);
            // The active page stays, so reopening shows the window that was open.
            _mugshotSlots?.Clear();
        }

        /// <summary>Full teardown: unhooks render, closes, and lets the open page go.</summary>
        public void Shutdown()
        {
            Game.RawFrameRender -= OnFrame;
            Close();
            if (_activeIndex >= 0 && _activeIndex < _pages.Count) SafeCall(_pages[_activeIndex].OnLeave, "leave");
            _activeIndex = -1;
            _mugshotSlots?.Clear();
        }

        private void Loop()
        {
            while (_open)
            {
                GameFiber.Yield();
                try { TickOnce(); }
                catch (Exception ex) { Game.LogTrivial("[pdComp] computer tick: " + ex.Message); }
            }
            _fiber = null;
        }

        private void TickOnce()
        {
            OverlayTheme.Mode = CurrentMode();
            ClockService.Tick(_config);
            LoadArt();
            // The native keyboard owns input while it is up.
            if (TextInputPrompt.IsNativeInputActive) return;

            _input.Tick(suppressHudCursor: ShouldHideHudAndRadar());
            ComputerLayout layout = ComputeLayout();

            if (!TextInputPrompt.IsActive)
            {
                if (_input.LeftClicked)
                    HandlePointerDown(layout, _input.Cursor);
                else if (_input.LeftDown && _pageDragging && _activeIndex >= 0 && _pages[_activeIndex] is IOverlayPointerDragPage drag)
                    SafeCall(() => drag.ContinuePointerDrag(_input.Cursor), "drag");

                if (_input.LeftReleased) EndPageDrag();

                if (_input.ScrollDelta != 0 && _activeIndex >= 0 && WindowRect(layout).Contains(_input.Cursor))
                    SafeCall(() => _pages[_activeIndex].OnScroll(_input.ScrollDelta), "scroll");
            }

            if (_activeIndex >= 0) SafeCall(_pages[_activeIndex].OnTick, "tick");
        }

        private ThemeMode CurrentMode()
        {
            return _config != null && _config.DarkMode ? ThemeMode.Win2kDark : ThemeMode.Win2k;
        }

        private bool ShouldHideHudAndRadar()
        {
            return _config == null || _config.HideHudAndRadarWhileComputerOpen;
        }

        /// <summary>
        /// Clicks act on press, as on the desktop they imitate. An open Start menu takes the
        /// press whatever it hits; then the Start button, the desktop icons, the window's close
        /// box, and last the page, which may turn the press into a drag (scrollbar thumbs).
        /// </summary>
        private void HandlePointerDown(ComputerLayout layout, PointF cursor)
        {
            if (_startMenuOpen)
            {
                _startMenuOpen = false;
                for (int i = 0; i < _pages.Count; i++)
                    if (StartMenuItemRect(layout, i).Contains(cursor)) { OpenPage(i); return; }
                return;
            }
            if (!layout.Screen.Contains(cursor)) return;

            if (StartButtonRect(layout).Contains(cursor))
            {
                _startMenuOpen = true;
                Audio.SoundService.Play(Audio.PdSound.ButtonClick);
                return;
            }
            for (int i = 0; i < _pages.Count; i++)
                if (IconRect(layout, i).Contains(cursor)) { OpenPage(i); return; }

            if (_activeIndex < 0) return;
            if (CloseButtonRect(layout).Contains(cursor)) { GoDesktop(); return; }
            if (!PageRect(layout).Contains(cursor)) return;

            IOverlayPage page = _pages[_activeIndex];
            if (page is IOverlayPointerDragPage drag)
            {
                bool began = false;
                SafeCall(() => began = drag.TryBeginPointerDrag(cursor), "drag");
                if (began) { _pageDragging = true; return; }
            }
            Audio.SoundService.Play(Audio.PdSound.ButtonClick);
            SafeCall(() => page.OnClick(cursor), "click");
            // The same held press must not click again, e.g. after a text prompt returns.
            _input.SuppressClickUntilReleased();
        }

        private void EndPageDrag()
        {
            if (!_pageDragging) return;
            _pageDragging = false;
            if (_activeIndex >= 0 && _pages[_activeIndex] is IOverlayPointerDragPage drag)
                SafeCall(drag.EndPointerDrag, "drag end");
        }

        private void OpenPage(int index)
        {
            if (index < 0 || index >= _pages.Count || _activeIndex == index) return;
            EndPageDrag();
            if (_activeIndex >= 0) SafeCall(_pages[_activeIndex].OnLeave, "leave");
            _activeIndex = index;
            SafeCall(_pages[_activeIndex].OnEnter, "enter");
            Audio.SoundService.Play(Audio.PdSound.WindowOpen);
        }

        private void GoDesktop()
        {
            EndPageDrag();
            if (_activeIndex >= 0) SafeCall(_pages[_activeIndex].OnLeave, "leave");
            _activeIndex = -1;
            Audio.SoundService.Play(Audio.PdSound.WindowClose);
            _mugshotSlots?.Clear();
        }

        // --- layout ---------------------------------------------------------
        // Every hit rect comes from these functions, shared by the tick and the frame, so clicks
        // always land where things were drawn.

        private ComputerLayout ComputeLayout()
        {
            Size res = Game.Resolution;
            var full = new RectangleF(0, 0, res.Width, res.Height);
            bool fullscreen = _config != null && _config.DesktopFullscreen;
            RectangleF terminal = full, screen = full;
            if (!fullscreen)
            {
                Art bezel = GetArt(_config?.DesktopBezel);
                float aspect = bezel != null && bezel.Size.Height > 0 ? bezel.Size.Width / (float)bezel.Size.Height : 16f / 9f;
                float width = res.Width * TerminalWidthRatio;
                float height = width / aspect;
                float maxHeight = res.Height * TerminalHeightRatio;
                if (height > maxHeight) { height = maxHeight; width = height * aspect; }
                terminal = new RectangleF((res.Width - width) / 2f, (res.Height - height) / 2f, width, height);
                RectangleF hole = bezel != null && bezel.Opening != RectangleF.Empty ? bezel.Opening : DefaultScreenSource;
                screen = new RectangleF(
                    terminal.X + terminal.Width * hole.X,
                    terminal.Y + terminal.Height * hole.Y,
                    terminal.Width * hole.Width,
                    terminal.Height * hole.Height);
            }
            float taskbarH = OverlayTheme.S(30f);
            return new ComputerLayout
            {
                Full = full,
                Terminal = terminal,
                Screen = screen,
                WorkArea = new RectangleF(screen.X, screen.Y, screen.Width, screen.Height - taskbarH),
                Taskbar = new RectangleF(screen.X, screen.Bottom - taskbarH, screen.Width, taskbarH),
                Fullscreen = fullscreen
            };
        }

        private static float IconCellWidth => OverlayTheme.S(96f);
        private static float IconCellHeight => OverlayTheme.S(70f);

        /// <summary>Icons fill the left edge top to bottom, then the next column.</summary>
        private int IconRows(ComputerLayout layout)
        {
            return Math.Max(1, (int)((layout.WorkArea.Height - OverlayTheme.S(8f)) / IconCellHeight));
        }

        private RectangleF IconRect(ComputerLayout layout, int index)
        {
            int rows = IconRows(layout);
            return new RectangleF(
                layout.WorkArea.X + OverlayTheme.S(6f) + (index / rows) * IconCellWidth,
                layout.WorkArea.Y + OverlayTheme.S(8f) + (index % rows) * IconCellHeight,
                IconCellWidth, IconCellHeight);
        }

        /// <summary>The window fills the work area right of the icon columns.</summary>
        private RectangleF WindowRect(ComputerLayout layout)
        {
            int columns = (_pages.Count + IconRows(layout) - 1) / IconRows(layout);
            float left = layout.WorkArea.X + OverlayTheme.S(6f) + columns * IconCellWidth + OverlayTheme.S(6f);
            float m = OverlayTheme.S(6f);
            return new RectangleF(left, layout.WorkArea.Y + m, layout.WorkArea.Right - m - left, layout.WorkArea.Height - m * 2f);
        }

        private RectangleF TitleBarRect(ComputerLayout layout)
        {
            RectangleF w = WindowRect(layout);
            return new RectangleF(w.X + 4f, w.Y + 4f, w.Width - 8f, OverlayTheme.S(22f));
        }

        private RectangleF CloseButtonRect(ComputerLayout layout)
        {
            RectangleF t = TitleBarRect(layout);
            float h = t.Height - OverlayTheme.S(6f);
            return new RectangleF(t.Right - OverlayTheme.S(3f) - h * 1.15f, t.Y + OverlayTheme.S(3f), h * 1.15f, h);
        }

        private RectangleF PageRect(ComputerLayout layout)
        {
            RectangleF w = WindowRect(layout);
            RectangleF t = TitleBarRect(layout);
            return new RectangleF(w.X + 4f, t.Bottom + 2f, w.Width - 8f, w.Bottom - 4f - (t.Bottom + 2f));
        }

        private static RectangleF StartButtonRect(ComputerLayout layout)
        {
            RectangleF b = layout.Taskbar;
            return new RectangleF(b.X + OverlayTheme.S(2f), b.Y + OverlayTheme.S(4f), OverlayTheme.S(64f), b.Height - OverlayTheme.S(6f));
        }

        private static float StartMenuItemHeight => OverlayTheme.S(26f);

        private RectangleF StartMenuRect(ComputerLayout layout)
        {
            float h = _pages.Count * StartMenuItemHeight + OverlayTheme.S(8f);
            return new RectangleF(layout.Taskbar.X + OverlayTheme.S(2f), layout.Taskbar.Y - h, OverlayTheme.S(210f), h);
        }

        private RectangleF StartMenuItemRect(ComputerLayout layout, int index)
        {
            RectangleF m = StartMenuRect(layout);
            return new RectangleF(m.X + OverlayTheme.S(4f), m.Y + OverlayTheme.S(4f) + index * StartMenuItemHeight, m.Width - OverlayTheme.S(8f), StartMenuItemHeight);
        }

        // --- drawing ---------------------------------------------------------

        private void OnFrame(object sender, GraphicsEventArgs e)
        {
            if (!_open || _pages.Count == 0) return;
            if (TextInputPrompt.IsNativeInputActive) return;

            OverlayTheme.Mode = CurrentMode();
            try
            {
                Graphics g = e.Graphics;
                ComputerLayout layout = ComputeLayout();
                PointF cursor = _input.Cursor;
                RegisterMugshotSlots(layout);

                using (OverlayUI.PushTextHoles(BuildCursorTextHoles(cursor)))
                {
                    if (!layout.Fullscreen) DrawBezel(g, layout);
                    DrawDesktop(g, layout, cursor);
                    if (_activeIndex >= 0) DrawWindow(g, layout, cursor);
                    DrawTaskbar(g, layout, cursor);
                    if (_startMenuOpen) DrawStartMenu(g, layout, cursor);
                }
                DrawCursor(g, cursor);
            }
            catch (Exception ex)
            {
                Game.LogTrivial(string.Format("[pdComp] computer frame render: {0}", ex));
            }
        }

        /// <summary>
        /// The classic look leaves mugshot placement to the overlay: the page reports where its
        /// photos sit inside the window, and MugshotRenderer draws the headshots there.
        /// </summary>
        private void RegisterMugshotSlots(ComputerLayout layout)
        {
            if (_mugshotSlots == null || _activeIndex < 0) return;
            if (!(_pages[_activeIndex] is IOverlayMugshotPage page)) return;
            IEnumerable<KeyValuePair<string, RectangleF>> slots = null;
            RectangleF pageRect = PageRect(layout);
            SafeCall(() => slots = page.GetMugshotSlots(pageRect)?.ToList(), "mugshot slots");
            _mugshotSlots.Replace(slots);
        }

        /// <summary>Live mugshot rects: the game draws the headshots before this overlay, so
        /// every layer under the page must leave them unpainted.</summary>
        private List<RectangleF> ActiveMugshotHoles()
        {
            if (_mugshotSlots == null || _mugshotSlots.IsStale(SysTimeSpan.FromMilliseconds(200))) return new List<RectangleF>();
            return _mugshotSlots.Snapshot().Select(kv => kv.Value).ToList();
        }

        private void DrawBezel(Graphics g, ComputerLayout layout)
        {
            // Drawn first, as the frame behind the screen, so any bezel image works.
            Art bezel = GetArt(_config?.DesktopBezel);
            if (bezel != null) g.DrawTexture(bezel.Texture, layout.Terminal);
            else OverlayUI.FillRoundedRect(g, layout.Terminal, Color.FromArgb(255, 38, 38, 40), OverlayTheme.S(18f));
        }

        private void DrawDesktop(Graphics g, ComputerLayout layout, PointF cursor)
        {
            Art wallpaper = GetArt(_config?.DesktopWallpaper);
            if (wallpaper != null)
            {
                // Under an open window the wallpaper is left out, so mugshots show through it.
                if (_activeIndex >= 0) OverlayUI.DrawTextureWithHole(g, wallpaper.Texture, layout.WorkArea, WindowRect(layout));
                else g.DrawTexture(wallpaper.Texture, layout.WorkArea);
            }
            else
            {
                Color fill = OverlayTheme.IsDark ? DesktopTealDark : DesktopTeal;
                if (_activeIndex >= 0) OverlayUI.PaintWithHoles(g, layout.WorkArea, fill, new[] { WindowRect(layout) });
                else g.DrawRectangle(layout.WorkArea, fill);
            }

            if (_activeIndex < 0) DrawDesktopLogo(g, layout);
            for (int i = 0; i < _pages.Count; i++)
                DrawIcon(g, IconRect(layout, i), _pages[i].NavLabel, i == _activeIndex, cursor);
        }

        private void DrawDesktopLogo(Graphics g, ComputerLayout layout)
        {
            if (_logo == null) return;
            RectangleF free = WindowRect(layout);
            float aspect = TextureLayout.SourceAspect(_logoSize, _logoSource, 597f / 170f);
            float logoW = Math.Min(free.Width * 0.4f, OverlayTheme.S(360f));
            float logoH = logoW / Math.Max(0.1f, aspect);
            var r = new RectangleF(free.X + (free.Width - logoW) / 2f, free.Y + (free.Height - logoH) / 2f, logoW, logoH);
            g.DrawTexture(_logo, r, _logoSource.X, _logoSource.Y, _logoSource.Right, _logoSource.Bottom);
        }

        private void DrawIcon(Graphics g, RectangleF cell, string navLabel, bool active, PointF cursor)
        {
            float size = OverlayTheme.S(32f);
            var image = new RectangleF(cell.X + (cell.Width - size) / 2f, cell.Y + OverlayTheme.S(4f), size, size);
            Art icon = GetArt(IconPath(navLabel));
            if (icon != null)
            {
                g.DrawTexture(icon.Texture, image);
            }
            else
            {
                OverlayUI.DrawRaisedBevel(g, image, OverlayTheme.ButtonFace);
                string letter = string.IsNullOrEmpty(navLabel) ? "?" : navLabel.Substring(0, 1);
                SizeF ls = OverlayUI.MeasureTextCached(letter, OverlayTheme.FontTitle, OverlayTheme.SizeBody);
                OverlayUI.DrawTextMasked(g, letter, OverlayTheme.FontTitle, OverlayTheme.SizeBody,
                    new PointF(image.X + (image.Width - ls.Width) / 2f, OverlayUI.CenterTextY(image, letter, OverlayTheme.FontTitle, OverlayTheme.SizeBody)),
                    OverlayTheme.AccentBlue);
            }

            string label = OverlayUI.TruncateToWidth(DisplayLabel(navLabel), OverlayTheme.FontUI, OverlayTheme.SizeSmall, cell.Width - OverlayTheme.S(4f));
            SizeF sz = OverlayUI.MeasureTextCached(label, OverlayTheme.FontUI, OverlayTheme.SizeSmall);
            var labelRect = new RectangleF(cell.X + (cell.Width - sz.Width) / 2f - OverlayTheme.S(2f), image.Bottom + OverlayTheme.S(4f),
                sz.Width + OverlayTheme.S(4f), sz.Height + OverlayTheme.S(2f));
            // As on the real desktop: the selected icon's label sits on the selection colour,
            // the hovered one on a soft tint, the rest straight on the wallpaper.
            if (active) OverlayUI.FillMasked(g, labelRect, OverlayTheme.TitleBarActive);
            else if (cell.Contains(cursor)) OverlayUI.FillMasked(g, labelRect, Color.FromArgb(110, OverlayTheme.TitleBarActive));
            var at = new PointF(labelRect.X + OverlayTheme.S(2f), labelRect.Y + OverlayTheme.S(1f));
            if (!active) OverlayUI.DrawTextMasked(g, label, OverlayTheme.FontUI, OverlayTheme.SizeSmall, new PointF(at.X + 1f, at.Y + 1f), Color.Black);
            OverlayUI.DrawTextMasked(g, label, OverlayTheme.FontUI, OverlayTheme.SizeSmall, at, Color.White);
        }

        private void DrawWindow(Graphics g, ComputerLayout layout, PointF cursor)
        {
            IOverlayPage page = _pages[_activeIndex];
            RectangleF window = WindowRect(layout);
            RectangleF pageRect = PageRect(layout);
            List<RectangleF> holes = ActiveMugshotHoles();

            using (OverlayUI.PushPaintHoles(holes))
                OverlayUI.DrawRaisedBevel(g, window, OverlayTheme.WindowFace);

            RectangleF title = TitleBarRect(layout);
            OverlayUI.FillMasked(g, title, OverlayTheme.TitleBarActive);
            RectangleF close = CloseButtonRect(layout);
            string text = OverlayUI.TruncateToWidth(Localization.L.Source(page.Title), OverlayTheme.FontTitle, OverlayTheme.SizeSmall,
                Math.Max(0f, close.X - title.X - OverlayTheme.S(12f)));
            OverlayUI.DrawTextMasked(g, text, OverlayTheme.FontTitle, OverlayTheme.SizeSmall,
                new PointF(title.X + OverlayTheme.S(6f), OverlayUI.CenterTextY(title, text, OverlayTheme.FontTitle, OverlayTheme.SizeSmall)),
                OverlayTheme.TextOnAccent);

            OverlayUI.DrawRaisedBevel(g, close, close.Contains(cursor) ? OverlayTheme.ButtonFaceHover : OverlayTheme.ButtonFace);
            float inset = close.Height * 0.28f;
            var x = new RectangleF(close.X + inset * 1.15f, close.Y + inset, close.Width - inset * 2.3f, close.Height - inset * 2f);
            float thick = Math.Max(OverlayTheme.S(1.6f), 1.5f);
            OverlayUI.DrawDiagonal(g, x.X, x.Y, x.Right, x.Bottom, thick, OverlayTheme.ChromeText);
            OverlayUI.DrawDiagonal(g, x.X, x.Bottom, x.Right, x.Y, thick, OverlayTheme.ChromeText);

            try { page.Draw(g, pageRect, cursor); }
            catch (Exception ex) { Game.LogTrivial("[pdComp] computer page draw: " + ex.Message); }
        }

        private void DrawTaskbar(Graphics g, ComputerLayout layout, PointF cursor)
        {
            RectangleF bar = layout.Taskbar;
            OverlayUI.FillMasked(g, bar, OverlayTheme.ButtonFace);
            OverlayUI.FillMasked(g, new RectangleF(bar.X, bar.Y + 1f, bar.Width, 1f), OverlayTheme.ButtonHighlight);

            RectangleF start = StartButtonRect(layout);
            if (_startMenuOpen) OverlayUI.DrawSunkenBevel(g, start, OverlayTheme.ButtonFace);
            else OverlayUI.DrawRaisedBevel(g, start, start.Contains(cursor) ? OverlayTheme.ButtonFaceHover : OverlayTheme.ButtonFace);
            string startText = Localization.L.Source("Start");
            OverlayUI.DrawTextMasked(g, startText, OverlayTheme.FontTitle, OverlayTheme.SizeSmall,
                new PointF(start.X + OverlayTheme.S(10f), OverlayUI.CenterTextY(start, startText, OverlayTheme.FontTitle, OverlayTheme.SizeSmall)),
                OverlayTheme.ChromeText);

            string clock = ClockService.Now(_config).ToString("HH:mm", CultureInfo.InvariantCulture);
            float trayW = OverlayTheme.S(70f);
            var tray = new RectangleF(bar.Right - trayW - OverlayTheme.S(3f), start.Y, trayW, start.Height);
            Win2kChrome.DrawSunkenFrame(g, tray, OverlayTheme.ButtonFace);
            SizeF cs = OverlayUI.MeasureTextCached(clock, OverlayTheme.FontUI, OverlayTheme.SizeSmall);
            OverlayUI.DrawTextMasked(g, clock, OverlayTheme.FontUI, OverlayTheme.SizeSmall,
                new PointF(tray.X + (tray.Width - cs.Width) / 2f, OverlayUI.CenterTextY(tray, clock, OverlayTheme.FontUI, OverlayTheme.SizeSmall)),
                OverlayTheme.ChromeText);

            if (_activeIndex < 0) return;
            // The open window's task button, shown pressed as the active task.
            var task = new RectangleF(start.Right + OverlayTheme.S(8f), start.Y, Math.Min(OverlayTheme.S(180f), tray.X - start.Right - OverlayTheme.S(16f)), start.Height);
            if (task.Width <= 0f) return;
            OverlayUI.DrawSunkenBevel(g, task, OverlayTheme.ButtonFaceHover);
            string taskText = OverlayUI.TruncateToWidth(Localization.L.Source(_pages[_activeIndex].Title), OverlayTheme.FontUI, OverlayTheme.SizeSmall,
                Math.Max(0f, task.Width - OverlayTheme.S(12f)));
            OverlayUI.DrawTextMasked(g, taskText, OverlayTheme.FontUI, OverlayTheme.SizeSmall,
                new PointF(task.X + OverlayTheme.S(6f), OverlayUI.CenterTextY(task, taskText, OverlayTheme.FontUI, OverlayTheme.SizeSmall)),
                OverlayTheme.ChromeText);
        }

        private void DrawStartMenu(Graphics g, ComputerLayout layout, PointF cursor)
        {
            OverlayUI.DrawRaisedBevel(g, StartMenuRect(layout), OverlayTheme.ButtonFace);
            for (int i = 0; i < _pages.Count; i++)
            {
                RectangleF item = StartMenuItemRect(layout, i);
                bool hover = item.Contains(cursor);
                if (hover) OverlayUI.FillMasked(g, item, OverlayTheme.TitleBarActive);
                string label = OverlayUI.TruncateToWidth(DisplayLabel(_pages[i].NavLabel), OverlayTheme.FontUI, OverlayTheme.SizeSmall, item.Width - OverlayTheme.S(16f));
                OverlayUI.DrawTextMasked(g, label, OverlayTheme.FontUI, OverlayTheme.SizeSmall,
                    new PointF(item.X + OverlayTheme.S(8f), OverlayUI.CenterTextY(item, label, OverlayTheme.FontUI, OverlayTheme.SizeSmall)),
                    hover ? OverlayTheme.TextOnAccent : OverlayTheme.ChromeText);
            }
        }

        private List<RectangleF> BuildCursorTextHoles(PointF cursor)
        {
            if (_config == null || !_config.HideTextBelowCursor) return null;
            var holes = new List<RectangleF>(8);
            if (_cursor != null && _cursor.HasSilhouette)
                _cursor.AddSilhouetteHoles(holes, cursor, OverlayTheme.S(CursorTextureHeight));
            else
                holes.Add(new RectangleF(cursor.X, cursor.Y, OverlayTheme.S(12f), OverlayTheme.S(18f)));
            return holes;
        }

        private void DrawCursor(Graphics g, PointF p)
        {
            if (_cursor != null && _cursor.Draw(g, p, OverlayTheme.S(CursorTextureHeight))) return;
            // No cursor art: a plain white staircase arrow with a black edge.
            float step = OverlayTheme.S(2f);
            for (int i = 0; i < 8; i++)
            {
                g.DrawRectangle(new RectangleF(p.X - 1f, p.Y + i * step - 1f, (i + 1) * step / 1.5f + 2f, step + 2f), Color.Black);
                g.DrawRectangle(new RectangleF(p.X, p.Y + i * step, (i + 1) * step / 1.5f, step), Color.White);
            }
        }

        // --- helpers ---------------------------------------------------------

        /// <summary>"PED LOOKUP" reads "Ped Lookup" under its icon, after localisation.</summary>
        private static string DisplayLabel(string navLabel)
        {
            string text = Localization.L.Source(navLabel ?? string.Empty);
            return CultureInfo.InvariantCulture.TextInfo.ToTitleCase(text.ToLowerInvariant());
        }

        /// <summary>"PED LOOKUP" looks for <c>ped-lookup.png</c> in the icon folder.</summary>
        private string IconPath(string navLabel)
        {
            string file = (navLabel ?? string.Empty).Trim().ToLowerInvariant().Replace(' ', '-') + ".png";
            return SysPath.Combine(_config?.DesktopIconFolder ?? "icons", file);
        }

        /// <summary>Loads the art the current config names and has not been tried yet.</summary>
        private void LoadArt()
        {
            if (_config == null) return;
            if (!_config.DesktopFullscreen) GetArt(_config.DesktopBezel, load: true);
            GetArt(_config.DesktopWallpaper, load: true);
            foreach (IOverlayPage page in _pages)
                GetArt(IconPath(page.NavLabel), load: true);
        }

        /// <summary>Art under the assets folder by relative path, or null when blank, missing,
        /// unloadable or (without <paramref name="load"/>) not loaded yet. Each path is tried
        /// once.</summary>
        private Art GetArt(string relativePath, bool load = false)
        {
            if (string.IsNullOrWhiteSpace(relativePath)) return null;
            lock (_art)
            {
                if (_art.TryGetValue(relativePath, out Art cached)) return cached;
            }
            if (!load) return null;

            Art art = null;
            string path = SysPath.Combine(AssetRoot, relativePath);
            if (File.Exists(path))
            {
                try
                {
                    Size size;
                    RectangleF opening;
                    using (var bmp = new Bitmap(path)) { size = bmp.Size; opening = FindOpening(bmp); }
                    Texture texture = Game.CreateTextureFromFile(path);
                    if (texture != null) art = new Art { Texture = texture, Size = size, Opening = opening };
                }
                catch (Exception ex)
                {
                    Game.LogTrivial("[pdComp] Computer texture load failed (" + path + "): " + ex.Message);
                }
            }
            lock (_art) _art[relativePath] = art;
            return art;
        }

        /// <summary>
        /// The see-through opening around the image's centre, found by walking out from the
        /// centre along its row and column to the first opaque pixel; empty when the centre is
        /// opaque. Lets any monitor image place the screen in its own opening.
        /// </summary>
        private static RectangleF FindOpening(Bitmap bmp)
        {
            int cx = bmp.Width / 2, cy = bmp.Height / 2;
            if (bmp.Width == 0 || bmp.Height == 0 || bmp.GetPixel(cx, cy).A > TextureLayout.AlphaThreshold) return RectangleF.Empty;
            int left = cx, right = cx, top = cy, bottom = cy;
            while (left > 0 && bmp.GetPixel(left - 1, cy).A <= TextureLayout.AlphaThreshold) left--;
            while (right < bmp.Width - 1 && bmp.GetPixel(right + 1, cy).A <= TextureLayout.AlphaThreshold) right++;
            while (top > 0 && bmp.GetPixel(cx, top - 1).A <= TextureLayout.AlphaThreshold) top--;
            while (bottom < bmp.Height - 1 && bmp.GetPixel(cx, bottom + 1).A <= TextureLayout.AlphaThreshold) bottom++;
            return new RectangleF(left / (float)bmp.Width, top / (float)bmp.Height,
                (right - left + 1) / (float)bmp.Width, (bottom - top + 1) / (float)bmp.Height);
        }

        private static void SafeCall(Action action, string what)
        {
            try { action(); }
            catch (Exception ex) { Game.LogTrivial("[pdComp] computer page " + what + ": " + ex.Message); }
        }

        private class Art
        {
            public Texture Texture;
            public Size Size;
            /// <summary>See-through screen opening as fractions of the image, or empty.</summary>
            public RectangleF Opening;
        }
    }
}
