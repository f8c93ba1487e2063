/*
 * Holds the alpha and beta peak doublets of a crosslink, each made of a light and a heavy
 * centroid, and computes totals and strings by calling the same members on each doublet.
 */
using MIVEVEX.MS_Annika.MS_Amanda.Utils;

namespace MIVEVEX.MS_Annika.Utils.Data
{
    public class DoubletPair
    {
        public DoubletPair(PeakDoublet alpha, PeakDoublet beta)
        {
            Alpha = alpha;
            Beta = beta;
        }

        public DoubletPair(CrosslinkMassCentroid alphaLight, CrosslinkMassCentroid alphaHeavy, CrosslinkMassCentroid betaLight, CrosslinkMassCentroid betaHeavy)
        {
            Alpha = new PeakDoublet(alphaLight, alphaHeavy);
            Beta = new PeakDoublet(betaLight, betaHeavy);
        }

        public PeakDoublet Alpha { get; set; }

        public PeakDoublet Beta { get; set; }

        /// <summary>
        /// Adds the light and heavy charges of both doublets, so four charges in all.
        /// </summary>
        public int GetTotalOriginalCharge()
        {
            return Alpha.GetTotalOriginalCharge() + Beta.GetTotalOriginalCharge();
        }

        /// <summary>
        /// Counts only peaks that are flagged as found in the spectrum, because
        /// PeakDoublet.GetTotalIntensity applies that filter.
        /// </summary>
        public double GetTotalIntensity()
        {
            return Alpha.GetTotalIntensity() + Beta.GetTotalIntensity();
        }

        /// <inheritdoc />
        public override string ToString()
        {
            return $"{Alpha};{Beta}";
        }

        /// <summary>
        /// Uses the original positions, while ToString uses the current positions.
        /// </summary>
        public string OriginalPositionString()
        {
            return $"{Alpha.OriginalPositionString()};{Beta.OriginalPositionString()}";
        }
    }
}
