/*
 * Holds court personnel profiles, a roster that picks or finds them by role, and an assigner that
 * fills a case's judge, prosecutor and defense counsel. The assigner looks names up through
 * CourtPersonnelDatabase. It picks a replacement when a role is empty, or when the name is unknown
 * and has no stored style. It then copies the profile's style and tendency onto the case.
 * CourtFactorEngine later reads those case fields and profiles to build bias factors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using pdComp.Data;
using pdComp.Data.Models;

namespace pdComp.Court
{
    /// <summary>
    /// The four biases are copied into a CourtFactor. SentenceMultiplier defaults to 1.0, so a
    /// profile that never sets it leaves sentences unscaled.
    /// </summary>
    internal class CourtPersonnelProfile
    {
        public string Name { get; set; }
        public string Style { get; set; }
        public string Tendency { get; set; }
        public string Department { get; set; }
        public int ConvictionBias { get; set; }
        public int PleaBias { get; set; }
        public int DismissalBias { get; set; }
        public int AcquittalBias { get; set; }
        public double SentenceMultiplier { get; set; } = 1.0;
    }

    internal class CourtPersonnelRoster
    {
        public IReadOnlyList<CourtPersonnelProfile> Judges { get; }
        public IReadOnlyList<CourtPersonnelProfile> Prosecutors { get; }
        public IReadOnlyList<CourtPersonnelProfile> DefenseCounsel { get; }

        /// <summary>
        /// Each role falls back on its own to the default roster when its list is null or empty. A
        /// roster given only judges still has prosecutors and defense counsel.
        /// </summary>
        public CourtPersonnelRoster(
            IReadOnlyList<CourtPersonnelProfile> judges,
            IReadOnlyList<CourtPersonnelProfile> prosecutors,
            IReadOnlyList<CourtPersonnelProfile> defenseCounsel)
        {
            Judges = HasRows(judges) ? judges : CourtPersonnelDatabase.Default.Judges;
            Prosecutors = HasRows(prosecutors) ? prosecutors : CourtPersonnelDatabase.Default.Prosecutors;
            DefenseCounsel = HasRows(defenseCounsel) ? defenseCounsel : CourtPersonnelDatabase.Default.DefenseCounsel;
        }

        public CourtPersonnelProfile PickJudge(Random rng) { return Pick(rng, Judges); }
        public CourtPersonnelProfile PickProsecutor(Random rng) { return Pick(rng, Prosecutors); }
        public CourtPersonnelProfile PickDefense(Random rng) { return Pick(rng, DefenseCounsel); }

        public CourtPersonnelProfile FindJudge(string name) { return Find(Judges, name); }
        public CourtPersonnelProfile FindProsecutor(string name) { return Find(Prosecutors, name); }
        public CourtPersonnelProfile FindDefense(string name) { return Find(DefenseCounsel, name); }

        private static bool HasRows(IReadOnlyList<CourtPersonnelProfile> rows)
        {
            return rows != null && rows.Count > 0;
        }

        /// <summary>
        /// A null rng always takes the first row; otherwise Next(Count) gives an index from 0 to
        /// Count-1.
        /// </summary>
        private static CourtPersonnelProfile Pick(Random rng, IReadOnlyList<CourtPersonnelProfile> rows)
        {
            return rows[Math.Max(0, rng != null ? rng.Next(rows.Count) : 0)];
        }

        /// <summary>
        /// Returns the first profile whose name matches exactly, ignoring case. A blank name or
        /// null list gives null.
        /// </summary>
        private static CourtPersonnelProfile Find(
            IReadOnlyList<CourtPersonnelProfile> rows,
            string name)
        {
            if (string.IsNullOrWhiteSpace(name) || rows == null)
            {
                return null;
            }
            return rows.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>Shared assignment helpers for judge/DA/defense use across court features.</summary>
    internal static class CourtPersonnelAssigner
    {
        /// <summary>
        /// System.Random is not thread-safe, so the one-argument overload holds a lock on this
        /// shared instance for the whole assignment.
        /// </summary>
        private static readonly Random SharedRng = new Random();

        public static bool EnsureAssigned(CourtCase c)
        {
            lock (SharedRng)
            {
                return EnsureAssigned(c, SharedRng);
            }
        }

        /// <summary>
        /// Each role is handled in turn. A new person is picked when the name is blank, or when the
        /// database knows no such name and the case has no stored style; an unknown name with a
        /// stored style is kept. The found or picked profile is then copied onto the case. Returns
        /// true if any field changed, and false for a null case.
        /// </summary>
        public static bool EnsureAssigned(CourtCase c, Random rng)
        {
            if (c == null)
            {
                return false;
            }

            bool changed = false;

            var judge = CourtPersonnelDatabase.FindJudge(c.JudgeName);
            if (string.IsNullOrWhiteSpace(c.JudgeName)
                || (judge == null && string.IsNullOrWhiteSpace(c.JudgeStyle)))
            {
                judge = CourtPersonnelDatabase.PickJudge(rng);
                c.JudgeName = judge.Name;
                changed = true;
            }
            if (ApplyJudgeProfile(c, judge))
            {
                changed = true;
            }

            var prosecutor = CourtPersonnelDatabase.FindProsecutor(c.ProsecutorName);
            if (string.IsNullOrWhiteSpace(c.ProsecutorName)
                || (prosecutor == null && string.IsNullOrWhiteSpace(c.ProsecutorStyle)))
            {
                prosecutor = CourtPersonnelDatabase.PickProsecutor(rng);
                c.ProsecutorName = prosecutor.Name;
                changed = true;
            }
            if (ApplyProsecutorProfile(c, prosecutor))
            {
                changed = true;
            }

            var defense = CourtPersonnelDatabase.FindDefense(c.DefenseCounsel);
            if (string.IsNullOrWhiteSpace(c.DefenseCounsel)
                || (defense == null && string.IsNullOrWhiteSpace(c.DefenseCounselStyle)))
            {
                defense = CourtPersonnelDatabase.PickDefense(rng);
                c.DefenseCounsel = defense.Name;
                changed = true;
            }
            if (ApplyDefenseProfile(c, defense))
            {
                changed = true;
            }

            return changed;
        }

        /// <summary>
        /// Style and tendency are overwritten whenever they differ from the profile. Courtroom is
        /// set only when blank, so an existing courtroom is never replaced by the judge's
        /// Department.
        /// </summary>
        private static bool ApplyJudgeProfile(CourtCase c, CourtPersonnelProfile profile)
        {
            if (profile == null)
            {
                return false;
            }
            bool changed = false;
            if (c.JudgeStyle != profile.Style)
            {
                c.JudgeStyle = profile.Style;
                changed = true;
            }
            if (c.JudgeTendency != profile.Tendency)
            {
                c.JudgeTendency = profile.Tendency;
                changed = true;
            }
            if (string.IsNullOrWhiteSpace(c.Courtroom))
            {
                c.Courtroom = profile.Department;
                changed = true;
            }
            return changed;
        }

        private static bool ApplyProsecutorProfile(CourtCase c, CourtPersonnelProfile profile)
        {
            if (profile == null)
            {
                return false;
            }
            bool changed = false;
            if (c.ProsecutorStyle != profile.Style)
            {
                c.ProsecutorStyle = profile.Style;
                changed = true;
            }
            if (c.ProsecutorTendency != profile.Tendency)
            {
                c.ProsecutorTendency = profile.Tendency;
                changed = true;
            }
            return changed;
        }

        /// <summary>
        /// As with the prosecutor, a null profile, such as for a kept unknown name, changes nothing
        /// and returns false.
        /// </summary>
        private static bool ApplyDefenseProfile(CourtCase c, CourtPersonnelProfile profile)
        {
            if (profile == null)
            {
                return false;
            }
            bool changed = false;
            if (c.DefenseCounselStyle != profile.Style)
            {
                c.DefenseCounselStyle = profile.Style;
                changed = true;
            }
            if (c.DefenseCounselTendency != profile.Tendency)
            {
                c.DefenseCounselTendency = profile.Tendency;
                changed = true;
            }
            return changed;
        }
    }
}
