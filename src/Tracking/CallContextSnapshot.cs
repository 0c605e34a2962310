/*
 * Plain data holders for call tracking: a snapshot of the current call's subjects, plates,
 * timeline events and callout details, the event record used by both snapshots and log entries,
 * and a per-callout log entry whose lists can be changed in place.
 */
using System.Collections.Generic;

namespace pdComp.Tracking
{
    internal class CallContextSnapshot
    {
        /// <summary>
        /// Each collection starts as an empty list, so a new snapshot reports zero subjects, plates
        /// and events instead of null; the read-only interface type offers no Add, so callers
        /// change a collection by assigning a new list.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<string> Subjects { get; set; } = new System.Collections.Generic.List<string>();
        public System.Collections.Generic.IReadOnlyList<string> Plates { get; set; } = new System.Collections.Generic.List<string>();
        public System.Collections.Generic.IReadOnlyList<CallContextEvent> Events { get; set; } = new System.Collections.Generic.List<CallContextEvent>();
        public System.DateTime StartedAtUtc { get; set; }
        public string Source { get; set; }
        /// <summary>
        /// Guid? and DateTime? let the callout fields stay null when unset instead of holding
        /// Guid.Empty or DateTime.MinValue.
        /// </summary>
        public System.Nullable<System.Guid> CalloutId { get; set; }
        public string CalloutTitle { get; set; }
        public string CalloutStatus { get; set; }
        public string CalloutLocation { get; set; }
        public string CalloutPriority { get; set; }
        public string CalloutAgency { get; set; }
        public System.Nullable<System.DateTime> CalloutAcceptedAtUtc { get; set; }
        public System.Nullable<System.DateTime> CalloutFinishedAtUtc { get; set; }
    }

    /// <summary>
    /// One timeline entry; Kind, Primary and Detail are free strings, so any grouping by Kind
    /// depends on how the writer spelled it.
    /// </summary>
    internal class CallContextEvent
    {
        public System.DateTime AtUtc { get; set; }
        public string Kind { get; set; }
        public string Primary { get; set; }
        public string Detail { get; set; }
        public string Source { get; set; }
        public bool IsFlagged { get; set; }
    }

    internal class CalloutLogEntry
    {
        public System.Guid Id { get; set; }
        public string Key { get; set; }
        public string Title { get; set; }
        public string Source { get; set; }
        public string Location { get; set; }
        public string Priority { get; set; }
        public string Agency { get; set; }
        public string Status { get; set; }
        /// <summary>
        /// CreatedAtUtc always holds a value, while the displayed, accepted and finished times stay
        /// null until assigned.
        /// </summary>
        public System.DateTime CreatedAtUtc { get; set; }
        public System.Nullable<System.DateTime> DisplayedAtUtc { get; set; }
        public System.Nullable<System.DateTime> AcceptedAtUtc { get; set; }
        public System.Nullable<System.DateTime> FinishedAtUtc { get; set; }
        /// <summary>
        /// Unlike the snapshot, these are mutable List&lt;T&gt; instances that start empty, so
        /// entries can be appended in place.
        /// </summary>
        public System.Collections.Generic.List<string> Subjects { get; set; } = new System.Collections.Generic.List<string>();
        public System.Collections.Generic.List<string> Plates { get; set; } = new System.Collections.Generic.List<string>();
        public System.Collections.Generic.List<CallContextEvent> Events { get; set; } = new System.Collections.Generic.List<CallContextEvent>();
    }
}
