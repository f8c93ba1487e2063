using System.Collections.Generic;
using System.Linq;

namespace MIVEVEX.MS_Annika.MS_Amanda.Utils
{
    /// <summary>
    /// An MS2 spectrum as the search sees it. FragmentsPeaks are the centroids as delivered;
    /// Peaks (mass index to intensity, see ChemicalUtils.GetMassIndex) and Masses (the m/z values)
    /// describe the same peak set for scoring and are built from them, peaks that share a mass
    /// index being summed into the first one. ViablePrecursorPeaks are the candidate precursor
    /// masses, PrecursorsPeaks the MS1 peaks around the precursor (empty unless set).
    /// </summary>
    public class Spectrum
    {
        public Spectrum(int scanNumber, int spectrumId, Precursor precursor, double rt,
            List<AMassCentroid> fragmentsPeaks, string rawFilePath, string rawFileName, int rawFileId,
            List<int> masterScanNumbers, List<ViablePrecursorPeak> viablePrecursorPeaks)
        {
            ScanNumber = scanNumber;
            SpectrumId = spectrumId;
            Precursor = precursor;
            RT = rt;
            FragmentsPeaks = fragmentsPeaks ?? new List<AMassCentroid>();
            RawFilePath = rawFilePath;
            RawFileName = rawFileName;
            RawFileId = rawFileId;
            MasterScanNumbers = masterScanNumbers ?? new List<int>();
            ViablePrecursorPeaks = viablePrecursorPeaks ?? new List<ViablePrecursorPeak>();
            PrecursorsPeaks = new List<AMassCentroid>();
            Peaks = new Dictionary<int, double>();
            Masses = new SortedSet<double>();
            foreach (AMassCentroid peak in FragmentsPeaks)
            {
                int index = ChemicalUtils.GetMassIndex(peak.Position);
                if (Peaks.ContainsKey(index))
                {
                    Peaks[index] += peak.Intensity;
                }
                else
                {
                    Peaks.Add(index, peak.Intensity);
                    Masses.Add(peak.Position);
                }
            }
        }

        /// <summary>
        /// Deep copy: changing the copy's precursor or peaks leaves this spectrum as it is.
        /// </summary>
        public Spectrum(Spectrum other)
        {
            ScanNumber = other.ScanNumber;
            SpectrumId = other.SpectrumId;
            Precursor = other.Precursor.Clone();
            RT = other.RT;
            FragmentsPeaks = other.FragmentsPeaks.Select(p => p.Clone()).ToList();
            RawFilePath = other.RawFilePath;
            RawFileName = other.RawFileName;
            RawFileId = other.RawFileId;
            MasterScanNumbers = new List<int>(other.MasterScanNumbers);
            ViablePrecursorPeaks = new List<ViablePrecursorPeak>(other.ViablePrecursorPeaks);
            PrecursorsPeaks = other.PrecursorsPeaks.Select(p => p.Clone()).ToList();
            Peaks = new Dictionary<int, double>(other.Peaks);
            Masses = new SortedSet<double>(other.Masses);
            DoubletGroup = other.DoubletGroup;
        }

        public int ScanNumber { get; set; }
        public int SpectrumId { get; set; }
        public Precursor Precursor { get; set; }
        /// <summary>Retention time in minutes.</summary>
        public double RT { get; set; }
        public List<AMassCentroid> FragmentsPeaks { get; set; }
        public string RawFilePath { get; set; }
        public string RawFileName { get; set; }
        public int RawFileId { get; set; }
        public List<int> MasterScanNumbers { get; set; }
        public List<ViablePrecursorPeak> ViablePrecursorPeaks { get; set; }
        public List<AMassCentroid> PrecursorsPeaks { get; set; }
        public Dictionary<int, double> Peaks { get; set; }
        public SortedSet<double> Masses { get; set; }
        /// <summary>Doublet group of the cross-link doublet this search spectrum was made from.</summary>
        public int DoubletGroup { get; set; }

        /// <summary>
        /// A deep copy whose peaks the doublet identification may change.
        /// </summary>
        public Spectrum CloneForDoubletIdentification()
        {
            return new Spectrum(this);
        }

        /// <summary>
        /// A deep copy to be cleaned of explained peaks for the second search.
        /// </summary>
        public Spectrum CloneForSS()
        {
            return new Spectrum(this);
        }

        /// <summary>
        /// A copy with its own precursor that shares the peak collections with this spectrum, for
        /// searching the same peaks with another precursor.
        /// </summary>
        public Spectrum CreateMultiplexForSS()
        {
            Spectrum clone = (Spectrum)MemberwiseClone();
            clone.Precursor = Precursor.Clone();
            return clone;
        }

        /// <summary>
        /// Removes every peak whose m/z lies in [lower, upper] from Peaks and Masses.
        /// </summary>
        internal void RemovePeaksBetween(double lower, double upper)
        {
            if (lower > upper)
            {
                return;
            }
            foreach (double mass in Masses.GetViewBetween(lower, upper).ToList())
            {
                Masses.Remove(mass);
                Peaks.Remove(ChemicalUtils.GetMassIndex(mass));
            }
        }
    }
}
