using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Rage;
using Graphics = Rage.Graphics;

namespace pdComp.UI.Overlay
{
    /// <summary>
    /// The pointer image, drawn with its tip (the top-left of its visible pixels) on the cursor.
    /// Its opaque shape is kept as a few row bands, so text under the pointer can be left out
    /// (config <c>HideTextBelowCursor</c>) without hiding a whole square around it.
    /// </summary>
    internal class CursorSprite
    {
        /// <summary>The silhouette is sampled in this many bands at most, so a large image
        /// still gives only a handful of holes.</summary>
        private const int MaxBands = 24;

        private readonly Texture _texture;
        private readonly RectangleF _source;
        private readonly float _aspect;
        /// <summary>Opaque spans in fractions of the visible area's height (x, y, w, h).</summary>
        private readonly List<RectangleF> _silhouette;

        private CursorSprite(Texture texture, RectangleF source, float aspect, List<RectangleF> silhouette)
        {
            _texture = texture;
            _source = source;
            _aspect = aspect;
            _silhouette = silhouette;
        }

        public bool HasSilhouette => _silhouette != null && _silhouette.Count > 0;

        /// <summary>Returns null when the texture cannot be made; callers then draw their own
        /// arrow.</summary>
        public static CursorSprite Load(string path, string label)
        {
            if (string.IsNullOrWhiteSpace(path)) return null;
            RectangleF source = TextureLayout.FullSource;
            float aspect = 1f;
            List<RectangleF> silhouette = null;
            try
            {
                using (var raw = Image.FromFile(path))
                using (var bmp = new Bitmap(raw))
                {
                    silhouette = ReadSilhouette(bmp, out source);
                    aspect = TextureLayout.SourceAspect(bmp.Size, source, 1f);
                }
            }
            catch (Exception ex)
            {
                Game.LogTrivial("[pdComp] " + label + " metadata load failed (" + path + "): " + ex.Message);
            }

            Texture texture = null;
            try { texture = Game.CreateTextureFromFile(path); }
            catch (Exception ex) { Game.LogTrivial("[pdComp] " + label + " load failed (" + path + "): " + ex.Message); }
            return texture == null ? null : new CursorSprite(texture, source, aspect, silhouette);
        }

        /// <summary>Draws the pointer <paramref name="height"/> pixels tall; false when there is
        /// nothing to draw.</summary>
        public bool Draw(Graphics g, PointF p, float height)
        {
            if (_texture == null || height <= 0f) return false;
            g.DrawTexture(_texture, new RectangleF(p.X, p.Y, height * _aspect, height),
                _source.X, _source.Y, _source.Right, _source.Bottom);
            return true;
        }

        /// <summary>Adds the pointer's opaque bands, placed and scaled as <see cref="Draw"/>
        /// would draw them, to <paramref name="sink"/>.</summary>
        public void AddSilhouetteHoles(List<RectangleF> sink, PointF p, float height)
        {
            if (sink == null || !HasSilhouette) return;
            foreach (RectangleF r in _silhouette)
                // Half a pixel of slack on each side hides the anti-aliased edge too.
                sink.Add(new RectangleF(p.X + r.X * height - 0.5f, p.Y + r.Y * height - 0.5f, r.Width * height + 1f, r.Height * height + 1f));
        }

        /// <summary>
        /// Finds the visible area, then splits it into horizontal bands and records, per band,
        /// the span from the leftmost to the rightmost opaque pixel. Bands with the same span are
        /// merged.
        /// </summary>
        private static List<RectangleF> ReadSilhouette(Bitmap bmp, out RectangleF source)
        {
            source = TextureLayout.FullSource;
            int w = bmp.Width, h = bmp.Height;
            var bands = new List<RectangleF>();
            if (w <= 0 || h <= 0) return bands;

            BitmapData data = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            var bytes = new byte[Math.Abs(data.Stride) * h];
            try { Marshal.Copy(data.Scan0, bytes, 0, bytes.Length); }
            finally { bmp.UnlockBits(data); }
            int stride = Math.Abs(data.Stride);

            // Per row: leftmost and rightmost opaque column, -1 when the row is empty.
            var left = new int[h];
            var right = new int[h];
            int minX = w, maxX = -1, minY = h, maxY = -1;
            for (int y = 0; y < h; y++)
            {
                left[y] = -1; right[y] = -1;
                for (int x = 0; x < w; x++)
                {
                    if (bytes[y * stride + x * 4 + 3] <= TextureLayout.AlphaThreshold) continue;
                    if (left[y] < 0) left[y] = x;
                    right[y] = x;
                }
                if (left[y] < 0) continue;
                minX = Math.Min(minX, left[y]); maxX = Math.Max(maxX, right[y]);
                minY = Math.Min(minY, y); maxY = y;
            }
            if (maxX < minX) return bands;

            source = new RectangleF((float)minX / w, (float)minY / h, (float)(maxX - minX + 1) / w, (float)(maxY - minY + 1) / h);
            float visibleH = maxY - minY + 1;
            int bandRows = Math.Max(1, (int)Math.Ceiling(visibleH / MaxBands));
            for (int top = minY; top <= maxY; top += bandRows)
            {
                int l = int.MaxValue, r = -1;
                int bottom = Math.Min(maxY, top + bandRows - 1);
                for (int y = top; y <= bottom; y++)
                {
                    if (left[y] < 0) continue;
                    l = Math.Min(l, left[y]); r = Math.Max(r, right[y]);
                }
                if (r < 0) continue;
                // Fractions of the visible height, measured from the visible top-left.
                var band = new RectangleF((l - minX) / visibleH, (top - minY) / visibleH, (r - l + 1) / visibleH, (bottom - top + 1) / visibleH);
                int last = bands.Count - 1;
                if (last >= 0 && Math.Abs(bands[last].X - band.X) < 1e-4f && Math.Abs(bands[last].Width - band.Width) < 1e-4f
                    && Math.Abs(bands[last].Bottom - band.Y) < 1e-4f)
                    bands[last] = new RectangleF(band.X, bands[last].Y, band.Width, band.Bottom - bands[last].Y);
                else
                    bands.Add(band);
            }
            return bands;
        }
    }
}
