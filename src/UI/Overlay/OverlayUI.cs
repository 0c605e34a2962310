using System;
using System.Collections.Generic;
using System.Drawing;
using pdComp.Localization;
using Rage;
using Graphics = Rage.Graphics;

namespace pdComp.UI.Overlay
{
    /// <summary>
    /// The drawing vocabulary of the overlays, on top of the host's <see cref="Graphics"/>, which
    /// only fills rectangles, draws textures and draws text.
    /// <para>
    /// Masking: the host cannot clip, and it draws all text of a frame above all rectangles. So
    /// everything drawn through <see cref="FillMasked"/> and <see cref="DrawTextMasked"/> is masked
    /// here: it stays inside the clip set by <see cref="PushClip"/>, and out of the holes set by
    /// <see cref="PushPaintHoles"/> (places nothing may cover, such as the mugshot cut-outs the
    /// photo shows through) and, for text only, <see cref="PushTextHoles"/> (places something is
    /// drawn over later, such as the cursor, which text would otherwise cover). Each push lasts
    /// until the scope it returns is disposed. A fill is split into the visible sub-rectangles;
    /// text cannot be cut across, so a line that does not fit the clip's height is left out and,
    /// along the line, only the characters clear of the clip edges and the holes are drawn.
    /// </para>
    /// Shapes the host has no primitive for (rounded corners, circles, arcs, slanted lines) are
    /// filled as stacks of thin horizontal spans that never overlap, so translucent colours blend
    /// evenly.
    /// </summary>
    internal static class OverlayUI
    {
        private const string Ellipsis = "...";
        private const int MeasureCacheLimit = 8192;

        private static RectangleF? _clip;
        // Hole lists are never changed in place: a push installs a longer copy and its scope puts
        // the previous list back, so nested and unwinding scopes restore exactly what they found.
        private static List<RectangleF> _textHoles = new List<RectangleF>();
        private static List<RectangleF> _paintHoles = new List<RectangleF>();

        private static readonly object _measureLock = new object();
        private static readonly Dictionary<(string, string, float), SizeF> _measureCache =
            new Dictionary<(string, string, float), SizeF>();

        /// <summary>One line of <see cref="WrapTextLines"/>.</summary>
        public struct WrappedTextLine
        {
            public string Text;
        }

        // --- masking -----------------------------------------------------------------

        /// <summary>Restores the masking state that was current before a push.</summary>
        private sealed class Scope : IDisposable
        {
            private Action _restore;
            public Scope(Action restore) { _restore = restore; }

            public void Dispose()
            {
                // A second Dispose does nothing, so it cannot undo a later push.
                Action restore = _restore;
                _restore = null;
                restore?.Invoke();
            }
        }

        /// <summary>Narrows the clip to its intersection with the current one.</summary>
        public static IDisposable PushClip(RectangleF clip)
        {
            RectangleF? previous = _clip;
            _clip = previous.HasValue ? RectangleF.Intersect(previous.Value, clip) : clip;
            return new Scope(() => _clip = previous);
        }

        /// <summary>Adds holes for masked text only. Null adds none.</summary>
        public static IDisposable PushTextHoles(IEnumerable<RectangleF> holes)
        {
            List<RectangleF> previous = _textHoles;
            _textHoles = Extend(previous, holes);
            return new Scope(() => _textHoles = previous);
        }

        /// <summary>Adds holes for masked fills and masked text alike. Null adds none.</summary>
        public static IDisposable PushPaintHoles(IEnumerable<RectangleF> holes)
        {
            List<RectangleF> previous = _paintHoles;
            _paintHoles = Extend(previous, holes);
            return new Scope(() => _paintHoles = previous);
        }

        private static List<RectangleF> Extend(List<RectangleF> current, IEnumerable<RectangleF> holes)
        {
            if (holes == null) return current;
            var next = new List<RectangleF>(current);
            foreach (RectangleF hole in holes)
                if (hole.Width > 0f && hole.Height > 0f) next.Add(hole);
            return next;
        }

        public static void FillMasked(Graphics g, RectangleF r, Color color)
        {
            // The negated tests also reject NaN sizes.
            if (g == null || color.A == 0 || !(r.Width > 0f) || !(r.Height > 0f)) return;
            if (_clip.HasValue)
            {
                r = RectangleF.Intersect(r, _clip.Value);
                if (r.Width <= 0f || r.Height <= 0f) return;
            }
            if (_paintHoles.Count == 0) { g.DrawRectangle(r, color); return; }
            foreach (RectangleF piece in Subtract(r, _paintHoles)) g.DrawRectangle(piece, color);
        }

        /// <summary>Fills r except the given holes (on top of the masking in force).</summary>
        public static void PaintWithHoles(Graphics g, RectangleF r, Color color, IEnumerable<RectangleF> holes)
        {
            if (holes == null) { FillMasked(g, r, color); return; }
            foreach (RectangleF piece in Subtract(r, holes)) FillMasked(g, piece, color);
        }

        /// <summary>
        /// Draws the texture over r except the hole, each visible piece with the matching part of
        /// the image, so the picture does not shift or stretch around the hole.
        /// </summary>
        public static void DrawTextureWithHole(Graphics g, Texture texture, RectangleF r, RectangleF hole)
        {
            if (g == null || texture == null || !(r.Width > 0f) || !(r.Height > 0f)) return;
            foreach (RectangleF piece in Subtract(r, new[] { hole }))
            {
                RectangleF visible = piece;
                if (_clip.HasValue) visible = RectangleF.Intersect(visible, _clip.Value);
                if (visible.Width <= 0f || visible.Height <= 0f) continue;
                foreach (RectangleF p in Subtract(visible, _paintHoles))
                {
                    g.DrawTexture(texture, p,
                        (p.X - r.X) / r.Width, (p.Y - r.Y) / r.Height,
                        (p.Right - r.X) / r.Width, (p.Bottom - r.Y) / r.Height);
                }
            }
        }

        /// <summary>
        /// Splits r into the rectangles not covered by any hole: around each hole, a band above and
        /// below across the full width and the parts left and right of it in between.
        /// </summary>
        private static List<RectangleF> Subtract(RectangleF r, IEnumerable<RectangleF> holes)
        {
            var pieces = new List<RectangleF> { r };
            foreach (RectangleF h in holes)
            {
                if (!(h.Width > 0f) || !(h.Height > 0f)) continue;
                var next = new List<RectangleF>(pieces.Count + 3);
                foreach (RectangleF p in pieces)
                {
                    if (!(p.Left < h.Right && h.Left < p.Right && p.Top < h.Bottom && h.Top < p.Bottom))
                    {
                        next.Add(p);
                        continue;
                    }
                    float top = Math.Max(p.Top, h.Top);
                    float bottom = Math.Min(p.Bottom, h.Bottom);
                    if (h.Top > p.Top) next.Add(new RectangleF(p.X, p.Y, p.Width, h.Top - p.Y));
                    if (h.Bottom < p.Bottom) next.Add(new RectangleF(p.X, h.Bottom, p.Width, p.Bottom - h.Bottom));
                    if (h.Left > p.Left) next.Add(new RectangleF(p.X, top, h.Left - p.X, bottom - top));
                    if (h.Right < p.Right) next.Add(new RectangleF(h.Right, top, p.Right - h.Right, bottom - top));
                }
                pieces = next;
            }
            return pieces;
        }

