/*
 * Tracks the scroll position of a view whose content can be taller than the view. Wheel, arrow and
 * track clicks move only a target offset, and each read of Offset eases the shown offset toward
 * that target by the wall-clock time since the previous read. Dragging the thumb sets both values
 * at once, so a drag has no easing. The caller fills ContentHeight, ViewHeight and the scrollbar
 * rectangles, and calls Clamp after they shrink.
 */
using System;
using System.Drawing;
using Rage;

namespace pdComp.UI.Overlay
{
    /// <summary>Smooth scroll. Scrolling moves the target and the rendered offset eases toward it.</summary>
    internal class ScrollState
    {
        private const float WheelLinesPerNotch = 3f;
        private const float EaseStiffness = 22f;
        private float _offset;
        private float _targetOffset;
        private DateTime _lastEaseUtc = DateTime.UtcNow;

        public float Offset
        {
            // Easing only advances when Offset is read. The setter jumps straight to the value
            // with no animation.
            get { TickEase(); return _offset; }
            set { _offset = value; _targetOffset = value; }
        }

        public float TargetOffset => _targetOffset;
        public float LineHeight = 18f;
        public float ContentHeight;
        public float ViewHeight;
        public float MaxOffset => Math.Max(0f, ContentHeight - ViewHeight);
        /// <summary>
        /// The 0.5 tolerance keeps rounding noise from counting as overflow.
        /// </summary>
        public bool HasOverflow => ContentHeight > ViewHeight + 0.5f;

        /// <summary>
        /// Positive lines move toward the top. With the default LineHeight, one notch is 18 × 3 =
        /// 54 units.
        /// </summary>
        public void ScrollLines(int lines) =>
            _targetOffset = Clamp(_targetOffset - lines * LineHeight * WheelLinesPerNotch, 0, MaxOffset);

        /// <summary>
        /// A page is 85% of the view height, and direction +1 moves down.
        /// </summary>
        public void ScrollPage(int direction) =>
            _targetOffset = Clamp(_targetOffset + direction * (ViewHeight * 0.85f), 0, MaxOffset);

        public void Clamp()
        {
            _targetOffset = Clamp(_targetOffset, 0, MaxOffset);
            _offset = Clamp(_offset, 0, MaxOffset);
        }

        public RectangleF UpArrow;
        public RectangleF DownArrow;
        public RectangleF TrackAbove;
        public RectangleF TrackBelow;
        public RectangleF Thumb;
        private bool _draggingThumb;
        private float _thumbGrabOffset;

        public bool HandleScrollbarClick(PointF cursor)
        {
            if (UpArrow.Contains(cursor)) { ScrollLines(+1); return true; }
            if (DownArrow.Contains(cursor)) { ScrollLines(-1); return true; }
            if (TrackAbove.Contains(cursor)) { ScrollPage(-1); return true; }
            if (TrackBelow.Contains(cursor)) { ScrollPage(+1); return true; }
            return false;
        }

        public bool TryBeginThumbDrag(PointF cursor)
        {
            // An empty Thumb means the scrollbar has not been laid out.
            if (!HasOverflow || Thumb == RectangleF.Empty) return false;
            if (!Thumb.Contains(cursor)) return false;
            _draggingThumb = true;
            // Keeps the grabbed point of the thumb under the cursor, so the thumb does not jump on
            // the first drag.
            _thumbGrabOffset = cursor.Y - Thumb.Y;
            return true;
        }

        public void DragThumb(PointF cursor)
        {
            if (!_draggingThumb || !HasOverflow || UpArrow == RectangleF.Empty || DownArrow == RectangleF.Empty) return;
            float trackTop = UpArrow.Bottom;
            float trackBottom = DownArrow.Y;
            // This is the free travel for the thumb's top edge, kept at 1 or more so a thumb that
            // fills the track doesn't divide by zero. With trackTop 20, trackBottom 220 and a
            // thumb height of 50, the room is 150, and a thumbTop of 95 gives t 0.5, which is half
            // of MaxOffset.
            float trackRoom = Math.Max(1f, trackBottom - trackTop - Thumb.Height);
            float thumbTop = Clamp(cursor.Y - _thumbGrabOffset, trackTop, trackTop + trackRoom);
            float t = (thumbTop - trackTop) / trackRoom;
            float nextOffset = Clamp(t * MaxOffset, 0, MaxOffset);
            _offset = nextOffset;
            _targetOffset = nextOffset;
        }

        public void EndThumbDrag()
        {
            _draggingThumb = false;
            _thumbGrabOffset = 0f;
        }

        /// <summary>Exponential slip across the gap — dt-scaled so a lag spike doesn’t yank.</summary>
        private void TickEase()
        {
            var now = DateTime.UtcNow;
            float dt = (float)(now - _lastEaseUtc).TotalSeconds;
            _lastEaseUtc = now;
            if (dt <= 0f) return;
            // Caps the step at a quarter second, so a long pause doesn't snap the offset all at
            // once.
            if (dt > 0.25f) dt = 0.25f;

            float gap = _targetOffset - _offset;
            // Snaps to the target when within 0.25, since exponential easing never quite closes
            // the gap.
            if (gap > -0.25f && gap < 0.25f) { _offset = _targetOffset; return; }
            // At 60 reads per second, dt ≈ 0.0167 and exp(-0.367) ≈ 0.693, so each read closes
            // about 31% of the remaining gap.
            float blend = 1f - (float)Math.Exp(-dt * EaseStiffness);
            _offset += gap * blend;
        }

        private static float Clamp(float v, float lo, float hi) => v < lo ? lo : (v > hi ? hi : v);
    }
}
