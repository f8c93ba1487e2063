/*
 * Orders crosslink spectrum matches from best to worst. The combined score decides, unless two
 * combined scores are closer than the tolerance; then the higher of each match's two peptide
 * scores decides.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MIVEVEX.MS_Annika.Search.Data;

namespace MIVEVEX.MS_Annika.Validator
{
    class CsmDoDescendingComparer : IComparer<CrosslinkSpectrumMatchDo>
    {
        private readonly double _tolerance;

        public CsmDoDescendingComparer(double tolerance)
        {
            _tolerance = tolerance;
        }

        public int Compare(CrosslinkSpectrumMatchDo x, CrosslinkSpectrumMatchDo y)
        {
            // A null ties with a null and sorts before any non-null match.
            if (ReferenceEquals(x, null))
            {
                return ReferenceEquals(y, null) ? 0 : -1;
            }

            if (ReferenceEquals(y, null))
            {
                return 1;
            }

            // If we are within the Score Tolerance, consider the PepA/PepB Scores.
            // Otherwise consider the CombinedScore only.
            if (Math.Abs(x.CombinedScore - y.CombinedScore) < _tolerance)
            {
                // For example, with a tolerance of 0.1, combined scores of 10.00 and 10.05 count
                // as tied, so each match's best peptide score decides.
                var scoreA = Math.Max(x.PepAScore, x.PepBScore);
                var scoreB = Math.Max(y.PepAScore, y.PepBScore);
                return scoreB.CompareTo(scoreA);
            }

            // Arguments are swapped so that higher combined scores sort first.
            return y.CombinedScore.CompareTo(x.CombinedScore);
        }
    }
}