        /// <summary>
        /// Draws text under the masking in force. A line is drawn only if its box fits the clip's
        /// height, with a fifth of the line height allowed for the blank space fonts leave above and
        /// below the glyphs; along the line, runs of characters are drawn where they are clear of
        /// the clip edges and of every text or paint hole.
        /// </summary>
        public static void DrawTextMasked(Graphics g, string text, string font, float size, PointF position, Color color)
        {
            if (g == null || string.IsNullOrEmpty(text) || color.A == 0) return;
            if (!_clip.HasValue && _textHoles.Count == 0 && _paintHoles.Count == 0)
            {
                g.DrawText(text, font, size, position, color);
                return;
            }

            SizeF measured = MeasureTextCached(text, font, size);
            var box = new RectangleF(position, measured);
            float left = float.NegativeInfinity, right = float.PositiveInfinity;
            if (_clip.HasValue)
            {
                RectangleF clip = _clip.Value;
                float slack = measured.Height * 0.2f;
                if (box.Top < clip.Top - slack || box.Bottom > clip.Bottom + slack) return;
                left = clip.Left;
                right = clip.Right;
            }

            var blockers = new List<RectangleF>();
            AddBlockers(blockers, _textHoles, box);
            AddBlockers(blockers, _paintHoles, box);
            if (blockers.Count == 0 && box.Left >= left && box.Right <= right)
            {
                g.DrawText(text, font, size, position, color);
                return;
            }

            // Character edges come from measuring each prefix; a surrogate pair stays one character.
            int runStart = -1;
            float runX = 0f;
            int start = 0;
            float startX = position.X;
            for (int end = 1; end <= text.Length; end++)
            {
                if (end < text.Length && char.IsLowSurrogate(text[end])) continue;
                float endX = position.X + MeasureTextCached(text.Substring(0, end), font, size).Width;
                bool visible = startX >= left - 0.5f && endX <= right + 0.5f && !HitsAny(blockers, startX, endX);
                if (visible && runStart < 0) { runStart = start; runX = startX; }
                if (!visible && runStart >= 0)
                {
                    DrawRun(g, text.Substring(runStart, start - runStart), font, size, runX, position.Y, color);
                    runStart = -1;
                }
                start = end;
                startX = endX;
            }
            if (runStart >= 0) DrawRun(g, text.Substring(runStart), font, size, runX, position.Y, color);
        }

        private static void AddBlockers(List<RectangleF> sink, List<RectangleF> holes, RectangleF box)
        {
            foreach (RectangleF h in holes)
                if (h.Top < box.Bottom && box.Top < h.Bottom && h.Left < box.Right && box.Left < h.Right) sink.Add(h);
        }

        private static bool HitsAny(List<RectangleF> blockers, float x0, float x1)
        {
            foreach (RectangleF h in blockers)
                if (x0 < h.Right && h.Left < x1) return true;
            return false;
        }

        private static void DrawRun(Graphics g, string run, string font, float size, float x, float y, Color color)
        {
            if (!string.IsNullOrWhiteSpace(run)) g.DrawText(run, font, size, new PointF(x, y), color);
        }

        // --- text measuring ----------------------------------------------------------

        /// <summary>
        /// Measures through the host once per text, font and size: pages measure the same labels
        /// every frame. The cache starts over when it grows past 8192 entries.
        /// </summary>
        public static SizeF MeasureTextCached(string text, string font, float size)
        {
            if (string.IsNullOrEmpty(text)) return SizeF.Empty;
            var key = (text, font ?? string.Empty, size);
            SizeF measured;
            lock (_measureLock)
            {
                if (_measureCache.TryGetValue(key, out measured)) return measured;
            }
            measured = Graphics.MeasureText(text, font, size);
            lock (_measureLock)
            {
                if (_measureCache.Count >= MeasureCacheLimit) _measureCache.Clear();
                _measureCache[key] = measured;
            }
            return measured;
        }

        /// <summary>Top y that centres the text's measured height in r (an empty text is measured as "X").</summary>
        public static float CenterTextY(RectangleF r, string text, string font, float size)
        {
            SizeF measured = MeasureTextCached(string.IsNullOrEmpty(text) ? "X" : text, font, size);
            return r.Y + (r.Height - measured.Height) / 2f;
        }

        /// <summary>
        /// The text, or its longest prefix that fits with "..." added; empty when not even "..." fits.
        /// </summary>
        public static string TruncateToWidth(string text, string font, float size, float maxWidth)
        {
            if (string.IsNullOrEmpty(text) || !(maxWidth > 0f)) return string.Empty;
            if (MeasureTextCached(text, font, size).Width <= maxWidth) return text;
            if (MeasureTextCached(Ellipsis, font, size).Width > maxWidth) return string.Empty;
            int lo = 0, hi = text.Length - 1;
            while (lo < hi)
            {
                int mid = (lo + hi + 1) / 2;
                if (MeasureTextCached(Prefix(text, mid) + Ellipsis, font, size).Width <= maxWidth) lo = mid;
                else hi = mid - 1;
            }
            return Prefix(text, lo) + Ellipsis;
        }

        /// <summary>The text cut to maxChars characters, the last three of them "...".</summary>
        public static string Truncate(string text, int maxChars)
        {
            if (string.IsNullOrEmpty(text) || maxChars <= 0) return string.Empty;
            if (text.Length <= maxChars) return text;
            if (maxChars <= Ellipsis.Length) return text.Substring(0, maxChars);
            return Prefix(text, maxChars - Ellipsis.Length) + Ellipsis;
        }

        /// <summary>First n characters without trailing spaces and without half a surrogate pair.</summary>
        private static string Prefix(string text, int n)
        {
            if (n > 0 && n < text.Length && char.IsLowSurrogate(text[n])) n--;
            return text.Substring(0, n).TrimEnd();
        }

