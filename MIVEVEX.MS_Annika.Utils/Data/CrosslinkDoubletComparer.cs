using System.Collections.Generic;
using MIVEVEX.MS_Annika.MS_Amanda.Utils;

namespace MIVEVEX.MS_Annika.Utils.Data
{
    /// <summary>
    /// Two doublet pairs of the same spectrum are equal when all four peaks (alpha light and
    /// heavy, beta light and heavy) sit at the same uncharged mass within the tolerance, so the
    /// same pair seen at other charges or from other peaks of the same masses falls together. The
    /// orientation counts: alpha is compared with alpha and beta with beta.
    /// </summary>
    public class CrosslinkDoubletComparer : IEqualityComparer<CrosslinkDoublets>
    {
        private readonly Tolerance _tolerance;

        public CrosslinkDoubletComparer(Tolerance tolerance)
        {
            _tolerance = tolerance;
        }

        public bool Equals(CrosslinkDoublets x, CrosslinkDoublets y)
        {
            if (ReferenceEquals(x, y))
                return true;
            if (x == null || y == null)
                return false;
            if (x.SpectrumId != y.SpectrumId)
                return false;

            return EqualPeaks(x.Doublets.Alpha, y.Doublets.Alpha) && EqualPeaks(x.Doublets.Beta, y.Doublets.Beta);
        }

        private bool EqualPeaks(PeakDoublet x, PeakDoublet y)
        {
            return _tolerance.EqualWithTolerance(x.Light.Position, y.Light.Position) &&
                   _tolerance.EqualWithTolerance(x.Heavy.Position, y.Heavy.Position);
        }

        /// <summary>
        /// Masses equal within a tolerance can not share a hash, so only the spectrum is hashed.
        /// </summary>
        public int GetHashCode(CrosslinkDoublets obj)
        {
            return obj?.SpectrumId.GetHashCode() ?? 0;
        }
    }
}
