/*
 * Holds the built-in court personnel data (judges, prosecutors and defense counsel) and exposes
 * one process-wide active roster built from it. Every lookup and random pick goes through the
 * `Active` roster, so whatever roster was last passed to `Use` answers all later calls from
 * anywhere in the program. The three default lists are built once, and each default roster is
 * assembled from those same lists. Until `Use` is called, `Active` is a roster made from the
 * defaults, so callers can pick or find personnel without any setup step.
 */
using System;
using System.Collections.Generic;

namespace pdComp.Court
{
    /// <summary>
    /// Static holder with no per-instance state: the only mutable value is `Active`, and the only
    /// code here that changes it is `Use`.
    /// </summary>
    internal static class CourtPersonnelDatabase
    {
        /// <summary>
        /// Twelve default judge profiles, and the only group here that sets `Department`. Bias
        /// properties left out of an initializer keep whatever default the profile type gives them,
        /// so a judge with only `PleaBias` set differs from the profile type's defaults in that one
        /// bias. In this list `ConvictionBias` runs from -4 to 3 and `SentenceMultiplier` from 0.90
        /// to 1.10. The array is exposed as `IReadOnlyList`, so callers using that interface cannot
        /// replace its entries.
        /// </summary>
        private static readonly IReadOnlyList<CourtPersonnelProfile> DefaultJudges = new[]
        {
            new CourtPersonnelProfile { Name = "Hon. Mara Castillo", Style = "Balanced Proceduralist", Tendency = "Keeps the record clean and rarely swings hard without a clear reason.", Department = "Dept. 2A", PleaBias = 1 },
            new CourtPersonnelProfile { Name = "Hon. Daniel Brewer", Style = "Strict Sentencer", Tendency = "Leans prosecution on sustained filings and sentences slightly heavier.", Department = "Dept. 4B", ConvictionBias = 3, PleaBias = 2, DismissalBias = -2, SentenceMultiplier = 1.08 },
            new CourtPersonnelProfile { Name = "Hon. Lena Whitaker", Style = "Rehabilitative", Tendency = "Prefers negotiated outcomes, probation, and lighter sentences when possible.", Department = "Dept. 6C", ConvictionBias = -1, PleaBias = 4, DismissalBias = 1, SentenceMultiplier = 0.92 },
            new CourtPersonnelProfile { Name = "Hon. Samuel Cho", Style = "Evidence Purist", Tendency = "Scrutinizes weak filings and is more willing to dismiss or acquit thin cases.", Department = "Dept. 8D", ConvictionBias = -3, DismissalBias = 3, AcquittalBias = 2, SentenceMultiplier = 0.97 },
            new CourtPersonnelProfile { Name = "Hon. Patricia Vaughn", Style = "Calendar Pragmatist", Tendency = "Pushes cases toward practical plea resolutions and partial dispositions.", Department = "Dept. 10B", ConvictionBias = -1, PleaBias = 5, DismissalBias = 1 },
            new CourtPersonnelProfile { Name = "Hon. Elias Moreno", Style = "Victim-Centered", Tendency = "Takes vulnerable-victim and violence allegations seriously.", Department = "Dept. 12A", ConvictionBias = 2, PleaBias = 2, DismissalBias = -1, SentenceMultiplier = 1.05 },
            new CourtPersonnelProfile { Name = "Hon. Audrey Kim", Style = "Diversion-Oriented", Tendency = "Looks for treatment, correction, and diversion on lower-level cases.", Department = "Dept. 14C", ConvictionBias = -2, PleaBias = 3, DismissalBias = 2, SentenceMultiplier = 0.90 },
            new CourtPersonnelProfile { Name = "Hon. Malcolm Reyes", Style = "Public Safety Hawk", Tendency = "Gives weapons, DUI, and violent conduct extra weight.", Department = "Dept. 16F", ConvictionBias = 3, PleaBias = 1, DismissalBias = -2, AcquittalBias = -1, SentenceMultiplier = 1.10 },
            new CourtPersonnelProfile { Name = "Hon. Vivian Hart", Style = "Skeptical of Enhancements", Tendency = "Sustains solid base charges but scrutinizes aggressive enhancements.", Department = "Dept. 18A", ConvictionBias = -1, PleaBias = 2, DismissalBias = 2, AcquittalBias = 1, SentenceMultiplier = 0.96 },
            new CourtPersonnelProfile { Name = "Hon. Julian Park", Style = "Plea Facilitator", Tendency = "Strongly favors negotiated resolutions over contested hearings.", Department = "Dept. 20E", ConvictionBias = -2, PleaBias = 6, DismissalBias = 1, SentenceMultiplier = 0.98 },
            new CourtPersonnelProfile { Name = "Hon. Teresa Calderon", Style = "Community Impact", Tendency = "Sentences repeat theft, public disorder, and quality-of-life cases more seriously.", Department = "Dept. 22B", ConvictionBias = 1, PleaBias = 2, DismissalBias = -1, SentenceMultiplier = 1.06 },
            new CourtPersonnelProfile { Name = "Hon. Owen Feld", Style = "Rights-Focused", Tendency = "Requires clean procedure and gives defense motions meaningful weight.", Department = "Dept. 24D", ConvictionBias = -4, DismissalBias = 4, AcquittalBias = 2, SentenceMultiplier = 0.95 }
        };

