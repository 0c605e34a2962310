using Rage;
using System.Drawing;

namespace pdComp.UI.Overlay
{
    /// <summary>One page in the overlay. Owns its own drawing and click handling.</summary>
    internal interface IOverlayPage
    {
        string NavLabel { get; }
        string Title { get; }

        /// <summary>
        /// OnEnter and OnLeave bracket the time a page is the active one.
        /// </summary>
        void OnEnter();
        void OnLeave();
        /// <summary>
        /// Called each frame with the page area and the current cursor position.
        /// </summary>
        void Draw(Rage.Graphics g, RectangleF bounds, PointF cursor);
        void OnTick();
        void OnClick(PointF cursor);
        void OnScroll(int delta);
    }

    /// <summary>Optional: press begins a hit-tested drag while the computer cursor is held down.</summary>
    internal interface IOverlayPointerDragPage
    {
        /// <summary>
        /// Returns false when the press hits nothing draggable, so no drag begins.
        /// </summary>
        bool TryBeginPointerDrag(PointF cursor);
        void ContinuePointerDrag(PointF cursor);
        /// <summary>
        /// Called once when the cursor is released to end the drag.
        /// </summary>
        void EndPointerDrag();
    }
}
