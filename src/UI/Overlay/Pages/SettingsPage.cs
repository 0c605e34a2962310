/*
 * Shows the plugin configuration as tabbed lists of editable rows inside the overlay, in either a
 * classic desktop layout or a rounded card layout depending on OverlayTheme.IsIos. Each Draw
 * rebuilds the active tab's rows from the live PluginConfig, paints them and records tab and row
 * rectangles. OnClick then tests those rectangles, so a click always acts on what the previous
 * frame drew. A row's Edit delegate prompts for a value, validates it, writes it back through a
 * setter closure and calls SaveConfig. SaveConfig persists the file and pushes the new values to
 * the sound and warrant services.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using Rage;
using pdComp.Config;
using pdComp.Data;
using pdComp.Localization;
using pdComp.UI.Audio;
using pdComp.UI.Input;
using Graphics = Rage.Graphics;

namespace pdComp.UI.Overlay.Pages
{
    /// <summary>
    /// Holds only UI state between frames (tab index, scroll position, hit lists, status text);
    /// every setting value is read fresh from the config when rows are built.
    /// </summary>
    internal class SettingsPage : IOverlayPage
    {
        /// <summary>
        /// Mutated in place by the row setter closures before each save, so a failed save still
        /// leaves the new value in memory.
        /// </summary>
        private readonly PluginConfig _config;
        /// <summary>
        /// Index into _tabs and the case selector in BuildRows; the default case of that switch
        /// covers the last tab.
        /// </summary>
        private int _activeTab;
        /// <summary>
        /// Shared by both layouts; its Offset is reset to the top on entering the page and on every
        /// tab change.
        /// </summary>
        private readonly ScrollState _scroll = new ScrollState();

        /// <summary>
        /// Rebuilt by whichever tab strip drew last; entries are added in tab order, so list index
        /// i is tab index i even when the classic strip stops early and leaves trailing tabs out.
        /// </summary>
        private readonly List<RectangleF> _tabHits = new List<RectangleF>();
        /// <summary>
        /// Holds only the rows the last Draw actually painted, so off-screen rows cannot be
        /// clicked.
        /// </summary>
        private readonly List<RowHit> _rowHits = new List<RowHit>();
        /// <summary>
        /// Order must match the case numbers in BuildRows: position 0 selects case 0, and so on.
        /// </summary>
        private readonly string[] _tabs = BuildTabList();

        public string NavLabel { get { return "SETTINGS"; } }
        public string Title { get { return "SETTINGS"; } }

        /// <summary>
        /// Shown in the classic status bar or the card page header; replaced by tab switches, save
        /// results and validation errors, and left unchanged until the next one.
        /// </summary>
        private string _status = "Click a value to edit";

        public SettingsPage(PluginConfig config)
        {
            _config = config;
        }

        private static string[] BuildTabList()
        {
            return new List<string>
            {
                "Controls",
                "Behavior",
                "Integration",
                "Desktop",
                "Audio",
                "BOLO",
                "Traffic",
                "Court"
            }.ToArray();
        }

        /// <summary>
        /// Every visit starts on the first tab, scrolled to the top, with the default hint.
        /// </summary>
        public void OnEnter()
        {
            _scroll.Offset = 0f;
            _activeTab = 0;
            _status = "Click a value to edit";
        }

        public void OnLeave()
        {
        }

        public void OnTick() { }

        /// <summary>
        /// Only moves the offset; Draw re-clamps it against the freshly measured content height on
        /// the next frame.
        /// </summary>
        public void OnScroll(int delta)
        {
            _scroll.ScrollLines(delta);
        }

        /// <summary>
        /// Order matters: the scrollbar gets first claim, then tabs, then rows, and the first match
        /// ends the handler. Rows never share space with tabs, so at most one target reacts.
        /// </summary>
        public void OnClick(PointF cursor)
        {
            if (_scroll.HandleScrollbarClick(cursor))
                return;

            for (int i = 0; i < _tabHits.Count; i++)
            {
                if (!_tabHits[i].Contains(cursor))
                    continue;
                // Switching tabs scrolls back to the top because the new tab's rows have a
                // different height; the row list itself is rebuilt on the next Draw.
                _activeTab = i;
                _scroll.Offset = 0f;
                _status = "Click a value to edit";
                SoundService.Play(PdSound.ButtonClick);
                return;
            }

            foreach (RowHit hit in _rowHits)
            {
                if (!hit.Bounds.Contains(cursor))
                    continue;
                // A row without an Edit action still consumes the click, so nothing below it is
                // tested.
                if (hit.Row.Edit == null)
                    return;
                // Edit can open a prompt and save; the row objects it came from are stale
                // afterwards, but the next Draw rebuilds them from the updated config.
                hit.Row.Edit();
                return;
            }
        }

        /// <summary>
        /// Classic layout stacks, top to bottom: menu bar, toolbar, tab strip, sunken tab panel
        /// with scrolling rows, and a status bar at the bottom; the card layout is handled entirely
        /// by DrawIos.
        /// </summary>
        public void Draw(Graphics g, RectangleF b, PointF cursor)
        {
            if (OverlayTheme.IsIos)
            {
                DrawIos(g, b, cursor);
                return;
            }

            RectangleF menu = new RectangleF(b.X, b.Y, b.Width, OverlayTheme.S(20f));
            Win2kChrome.DrawMenuBar(g, menu, new[] { "File", "View", "Help" }, cursor);

            RectangleF toolbar = new RectangleF(
                b.X,
                menu.Bottom,
                b.Width,
                OverlayTheme.S(34f));

            Win2kChrome.DrawToolbar(g, toolbar, new[]
            {
                ToolbarButton.Of("Save", ToolbarIcon.Save, false),
                ToolbarButton.Sep,
                ToolbarButton.Of("Edit", ToolbarIcon.Edit, false)
            }, cursor);

            float statusH = OverlayTheme.S(22f);
            RectangleF status = new RectangleF(b.X, b.Bottom - statusH, b.Width, statusH);
            // Status bar fields are the config file path, the current status message and the
            // active tab's raw name.
            Win2kChrome.DrawStatusBar(g, status, new[] { PluginConfig.ConfigFilePath, _status, _tabs[_activeTab] });

            // Body is inset 8 units on every side of the space between toolbar and status bar; the
            // height loses 16 for the top and bottom margins together.
            RectangleF body = new RectangleF(
                b.X + OverlayTheme.S(8f),
                toolbar.Bottom + OverlayTheme.S(8f),
                b.Width - OverlayTheme.S(16f),
                status.Y - toolbar.Bottom - OverlayTheme.S(16f));

            DrawTabStripWin2k(g, body, cursor);

            // Must equal the tab height used in DrawTabStripWin2k so the panel starts exactly
            // under the tabs and the active tab's bottom patch meets it.
            float tabH = OverlayTheme.S(22f);
            RectangleF tabPanel = new RectangleF(body.X, body.Y + tabH, body.Width, body.Height - tabH);
            RectangleF inner = Win2kChrome.DrawSunkenFrame(g, tabPanel, OverlayTheme.FieldBg);

            float scrollW = OverlayTheme.S(16f);
            // Content is inset 10 on the left and top; its width also gives up the scrollbar width
            // plus 14, and its height loses 10 top and 10 bottom.
            RectangleF content = new RectangleF(
                inner.X + OverlayTheme.S(10f),
                inner.Y + OverlayTheme.S(10f),
                inner.Width - scrollW - OverlayTheme.S(14f),
                inner.Height - OverlayTheme.S(20f));

            // Rows are drawn with the current offset before the scroll state learns the new
            // content height, so a clamp caused by a shorter tab only shows on the following
            // frame.
            float contentH = DrawRowsWin2k(g, content, _scroll.Offset, cursor);
            _scroll.ContentHeight = contentH;
            _scroll.ViewHeight = content.Height;
            _scroll.Clamp();

            // Rows that straddle the content edges are drawn in full, so the margins between
            // content and frame are repainted with the field colour to hide the overflow before
            // the scrollbar goes on top.
            MaskOutsideContent(g, inner, content);

            // Scrollbar track sits 2 units inside the frame's right, top and bottom edges, in the
            // strip reserved by the content width.
            RectangleF track = new RectangleF(
                inner.Right - scrollW - OverlayTheme.S(2f),
                inner.Y + OverlayTheme.S(2f),
                scrollW,
                inner.Height - OverlayTheme.S(4f));
            Win2kChrome.DrawScrollbar(g, track, _scroll, cursor);
        }

        /// <summary>
        /// Tabs are laid out left to right at text width plus 14 units of padding on each side,
        /// with a 1-pixel gap. Layout stops once x is within 8 units of the right edge or the
        /// remaining width falls below 36 units, so on narrow panels trailing tabs are neither
        /// drawn nor clickable.
        /// </summary>
        private void DrawTabStripWin2k(Graphics g, RectangleF body, PointF cursor)
        {
            _tabHits.Clear();
            float pad = OverlayTheme.S(14f);
            float tabH = OverlayTheme.S(22f);
            float x = body.X;
            for (int i = 0; i < _tabs.Length; i++)
            {
                if (x >= body.Right - OverlayTheme.S(8f))
                    break;

                string full = L.Source(_tabs[i]);
                SizeF tw = Graphics.MeasureText(full, OverlayTheme.FontUI, OverlayTheme.SizeSmall);
                float tabW = tw.Width + pad * 2f;
                // The last tab is squeezed into whatever width remains; for example, if only 30
                // units remain, the 36-unit check below drops it.
                tabW = Math.Min(tabW, body.Right - x);
                if (tabW < OverlayTheme.S(36f))
                    break;

                RectangleF tab = new RectangleF(x, body.Y, tabW, tabH);
                bool active = i == _activeTab;
                Color fill = active ? OverlayTheme.FieldBg : OverlayTheme.ButtonFace;
                OverlayUI.DrawRaisedBevel(g, tab, fill);
                // Overpaints a 1-pixel line along the active tab's bottom edge in the panel colour
                // so that tab reads as joined to the panel below.
                if (active)
                {
                    OverlayUI.FillMasked(
                        g,
                        new RectangleF(tab.X + 1f, tab.Bottom - 1f, tab.Width - 2f, 1f),
                        OverlayTheme.FieldBg);
                }

                // Label space is the tab width minus both paddings, floored at zero, so a squeezed
                // tab shows a truncated name.
                string label = OverlayUI.TruncateToWidth(
                    full,
                    OverlayTheme.FontUI,
                    OverlayTheme.SizeSmall,
                    Math.Max(0f, tab.Width - pad * 2f));
                OverlayUI.DrawTextMasked(
                    g,
                    label,
                    OverlayTheme.FontUI,
                    OverlayTheme.SizeSmall,
                    new PointF(tab.X + pad, OverlayUI.CenterTextY(tab, label, OverlayTheme.FontUI, OverlayTheme.SizeSmall)),
                    OverlayTheme.ChromeText);
                _tabHits.Add(tab);
                x += tabW + 1f;
            }
        }

        /// <summary>
        /// Returns the full laid-out height regardless of scrolling: y starts at content.Y minus
        /// the offset, so subtracting that same origin at the end gives the distance covered. For
        /// example, with the offset at 100 and the final y at content.Y + 300, the result is 400.
        /// </summary>
        private float DrawRowsWin2k(Graphics g, RectangleF content, float scrollOff, PointF cursor)
        {
            _rowHits.Clear();
            List<SettingRow> rows = BuildRows();
            float y = content.Y - scrollOff;
            // Below 360 scaled units the label sits on its own line with a full-width field 18
            // units below it, in rows 50 tall. Otherwise the label takes the left 42% and the
            // field the right 58% of a single 28-unit row.
            bool compact = content.Width < OverlayTheme.S(360f);
            float rowH = compact ? OverlayTheme.S(50f) : OverlayTheme.S(28f);

            // The heading scrolls with the rows because it is drawn at the scrolled y; the mask
            // drawn later hides it once it passes the top margin.
            string tabTitle = OverlayUI.TruncateToWidth(
                L.Source(_tabs[_activeTab]).ToUpperInvariant(),
                OverlayTheme.FontTitle,
                OverlayTheme.SizeSubheading,
                Math.Max(0f, content.Width));
            OverlayUI.DrawTextMasked(g, tabTitle, OverlayTheme.FontTitle, OverlayTheme.SizeSubheading,
                new PointF(content.X, y), OverlayTheme.AccentBlue);
            // Two 1-pixel lines, shadow then highlight, form an etched rule under the heading; the
            // first row starts 12 units below it.
            float ruleY = y + OverlayTheme.SizeSubheading + OverlayTheme.S(4f);
            OverlayUI.FillMasked(g, new RectangleF(content.X, ruleY, content.Width, 1f), OverlayTheme.ButtonShadow);
            OverlayUI.FillMasked(g, new RectangleF(content.X, ruleY + 1f, content.Width, 1f), OverlayTheme.ButtonHighlight);
            y = ruleY + OverlayTheme.S(12f);

            foreach (SettingRow row in rows)
            {
                // The row box starts 2 units above the text line so that it covers the wide-mode
                // field, which also starts at y minus 2.
                RectangleF b = new RectangleF(content.X, y - OverlayTheme.S(2f), content.Width, rowH);
                // Rows that only partly overlap the content are still drawn and registered for
                // clicks; only rows completely outside it are skipped.
                if (b.Bottom > content.Y && b.Y < content.Bottom)
                {
                    bool hover = b.Contains(cursor);
                    if (hover)
                        OverlayUI.FillMasked(g, b, OverlayTheme.CardBgHover);

                    RectangleF fieldRect = compact
                        ? new RectangleF(content.X, y + OverlayTheme.S(18f), content.Width, OverlayTheme.S(22f))
                        : new RectangleF(content.X + content.Width * 0.42f, y - OverlayTheme.S(2f), content.Width * 0.58f, OverlayTheme.S(22f));

                    // In wide mode the label may extend up to 8 units short of the field's left
                    // edge; in compact mode it may use the full width.
                    string label = OverlayUI.TruncateToWidth(
                        L.Source(row.Label),
                        OverlayTheme.FontUI,
                        OverlayTheme.SizeBody,
                        compact ? Math.Max(0f, content.Width) : Math.Max(0f, fieldRect.X - content.X - OverlayTheme.S(8f)));
                    OverlayUI.DrawTextMasked(g, label, OverlayTheme.FontUI, OverlayTheme.SizeBody,
                        new PointF(content.X, y), OverlayTheme.TextSecondary);

                    Win2kChrome.DrawSunkenFrame(
                        g,
                        fieldRect,
                        hover ? OverlayTheme.FieldBgHover : OverlayTheme.FieldBg);
                    // Value text gets the field width minus 12, matching the 6-unit inset on each
                    // side.
                    string valueText = OverlayUI.TruncateToWidth(
                        L.Source(row.Value),
                        OverlayTheme.FontUI,
                        OverlayTheme.SizeBody,
                        Math.Max(0f, fieldRect.Width - OverlayTheme.S(12f)));
                    OverlayUI.DrawTextMasked(g, valueText, OverlayTheme.FontUI, OverlayTheme.SizeBody,
                        new PointF(fieldRect.X + OverlayTheme.S(6f), OverlayUI.CenterTextY(fieldRect, valueText, OverlayTheme.FontUI, OverlayTheme.SizeBody)),
                        row.ValueColor ?? OverlayTheme.TextPrimary);

                    _rowHits.Add(new RowHit { Bounds = b, Row = row });
                }
                y += rowH;
            }
            // The save hint goes 8 units below the last row and is drawn only while its line is
            // near or inside the visible area.
            y += OverlayTheme.S(8f);

            string hint = L.Source("Changes save immediately to config.ini. Reopen pdComp to reload desktop art.");
            if (y > content.Y - rowH && y < content.Bottom)
            {
                OverlayUI.DrawTextMasked(g,
                    OverlayUI.TruncateToWidth(hint, OverlayTheme.FontUI, OverlayTheme.SizeSmall, Math.Max(0f, content.Width)),
                    OverlayTheme.FontUI, OverlayTheme.SizeSmall,
                    new PointF(content.X, y), OverlayTheme.TextMuted);
            }
            // The 20 units added after the hint are counted in the returned height so the hint can
            // be scrolled fully into view.
            y += OverlayTheme.S(20f);
            return y - (content.Y - scrollOff);
        }

        /// <summary>
        /// Card layout: a page header that also shows the status text, an equal-width tab strip 36
        /// units tall, and rows below it. No margin mask is needed because DrawRowsIos paints only
        /// rows that fit completely.
        /// </summary>
        private void DrawIos(Graphics g, RectangleF b, PointF cursor)
        {
            RectangleF body = OverlayUI.DrawPageHeader(g, b, "Settings", _status);

            float pad = OverlayTheme.S(12f);
            RectangleF tabs = new RectangleF(body.X + pad, body.Y + pad, body.Width - pad * 2f, OverlayTheme.S(36f));
            DrawTabStripIos(g, tabs, cursor);
            RectangleF content = new RectangleF(body.X + pad, tabs.Bottom + OverlayTheme.S(10f), body.Width - pad * 2f, body.Bottom - tabs.Bottom - OverlayTheme.S(16f));
            float contentH = DrawRowsIos(g, content, _scroll.Offset, cursor);
            _scroll.ContentHeight = contentH;
            _scroll.ViewHeight = content.Height;
            _scroll.Clamp();
            // A 3-unit-wide thumb, 6 units in from the body's right edge, spanning the content
            // height; it is only drawn here.
            DrawIosScrollbar(g, new RectangleF(body.Right - OverlayTheme.S(6f), content.Y, OverlayTheme.S(3f), content.Height), _scroll);
        }

        /// <summary>
        /// Every tab gets the same width: the strip width minus the 6-unit gaps between tabs,
        /// divided by the tab count. For example, an 800-unit strip with eight tabs gives (800 −
        /// 42) / 8 = 94.75. All tabs are always registered for clicks.
        /// </summary>
        private void DrawTabStripIos(Graphics g, RectangleF tabs, PointF cursor)
        {
            _tabHits.Clear();
            float gap = OverlayTheme.S(6f);
            float tabW = (tabs.Width - gap * (_tabs.Length - 1)) / _tabs.Length;
            for (int i = 0; i < _tabs.Length; i++)
            {
                RectangleF r = new RectangleF(tabs.X + i * (tabW + gap), tabs.Y, tabW, tabs.Height);
                bool active = i == _activeTab;
                Color fill = active ? OverlayTheme.IosSystemBlue : (r.Contains(cursor) ? OverlayTheme.CardBgHover : OverlayTheme.IosCard);
                OverlayUI.FillRoundedRect(g, r, fill, OverlayTheme.S(8f));
                // Labels are truncated to the tab width minus 10 and then centred using their
                // measured width.
                string label = OverlayUI.TruncateToWidth(L.Source(_tabs[i]), OverlayTheme.FontUI, OverlayTheme.SizeSmall, Math.Max(0f, r.Width - OverlayTheme.S(10f)));
                SizeF labelSize = Graphics.MeasureText(label, OverlayTheme.FontUI, OverlayTheme.SizeSmall);
                OverlayUI.DrawTextMasked(g, label, OverlayTheme.FontUI, OverlayTheme.SizeSmall,
                    new PointF(r.X + (r.Width - labelSize.Width) / 2f, OverlayUI.CenterTextY(r, label, OverlayTheme.FontUI, OverlayTheme.SizeSmall)),
                    active ? OverlayTheme.TextOnAccent : OverlayTheme.TextPrimary);
                _tabHits.Add(r);
            }
        }

        /// <summary>
        /// Cards are 46 units tall with an 8-unit gap between them. Only cards lying completely
        /// inside the content area are drawn and registered, so cards appear and vanish whole while
        /// scrolling. The returned height still counts every card plus the gap after the last one,
        /// so three rows give 3 × 54 = 162 scaled units.
        /// </summary>
        private float DrawRowsIos(Graphics g, RectangleF content, float scrollOff, PointF cursor)
        {
            _rowHits.Clear();
            List<SettingRow> rows = BuildRows();
            float y = content.Y - scrollOff;
            float rowH = OverlayTheme.S(46f);
            foreach (SettingRow row in rows)
            {
                RectangleF b = new RectangleF(content.X, y, content.Width, rowH);
                if (b.Y >= content.Y && b.Bottom <= content.Bottom)
                {
                    bool hover = b.Contains(cursor);
                    OverlayUI.DrawIosCard(g, b, hover ? OverlayTheme.CardBgHover : OverlayTheme.IosCard, OverlayTheme.CornerField);
                    // The value may take up to 42% of the card width. The label then gets what is
                    // left after the value's measured width and 42 units of insets and gap, so
                    // long values shorten the label first.
                    string value = OverlayUI.TruncateToWidth(L.Source(row.Value), OverlayTheme.FontUI, OverlayTheme.SizeBody, Math.Max(0f, b.Width * 0.42f));
                    SizeF valueSize = Graphics.MeasureText(value, OverlayTheme.FontUI, OverlayTheme.SizeBody);
                    string label = OverlayUI.TruncateToWidth(L.Source(row.Label), OverlayTheme.FontUI, OverlayTheme.SizeBody, Math.Max(0f, b.Width - valueSize.Width - OverlayTheme.S(42f)));
                    float labelY = OverlayUI.CenterTextY(b, label, OverlayTheme.FontUI, OverlayTheme.SizeBody);
                    OverlayUI.DrawTextMasked(g, label, OverlayTheme.FontUI, OverlayTheme.SizeBody,
                        new PointF(b.X + OverlayTheme.S(14f), labelY), OverlayTheme.TextPrimary);
                    // The value is right-aligned 14 units from the card edge and shares the
                    // label's vertical centre.
                    OverlayUI.DrawTextMasked(g, value, OverlayTheme.FontUI, OverlayTheme.SizeBody,
                        new PointF(b.Right - OverlayTheme.S(14f) - valueSize.Width,
                            labelY),
                        row.ValueColor ?? OverlayTheme.TextSecondary);
                    _rowHits.Add(new RowHit { Bounds = b, Row = row });
                }
                y += rowH + OverlayTheme.S(8f);
            }
            return y - (content.Y - scrollOff);
        }

        /// <summary>
        /// Built anew on every Draw. Toggle, key and enum rows hold getters, while text, controller
        /// and number rows capture the value as read at build time; either way a row reflects the
        /// config as of the last frame.
        /// </summary>
        private List<SettingRow> BuildRows()
        {
            switch (_activeTab)
            {
                case 0:
                    return new List<SettingRow>
                    {
                        KeyRow("Open key", () => _config.OpenKey, delegate(Keys v) { _config.OpenKey = v; }),
                        KeyRow("Modifier key", () => _config.ModifierKey, delegate(Keys v) { _config.ModifierKey = v; }),
                        ControllerRow("Controller open button", _config.ControllerOpenButton ?? "None", delegate(string v) { _config.ControllerOpenButton = v; }),
                        ControllerRow("Controller open modifier", _config.ControllerOpenModifier ?? "None", delegate(string v) { _config.ControllerOpenModifier = v; })
                    };
                // Report feedback chance is stored directly as a 0 to 100 percentage and clamped
                // again inside its setter.
                case 1:
                    return new List<SettingRow>
                    {
                        ToggleRow("Require police vehicle", () => _config.RequirePoliceVehicle, delegate(bool v) { _config.RequirePoliceVehicle = v; }),
                        ToggleRow("Require stationary vehicle", () => _config.RequireStationaryVehicle, delegate(bool v) { _config.RequireStationaryVehicle = v; }),
                        ToggleRow("Pause while open", () => _config.PauseGameWhileComputerOpen, delegate(bool v) { _config.PauseGameWhileComputerOpen = v; }),
                        ToggleRow("Hide HUD/radar", () => _config.HideHudAndRadarWhileComputerOpen, delegate(bool v) { _config.HideHudAndRadarWhileComputerOpen = v; }),
                        ToggleRow("Autofill ID fields", () => _config.AutoPopulateIdFields, delegate(bool v) { _config.AutoPopulateIdFields = v; }),
                        ToggleRow("Autofill license plates", () => _config.AutoPopulateLicensePlates, delegate(bool v) { _config.AutoPopulateLicensePlates = v; }),
                        ToggleRow("Report reviews", () => _config.ReportReviewsEnabled, delegate(bool v) { _config.ReportReviewsEnabled = v; }),
                        DoubleRow("Report feedback chance", _config.ReportReviewFeedbackChance, delegate(double v) { _config.ReportReviewFeedbackChance = Clamp(v, 0d, 100d); }, "%", 0d, 100d),
                        TextRow("Officer name", _config.OfficerName ?? string.Empty, delegate(string v) { _config.OfficerName = v; }),
                        TextRow("Officer callsign", _config.OfficerCallsign ?? string.Empty, delegate(string v) { _config.OfficerCallsign = v; })
                    };
                // Both enum rows accept any member name of their enum type, matched
                // case-insensitively.
                case 2:
                    return new List<SettingRow>
                    {
                        EnumRow("Integration mode", () => _config.IntegrationMode, delegate(ExternalIntegrationMode v) { _config.IntegrationMode = v; }),
                        EnumRow("Warrant reason source", () => _config.WarrantReasonSource, delegate(WarrantReasonSource v) { _config.WarrantReasonSource = v; }),
                        ToggleRow("LSPDFR lookup compatibility", () => _config.LspdfrPoliceComputerLookupCompatibility, delegate(bool v) { _config.LspdfrPoliceComputerLookupCompatibility = v; })
                    };
                // Catalog font scale is bounded by the PluginConfig minimum and maximum in both
                // the row and the setter.
                case 3:
                    return new List<SettingRow>
                    {
                        ToggleRow("Dark mode", () => _config.DarkMode, delegate(bool v) { _config.DarkMode = v; }),
                        ToggleRow("Hide text below cursor", () => _config.HideTextBelowCursor, delegate(bool v) { _config.HideTextBelowCursor = v; }),
                        ToggleRow("Clock uses game time", () => _config.ClockUsesGameTime, delegate(bool v) { _config.ClockUsesGameTime = v; }),
                        DoubleRow("Catalog font scale", _config.CatalogFontScale, delegate(double v) { _config.CatalogFontScale = Clamp(v, PluginConfig.MinCatalogFontScale, PluginConfig.MaxCatalogFontScale); }, "x", PluginConfig.MinCatalogFontScale, PluginConfig.MaxCatalogFontScale),
                        ToggleRow("Fullscreen desktop", () => _config.DesktopFullscreen, delegate(bool v) { _config.DesktopFullscreen = v; }),
                        TextRow("Desktop wallpaper", _config.DesktopWallpaper ?? string.Empty, delegate(string v) { _config.DesktopWallpaper = v; }),
                        TextRow("Desktop bezel", _config.DesktopBezel ?? string.Empty, delegate(string v) { _config.DesktopBezel = v; }),
                        TextRow("Desktop icon folder", _config.DesktopIconFolder ?? string.Empty, delegate(string v) { _config.DesktopIconFolder = v; })
                    };
                // A null sound theme is displayed and edited as "Default".
                case 4:
                    return new List<SettingRow>
                    {
                        ToggleRow("Sounds enabled", () => _config.EnableSounds, delegate(bool v) { _config.EnableSounds = v; }),
                        ToggleRow("Alert sounds enabled", () => _config.EnableAlertSounds, delegate(bool v) { _config.EnableAlertSounds = v; }),
                        TextRow("Sound theme", _config.SoundTheme ?? "Default", delegate(string v) { _config.SoundTheme = v; })
                    };
                // Recovery chance is stored as a fraction but shown as a percentage. A stored 0.25
                // displays "25%", and typing 40 is clamped to 0 to 100 and then stored as 0.4.
                case 5:
                    return new List<SettingRow>
                    {
                        ToggleRow("Recovery enabled", () => _config.BoloRecoveryEnabled, delegate(bool v) { _config.BoloRecoveryEnabled = v; }),
                        DoubleRow("Recovery chance", _config.BoloRecoveryChance * 100d, delegate(double v) { _config.BoloRecoveryChance = Clamp(v / 100d, 0d, 1d); }, "%", 0d, 100d),
                        DoubleRow("Recovery cooldown", _config.BoloRecoveryCooldownMinutes, delegate(double v) { _config.BoloRecoveryCooldownMinutes = Clamp(v, 0d, 1440d); }, " min", 0d, 1440d)
                    };
                // Radar threshold is clamped to 5 to 250 and cast to int, which truncates, so 72.9
                // is stored as 72. Its unit suffix is the current metric's enum name.
                case 6:
                    return new List<SettingRow>
                    {
                        ToggleRow("Auto suspend traffic", () => _config.TrafficAutoSuspendDuringPoliceActivity, delegate(bool v) { _config.TrafficAutoSuspendDuringPoliceActivity = v; }),
                        ToggleRow("ALPR enabled", () => _config.AlprEnabled, delegate(bool v) { _config.AlprEnabled = v; }),
                        ToggleRow("ALPR starts on", () => _config.AlprStartEnabled, delegate(bool v) { _config.AlprStartEnabled = v; }),
                        DoubleRow("ALPR hit chance", _config.AlprHitProbability, delegate(double v) { _config.AlprHitProbability = Clamp(v, 0d, 100d); }, "%", 0d, 100d),
                        ToggleRow("Radar enabled", () => _config.RadarEnabled, delegate(bool v) { _config.RadarEnabled = v; }),
                        ToggleRow("Radar starts on", () => _config.RadarStartEnabled, delegate(bool v) { _config.RadarStartEnabled = v; }),
                        ToggleRow("Radar display", () => _config.RadarDisplayEnabled, delegate(bool v) { _config.RadarDisplayEnabled = v; }),
                        ToggleRow("Radar alert popup", () => _config.RadarNotifyAlertedVehicle, delegate(bool v) { _config.RadarNotifyAlertedVehicle = v; }),
                        EnumRow("Radar mode", () => _config.RadarMode, delegate(TrafficRadarMode v) { _config.RadarMode = v; }),
                        EnumRow("Radar metric", () => _config.RadarMetric, delegate(TrafficSpeedMetric v) { _config.RadarMetric = v; }),
                        DoubleRow("Radar threshold", _config.RadarSpeedThreshold, delegate(double v) { _config.RadarSpeedThreshold = (int)Clamp(v, 5d, 250d); }, " " + _config.RadarMetric, 5d, 250d),
                        KeyRow("Radar layout key", () => _config.RadarDisplayLayoutKey, delegate(Keys v) { _config.RadarDisplayLayoutKey = v; }),
                        KeyRow("Radar layout modifier", () => _config.RadarDisplayLayoutModifierKey, delegate(Keys v) { _config.RadarDisplayLayoutModifierKey = v; })
                    };
                // The last tab is served by the default branch, as is any other index. Hearing
                // delay is floored at 0.1 minutes by the setter, and the row also caps it at 1440.
                default:
                    return new List<SettingRow>
                    {
                        DoubleRow("Hearing delay", _config.HearingDelayMinutes, delegate(double v) { _config.HearingDelayMinutes = Math.Max(0.1d, v); }, " min", 0.1d, 1440d)
                    };
            }
        }

        /// <summary>
        /// The displayed value comes from the state at build time, but Edit calls get() again at
        /// click time, so it always flips the live value. No prompt is shown; the change saves at
        /// once.
        /// </summary>
        private SettingRow ToggleRow(string label, Func<bool> get, Action<bool> set)
        {
            bool current = get();
            return new SettingRow
            {
                Label = label,
                Value = current ? "true" : "false",
                ValueColor = current ? OverlayTheme.Success : OverlayTheme.TextMuted,
                Edit = delegate()
                {
                    set(!get());
                    SaveConfig();
                }
            };
        }

        /// <summary>
        /// A blank or whitespace value displays the "(blank)" placeholder, while the prompt is
        /// prefilled with the real, possibly empty, value.
        /// </summary>
        private SettingRow TextRow(string label, string value, Action<string> set)
        {
            return new SettingRow
            {
                Label = label,
                Value = string.IsNullOrWhiteSpace(value) ? "(blank)" : value,
                Edit = delegate()
                {
                    // Input is limited to 128 characters; a null result means the prompt returned
                    // nothing, and the setting is left untouched without saving.
                    string result = TextInputPrompt.Show(label, value ?? string.Empty, 128, false);
                    if (result == null) return;
                    set(result.Trim());
                    SaveConfig();
                }
            };
        }

        private SettingRow KeyRow(string label, Func<Keys> get, Action<Keys> set)
        {
            Keys current = get();
            return new SettingRow
            {
                Label = label,
                Value = KeyNames.Describe(current),
                Edit = delegate()
                {
                    // The prompt is prefilled with the enum member name rather than the friendlier
                    // KeyNames description shown in the row.
                    string result = TextInputPrompt.Show(label, current.ToString(), 48, false);
                    if (result == null) return;
                    // Clearing the field maps to "None", which parses to Keys.None and so unbinds
                    // the key.
                    if (string.IsNullOrWhiteSpace(result))
                        result = "None";
                    Keys parsed;
                    // Enum.TryParse is case-insensitive here and also accepts numeric strings and
                    // comma-separated member names.
                    if (!Enum.TryParse(result.Trim(), true, out parsed))
                    {
                        Fail("Invalid key: " + result);
                        return;
                    }
                    set(parsed);
                    SaveConfig();
                }
            };
        }

        /// <summary>
        /// Callers already substitute "None" for null, so value is the displayed name or "None".
        /// </summary>
        private SettingRow ControllerRow(string label, string value, Action<string> set)
        {
            return new SettingRow
            {
                Label = label,
                Value = string.IsNullOrWhiteSpace(value) ? "None" : value,
                Edit = delegate()
                {
                    string result = TextInputPrompt.Show(label, value ?? "None", 48, false);
                    if (result == null) return;
                    // NormalizeController returns null only after it has already reported the
                    // error, so this row just stops.
                    string normalized = NormalizeController(result);
                    if (normalized == null) return;
                    set(normalized);
                    SaveConfig();
                }
            };
        }

        /// <summary>
        /// Displays the value with at most two decimals in invariant format, so 12.345 shows as
        /// "12.35" and 5 as "5", followed by the unit suffix. The prompt is prefilled without the
        /// suffix.
        /// </summary>
        private SettingRow DoubleRow(string label, double value, Action<double> set, string suffix, double min, double max)
        {
            return new SettingRow
            {
                Label = label,
                Value = value.ToString("0.##", CultureInfo.InvariantCulture) + suffix,
                Edit = delegate()
                {
                    string result = TextInputPrompt.Show(label, value.ToString("0.##", CultureInfo.InvariantCulture), 32, false);
                    if (result == null) return;
                    // Unit text can be typed along with the number; for example "1.5x" becomes
                    // "1.5" and "30 min" becomes "30". Each listed fragment is removed wherever it
                    // appears.
                    result = result.Replace("%", string.Empty).Replace("min", string.Empty).Replace("ms", string.Empty).Replace("x", string.Empty).Trim();
                    double parsed;
                    if (!TryParseDouble(result, out parsed))
                    {
                        Fail("Invalid number: " + result);
                        return;
                    }
                    set(Clamp(parsed, min, max));
                    SaveConfig();
                }
            };
        }

        /// <summary>
        /// Same flow as KeyRow but generic over the enum type; the row shows the member name
        /// exactly as ToString gives it.
        /// </summary>
        private SettingRow EnumRow<TEnum>(string label, Func<TEnum> get, Action<TEnum> set) where TEnum : struct, Enum
        {
            TEnum current = get();
            return new SettingRow
            {
                Label = label,
                Value = current.ToString(),
                Edit = delegate()
                {
                    string result = TextInputPrompt.Show(label, current.ToString(), 48, false);
                    if (result == null) return;
                    TEnum parsed;
                    if (!Enum.TryParse(result.Trim(), true, out parsed))
                    {
                        Fail("Invalid value: " + result);
                        return;
                    }
                    set(parsed);
                    SaveConfig();
                }
            };
        }

        /// <summary>
        /// Returns "None" for blank input or any casing of "none", the trimmed input as typed for a
        /// recognised button, and null after reporting an unrecognised one. Validity is decided by
        /// ControllerButton.Resolve, but the stored text is the user's spelling.
        /// </summary>
        private string NormalizeController(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return "None";
            string trimmed = value.Trim();
            if (trimmed.Equals("None", StringComparison.OrdinalIgnoreCase))
                return "None";
            // None from Resolve marks an unknown button name.
            if (ControllerButton.Resolve(trimmed) == ControllerButton.None)
            {
                Fail("Unknown controller button: " + trimmed);
                return null;
            }
            return trimmed;
        }

        /// <summary>
        /// Every successful edit ends here. On success it reapplies the sound settings and the
        /// warrant reason source so those changes take effect immediately, stamps the local 24-hour
        /// time into the status and plays a confirmation sound. On failure it shows the error text,
        /// or a fallback when none is given.
        /// </summary>
        private void SaveConfig()
        {
            string error;
            if (_config.Save(out error))
            {
                SoundService.Configure(_config);
                WarrantReasonResolver.ConfigureSource(_config.WarrantReasonSource);
                _status = "Saved " + DateTime.Now.ToString("HH:mm:ss");
                SoundService.Play(PdSound.ReportFiled);
            }
            else
            {
                Fail(error ?? "Save failed");
            }
        }

        /// <summary>
        /// The message stays in the status area until another tab switch, save or error replaces
        /// it.
        /// </summary>
        private void Fail(string message)
        {
            _status = message;
            SoundService.Play(PdSound.Error);
        }

        /// <summary>
        /// Invariant culture is tried first so "1.5" works in any locale. Because
        /// NumberStyles.Float does not allow thousands separators, "1,5" fails there and is then
        /// retried under the current culture, where a comma decimal separator reads it as 1.5.
        /// </summary>
        private static bool TryParseDouble(string value, out double result)
        {
            if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out result))
                return true;
            return double.TryParse(value, NumberStyles.Float, CultureInfo.CurrentCulture, out result);
        }

        /// <summary>
        /// Order-sensitive bounds check; for example, Clamp(120, 0, 100) returns 100 and Clamp(-3,
        /// 0, 100) returns 0.
        /// </summary>
        private static double Clamp(double value, double min, double max)
        {
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }

        /// <summary>
        /// Repaints the four margins between the inner frame and the content area. The top and
        /// bottom strips span the full inner width, and the side strips only the content height, so
        /// corners are painted once. Zero-width margins are skipped.
        /// </summary>
        private static void MaskOutsideContent(Graphics g, RectangleF inner, RectangleF content)
        {
            float top = Math.Max(0f, content.Y - inner.Y);
            float bottom = Math.Max(0f, inner.Bottom - content.Bottom);
            float left = Math.Max(0f, content.X - inner.X);
            float right = Math.Max(0f, inner.Right - content.Right);
            if (top > 0f)
                OverlayUI.FillMasked(g, new RectangleF(inner.X, inner.Y, inner.Width, top), OverlayTheme.FieldBg);
            if (bottom > 0f)
                OverlayUI.FillMasked(g, new RectangleF(inner.X, content.Bottom, inner.Width, bottom), OverlayTheme.FieldBg);
            if (left > 0f)
                OverlayUI.FillMasked(g, new RectangleF(inner.X, content.Y, left, content.Height), OverlayTheme.FieldBg);
            if (right > 0f)
                OverlayUI.FillMasked(g, new RectangleF(content.Right, content.Y, right, content.Height), OverlayTheme.FieldBg);
        }

        /// <summary>
        /// Nothing is drawn when the content fits the view. The thumb length is proportional to the
        /// visible fraction, with a 28-unit minimum, and its position is the offset's share of the
        /// scrollable range. For example, view 400, content 1000 and track 400 give a 160-unit
        /// thumb with 240 units of travel, and an offset of 300 of 600 places it 120 units down.
        /// </summary>
        private static void DrawIosScrollbar(Graphics g, RectangleF track, ScrollState scroll)
        {
            if (scroll == null || scroll.ContentHeight <= scroll.ViewHeight || track.Height <= 0f)
                return;
            float ratio = scroll.ViewHeight / Math.Max(scroll.ViewHeight, scroll.ContentHeight);
            float h = Math.Max(OverlayTheme.S(28f), track.Height * ratio);
            float travel = Math.Max(0f, track.Height - h);
            float max = Math.Max(1f, scroll.ContentHeight - scroll.ViewHeight);
            float y = track.Y + travel * (scroll.Offset / max);
            OverlayUI.FillRoundedRect(g, new RectangleF(track.X, y, track.Width, h), OverlayTheme.ScrollbarThumb, track.Width / 2f);
        }

        /// <summary>
        /// Label and Value are source strings passed through L.Source at draw time; Edit carries
        /// the prompt, validation and save logic for that setting.
        /// </summary>
        private class SettingRow
        {
            public string Label;
            public string Value;
            public Color? ValueColor;
            public Action Edit;
        }

        /// <summary>
        /// Pairs the screen rectangle a row occupied in the last frame with the row whose Edit a
        /// click there runs.
        /// </summary>
        private struct RowHit
        {
            public RectangleF Bounds;
            public SettingRow Row;
        }
    }
}
