using System.Collections.Generic;
using System.Linq;
using MIVEVEX.MS_Annika.MS_Amanda.Utils;

namespace MIVEVEX.MS_Annika.Utils.Data
{
    /// <summary>
    /// a complete crosslink doublet class, containing doublet peaks, crosslinker and doublet properties
    /// </summary>
    public class CrosslinkDoublets
    {
        public int DoubletId { get; set; }

        public DoubletPair Doublets { get; set; }

        public double PrecursorMass { get; set; }

        public int SpectrumId { get; set; }

        public double PrecursorDifference { get; set; }

        public Crosslinker Crosslinker { get; }

        public int PrecursorMassOffset { get; set; }

        public int DoubletGroup { get; set; }

        public CrosslinkDoublets(DoubletPair doublets, double precursorMass, int spectrumId, double precursorDifference,
            Crosslinker crosslinker, int precursorMassOffset, int doubletId)
        {
            Doublets = doublets;
            PrecursorMass = precursorMass;
            SpectrumId = spectrumId;
            PrecursorDifference = precursorDifference;
            Crosslinker = crosslinker;
            PrecursorMassOffset = precursorMassOffset;
            DoubletId = doubletId;
        }

        /// <summary>
        /// Only the light peaks are used, so the light cross-linker part is subtracted from each;
        /// the tolerance argument is not read here. Example: positions 1200 and 900 with light part
        /// 100 and complete mass 250 give 1100 + 800 + 250 = 2150.
        /// </summary>
        private List<FragmentMassPair> CalculatePeptideMass(double lowerBound, double upperBound, Tolerance tolerance)
        {
            //use either heavy or light peak masses
            var alphaLightMass = Doublets.Alpha.Light.Position;
            var betaLightMass = Doublets.Beta.Light.Position;
            var alphaCharge = Doublets.Alpha.Light.OriginalCharge;
            var betaCharge = Doublets.Beta.Light.OriginalCharge;

            //calculate whole peptide mass [sum of both peptides plus crosslink]
            var mAMass = alphaLightMass - Crosslinker.LightPartMass;
            var mBMass = betaLightMass - Crosslinker.LightPartMass;
            var peptideMass = mAMass + mBMass + Crosslinker.CompleteMass;

            //add peptide mass if whole peptide plus crosslinker mass is in bounds
            return UtilityFunctions.Between(peptideMass, lowerBound, upperBound)
                ? new List<FragmentMassPair>
                {
                    new FragmentMassPair(mAMass, alphaCharge,
                        mBMass, betaCharge,
                        peptideMass, DoubletId, DoubletGroup,
                        PrecursorMassOffset)
                }
                : new List<FragmentMassPair>();
        }

        /// <inheritdoc />
        public override string ToString()
        {
            // The summed positions pair alpha light with beta heavy and alpha heavy with beta
            // light; each bracket shows the absolute gap to the precursor mass.
            var alphaLightBetaHeavy = Doublets.Alpha.Light.Position + Doublets.Beta.Heavy.Position;
            var alphaHeavyBetaLight = Doublets.Alpha.Heavy.Position + Doublets.Beta.Light.Position;
            return $"{Doublets.OriginalPositionString()} (aLbH: {alphaLightBetaHeavy:F4} ({System.Math.Abs(PrecursorMass - alphaLightBetaHeavy):F4}) " +
                   $"| aHbL: {alphaHeavyBetaLight:F4} ({System.Math.Abs(PrecursorMass - alphaHeavyBetaLight):F4}) " +
                   $"| prec: {PrecursorMass})";
        }

