/*
 * The scored peptides of one precursor candidate of a spectrum, keyed by their internal score (the
 * chance probability of the match, in (0, 1)). The keys enumerate in ascending order, so the best
 * score comes first, and all peptides with exactly the same score share one list.
 */
using System.Collections.Generic;
using MIVEVEX.MS_Annika.MS_Amanda.Utils;

namespace MIVEVEX.MS_Annika.MS_Amanda.Core
{
    public class PrecusorResults : SortedDictionary<double, List<Peptide>>
    {
        /// <summary>
        /// How many peptides fitted the precursor and were scored, kept or not; 0 until set.
        /// </summary>
        public int numberOfPeptideCandidates;
    }
}
