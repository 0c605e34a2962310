/*
 * Draws classic bevelled window chrome each frame in immediate mode: a menu bar, a toolbar with
 * small vector icons, a status bar, stat wells, a scrollbar and a list view with a header. The
 * widget methods paint with OverlayUI primitives and OverlayTheme colours, and they return hit
 * rectangles so the caller can test clicks after drawing. Hover fades come from
 * OverlayAnimator.Tick, keyed by a number and the widget's rectangle, and MixColor blends from
 * ButtonFace to ButtonFaceHover by the returned amount. A ScrollState is shared between
 * DrawListView and DrawScrollbar: the list fills in its content, line and view heights, and the
 * scrollbar clamps it and writes back the arrow, track and thumb rectangles for hit testing. Text
 * is passed through L.Source and cut to fit with TruncateToWidth before it is drawn.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Graphics = Rage.Graphics;
using pdComp.Localization;

namespace pdComp.UI.Overlay
{
    /// <summary>
    /// Stateless helpers; every widget is repainted from its arguments on each call, so the
    /// returned hit lists describe only the frame just drawn.
    /// </summary>
    internal static class Win2kChrome
    {
        /// <summary>
        /// Label keeps the item string exactly as passed in, not the L.Source text that was drawn,
        /// so callers can match it against their own item array.
        /// </summary>
        public struct MenuBarHit { public string Label; public RectangleF Bounds; }
        /// <summary>
        /// Label is the button's raw Label and may be null or empty for icon-only buttons; Enabled
        /// is copied so the caller can ignore clicks on disabled buttons.
        /// </summary>
        public struct ToolbarHit { public string Label; public RectangleF Bounds; public bool Enabled; }

        /// <summary>
        /// Lays items out left to right with no gap, each hit box as tall as the bar and as wide as
        /// its measured text plus padX on both sides; for example text 30 wide with padX 10 gives a
        /// 50-wide box, and the next item starts at its Right. Returns one hit per item in the same
        /// order; a null array still paints the bar and returns an empty list. No width check is
        /// made, so a long item list continues past area.Right.
        /// </summary>
        public static List<MenuBarHit> DrawMenuBar(Graphics g, RectangleF area, string[] items, PointF cursor)
        {
            OverlayUI.FillMasked(g, area, OverlayTheme.ButtonFace);
            // A one-pixel shadow line along the bottom edge separates the bar from the content
            // beneath it.
            OverlayUI.FillMasked(g, new RectangleF(area.X, area.Bottom - 1, area.Width, 1), OverlayTheme.ButtonShadow);
            var hits = new List<MenuBarHit>(items != null ? items.Length : 0);
            if (items == null) { return hits; }
            float padX = OverlayTheme.S(10f);
            float x = area.X + OverlayTheme.S(4f);
            foreach (var item in items)
            {
                // The text is measured after L.Source, so the box width follows the drawn text,
                // not the raw item string.
                string label = L.Source(item);
                SizeF sz = OverlayUI.MeasureTextCached(label, OverlayTheme.FontUI, OverlayTheme.SizeSmall);
                var hit = new RectangleF(x, area.Y, sz.Width + padX * 2, area.Height);
                bool hover = hit.Contains(cursor);
                if (hover)
                {
                    // Inset by one pixel on every side so a one-pixel rim of bar face stays
                    // visible around the hover highlight.
                    var invert = new RectangleF(hit.X + 1, hit.Y + 1, hit.Width - 2, hit.Height - 2);
                    OverlayUI.FillMasked(g, invert, OverlayTheme.TitleBarActive);
                }
                Color textColor = hover ? OverlayTheme.TextOnAccent : OverlayTheme.ChromeText;
                // The text is centred vertically in the box; starting it at padX centres it
                // horizontally too, because the box is text width plus padX on each side.
                float ty = OverlayUI.CenterTextY(hit, label, OverlayTheme.FontUI, OverlayTheme.SizeSmall);
                float tx = hit.X + padX;
                OverlayUI.DrawTextMasked(g, label, OverlayTheme.FontUI, OverlayTheme.SizeSmall, new PointF(tx, ty), textColor);
                hits.Add(new MenuBarHit { Label = item, Bounds = hit });
                x = hit.Right;
            }
            return hits;
        }

        /// <summary>
        /// Places buttons left to right with a gap between them and stops at the first button or
        /// separator that no longer fits, so later buttons are not drawn and get no hit. Separators
        /// produce no hit either, so hit indices do not line up with button indices; match on Label
        /// or Bounds instead.
        /// </summary>
        public static List<ToolbarHit> DrawToolbar(Graphics g, RectangleF area, ToolbarButton[] buttons, PointF cursor)
        {
            OverlayUI.FillMasked(g, area, OverlayTheme.ButtonFace);
            // A highlight line on top and a shadow line at the bottom make the toolbar strip read
            // as raised.
            OverlayUI.FillMasked(g, new RectangleF(area.X, area.Y, area.Width, 1), OverlayTheme.ButtonHighlight);
            OverlayUI.FillMasked(g, new RectangleF(area.X, area.Bottom - 1, area.Width, 1), OverlayTheme.ButtonShadow);
            var hits = new List<ToolbarHit>();
            if (buttons == null) { return hits; }
            float iconSize = OverlayTheme.S(16f);
            // Buttons are placed S(3) below the top, and their height leaves the remaining S(6)
            // split above and below.
            float btnH = area.Height - OverlayTheme.S(6f);
            float gap = OverlayTheme.S(2f);
            float leftRight = OverlayTheme.S(6f);
            float innerX = area.X + OverlayTheme.S(4f);
            foreach (var b in buttons)
            {
                // Stops laying out once less than S(4) of room is left at the right end.
                if (innerX >= area.Right - OverlayTheme.S(4)) { break; }
                if (b.Separator)
                {
                    // A separator needs S(8) of width; if that would reach area.Right the loop
                    // ends rather than drawing a partial groove.
                    if (innerX + OverlayTheme.S(8) >= area.Right) { break; }
                    // A shadow column beside a highlight column forms the etched groove, inset
                    // S(4) top and bottom.
                    float sepX = innerX + OverlayTheme.S(2f);
                    OverlayUI.FillMasked(g,
                        new RectangleF(sepX, area.Y + OverlayTheme.S(4), 1, area.Height - OverlayTheme.S(8)),
                        OverlayTheme.ButtonShadow);
                    OverlayUI.FillMasked(g,
                        new RectangleF(sepX + 1, area.Y + OverlayTheme.S(4), 1, area.Height - OverlayTheme.S(8)),
                        OverlayTheme.ButtonHighlight);
                    innerX += OverlayTheme.S(8f);
                    continue;
                }
                SizeF labelSize = string.IsNullOrEmpty(b.Label) ? new SizeF(0, 0) : OverlayUI.MeasureTextCached(L.Source(b.Label), OverlayTheme.FontUI, OverlayTheme.SizeSmall);
                // Width is icon plus, when there is a label, label width plus S(6), plus leftRight
                // on both sides. If S returned 16, 6 and 6 and the label measured 40, that is 16 +
                // 46 + 12 = 74.
                float btnW = iconSize + (string.IsNullOrEmpty(b.Label) ? 0 : labelSize.Width + OverlayTheme.S(6f)) + leftRight * 2;
                float maxW = area.Right - innerX - OverlayTheme.S(4f);
                // If not even the icon and its side padding fit, the loop ends; otherwise the
                // width is clamped to the remaining room and the label is cut down later to match.
                if (maxW < iconSize + leftRight * 2) { break; }
                btnW = Math.Min(btnW, maxW);
                var rect = new RectangleF(innerX, area.Y + OverlayTheme.S(3f), btnW, btnH);
                // Disabled buttons never count as hovered, so they never animate or show the
                // bevel.
                bool hover = rect.Contains(cursor) && b.Enabled;
                float t = OverlayAnimator.Tick(OverlayAnimator.Key(220, rect), hover, 18f);
                // Below 0.02 the button is left flat with no bevel, so idle buttons blend into the
                // strip until hover starts to fade in.
                if (t > 0.02f)
                {
                    var fill = MixColor(OverlayTheme.ButtonFace, OverlayTheme.ButtonFaceHover, t);
                    OverlayUI.DrawRaisedBevel(g, rect, fill);
                }
                // The icon sits leftRight in from the button's left edge and is centred
                // vertically.
                var icon = new RectangleF(rect.X + leftRight, rect.Y + (rect.Height - iconSize) / 2, iconSize, iconSize);
                DrawToolbarIcon(g, icon, b.Icon, b.Enabled);
                if (!string.IsNullOrEmpty(b.Label))
                {
                    float textX = icon.Right + OverlayTheme.S(4f);
                    // Text room runs from S(8) past the icon to the button's right edge, clamped
                    // at zero when the button was narrowed to the icon alone.
                    float maxText = Math.Max(0, rect.Right - (icon.Right + OverlayTheme.S(8f)));
                    string text = TruncateToWidth(L.Source(b.Label), maxText);
                    OverlayUI.DrawTextMasked(g, text, OverlayTheme.FontUI, OverlayTheme.SizeSmall,
                        new PointF(textX, OverlayUI.CenterTextY(rect, text, OverlayTheme.FontUI, OverlayTheme.SizeSmall)),
                        b.Enabled ? OverlayTheme.ChromeText : OverlayTheme.ButtonShadow);
                }
                hits.Add(new ToolbarHit { Label = b.Label, Bounds = rect, Enabled = b.Enabled });
                innerX += btnW + gap;
            }
            return hits;
        }

        /// <summary>
        /// Splits the bar into sunken cells: with more than one segment the last gets 32% of the
        /// inner width and the others share the rest equally; a single segment gets all of it. For
        /// inner width 600 and three segments, the last is 192 and the other two are 204 each. Null
        /// or empty segments paint only the bar.
        /// </summary>
        public static void DrawStatusBar(Graphics g, RectangleF area, string[] segments)
        {
            OverlayUI.FillMasked(g, area, OverlayTheme.ButtonFace);
            // A shadow line on top separates the status bar from the content above.
            OverlayUI.FillMasked(g, new RectangleF(area.X, area.Y, area.Width, 1), OverlayTheme.ButtonShadow);
            if (segments == null || segments.Length == 0) { return; }
            float pad = OverlayTheme.S(8f);
            float innerW = area.Width - pad * 2;
            int n = segments.Length;
            float lastW = n > 1 ? innerW * 0.32f : innerW;
            float otherW = n > 1 ? (innerW - lastW) / (n - 1) : 0;
            float x = area.X + pad;
            for (int i = 0; i < n; i++)
            {
                float w = i == n - 1 ? lastW : otherW;
                // Each cell is S(4) narrower than its slot to leave a gap, and inset S(3) top and
                // bottom.
                var cell = new RectangleF(x, area.Y + OverlayTheme.S(3f), w - OverlayTheme.S(4f), area.Height - OverlayTheme.S(6f));
                // Shadow on the top and left edges and highlight on the bottom and right make each
                // cell look recessed.
                OverlayUI.FillMasked(g, new RectangleF(cell.X, cell.Y, cell.Width, 1), OverlayTheme.ButtonShadow);
                OverlayUI.FillMasked(g, new RectangleF(cell.X, cell.Y, 1, cell.Height), OverlayTheme.ButtonShadow);
                OverlayUI.FillMasked(g, new RectangleF(cell.X, cell.Bottom - 1, cell.Width, 1), OverlayTheme.ButtonHighlight);
                OverlayUI.FillMasked(g, new RectangleF(cell.Right - 1, cell.Y, 1, cell.Height), OverlayTheme.ButtonHighlight);
                // A null segment is drawn as an empty cell rather than throwing.
                string raw = L.Source(segments[i] ?? string.Empty);
                // S(12) is reserved for the S(6) left inset plus a matching right margin.
                string text = TruncateToWidth(raw, Math.Max(0, cell.Width - OverlayTheme.S(12)));
                OverlayUI.DrawTextMasked(g, text, OverlayTheme.FontUI, OverlayTheme.SizeSmall,
                    new PointF(cell.X + OverlayTheme.S(6f), OverlayUI.CenterTextY(cell, text, OverlayTheme.FontUI, OverlayTheme.SizeSmall)),
                    OverlayTheme.ChromeText);
                x += w;
            }
        }

        /// <summary>
        /// Draws a sunken tile with a coloured stripe down its left side inside the 2-pixel frame,
        /// an upper-cased small caption at the top left and a larger value right-aligned in the
        /// accent colour below it. Hover only swaps the field background colour.
        /// </summary>
        public static void DrawStatWell(Graphics g, RectangleF r, string label, string value, Color accent, bool hover = false)
        {
            label = L.Source(label);
            value = L.Source(value);
            DrawSunkenFrame(g, r, hover ? OverlayTheme.FieldBgHover : OverlayTheme.FieldBg);
            OverlayUI.FillMasked(g, new RectangleF(r.X + 2, r.Y + 2, OverlayTheme.S(4f), r.Height - 4), accent);
            // Upper-casing happens after L.Source, so it applies to the drawn text; the caption is
            // cut to the tile width minus S(24).
            var hdr = OverlayUI.TruncateToWidth(label.ToUpperInvariant(), OverlayTheme.FontUI, OverlayTheme.SizeSmall, Math.Max(0, r.Width - OverlayTheme.S(24)));
            OverlayUI.DrawTextMasked(g, hdr, OverlayTheme.FontUI, OverlayTheme.SizeSmall,
                new PointF(r.X + OverlayTheme.S(12), r.Y + OverlayTheme.S(5)), OverlayTheme.TextSecondary);
            // The value is truncated first and then measured, so the right alignment below uses
            // the width of the text that is actually drawn.
            var valueText = OverlayUI.TruncateToWidth(value, OverlayTheme.FontTitle, OverlayTheme.SizeSubheading, Math.Max(0, r.Width - OverlayTheme.S(20)));
            var valueSize = OverlayUI.MeasureTextCached(valueText, OverlayTheme.FontTitle, OverlayTheme.SizeSubheading);
            // The value band starts S(18) down, below the caption row, and its height is clamped
            // at zero for very short tiles.
            var valueArea = new RectangleF(r.X + OverlayTheme.S(8f), r.Y + OverlayTheme.S(18), r.Width - OverlayTheme.S(16), Math.Max(0, r.Height - OverlayTheme.S(21)));
            // x = r.Right - width - S(10) keeps the value's right edge fixed however long it is;
            // only its vertical position comes from valueArea.
            OverlayUI.DrawTextMasked(g, valueText, OverlayTheme.FontTitle, OverlayTheme.SizeSubheading,
                new PointF(r.Right - valueSize.Width - OverlayTheme.S(10), OverlayUI.CenterTextY(valueArea, valueText, OverlayTheme.FontTitle, OverlayTheme.SizeSubheading)), accent);
        }

        /// <summary>
        /// Sets the view height from the area, clamps the state, paints a well with up and down
        /// arrows, and when there is overflow and room draws a proportional thumb. The arrow, track
        /// and thumb rectangles are stored in state for the caller's hit testing and are cleared to
        /// Empty otherwise. Returns the width used; a null state draws nothing and returns 0.
        /// </summary>
        public static float DrawScrollbar(Graphics g, RectangleF area, ScrollState state, PointF cursor)
        {
            if (state == null) { return 0; }
            // ViewHeight must be updated before Clamp so the offset is limited against the current
            // visible height.
            state.ViewHeight = area.Height;
            state.Clamp();
            if (!state.HasOverflow)
            {
                state.UpArrow = state.DownArrow = state.TrackAbove = state.TrackBelow = state.Thumb = RectangleF.Empty;
            }
            float arrow = OverlayTheme.S(16f);
            float thumbMin = OverlayTheme.S(20f);
            // Sunken well so the scroll column reads against raised content.
            OverlayUI.FillMasked(g, area, OverlayTheme.IsDark ? OverlayTheme.FieldBg : Color.FromArgb(255, 215, 215, 210));

            // Both arrows are drawn even when there is no overflow, but their rectangles stay
            // Empty in state, so they are not hit-tested then.
            var upArrow = new RectangleF(area.X, area.Y, area.Width, arrow);
            DrawScrollArrow(g, upArrow, true, cursor);
            var downArrow = new RectangleF(area.X, area.Bottom - arrow, area.Width, arrow);
            DrawScrollArrow(g, downArrow, false, cursor);

            float trackTop = upArrow.Bottom;
            float trackBottom = downArrow.Y;
            float trackSpan = trackBottom - trackTop;
            // The thumb needs a track longer than its minimum height; a shorter track draws no
            // thumb and clears the hit rectangles.
            if (state.HasOverflow && trackSpan > thumbMin)
            {
                // Thumb height is the visible fraction of the track, at least thumbMin. Example:
                // track 200, view 300, content 1200 gives 200 * 300 / 1200 = 50.
                float thumbH = Math.Max(thumbMin, trackSpan * state.ViewHeight / state.ContentHeight);
                float travel = trackSpan - thumbH;
                // The thumb moves in proportion to the offset. Continuing the example with
                // MaxOffset 900 and Offset 450, travel is 150, so the thumb sits 75 below
                // trackTop; MaxOffset 0 pins it at the top.
                float thumbY = trackTop + (state.MaxOffset > 0 ? travel * (state.Offset / state.MaxOffset) : 0);
                var thumb = new RectangleF(area.X, thumbY, area.Width, thumbH);
                OverlayUI.DrawRaisedBevel(g, thumb, OverlayTheme.ButtonFace);
                state.UpArrow = upArrow;
                state.DownArrow = downArrow;
                // The track above and below the thumb are kept as separate rectangles, so the
                // caller can tell which side of the thumb was clicked.
                state.TrackAbove = new RectangleF(area.X, trackTop, area.Width, thumb.Y - trackTop);
                state.TrackBelow = new RectangleF(area.X, thumb.Bottom, area.Width, trackBottom - thumb.Bottom);
                state.Thumb = thumb;
            }
            else
            {
                state.UpArrow = state.DownArrow = state.TrackAbove = state.TrackBelow = state.Thumb = RectangleF.Empty;
            }
            return area.Width;
        }

        /// <summary>
        /// Draws one bevelled arrow button whose fill fades toward the hover colour; up and down
        /// use different animation keys, so their fades are tracked separately. The glyph is a
        /// triangle of four one-unit rows with widths 2, 4, 6 and 8 units, centred on the button.
        /// </summary>
        private static void DrawScrollArrow(Graphics g, RectangleF r, bool up, PointF cursor)
        {
            bool hover = r.Contains(cursor);
            float t = OverlayAnimator.Tick(OverlayAnimator.Key(up ? 211 : 212, r), hover, 18f);
            Color fill = MixColor(OverlayTheme.ButtonFace, OverlayTheme.ButtonFaceHover, t);
            OverlayUI.DrawRaisedBevel(g, r, fill);
            float cx = r.X + r.Width / 2f;
            float cy = r.Y + r.Height / 2f;
            float unit = OverlayTheme.S(1f);
            for (int row = 0; row < 4; row++)
            {
                float rowW = (row + 1) * unit * 2;
                // Up rows run from cy-2 to cy+1 units with the narrowest first, so the apex is at
                // the top; down rows run from cy+1 upward, so the narrowest is at the bottom.
                float rowY = up ? cy + (row - 2) * unit : cy + (1 - row) * unit;
                OverlayUI.FillMasked(g, new RectangleF(cx - rowW / 2, rowY, rowW, unit), OverlayTheme.ChromeText);
            }
        }

        /// <summary>
        /// Blends each channel, alpha included, linearly and truncates to int; t at or below 0
        /// returns a and t at or above 1 returns b, which also keeps out-of-range animation values
        /// from producing invalid channels. Example: R 100 to 200 at t 0.25 gives 125.
        /// </summary>
        internal static Color MixColor(Color a, Color b, float t)
        {
            if (t <= 0f) { return a; }
            if (t >= 1f) { return b; }
            int ar = (int)(a.R + (b.R - a.R) * t);
            int ag = (int)(a.G + (b.G - a.G) * t);
            int ab = (int)(a.B + (b.B - a.B) * t);
            int aa = (int)(a.A + (b.A - a.A) * t);
            return Color.FromArgb(aa, ar, ag, ab);
        }

        /// <summary>
        /// Fills the rectangle, draws the two-pixel inset outline and returns the content area
        /// inside it, inset 2 on every side. A null fill uses FieldBg.
        /// </summary>
        public static RectangleF DrawSunkenFrame(Graphics g, RectangleF r, Color? fill = null)
        {
            Color face = fill ?? OverlayTheme.FieldBg;
            OverlayUI.FillMasked(g, r, face);
            DrawSunkenContentFrameOutline(g, r);
            return new RectangleF(r.X + 2, r.Y + 2, r.Width - 4, r.Height - 4);
        }

        /// <summary>Sunken inset frame whose content pixels are holed on the caller-supplied rects so the background renderer shows through.</summary>
        public static RectangleF DrawSunkenFrameWithHoles(Graphics g, RectangleF r, Color fill, IList<RectangleF> holes)
        {
            // The face is painted around the holes instead of across them, leaving those
            // rectangles unpainted.
            OverlayUI.PaintWithHoles(g, r, fill, holes);
            // The holes are pushed only for the outline drawing; disposal at the end of the using
            // block ends that scope even if drawing throws.
            using (OverlayUI.PushPaintHoles(holes))
            {
                DrawSunkenContentFrameOutline(g, r);
            }
            return new RectangleF(r.X + 2, r.Y + 2, r.Width - 4, r.Height - 4);
        }

        /// <summary>
        /// Two-pixel inverted bevel: the outer top and left lines are ButtonShadow, the inner ones
        /// ButtonDkShadow, and the bottom and right edges get one ButtonHighlight line. The 2-pixel
        /// inset returned by the sunken-frame methods matches this thickness.
        /// </summary>
        private static void DrawSunkenContentFrameOutline(Graphics g, RectangleF r)
        {
            // Inverted bevel: top-left shadow, bottom-right highlight. Reads as "recessed beneath the chrome".
            OverlayUI.FillMasked(g, new RectangleF(r.X, r.Y, r.Width, 1), OverlayTheme.ButtonShadow);
            OverlayUI.FillMasked(g, new RectangleF(r.X, r.Y, 1, r.Height), OverlayTheme.ButtonShadow);
            OverlayUI.FillMasked(g, new RectangleF(r.X + 1, r.Y + 1, r.Width - 1, 1), OverlayTheme.ButtonDkShadow);
            OverlayUI.FillMasked(g, new RectangleF(r.X + 1, r.Y + 1, 1, r.Height - 1), OverlayTheme.ButtonDkShadow);
            OverlayUI.FillMasked(g, new RectangleF(r.X, r.Bottom - 1, r.Width, 1), OverlayTheme.ButtonHighlight);
            OverlayUI.FillMasked(g, new RectangleF(r.Right - 1, r.Y, 1, r.Height), OverlayTheme.ButtonHighlight);
        }

        public struct ListColumn
        {
            public string Header;
            /// <summary>Width ratio (0..1) across the available inner width; row partitioning normalises.</summary>
            public float WidthRatio;
            /// <summary>
            /// When true the cell text is right-aligned in its column, with an S(6) margin.
            /// </summary>
            public bool Numeric;
        }

        /// <summary>
        /// Cells are matched to columns by index; extra cells are ignored and missing or null cells
        /// leave their columns blank.
        /// </summary>
        public struct ListRow
        {
            public string[] Cells;
            /// <summary>Optional severity accent painted down the row's left edge. Null = neutral.</summary>
            public Color? AccentColor;
            /// <summary>Override row background to signal row state.</summary>
            public Color? RowTint;
            /// <summary>
            /// Handed back unchanged in ListViewResult.RowTags for each drawn row.
            /// </summary>
            public object Tag;
        }
        /// <summary>
        /// RowRects and RowTags are parallel lists holding only the rows that were fully drawn this
        /// frame; HoverRow is the absolute row index under the cursor, or -1.
        /// </summary>
        public struct ListViewResult
        {
            public List<RectangleF> RowRects;
            public List<object> RowTags;
            public int HoverRow;
        }

        /// <summary>
        /// Draws a header, the visible rows, a sunken outline and a scrollbar, using fixed S(22)
        /// header and row heights. columns, rows and scroll must be non-null, because scroll is
        /// written to before DrawScrollbar's own null check. selectedRow is an absolute row index.
        /// </summary>
        public static ListViewResult DrawListView(
            Graphics g,
            RectangleF area,
            ListColumn[] columns,
            IList<ListRow> rows,
            ScrollState scroll,
            PointF cursor,
            int? selectedRow = null)
        {
            var result = new ListViewResult { RowRects = new List<RectangleF>(), RowTags = new List<object>(), HoverRow = -1 };
            float scrollbarW = OverlayTheme.S(16f);
            // A scrollbar column S(16) wide is always reserved on the right, even when nothing
            // overflows.
            var body = new RectangleF(area.X, area.Y, area.Width - scrollbarW, area.Height);
            float headerH = OverlayTheme.S(22f);
            float rowH = OverlayTheme.S(22f);
            var headerRect = new RectangleF(body.X, body.Y, body.Width, headerH);
            DrawListHeader(g, headerRect, columns);
            var listRect = new RectangleF(body.X, headerRect.Bottom, body.Width, body.Height - headerH);
            OverlayUI.FillMasked(g, listRect, OverlayTheme.FieldBg);
            // Content height is rows times row height, for example 50 rows at 22 gives 1100;
            // LineHeight is set to one row.
            scroll.ContentHeight = rows.Count * rowH;
            scroll.LineHeight = rowH;
            scroll.ViewHeight = listRect.Height;
            scroll.Clamp();
            var colBounds = ComputeColumnXs(headerRect, columns);
            // The visible range is taken from the offset: with offset 50, row height 22 and list
            // height 200, first is floor(50/22) = 2 and last is ceil(250/22) = 12, then clamped to
            // the row count.
            int firstVisible = (int)Math.Floor(scroll.Offset / rowH);
            int lastVisible = (int)Math.Ceiling((scroll.Offset + listRect.Height) / rowH);
            firstVisible = Math.Max(0, firstVisible);
            lastVisible = Math.Min(rows.Count - 1, lastVisible);
            for (int i = firstVisible; i <= lastVisible; i++)
            {
                float rowY = listRect.Y + (i * rowH - scroll.Offset);
                var rowRect = new RectangleF(listRect.X, rowY, listRect.Width, rowH);
                // Rows cut off at either edge are skipped, not clipped. In the example, row 2
                // starts 6 above the list and rows 11 and 12 run past its bottom, so only rows 3
                // to 10 are drawn and returned.
                if (rowRect.Y < listRect.Y || rowRect.Bottom > listRect.Bottom) { continue; }
                bool hover = rowRect.Contains(cursor);
                bool selected = selectedRow.HasValue && selectedRow.Value == i;
                // Background priority is selection, then hover, then the row's tint, then
                // alternating even and odd colours.
                Color bg;
                if (selected) { bg = OverlayTheme.TitleBarActive; }
                else if (hover) { bg = OverlayTheme.CardBgHover; }
                else if (rows[i].RowTint.HasValue) { bg = rows[i].RowTint.Value; }
                else { bg = (i % 2 == 0) ? OverlayTheme.RowEven : OverlayTheme.RowOdd; }
                OverlayUI.FillMasked(g, rowRect, bg);
                if (rows[i].AccentColor.HasValue)
                {
                    // The accent strip is drawn over the chosen background and stays visible on
                    // selected and hovered rows.
                    OverlayUI.FillMasked(g, new RectangleF(rowRect.X, rowRect.Y, OverlayTheme.S(3f), rowRect.Height), rows[i].AccentColor.Value);
                }
                Color textColor = selected ? OverlayTheme.TextOnAccent : OverlayTheme.TextPrimary;
                var cells = rows[i].Cells ?? new string[0];
                // Stops at whichever runs out first, columns or cells.
                for (int c = 0; c < columns.Length && c < cells.Length; c++)
                {
                    float x = colBounds[c];
                    // The last column runs to the header's right edge.
                    float colW = (c + 1 < colBounds.Length ? colBounds[c + 1] : headerRect.Right) - x;
                    string text = L.Source(cells[c] ?? string.Empty);
                    text = TruncateToWidth(text, colW - OverlayTheme.S(12f));
                    SizeF sz = OverlayUI.MeasureTextCached(text, OverlayTheme.FontUI, OverlayTheme.SizeSmall);
                    // Numeric text is placed so its right edge sits S(6) inside the column; other
                    // text starts S(6) in from the left.
                    float textX = columns[c].Numeric ? x + colW - sz.Width - OverlayTheme.S(6f) : x + OverlayTheme.S(6f);
                    OverlayUI.DrawTextMasked(g, text, OverlayTheme.FontUI, OverlayTheme.SizeSmall,
                        new PointF(textX, OverlayUI.CenterTextY(rowRect, text, OverlayTheme.FontUI, OverlayTheme.SizeSmall)), textColor);
                }
                OverlayUI.FillMasked(g, new RectangleF(rowRect.X, rowRect.Bottom - 1, rowRect.Width, 1), OverlayTheme.DividerLine);
                // Only a row that was actually drawn can become HoverRow, so a cursor over a
                // skipped partial row reports -1.
                if (hover) { result.HoverRow = i; }
                result.RowRects.Add(rowRect);
                result.RowTags.Add(rows[i].Tag);
            }

            // Sunken frame around the list body provides recessed affordance + clean corners.
            DrawSunkenFrameOutline(g, body);

            // The scrollbar starts below the header and matches the list height, so the ViewHeight
            // it sets agrees with the value assigned above.
            var scrollArea = new RectangleF(area.Right - scrollbarW, area.Y + headerH, scrollbarW, listRect.Height);
            DrawScrollbar(g, scrollArea, scroll, cursor);
            return result;
        }

        /// <summary>
        /// Single-pixel sunken outline, lighter than the two-pixel one used by DrawSunkenFrame.
        /// </summary>
        private static void DrawSunkenFrameOutline(Graphics g, RectangleF r)
        {
            OverlayUI.FillMasked(g, new RectangleF(r.X, r.Y, r.Width, 1), OverlayTheme.ButtonShadow);
            OverlayUI.FillMasked(g, new RectangleF(r.X, r.Y, 1, r.Height), OverlayTheme.ButtonShadow);
            OverlayUI.FillMasked(g, new RectangleF(r.X, r.Bottom - 1, r.Width, 1), OverlayTheme.ButtonHighlight);
            OverlayUI.FillMasked(g, new RectangleF(r.Right - 1, r.Y, 1, r.Height), OverlayTheme.ButtonHighlight);
        }

        /// <summary>
        /// Paints a raised header strip; each column after the first gets an etched divider at its
        /// left x, and headers are cut to the column width minus S(12) and drawn in the title font.
        /// </summary>
        private static void DrawListHeader(Graphics g, RectangleF r, ListColumn[] cols)
        {
            OverlayUI.DrawRaisedBevel(g, r, OverlayTheme.IsDark ? OverlayTheme.ButtonFaceHover : Color.FromArgb(255, 218, 214, 200));
            var colBounds = ComputeColumnXs(r, cols);
            for (int i = 0; i < cols.Length; i++)
            {
                if (i > 0)
                {
                    // A shadow pixel just left of the boundary and a highlight pixel on it form
                    // the divider, inset 2 top and bottom.
                    OverlayUI.FillMasked(g, new RectangleF(colBounds[i] - 1, r.Y + 2, 1, r.Height - 4), OverlayTheme.ButtonShadow);
                    OverlayUI.FillMasked(g, new RectangleF(colBounds[i], r.Y + 2, 1, r.Height - 4), OverlayTheme.ButtonHighlight);
                }
                string text = L.Source(cols[i].Header ?? string.Empty);
                float colW = (i + 1 < colBounds.Length ? colBounds[i + 1] : r.Right) - colBounds[i];
                text = TruncateToWidth(text, Math.Max(0, colW - OverlayTheme.S(12f)));
                OverlayUI.DrawTextMasked(g, text, OverlayTheme.FontTitle, OverlayTheme.SizeSmall,
                    new PointF(colBounds[i] + OverlayTheme.S(6f), OverlayUI.CenterTextY(r, text, OverlayTheme.FontTitle, OverlayTheme.SizeSmall)),
                    OverlayTheme.ChromeText);
            }
        }

        /// <summary>
        /// Returns each column's left x, giving each column r.Width * ratio / total of the width,
        /// so ratios need not add up to 1. Ratios 0.5, 0.25 and 0.25 across 400 start at 0, 200 and
        /// 300; ratios 2 and 1 split it two thirds to one third.
        /// </summary>
        private static float[] ComputeColumnXs(RectangleF r, ListColumn[] cols)
        {
            var xs = new float[cols.Length];
            float total = 0;
            for (int i = 0; i < cols.Length; i++) { total += cols[i].WidthRatio; }
            if (total <= 0) { total = cols.Length; }
            float cursor = r.X;
            for (int i = 0; i < cols.Length; i++)
            {
                xs[i] = cursor;
                cursor += r.Width * cols[i].WidthRatio / total;
            }
            return xs;
        }

        /// <summary>
        /// Fixes the font and size used by every truncation in this class except the stat well's
        /// value.
        /// </summary>
        private static string TruncateToWidth(string s, float maxWidth)
        {
            return OverlayUI.TruncateToWidth(s, OverlayTheme.FontUI, OverlayTheme.SizeSmall, maxWidth);
        }

        /// <summary>
        /// Chooses a palette and dispatches on the icon kind; when disabled, most colours collapse
        /// to ButtonShadow. Add always uses Success and the flag pole always uses ChromeText, so
        /// those stay coloured. Kinds with no case draw nothing.
        /// </summary>
        private static void DrawToolbarIcon(Graphics g, RectangleF r, ToolbarIcon icon, bool enabled)
        {
            Color ink = enabled ? OverlayTheme.ChromeText : OverlayTheme.ButtonShadow;
            Color accent = enabled ? OverlayTheme.AccentBlue : OverlayTheme.ButtonShadow;
            // Disabled paper uses PanelBg in dark themes and a fixed light grey otherwise.
            Color paper = enabled ? OverlayTheme.FieldBg : (OverlayTheme.IsDark ? OverlayTheme.PanelBg : Color.FromArgb(255, 232, 232, 226));
            Color folder = enabled ? Color.FromArgb(255, 218, 178, 80) : OverlayTheme.ButtonShadow;
            Color red = enabled ? Color.FromArgb(255, 196, 60, 60) : OverlayTheme.ButtonShadow;
            switch (icon)
            {
                // New and Document share one glyph, as do Delete and Cancel below.
                case ToolbarIcon.New:
                case ToolbarIcon.Document:
                    DrawDocumentIcon(g, r, paper, ink);
                    break;
                case ToolbarIcon.Open:
                    DrawFolderIcon(g, r, folder, ink);
                    break;
                case ToolbarIcon.Save:
                    DrawDiskIcon(g, r, accent, paper, ink);
                    break;
                case ToolbarIcon.Print:
                    DrawPrinterIcon(g, r, ink, paper);
                    break;
                case ToolbarIcon.Refresh:
                    DrawRefreshIcon(g, r, accent);
                    break;
                case ToolbarIcon.Find:
                    DrawMagnifierIcon(g, r, ink);
                    break;
                case ToolbarIcon.Delete:
                case ToolbarIcon.Cancel:
                    DrawXIcon(g, r, red);
                    break;
                case ToolbarIcon.Filter:
                    DrawFunnelIcon(g, r, accent);
                    break;
                case ToolbarIcon.Edit:
                    DrawPencilIcon(g, r, folder, ink);
                    break;
                case ToolbarIcon.Add:
                    DrawPlusIcon(g, r, OverlayTheme.Success);
                    break;
                case ToolbarIcon.Properties:
                    DrawGearIcon(g, r, ink);
                    break;
                case ToolbarIcon.Lock:
                    DrawLockIcon(g, r, ink, folder);
                    break;
                case ToolbarIcon.BoloFlag:
                    DrawFlagIcon(g, r, red);
                    break;
                case ToolbarIcon.Gavel:
                    DrawGavelIcon(g, r, ink);
                    break;
                case ToolbarIcon.Trash:
                    DrawTrashIcon(g, r, ink);
                    break;
                case ToolbarIcon.Eye:
                    DrawEyeIcon(g, r, ink, accent);
                    break;
                case ToolbarIcon.Phone:
                    DrawPhoneIcon(g, r, ink);
                    break;
                case ToolbarIcon.Help:
                    DrawHelpIcon(g, r, accent, ink);
                    break;
                case ToolbarIcon.Back:
                    DrawBackIcon(g, r, accent);
                    break;
            }
        }

        /// <summary>
        /// Draws a page with a folded corner: a full-width body under the fold band, a band to the
        /// left of the corner, a shaded triangle in the corner built from horizontal strips, an
        /// outline round the whole page and a diagonal crease. Width 16 gives foldSize 4.16 and
        /// max(6, 5) = 6 strips.
        /// </summary>
        private static void DrawDocumentIcon(Graphics g, RectangleF r, Color paper, Color ink)
        {
            float inset = OverlayTheme.S(1f);
            float foldSize = r.Width * 0.26f;
            var body = new RectangleF(r.X + inset, r.Y + inset + foldSize, r.Width - inset * 2, r.Height - foldSize - inset * 2);
            OverlayUI.FillMasked(g, body, paper);
            var fold = new RectangleF(r.X + inset, r.Y + inset, r.Width - foldSize - inset, foldSize);
            OverlayUI.FillMasked(g, fold, paper);
            int steps = Math.Max(6, (int)Math.Ceiling(foldSize));
            for (int i = 0; i < steps; i++)
            {
                float t = i / (float)steps;
                float w = foldSize * (1f - t);
                // Each strip is shorter than the one above and overlaps it by 0.5, so no gaps show
                // between strips.
                var hatch = new RectangleF(fold.Right, r.Y + inset + i * (foldSize / steps), w, foldSize / steps + 0.5f);
                // The corner shade is paper moved 35% toward ink.
                OverlayUI.FillMasked(g, hatch, Color.FromArgb(255, Mix(paper.R, ink.R, 0.35f), Mix(paper.G, ink.G, 0.35f), Mix(paper.B, ink.B, 0.35f)));
            }
            OverlayUI.StrokeRect(g, new RectangleF(body.X, body.Y - foldSize, body.Width, body.Height + foldSize), ink, 1f);
            OverlayUI.DrawDiagonal(g, fold.Right, r.Y + inset, fold.Right + foldSize, r.Y + inset + foldSize, OverlayTheme.S(1f), ink);
        }

        /// <summary>
        /// Integer channel blend with t clamped to 0..1 and truncated; 100 toward 200 at 0.35 gives
        /// 135.
        /// </summary>
        private static int Mix(int a, int b, float t)
        {
            t = Math.Max(0f, Math.Min(1f, t));
            return (int)(a + (b - a) * t);
        }

        /// <summary>
        /// The tab is half the width and a quarter of the height; the body is 65% of the height
        /// below it. The tab is stroked last so its outline sits on top of the body's.
        /// </summary>
        private static void DrawFolderIcon(Graphics g, RectangleF r, Color body, Color ink)
        {
            float inset = OverlayTheme.S(1f);
            var tab = new RectangleF(r.X + inset, r.Y + inset, r.Width * 0.5f, r.Height * 0.25f);
            OverlayUI.FillMasked(g, tab, body);
            var rest = new RectangleF(r.X + inset, tab.Bottom, r.Width - inset * 2, r.Height * 0.65f);
            OverlayUI.FillMasked(g, rest, body);
            OverlayUI.StrokeRect(g, rest, ink, 1f);
            OverlayUI.StrokeRect(g, tab, ink, 1f);
        }

        /// <summary>
        /// A square filled with the accent colour, a highlight label at the top right starting 60%
        /// across, and a paper panel in the lower middle.
        /// </summary>
        private static void DrawDiskIcon(Graphics g, RectangleF r, Color body, Color paper, Color ink)
        {
            float inset = OverlayTheme.S(1f);
            var frame = new RectangleF(r.X + inset, r.Y + inset, r.Width - inset * 2, r.Height - inset * 2);
            OverlayUI.FillMasked(g, frame, body);
            OverlayUI.StrokeRect(g, frame, ink, 1f);
            var label = new RectangleF(frame.X + frame.Width * 0.6f, frame.Y, frame.Width * 0.25f, frame.Height * 0.3f);
            OverlayUI.FillMasked(g, label, OverlayTheme.ButtonHighlight);
            OverlayUI.StrokeRect(g, label, ink, 1f);
            var sub = new RectangleF(frame.X + frame.Width * 0.2f, frame.Y + frame.Height * 0.5f, frame.Width * 0.6f, frame.Height * 0.4f);
            OverlayUI.FillMasked(g, sub, paper);
            OverlayUI.StrokeRect(g, sub, ink, 1f);
        }

        /// <summary>
        /// Stacks three bands top to bottom: a narrower paper tray, a full-width ButtonFace body
        /// and a narrower output sheet.
        /// </summary>
        private static void DrawPrinterIcon(Graphics g, RectangleF r, Color ink, Color paper)
        {
            float inset = OverlayTheme.S(1f);
            var paperTray = new RectangleF(r.X + r.Width * 0.18f, r.Y + inset, r.Width * 0.64f, r.Height * 0.32f);
            OverlayUI.FillMasked(g, paperTray, paper);
            OverlayUI.StrokeRect(g, paperTray, ink, 1f);
            var body = new RectangleF(r.X + inset, paperTray.Bottom, r.Width - inset * 2, r.Height * 0.38f);
            OverlayUI.FillMasked(g, body, OverlayTheme.ButtonFace);
            OverlayUI.StrokeRect(g, body, ink, 1f);
            var output = new RectangleF(r.X + r.Width * 0.18f, body.Bottom, r.Width * 0.64f, r.Height * 0.22f);
            OverlayUI.FillMasked(g, output, paper);
            OverlayUI.StrokeRect(g, output, ink, 1f);
        }

        /// <summary>
        /// Strokes an arc of radius 0.34 of the smaller side and places an arrowhead at the point
        /// at angle -0.35π, where the arc starts. The head is horizontal strips whose width rises
        /// to arrowSize at the middle and falls to zero at both ends; arrowSize 3.5 gives
        /// ceil(5.25) = 6 steps, so 7 strips.
        /// </summary>
        private static void DrawRefreshIcon(Graphics g, RectangleF r, Color color)
        {
            float cx = r.X + r.Width / 2;
            float cy = r.Y + r.Height / 2;
            float radius = Math.Min(r.Width, r.Height) * 0.34f;
            // The Max keeps the stroke at least 1.6 thick even if S returns less.
            float thickness = Math.Max(OverlayTheme.S(1.6f), 1.6f);
            OverlayUI.StrokeArc(g, cx, cy, radius, -Math.PI * 0.35, Math.PI * 1.2, thickness, color);
            double arrowAngle = -Math.PI * 0.35;
            float ax = cx + (float)Math.Cos(arrowAngle) * radius;
            float ay = cy + (float)Math.Sin(arrowAngle) * radius;
            float arrowSize = Math.Max(OverlayTheme.S(3.5f), 3.5f);
            int steps = Math.Max(4, (int)Math.Ceiling(arrowSize * 1.5f));
            for (int i = 0; i <= steps; i++)
            {
                float t = i / (float)steps;
                float w = arrowSize * (1f - Math.Abs(t * 2 - 1));
                OverlayUI.FillMasked(g, new RectangleF(ax, ay + (t - 0.5f) * arrowSize * 1.4f, w + 0.5f, arrowSize * 1.4f / steps + 0.5f), color);
            }
        }

        /// <summary>
        /// A ring centred at 42% across and down, with a handle running outward at 45 degrees from
        /// 0.62 to 1.55 radii from the centre.
        /// </summary>
        private static void DrawMagnifierIcon(Graphics g, RectangleF r, Color color)
        {
            float cx = r.X + r.Width * 0.42f;
            float cy = r.Y + r.Height * 0.42f;
            float radius = Math.Min(r.Width, r.Height) * 0.30f;
            float thickness = Math.Max(OverlayTheme.S(1.6f), 1.6f);
            OverlayUI.StrokeCircle(g, cx, cy, radius, thickness, color);
            OverlayUI.DrawDiagonal(g,
                cx + radius * 0.62f,
                cy + radius * 0.62f,
                cx + radius * 1.55f,
                cy + radius * 1.55f,
                Math.Max(OverlayTheme.S(2.2f), 2.2f), color);
        }

        /// <summary>
        /// Two diagonals corner to corner across a rectangle inset S(2.5), at least 2 thick.
        /// </summary>
        private static void DrawXIcon(Graphics g, RectangleF r, Color color)
        {
            float inset = OverlayTheme.S(2.5f);
            var rect = new RectangleF(r.X + inset, r.Y + inset, r.Width - inset * 2, r.Height - inset * 2);
            float thickness = Math.Max(OverlayTheme.S(2f), 2f);
            OverlayUI.DrawDiagonal(g, rect.X, rect.Y, rect.Right, rect.Bottom, thickness, color);
            OverlayUI.DrawDiagonal(g, rect.X, rect.Bottom, rect.Right, rect.Y, thickness, color);
        }

        /// <summary>
        /// Five bars narrow from the full width minus the insets to 45% narrower, stacked in the
        /// top 45% of the height, then a centred stem from 55% down. The last bar has t = 1, so its
        /// width is 0.45 * r.Width - 2 * inset.
        /// </summary>
        private static void DrawFunnelIcon(Graphics g, RectangleF r, Color color)
        {
            float inset = OverlayTheme.S(1f);
            int layers = 5;
            for (int i = 0; i < layers; i++)
            {
                float t = i / (float)(layers - 1);
                float width = r.Width * (1f - t * 0.55f) - inset * 2;
                float x = r.X + (r.Width - width) / 2f;
                float y = r.Y + inset + i * (r.Height * 0.45f / layers);
                OverlayUI.FillMasked(g, new RectangleF(x, y, width, OverlayTheme.S(2f)), color);
            }
            OverlayUI.FillMasked(g, new RectangleF(r.X + r.Width * 0.42f, r.Y + r.Height * 0.55f, r.Width * 0.16f, r.Height * 0.4f), color);
        }

        /// <summary>
        /// Strokes along the bottom-left to top-right diagonal: an ink tip over the first 22%, a
        /// grey band to 35%, then the body colour to 92%.
        /// </summary>
        private static void DrawPencilIcon(Graphics g, RectangleF r, Color body, Color ink)
        {
            float thickness = Math.Max(OverlayTheme.S(4f), 4f);
            float x0 = r.X + r.Width * 0.12f, y0 = r.Bottom - r.Height * 0.12f;
            float x1 = r.X + r.Width * 0.86f, y1 = r.Y + r.Height * 0.14f;
            float dx = x1 - x0, dy = y1 - y0;
            OverlayUI.DrawDiagonal(g, x0 + dx * 0.35f, y0 + dy * 0.35f, x0 + dx * 0.92f, y0 + dy * 0.92f, thickness, body);
            OverlayUI.DrawDiagonal(g, x0 + dx * 0.22f, y0 + dy * 0.22f, x0 + dx * 0.35f, y0 + dy * 0.35f, thickness, Color.FromArgb(255, 200, 200, 200));
            OverlayUI.DrawDiagonal(g, x0, y0, x0 + dx * 0.22f, y0 + dy * 0.22f, thickness, ink);
        }

        /// <summary>A left-pointing arrow: the shaft plus two diagonals meeting at the tip, so it reads as "back" beside the Add plus.</summary>
        private static void DrawBackIcon(Graphics g, RectangleF r, Color color)
        {
            // The shaft spans the width inside the inset; both diagonals start at its left end and
            // reach half-width at the top and bottom insets, forming the arrowhead.
            float inset = OverlayTheme.S(3f);
            float thickness = Math.Max(OverlayTheme.S(2f), 2f);
            float cy = r.Y + r.Height / 2;
            OverlayUI.FillMasked(g, new RectangleF(r.X + inset, cy - thickness / 2, r.Width - inset * 2, thickness), color);
            OverlayUI.DrawDiagonal(g, r.X + inset, cy, r.X + r.Width / 2, r.Y + inset, thickness, color);
            OverlayUI.DrawDiagonal(g, r.X + inset, cy, r.X + r.Width / 2, r.Bottom - inset, thickness, color);
        }

        /// <summary>
        /// Two crossing bars S(3) thick, centred and inset S(3) from each edge.
        /// </summary>
        private static void DrawPlusIcon(Graphics g, RectangleF r, Color color)
        {
            float inset = OverlayTheme.S(3f);
            float thickness = OverlayTheme.S(3f);
            OverlayUI.FillMasked(g, new RectangleF(r.X + inset, r.Y + r.Height / 2 - thickness / 2, r.Width - inset * 2, thickness), color);
            OverlayUI.FillMasked(g, new RectangleF(r.X + r.Width / 2 - thickness / 2, r.Y + inset, thickness, r.Height - inset * 2), color);
        }

        /// <summary>
        /// Eight square teeth sit at 45-degree steps on a circle of twice rOuter, with a solid disc
        /// over their inner halves and a ButtonFace hole in the middle. Width 16 gives rOuter 2.4,
        /// teeth 4.8 from the centre and a disc radius of 3.72.
        /// </summary>
        private static void DrawGearIcon(Graphics g, RectangleF r, Color color)
        {
            float cx = r.X + r.Width / 2;
            float cy = r.Y + r.Height / 2;
            float rOuter = r.Width * 0.15f;
            int teeth = 8;
            for (int i = 0; i < teeth; i++)
            {
                // i * π / 4, so the teeth fall at 0, 45, 90 and so on up to 315 degrees.
                double a = i * Math.PI / (teeth / 2.0);
                float dx = (float)Math.Cos(a) * rOuter * 2;
                float dy = (float)Math.Sin(a) * rOuter * 2;
                OverlayUI.FillMasked(g, new RectangleF(cx + dx - rOuter * 0.35f, cy + dy - rOuter * 0.35f, rOuter * 0.7f, rOuter * 0.7f), color);
            }
            OverlayUI.FillCircle(g, cx, cy, rOuter * 1.55f, color);
            OverlayUI.FillCircle(g, cx, cy, rOuter * 0.55f, OverlayTheme.ButtonFace);
        }

        /// <summary>
        /// The shackle is an arc from π to 2π above cy with two legs running down 18% of the height
        /// into the body; the body fills the lower half between 15% and 85% across, with a keyhole
        /// dot. The caller passes ink as body and the folder colour as shackle.
        /// </summary>
        private static void DrawLockIcon(Graphics g, RectangleF r, Color body, Color shackle)
        {
            float cx = r.X + r.Width * 0.5f;
            float cy = r.Y + r.Height * 0.34f;
            float shackleR = r.Width * 0.22f;
            float shackleThickness = Math.Max(OverlayTheme.S(2.4f), 2.4f);
            OverlayUI.StrokeArc(g, cx, cy, shackleR, Math.PI, Math.PI * 2, shackleThickness, shackle);
            OverlayUI.FillMasked(g, new RectangleF(cx - shackleR - shackleThickness / 2, cy, shackleThickness, r.Height * 0.18f), shackle);
            OverlayUI.FillMasked(g, new RectangleF(cx + shackleR - shackleThickness / 2, cy, shackleThickness, r.Height * 0.18f), shackle);
            var bodyRect = new RectangleF(r.X + r.Width * 0.15f, r.Y + r.Height * 0.5f, r.Width * 0.7f, r.Height * 0.45f);
            OverlayUI.FillMasked(g, bodyRect, body);
            OverlayUI.FillCircle(g, cx, bodyRect.Y + bodyRect.Height * 0.42f, bodyRect.Width * 0.12f, OverlayTheme.IsDark ? OverlayTheme.FieldBg : Color.Black);
        }

        /// <summary>
        /// The pole is always ChromeText, even when disabled; only the flag rectangle takes the
        /// passed colour.
        /// </summary>
        private static void DrawFlagIcon(Graphics g, RectangleF r, Color flag)
        {
            OverlayUI.FillMasked(g, new RectangleF(r.X + r.Width * 0.15f, r.Y + OverlayTheme.S(1), OverlayTheme.S(2f), r.Height - OverlayTheme.S(2)), OverlayTheme.ChromeText);
            var flagBody = new RectangleF(r.X + r.Width * 0.2f, r.Y + r.Height * 0.1f, r.Width * 0.65f, r.Height * 0.4f);
            OverlayUI.FillMasked(g, flagBody, flag);
        }

        /// <summary>
        /// A head block at the top left, a handle running diagonally to the bottom right and a
        /// full-width base bar along the bottom.
        /// </summary>
        private static void DrawGavelIcon(Graphics g, RectangleF r, Color color)
        {
            var headRect = new RectangleF(r.X + r.Width * 0.1f, r.Y + r.Height * 0.1f, r.Width * 0.5f, r.Height * 0.32f);
            OverlayUI.FillMasked(g, headRect, color);
            OverlayUI.DrawDiagonal(g, r.X + r.Width * 0.42f, r.Y + r.Height * 0.42f, r.X + r.Width * 0.82f, r.Y + r.Height * 0.82f, Math.Max(OverlayTheme.S(2.5f), 2.5f), color);
            OverlayUI.FillMasked(g, new RectangleF(r.X + r.Width * 0.1f, r.Bottom - OverlayTheme.S(3), r.Width * 0.8f, OverlayTheme.S(3)), color);
        }

        /// <summary>
        /// A lid bar with a small handle above it, an outlined bin and three vertical ribs at its
        /// quarter points.
        /// </summary>
        private static void DrawTrashIcon(Graphics g, RectangleF r, Color color)
        {
            OverlayUI.FillMasked(g, new RectangleF(r.X + r.Width * 0.1f, r.Y + r.Height * 0.15f, r.Width * 0.8f, OverlayTheme.S(2)), color);
            OverlayUI.FillMasked(g, new RectangleF(r.X + r.Width * 0.35f, r.Y + r.Height * 0.05f, r.Width * 0.3f, OverlayTheme.S(2)), color);
            var bin = new RectangleF(r.X + r.Width * 0.18f, r.Y + r.Height * 0.25f, r.Width * 0.64f, r.Height * 0.65f);
            OverlayUI.StrokeRect(g, bin, color, 1f);
            for (int i = 1; i <= 3; i++)
            {
                float x = bin.X + bin.Width * i / 4f;
                OverlayUI.FillMasked(g, new RectangleF(x, bin.Y + 2, 1, bin.Height - 4), color);
            }
        }

        /// <summary>
        /// The eye outline is built from small squares placed around an ellipse, using at least 28
        /// points or six per unit of the larger radius, so larger icons still look continuous. An
        /// accent iris and a dark centre are drawn over it.
        /// </summary>
        private static void DrawEyeIcon(Graphics g, RectangleF r, Color ink, Color accent)
        {
            float cx = r.X + r.Width / 2;
            float cy = r.Y + r.Height / 2;
            float radiusX = r.Width * 0.36f;
            float radiusY = r.Height * 0.22f;
            float thickness = Math.Max(OverlayTheme.S(1.6f), 1.6f);
            int steps = Math.Max(28, (int)Math.Ceiling(Math.Max(radiusX, radiusY) * 6f));
            for (int i = 0; i < steps; i++)
            {
                double a = i * 2 * Math.PI / steps;
                float x = cx + (float)Math.Cos(a) * radiusX;
                float y = cy + (float)Math.Sin(a) * radiusY;
                OverlayUI.FillMasked(g, new RectangleF(x - thickness / 2, y - thickness / 2, thickness, thickness), ink);
            }
            float dotR = Math.Min(radiusX, radiusY) * 0.55f;
            OverlayUI.FillCircle(g, cx, cy, dotR, accent);
            OverlayUI.FillCircle(g, cx, cy, dotR * 0.45f, OverlayTheme.IsDark ? OverlayTheme.FieldBg : Color.Black);
        }

        /// <summary>
        /// A thick diagonal from 26% to 74% of the icon, with a filled circle at each end.
        /// </summary>
        private static void DrawPhoneIcon(Graphics g, RectangleF r, Color color)
        {
            float thickness = Math.Max(OverlayTheme.S(3f), 3f);
            float x0 = r.X + r.Width * 0.26f, y0 = r.Y + r.Height * 0.26f;
            float x1 = r.X + r.Width * 0.74f, y1 = r.Y + r.Height * 0.74f;
            OverlayUI.DrawDiagonal(g, x0, y0, x1, y1, thickness, color);
            float bubbleR = r.Width * 0.16f;
            OverlayUI.FillCircle(g, x0, y0, bubbleR, color);
            OverlayUI.FillCircle(g, x1, y1, bubbleR, color);
        }

        /// <summary>
        /// A filled square with an outline and a centred question mark; the mark is always white,
        /// whatever the theme or enabled state.
        /// </summary>
        private static void DrawHelpIcon(Graphics g, RectangleF r, Color fill, Color ink)
        {
            float inset = OverlayTheme.S(1f);
            var frame = new RectangleF(r.X + inset, r.Y + inset, r.Width - inset * 2, r.Height - inset * 2);
            OverlayUI.FillMasked(g, frame, fill);
            OverlayUI.StrokeRect(g, frame, ink, 1f);
            string q = "?";
            SizeF qSz = OverlayUI.MeasureTextCached(q, OverlayTheme.FontTitle, OverlayTheme.SizeBody);
            OverlayUI.DrawTextMasked(g, q, OverlayTheme.FontTitle, OverlayTheme.SizeBody,
                new PointF((frame.X + (frame.Width - qSz.Width) / 2f),
                    OverlayUI.CenterTextY(frame, q, OverlayTheme.FontTitle, OverlayTheme.SizeBody)), Color.White);
        }
    }
}