        /// <summary>
        /// Breaks the text at spaces into lines no wider than maxWidth, keeping its line breaks; a
        /// word wider than a line is broken between characters. Empty text gives no lines; with no
        /// width to wrap to, each paragraph stays one line.
        /// </summary>
        public static List<WrappedTextLine> WrapTextLines(string text, string font, float size, float maxWidth)
        {
            var lines = new List<WrappedTextLine>();
            if (string.IsNullOrEmpty(text)) return lines;
            foreach (string paragraph in text.Replace("\r\n", "\n").Split('\n'))
            {
                if (!(maxWidth > 0f) || string.IsNullOrWhiteSpace(paragraph))
                {
                    lines.Add(new WrappedTextLine { Text = paragraph.Trim() });
                    continue;
                }
                string current = string.Empty;
                foreach (string word in paragraph.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string candidate = current.Length == 0 ? word : current + " " + word;
                    if (MeasureTextCached(candidate, font, size).Width <= maxWidth) { current = candidate; continue; }
                    if (current.Length > 0) lines.Add(new WrappedTextLine { Text = current });
                    string rest = word;
                    while (rest.Length > 1 && MeasureTextCached(rest, font, size).Width > maxWidth)
                    {
                        int fit = FitChars(rest, font, size, maxWidth);
                        lines.Add(new WrappedTextLine { Text = rest.Substring(0, fit) });
                        rest = rest.Substring(fit);
                    }
                    current = rest;
                }
                if (current.Length > 0) lines.Add(new WrappedTextLine { Text = current });
            }
            return lines;
        }

        /// <summary>How many leading characters fit maxWidth; at least one, so wrapping always advances.</summary>
        private static int FitChars(string word, string font, float size, float maxWidth)
        {
            int lo = 1, hi = word.Length - 1;
            while (lo < hi)
            {
                int mid = (lo + hi + 1) / 2;
                if (MeasureTextCached(word.Substring(0, mid), font, size).Width <= maxWidth) lo = mid;
                else hi = mid - 1;
            }
            if (lo < word.Length && char.IsLowSurrogate(word[lo])) lo = lo > 1 ? lo - 1 : lo + 1;
            return lo;
        }

        /// <summary>
        /// Draws wrapped text from the top of r, one line every size + S(4) (the step the pages
        /// use to reserve height for it), while lines start inside r. With maxLines above zero,
        /// the last kept line ends in "..." when text was left out.
        /// </summary>
        public static void DrawWrappedText(Graphics g, RectangleF r, string text, string font, float size, Color color, int maxLines = 0)
        {
            List<WrappedTextLine> lines = WrapTextLines(text, font, size, r.Width);
            float lineH = size + OverlayTheme.S(4f);
            int limit = maxLines > 0 ? Math.Min(maxLines, lines.Count) : lines.Count;
            for (int i = 0; i < limit; i++)
            {
                float y = r.Y + i * lineH;
                if (i > 0 && y + size > r.Bottom) break;
                string line = lines[i].Text;
                if (i == limit - 1 && lines.Count > limit)
                    line = TruncateToWidth(line + Ellipsis, font, size, r.Width);
                DrawTextMasked(g, line, font, size, new PointF(r.X, y), color);
            }
        }

        // --- shapes --------------------------------------------------------------------

        /// <summary>Fills r with its corners rounded; the corner rows are spans inset along the circle.</summary>
        public static void FillRoundedRect(Graphics g, RectangleF r, Color color, float radius)
        {
            if (!(r.Width > 0f) || !(r.Height > 0f)) return;
            float rad = Math.Min(radius, Math.Min(r.Width, r.Height) / 2f);
            if (!(rad >= 1f)) { FillMasked(g, r, color); return; }
            int rows = (int)Math.Ceiling(rad);
            float rowH = rad / rows;
            for (int i = 0; i < rows; i++)
            {
                float inset = CircleInset(rad, rad - (i + 0.5f) * rowH);
                float w = r.Width - inset * 2f;
                FillMasked(g, new RectangleF(r.X + inset, r.Y + i * rowH, w, rowH), color);
                FillMasked(g, new RectangleF(r.X + inset, r.Bottom - (i + 1) * rowH, w, rowH), color);
            }
            FillMasked(g, new RectangleF(r.X, r.Y + rad, r.Width, r.Height - rad * 2f), color);
        }

        /// <summary>
        /// Outlines r with rounded corners, the stroke lying inside r. Rows within the stroke's
        /// thickness of the top or bottom edge are whole spans; the other corner rows are the two
        /// pieces of the ring between the outer and inner circle.
        /// </summary>
        public static void StrokeRoundedRect(Graphics g, RectangleF r, Color color, float radius, float thickness)
        {
            if (!(r.Width > 0f) || !(r.Height > 0f) || !(thickness > 0f)) return;
            float rad = Math.Min(radius, Math.Min(r.Width, r.Height) / 2f);
            if (!(rad >= 1f)) { StrokeRect(g, r, color, thickness); return; }
            float t = Math.Min(thickness, rad);
            float inner = rad - t;
            int rows = (int)Math.Ceiling(rad);
            float rowH = rad / rows;
            for (int i = 0; i < rows; i++)
            {
                float dy = rad - (i + 0.5f) * rowH;
                float outerInset = CircleInset(rad, dy);
                float yTop = r.Y + i * rowH;
                float yBottom = r.Bottom - (i + 1) * rowH;
                if (dy >= inner)
                {
                    FillMasked(g, new RectangleF(r.X + outerInset, yTop, r.Width - outerInset * 2f, rowH), color);
                    FillMasked(g, new RectangleF(r.X + outerInset, yBottom, r.Width - outerInset * 2f, rowH), color);
                    continue;
                }
                float innerInset = rad - (float)Math.Sqrt(inner * inner - dy * dy);
                float w = innerInset - outerInset;
                FillMasked(g, new RectangleF(r.X + outerInset, yTop, w, rowH), color);
                FillMasked(g, new RectangleF(r.Right - innerInset, yTop, w, rowH), color);
                FillMasked(g, new RectangleF(r.X + outerInset, yBottom, w, rowH), color);
                FillMasked(g, new RectangleF(r.Right - innerInset, yBottom, w, rowH), color);
            }
            FillMasked(g, new RectangleF(r.X, r.Y + rad, t, r.Height - rad * 2f), color);
            FillMasked(g, new RectangleF(r.Right - t, r.Y + rad, t, r.Height - rad * 2f), color);
        }

        /// <summary>How far in from the bounding square a circle of radius rad is at dy from its centre.</summary>
        private static float CircleInset(float rad, float dy)
        {
            return rad - (float)Math.Sqrt(Math.Max(0f, rad * rad - dy * dy));
        }

