/*
 * Stores one centroided peak whose position, intensity and charge stay settable after
 * construction, and can copy it through Clone.
 */
namespace MIVEVEX.MS_Annika.MS_Amanda.Utils
{
    /// <summary>
    /// A centroided peak: m/z position, intensity and charge (0 when unknown).
    /// </summary>
    public class AMassCentroid
    {
        public AMassCentroid()
        {
        }

        public AMassCentroid(double position, double intensity, short charge = 0)
        {
            Position = position;
            Intensity = intensity;
            Charge = charge;
        }

        public double Position { get; set; }

        public double Intensity { get; set; }

        public short Charge { get; set; }

        public AMassCentroid Clone()
        {
            // A memberwise copy is enough here because all three properties are value types, so
            // changing the copy never changes the original.
            return (AMassCentroid)MemberwiseClone();
        }
    }
}
