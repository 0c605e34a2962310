/*
 * Keeps five record lists in memory. Each list is loaded from its own JSON file when the store is
 * constructed, and the whole file is rewritten after each change. Adding a citation or an arrest
 * report also creates a court case linked by Id, assigns it personnel through
 * CourtPersonnelAssigner and saves cases.json. A missing or unreadable file starts as an empty
 * list. A failed save is logged and not thrown, so memory and disk can disagree until the next
 * successful save of that list. Subject lookups match full names ignoring case and run lazily over
 * the live lists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using pdComp.Data.Models;

namespace pdComp.Storage
{
    /// <summary>
    /// File storage for citations, arrests, reports (incidents), court cases and ped warnings, each
    /// kept in its own JSON file under Plugins/LSPDFR/pdComp/data/store/.
    /// </summary>
    internal class RecordStore
    {
        /// <summary>
        /// A relative path, so every file is resolved against the process's current directory.
        /// </summary>
        private static readonly string StoreDir = Path.Combine("Plugins", "LSPDFR", "pdComp", "data", "store");
        private static readonly string CitationsPath = Path.Combine(StoreDir, "citations.json");
        private static readonly string ArrestsPath = Path.Combine(StoreDir, "arrests.json");
        private static readonly string CasesPath = Path.Combine(StoreDir, "cases.json");
        private static readonly string ReportsPath = Path.Combine(StoreDir, "reports.json");
        private static readonly string WarningsPath = Path.Combine(StoreDir, "warnings.json");

        /// <summary>
        /// The list instances are never replaced, and the read-only properties return them
        /// directly, so later adds and updates show up through those properties.
        /// </summary>
        private readonly List<Citation> _citations;
        private readonly List<ArrestReport> _arrests;
        private readonly List<CourtCase> _cases;
        private readonly List<GeneralReport> _reports;
        private readonly List<PedWarning> _warnings;

        /// <summary>Read-only views of the loaded records.</summary>
        public IReadOnlyList<Citation> Citations { get { return _citations; } }
        public IReadOnlyList<ArrestReport> Arrests { get { return _arrests; } }
        public IReadOnlyList<CourtCase> Cases { get { return _cases; } }
        public IReadOnlyList<GeneralReport> Reports { get { return _reports; } }
        public IReadOnlyList<PedWarning> Warnings { get { return _warnings; } }

        public RecordStore()
        {
            // A failure here is only logged, and each later save to this directory then fails and
            // logs in turn.
            try { Directory.CreateDirectory(StoreDir); } catch (Exception ex) { Rage.Game.LogTrivial("[pdComp] Could not create store dir: " + ex.Message); }
            // Load gives null for a missing or malformed file, and a file holding JSON null also
            // deserializes to null, so each case ends with an empty list.
            _citations = Load<List<Citation>>(CitationsPath) ?? new List<Citation>();
            _arrests = Load<List<ArrestReport>>(ArrestsPath) ?? new List<ArrestReport>();
            _cases = Load<List<CourtCase>>(CasesPath) ?? new List<CourtCase>();
            _reports = Load<List<GeneralReport>>(ReportsPath) ?? new List<GeneralReport>();
            _warnings = Load<List<PedWarning>>(WarningsPath) ?? new List<PedWarning>();
            Rage.Game.LogTrivial("[pdComp] RecordStore loaded: " + _citations.Count + " citations, " + _arrests.Count + " arrests, " + _cases.Count + " cases, " +
                                 _reports.Count + " reports, " + _warnings.Count + " warnings.");
        }

        public void Add(Citation c)
        {
            _citations.Add(c);
            // The citation is saved before its case is created, so if the case save fails the
            // citation is still kept on disk.
            Save(CitationsPath, _citations);
            // Each citation also opens a court case.
            var courtCase = new CourtCase { CitationId = c.Id, SubjectFullName = c.SubjectFullName, FiledAtWall = c.IssuedAtWall };
            // Personnel are assigned before the case is added and saved, so whatever
            // EnsureAssigned sets on the case is written with it.
            pdComp.Court.CourtPersonnelAssigner.EnsureAssigned(courtCase);
            _cases.Add(courtCase);
            Save(CasesPath, _cases);
        }

        public void Add(ArrestReport a)
        {
            _arrests.Add(a);
            Save(ArrestsPath, _arrests);
            // Same flow as for citations, but the case is linked through ArrestReportId and dated
            // from the arrest time.
            var courtCase = new CourtCase { ArrestReportId = a.Id, SubjectFullName = a.SubjectFullName, FiledAtWall = a.ArrestedAtWall };
            pdComp.Court.CourtPersonnelAssigner.EnsureAssigned(courtCase);
            _cases.Add(courtCase);
            Save(CasesPath, _cases);
        }

        /// <summary>Persists changes to an existing court case.</summary>
        public void UpdateCase(CourtCase c)
        {
            // The stored entry is swapped for the passed object. An unknown Id leaves the list as
            // it was, yet cases.json is still rewritten.
            int i = _cases.FindIndex(x => x.Id == c.Id);
            if (i >= 0) _cases[i] = c;
            Save(CasesPath, _cases);
        }


        /// <summary>Add a general report (free-form incident report).</summary>
        public void Add(GeneralReport report)
        {
            _reports.Add(report);
            Save(ReportsPath, _reports);
        }

        /// <summary>Replaces the stored general report that has the same Id.</summary>
        public void UpdateReport(GeneralReport report)
        {
            // Unlike UpdateCase, a null report or an unknown Id returns without saving.
            if (report == null) return;
            int idx = _reports.FindIndex(r => r.Id == report.Id);
            if (idx < 0) return;
            _reports[idx] = report;
            Save(ReportsPath, _reports);
        }

        /// <summary>Add a ped warning.</summary>
        public void Add(PedWarning warning)
        {
            _warnings.Add(warning);
            Save(WarningsPath, _warnings);
        }

        /// <summary>Drops every court case. Citations/arrests are kept. Returns how many cases were removed.</summary>
        public int ClearCourtCases()
        {
            // The count is taken before clearing; with 4 cases this returns 4 and writes an empty
            // JSON array to cases.json.
            int removed = _cases.Count;
            _cases.Clear();
            Save(CasesPath, _cases);
            return removed;
        }

        /// <summary>All citations matching a subject's full name (case-insensitive).</summary>
        public IEnumerable<Citation> CitationsForSubject(string fullName)
        {
            // The query is deferred, so adding to the store while it is being enumerated makes
            // List<T> throw InvalidOperationException. A null name matches only records whose name
            // is also null.
            return _citations.Where(c => string.Equals(c.SubjectFullName, fullName, StringComparison.OrdinalIgnoreCase));
        }

        public IEnumerable<ArrestReport> ArrestsForSubject(string fullName)
        {
            return _arrests.Where(a => string.Equals(a.SubjectFullName, fullName, StringComparison.OrdinalIgnoreCase));
        }

        public IEnumerable<GeneralReport> ReportsForSubject(string fullName)
        {
            return _reports.Where(r => string.Equals(r.SubjectFullName, fullName, StringComparison.OrdinalIgnoreCase));
        }

        public IEnumerable<PedWarning> WarningsForSubject(string fullName)
        {
            return _warnings.Where(w => string.Equals(w.SubjectFullName, fullName, StringComparison.OrdinalIgnoreCase));
        }

        private static T Load<T>(string path) where T : class
        {
            // A missing file returns null without logging, which is the normal first-run case.
            if (!File.Exists(path)) return null;
            try { return JsonConvert.DeserializeObject<T>(File.ReadAllText(path)); }
            catch (Exception ex) { Rage.Game.LogTrivial("[pdComp] Failed to load " + path + ": " + ex.Message); return null; }
        }

        private static void Save<T>(string path, T value)
        {
            try
            {
                string json = JsonConvert.SerializeObject(value, Formatting.Indented);
                // ATOMIC WRITE: serialize to a temp file in the same directory, then swap it into
                // place (File.Replace when the target already exists, File.Move otherwise), so a
                // crash never leaves a truncated .json behind.
                string tempPath = path + ".tmp";
                // WriteAllText overwrites any .tmp file left behind by an earlier failed save.
                // File.Replace is given no backup path, so no backup copy of the old file is kept.
                File.WriteAllText(tempPath, json);
                if (File.Exists(path)) File.Replace(tempPath, path, null);
                else File.Move(tempPath, path);
            }
            catch (Exception ex) { Rage.Game.LogTrivial("[pdComp] Failed to save " + path + ": " + ex.Message); }
        }
    }
}
