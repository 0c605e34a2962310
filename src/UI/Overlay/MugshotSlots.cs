/*
 * Keeps a shared list of named rectangles, each with a flag for drawing above the overlay, behind
 * one lock. Replace and Clear swap in a whole new list and record the UTC write time, so readers
 * copying under the same lock never see a half-written set.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace pdComp.UI.Overlay
{
    internal struct MugshotSlot
    {
        public string Name;
        public RectangleF Bounds;
        public bool DrawAboveOverlay;
        public MugshotSlot(string name, RectangleF bounds, bool drawAboveOverlay = false) { Name = name; Bounds = bounds; DrawAboveOverlay = drawAboveOverlay; }
    }
    /// <summary>
    /// Thread-safe holder of named mugshot rectangles. Writers replace the full
    /// snapshot; readers take copies of it.
    /// </summary>
    internal class MugshotSlots
    {
        private readonly object _lock = new object();
        private List<MugshotSlot> _current = new List<MugshotSlot>();
        /// <summary>
        /// Starts at default(DateTime), so before the first write IsStale returns true for any
        /// ordinary threshold.
        /// </summary>
        private DateTime _writtenAt;

        public void Replace(IEnumerable<KeyValuePair<string, RectangleF>> slots)
        {
            // A null sequence becomes empty, so Replace(null) acts like Clear.
            Replace((slots ?? Array.Empty<KeyValuePair<string, RectangleF>>()).Select(kv => new MugshotSlot(kv.Key, kv.Value)));
        }

        public void Replace(IEnumerable<MugshotSlot> slots)
        {
            lock (_lock)
            {
                // Copies the input under the lock, so later changes to the caller's list don't
                // reach readers.
                _current = new List<MugshotSlot>(slots ?? Array.Empty<MugshotSlot>());
                _writtenAt = DateTime.UtcNow;
            }
        }

        public void Clear()
        {
            lock (_lock)
            {
                _current = new List<MugshotSlot>();
                _writtenAt = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// This flat form drops DrawAboveOverlay.
        /// </summary>
        public List<KeyValuePair<string, RectangleF>> Snapshot()
        {
            lock (_lock)
                return _current.Select(slot => new KeyValuePair<string, RectangleF>(slot.Name, slot.Bounds)).ToList();
        }

        public List<MugshotSlot> SnapshotDetailed()
        {
            lock (_lock)
                return new List<MugshotSlot>(_current);
        }

        /// <summary>
        /// Uses a strict comparison, so an age exactly equal to after is not stale.
        /// </summary>
        public bool IsStale(TimeSpan after)
        {
            lock (_lock)
                return DateTime.UtcNow - _writtenAt > after;
        }
    }
}