        /// <summary>
        /// Ten default prosecutor profiles, built the same way as the judges but without a
        /// department. Several entries set `DismissalBias` negative and `ConvictionBias` positive
        /// together, while others do the reverse. Entries that omit `SentenceMultiplier` keep the
        /// profile type's default for it.
        /// </summary>
        private static readonly IReadOnlyList<CourtPersonnelProfile> DefaultProsecutors = new[]
        {
            new CourtPersonnelProfile { Name = "DDA Blake Mercer", Style = "Hard Charger", Tendency = "Files aggressively and resists dismissals on serious counts.", ConvictionBias = 3, PleaBias = 2, DismissalBias = -3, SentenceMultiplier = 1.04 },
            new CourtPersonnelProfile { Name = "DDA Nina Patel", Style = "Diversion-Minded", Tendency = "Prefers correction, diversion, and negotiated misdemeanor outcomes.", ConvictionBias = -1, PleaBias = 3, DismissalBias = 2, SentenceMultiplier = 0.94 },
            new CourtPersonnelProfile { Name = "DDA Grant Holloway", Style = "Trial Specialist", Tendency = "More willing to take strong cases to verdict.", ConvictionBias = 4, PleaBias = -1, DismissalBias = -2, AcquittalBias = 1, SentenceMultiplier = 1.03 },
            new CourtPersonnelProfile { Name = "DDA Elise Morgan", Style = "Plea Negotiator", Tendency = "Trades charge exposure for reliable pleas.", ConvictionBias = -1, PleaBias = 5, DismissalBias = 1, SentenceMultiplier = 0.98 },
            new CourtPersonnelProfile { Name = "DDA Rafael Soto", Style = "Public Safety Focused", Tendency = "Presses weapons, DUI, and violence cases harder.", ConvictionBias = 2, PleaBias = 2, DismissalBias = -2, SentenceMultiplier = 1.06 },
            new CourtPersonnelProfile { Name = "DDA Camille Price", Style = "Evidence Reviewer", Tendency = "Dismisses thin counts but strengthens well-supported filings.", ConvictionBias = 1, PleaBias = 1, DismissalBias = 1, AcquittalBias = -1 },
            new CourtPersonnelProfile { Name = "DDA Jonah Vale", Style = "Narcotics Specialist", Tendency = "Pushes drug and lab-supported filings while bargaining weak possession cases.", ConvictionBias = 2, PleaBias = 3, DismissalBias = -1, SentenceMultiplier = 1.02 },
            new CourtPersonnelProfile { Name = "DDA Priya Senn", Style = "White Collar Specialist", Tendency = "Values documents, digital evidence, and organized-property cases.", ConvictionBias = 1, PleaBias = 2, DismissalBias = -1, SentenceMultiplier = 1.03 },
            new CourtPersonnelProfile { Name = "Deputy City Attorney Marcus Bell", Style = "Case Triage", Tendency = "Drops thin counts quickly and focuses on the strongest filing.", ConvictionBias = -2, PleaBias = 2, DismissalBias = 4, SentenceMultiplier = 0.97 },
            new CourtPersonnelProfile { Name = "DDA Sloane Becker", Style = "Victim Advocate", Tendency = "Pushes domestic violence, threats, and vulnerable-victim cases harder.", ConvictionBias = 3, PleaBias = 2, DismissalBias = -2, AcquittalBias = -1, SentenceMultiplier = 1.05 }
        };

