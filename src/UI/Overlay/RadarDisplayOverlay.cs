using System;
using System.Drawing;
using System.Windows.Forms;
using pdComp.UI.Input;
using Rage;
using Graphics = Rage.Graphics;
using SysPath = System.IO.Path;

namespace pdComp.UI.Overlay
{
    /// <summary>
    /// The speed radar's head unit, drawn over the game while driving. Position and size are
    /// ratios of the screen kept in the config, so one saved layout fits every resolution.
    /// The scanner pushes readings through <see cref="Update"/> from its fiber; the render
    /// handler only reads the latest whole reading, so the two never share a half-built state.
    /// Placement mode lets the officer drag the unit and resize it with the wheel, and writes
    /// the result to config.ini when it ends.
    /// </summary>
    internal class RadarDisplayOverlay
    {
        private const string AssetRoot = "Plugins/LSPDFR/pdComp/assets";
        /// <summary>Width over height used when the asset cannot be read.</summary>
        private const float FallbackAspect = 2.6f;
        private const float MinWidthRatio = 0.2f;
        private const float MaxWidthRatio = 0.8f;
        /// <summary>One wheel notch or one +/- press changes the width by this share of the screen.</summary>
        private const float ResizeStep = 0.01f;

        private static readonly Color HousingColor = Color.FromArgb(235, 28, 30, 34);
        private static readonly Color WindowColor = Color.FromArgb(255, 8, 8, 8);
        private static readonly Color LabelColor = Color.FromArgb(255, 200, 204, 210);
        private static readonly Color TargetDigitColor = Color.FromArgb(255, 255, 72, 40);
        private static readonly Color PatrolDigitColor = Color.FromArgb(255, 90, 230, 110);
        private static readonly Color AlertColor = Color.FromArgb(255, 255, 30, 30);
        private static readonly Color PlacementColor = Color.FromArgb(255, 255, 200, 40);

        private readonly Config.PluginConfig _config;
        private readonly OverlayInput _input = new OverlayInput();
        private Texture _texture;
        private RectangleF _source = TextureLayout.FullSource;
        private float _aspect = FallbackAspect;
        private bool _started;
        private bool _placement;
        private bool _dragging;
        private PointF _dragOffset;
        // Replaced whole on every Update and only read by the render handler.
        private volatile RadarDisplayState _state = new RadarDisplayState();

        public RadarDisplayOverlay(Config.PluginConfig config)
        {
            _config = config;
        }

        public bool PlacementMode => _placement;

        public void Start()
        {
            if (_started) return;
            _started = true;
            LoadAsset();
            Game.RawFrameRender += OnFrame;
        }

        /// <summary>
        /// Ends placement first so a layout being edited when duty ends is still saved.
        /// </summary>
        public void Stop()
        {
            if (_placement) TogglePlacementMode();
            if (!_started) return;
            _started = false;
            Game.RawFrameRender -= OnFrame;
            _state = new RadarDisplayState();
        }

        public void Update(RadarDisplayState state)
        {
            _state = state ?? new RadarDisplayState();
        }

        /// <summary>
        /// Entering clears stale mouse state so an old press cannot start a drag; leaving saves
        /// the layout (and a threshold changed meanwhile) in one write.
        /// </summary>
        public void TogglePlacementMode()
        {
            _placement = !_placement;
            _dragging = false;
            if (_placement)
            {
                _input.Reset();
                Game.DisplayNotification("~b~pdComp Radar:~s~ layout mode. Drag the unit to move it, mouse wheel or ~y~+/-~s~ to resize, ~y~Up/Down~s~ for the threshold. Press the layout key again to save.");
                return;
            }

            if (_config == null) return;
            if (_config.Save(out var error))
            {
                var inv = System.Globalization.CultureInfo.InvariantCulture;
                Game.LogTrivial("[pdComp] radar display layout saved: x=" + _config.RadarDisplayXRatio.ToString("0.###", inv)
                    + " y=" + _config.RadarDisplayYRatio.ToString("0.###", inv) + " w=" + _config.RadarDisplayWidthRatio.ToString("0.###", inv));
                Game.DisplayNotification("~b~pdComp Radar:~s~ display layout saved.");
            }
            else
            {
                Game.LogTrivial("[pdComp] radar display layout save failed: " + error);
            }
        }

