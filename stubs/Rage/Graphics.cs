// Stands in for the game's plug-in host API: Graphics, the per-frame drawing surface handed to
// Game.RawFrameRender handlers. Each call draws onto the System.Drawing target the host set for
// the frame (Host.SetGraphicsTarget); with no target it draws nothing. Font sizes are in pixels.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using SD = System.Drawing;

namespace Rage
{
    public sealed class Graphics
    {
        private static readonly object _sync = new object();
        private static readonly Dictionary<string, Font> _fonts = new Dictionary<string, Font>(StringComparer.OrdinalIgnoreCase);
        private static SD.Graphics _measure;
        private static StringFormat _measureFormat;
        private readonly SD.Graphics _target;

        internal Graphics(SD.Graphics target) { _target = target; }

        public void DrawRectangle(RectangleF rectangle, Color color)
        {
            if (_target == null) return;
            lock (_sync)
                using (var brush = new SolidBrush(color))
                    _target.FillRectangle(brush, rectangle);
        }

        public void DrawText(string text, string fontName, float fontSize, PointF position, Color color)
        {
            if (_target == null || string.IsNullOrEmpty(text)) return;
            lock (_sync)
                using (var brush = new SolidBrush(color))
                {
                    _target.TextRenderingHint = TextRenderingHint.AntiAlias;
                    _target.DrawString(text, FontFor(fontName, fontSize), brush, position, StringFormat.GenericTypographic);
                }
        }

        public void DrawTexture(Texture texture, RectangleF rectangle)
        {
            DrawTexture(texture, rectangle, 0f, 0f, 1f, 1f);
        }

        /// <summary>u1,v1 - u2,v2 is the part of the texture drawn, as fractions of its size.</summary>
        public void DrawTexture(Texture texture, RectangleF rectangle, float u1, float v1, float u2, float v2)
        {
            if (_target == null || texture?.Image == null) return;
            var size = texture.Size;
            var source = new RectangleF(u1 * size.Width, v1 * size.Height, (u2 - u1) * size.Width, (v2 - v1) * size.Height);
            lock (_sync)
            {
                _target.InterpolationMode = InterpolationMode.HighQualityBilinear;
                _target.DrawImage(texture.Image, rectangle, source, GraphicsUnit.Pixel);
            }
        }

        /// <summary>Size of the text in pixels in that font (a generic sans font if the name is unknown).</summary>
        public static SizeF MeasureText(string text, string fontName, float fontSize)
        {
            if (string.IsNullOrEmpty(text)) return SizeF.Empty;
            lock (_sync)
            {
                if (_measure == null)
                {
                    _measure = SD.Graphics.FromImage(new Bitmap(1, 1));
                    _measureFormat = (StringFormat)StringFormat.GenericTypographic.Clone();
                    _measureFormat.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces;
                }
                return _measure.MeasureString(text, FontFor(fontName, fontSize), int.MaxValue, _measureFormat);
            }
        }

        /// <summary>Draws a plain placeholder where the game would draw a sprite (DRAW_SPRITE).</summary>
        internal static void DrawSprite(RectangleF rectangle)
        {
            var target = Host.FrameTarget;
            if (target == null) return;
            lock (_sync)
                using (var brush = new SolidBrush(Color.FromArgb(255, 128, 128, 128)))
                    target.FillRectangle(brush, rectangle);
        }

        private static Font FontFor(string name, float size)
        {
            size = Math.Max(1f, size);
            string key = (name ?? string.Empty) + "|" + size;
            if (_fonts.TryGetValue(key, out var font)) return font;
            try { font = new Font(string.IsNullOrWhiteSpace(name) ? FontFamily.GenericSansSerif.Name : name, size, GraphicsUnit.Pixel); }
            catch (ArgumentException) { font = new Font(FontFamily.GenericSansSerif, size, GraphicsUnit.Pixel); }
            _fonts[key] = font;
            return font;
        }
    }

    public sealed class GraphicsEventArgs : EventArgs
    {
        internal GraphicsEventArgs(Graphics graphics) { Graphics = graphics; }

        public Graphics Graphics { get; }
    }
}