        /// <summary>Outlines r with the stroke inside it; the sides do not overlap, so translucent strokes stay even.</summary>
        public static void StrokeRect(Graphics g, RectangleF r, Color color, float thickness)
        {
            if (!(r.Width > 0f) || !(r.Height > 0f)) return;
            float t = Math.Min(thickness, Math.Min(r.Width, r.Height) / 2f);
            if (!(t > 0f)) return;
            FillMasked(g, new RectangleF(r.X, r.Y, r.Width, t), color);
            FillMasked(g, new RectangleF(r.X, r.Bottom - t, r.Width, t), color);
            FillMasked(g, new RectangleF(r.X, r.Y + t, t, r.Height - t * 2f), color);
            FillMasked(g, new RectangleF(r.Right - t, r.Y + t, t, r.Height - t * 2f), color);
        }

        public static void FillCircle(Graphics g, float cx, float cy, float radius, Color color)
        {
            if (!(radius > 0f)) return;
            FillRoundedRect(g, new RectangleF(cx - radius, cy - radius, radius * 2f, radius * 2f), color, radius);
        }

        /// <summary>A ring of the given thickness centred on the circle of the given radius.</summary>
        public static void StrokeCircle(Graphics g, float cx, float cy, float radius, float thickness, Color color)
        {
            if (!(radius > 0f) || !(thickness > 0f)) return;
            float outer = radius + thickness / 2f;
            StrokeRoundedRect(g, new RectangleF(cx - outer, cy - outer, outer * 2f, outer * 2f), color, outer, thickness);
        }

        /// <summary>
        /// The part of a ring (centred on radius, thickness wide) from startAngle to endAngle, in
        /// radians with y pointing down, so π to 2π is the upper half. Drawn as short four-sided
        /// pieces of about two pixels of arc each.
        /// </summary>
        public static void StrokeArc(Graphics g, float cx, float cy, float radius, double startAngle, double endAngle, float thickness, Color color)
        {
            if (!(radius > 0f) || !(thickness > 0f)) return;
            float rOut = radius + thickness / 2f;
            float rIn = Math.Max(0f, radius - thickness / 2f);
            double sweep = endAngle - startAngle;
            int segments = Math.Max(4, Math.Min(64, (int)Math.Ceiling(Math.Abs(sweep) * rOut / 2.0)));
            for (int i = 0; i < segments; i++)
            {
                double a0 = startAngle + sweep * i / segments;
                double a1 = startAngle + sweep * (i + 1) / segments;
                FillConvex(g, new[]
                {
                    OnCircle(cx, cy, rOut, a0), OnCircle(cx, cy, rOut, a1),
                    OnCircle(cx, cy, rIn, a1), OnCircle(cx, cy, rIn, a0),
                }, color);
            }
        }

        private static PointF OnCircle(float cx, float cy, float radius, double angle)
        {
            return new PointF(cx + (float)Math.Cos(angle) * radius, cy + (float)Math.Sin(angle) * radius);
        }

        /// <summary>A straight stroke of the given thickness between two points, at any angle.</summary>
        public static void DrawDiagonal(Graphics g, float x0, float y0, float x1, float y1, float thickness, Color color)
        {
            if (!(thickness > 0f)) return;
            float dx = x1 - x0, dy = y1 - y0;
            float len = (float)Math.Sqrt(dx * dx + dy * dy);
            float half = thickness / 2f;
            if (len < 0.01f)
            {
                FillMasked(g, new RectangleF(x0 - half, y0 - half, thickness, thickness), color);
                return;
            }
            float nx = -dy / len * half, ny = dx / len * half;
            FillConvex(g, new[]
            {
                new PointF(x0 + nx, y0 + ny), new PointF(x1 + nx, y1 + ny),
                new PointF(x1 - nx, y1 - ny), new PointF(x0 - nx, y0 - ny),
            }, color);
        }

        /// <summary>Fills a convex polygon as one-pixel rows, each spanning the polygon's width at the row's middle.</summary>
        private static void FillConvex(Graphics g, PointF[] poly, Color color)
        {
            float minY = float.MaxValue, maxY = float.MinValue;
            foreach (PointF p in poly) { minY = Math.Min(minY, p.Y); maxY = Math.Max(maxY, p.Y); }
            float height = maxY - minY;
            if (!(height > 0f)) return;
            int rows = Math.Max(1, (int)Math.Ceiling(height));
            float rowH = height / rows;
            for (int i = 0; i < rows; i++)
            {
                float y = minY + (i + 0.5f) * rowH;
                float xMin = float.MaxValue, xMax = float.MinValue;
                for (int k = 0; k < poly.Length; k++)
                {
                    PointF a = poly[k], b = poly[(k + 1) % poly.Length];
                    if ((y < a.Y && y < b.Y) || (y > a.Y && y > b.Y) || a.Y == b.Y) continue;
                    float x = a.X + (y - a.Y) * (b.X - a.X) / (b.Y - a.Y);
                    xMin = Math.Min(xMin, x);
                    xMax = Math.Max(xMax, x);
                }
                if (xMax > xMin) FillMasked(g, new RectangleF(xMin, minY + i * rowH, xMax - xMin, rowH), color);
            }
        }

        /// <summary>Win2k raised edge: light top-left, dark outer and shaded inner bottom-right.</summary>
        public static void DrawRaisedBevel(Graphics g, RectangleF r, Color fill)
        {
            FillMasked(g, r, fill);
            FillMasked(g, new RectangleF(r.X, r.Y, r.Width - 1, 1), OverlayTheme.ButtonHighlight);
            FillMasked(g, new RectangleF(r.X, r.Y + 1, 1, r.Height - 2), OverlayTheme.ButtonHighlight);
            FillMasked(g, new RectangleF(r.X, r.Bottom - 1, r.Width, 1), OverlayTheme.ButtonDkShadow);
            FillMasked(g, new RectangleF(r.Right - 1, r.Y, 1, r.Height - 1), OverlayTheme.ButtonDkShadow);
            FillMasked(g, new RectangleF(r.X + 1, r.Bottom - 2, r.Width - 2, 1), OverlayTheme.ButtonShadow);
            FillMasked(g, new RectangleF(r.Right - 2, r.Y + 1, 1, r.Height - 3), OverlayTheme.ButtonShadow);
        }

        /// <summary>Win2k sunken edge: two shaded lines top-left, light bottom-right, as fields are drawn.</summary>
        public static void DrawSunkenBevel(Graphics g, RectangleF r, Color fill) => Win2kChrome.DrawSunkenFrame(g, r, fill);

        /// <summary>The box fields and panels sit in: a rounded card with a hairline border on iOS, a sunken well on Win2k.</summary>
        private static void DrawInsetBox(Graphics g, RectangleF r, Color fill, float iosRadius)
        {
            if (!OverlayTheme.IsIos) { DrawSunkenBevel(g, r, fill); return; }
            FillRoundedRect(g, r, fill, iosRadius);
            StrokeRoundedRect(g, r, OverlayTheme.IosCardBorder, iosRadius, 1f);
        }