        /// <summary>
        /// takes a crosslink doublet and calculates the peptide mass with given crosslinker
        /// </summary>
        public List<FragmentMassPair> CalculateFragmentMasses(double lowerBound, double upperBound,
            Tolerance tolerance)
        {
            // calculate the peptide mass with the crosslinker mass added, exit is peptide mass outside lower and upper bounds
            // note: method will return an empty list if the mass is not in bounds
            var peptideMasses = CalculatePeptideMass(lowerBound, upperBound, tolerance);

            // The list holds at most one entry, so this loop swaps at most once.
            foreach (var peptideMassPair in peptideMasses)
            {
                //sort mass and charge pairs to have order in peptides where alpha is the bigger peptide
                if (peptideMassPair.AlphaUnchargedMass > peptideMassPair.BetaUnchargedMass)
                {
                    var tmp = peptideMassPair.BetaUnchargedMass;
                    var tmpZ = peptideMassPair.BetaCharge;
                    peptideMassPair.BetaUnchargedMass = peptideMassPair.AlphaUnchargedMass;
                    peptideMassPair.BetaCharge = peptideMassPair.AlphaCharge;
                    peptideMassPair.AlphaUnchargedMass = tmp;
                    peptideMassPair.AlphaCharge = tmpZ;
                }
            }

            return peptideMasses;
        }

        /// <summary>
        /// calculates a fragment pair including the crosslinker-part masses from a given doublet pair
        /// </summary>
        public FragmentMassPair CalculateFragmentMassPair(CrosslinkMassCentroid alpha, CrosslinkMassCentroid beta,
            double partMass)
        {
            var mAMass = alpha.Position - partMass;
            var mBMass = beta.Position - partMass;
            // Each unit of PrecursorMassOffset adds the mono mass of the "i" entry once, so an
            // offset of -1 subtracts it. ChemicalUtils.Chemicals must contain that key or this
            // lookup fails.
            var peptideMass = mAMass + mBMass + Crosslinker.CompleteMass +
                              PrecursorMassOffset * ChemicalUtils.Chemicals["i"].MonoMass;

            // Alpha always gets the smaller mass; on equal masses the input order is kept.
            return mAMass > mBMass
                ? new FragmentMassPair(mBMass, beta.OriginalCharge,
                    mAMass, alpha.OriginalCharge,
                    peptideMass, DoubletId, DoubletGroup, PrecursorMassOffset)
                : new FragmentMassPair(mAMass, alpha.OriginalCharge,
                    mBMass, beta.OriginalCharge,
                    peptideMass, DoubletId, DoubletGroup, PrecursorMassOffset);
        }

        /// <summary>
        /// Returns one pair built from the light peaks and one from the heavy peaks. The heavy part
        /// mass is derived as complete minus light, so complete 250 and light 100 give a heavy part
        /// of 150.
        /// </summary>
        public IEnumerable<FragmentMassPair> ToFragmentMassPairs()
        {
            var alpha = Doublets.Alpha;
            var beta = Doublets.Beta;
            var lightPartMass = Crosslinker.LightPartMass;
            // This assumes CompleteMass equals the light part plus the heavy part.
            var heavyPartMass = Crosslinker.CompleteMass - lightPartMass;
            return new[]
            {
                CalculateFragmentMassPair(alpha.Light, beta.Light, lightPartMass),
                CalculateFragmentMassPair(alpha.Heavy, beta.Heavy, heavyPartMass)
            };
        }

        /// <summary>
        /// a function that converts a doublet pair to a fragment mass pair. it only uses the light peaks.
        /// </summary>
        public FragmentMassPair ToFragmentMassPair()
        {
            //use either heavy or light peak masses
            var alphaLightMass = Doublets.Alpha.Light.Position;
            var betaLightMass = Doublets.Beta.Light.Position;
            var alphaCharge = Doublets.Alpha.Light.OriginalCharge;
            var betaCharge = Doublets.Beta.Light.OriginalCharge;

            //calculate whole peptide mass [sum of both peptides plus crosslink]
            var mAMass = alphaLightMass - Crosslinker.LightPartMass;
            var mBMass = betaLightMass - Crosslinker.LightPartMass;
            // Unlike CalculateFragmentMasses, this total includes the precursor offset correction
            // and applies no bounds check.
            var peptideMass = mAMass + mBMass + Crosslinker.CompleteMass +
                              PrecursorMassOffset * ChemicalUtils.Chemicals["i"].MonoMass;

            return mAMass > mBMass
                ? new FragmentMassPair(mBMass, betaCharge,
                    mAMass, alphaCharge,
                    peptideMass, DoubletId, DoubletGroup, PrecursorMassOffset)
                : new FragmentMassPair(mAMass, alphaCharge,
                    mBMass, betaCharge,
                    peptideMass, DoubletId, DoubletGroup, PrecursorMassOffset);
        }
    }
}
