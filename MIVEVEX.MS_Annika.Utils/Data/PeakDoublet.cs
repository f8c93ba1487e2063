/*
 * Pairs a light and a heavy centroid into one doublet and builds totals and fixed-width text from
 * the two peaks.
 */
using System.Linq;
using MIVEVEX.MS_Annika.MS_Amanda.Utils;

namespace MIVEVEX.MS_Annika.Utils.Data
{
    public class PeakDoublet
    {
        public PeakDoublet(CrosslinkMassCentroid light, CrosslinkMassCentroid heavy)
        {
            Light = light;
            Heavy = heavy;
        }

        public CrosslinkMassCentroid Light { get; set; }
        public CrosslinkMassCentroid Heavy { get; set; }

        public string GetHeavyLightString()
        {
            // Drops null labels before joining them with ';', so if both labels are null the
            // result is an empty string.
            return string.Join(";", new[] { Light.GetLightOrHeavyString(true), Heavy.GetLightOrHeavyString(false) }.Where(x => x != null));
        }

        public int GetTotalOriginalCharge()
        {
            return Light.OriginalCharge + Heavy.OriginalCharge;
        }

        /// <inheritdoc />
        public override string ToString()
        {
            // Each position is right-aligned to width 10 with four decimals, for example 123.45678
            // becomes "  123.4568".
            return $"{Light.Position,10:F4}|{Heavy.Position,10:F4}";
        }
        public string OriginalPositionString()
        {
            return $"{Light.OriginalPosition,10:F4}|{Heavy.OriginalPosition,10:F4}";
        }
        public double GetTotalIntensity()
        {
            // A peak that was not found adds 0, for example a found light peak of 100 and a
            // missing heavy peak of 50 give 100.
            return (Light.FoundInSpectrum ? Light.Intensity : 0) + (Heavy.FoundInSpectrum ? Heavy.Intensity : 0);
        }
    }
}