        /// <summary>
        /// Runs once a frame from the scanner's fiber. Moves and sizes the unit while placement
        /// mode is on and returns the threshold steps asked for with Up/Down (0 when none, and
        /// always 0 outside placement mode).
        /// </summary>
        public int TickPlacementInput()
        {
            if (!_placement || _config == null) return 0;

            _input.Tick(suppressHudCursor: false);
            PointF cursor = _input.Cursor;
            Size res = Game.Resolution;
            RectangleF unit = UnitRect(res);

            if (_input.LeftClicked && unit.Contains(cursor))
            {
                _dragging = true;
                _dragOffset = new PointF(cursor.X - unit.X, cursor.Y - unit.Y);
            }
            if (_dragging && _input.LeftDown && res.Width > 0 && res.Height > 0)
            {
                // Clamped so the whole unit stays on screen, which is also what UnitRect draws.
                float x = Clamp(cursor.X - _dragOffset.X, 0f, Math.Max(0f, res.Width - unit.Width));
                float y = Clamp(cursor.Y - _dragOffset.Y, 0f, Math.Max(0f, res.Height - unit.Height));
                _config.RadarDisplayXRatio = x / res.Width;
                _config.RadarDisplayYRatio = y / res.Height;
            }
            if (_input.LeftReleased) _dragging = false;

            int resize = _input.ScrollDelta;
            if (KeyInput.IsPressed(Keys.Oemplus) || KeyInput.IsPressed(Keys.Add)) resize++;
            if (KeyInput.IsPressed(Keys.OemMinus) || KeyInput.IsPressed(Keys.Subtract)) resize--;
            if (resize != 0)
            {
                // The same 0.2 to 0.8 range the config loader enforces, so a save reloads unchanged.
                _config.RadarDisplayWidthRatio = Clamp((float)_config.RadarDisplayWidthRatio + resize * ResizeStep, MinWidthRatio, MaxWidthRatio);
            }

            int steps = 0;
            if (KeyInput.IsPressed(Keys.Up)) steps++;
            if (KeyInput.IsPressed(Keys.Down)) steps--;
            return steps;
        }

        private void LoadAsset()
        {
            string asset = _config?.RadarDisplayAsset;
            if (string.IsNullOrWhiteSpace(asset)) return;
            string path = SysPath.Combine(AssetRoot, asset);
            _source = TextureLayout.DetectVisibleSourceRect(path, out Size size, "Radar display");
            _aspect = TextureLayout.SourceAspect(size, _source, FallbackAspect);
            try { _texture = Game.CreateTextureFromFile(path); }
            catch (Exception ex) { Game.LogTrivial("[pdComp] Radar display texture load failed (" + path + "): " + ex.Message); }
        }

        /// <summary>
        /// The unit's screen rectangle from the config ratios: X and Y place its top-left corner,
        /// the width ratio sets its width and the asset's aspect its height.
        /// </summary>
        private RectangleF UnitRect(Size res)
        {
            float w = res.Width * Clamp((float)(_config?.RadarDisplayWidthRatio ?? 0.3), MinWidthRatio, MaxWidthRatio);
            float h = w / Math.Max(0.1f, _aspect);
            float x = Clamp(res.Width * (float)(_config?.RadarDisplayXRatio ?? 0.68), 0f, Math.Max(0f, res.Width - w));
            float y = Clamp(res.Height * (float)(_config?.RadarDisplayYRatio ?? 0.76), 0f, Math.Max(0f, res.Height - h));
            return new RectangleF(x, y, w, h);
        }

        private void OnFrame(object sender, GraphicsEventArgs e)
        {
            try
            {
                // The terminal and the tablet cover the screen; the unit would only sit on top.
                if ((Main.Overlay != null && Main.Overlay.IsOpen) || (Main.Tablet != null && Main.Tablet.IsOpen)) return;
                RadarDisplayState state = _state;
                bool show = _placement || (state.Visible && (_config == null || _config.RadarDisplayEnabled));
                if (!show) return;

                Graphics g = e.Graphics;
                RectangleF unit = UnitRect(Game.Resolution);
                DrawHousing(g, unit);
                DrawReadout(g, unit, state);
                if (_placement) DrawPlacement(g, unit, _input.Cursor);
            }
            catch (Exception ex)
            {
                Game.LogTrivial("[pdComp] radar display render: " + ex.Message);
            }
        }

        private void DrawHousing(Graphics g, RectangleF r)
        {
            if (_texture != null)
            {
                g.DrawTexture(_texture, r, _source.X, _source.Y, _source.Right, _source.Bottom);
                return;
            }
            g.DrawRectangle(r, HousingColor);
        }