        // --- controls ------------------------------------------------------------------

        /// <summary>The colour of the window body the pages sit on, for frames and masks that must match it.</summary>
        public static Color GetWindowFaceColor()
        {
            return OverlayTheme.IsIos ? OverlayTheme.IosBackground : OverlayTheme.WindowFace;
        }

        /// <summary>
        /// A push button with a centred, localised label. Without a colour it is a plain button
        /// (Win2k face, iOS card with blue text); with one it is filled with it and labelled in
        /// white (black on light fills). Hover lightens it; clicks are the caller's, tested on the
        /// same rect.
        /// </summary>
        public static void DrawButton(Graphics g, RectangleF r, string label, PointF cursor, Color? bg = null, float? textSize = null)
        {
            if (!(r.Width > 0f) || !(r.Height > 0f)) return;
            bool hover = r.Contains(cursor);
            Color textColor;
            if (OverlayTheme.IsIos)
            {
                float radius = OverlayTheme.CornerField;
                Color fill = bg.HasValue ? (hover ? Lighten(bg.Value, 0.15f) : bg.Value)
                    : (hover ? OverlayTheme.CardBgHover : OverlayTheme.IosCard);
                FillRoundedRect(g, r, fill, radius);
                if (!bg.HasValue) StrokeRoundedRect(g, r, OverlayTheme.IosCardBorder, radius, 1f);
                textColor = bg.HasValue ? TextOn(bg.Value) : OverlayTheme.IosSystemBlue;
            }
            else
            {
                Color fill = bg.HasValue ? (hover ? Lighten(bg.Value, 0.15f) : bg.Value)
                    : (hover ? OverlayTheme.ButtonFaceHover : OverlayTheme.ButtonFace);
                DrawRaisedBevel(g, r, fill);
                textColor = bg.HasValue ? TextOn(bg.Value) : OverlayTheme.ChromeText;
            }
            float size = textSize ?? OverlayTheme.SizeBody;
            string font = OverlayTheme.FontTitle;
            string shown = TruncateToWidth(L.Source(label), font, size, r.Width - OverlayTheme.S(12f));
            SizeF measured = MeasureTextCached(shown, font, size);
            DrawTextMasked(g, shown, font, size,
                new PointF(r.X + (r.Width - measured.Width) / 2f, CenterTextY(r, shown, font, size)), textColor);
        }

        /// <summary>The page's back control: an iOS chevron and "Back" in system blue, or a Win2k "&lt; Back" button.</summary>
        public static void DrawBackButton(Graphics g, RectangleF r, PointF cursor)
        {
            if (!OverlayTheme.IsIos)
            {
                DrawButton(g, r, "< Back", cursor);
                return;
            }
            if (!(r.Width > 0f) || !(r.Height > 0f)) return;
            if (r.Contains(cursor)) FillRoundedRect(g, r, OverlayTheme.CardBgHover, OverlayTheme.CornerField);
            Color blue = OverlayTheme.IosSystemBlue;
            float arm = Math.Min(r.Height * 0.22f, OverlayTheme.S(9f));
            float tipX = r.X + OverlayTheme.S(12f);
            float cy = r.Y + r.Height / 2f;
            float thick = Math.Max(OverlayTheme.S(2.4f), 2f);
            DrawDiagonal(g, tipX + arm, cy - arm, tipX, cy, thick, blue);
            DrawDiagonal(g, tipX, cy, tipX + arm, cy + arm, thick, blue);
            string font = OverlayTheme.FontUI;
            float size = OverlayTheme.SizeBody;
            float textX = tipX + arm + OverlayTheme.S(8f);
            string label = TruncateToWidth(L.Source("Back"), font, size, r.Right - textX);
            DrawTextMasked(g, label, font, size, new PointF(textX, CenterTextY(r, label, font, size)), blue);
        }

        /// <summary>
        /// A labelled input: caption on top, value in the field below (one truncated line, or
        /// wrapped lines when multiline). The caller opens the editor on click. Dim draws it muted
        /// and without hover, for values the officer does not edit here.
        /// </summary>
        public static void DrawFormField(Graphics g, RectangleF r, PointF cursor, string label, string value, bool multiline = false, bool dim = false)
        {
            if (!(r.Width > 0f) || !(r.Height > 0f)) return;
            float labelH = OverlayTheme.S(20f);
            bool hover = !dim && r.Contains(cursor);
            string uiFont = OverlayTheme.FontUI;
            string caption = TruncateToWidth(L.Source(label), uiFont, OverlayTheme.SizeSmall, r.Width);
            DrawTextMasked(g, caption, uiFont, OverlayTheme.SizeSmall, new PointF(r.X, r.Y),
                dim ? OverlayTheme.TextMuted : OverlayTheme.TextSecondary);

            var box = new RectangleF(r.X, r.Y + labelH, r.Width, Math.Max(0f, r.Height - labelH));
            DrawInsetBox(g, box, hover ? OverlayTheme.FieldBgHover : OverlayTheme.FieldBg, OverlayTheme.CornerField);
            if (string.IsNullOrEmpty(value)) return;

            float padX = OverlayTheme.S(8f);
            float size = OverlayTheme.SizeBody;
            Color valueColor = dim ? OverlayTheme.TextSecondary : OverlayTheme.TextPrimary;
            if (multiline)
            {
                var textRect = new RectangleF(box.X + padX, box.Y + OverlayTheme.S(5f), box.Width - padX * 2f, box.Height - OverlayTheme.S(8f));
                int fits = Math.Max(1, (int)((textRect.Height + OverlayTheme.S(4f)) / (size + OverlayTheme.S(4f))));
                DrawWrappedText(g, textRect, value, uiFont, size, valueColor, fits);
                return;
            }
            string shown = TruncateToWidth(value, uiFont, size, box.Width - padX * 2f);
            DrawTextMasked(g, shown, uiFont, size, new PointF(box.X + padX, CenterTextY(box, shown, uiFont, size)), valueColor);
        }

