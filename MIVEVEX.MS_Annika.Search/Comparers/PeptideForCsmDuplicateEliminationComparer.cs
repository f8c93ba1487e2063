/*
 * Decides whether two peptides from crosslink spectrum matches are duplicates. Their precursor m/z
 * values must agree within a tolerance, and their rank, residue sequence and per-position
 * modifications must match.
 */
using MIVEVEX.MS_Annika.MS_Amanda.Utils;
using Thermo.Magellan.MassSpec;

namespace MIVEVEX.MS_Annika.Search.Comparers
{
    class PeptideForCsmDuplicateEliminationComparer : System.Collections.Generic.EqualityComparer<Peptide>
    {
        private MassTolerance _tolerance;

        public PeptideForCsmDuplicateEliminationComparer(MassTolerance tolerance)
        {
            _tolerance = tolerance;
        }

        public override bool Equals(Peptide x, Peptide y)
        {
            if (x == null)
                return (y == null);

            if (y == null)
                return false;

            // The tolerance window is built around the precursor m/z of x, and the precursor m/z
            // of y must fall inside it.
            if (!_tolerance.GetRange(x.Precursor.MOverZ).IsValueInside(y.Precursor.MOverZ)) return false;

            if (x.MSAmandaRank != y.MSAmandaRank) return false;

            if (!(x.Sequence.Length.Equals(y.Sequence.Length)))
                return false;

            for (int i = 0; i < x.Sequence.Length; i++)
            {
                if (x.Sequence[i] != y.Sequence[i])
                    return false;
            }

            if (x.Modifications.Length != y.Modifications.Length)
                return false;

            // Positions are compared in pairs: two nulls count as a match and exactly one null as
            // a mismatch. When both modifications are present, the result comes from their own
            // duplicate-elimination check.
            for (int i = 0; i < x.Modifications.Length; i++)
            {
                Modification m1 = x.Modifications[i];
                Modification m2 = y.Modifications[i];
                if (m1 != null || m2 != null)
                {
                    if (m1 == null ^ m2 == null)
                    {
                        return false;
                    }
                    if (!m1.IsEqualForCsmReportingDuplicateElimination(m2))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        public override int GetHashCode(Peptide obj)
        {
            // Returns the comparer's own hash, so every peptide gets the same code and hashed
            // collections decide by Equals alone.
            return this.GetHashCode();
        }
    }
}
