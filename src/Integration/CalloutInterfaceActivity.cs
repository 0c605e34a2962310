/*
 * Holds one entry of the activity feed as plain properties with no behaviour of their own: a UTC
 * timestamp, Kind and Source labels, three text fields, and the IsBolo and IsCalloutInterfaceAlpr
 * flags.
 */
using System;
using System.Windows.Forms;
using Rage;
using pdComp.Data;
using pdComp.Data.Models;

namespace pdComp.Integration
{
    /// <summary>
    /// One row on the dispatch activity feed.
    /// </summary>
    internal class CalloutInterfaceActivity
    {
        public DateTime AtUtc { get; set; }
        public string Kind { get; set; }
        public string Source { get; set; }
        /// <summary>Headline text.</summary>
        public string Primary { get; set; }
        public string Secondary { get; set; }
        public string Detail { get; set; }
        public bool IsBolo { get; set; }
        public bool IsCalloutInterfaceAlpr { get; set; }
    }
}