        /// <summary>A click-to-type search field: magnifier, label, and the hint on the right.</summary>
        public static void DrawSearchBar(Graphics g, RectangleF r, PointF cursor, string label, string hint)
        {
            if (!(r.Width > 0f) || !(r.Height > 0f)) return;
            DrawInsetBox(g, r, r.Contains(cursor) ? OverlayTheme.FieldBgHover : OverlayTheme.FieldBg, OverlayTheme.CornerField);

            float icon = Math.Min(r.Height * 0.5f, OverlayTheme.S(20f));
            float ringR = icon * 0.32f;
            float cx = r.X + OverlayTheme.S(14f) + ringR;
            float cy = r.Y + r.Height / 2f - ringR * 0.3f;
            Color ink = OverlayTheme.TextMuted;
            StrokeCircle(g, cx, cy, ringR, Math.Max(OverlayTheme.S(1.6f), 1.6f), ink);
            DrawDiagonal(g, cx + ringR * 0.7f, cy + ringR * 0.7f, cx + ringR * 1.7f, cy + ringR * 1.7f, Math.Max(OverlayTheme.S(2f), 2f), ink);

            string font = OverlayTheme.FontUI;
            float textX = r.X + OverlayTheme.S(14f) + icon + OverlayTheme.S(8f);
            float right = r.Right - OverlayTheme.S(12f);
            string hintText = L.Source(hint);
            if (!string.IsNullOrEmpty(hintText))
            {
                hintText = TruncateToWidth(hintText, font, OverlayTheme.SizeSmall, Math.Max(0f, (right - textX) * 0.4f));
                float hintW = MeasureTextCached(hintText, font, OverlayTheme.SizeSmall).Width;
                DrawTextMasked(g, hintText, font, OverlayTheme.SizeSmall,
                    new PointF(right - hintW, CenterTextY(r, hintText, font, OverlayTheme.SizeSmall)), OverlayTheme.TextMuted);
                right -= hintW + OverlayTheme.S(12f);
            }
            // iOS shows the label as a placeholder; Win2k as the field's caption.
            Color labelColor = OverlayTheme.IsIos ? OverlayTheme.TextMuted : OverlayTheme.TextPrimary;
            string labelText = TruncateToWidth(L.Source(label), font, OverlayTheme.SizeBody, right - textX);
            DrawTextMasked(g, labelText, font, OverlayTheme.SizeBody,
                new PointF(textX, CenterTextY(r, labelText, font, OverlayTheme.SizeBody)), labelColor);
        }

        /// <summary>
        /// An etched frame with its caption set into the top line. The inside is left unpainted
        /// (mugshots show through it); returns the content rect: the frame starts 10 below r's top
        /// and content sits 14 inside it.
        /// </summary>
        public static RectangleF DrawGroupBox(Graphics g, RectangleF r, string title)
        {
            float caption = OverlayTheme.S(10f);
            var box = new RectangleF(r.X, r.Y + caption, r.Width, r.Height - caption);
            float inset = OverlayTheme.S(14f);
            var inner = new RectangleF(box.X + inset, box.Y + inset, box.Width - inset * 2f, box.Height - inset * 2f);
            if (!(box.Width > 2f) || !(box.Height > 2f)) return inner;

            string font = OverlayTheme.FontTitle;
            float size = OverlayTheme.SizeSmall;
            float textX = box.X + OverlayTheme.S(10f);
            string text = TruncateToWidth(L.Source(title), font, size, box.Width - OverlayTheme.S(26f));
            SizeF measured = MeasureTextCached(text, font, size);
            float gapL = string.IsNullOrEmpty(text) ? box.X : textX - OverlayTheme.S(3f);
            float gapR = string.IsNullOrEmpty(text) ? box.X : textX + measured.Width + OverlayTheme.S(3f);

            Color shadow = OverlayTheme.ButtonShadow, light = OverlayTheme.ButtonHighlight;
            // Top edge in two parts around the caption: a shaded line over a light one.
            FillMasked(g, new RectangleF(box.X, box.Y, gapL - box.X, 1), shadow);
            FillMasked(g, new RectangleF(box.X + 1, box.Y + 1, gapL - box.X - 1, 1), light);
            FillMasked(g, new RectangleF(gapR, box.Y, box.Right - gapR, 1), shadow);
            FillMasked(g, new RectangleF(gapR, box.Y + 1, box.Right - gapR - 1, 1), light);
            FillMasked(g, new RectangleF(box.X, box.Y + 1, 1, box.Height - 2), shadow);
            FillMasked(g, new RectangleF(box.X + 1, box.Y + 2, 1, box.Height - 4), light);
            FillMasked(g, new RectangleF(box.Right - 2, box.Y + 1, 1, box.Height - 2), shadow);
            FillMasked(g, new RectangleF(box.Right - 1, box.Y, 1, box.Height), light);
            FillMasked(g, new RectangleF(box.X, box.Bottom - 2, box.Width - 2, 1), shadow);
            FillMasked(g, new RectangleF(box.X, box.Bottom - 1, box.Width - 1, 1), light);

            DrawTextMasked(g, text, font, size, new PointF(textX, box.Y - measured.Height / 2f),
                OverlayTheme.IsIos ? OverlayTheme.TextSecondary : OverlayTheme.ChromeText);
            return inner;
        }

