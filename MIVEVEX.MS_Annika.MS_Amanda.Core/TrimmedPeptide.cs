/*
 * Holds one peptide match as plain settable properties with no validation, so callers fill and
 * read every field directly.
 */
namespace MIVEVEX.MS_Annika.MS_Amanda.Core
{
    public class TrimmedPeptide
    {
        public string DBIndices { get; set; }

        public int MissedCleavages { get; set; }

        public string Occurrences { get; set; }

        public int NrIons { get; set; }

        public int MatchedIons { get; set; }

        public string Modifications { get; set; }

        public string Sequence { get; set; }
    }
}
