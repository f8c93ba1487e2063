/*
 * Converts a processing MassSpectrum into the Spectrum type used by the MS Amanda utilities. It
 * attaches the source file's name and path and a list of candidate uncharged precursor masses at
 * isotope offsets. The constructor builds file-ID lookups from the current workflow's input files
 * and precomputes the isotope offset limit that GetSpectrumFromMassSpectrum then uses. Candidates
 * come either from fixed theoretical isotope shifts or from MS1 peaks found below the monoisotopic
 * m/z.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MIVEVEX.MS_Annika.MS_Amanda.Utils;
using Thermo.Magellan.BL.Data;
using Thermo.Magellan.BL.Processing.Interfaces;
using Thermo.Magellan.MassSpec;

namespace MIVEVEX.MS_Annika.Utils.Utils
{
    public class MassSpectrumConverter
    {
        /// <summary>
        /// _maxIsotopeOffsetInt is a count of isotope steps. _maxIsotopeOffsetCalculated is that
        /// many steps of the "i" mass, widened by the 10 ppm upper bound.
        /// </summary>
        private readonly int _maxIsotopeOffsetInt;
        private readonly double _maxIsotopeOffsetCalculated;

        private readonly Dictionary<int, string> _spectrumRawPathDictionary = new Dictionary<int, string>();

        private readonly Dictionary<int, string> _spectrumFilenameDictionary = new Dictionary<int, string>();
        private readonly bool _useTheoreticalMs1Peaks;
        /// <summary>
        /// The same 10 ppm tolerance widens the offset limit and gives the window for matching each
        /// expected isotope peak.
        /// </summary>
        private readonly Tolerance _isotopePickingTolerance = new Tolerance(10, MassUnit.PPM);

        public MassSpectrumConverter(ProcessingServices processingServices, int ms1ChargeOffset,
            bool useTheoreticalMs1Peaks)
        {
            _useTheoreticalMs1Peaks = useTheoreticalMs1Peaks;

            _maxIsotopeOffsetInt = ms1ChargeOffset;
            _maxIsotopeOffsetCalculated =
                _isotopePickingTolerance.CalculateUpperBound(ms1ChargeOffset *
                                                             ChemicalUtils.Chemicals["i"].MonoMass);

            foreach (var input in processingServices.CurrentWorkflow.GetWorkflow().GetWorkflowInputFiles())
            {
                // Dictionary.Add throws if two input files share an ID.
                _spectrumRawPathDictionary.Add(input.ID, input.FullPhysicalFileName);
                _spectrumFilenameDictionary.Add(input.ID, Path.GetFileName(input.FullPhysicalFileName));
            }
        }

        public Spectrum GetSpectrumFromMassSpectrum(MassSpectrum pdSpectrum)
        {
            //get pd precursor peak and convert it to amanda version
            var pdPrecursor = pdSpectrum.Precursor.MonoisotopicPeakCentroids.FirstOrDefault();

            // A precursor without a monoisotopic centroid yields null instead of a Spectrum, so
            // callers must handle null.
            if (null == pdPrecursor)
            {
                return null;
            }

            var precursor = new Precursor(pdPrecursor.Position, pdPrecursor.Charge, pdPrecursor.Intensity, true);

            var pdSpectrumHeader = pdSpectrum.Header;


            //find intact precursor
            List<ViablePrecursorPeak> viablePrecursorPeaks;

            // In theoretical mode the MS1 precursor spectrum is never read.
            if (_useTheoreticalMs1Peaks)
                viablePrecursorPeaks = CreateTheoreticalPrecursorPeaks(precursor);
            else
            {
                var pdMs1Peaks = pdSpectrum.Precursor.PrecursorSpectrum.PeakCentroids;
                viablePrecursorPeaks =
                    FindViablePrecursorPeaksNoDecharging(precursor, pdMs1Peaks.Select(x => x.ToAMassCentroid()));
            }

            // Only the first scan number is kept, and master scan numbers are deduplicated. A file
            // ID missing from the lookups gives empty name and path strings.
            return new Spectrum(pdSpectrumHeader.ScanNumbers.First(), pdSpectrumHeader.SpectrumID, precursor,
                pdSpectrumHeader.RetentionTimeCenter,
                pdSpectrum.PeakCentroids.Select(peak => peak.ToAMassCentroid()).ToList(),
                GetFilepathForFileId(pdSpectrumHeader.FileID), GetFilenameForFileId(pdSpectrumHeader.FileID),
                pdSpectrumHeader.FileID,
                pdSpectrumHeader.MasterScanNumbers.Distinct().ToList(), viablePrecursorPeaks);
        }

        //helper methods

        private List<ViablePrecursorPeak> CreateTheoreticalPrecursorPeaks(Precursor precursor,
            bool mono = true)
        {
            var isotope = ChemicalUtils.Chemicals["i"];
            var offsetDifference = mono ? isotope.MonoMass : isotope.AvgMass;
            // Range(0, n + 1) covers offsets 0 through n inclusive. For example, with n = 2 and
            // step d the result is M, M − d and M − 2d, each tagged with its offset.
            return Enumerable.Range(0, _maxIsotopeOffsetInt + 1)
                .Select(x => new ViablePrecursorPeak(precursor.UnChargedMass - x * offsetDifference, x))
                .ToList();
        }

        private List<ViablePrecursorPeak> FindViablePrecursorPeaksNoDecharging(Precursor precursor,
            IEnumerable<AMassCentroid> peaks)
        {
            // Offset 0 is the precursor's own mass, so the result is never empty even when no MS1
            // peak matches.
            var precursors = new List<ViablePrecursorPeak>()
            {
                new ViablePrecursorPeak(precursor.UnChargedMass, 0)
            };
            // The mass limit is divided by the charge to become an m/z window. At m/z 800 and
            // charge 2, peaks from 800 − L/2 up to 800 are kept, where L is the precomputed limit.
            var minMassForPeak = precursor.MOverZ - (_maxIsotopeOffsetCalculated / precursor.Charge);

            // Descending order means the expected isotope position only moves down, so offset can
            // only grow during the loop.
            var orderedPeaks = peaks.OrderByDescending(x => x.Position).Where(x =>
                UtilityFunctions.Between(x.Position, minMassForPeak, precursor.MOverZ));

            var offset = 1;
            //iterate peaks from heavier to lighter
            var cutoffIntensity = 0.20;
            // A peak must reach 20% of the precursor intensity. After each match the threshold
            // resets to 20% of the matched peak, so each candidate is judged against the last one
            // found.
            var minIntensity = precursor.Intensity * cutoffIntensity;

            var isotopeOffset =
                ChemicalUtils.Chemicals["i"].MonoMass / precursor.Charge;
            var hypotheticalPos = precursor.MOverZ - isotopeOffset;
            var minPosition = _isotopePickingTolerance.CalculateLowerBound(hypotheticalPos);
            var maxPosition = _isotopePickingTolerance.CalculateUpperBound(hypotheticalPos);
            foreach (var peak in orderedPeaks)
            {
                if (peak.Intensity < (minIntensity)) continue;
                // While the peak lies below the current window, the expected position moves down
                // one more isotope step. A peak above the window falls through and fails the
                // Between check.
                while (peak.Position < minPosition)
                {
                    offset++;
                    hypotheticalPos = precursor.MOverZ - isotopeOffset * offset;
                    minPosition = _isotopePickingTolerance.CalculateLowerBound(hypotheticalPos);
                    maxPosition = _isotopePickingTolerance.CalculateUpperBound(hypotheticalPos);
                }

                //is peak within tolerance?
                if (UtilityFunctions.Between(peak.Position, minPosition, maxPosition))
                {
                    // The peak's own charge is used when it has one, and otherwise the
                    // precursor's. Several peaks may match the same offset, and each one is added.
                    if (peak.Charge > 0)
                    {
                        precursors.Add(
                            new ViablePrecursorPeak(
                                ChemicalUtils.CalculateUnchargedMass(peak.Position, peak.Charge, true), offset));
                    }
                    else
                    {
                        precursors.Add(
                            new ViablePrecursorPeak(
                                ChemicalUtils.CalculateUnchargedMass(peak.Position, precursor.Charge, true), offset));
                    }

                    minIntensity = peak.Intensity * cutoffIntensity;
                }
            }

            return precursors;
        }

        /// <summary>
        /// Unknown file IDs give an empty string instead of throwing.
        /// </summary>
        private string GetFilenameForFileId(int fileId)
        {
            if (_spectrumFilenameDictionary == null) return "";

            if (_spectrumFilenameDictionary.TryGetValue(fileId,
                    out var value))
            {
                return value;
            }

            else return "";
        }

        private string GetFilepathForFileId(int fileId)
        {
            if (_spectrumRawPathDictionary == null) return "";

            if (_spectrumRawPathDictionary.TryGetValue(fileId,
                    out var value))
            {
                return value;
            }

            else return "";
        }
    }
}