        /// <summary>
        /// A label/value table starting at y across area's width (area's height is not used: the
        /// table is as tall as its rows). Win2k: optional title row 22, a FIELD/VALUE header 22,
        /// striped rows of 24 split at labelColRatio. iOS: optional upper-case title row 22, then
        /// rows of 36 on one rounded card, values right-aligned, and 14 of space below. The pages'
        /// own clipped copies of this layout (prior history, partly visible iOS tables) rely on
        /// these numbers.
        /// </summary>
        public static void DrawTable(Graphics g, RectangleF area, float y, string title,
            (string Label, string Value, Color? ValueColor)[] rows, float labelColRatio)
        {
            title = L.Source(title);
            int count = rows?.Length ?? 0;
            string font = OverlayTheme.FontUI;
            float body = OverlayTheme.SizeBody;
            float titleH = OverlayTheme.S(22f);

            if (OverlayTheme.IsIos)
            {
                float pad = OverlayTheme.S(16f), rowH = OverlayTheme.S(36f);
                if (!string.IsNullOrEmpty(title))
                {
                    string shownTitle = TruncateToWidth(title.ToUpperInvariant(), font, OverlayTheme.SizeSmall, area.Width - pad * 2f);
                    DrawTextMasked(g, shownTitle, font, OverlayTheme.SizeSmall,
                        new PointF(area.X + pad, y + OverlayTheme.S(2f)), OverlayTheme.TextSecondary);
                    y += titleH;
                }
                if (count == 0) return;
                FillRoundedRect(g, new RectangleF(area.X, y, area.Width, rowH * count), OverlayTheme.IosCard, OverlayTheme.CornerCard);
                for (int i = 0; i < count; i++)
                {
                    var rowRect = new RectangleF(area.X, y + i * rowH, area.Width, rowH);
                    if (i < count - 1)
                        FillMasked(g, new RectangleF(area.X + pad, rowRect.Bottom - 1f, area.Width - pad * 2f, 1f), OverlayTheme.IosSeparator);
                    string value = string.IsNullOrEmpty(rows[i].Value) ? "—" : L.Source(rows[i].Value);
                    value = TruncateToWidth(value, font, body, Math.Max(0f, area.Width * (1f - labelColRatio) - pad * 2f));
                    float valueW = MeasureTextCached(value, font, body).Width;
                    // The value is fitted first; the label takes the width that is left.
                    string label = TruncateToWidth(L.Source(rows[i].Label), font, body,
                        Math.Max(0f, area.Width - pad * 3f - valueW));
                    float ty = CenterTextY(rowRect, label, font, body);
                    DrawTextMasked(g, label, font, body, new PointF(area.X + pad, ty), OverlayTheme.TextPrimary);
                    DrawTextMasked(g, value, font, body, new PointF(area.Right - pad - valueW, ty),
                        rows[i].ValueColor ?? OverlayTheme.TextSecondary);
                }
                return;
            }

            float headerH = OverlayTheme.S(22f), win2kRowH = OverlayTheme.S(24f);
            float cellPad = OverlayTheme.S(12f);
            float dividerX = area.X + area.Width * labelColRatio;
            if (!string.IsNullOrEmpty(title))
            {
                string shownTitle = TruncateToWidth(title, OverlayTheme.FontTitle, OverlayTheme.SizeSmall, area.Width);
                DrawTextMasked(g, shownTitle, OverlayTheme.FontTitle, OverlayTheme.SizeSmall, new PointF(area.X, y), OverlayTheme.AccentBlue);
                y += titleH;
            }
            var header = new RectangleF(area.X, y, area.Width, headerH);
            FillMasked(g, header, OverlayTheme.TableHeaderBg);
            string field = L.Source("FIELD"), valueHeader = L.Source("VALUE");
            DrawTextMasked(g, field, font, OverlayTheme.SizeSmall,
                new PointF(area.X + cellPad, CenterTextY(header, field, font, OverlayTheme.SizeSmall)), OverlayTheme.TextOnAccent);
            DrawTextMasked(g, valueHeader, font, OverlayTheme.SizeSmall,
                new PointF(dividerX + cellPad, CenterTextY(header, valueHeader, font, OverlayTheme.SizeSmall)), OverlayTheme.TextOnAccent);
            FillMasked(g, new RectangleF(dividerX, y, 1f, headerH), OverlayTheme.HeaderDivider);
            y += headerH;

            for (int i = 0; i < count; i++)
            {
                var rowRect = new RectangleF(area.X, y, area.Width, win2kRowH);
                FillMasked(g, rowRect, i % 2 == 0 ? OverlayTheme.RowEven : OverlayTheme.RowOdd);
                FillMasked(g, new RectangleF(dividerX, y, 1f, win2kRowH), OverlayTheme.DividerLine);
                string label = TruncateToWidth(L.Source(rows[i].Label), font, body, Math.Max(0f, dividerX - area.X - cellPad * 2f));
                DrawTextMasked(g, label, font, body,
                    new PointF(area.X + cellPad, CenterTextY(rowRect, label, font, body)), OverlayTheme.TextSecondary);
                string value = string.IsNullOrEmpty(rows[i].Value) ? "—" : L.Source(rows[i].Value);
                value = TruncateToWidth(value, font, body, Math.Max(0f, area.Right - dividerX - cellPad * 2f));
                DrawTextMasked(g, value, font, body,
                    new PointF(dividerX + cellPad, CenterTextY(rowRect, value, font, body)), rows[i].ValueColor ?? OverlayTheme.TextPrimary);
                y += win2kRowH;
            }
            FillMasked(g, new RectangleF(area.X, y, area.Width, 1f), OverlayTheme.ButtonShadow);
        }

        /// <summary>
        /// A content panel (iOS card, Win2k sunken well). A title goes at the top with a rule under
        /// it, so titled content starts about 34 below the top, untitled about 10.
        /// </summary>
        public static void DrawPanel(Graphics g, RectangleF r, string title)
        {
            DrawInsetBox(g, r, OverlayTheme.IsIos ? OverlayTheme.IosCard : OverlayTheme.CardBg, OverlayTheme.CornerCard);
            if (string.IsNullOrEmpty(title)) return;
            float padX = OverlayTheme.S(14f);
            string text = TruncateToWidth(L.Source(title), OverlayTheme.FontTitle, OverlayTheme.SizeSmall, r.Width - padX * 2f);
            DrawTextMasked(g, text, OverlayTheme.FontTitle, OverlayTheme.SizeSmall,
                new PointF(r.X + padX, r.Y + OverlayTheme.S(8f)), OverlayTheme.AccentLight);
            FillMasked(g, new RectangleF(r.X + padX, r.Y + OverlayTheme.S(28f), r.Width - padX * 2f, 1f), OverlayTheme.DividerLine);
        }

        /// <summary>An iOS card: two soft offset shadows, the rounded fill and a hairline border.</summary>
        public static void DrawIosCard(Graphics g, RectangleF r, Color fill, float radius)
        {
            for (int i = 1; i <= 2; i++)
            {
                float off = OverlayTheme.S(i);
                FillRoundedRect(g, new RectangleF(r.X + off, r.Y + off + OverlayTheme.S(1f), r.Width, r.Height),
                    Color.FromArgb(i == 1 ? 28 : 14, 0, 0, 0), radius);
            }
            FillRoundedRect(g, r, fill, radius);
            StrokeRoundedRect(g, r, OverlayTheme.IosCardBorder, radius, 1f);
        }

        /// <summary>
        /// A large page title with a subtitle under it and a rule below; returns the rest of b
        /// under the header (64 tall) for the page body.
        /// </summary>
        public static RectangleF DrawPageHeader(Graphics g, RectangleF b, string title, string subtitle)
        {
            float headerH = Math.Min(OverlayTheme.S(64f), Math.Max(0f, b.Height));
            float padX = OverlayTheme.S(16f);
            float maxW = b.Width - padX * 2f;
            string heading = TruncateToWidth(L.Source(title), OverlayTheme.FontTitle, OverlayTheme.SizeHeading, maxW);
            DrawTextMasked(g, heading, OverlayTheme.FontTitle, OverlayTheme.SizeHeading,
                new PointF(b.X + padX, b.Y + OverlayTheme.S(4f)), OverlayTheme.TextPrimary);
            if (!string.IsNullOrEmpty(subtitle))
            {
                string sub = TruncateToWidth(L.Source(subtitle), OverlayTheme.FontUI, OverlayTheme.SizeSmall, maxW);
                DrawTextMasked(g, sub, OverlayTheme.FontUI, OverlayTheme.SizeSmall,
                    new PointF(b.X + padX, b.Y + OverlayTheme.S(38f)), OverlayTheme.TextSecondary);
            }
            FillMasked(g, new RectangleF(b.X, b.Y + headerH - 1f, b.Width, 1f),
                OverlayTheme.IsIos ? OverlayTheme.IosSeparator : OverlayTheme.DividerLine);
            return new RectangleF(b.X, b.Y + headerH, b.Width, Math.Max(0f, b.Height - headerH));
        }

