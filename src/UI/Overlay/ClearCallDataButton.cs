/*
 * A two-click destructive button: the first click on it arms it, a second click while still armed
 * runs the supplied action, and arming lapses after three seconds. Draw records the rectangle that
 * HandleClick tests, so a click can only arm the button after a Draw has run.
 */
using System;
using System.Drawing;
using Rage;
using Graphics = Rage.Graphics;

namespace pdComp.UI.Overlay
{
    internal class ClearCallDataButton
    {
        private RectangleF _hit;
        private bool _armed;
        private DateTime _armedAt; // UtcNow when armed

        public void Reset()
        {
            _armed = false;
            _hit = RectangleF.Empty;
        }

        /// <summary>Arms on first click, confirms on second click within ~3s.</summary>
        public bool HandleClick(PointF cursor, Action onConfirm)
        {
            // A click anywhere else disarms the button and reports the click as unhandled.
            if (!_hit.Contains(cursor)) { _armed = false; return false; }
            if (!_armed || (DateTime.UtcNow - _armedAt).TotalSeconds > 3.0)
            {
                _armed = true; _armedAt = DateTime.UtcNow;
                return true;
            }
            _armed = false;
            onConfirm?.Invoke();
            return true;
        }

        public void Draw(Graphics g, RectangleF r, PointF cursor)
        {
            _hit = r;
            // Expiring here as well lets the label revert to the normal text without waiting for a
            // click.
            if (_armed && (DateTime.UtcNow - _armedAt).TotalSeconds > 3.0) _armed = false;
            OverlayUI.DrawButton(g, r, _armed ? "CONFIRM CLEAR" : "CLEAR CALL DATA", cursor,
                _armed ? OverlayTheme.Danger : OverlayTheme.Warning, null);
        }
    }
}
