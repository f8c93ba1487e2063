/*
 * Derives a precursor value for each side of a crosslink doublet from its light peak and assigns
 * the two sides to alpha and beta by light-peak position. The comparer groups pairs whose light
 * positions agree within a tolerance.
 */
using System.Collections.Generic;
using MIVEVEX.MS_Annika.MS_Amanda.Utils;

namespace MIVEVEX.MS_Annika.Utils.Data
{
    public class PrecursorMassPair
    {
        public double AlphaPrecursor { get; set; }

        public int AlphaCharge { get; set; }

        public double BetaPrecursor { get; set; }

        public int BetaCharge { get; set; }

        public CrosslinkDoublets Doublets { get; private set; }

        /// <summary>
        /// Both values are computed before the order is decided.
        /// </summary>
        public PrecursorMassPair(CrosslinkDoublets doublets)
        {
            Doublets = doublets;

            var firstPrecursor = CalculatePrecursorMass(doublets.Doublets.Alpha, doublets.Crosslinker);
            var firstCharge = doublets.Doublets.Alpha.Light.OriginalCharge;

            var secondPrecursor = CalculatePrecursorMass(doublets.Doublets.Beta, doublets.Crosslinker);
            var secondCharge = doublets.Doublets.Beta.Light.OriginalCharge;

            // use either first =alpha or second=beta part to check where the precursors belong to
            if (doublets.Doublets.Alpha.Light.Position < doublets.Doublets.Beta.Light.Position)
            {
                AlphaPrecursor = firstPrecursor;
                AlphaCharge = firstCharge;

                BetaPrecursor = secondPrecursor;
                BetaCharge = secondCharge;
            }
            else
            {
                AlphaPrecursor = secondPrecursor;
                AlphaCharge = secondCharge;

                BetaPrecursor = firstPrecursor;
                BetaCharge = firstCharge;
            }
        }

        private static double CalculatePrecursorMass(PeakDoublet doublet, Crosslinker linker)
        {
            var lightPeak = doublet.Light;

            // Only the linker part is divided by the charge, for example position 500, part mass
            // 54 and charge 2 give 500 - 27 = 473.
            return lightPeak.OriginalPosition - linker.LightPartMass / lightPeak.OriginalCharge;
        }
    }

    public class PrecursorMassPairComparer : IEqualityComparer<PrecursorMassPair>
    {
        public Tolerance Tolerance { get; private set; }

        public PrecursorMassPairComparer(Tolerance tolerance)
        {
            Tolerance = tolerance;
        }

        /// <summary>
        /// Returns early on the same instance, on only one side being null, or on a shared Doublets
        /// object, before comparing values.
        /// </summary>
        public bool Equals(PrecursorMassPair x, PrecursorMassPair y)
        {
            if (ReferenceEquals(x, y))
                return true;

            if (x == null ^ y == null)
                return false;

            if (ReferenceEquals(x.Doublets, y.Doublets))
                return true;

            if (x.Doublets == null ^ y.Doublets == null)
                return false;

            // Compares the light positions of both doublets, not the stored precursor values.
            if (Tolerance.EqualWithTolerance(x.Doublets.Doublets.Alpha.Light.Position, y.Doublets.Doublets.Alpha.Light.Position)
                && Tolerance.EqualWithTolerance(x.Doublets.Doublets.Beta.Light.Position, y.Doublets.Doublets.Beta.Light.Position))
                return true;

            return false;
        }

        public int GetHashCode(PrecursorMassPair obj)
        {
            return obj.GetHashCode();
        }
    }
}
