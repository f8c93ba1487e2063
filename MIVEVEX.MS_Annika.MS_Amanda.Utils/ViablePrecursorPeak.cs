namespace MIVEVEX.MS_Annika.MS_Amanda.Utils
{
    /// <summary>
    /// A candidate for the real precursor: its uncharged mass and how many isotope steps ("i")
    /// it lies below the picked precursor (0 for the picked one).
    /// </summary>
    public class ViablePrecursorPeak
    {
        public ViablePrecursorPeak(double unchargedPosition, int offset)
        {
            UnchargedPosition = unchargedPosition;
            Offset = offset;
        }

        public double UnchargedPosition { get; }

        public int Offset { get; }
    }
}
