/*
 * Loads an image file and finds the bounding box of pixels whose alpha is above AlphaThreshold. It
 * returns that box scaled to 0..1 of the image size. FullSource, the whole image, is returned for
 * a blank path, a load failure or a fully transparent image. SourceAspect turns the pixel size and
 * a normalized rectangle into a width-to-height ratio.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using Rage;

namespace pdComp.UI.Overlay
{
    /// <summary>
    /// Texture helpers: finds the non-transparent area of an image and the aspect ratio of a source rectangle.
    /// </summary>
    internal static class TextureLayout
    {
        public static readonly RectangleF FullSource = new RectangleF(0, 0, 1, 1);
        /// <summary>Alpha at or below which a pixel counts as transparent.</summary>
        internal const int AlphaThreshold = 16;

        public static RectangleF DetectVisibleSourceRect(string path, out Size size, string label)
        {
            // Size stays empty on a blank path or failure, and SourceAspect then returns its
            // fallback.
            size = Size.Empty;
            if (string.IsNullOrWhiteSpace(path)) return FullSource;
            try
            {
                // The copy into a new Bitmap is what the pixel scan reads, and it is disposed
                // along with the loaded image.
                using (var raw = Image.FromFile(path))
                using (var bmp = new Bitmap(raw))
                {
                    size = new Size(bmp.Width, bmp.Height);
                    return DetectVisibleSourceRect(bmp);
                }
            }
            catch (Exception ex)
            {
                Game.LogTrivial("[pdComp] " + label + " texture metadata load failed (" + path + "): " + ex.Message);
                return FullSource;
            }
        }

        public static float SourceAspect(Size size, RectangleF source, float fallback)
        {
            if (size.Width <= 0 || size.Height <= 0 || source.Width <= 0 || source.Height <= 0) return fallback;
            // A 200×100 image with a source of width 0.5 and height 1 gives 100 / 100 = 1.
            return (size.Width * source.Width) / Math.Max(1f, size.Height * source.Height);
        }

        private static RectangleF DetectVisibleSourceRect(Bitmap bitmap)
        {
            var rect = new Rectangle(0, 0, bitmap.Width, bitmap.Height);
            // Locking as 32bpp ARGB makes each pixel 4 bytes in B, G, R, A order, so alpha is the
            // byte at offset 3.
            var data = bitmap.LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadOnly,
                System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            try
            {
                int count = Math.Abs(data.Stride) * data.Height;
                var bytes = new byte[count];
                Marshal.Copy(data.Scan0, bytes, 0, count);

                int min_x = bitmap.Width, min_y = bitmap.Height, max_x = -1, max_y = -1;
                for (int y = 0; y < bitmap.Height; y++)
                {
                    int row = y * data.Stride;
                    for (int x = 0; x < bitmap.Width; x++)
                    {
                        int idx = row + x * 4;
                        // This skips any index outside the copied buffer, such as those from a
                        // negative stride.
                        if (idx < 0 || idx + 3 >= bytes.Length) continue;
                        if (bytes[idx + 3] <= AlphaThreshold) continue;
                        if (x < min_x) min_x = x;
                        if (x > max_x) max_x = x;
                        if (y < min_y) min_y = y;
                        if (y > max_y) max_y = y;
                    }
                }

                // No pixel passed the alpha test, so the max values are still -1.
                if (max_x < min_x || max_y < min_y) return FullSource;
                // Adding 1 counts the last pixel. For a width of 100 with opaque columns 10 to 59,
                // x is 0.1 and the width is 0.5.
                return new RectangleF(
                    (float)min_x / bitmap.Width,
                    (float)min_y / bitmap.Height,
                    (float)(max_x - min_x + 1) / bitmap.Width,
                    (float)(max_y - min_y + 1) / bitmap.Height);
            }
            finally { bitmap.UnlockBits(data); }
        }
    }

}
