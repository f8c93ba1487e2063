/*
 * Holds one crosslink spectrum match: the Proteome Discoverer entity, its alpha and beta peptides,
 * their separate scores and the combined score, all set once by the constructor. Decoy flags and
 * search space sizes stay writable and can be changed after construction. Protein references are
 * attached separately.
 */
namespace MIVEVEX.MS_Annika.Search.Data
{
    public class CrosslinkSpectrumMatchDo
    {
        public CrosslinkSpectrumMatchDo(Thermo.PD.EntityDataFramework.CrosslinkSpectrumMatch crosslinkSpectrumMatch,
            MS_Amanda.Utils.Peptide peptideAlpha, MS_Amanda.Utils.Peptide peptideBeta, double pepAScore,
            double pepBScore, bool alphaDecoy, bool betaDecoy, double combinedScore, int searchSpaceAlpha,
            int searchSpaceBeta)
        {
            CrosslinkSpectrumMatch = crosslinkSpectrumMatch;
            // CsmId is read from the entity just stored, so passing a null match throws here.
            CsmId = CrosslinkSpectrumMatch.ID;
            PeptideAlpha = peptideAlpha;
            PeptideBeta = peptideBeta;
            PepAScore = pepAScore;
            PepBScore = pepBScore;
            AlphaDecoy = alphaDecoy;
            BetaDecoy = betaDecoy;
            CombinedScore = combinedScore;
            SearchSpaceAlpha = searchSpaceAlpha;
            SearchSpaceBeta = searchSpaceBeta;
        }

        public Thermo.PD.EntityDataFramework.CrosslinkSpectrumMatch CrosslinkSpectrumMatch { get; }
        public int CsmId { get; }
        public MS_Amanda.Utils.Peptide PeptideAlpha { get; }
        public MS_Amanda.Utils.Peptide PeptideBeta { get; }
        public double PepAScore { get; }
        public double PepBScore { get; }

        public bool AlphaDecoy { get; set; }

        public bool BetaDecoy { get; set; }

        public double CombinedScore { get; }
        public int SearchSpaceAlpha { get; set; }
        public int SearchSpaceBeta { get; set; }

        /// <summary>
        /// The constructor does not set this, so it is null until assigned.
        /// </summary>
        public CsmProteinReferences ProteinReferences { get; set; }
    }
}