        /// <summary>A centred title and wrapped explanation (at most four lines) for a pane with nothing to show.</summary>
        public static void DrawEmptyState(Graphics g, RectangleF r, string title, string message)
        {
            if (!(r.Width > 0f) || !(r.Height > 0f)) return;
            float maxW = Math.Max(0f, r.Width - OverlayTheme.S(40f));
            string heading = TruncateToWidth(L.Source(title), OverlayTheme.FontTitle, OverlayTheme.SizeBody, maxW);
            List<WrappedTextLine> lines = WrapTextLines(L.Source(message), OverlayTheme.FontUI, OverlayTheme.SizeSmall, maxW);
            if (lines.Count > 4) lines.RemoveRange(4, lines.Count - 4);
            float headingH = MeasureTextCached(string.IsNullOrEmpty(heading) ? "X" : heading, OverlayTheme.FontTitle, OverlayTheme.SizeBody).Height;
            float lineH = OverlayTheme.SizeSmall + OverlayTheme.S(4f);
            float y = r.Y + (r.Height - (headingH + OverlayTheme.S(8f) + lines.Count * lineH)) / 2f;
            float cx = r.X + r.Width / 2f;
            DrawTextMasked(g, heading, OverlayTheme.FontTitle, OverlayTheme.SizeBody,
                new PointF(cx - MeasureTextCached(heading, OverlayTheme.FontTitle, OverlayTheme.SizeBody).Width / 2f, y), OverlayTheme.TextSecondary);
            y += headingH + OverlayTheme.S(8f);
            foreach (WrappedTextLine line in lines)
            {
                float w = MeasureTextCached(line.Text, OverlayTheme.FontUI, OverlayTheme.SizeSmall).Width;
                DrawTextMasked(g, line.Text, OverlayTheme.FontUI, OverlayTheme.SizeSmall, new PointF(cx - w / 2f, y), OverlayTheme.TextMuted);
                y += lineH;
            }
        }

        /// <summary>
        /// A tinted tag whose right edge is at rightX, centred on centerY, text in the tag colour.
        /// Returns its width so the caller can lay out what sits left of it.
        /// </summary>
        public static float DrawBadge(Graphics g, float rightX, float centerY, string text, Color color, float size)
        {
            if (string.IsNullOrEmpty(text)) return 0f;
            string font = OverlayTheme.FontTitle;
            SizeF measured = MeasureTextCached(text, font, size);
            float padX = OverlayTheme.S(8f);
            float h = measured.Height + OverlayTheme.S(4f);
            float w = measured.Width + padX * 2f;
            var pill = new RectangleF(rightX - w, centerY - h / 2f, w, h);
            float radius = OverlayTheme.IsIos ? h / 2f : 0f;
            FillRoundedRect(g, pill, Color.FromArgb(48, color.R, color.G, color.B), radius);
            StrokeRoundedRect(g, pill, color, radius, 1f);
            DrawTextMasked(g, text, font, size, new PointF(pill.X + padX, CenterTextY(pill, text, font, size)), color);
            return w;
        }

        /// <summary>
        /// The photo slot. The headshot itself is drawn by the game beneath the overlay, one pixel
        /// inside the slot, so a ready slot gets only its frame and its inside is left open; until
        /// then a silhouette with "LOADING..." or "NO PHOTO" fills it.
        /// </summary>
        public static void DrawMugshot(Graphics g, RectangleF r, bool headshotReady, bool photoUnavailable)
        {
            if (!(r.Width > 2f) || !(r.Height > 2f)) return;
            if (!headshotReady)
            {
                var inner = new RectangleF(r.X + 1f, r.Y + 1f, r.Width - 2f, r.Height - 2f);
                FillMasked(g, inner, OverlayTheme.FieldBg);
                Color figure = Color.FromArgb(90, OverlayTheme.TextMuted.R, OverlayTheme.TextMuted.G, OverlayTheme.TextMuted.B);
                float cx = inner.X + inner.Width / 2f;
                using (PushClip(inner))
                {
                    FillCircle(g, cx, inner.Y + inner.Height * 0.36f, inner.Width * 0.17f, figure);
                    FillRoundedRect(g, new RectangleF(cx - inner.Width * 0.3f, inner.Y + inner.Height * 0.6f, inner.Width * 0.6f, inner.Height * 0.6f),
                        figure, inner.Width * 0.2f);
                }
                string caption = TruncateToWidth(L.Source(photoUnavailable ? "NO PHOTO" : "LOADING..."),
                    OverlayTheme.FontUI, OverlayTheme.SizeSmall, inner.Width - OverlayTheme.S(6f));
                SizeF measured = MeasureTextCached(caption, OverlayTheme.FontUI, OverlayTheme.SizeSmall);
                DrawTextMasked(g, caption, OverlayTheme.FontUI, OverlayTheme.SizeSmall,
                    new PointF(cx - measured.Width / 2f, inner.Bottom - measured.Height - OverlayTheme.S(4f)), OverlayTheme.TextSecondary);
            }
            StrokeRect(g, r, OverlayTheme.IsIos ? OverlayTheme.IosCardBorder : OverlayTheme.ButtonShadow, 1f);
        }

        // --- layout --------------------------------------------------------------------

        /// <summary>
        /// Splits area into a list pane on the left and a detail pane, gap apart. The list takes
        /// ratio of the width but at least minList, and leaves the detail at least minDetail; when
        /// both minimums do not fit, the width is shared in their proportion.
        /// </summary>
        public static void SplitMasterDetail(RectangleF area, float ratio, float minList, float minDetail, float gap,
            out RectangleF list, out RectangleF detail)
        {
            float avail = Math.Max(0f, area.Width - gap);
            float listW;
            if (avail < minList + minDetail)
                listW = minList + minDetail > 0f ? avail * minList / (minList + minDetail) : avail * ratio;
            else
                listW = Math.Min(Math.Max(minList, avail * ratio), avail - minDetail);
            list = new RectangleF(area.X, area.Y, listW, area.Height);
            detail = new RectangleF(area.X + listW + gap, area.Y, avail - listW, area.Height);
        }

        /// <summary>
        /// White on an accent fill, unless the fill is so light (the dark themes' status colours)
        /// that white would not read; then black.
        /// </summary>
        private static Color TextOn(Color fill)
        {
            float luminance = (0.299f * fill.R + 0.587f * fill.G + 0.114f * fill.B) / 255f;
            return luminance > 0.55f ? Color.Black : OverlayTheme.TextOnAccent;
        }

        private static Color Lighten(Color c, float t) => Win2kChrome.MixColor(c, Color.FromArgb(c.A, Color.White), t);
    }
}
