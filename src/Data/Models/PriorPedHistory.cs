/*
 * Summarises a person's prior contacts as counts of stops, citations, warnings and generated
 * arrests, plus a list of dated entries with an optional severity.
 */
using System;
using System.Collections.Generic;

namespace pdComp.Data.Models
{
    public class PriorPedHistory
    {
        public int ReportedStops { get; set; }
        public int ReportedCitations { get; set; }
        public int ReportedWarnings { get; set; }
        public int GeneratedArrests { get; set; }
        public List<PriorHistoryEntry> Entries { get; set; } = new List<PriorHistoryEntry>();
    }

    public class PriorHistoryEntry
    {
        public PriorHistoryKind Kind { get; set; }
        public DateTime OccurredAt { get; set; }
        /// <summary>
        /// Defaults to true, so an entry counts as generated unless this is set to false.
        /// </summary>
        public bool IsGenerated { get; set; } = true;
        public string Title { get; set; }
        public string Detail { get; set; }
        public ChargeSeverity? Severity { get; set; }
    }
}
