/*
 * Splits each crosslink spectrum into search spectra: one alpha and one beta spectrum for each
 * distinct precursor pair whose masses add up to the measured mass.
 * CreateAlphaBetaSpectraForSpectrum checks the input and stores a spectrum under the real id. It
 * then collapses doublets that match within the tolerance and rewrites the input's id and
 * precursor once for each kept pair. SpectrumIdToTempIdMapping records which temporary ids came
 * from which real spectrum, so the results can be merged back later.
 */
using System.Collections.Generic;
using System.Linq;
using MIVEVEX.MS_Annika.MS_Amanda.Utils;
using MIVEVEX.MS_Annika.Utils.Data;
using Thermo.Magellan.Utilities;

namespace MIVEVEX.MS_Annika.Search.DataCreators
{
    /**
     * This class takes care of the combination of the different precursors found in a spectrum, and
     * represents them for Amanda.
     */
    internal class SearchSpectraCreator
    {
        /// <summary>
        /// This field is static, so temporary ids keep counting up across all instances and calls
        /// instead of restarting for each creator.
        /// </summary>
        private static int _tmpSpectrumId;
        private readonly Tolerance _tolerance;
        public Dictionary<int, Spectrum> OriginalSpectra { get; }
        public Dictionary<int, List<int>> SpectrumIdToTempIdMapping { get; }
        public List<Spectrum> ToSearchAlphaSpectra { get; }
        public List<Spectrum> ToSearchBetaSpectra { get; }
        public PrecursorMassPairComparer Comparer { get; }

        public SearchSpectraCreator(Tolerance tolerance)
        {
            _tolerance = tolerance;
            Comparer = new PrecursorMassPairComparer(_tolerance);
            OriginalSpectra = new Dictionary<int, Spectrum>();
            SpectrumIdToTempIdMapping = new Dictionary<int, List<int>>();
            ToSearchAlphaSpectra = new List<Spectrum>();
            ToSearchBetaSpectra = new List<Spectrum>();
        }

        /**
         * Check whether the spectrum is ok for crosslinking search.
         */
        private bool IsSpectrumOkay(CrosslinkSpectrumDo spectrumDo)
        {
            if (spectrumDo == null) return false;
            if (spectrumDo.Spectrum == null) return false;
            if (spectrumDo.Spectrum.Precursor.UnChargedMass <= 0) return false;
            if (!spectrumDo.Doublets.Any()) return false;
            return true;
        }

        public void CreateAlphaBetaForMultipleSpectra(IEnumerable<CrosslinkSpectrumDo> crosslinkSpectrumDos)
        {
            crosslinkSpectrumDos.ForEach(CreateAlphaBetaSpectraForSpectrum);
        }

        public void CreateAlphaBetaSpectraForSpectrum(CrosslinkSpectrumDo spectrumDo)
        {
            // Null spectra, missing spectra, precursor masses of zero or below and spectra without
            // doublets are skipped and leave no entries anywhere.
            if (!IsSpectrumOkay(spectrumDo)) return;

            var spectrum = spectrumDo.Spectrum;
            var currentSpecId = spectrum.SpectrumId;
            // Dictionary.Add throws if one creator processes the same spectrum id twice. The entry
            // is stored before the loop below overwrites the input's id and precursor.
            OriginalSpectra.Add(currentSpecId, new Spectrum(spectrum));

            var precursorMassPairs = CreateDistinctPrecursorMassPairs(spectrumDo);

            DoCreateAlphaBetaSpectraForSpectrum(spectrumDo, precursorMassPairs);
        }
        

        private IEnumerable<PrecursorMassPair> CreateDistinctPrecursorMassPairs(CrosslinkSpectrumDo spectrumDo)
        {
            // Pairs that the comparer treats as equal within the tolerance collapse to the first
            // one seen.
            return spectrumDo.Doublets.Select(x => new PrecursorMassPair(x)).Distinct(Comparer);
        }

        private void DoCreateAlphaBetaSpectraForSpectrum(CrosslinkSpectrumDo spectrumDo, IEnumerable<PrecursorMassPair> precursorMassPairs)
        {
            var spectrum = spectrumDo.Spectrum;
            var currentSpecId = spectrum.SpectrumId;
            // The loop rewrites the precursor for each kept pair, so the measured mass is read first.
            var measuredMass = spectrum.Precursor.UnChargedMass;

            foreach (var precursorMassPair in precursorMassPairs)
            {
                // A spectrum whose pairs all fail the mass check still gets an empty list here.
                if (!SpectrumIdToTempIdMapping.ContainsKey(currentSpecId))
                {
                    SpectrumIdToTempIdMapping.Add(currentSpecId, new List<int>());
                }

                // Keeps a pair only if the alpha mass plus the beta mass plus the crosslinker mass
                // equals the measured uncharged mass within tolerance. For example, 1500 + 1200 +
                // 158 = 2858 passes against a measured 2858.
                if (!_tolerance.EqualWithTolerance(measuredMass,
                    ChemicalUtils.CalculateUnchargedMass(precursorMassPair.AlphaPrecursor, precursorMassPair.AlphaCharge, true) +
                    ChemicalUtils.CalculateUnchargedMass(precursorMassPair.BetaPrecursor, precursorMassPair.BetaCharge, true) +
                    precursorMassPair.Doublets.Crosslinker.CompleteMass)) continue;

                // The alpha and beta spectrum share one temporary id, so both lists grow together
                // and index i in one list matches index i in the other.
                SpectrumIdToTempIdMapping[currentSpecId].Add(_tmpSpectrumId);
                spectrum.SpectrumId = _tmpSpectrumId;
                spectrum.DoubletGroup = precursorMassPair.Doublets.DoubletGroup;
                spectrum.Precursor.SetMassCharge(precursorMassPair.AlphaPrecursor, precursorMassPair.AlphaCharge, true);
                ToSearchAlphaSpectra.Add(new Spectrum(spectrum));

                spectrum.Precursor.SetMassCharge(precursorMassPair.BetaPrecursor, precursorMassPair.BetaCharge, true);
                ToSearchBetaSpectra.Add(new Spectrum(spectrum));
                _tmpSpectrumId++;
            }
        }
    }
}