        /// <summary>
        /// Ten default defense profiles. The first five are generic representation categories and
        /// the last five are named counsel. This group holds both extremes for `ConvictionBias` (-5
        /// and 5) and the lowest `SentenceMultiplier` here (0.88). The first and third entries set
        /// only `PleaBias`, plus `SentenceMultiplier` on the first, so every other value comes from
        /// the profile type's defaults.
        /// </summary>
        private static readonly IReadOnlyList<CourtPersonnelProfile> DefaultDefenseCounsel = new[]
        {
            new CourtPersonnelProfile { Name = "Public Defender", Style = "Volume Negotiator", Tendency = "Works toward negotiated resolutions and reduced exposure.", PleaBias = 2, SentenceMultiplier = 0.98 },
            new CourtPersonnelProfile { Name = "Private Counsel", Style = "Motion Practice", Tendency = "Creates dismissal pressure and improves trial posture.", ConvictionBias = -4, DismissalBias = 3, AcquittalBias = 2, SentenceMultiplier = 0.95 },
            new CourtPersonnelProfile { Name = "Court-Appointed Counsel", Style = "Steady Advocate", Tendency = "Neutral representation with a small plea-resolution tendency.", PleaBias = 1 },
            new CourtPersonnelProfile { Name = "Self-Represented", Style = "Self-Represented", Tendency = "Weaker motion practice and worse trial posture.", ConvictionBias = 5, PleaBias = -2, DismissalBias = -3, AcquittalBias = -2, SentenceMultiplier = 1.05 },
            new CourtPersonnelProfile { Name = "Alternate Public Defender", Style = "Conflict Counsel", Tendency = "Similar to appointed counsel, with more willingness to bargain.", PleaBias = 2, SentenceMultiplier = 0.99 },
            new CourtPersonnelProfile { Name = "Renee Ashford", Style = "Aggressive Trial Counsel", Tendency = "Pushes weak prosecutions toward acquittal but may reduce plea bargaining.", ConvictionBias = -3, PleaBias = -1, DismissalBias = 2, AcquittalBias = 3, SentenceMultiplier = 0.96 },
            new CourtPersonnelProfile { Name = "Miles Tanaka", Style = "Technical Motions", Tendency = "Attacks procedure, search issues, and evidence handling.", ConvictionBias = -4, DismissalBias = 4, AcquittalBias = 1, SentenceMultiplier = 0.95 },
            new CourtPersonnelProfile { Name = "Dana Ruiz", Style = "Mitigation Specialist", Tendency = "Focuses on sentencing reductions and treatment-oriented outcomes.", ConvictionBias = -1, PleaBias = 3, DismissalBias = 1, SentenceMultiplier = 0.88 },
            new CourtPersonnelProfile { Name = "Graham Lowell", Style = "Plea Broker", Tendency = "Turns exposure into negotiated pleas and lighter sentences.", ConvictionBias = -1, PleaBias = 5, DismissalBias = 1, SentenceMultiplier = 0.93 },
            new CourtPersonnelProfile { Name = "Inez Marquez", Style = "Civil Rights Litigator", Tendency = "Strong against weak or procedure-sensitive filings.", ConvictionBias = -5, PleaBias = -1, DismissalBias = 5, AcquittalBias = 2, SentenceMultiplier = 0.94 }
        };

        /// <summary>
        /// Process-wide current roster, started from the default lists. The private setter means
        /// code outside this class can change it only through `Use`. Every `Pick*` and `Find*`
        /// method and the three list properties below read this value at the moment of the call.
        /// </summary>
        public static CourtPersonnelRoster Active { get; private set; } = new CourtPersonnelRoster(DefaultJudges, DefaultProsecutors, DefaultDefenseCounsel);

        /// <summary>
        /// Builds a new roster on every access rather than caching one, each time from the same
        /// three default lists. `Use(null)` relies on this to reset `Active`.
        /// </summary>
        public static CourtPersonnelRoster Default => new CourtPersonnelRoster(DefaultJudges, DefaultProsecutors, DefaultDefenseCounsel);
        /// <summary>
        /// Reads through `Active` on each access, so after a `Use` call this returns the new
        /// roster's judges. A caller that stored the list earlier keeps the old roster's list.
        /// </summary>
        public static IReadOnlyList<CourtPersonnelProfile> Judges => Active.Judges;
        public static IReadOnlyList<CourtPersonnelProfile> Prosecutors => Active.Prosecutors;
        public static IReadOnlyList<CourtPersonnelProfile> DefenseCounsel => Active.DefenseCounsel;

        /// <summary>
        /// Replaces the active roster for all later calls made through this class, from anywhere in
        /// the program. Lists and profiles that callers obtained earlier are not updated.
        /// </summary>
        public static void Use(CourtPersonnelRoster roster)
        {
            // A null roster falls back to a fresh default roster instead of leaving `Active` null.
            // This keeps the delegating members below from dereferencing null. For example,
            // `Use(null)` followed by `PickJudge(rng)` draws from the twelve default judges.
            Active = roster ?? Default;
        }

        /// <summary>
        /// Delegates to the active roster, so the selection rule and the role of the passed
        /// `Random` belong to `CourtPersonnelRoster`. Passing the same seeded `Random` state with
        /// the same active roster gives whatever repeatability that method offers.
        /// </summary>
        public static CourtPersonnelProfile PickJudge(Random rng) => Active.PickJudge(rng);
        public static CourtPersonnelProfile PickProsecutor(Random rng) => Active.PickProsecutor(rng);
        public static CourtPersonnelProfile PickDefense(Random rng) => Active.PickDefense(rng);
        /// <summary>
        /// Name lookups also go to the active roster. Its rules for matching, case handling and
        /// names it does not find decide the result. A name taken from an earlier roster may
        /// therefore resolve differently after `Use` has changed `Active`.
        /// </summary>
        public static CourtPersonnelProfile FindJudge(string name) => Active.FindJudge(name);
        public static CourtPersonnelProfile FindProsecutor(string name) => Active.FindProsecutor(name);
        public static CourtPersonnelProfile FindDefense(string name) => Active.FindDefense(name);
    }
}
