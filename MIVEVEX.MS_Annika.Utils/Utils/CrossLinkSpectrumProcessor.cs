/*
 * Finds doublets in MS(n) spectra and checks which combinations of them explain a precursor mass.
 * A doublet is a light and a heavy peak separated by one of the crosslinker's accepted doublet
 * distances. Each public detection mode first runs PreparePeaks, which filters and caps charges,
 * removes isotope peaks, propagates charges, converts to uncharged masses and sorts. It then
 * builds candidates for every viable precursor peak, moves the lighter doublet to alpha, groups
 * equal candidates with the doublet comparer and numbers the groups from an offset. From each
 * group it returns one representative. When persistence is enabled, every candidate, not only the
 * representatives, is queued as a ReportDoubletItem and counted per spectrum ID. PersistDoublets
 * writes the queue and the counts; ResetProcessor clears only the queue, so the counts keep
 * accumulating across spectra and modes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MIVEVEX.MS_Annika.MS_Amanda.Utils;
using MIVEVEX.MS_Annika.Utils.Data;
using MIVEVEX.MS_Annika.Utils.ReportEntities;
using MIVEVEX.MS_Annika.Utils.SettingsObjects;
using Thermo.Magellan.BL.Data;
using Thermo.Magellan.EntityDataFramework;
using Thermo.Magellan.Utilities;
using ChemicalUtils = MIVEVEX.MS_Annika.MS_Amanda.Utils.ChemicalUtils;
using EntityDataStorageServiceHelper = MIVEVEX.MS_Annika.Utils.EntityUtilities.EntityDataStorageServiceHelper<Thermo.PD.EntityDataFramework.MSnSpectrumInfo>;

namespace MIVEVEX.MS_Annika.Utils.Utils
{
    /// <summary>
    /// Holds per-run configuration and the report queue, so one instance is meant to serve many
    /// spectra; the mass-delta windows are cached on first use.
    /// </summary>
    public class CrossLinkSpectrumProcessor
    {
        #region Constants, private variables and properties

        /// <summary>
        /// Mass of water which the light part of the doublet could include (if one of the reactive groups did not react) 
        /// </summary>
        private static readonly double Water = ChemicalUtils.Chemicals["H"].MonoMass * 2 + ChemicalUtils.Chemicals["O"].MonoMass;
        /// <summary>
        /// Tolerance windows (lower, upper) around each diagnostic ion mass, sorted by ion mass, so
        /// the first lower bound and the last upper bound give the overall range used for the quick
        /// pre-check in CheckForAndRemoveDiagnosticImmoniumIons.
        /// </summary>
        private List<Tuple<double, double>> _diagnosticImmoniumIonBounds;

        /// <summary>
        /// Decides which candidates count as the same, both for the GroupBy that assigns
        /// DoubletGroup numbers and for the Union in the combined mode.
        /// </summary>
        private readonly CrosslinkDoubletComparer _doubletComparer;
        /// <summary>
        /// Equals the number of considered isotopes; it is also the highest valid index into
        /// _isotopeDifferences, which is why larger charges are reset to 1 before any lookup.
        /// </summary>
        private readonly int _maxCharge;
        /// <summary>
        /// Expected m/z spacing of neighbouring isotope peaks indexed by charge; index 0 and index
        /// 1 both hold the full isotope mass, so charge 0 can be used as an index too.
        /// </summary>
        private readonly double[] _isotopeDifferences;
        /// <summary>
        /// Built lazily on the first call of FindIndicesWithMassDeltas and then reused, so later
        /// changes to Settings.Crosslinker or Settings.Ms2Tolerance do not reach it.
        /// </summary>
        private List<Tuple<double, double>> _massDeltaBounds;
        /// <summary>
        /// Supplies a new ID for each created CrosslinkDoublets and receives the queued report
        /// items in PersistDoublets.
        /// </summary>
        private IEntityDataService eds;

        /// <summary>
        /// SetDiagnosticIons reads Ms2Tolerance from here at construction; replacing Settings
        /// afterwards does not recompute the diagnostic or mass-delta windows.
        /// </summary>
        public AnalysisSettings Settings { get; set; }

        /// <summary>
        /// Helper for handling spectrum properties and assigning new values 
        /// </summary>
        private EntityDataStorageServiceHelper _edssHelper;

        /// <summary>
        /// Collection for doublets which should be persisted after completion of the processing
        /// </summary>
        private readonly List<ReportDoubletItem> _toReportDoubletItems = new List<ReportDoubletItem>();

        /// <summary>
        /// Collection containing the number of doublets for each spectrum ID
        /// </summary>
        private readonly Dictionary<int, int> _spectrumIdToDoubletCount = new Dictionary<int, int>();

        /// <summary>
        /// Number of most intense doublets kept in the indication mode; it is not used by the other
        /// modes.
        /// </summary>
        private readonly int _topNintense;
        /// <summary>
        /// When false, PersistConsistentDoublets returns immediately, so nothing is queued or
        /// counted.
        /// </summary>
        private readonly bool _persistDoublets;

        #endregion

        #region Constructor

        /// <summary>
        /// Creates a new instance of the <see cref="CrossLinkSpectrumProcessor"/> class
        /// </summary>
        /// <param name="doubletComparer"></param>
        /// <param name="eds">Entity data framework service</param>
        /// <param name="edssHelper">Helper for adding properties to spectra</param>
        /// <param name="settings">Settings</param>
        /// <param name="parsedDiagnosticIons"></param>
        /// <param name="topNintense"></param>
        /// <param name="persistDoublets"></param>
        /// <param name="numConsideredIsotopes">Amount of isotopes to be considered. This is used for determining the maximum charge which makes
        /// no sense above the amount of considered isotopes</param>
        public CrossLinkSpectrumProcessor(
            CrosslinkDoubletComparer doubletComparer,
            IEntityDataService eds, EntityDataStorageServiceHelper edssHelper, AnalysisSettings settings,
            IEnumerable<double> parsedDiagnosticIons,
            int topNintense, bool persistDoublets,
            int numConsideredIsotopes = 30)
        {
            _doubletComparer = doubletComparer;
            this.eds = eds;
            _edssHelper = edssHelper;
            Settings = settings;
            _topNintense = topNintense;
            _persistDoublets = persistDoublets;
            // Must come after Settings is assigned, because the windows are computed from
            // Settings.Ms2Tolerance.
            SetDiagnosticIons(parsedDiagnosticIons);

            // A peak's charge is used as an index into _isotopeDifferences, so this value bounds
            // the charges the processor accepts.
            _maxCharge = numConsideredIsotopes;
            var isotopeMass = ChemicalUtils.Chemicals["i"].MonoMass;
            // Prepending the full mass puts it at index 0, so index z holds mass/z for z from 1 to
            // _maxCharge. For example, with three considered isotopes and isotope mass m the array
            // is [m, m, m/2, m/3], four entries in total.
            _isotopeDifferences = Enumerable.Prepend(Enumerable.Range(1, _maxCharge)
                          .Select(x => isotopeMass / x), isotopeMass)
                      .ToArray();
        }

        /// <summary>
        /// Sorts the ion masses ascending and turns each into an MS2 tolerance window; an empty
        /// input gives an empty list, which disables diagnostic ion handling.
        /// </summary>
        private void SetDiagnosticIons(IEnumerable<double> parsedDiagnosticIons)
        {
            _diagnosticImmoniumIonBounds = parsedDiagnosticIons
                                           .OrderBy(x => x)
                                           .Select(x => Tuple.Create(
                                                       Settings.Ms2Tolerance.CalculateLowerBound(x),
                                                       Settings.Ms2Tolerance.CalculateUpperBound(x)))
                                           .ToList();
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Resets the collection of doublets to be persisted
        /// </summary>
        public void ResetProcessor()
        {
            // The per-spectrum doublet counts are deliberately left untouched here and keep
            // growing until they are written.
            _toReportDoubletItems.Clear();
        }

        /// <summary>
        /// Checks the given <paramref name="spectrum"/> for doublets and returns found cross-linked spectra <see cref="CrosslinkDoublets"/>
        /// using the Evidence and Indication approach combined.
        /// </summary>
        /// <param name="spectrum">MS(n) spectra</param>
        /// <returns>Returns a list of </returns>
        public List<CrosslinkDoublets> IdentifyCrosslinkDoubletsCombined(Spectrum spectrum)
        {
            // Each mode is given its own result of CloneForDoubletIdentification, because
            // PreparePeaks and diagnostic ion removal change peak charges, positions and list
            // contents.
            var evidenceDoublets = IdentifyCrosslinkDoubletsEvidence(spectrum.CloneForDoubletIdentification());
            // The evidence mode returns one candidate per group, so its Count is its number of
            // groups. Starting the indication numbering at Count+1 continues the sequence: with
            // three evidence groups numbered 1 to 3, indication groups start at 4.
            var indicationDoublets = IdentifyCrosslinkDoubletsIndication(spectrum.CloneForDoubletIdentification(), evidenceDoublets.Count+1);

            // Evidence candidates come first, and any indication candidate that the comparer
            // considers equal to one already present is dropped.
            return evidenceDoublets.Union(indicationDoublets, _doubletComparer)
                                   .ToList();
        }

        /// <summary>
        /// Checks the given <paramref name="spectrum"/> for doublets and returns found cross-linked spectra <see cref="CrosslinkDoublets"/>
        /// based on indication of which peaks do not contribute to the spectrum.
        /// </summary>
        /// <param name="spectrum">MS(n) spectrum </param>
        /// <returns>Returns a list of </returns>
        public List<CrosslinkDoublets> IdentifyCrosslinkDoubletsIndication(Spectrum spectrum, int doubletGroupOffset = 1)
        {
            // Unlike the evidence mode, diagnostic ions are not removed here and doublets whose
            // two peaks differ in charge are kept.
            var chargedPeaks = PreparePeaks(spectrum);

            // All doublets are ranked by total intensity and only the top _topNintense are paired
            // with simulated partners, which caps the work per precursor peak.
            var doublets = CreateAllDoublets(chargedPeaks)
                .OrderByDescending(x => x.GetTotalIntensity())
                .Take(_topNintense)
                .ToList();

            var consistentDoublets = new List<CrosslinkDoublets>();

            // CASE 1
            // Checks, whether the precursors match using an all inclusive approach 
            // sum of light part of doublet one + sum of light part of doublet 2 or
            // sum of light part of doublet one + sum of heavy part of doublet 2
            //
            consistentDoublets.AddAll(spectrum.ViablePrecursorPeaks
                                      .SelectMany(precursorPeak => CreateDoubletPairsForDoublets(doublets, spectrum, precursorPeak)));

            // Alpha and Beta must be normalised before grouping so that the comparer sees the same
            // order for equivalent candidates.
            SetAlphaAsLighterDoublet(ref consistentDoublets);

            // Group numbers start at doubletGroupOffset, so with the default offset of 1 the first
            // group is 1.
            var consistentDoubletsGrouped = consistentDoublets.GroupBy(x => x, x => x, _doubletComparer).ToList();
            for (var i = 0; i < consistentDoubletsGrouped.Count; i++)
            {
                var group = i + doubletGroupOffset;
                consistentDoubletsGrouped[i].ForEach(x => x.DoubletGroup = group);
            }

            // All grouped candidates are queued, including the ones not returned below.
            PersistConsistentDoublets(consistentDoublets, spectrum, "Indication");

            // From each group the candidate with the highest total doublet intensity is returned.
            return consistentDoubletsGrouped
                   .Select(x => x.MaxElement(y => y.Doublets.GetTotalIntensity()))
                   .ToList();
        }

        /// <summary>
        /// Assigns the lighter one of the doublets to the alpha position
        /// </summary>
        private void SetAlphaAsLighterDoublet(ref List<CrosslinkDoublets> consistentDoublets)
        {
            // Swaps Alpha and Beta in place on each candidate whose alpha light peak lies above
            // the beta light peak; equal positions are left as they are.
            foreach (var doublet in consistentDoublets.Select(x => x.Doublets))
            {
                if (doublet.Alpha.Light.Position > doublet.Beta.Light.Position)
                {
                    var temp = doublet.Alpha;
                    doublet.Alpha = doublet.Beta;
                    doublet.Beta = temp;
                }
            }
        }

        /// <summary>
        /// Derives, for each observed doublet, the partner doublet that would make up the rest of
        /// the precursor. For example, with precursor 3000, light peak 1100, LightPartMass 100,
        /// CompleteMass 200 and MassAddition 30, the doublet mass is 1000 and the residual is 3000
        /// - 1000 - 200 = 1800. The simulated light peak is then 1900 and the simulated heavy peak
        /// 1930.
        /// </summary>
        private List<CrosslinkDoublets> CreateDoubletPairsForDoublets(List<PeakDoublet> doublets, Spectrum spectrum, ViablePrecursorPeak precursorPeak)
        {
            var foundDoublets = new List<CrosslinkDoublets>();
            var crosslinker = Settings.Crosslinker;
            var precursorMass = precursorPeak.UnchargedPosition;

            foreach (var peakDoublet in doublets)
            {
                // Removes the crosslinker part carried by the light peak, leaving the mass of the
                // peptide behind the observed doublet.
                var totalDoubletMass = peakDoublet.Light.Position - crosslinker.LightPartMass;

                // The residual can be zero or negative when the doublet alone already reaches the
                // precursor; such candidates are still created.
                var residualMass = precursorMass - totalDoubletMass - crosslinker.CompleteMass;
                var unchargedLightCentroid = new CrosslinkMassCentroid(residualMass + crosslinker.LightPartMass);
                var unchargedHeavyCentroid = new CrosslinkMassCentroid(residualMass + crosslinker.LightPartMass + crosslinker.MassAddition);
                var unchargedDoubletPeak = new PeakDoublet(unchargedLightCentroid, unchargedHeavyCentroid);

                DoubletPair doublet;
                // The pair is ordered by peptide mass, observed or simulated;
                // SetAlphaAsLighterDoublet later reorders by light peak position anyway.
                if (totalDoubletMass < residualMass)
                {
                    doublet = new DoubletPair(peakDoublet, unchargedDoubletPeak);
                }
                else
                {
                    doublet = new DoubletPair(unchargedDoubletPeak, peakDoublet);
                }

                // The precursor difference is passed as 0 because the simulated partner was
                // computed to fit the precursor exactly.
                foundDoublets.Add(new CrosslinkDoublets(doublet, precursorMass, spectrum.SpectrumId, 0, crosslinker, precursorPeak.Offset, eds.NextId<ReportDoubletItem>()));
            }

            return foundDoublets;
        }

        /// <summary>
        /// Checks the given <paramref name="spectrum"/> for doublets and returns found cross-linked spectra <see cref="CrosslinkDoublets"/>
        /// based on identification of two peaks matching the precursor completely or within a given distance.
        /// </summary>
        /// <param name="spectrum">MS(n) spectrum </param>
        /// <returns>Returns a list of </returns>
        public List<CrosslinkDoublets> IdentifyCrosslinkDoubletsFromTwoPeaks(Spectrum spectrum, int doubletGroupOffset = 1)
        {
            // Pairs single peaks with each other rather than using detected doublets; the results
            // are labelled "Mango" when persisted.
            var chargedPeaks = PreparePeaks(spectrum);

            // Search for diagnostic ions
            CheckForAndRemoveDiagnosticImmoniumIons(ref chargedPeaks);

            var consistentDoublets = new List<CrosslinkDoublets>();

            // CASE 2
            // Checks, whether the precursors match when checking the combinations of two peaks in the spectrum
            //
            foreach (var precursorPeak in spectrum.ViablePrecursorPeaks)
            {
                // The window is the MS2 tolerance around the uncharged precursor position, not
                // around Precursor.UnChargedMass, which the created candidates store.
                var lowerBound = Settings.Ms2Tolerance.CalculateLowerBound(precursorPeak.UnchargedPosition);
                var upperBound = Settings.Ms2Tolerance.CalculateUpperBound(precursorPeak.UnchargedPosition);

                consistentDoublets.AddAll(CheckPrecursorConsistencyForSpectraWithDiagnosticImmoniumIons(chargedPeaks,
                    lowerBound, upperBound, spectrum, precursorPeak.Offset));
            }

            SetAlphaAsLighterDoublet(ref consistentDoublets);

            // Group numbers start at doubletGroupOffset.
            var consistentDoubletsGrouped = consistentDoublets.GroupBy(x => x, x => x, _doubletComparer).ToList();
            for (var i = 0; i < consistentDoubletsGrouped.Count; i++)
            {
                var group = i + doubletGroupOffset;
                consistentDoubletsGrouped[i].ForEach(x => x.DoubletGroup = group);
            }

            // From each group the candidate whose peaks have the highest summed original charge is
            // returned.
            var filteredDoubletsPerCharge = consistentDoubletsGrouped
                                            .Select(x =>
                                                x.MaxElement(y => y.Doublets.GetTotalOriginalCharge()))
                                            .ToList();

            PersistConsistentDoublets(consistentDoublets, spectrum, "Mango");

            return filteredDoubletsPerCharge;
        }

        /// <summary>
        /// Checks the given <paramref name="spectrum"/> for doublets and returns found cross-linked spectra <see cref="CrosslinkDoublets"/>
        /// based on the evidence for a doublet by each peak having a distance between peak from the doublet appropriate for the linker.
        /// </summary>
        /// <param name="spectrum">MS(n) spectrum </param>
        /// <returns>Returns a list of </returns>
        public List<CrosslinkDoublets> IdentifyCrosslinkDoubletsEvidence(Spectrum spectrum, int doubletGroupOffset = 1)
        {
            // Combines three checks per precursor peak, from two complete doublets down to single
            // peaks, and labels the results "Evidence".
            var chargedPeaks = PreparePeaks(spectrum);

            // The result is kept because single-peak pairing is used only as a fallback for
            // spectra that contained diagnostic ions.
            var hasDiagnosticImmoniumIons = CheckForAndRemoveDiagnosticImmoniumIons(ref chargedPeaks);

            var doublets = CreateAllDoublets(chargedPeaks);
            // A light and heavy peak of one fragment should carry the same charge, so mixed-charge
            // pairs are discarded.
            doublets = doublets.Where(x => x.Light.OriginalCharge == x.Heavy.OriginalCharge).ToList();

            var consistentDoublets = new List<CrosslinkDoublets>();

            foreach (var precursorPeak in spectrum.ViablePrecursorPeaks)
            {
                var lowerBound = Settings.Ms2Tolerance.CalculateLowerBound(precursorPeak.UnchargedPosition);
                var upperBound = Settings.Ms2Tolerance.CalculateUpperBound(precursorPeak.UnchargedPosition);

                // Both peaks of both doublets are observed.
                var consistentCrossLinks = CheckPrecursorConsistency(doublets, lowerBound, upperBound, spectrum, precursorPeak.Offset);
                consistentDoublets.AddAll(consistentCrossLinks);

                // One observed doublet plus one single peak whose partner is simulated.
                var incompleteCrossLinks = CheckPrecursorConsistencyForIncompleteDoublets(
                    doublets, chargedPeaks, lowerBound, upperBound, spectrum, precursorPeak.Offset);
                consistentDoublets.AddAll(incompleteCrossLinks);

                // The fallback runs only when diagnostic ions were found and neither check above
                // produced anything for this precursor peak.
                if (hasDiagnosticImmoniumIons && !consistentCrossLinks.Any() && !incompleteCrossLinks.Any())
                {
                    consistentDoublets.AddAll(CheckPrecursorConsistencyForSpectraWithDiagnosticImmoniumIons(
                        chargedPeaks, lowerBound, upperBound, spectrum, precursorPeak.Offset));
                }
            }

            SetAlphaAsLighterDoublet(ref consistentDoublets);

            // Group numbers start at doubletGroupOffset.
            var consistentDoubletsGrouped = consistentDoublets.GroupBy(x => x, x => x, _doubletComparer).ToList();
            for (var i = 0; i < consistentDoubletsGrouped.Count; i++)
            {
                var group = i + doubletGroupOffset;
                consistentDoubletsGrouped[i].ForEach(x => x.DoubletGroup = group);
            }

            // From each group the candidate with the highest summed original charge is returned.
            var filteredDoubletsPerCharge = consistentDoubletsGrouped
                                            .Select(x =>
                                                x.MaxElement(y => y.Doublets.GetTotalOriginalCharge()))
                                            .ToList();

            PersistConsistentDoublets(consistentDoublets, spectrum, "Evidence");

            return filteredDoubletsPerCharge;
        }

        #endregion

        #region Private methods

        #region IdentificationHelper methods

        /// <summary>
        /// Relies on the peaks being sorted by uncharged Position. Pairs are found by distance
        /// windows, re-checked against the MS2 tolerance around the higher peak, and then turned
        /// into doublets with the lower peak as the light part.
        /// </summary>
        private List<PeakDoublet> CreateAllDoublets(List<CrosslinkMassCentroid> chargedPeaks)
        {
            var distances = CalculateDistanceMatrix(chargedPeaks);
            var indices = FindIndicesWithMassDeltas(distances);
            FilterIndicesWithTolerance(ref indices, chargedPeaks, Settings.Ms2Tolerance);
            return ProcessDetectedIndices(indices, chargedPeaks);
        }

        /// <summary>
        /// The order of these steps matters. Charges are capped before isotope filtering because
        /// isotope filtering indexes _isotopeDifferences by charge. Isotope filtering and charge
        /// propagation look at neighbours in the incoming list order. Only the last step converts
        /// to uncharged mass and sorts by it.
        /// </summary>
        private List<CrosslinkMassCentroid> PreparePeaks(Spectrum spectrum)
        {
            var chargedPeaks = GetPeaksWithGivenChargeOrHigher(spectrum, Settings.MinimumCharge);
            SetChargesLargerThanMaxChargeToOne(ref chargedPeaks);

            FilterIsotopePeaks(ref chargedPeaks);
            UpdateChargesForC13PrecursorPeaks(ref chargedPeaks);

            ProcessPeaksForCharges(ref chargedPeaks);

            return chargedPeaks;
        }

        /// <summary>
        /// Any charge above _maxCharge is replaced by 1 on that peak only, which keeps every later
        /// _isotopeDifferences lookup in range.
        /// </summary>
        private void SetChargesLargerThanMaxChargeToOne(ref List<CrosslinkMassCentroid> chargedPeaks)
        {
            chargedPeaks.ForEach(x =>
            {
                if (x.OriginalCharge > _maxCharge)
                {
                    // It is assumed that a peak having a charge higher than the highest possible charge is incorrect
                    // Therefore, only this peak is assumed to have a charge of 1
                    x.OriginalCharge = 1;
                }
            });
        }

        /// <summary>
        /// Walks the list from the end down to index 1 and lets a charged peak pass its charge to
        /// an uncharged predecessor. The predecessor must lie within 0.01 Da of the peak position
        /// minus the isotope spacing for the peak's charge. For example, a charge 2 peak at x makes
        /// a charge 0 or 1 predecessor at x minus half the isotope mass charge 2. Because the walk
        /// goes backwards, the updated predecessor is examined next and can pass the charge further
        /// down a chain.
        /// </summary>
        private void UpdateChargesForC13PrecursorPeaks(ref List<CrosslinkMassCentroid> chargedPeaks)
        {
            for (var j = chargedPeaks.Count - 1; j > 0; j--)
            {
                var peak = chargedPeaks[j];
                if (peak.OriginalCharge > 1 && peak.OriginalCharge <= _maxCharge)
                {
                    var previousPeak = chargedPeaks[j - 1];
                    // The distance pre-check rejects predecessors that are a full isotope spacing
                    // or more away before the finer window is computed.
                    if (previousPeak.OriginalCharge <= 1 &&
                        peak.OriginalPosition - previousPeak.OriginalPosition < _isotopeDifferences[1])
                    {
                        var tolerance = new Tolerance(0.01, MassUnit.Dalton);
                        var lowerBound = tolerance.CalculateLowerBound(previousPeak.OriginalPosition);
                        var upperBound = tolerance.CalculateUpperBound(previousPeak.OriginalPosition);
                        if ((peak.OriginalPosition - _isotopeDifferences[peak.OriginalCharge])
                            .Between(lowerBound, upperBound))
                        {
                            previousPeak.OriginalCharge = peak.OriginalCharge;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Keeps a pair only if the lower-indexed peak plus one of the accepted doublet distances
        /// lies within the given tolerance of the other peak. Because peaks are sorted and the
        /// second index is never smaller than the first, the tolerance is always applied around the
        /// higher peak.
        /// </summary>
        private void FilterIndicesWithTolerance(ref List<Tuple<int, int>> indices, List<CrosslinkMassCentroid> chargedPeaks, Tolerance rescoringDoubletDistanceTolerance)
        {
            var toRemove = new List<int>();
            for (var i = 0; i < indices.Count; i++)
            {
                var (first, second) = indices[i];

                var heavy = chargedPeaks[first].Position;
                var light = chargedPeaks[second].Position;

                var distanceAllowed = false;
                // The loop stops at the first accepted distance that fits; if
                // AcceptedDoubletDistances were null, the indices list would already be empty, so
                // this loop is never reached.
                for (var j = 0; !distanceAllowed && j < Settings.Crosslinker.AcceptedDoubletDistances.Count; j++)
                {
                    var lowerBound = rescoringDoubletDistanceTolerance.CalculateLowerBound(light);
                    var upperBound = rescoringDoubletDistanceTolerance.CalculateUpperBound(light);

                    // Check both ways, independent from which one is current light part and which heavy
                    if ((heavy + Settings.Crosslinker.AcceptedDoubletDistances[j]).Between(lowerBound, upperBound))
                    {
                        distanceAllowed = true;
                    }
                }

                if (!distanceAllowed)
                {
                    toRemove.Add(i);
                }
            }

            // Removal runs from the highest collected index down so that indices still to be
            // removed keep pointing at the right entries.
            for (var i = toRemove.Count - 1; i >= 0; i--)
            {
                indices.RemoveAt(toRemove[i]);
            }
        }

        #endregion

        #region CrosslinkDoublets handling

        /// <summary>
        /// Persists a list of <see cref="ReportDoubletItem"/>s generated from <see cref="CrosslinkDoublets"/>
        /// </summary>
        /// <param name="consistentDoublets"></param>
        /// <param name="spectrum"></param>
        /// <param name="identificationMode"></param>
        private void PersistConsistentDoublets(List<CrosslinkDoublets> consistentDoublets, Spectrum spectrum, string identificationMode)
        {
            // Queues one report item per candidate and adds the candidate count to the spectrum's
            // running total. When the combined mode runs two modes on one spectrum, both modes add
            // to the same total.
            if (!_persistDoublets)
            {
                return;
            }

            // An empty result neither queues items nor creates a count entry, so spectra without
            // candidates get no "Found Doublets" value.
            if (!consistentDoublets.Any())
            {
                return;
            }

            foreach (var doublet in consistentDoublets)
            {
                _toReportDoubletItems.Add(new ReportDoubletItem(doublet, spectrum, identificationMode));
            }
            
            if (_spectrumIdToDoubletCount.ContainsKey(spectrum.SpectrumId))
            {
                _spectrumIdToDoubletCount[spectrum.SpectrumId] += consistentDoublets.Count;
            }
            else
            {
                // Reached only when the key is absent, so this always adds the first count for the
                // spectrum.
                _spectrumIdToDoubletCount.AddIfNotContainsKey(spectrum.SpectrumId, consistentDoublets.Count);
            }
        }

        /// <summary>
        /// Tries every unordered pair of single peaks, including a peak paired with itself, under
        /// three independent hypotheses; one pair can therefore produce up to four candidates. For
        /// example, with CompleteMass 200 and LightPartMass 80, peaks 1000 and 1500 give 2540 under
        /// the both-light hypothesis, 2460 under both-heavy, and 2500 when their sum alone is
        /// tested.
        /// </summary>
        private IEnumerable<CrosslinkDoublets> CheckPrecursorConsistencyForSpectraWithDiagnosticImmoniumIons(
            List<CrosslinkMassCentroid> chargedPeaks,
            double lowerBound,
            double upperBound,
            Spectrum spectrum, int offset)
        {
            bool IsWithinBounds(double mass) => mass.Between(lowerBound, upperBound);

            // The crosslinker light part is counted once for each of the two light peaks.
            var doubletLight = Settings.Crosslinker.LightPartMass * 2;
            var complexMass = Settings.Crosslinker.CompleteMass;
            // The heavy peaks carry the other part of the crosslinker mass, again counted for both
            // peaks.
            var heavyDiff = (Settings.Crosslinker.CompleteMass - Settings.Crosslinker.LightPartMass) * 2;
            var massAddition = Settings.Crosslinker.MassAddition;

            var consistentDoublets = new List<CrosslinkDoublets>();
            for (var i = 0; i < chargedPeaks.Count; i++)
            {
                var first = chargedPeaks[i].Position;
                // Iterates downward but still covers j from the last peak down to i, so the pair
                // order is irrelevant to which pairs are tried.
                for (var j = chargedPeaks.Count - 1; j >= i; j--)
                {
                    var second = chargedPeaks[j].Position;
                    var sum = first + second;
                    var bothLightPartsPlusComplexMass = first + second + complexMass;
                    var precursorMassIfBothLight = bothLightPartsPlusComplexMass - doubletLight;
                    var precursorMassIfBothHeavy = bothLightPartsPlusComplexMass - heavyDiff;

                    // Case one: (light + light) + complex mass = precursor 
                    if (IsWithinBounds(precursorMassIfBothLight))
                    {
                        var firstLightOriginal = chargedPeaks[i];
                        var secondLightOriginal = chargedPeaks[j];

                        var firstHeavyCalculated = new CrosslinkMassCentroid(first + massAddition);
                        var secondHeavyCalculated = new CrosslinkMassCentroid(second + massAddition);

                        var consistentDoublet = new CrosslinkDoublets(
                            new DoubletPair(firstLightOriginal, firstHeavyCalculated, secondLightOriginal, secondHeavyCalculated),
                            spectrum.Precursor.UnChargedMass, spectrum.SpectrumId, 0, Settings.Crosslinker,
                            offset, eds.NextId<ReportDoubletItem>());

                        consistentDoublets.Add(consistentDoublet);
                    }

                    // Case two: (heavy + heavy) + complex mass = precursor 
                    if (IsWithinBounds(precursorMassIfBothHeavy))
                    {
                        var firstHeavyOriginal = chargedPeaks[i];
                        var secondHeavyOriginal = chargedPeaks[j];

                        var firstLightCalculated = new CrosslinkMassCentroid(first - massAddition);
                        var secondLightCalculated = new CrosslinkMassCentroid(second - massAddition);

                        var consistentDoublet = new CrosslinkDoublets(
                            new DoubletPair(firstLightCalculated, firstHeavyOriginal, secondLightCalculated, secondHeavyOriginal),
                            spectrum.Precursor.UnChargedMass, spectrum.SpectrumId, 0, Settings.Crosslinker,
                            offset, eds.NextId<ReportDoubletItem>());

                        consistentDoublets.Add(consistentDoublet);
                    }

                    // Case three: light + heavy = precursor 
                    if (IsWithinBounds(sum))
                    {
                        var firstLightOriginal = chargedPeaks[i];
                        var secondHeavyOriginal = chargedPeaks[j];

                        var firstHeavyCalculated = new CrosslinkMassCentroid(first - massAddition);
                        var secondLightCalculated = new CrosslinkMassCentroid(second + massAddition);

                        var consistentDoublet = new CrosslinkDoublets(
                            new DoubletPair(firstHeavyCalculated, firstLightOriginal, secondHeavyOriginal, secondLightCalculated),
                            spectrum.Precursor.UnChargedMass, spectrum.SpectrumId, 0, Settings.Crosslinker,
                            offset, eds.NextId<ReportDoubletItem>());

                        consistentDoublets.Add(consistentDoublet);

                        var firstHeavyOriginal2 = chargedPeaks[j];
                        var secondLightOriginal2 = chargedPeaks[i];

                        var firstLightCalculated2 = new CrosslinkMassCentroid(second - massAddition);
                        var secondHeavyCalculated2 = new CrosslinkMassCentroid(first + massAddition);

                        var consistentDoublet2 = new CrosslinkDoublets(
                            new DoubletPair(secondLightOriginal2, secondHeavyCalculated2, firstLightCalculated2, firstHeavyOriginal2),
                            spectrum.Precursor.UnChargedMass, spectrum.SpectrumId, 0, Settings.Crosslinker,
                            offset, eds.NextId<ReportDoubletItem>());

                        consistentDoublets.Add(consistentDoublet2);
                    }
                }
            }

            return consistentDoublets;
        }

        #endregion

        /// <summary>
        /// Returns false and leaves the list unchanged when no diagnostic ions are configured.
        /// Otherwise it removes peaks whose observed m/z (OriginalPosition, not the uncharged
        /// Position) falls in any diagnostic window and reports whether any were found.
        /// </summary>
        private bool CheckForAndRemoveDiagnosticImmoniumIons(ref List<CrosslinkMassCentroid> chargedPeaks)
        {
            if (!_diagnosticImmoniumIonBounds.Any())
            {
                return false;
            }

            var diagMin = _diagnosticImmoniumIonBounds.First().Item1;
            var diagMax = _diagnosticImmoniumIonBounds.Last().Item2;

            var hasDiagnosticIons = false;
            var toBeRemoved = new List<int>();
            var found = 0;
            for (var i = 0; i < chargedPeaks.Count; i++)
            {
                var peak = chargedPeaks[i];
                // The overall range from the sorted windows skips the per-window loop for most
                // peaks.
                if (peak.OriginalPosition.Between(diagMin, diagMax))
                {
                    foreach (var diagnosticIon in _diagnosticImmoniumIonBounds)
                    {
                        if (peak.OriginalPosition.Between(diagnosticIon))
                        {
                            hasDiagnosticIons = true;
                            toBeRemoved.Add(i);
                            found++;
                            if (found == _diagnosticImmoniumIonBounds.Count)
                            {
                                break;
                            }
                        }
                    }
                }
            }

            // Removing from the highest index down keeps the remaining indices valid.
            foreach (var index in toBeRemoved.OrderByDescending(x => x))
            {
                chargedPeaks.RemoveAt(index);
            }

            return hasDiagnosticIons;
        }

        /// <summary>
        /// Returns a new list ordered by ascending precursor difference, best fit first; an empty
        /// input is returned as the same instance.
        /// </summary>
        private List<CrosslinkDoublets> FilterBestFit(List<CrosslinkDoublets> consistentDoublets)
        {
            if (consistentDoublets.Count > 0)
            {
                return consistentDoublets
                       .OrderBy(p => p.PrecursorDifference)
                       .ToList();
            }

            return consistentDoublets;
        }

        /// <summary>
        /// The first index becomes the first PeakDoublet argument; in CreateAllDoublets this is the
        /// lower-mass peak, which is used as the light part.
        /// </summary>
        private List<PeakDoublet> ProcessDetectedIndices(List<Tuple<int, int>> indices, List<CrosslinkMassCentroid> chargedPeaks)
        {
            return indices
                   .Select(x => new PeakDoublet(chargedPeaks[x.Item1], chargedPeaks[x.Item2]))
                   .ToList();
        }

        /// <summary>
        /// Fills only entries with j ≥ i, including the diagonal whose distance is 0; the lower
        /// triangle stays null and FindIndicesWithMassDeltas never reads it.
        /// </summary>
        private DistanceMatrixEntry[,] CalculateDistanceMatrix(List<CrosslinkMassCentroid> peaks)
        {
            var distances = new DistanceMatrixEntry[peaks.Count, peaks.Count];
            for (var i = 0; i < peaks.Count; i++)
            {
                for (var j = i; j < peaks.Count; j++)
                {
                    distances[i, j] = new DistanceMatrixEntry(
                            distance: Math.Abs(peaks[i].Position - peaks[j].Position));
                }
            }

            return distances;
        }

        /// <summary>
        /// Keeps fragment peaks whose charge is at least minimumCharge; with a minimum of 0 or
        /// less, uncharged peaks are kept and later treated as charge 1.
        /// </summary>
        private List<CrosslinkMassCentroid> GetPeaksWithGivenChargeOrHigher(Spectrum spectrum, int minimumCharge)
        {
            return spectrum
                   .FragmentsPeaks
                   .Where(y => y.Charge >= minimumCharge)
                   .Select(CrosslinkMassCentroid.FromAMassCentroid)
                   .ToList();
        }

        /// <summary>
        /// Every later step that uses order depends on this ascending sort by uncharged Position:
        /// Last() as the highest mass, and pairs with j ≥ i having the lower peak first.
        /// </summary>
        private void ProcessPeaksForCharges(ref List<CrosslinkMassCentroid> peaks)
        {
            peaks.ForEach(x => x.CalculateUnchargedMassSettingZeroChargeToOne());
            peaks.Sort((x, y) => x.Position.CompareTo(y.Position));
        }

        /// <summary>
        /// For each peak, collects the run of following peaks at 1, 2, 3, … isotope spacings for
        /// its charge (charge 0 treated as 1) within a 1 millimass tolerance. The run is marked for
        /// removal and scanning resumes after it. For example, with peaks A, A+d, A+2d, B, where d
        /// is the spacing, the two isotope peaks are removed and the next peak examined is B.
        /// </summary>
        private void FilterIsotopePeaks(ref List<CrosslinkMassCentroid> peaks)
        {
            if (!peaks.Any())
            {
                return;
            }

            var iPeak = 0;
            var j = 0;
            var toBeRemoved = new List<int>();

            var tolerance = new Tolerance(1, MassUnit.Millimass);

            // The last peak has no successor to match, so the scan stops one peak early.
            for (; iPeak < peaks.Count - 1; iPeak++)
            {
                var peak = peaks[iPeak];
                var charge = peak.OriginalCharge <= 0 ? 1 : peak.OriginalCharge;

                var isotopeDifference = _isotopeDifferences[charge];
                var unset = true;
                var isotope = 1;

                while (unset)
                {
                    j = iPeak + isotope;
                    // Running past the end stops the run; j then equals peaks.Count, which also
                    // ends the outer loop.
                    if (j >= peaks.Count)
                    {
                        break;
                    }

                    var next = peaks[j];
                    var lowerBound = tolerance.CalculateLowerBound(peak.OriginalPosition + isotopeDifference * isotope);
                    var upperBound = tolerance.CalculateUpperBound(peak.OriginalPosition + isotopeDifference * isotope);

                    // Both bounds are exclusive.
                    if (next.OriginalPosition > lowerBound &&
                        next.OriginalPosition < upperBound)
                    {
                        toBeRemoved.Add(j);
                        isotope++;
                    }
                    else
                    {
                        unset = false;
                    }
                }

                // Set iterator to last matching isotope peak
                iPeak = j - 1;
            }

            // Enumerate to remove all peaks marked as isotopes
            for (var i = toBeRemoved.Count - 1; i >= 0; i--)
            {
                peaks.RemoveAt(toBeRemoved[i]);
            }
        }

        #region Old

        /// <summary>
        /// Holds the absolute position difference of one peak pair.
        /// </summary>
        private class DistanceMatrixEntry
        {
            public double Distance { get; }

            public DistanceMatrixEntry(double distance)
            {
                Distance = distance;
            }
        }

        /// <summary>
        /// Adds a pair (i, j) once for every mass-delta window its distance falls into, so
        /// overlapping windows can produce the same pair more than once. The diagonal (a peak with
        /// itself, distance 0) is included only if a window contains 0.
        /// </summary>
        private List<Tuple<int, int>> FindIndicesWithMassDeltas(DistanceMatrixEntry[,] distances)
        {
            // The windows are built once per processor from the tolerance in effect at that
            // moment.
            if (_massDeltaBounds == null)
            {
                CreateMassDeltaBounds(Settings.Ms2Tolerance);
            }

            var indices = new List<Tuple<int, int>>();
            for (var i = 0; i < distances.GetLength(0); i++)
            {
                for (var j = i; j < distances.GetLength(1); j++)
                {
                    var matrixEntry = distances[i, j];

                    foreach (var distanceBound in _massDeltaBounds)
                    {
                        if (matrixEntry.Distance.Between(distanceBound))
                        {
                            indices.Add(Tuple.Create(i, j));
                        }
                    }
                }
            }

            return indices;
        }

        /// <summary>
        /// Turns each accepted doublet distance into an MS2 tolerance window. With no accepted
        /// distances the list stays empty, so no pair qualifies and no doublets are found.
        /// </summary>
        private void CreateMassDeltaBounds(Tolerance tolerance)
        {
            _massDeltaBounds = new List<Tuple<double, double>>();
            if (Settings.Crosslinker.AcceptedDoubletDistances == null)
            {
                return;
            }

            foreach (var doubletDistance in Settings.Crosslinker.AcceptedDoubletDistances)
            {
                _massDeltaBounds.Add(Tuple.Create(
                    tolerance.CalculateLowerBound(doubletDistance),
                    tolerance.CalculateUpperBound(doubletDistance)));
            }
        }

        /// <summary>
        /// Tests every unordered pair of doublets, including a doublet with itself. A pair passes
        /// if light-of-first plus heavy-of-second, or heavy-of-first plus light-of-second, lies in
        /// the precursor window, either directly or after adding Water. The second combination is
        /// tried only if the first fails. The stored precursor difference is taken from the sum
        /// without Water, so a water-based match reports roughly the water mass as its difference.
        /// </summary>
        private List<CrosslinkDoublets> CheckPrecursorConsistency(List<PeakDoublet> doublets, double precursorMassMin, double precursorMassMax, Spectrum spectrum, int offset)
        {
            var consistentDoublets = new List<CrosslinkDoublets>();
            for (var i = 0; i < doublets.Count; i++)
            {
                var first = doublets[i];
                for (var j = i; j < doublets.Count; j++)
                {
                    var second = doublets[j];

                    var lightHeavy = first.Light.Position + second.Heavy.Position;
                    var heavyLight = first.Heavy.Position + second.Light.Position;

                    if (lightHeavy.Between(precursorMassMin, precursorMassMax) ||
                        (lightHeavy + Water).Between(precursorMassMin, precursorMassMax))
                    {
                        var unchargedPrecursorMassDifference = Math.Abs(lightHeavy - spectrum.Precursor.UnChargedMass);
                        var doublet = new CrosslinkDoublets(new DoubletPair(first, second), spectrum.Precursor.UnChargedMass,
                            spectrum.SpectrumId, unchargedPrecursorMassDifference, Settings.Crosslinker,
                            offset, eds.NextId<ReportDoubletItem>());
                        consistentDoublets.Add(doublet);
                    }
                    else if (heavyLight.Between(precursorMassMin, precursorMassMax) ||
                             (heavyLight + Water).Between(precursorMassMin, precursorMassMax))
                    {
                        var unchargedPrecursorMassDifference = Math.Abs(heavyLight - spectrum.Precursor.UnChargedMass);
                        var doublet = new CrosslinkDoublets(new DoubletPair(first, second), spectrum.Precursor.UnChargedMass,
                            spectrum.SpectrumId, unchargedPrecursorMassDifference,
                            Settings.Crosslinker, offset, eds.NextId<ReportDoubletItem>());
                        consistentDoublets.Add(doublet);
                    }
                }
            }

            return consistentDoublets;
        }

        /// <summary>
        /// Pairs each observed doublet with each single peak, whose missing partner is simulated
        /// MassAddition away. An empty peak or doublet list returns an empty result. Peaks
        /// belonging to the doublet itself are also tried as the single peak.
        /// </summary>
        private List<CrosslinkDoublets> CheckPrecursorConsistencyForIncompleteDoublets(List<PeakDoublet> doublets,
            List<CrosslinkMassCentroid> chargedPeaks, double lowerBound, double upperBound, Spectrum spectrum, int offset)
        {
            var consistentDoublets = new List<CrosslinkDoublets>();
            if (chargedPeaks.Count == 0 || doublets.Count == 0)
            {
                return consistentDoublets;
            }

            // Peaks are sorted ascending, so the last one has the highest mass.
            var highestCharged = chargedPeaks.Last().Position;

            var massAddition = Settings.Crosslinker.MassAddition;

            foreach (var doublet in doublets)
            {
                // If even the highest peak plus this doublet's heavy peak stays below the window,
                // no peak can match with it, so the doublet is skipped.
                if (highestCharged + doublet.Heavy.Position < lowerBound)
                {
                    continue;
                }

                foreach (var chargedPeak in chargedPeaks)
                {
                    var lightHeavy = chargedPeak.Position + doublet.Heavy.Position;
                    var heavyLight = chargedPeak.Position + doublet.Light.Position;

                    // The single peak plays the light part opposite the doublet's heavy peak.
                    if (lightHeavy.Between(lowerBound, upperBound) ||
                        (lightHeavy + Water).Between(lowerBound, upperBound))
                    {
                        var unchargedPrecursorMassDifference = Math.Abs(spectrum.Precursor.UnChargedMass - lightHeavy);
                        // The simulated partner is placed one mass addition above the observed
                        // peak.
                        var heavySimulated = new CrosslinkMassCentroid(chargedPeak.Position + massAddition);
                        var addedDoublet = new PeakDoublet(chargedPeak, heavySimulated);

                        var completeDoublet = new CrosslinkDoublets(new DoubletPair(doublet, addedDoublet),
                            spectrum.Precursor.UnChargedMass, spectrum.SpectrumId, unchargedPrecursorMassDifference,
                            Settings.Crosslinker, offset, eds.NextId<ReportDoubletItem>());
                        consistentDoublets.Add(completeDoublet);
                    }
                    else if (heavyLight.Between(lowerBound, upperBound) ||
                             (heavyLight + Water).Between(lowerBound, upperBound))
                    {
                        var unchargedPrecursorMassDifference = Math.Abs(spectrum.Precursor.UnChargedMass - heavyLight);
                        var lightSimulated = new CrosslinkMassCentroid(chargedPeak.Position - massAddition);
                        var addedDoublet = new PeakDoublet(lightSimulated, chargedPeak);

                        var completeDoublet = new CrosslinkDoublets(new DoubletPair(doublet, addedDoublet),
                            spectrum.Precursor.UnChargedMass, spectrum.SpectrumId, unchargedPrecursorMassDifference, Settings.Crosslinker,
                            offset, eds.NextId<ReportDoubletItem>());
                        consistentDoublets.Add(completeDoublet);
                    }
                }
            }

            return consistentDoublets;
        }

        #endregion

        #endregion

        /// <summary>
        /// Inserts all queued report items and stores each spectrum's accumulated doublet count
        /// under "Found Doublets". The queue is not cleared here; ResetProcessor does that.
        /// </summary>
        public void PersistDoublets()
        {
            eds.InsertItems(_toReportDoubletItems);

            _edssHelper.UpdatePropertyWithValues("Found Doublets", _spectrumIdToDoubletCount);
        }
    }
}
