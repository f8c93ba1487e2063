/*
 * Holds a candidate pair of uncharged peptide masses with their charges, the total mass, and the
 * doublet ID, group and offset that produced it. The comparer treats two pairs as equal when the
 * precursor offsets match exactly and both masses agree within a tolerance.
 */
using System.Collections.Generic;
using MIVEVEX.MS_Annika.MS_Amanda.Utils;

namespace MIVEVEX.MS_Annika.Utils.Data
{
    public class FragmentMassPair
    {
        public double AlphaUnchargedMass { get; set; }

        public short AlphaCharge { get; set; }

        public double BetaUnchargedMass { get; set; }

        public short BetaCharge { get; set; }

        public double TotalMass { get; set; }

        public int DoubletId { get; set; }

        public int DoubletGroup { get; set; }

        public int PrecursorMassOffset { get; set; }

        /// <summary>
        /// Stores alpha and beta exactly as given; any ordering by mass is done by the caller.
        /// </summary>
        public FragmentMassPair(double alphaUnchargedMass, short alphaCharge, double betaUnchargedMass, short betaCharge,
            double totalMass, int doubletId, int doubletGroup, int precursorMassOffset)
        {
            AlphaUnchargedMass = alphaUnchargedMass;
            AlphaCharge = alphaCharge;
            BetaUnchargedMass = betaUnchargedMass;
            BetaCharge = betaCharge;
            DoubletId = doubletId;
            DoubletGroup = doubletGroup;
            PrecursorMassOffset = precursorMassOffset;
            TotalMass = totalMass;
        }

        /// <inheritdoc />
        public override string ToString()
        {
            return $"{AlphaUnchargedMass},{AlphaCharge},{BetaUnchargedMass},{BetaCharge}";
        }
    }

    public enum CrosslinkDoubletFoundPeak
    {
        Light,
        Heavy
    }

    public class FragmentMassPairComparer : EqualityComparer<FragmentMassPair>
    {
        private readonly Tolerance _tolerance;
        
        public FragmentMassPairComparer(Tolerance tolerance)
        {
            _tolerance = tolerance;
        }
        
        /// <inheritdoc />
        public override bool Equals(FragmentMassPair x, FragmentMassPair y)
        {
            // Two nulls count as equal, and a single null is never equal to a value.
            if (x == null)
                return y == null;

            if (y == null)
                return false;

            // The offset is compared exactly before any mass check, so pairs with different
            // offsets never match, however close their masses are.
            if (x.PrecursorMassOffset != y.PrecursorMassOffset) return false;
            if (_tolerance.NotEqualWithinTolerance(x.AlphaUnchargedMass, y.AlphaUnchargedMass))
                return false;
            if (_tolerance.NotEqualWithinTolerance(x.BetaUnchargedMass, y.BetaUnchargedMass))
                return false;
            return true;
        }

        /// <inheritdoc />
        public override int GetHashCode(FragmentMassPair obj)
        {
            if (obj == null)
                return 0;

            // Combining the hashes with XOR means that swapping the alpha and beta masses gives
            // the same hash.
            return obj.AlphaUnchargedMass.GetHashCode() ^ obj.BetaUnchargedMass.GetHashCode();
        }
    }
}
