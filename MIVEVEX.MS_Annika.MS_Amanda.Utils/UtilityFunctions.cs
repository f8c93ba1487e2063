using System;
using Thermo.Magellan.MassSpec;

namespace MIVEVEX.MS_Annika.MS_Amanda.Utils
{
    public static class UtilityFunctions
    {
        /// <summary>
        /// True when lower &lt;= value &lt;= upper.
        /// </summary>
        public static bool Between(this double value, double lower, double upper)
        {
            return value >= lower && value <= upper;
        }

        /// <summary>
        /// Between with the bounds given as (lower, upper).
        /// </summary>
        public static bool Between(this double value, Tuple<double, double> bounds)
        {
            return value.Between(bounds.Item1, bounds.Item2);
        }

        /// <summary>
        /// Turns a host peak into a search engine peak with the same position, intensity and
        /// charge (0 when unknown).
        /// </summary>
        public static AMassCentroid ToAMassCentroid(this PeakCentroid peak)
        {
            return new AMassCentroid(peak.Position, peak.Intensity, (short)peak.Charge);
        }
    }
}
