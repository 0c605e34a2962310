using System.Collections.Generic;
using System.Drawing;

namespace pdComp.UI.Overlay
{
    /// <summary>Optional overlay pages that register photo slots with the shared mugshot loader.</summary>
    internal interface IOverlayMugshotPage
    {
        /// <summary>
        /// Returns slot keys with their rectangles inside the given page bounds.
        /// </summary>
        IEnumerable<KeyValuePair<string, RectangleF>> GetMugshotSlots(RectangleF bounds);
    }
}