        /// <summary>
        /// Three windows (front target, rear target, patrol car) with the alert threshold below.
        /// A target window blinks red while its antenna holds a speeder.
        /// </summary>
        private void DrawReadout(Graphics g, RectangleF r, RadarDisplayState state)
        {
            string unit = _config?.RadarMetric.ToString() ?? "MPH";
            bool blinkOn = DateTime.UtcNow.Millisecond < 600;
            float windowW = r.Width * 0.27f;
            float gap = (r.Width - windowW * 3f) / 4f;
            float windowY = r.Y + r.Height * 0.24f;
            float windowH = r.Height * 0.46f;
            float labelSize = Math.Max(6f, r.Height * 0.1f);

            DrawWindow(g, new RectangleF(r.X + gap, windowY, windowW, windowH), "FRONT",
                state.FrontSpeed, TargetDigitColor, state.FrontAlert, blinkOn, labelSize);
            DrawWindow(g, new RectangleF(r.X + gap * 2f + windowW, windowY, windowW, windowH), "REAR",
                state.RearSpeed, TargetDigitColor, state.RearAlert, blinkOn, labelSize);
            DrawWindow(g, new RectangleF(r.X + gap * 3f + windowW * 2f, windowY, windowW, windowH), "PATROL",
                state.PatrolSpeed, PatrolDigitColor, false, blinkOn, labelSize);

            string limit = "LIMIT " + state.SpeedLimit + " " + unit;
            SizeF sz = OverlayUI.MeasureTextCached(limit, OverlayTheme.FontTitle, labelSize);
            g.DrawText(limit, OverlayTheme.FontTitle, labelSize,
                new PointF(r.X + (r.Width - sz.Width) / 2f, windowY + windowH + r.Height * 0.08f), LabelColor);
        }

        private static void DrawWindow(Graphics g, RectangleF w, string label, int? speed, Color digits,
            bool alert, bool blinkOn, float labelSize)
        {
            SizeF lsz = OverlayUI.MeasureTextCached(label, OverlayTheme.FontTitle, labelSize);
            g.DrawText(label, OverlayTheme.FontTitle, labelSize,
                new PointF(w.X + (w.Width - lsz.Width) / 2f, w.Y - labelSize * 1.5f), alert ? AlertColor : LabelColor);

            if (alert && blinkOn)
            {
                float b = Math.Max(2f, w.Height * 0.05f);
                g.DrawRectangle(new RectangleF(w.X - b, w.Y - b, w.Width + b * 2f, w.Height + b * 2f), AlertColor);
            }
            g.DrawRectangle(w, WindowColor);

            string text = speed.HasValue ? speed.Value.ToString() : "--";
            float size = w.Height * 0.62f;
            SizeF sz = OverlayUI.MeasureTextCached(text, OverlayTheme.FontTitle, size);
            g.DrawText(text, OverlayTheme.FontTitle, size,
                new PointF(w.Right - sz.Width - w.Width * 0.08f, w.Y + (w.Height - sz.Height) / 2f),
                alert && blinkOn ? AlertColor : digits);
        }

        /// <summary>A frame around the unit, the key help above it and a small cursor mark.</summary>
        private static void DrawPlacement(Graphics g, RectangleF r, PointF cursor)
        {
            const float t = 2f;
            OverlayUI.StrokeRect(g, new RectangleF(r.X - t, r.Y - t, r.Width + t * 2f, r.Height + t * 2f), PlacementColor, t);

            const string help = "LAYOUT: drag to move | wheel or +/- to resize | Up/Down threshold | layout key saves";
            float size = 14f;
            SizeF sz = OverlayUI.MeasureTextCached(help, OverlayTheme.FontUI, size);
            float y = r.Y - sz.Height - 8f;
            if (y < 0f) y = r.Bottom + 8f;
            g.DrawRectangle(new RectangleF(r.X, y - 2f, sz.Width + 12f, sz.Height + 4f), HousingColor);
            g.DrawText(help, OverlayTheme.FontUI, size, new PointF(r.X + 6f, y), PlacementColor);

            g.DrawRectangle(new RectangleF(cursor.X - 8f, cursor.Y - 1f, 17f, 2f), PlacementColor);
            g.DrawRectangle(new RectangleF(cursor.X - 1f, cursor.Y - 8f, 2f, 17f), PlacementColor);
        }

        private static float Clamp(float v, float min, float max) => v < min ? min : (v > max ? max : v);
    }
}
