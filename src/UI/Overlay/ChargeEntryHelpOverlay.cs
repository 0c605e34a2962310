/*
 * Draws a modal help panel over a host rectangle for charge entry, with text chosen by whether the
 * entry is an arrest or a citation, and returns the rectangles of its two clickable controls. Draw
 * dims the host, asks PanelBounds for a centered panel, paints the theme's chrome, a title bar
 * with a close box and an OK button, and hands the middle area to DrawHelpBody. DrawHelpBody feeds
 * the line generators into DrawSection, which moves a shared y cursor down a column and stops at
 * its bottom. The Hits returned holds only the rectangles from that call, so clicks should be
 * tested against the result of the most recent Draw.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using pdComp.Localization;
using Rage;
using Graphics = Rage.Graphics;

namespace pdComp.UI.Overlay
{
    internal static class ChargeEntryHelpOverlay
    {
        /// <summary>
        /// Hit rectangles filled in by Draw; when Draw returns early both stay empty, so Contains
        /// is false for every point.
        /// </summary>
        public struct Hits
        {
            public RectangleF Close;
            public RectangleF Ok;

            public bool Contains(PointF p)
            {
                return Close.Contains(p) || Ok.Contains(p);
            }
        }

        /// <summary>
        /// Centers a panel capped at S(760) by S(500) with an S(24) margin on each side, and
        /// returns Empty for an empty host or when the space left is no wider than S(240) or no
        /// taller than S(220); Draw treats Empty as "draw no panel".
        /// </summary>
        public static RectangleF PanelBounds(RectangleF host)
        {
            if (host.Width <= 0f || host.Height <= 0f)
            {
                return RectangleF.Empty;
            }

            float margin = OverlayTheme.S(24f);
            // Min keeps the panel inside the margins on a small host; on a tiny host the result
            // can go negative, which the size check below rejects.
            float width = Math.Min(OverlayTheme.S(760f), host.Width - margin * 2f);
            float height = Math.Min(OverlayTheme.S(500f), host.Height - margin * 2f);
            if (width <= OverlayTheme.S(240f) || height <= OverlayTheme.S(220f))
            {
                return RectangleF.Empty;
            }
            // Each offset is half the leftover space, e.g. a host at X 0 and 1000 wide with a
            // 760-wide panel gives a panel X of 120.
            return new RectangleF(host.X + (host.Width - width) / 2f, host.Y + (host.Height - height) / 2f, width, height);
        }

        public static Hits Draw(Graphics g, RectangleF host, PointF cursor, ChargeEntryHelpKind kind)
        {
            Hits hits = default(Hits);
            // An empty host gets nothing drawn, not even the dimming, and the default Hits.
            if (host.Width <= 0f || host.Height <= 0f)
            {
                return hits;
            }

            // The dimming is drawn before the panel size is known, so a host too small for a panel
            // still shows the dimmed area with no controls.
            OverlayUI.FillMasked(g, host, Color.FromArgb(125, 0, 0, 0));
            RectangleF panel = PanelBounds(host);
            if (panel.Width <= 0f || panel.Height <= 0f)
            {
                return hits;
            }

            if (OverlayTheme.IsIos)
            {
                DrawIosPanel(g, panel);
            }
            else
            {
                DrawWin2kPanel(g, panel);
            }

            float titleH = OverlayTheme.S(34f);
            RectangleF titleBar = new RectangleF(panel.X + OverlayTheme.S(4f), panel.Y + OverlayTheme.S(4f), panel.Width - OverlayTheme.S(8f), titleH);
            OverlayUI.FillMasked(g, titleBar, OverlayTheme.TitleBarActive);
            string title = L.Source(kind == ChargeEntryHelpKind.Arrest ? "ARREST HELP" : "CITATION HELP");
            OverlayUI.DrawTextMasked(g, title, OverlayTheme.FontTitle, OverlayTheme.SizeSmall, new PointF(titleBar.X + OverlayTheme.S(10f), titleBar.Y + OverlayTheme.S(8f)), Color.White);
            // The close box sits at the right end of the title bar, and its rectangle is stored in
            // hits before drawing so the hover state and the returned hit area match.
            hits.Close = new RectangleF(titleBar.Right - OverlayTheme.S(28f), titleBar.Y + OverlayTheme.S(5f), OverlayTheme.S(22f), OverlayTheme.S(22f));
            DrawCloseButton(g, hits.Close, cursor);

            float pad = OverlayTheme.S(18f);
            // Body height removes the title bar plus a fixed S(78), leaving room at the bottom for
            // the OK button row and its padding.
            RectangleF body = new RectangleF(panel.X + pad, titleBar.Bottom + OverlayTheme.S(14f), panel.Width - pad * 2f, panel.Height - titleH - OverlayTheme.S(78f));
            DrawHelpBody(g, body, kind);

            float buttonW = OverlayTheme.S(118f);
            float buttonH = OverlayTheme.S(34f);
            // The OK button is anchored to the bottom-right corner, inset by the same pad as the
            // body.
            hits.Ok = new RectangleF(panel.Right - pad - buttonW, panel.Bottom - pad - buttonH, buttonW, buttonH);
            OverlayUI.DrawButton(g, hits.Ok, "OK", cursor, OverlayTheme.AccentBlue, null);
            return hits;
        }

        private static void DrawWin2kPanel(Graphics g, RectangleF panel)
        {
            OverlayUI.DrawRaisedBevel(g, panel, OverlayTheme.ButtonFace);
            RectangleF inner = new RectangleF(panel.X + OverlayTheme.S(3f), panel.Y + OverlayTheme.S(3f), panel.Width - OverlayTheme.S(6f), panel.Height - OverlayTheme.S(6f));
            OverlayUI.FillMasked(g, inner, OverlayTheme.WindowFace);
        }

        private static void DrawIosPanel(Graphics g, RectangleF panel)
        {
            OverlayUI.FillRoundedRect(g, panel, OverlayTheme.IosCard, OverlayTheme.CornerCard);
            OverlayUI.StrokeRect(g, panel, OverlayTheme.IosCardBorder, 1f);
        }

        /// <summary>
        /// Hover swaps the face color; the X is two diagonals inset by S(6), with thickness held at
        /// no less than 1.6 even when S(1.6) is smaller.
        /// </summary>
        private static void DrawCloseButton(Graphics g, RectangleF r, PointF cursor)
        {
            bool hot = r.Contains(cursor);
            OverlayUI.DrawRaisedBevel(g, r, hot ? OverlayTheme.ButtonFaceHover : OverlayTheme.ButtonFace);
            float pad = OverlayTheme.S(6f);
            RectangleF x = new RectangleF(r.X + pad, r.Y + pad, r.Width - pad * 2f, r.Height - pad * 2f);
            float thick = Math.Max(OverlayTheme.S(1.6f), 1.6f);
            OverlayUI.DrawDiagonal(g, x.X, x.Y, x.Right, x.Bottom, thick, OverlayTheme.ChromeText);
            OverlayUI.DrawDiagonal(g, x.X, x.Bottom, x.Right, x.Y, thick, OverlayTheme.ChromeText);
        }

        private static void DrawHelpBody(Graphics g, RectangleF body, ChargeEntryHelpKind kind)
        {
            float gap = OverlayTheme.S(18f);
            // Two columns only when the body is at least S(620) wide; e.g. a body 700 wide with a
            // gap of 18 gives two columns of 341 each.
            bool twoColumn = body.Width >= OverlayTheme.S(620f);
            float colW = twoColumn ? (body.Width - gap) / 2f : body.Width;
            RectangleF left = new RectangleF(body.X, body.Y, colW, body.Height);
            // In single-column mode right is Empty and is never drawn into.
            RectangleF right = twoColumn ? new RectangleF(left.Right + gap, body.Y, colW, body.Height) : RectangleF.Empty;

            float yLeft = left.Y;
            DrawSection(g, left, ref yLeft, "Workflow", WorkflowLines(kind));
            yLeft += OverlayTheme.S(8f);
            DrawSection(g, left, ref yLeft, "Case Weights", SharedWeightLines(kind));

            float yRight = right.Y;
            if (twoColumn)
            {
                DrawSection(g, right, ref yRight, "Terms", TermLines(kind));
            }
            else
            {
                // With one column, Terms is appended under Case Weights, and whatever passes the
                // column bottom is dropped by DrawSection.
                yLeft += OverlayTheme.S(8f);
                DrawSection(g, left, ref yLeft, "Terms", TermLines(kind));
            }
        }

        /// <summary>
        /// Draws an upper-cased header, a one-unit-high divider, then each entry as a wrapped
        /// bullet; y is passed by ref so the caller's next section starts below this one, and once
        /// y reaches the bottom the remaining content is skipped, not scrolled.
        /// </summary>
        private static void DrawSection(Graphics g, RectangleF col, ref float y, string title, IEnumerable<string> lines)
        {
            if (y >= col.Bottom)
            {
                return;
            }

            OverlayUI.DrawTextMasked(g, L.Source(title).ToUpperInvariant(), OverlayTheme.FontTitle, OverlayTheme.SizeSmall, new PointF(col.X, y), OverlayTheme.AccentLight);
            y += OverlayTheme.SizeSmall + OverlayTheme.S(6f);
            // The divider is placed S(3) above the advanced y, so it falls in the gap between the
            // header and the first entry.
            OverlayUI.FillMasked(g, new RectangleF(col.X, y - OverlayTheme.S(3f), col.Width, 1f), OverlayTheme.DividerLine);
            y += OverlayTheme.S(5f);

            // A null line source is treated as having no entries.
            foreach (string line in lines ?? Enumerable.Empty<string>())
            {
                // The check keeps one text height in reserve, so no line starts where it would run
                // past the column bottom.
                if (y >= col.Bottom - OverlayTheme.SizeSmall)
                {
                    return;
                }
                // Each entry gets a "- " prefix and at most four wrapped lines; any text beyond
                // those four is not shown.
                foreach (OverlayUI.WrappedTextLine wrapped in OverlayUI.WrapTextLines("- " + L.Source(line), OverlayTheme.FontUI, OverlayTheme.SizeSmall, col.Width).Take(4))
                {
                    if (y >= col.Bottom - OverlayTheme.SizeSmall)
                    {
                        return;
                    }
                    OverlayUI.DrawTextMasked(g, wrapped.Text, OverlayTheme.FontUI, OverlayTheme.SizeSmall, new PointF(col.X, y), OverlayTheme.TextSecondary);
                    y += OverlayTheme.SizeSmall + OverlayTheme.S(3f);
                }
                // Extra space separates entries from each other, on top of the per-line spacing.
                y += OverlayTheme.S(3f);
            }
        }

        /// <summary>
        /// Citation gets its own lines; every other kind gets the arrest lines.
        /// </summary>
        private static IEnumerable<string> WorkflowLines(ChargeEntryHelpKind kind)
        {
            if (kind == ChargeEntryHelpKind.Citation)
            {
                yield return "Use citations for traffic, infractions, municipal/code violations, and non-custodial offenses.";
                yield return "Confirm the subject, DOB, plate, officer, location, and notes before filing.";
                yield return "Click Add Charge, search by code or keyword, choose one or more citation lines, then submit.";
                yield return "Correctable and appearance-required flags are carried into court logic.";
            }
            else
            {
                yield return "Use arrests when the suspect is booked, detained, or the offense needs an arrest report.";
                yield return "Add the base charge first, then select charge facts or enhancements only when they fit the facts.";
                yield return "Link bagged evidence to the charge it supports. Charges that do not need evidence are not penalized.";
                yield return "Narrative, charge count, repeat history, counsel, and evidence quality all influence court outcomes.";
            }
        }

        /// <summary>
        /// The first four lines are the same for both kinds; the evidence line is added only for
        /// Arrest.
        /// </summary>
        private static IEnumerable<string> SharedWeightLines(ChargeEntryHelpKind kind)
        {
            yield return "Charges display as Infraction, Misdemeanor, Felony, or Wobbler for clarity.";
            yield return "Charge facts can change how a charge is filed when the facts support it.";
            yield return "Enhancements add court weight for sentencing without cluttering the charge list.";
            yield return "Court handling still considers seriousness, prior history, counsel, and evidence quality.";
            if (kind == ChargeEntryHelpKind.Arrest)
            {
                yield return "Evidence helps only where evidence is expected or linked; no-evidence charges can still resolve fairly.";
            }
        }

        /// <summary>
        /// Four definitions are shared, then two kind-specific ones follow, with the arrest pair
        /// used for any kind other than Citation.
        /// </summary>
        private static IEnumerable<string> TermLines(ChargeEntryHelpKind kind)
        {
            yield return "Wobbler: an offense that can be treated as either misdemeanor or felony depending on facts, history, and discretion.";
            yield return "Modifier: a charge fact that changes severity or context, such as victim type, injury, quantity, or location.";
            yield return "Enhancement: an added sentencing/court weight, often for weapons, great bodily injury, priors, or protected victims.";
            yield return "Plea: a negotiated outcome; usually more likely with weaker evidence, crowded charge lists, or strong defense counsel.";
            if (kind == ChargeEntryHelpKind.Citation)
            {
                yield return "Correctable: a fix-it style violation that may reduce impact when corrected.";
                yield return "Appearance required: the subject must appear in court rather than resolving only by fine.";
            }
            else
            {
                yield return "Evidence quality: bagged, tested, and charge-linked evidence increases conviction odds.";
                yield return "Defense counsel: stronger defense can reduce conviction odds, plea pressure, and sentencing exposure.";
            }
        }
    }
}
