using MIVEVEX.MS_Annika.MS_Amanda.Utils;

namespace MIVEVEX.MS_Annika.Utils.Data
{
    /// <summary>
    /// A peak of a doublet. Position is the uncharged mass once
    /// CalculateUnchargedMassSettingZeroChargeToOne has run; OriginalPosition and OriginalCharge
    /// keep the m/z and charge as measured. A centroid made from a mass alone was calculated, not
    /// found in the spectrum, and stands for a singly charged peak.
    /// </summary>
    public class CrosslinkMassCentroid : AMassCentroid
    {
        public double OriginalPosition { get; }
        public short OriginalCharge { get; set; }
        public bool FoundInSpectrum { get; }

        public CrosslinkMassCentroid(double unchargedMass)
            : base(unchargedMass, 0, 1)
        {
            OriginalPosition = unchargedMass + ChemicalUtils.Chemicals["p"].MonoMass;
            OriginalCharge = 1;
            FoundInSpectrum = false;
        }

        private CrosslinkMassCentroid(AMassCentroid peak)
            : base(peak.Position, peak.Intensity, peak.Charge)
        {
            OriginalPosition = peak.Position;
            OriginalCharge = peak.Charge;
            FoundInSpectrum = true;
        }

        public static CrosslinkMassCentroid FromAMassCentroid(AMassCentroid peak)
        {
            return new CrosslinkMassCentroid(peak);
        }

        public void CalculateUnchargedMassSettingZeroChargeToOne()
        {
            if (OriginalCharge == 0)
            {
                OriginalCharge = 1;
            }
            Position = ChemicalUtils.CalculateUnchargedMass(OriginalPosition, OriginalCharge, true);
        }

        /// <summary>
        /// "L" or "H" with the measured m/z and charge, or null for a calculated peak.
        /// </summary>
        public string GetLightOrHeavyString(bool light)
        {
            return FoundInSpectrum ? $"{(light ? "L" : "H")}:{OriginalPosition:F4}/{OriginalCharge}" : null;
        }
    }
}
