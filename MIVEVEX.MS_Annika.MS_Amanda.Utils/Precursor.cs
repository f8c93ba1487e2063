namespace MIVEVEX.MS_Annika.MS_Amanda.Utils
{
    /// <summary>
    /// The precursor of a spectrum: m/z, charge, intensity and the uncharged mass derived from
    /// them. Rank orders precursor candidates by intensity (1 = most intense).
    /// </summary>
    public class Precursor
    {
        public Precursor(double mOverZ, int charge, double intensity, bool useMonoisotopicMass)
        {
            Intensity = intensity;
            SetMassCharge(mOverZ, charge, useMonoisotopicMass);
        }

        public double MOverZ { get; private set; }

        public int Charge { get; private set; }

        public double UnChargedMass { get; private set; }

        public double Intensity { get; set; }

        public int Rank { get; set; }

        /// <summary>
        /// Sets m/z and charge and recomputes the uncharged mass.
        /// </summary>
        public void SetMassCharge(double mOverZ, int charge, bool useMonoisotopicMass)
        {
            MOverZ = mOverZ;
            Charge = charge;
            UnChargedMass = ChemicalUtils.CalculateUnchargedMass(mOverZ, charge, useMonoisotopicMass);
        }

        public Precursor Clone()
        {
            return (Precursor)MemberwiseClone();
        }
    }
}
