/*
 * Cross-link search node. It collects the cross-link spectra that the Detector node sends, splits
 * each into alpha and beta search spectra, searches both against the target and decoy proteins
 * with the cross-linker as a variable modification, and pairs the alpha and beta hits of each
 * precursor pair into CSMs. The CSMs are scored, persisted with their proteins, PSMs,
 * modifications and doublet connections, and sent on with the spectra to the Validator.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MIVEVEX.MS_Annika.MS_Amanda.Core;
using MIVEVEX.MS_Annika.MS_Amanda.Utils;
using MIVEVEX.MS_Annika.Search.Comparers;
using MIVEVEX.MS_Annika.Search.CrosslinkSeachUtils;
using MIVEVEX.MS_Annika.Search.Data;
using MIVEVEX.MS_Annika.Search.DataCreators;
using MIVEVEX.MS_Annika.Utils.Categories;
using MIVEVEX.MS_Annika.Utils.Data;
using MIVEVEX.MS_Annika.Utils.EntityUtilities;
using MIVEVEX.MS_Annika.Utils.Logging;
using MIVEVEX.MS_Annika.Utils.Utils;
using Thermo.Magellan.BL.Data;
using Thermo.Magellan.BL.Processing;
using Thermo.Magellan.BL.Processing.Interfaces;
using Thermo.Magellan.Utilities;
using Thermo.PD.EntityDataFramework;
using SearchCategories = MIVEVEX.MS_Annika.Utils.Categories.ParameterCategories.SearchNodeParameterCategories;

namespace MIVEVEX.MS_Annika.Search
{
    /// <summary>
    /// The node sends a list of CSM data objects and takes in cross-link spectrum collections.
    /// OnResultsSent only buffers what arrives, and all searching runs in OnAllParentNodesFinished,
    /// once every parent has delivered.
    /// </summary>
    [ProcessingNode("8E0C4A57-3D1B-4C6E-A2F9-6B7D90E1C235", Category = "Crosslinking", DisplayName = ParameterCategories.SearchNode, Description = "Searches cross-link spectra for peptide pairs", MainVersion = 0, MinorVersion = 1)]
    [LegalInformation(LegalNotice = "(C) Jane Doe, John Roe, Alex Poe and Sam Loe,\r\n" +
                                    "  Sample College\r\n" +
                                    "  Sample Lab")]
    [ProcessingNodeAppearance(ImageSmallSource = "annika_logo_pd_16.png", ImageLargeSource = "annika_logo_pd_32.png")]
    [ProcessingNodeConstraints(UsageConstraint = UsageConstraint.None)]
    [ConnectionPoint("IncomingCrossLinkSpectra", ConnectionDirection = ConnectionDirection.In, ConnectionMultiplicity = ConnectionMultiplicity.Single, ConnectionDisplayName = "Cross-link Spectra")]
    [ConnectionPointDataContract("IncomingCrossLinkSpectra", DataTypeNames.CrossLinkSpectra)]
    [ConnectionPoint("OutgoingIdentifications", ConnectionDirection = ConnectionDirection.Out, ConnectionMultiplicity = ConnectionMultiplicity.Single, ConnectionDisplayName = "CSMs")]
    [ConnectionPointDataContract("OutgoingIdentifications", DataTypeNames.CrosslinkSpectrumMatches)]
    public class SearchNode : ProcessingNode<List<CrosslinkSpectrumMatchDo>, CrosslinkSpectrumCollection>,
        IResultsSink<CrosslinkSpectrumCollection>
    {
        /// <summary>
        /// Gathers every spectrum collection received from the parent. The search reads it in
        /// batches, and this same collection is sent on to the next node at the end.
        /// </summary>
        private readonly CrosslinkSpectrumCollection _xlSpectra = new CrosslinkSpectrumCollection();

        [FastaFileParameter(Category = SearchCategories.InputData, DisplayName = "Protein database", Description = "The FASTA files to search", ValueRequired = true, Position = 1)]
        public FastaFileParameter FastaDatabase;

        /// <summary>
        /// Parsed once and used twice: to prepare the decoy FASTA files and to configure the
        /// engine.
        /// </summary>
        [EnzymeParameter(Category = SearchCategories.InputData, DisplayName = "Enzyme", Description = "The cleaving enzyme", ValueRequired = true, DefaultValue = "Trypsin", Position = 2)]
        public EnzymeParameter Enzyme;

        [IntegerParameter(Category = SearchCategories.InputData, DisplayName = "Max. missed cleavages", Description = "Missed cleavage sites per peptide", ValueRequired = true, DefaultValue = "2", MinimumValue = "0", Position = 3)]
        public IntegerParameter MissedCleavages;

        /// <summary>
        /// Converted with ToTolerance for both the engine and every SearchSpectraCreator, so
        /// alpha/beta splitting and precursor matching use the same window.
        /// </summary>
        [MassToleranceParameter(Category = SearchCategories.InputData, DisplayName = "Precursor mass tolerance", Description = "MS1 tolerance of the alpha and beta precursors", ValueRequired = true, DefaultValue = "10 ppm", Position = 4)]
        public MassToleranceParameter Ms1Tolerance;

        /// <summary>
        /// Besides the engine's fragment tolerance, its raw value also configures the
        /// duplicate-elimination comparer given to CsmCreator.
        /// </summary>
        [MassToleranceParameter(Category = SearchCategories.InputData, DisplayName = "Fragment mass tolerance", Description = "MS2 tolerance of the fragment ions", ValueRequired = true, DefaultValue = "20 ppm", Position = 5)]
        public MassToleranceParameter Ms2Tolerance;

        [IntegerParameter(Category = SearchCategories.InputData, DisplayName = "Min. peptide length", ValueRequired = true, DefaultValue = "5", MinimumValue = "1", Position = 6)]
        public IntegerParameter MinimumPeptideLength;

        [IntegerParameter(Category = SearchCategories.InputData, DisplayName = "Max. peptide length", ValueRequired = true, DefaultValue = "30", MinimumValue = "1", Position = 7)]
        public IntegerParameter MaximumPeptideLength;

        // The cross-linker is searched as a variable modification on its residues; its name is how
        // CsmCreator finds the link site and the persisted modification.
        [ModificationParameter(Category = SearchCategories.CrosslinkSettings, DisplayName = "Crosslinker", Description = "The cross-linker modification", ValueRequired = true, DefaultValue = "DSSO / +158.00376 Da (K)", Position = 1)]
        public ModificationParameter CrosslinkerModification;

        /// <summary>
        /// Has two roles: the engine's candidate count per spectrum, and the cap
        /// RemoveDuplicateHits applies after duplicates are removed.
        /// </summary>
        [IntegerParameter(Category = SearchCategories.CrosslinkSettings, DisplayName = "Max. number of candidates per peptide", Description = "Distinct alpha and beta peptides paired per precursor", ValueRequired = true, DefaultValue = "5", MinimumValue = "1", Position = 2)]
        public IntegerParameter TopNPeptides;

        /// <summary>
        /// The chosen text is passed unchanged to
        /// ScoringFunctionFactory.GetScoringFunctionForString, so these selection strings are the
        /// values that factory receives.
        /// </summary>
        [StringSelectionParameter(Category = SearchCategories.Scoring, DisplayName = "Scoring function", Description = "How the alpha and beta scores combine into the CSM score",
            SelectionValues = new[] { "sqrt(a*b)", "((a+b)/2) * min/max", "((a+b)/2) * sqrt(min/max)", "smaller of both" },
            ValueRequired = true, DefaultValue = "((a+b)/2) * sqrt(min/max)", Position = 1)]
        public SimpleSelectionParameter<string> ScoringFunction;

        [DoubleParameter(Category = SearchCategories.Scoring, DisplayName = "Equal sequences penalty", Description = "Factor on both scores when alpha and beta have the same sequence", ValueRequired = true, DefaultValue = "0.5", MinimumValue = "0.0", MaximumValue = "1.0", Position = 2, IsAdvanced = true)]
        public DoubleParameter CrosslinkerEqualSequencesPenalty;

        /// <summary>
        /// A minimum above 1 keeps the logarithm base valid, because a base of exactly 1 has a
        /// logarithm of 0 and cannot serve as a base.
        /// </summary>
        [DoubleParameter(Category = SearchCategories.Scoring, DisplayName = "Sequence length log base", Description = "Peptide scores are multiplied by the logarithm of the peptide length in this base", ValueRequired = true, DefaultValue = "10", MinimumValue = "1.0001", Position = 3, IsAdvanced = true)]
        public DoubleParameter SequenceLengthAdjustmentLogBase;

        [ModificationParameter(Category = SearchCategories.StatMods, DisplayName = "1. Static modification", ValueRequired = false, DefaultValue = "Carbamidomethyl / +57.02146 Da (C)", Position = 1)]
        public ModificationParameter StaticModification;

        [ModificationParameter(Category = SearchCategories.DynMods, DisplayName = "1. Dynamic modification", ValueRequired = false, DefaultValue = "Oxidation / +15.99491 Da (M)", Position = 1)]
        public ModificationParameter DynamicModification;

        [IntegerParameter(Category = SearchCategories.DynMods, DisplayName = "Max. modifications per peptide", ValueRequired = true, DefaultValue = "3", MinimumValue = "0", Position = 2)]
        public IntegerParameter MaxModifications;

        /// <summary>
        /// Controls both whether decoy FASTA files are prepared and whether the engine searches
        /// them; the decoy result sets feed the target/decoy pairing below.
        /// </summary>
        [BooleanParameter(Category = SearchCategories.Decoy, DisplayName = "Decoy search", Description = "Search decoy proteins for the FDR", ValueRequired = true, DefaultValue = "true", Position = 1)]
        public BooleanParameter DecoySearch;

        [StringSelectionParameter(Category = SearchCategories.Decoy, DisplayName = "Decoy generation", SelectionValues = new[] { "Reverse", "Pseudo-Reverse" }, ValueRequired = true, DefaultValue = "Reverse", Position = 2)]
        public SimpleSelectionParameter<string> DecoyGenerationStrategy;

        [BooleanParameter(Category = SearchCategories.Decoy, DisplayName = "Recalculate decoys", Description = "Write the decoy file again even if it exists", ValueRequired = true, DefaultValue = "false", Position = 3, IsAdvanced = true)]
        public BooleanParameter RecalculateDecoys;

        /// <summary>
        /// Turned into a core ratio by InitialiseSearchEngineHelper.GetRatio before it reaches the
        /// engine.
        /// </summary>
        [StringSelectionParameter(Category = SearchCategories.Performance, DisplayName = "Cores to use", SelectionValues = new[] { "25%", "50%", "75%", "100%" }, ValueRequired = true, DefaultValue = "100%", Position = 1)]
        public SimpleSelectionParameter<string> UseCores;

        /// <summary>
        /// May be called once per incoming result; collections are only appended here, so nothing
        /// is searched until all parents finish.
        /// </summary>
        public void OnResultsSent(IProcessingNode sender, CrosslinkSpectrumCollection result)
        {
            _xlSpectra.AddAll(result);
        }

        public override void OnAllParentNodesFinished()
        {
            // Sends PDLogger output to this node's verbose log, so messages from the search
            // helpers appear with the node's own messages.
            PDLogger.SetLoggingMethod(s => SendAndLogVerboseMessage(s, true));
            SendAndLogMessage("((VERSION)):" + AssemblyInfoHelper.GetAssemblyVersion());

            // The enzyme must be parsed first, because PrepareFastaFiles uses it when preparing
            // the databases.
            var enzyme = InitialiseSearchEngineHelper.ParseEnzyme(Enzyme);
            var fastaDbFiles = InitialiseSearchEngineHelper.PrepareFastaFiles(FastaDatabase, DecoySearch.Value, enzyme,
                DecoyGenerationStrategy.Value, RecalculateDecoys.Value);
            var modifications = new List<MS_Amanda.Utils.Modification>();
            // One set of fixed residues is shared by all three AddNonTerminalModification calls,
            // so each call sees what the earlier ones recorded.
            var fixedAAs = new HashSet<char>();
            InitializeSearchEngineModificationHelper.AddNonTerminalModification(modifications, StaticModification, true, false, false, fixedAAs);
            InitializeSearchEngineModificationHelper.AddNonTerminalModification(modifications, DynamicModification, false, false, false, fixedAAs);
            // The count is taken after the static and dynamic calls and before the cross-linker
            // call, so Skip(dynamicCount) flags exactly the entries the cross-linker call added.
            // For example, with one static and one dynamic entry the count is 2, and entries from
            // index 2 on get IsCrosslinkModif.
            var dynamicCount = modifications.Count;
            InitializeSearchEngineModificationHelper.AddNonTerminalModification(modifications, CrosslinkerModification, false, false, false, fixedAAs);
            modifications.Skip(dynamicCount).ForEach(m => m.IsCrosslinkModif = true);

            var failed = false;
            // A null cross-linker selection still produces a data object, so the constructor below
            // receives one in either case.
            var crosslinkModification = CrosslinkerModification.Modification == null
                ? new AminoAcidModificationDO("", 0) : new AminoAcidModificationDO(CrosslinkerModification.Modification);
            // The error callback sets the captured local failed before logging; warnings are only
            // logged. Argument order matters because the constructor takes many positional values
            // of similar types.
            var csmCreator = new CsmCreator(new PeptideForCsmDuplicateEliminationComparer(Ms2Tolerance.Value), crosslinkModification.Name,
                WorkflowID, crosslinkModification, EntityDataService, ProcessingServices, CrosslinkerEqualSequencesPenalty.Value,
                SequenceLengthAdjustmentLogBase.Value, FastaDatabase.Values.ToArray(), fastaDbFiles, ProcessingNodeInfo,
                ScoringFunctionFactory.GetScoringFunctionForString(ScoringFunction.Value), true,
                s => { failed = true; SendAndLogErrorMessage(s); }, SendAndLogWarningMessage);
            // failed is checked once, right after construction, so this abort covers only errors
            // reported while CsmCreator was being built.
            if (failed)
                throw new InvalidOperationException("Crosslink Modification not found! Aborting...");
            // Runs once, before any batch is processed and before any CSM is created.
            csmCreator.FetchAlreadyPersistedSpectra();

            InitialiseSearchEngineHelper.GetStartEndChargesSs(out var chargeStart, out var chargeEnd);
            // maxSpectra becomes the batch size below, and maxProteins goes to the engine; both
            // depend on the enzyme and the number of modifications.
            InitialiseSearchEngineHelper.GetProteinSpectraNumbers(enzyme, out var maxProteins, out var maxSpectra, modifications.Count);
            // One engine instance serves the alpha and beta searches of every batch.
            var engine = new MSAmandaEngine("", "", InitialiseSearchEngineHelper.GetRatio(UseCores.Value), maxProteins, fastaDbFiles,
                new InstrumentSetting(), enzyme, DecoySearch.Value, Ms1Tolerance.ToTolerance(), Ms2Tolerance.ToTolerance(), modifications,
                MissedCleavages.Value, TopNPeptides.Value, MaxNoModifs: MaxModifications.Value, MinimumPepLength: MinimumPeptideLength.Value,
                MaximumPepLength: MaximumPeptideLength.Value, ssChargeStatesStart: chargeStart, ssChargeStatesEnd: chargeEnd, IsCrosslinkSearch: true);

            // UniqueHits returns two entries, target first with flag false and decoy second with
            // flag true. Each is deduplicated by sequence and modifications and capped at
            // TopNPeptides.
            var duplicateComparer = new SequenceAndModificationsEqualityComparer();
            (PrecusorResults, bool)[] UniqueHits(SpectrumMatchesCollection results) => new[]
            {
                (CsmProcessingHelpers.RemoveDuplicateHits(results.resultsFirstSearchTarget, duplicateComparer, TopNPeptides.Value), false),
                (CsmProcessingHelpers.RemoveDuplicateHits(results.resultsFirstSearchDecoy, duplicateComparer, TopNPeptides.Value), true)
            };
            // Spectra are grouped by integer division of their position. With maxSpectra 1000 and
            // 2500 spectra, positions 0–999, 1000–1999 and 2000–2499 form three batches, the last
            // holding 500.
            foreach (var batch in _xlSpectra.Select((x, i) => new { x, i }).GroupBy(x => x.i / maxSpectra, x => x.x))
            {
                // A fresh creator per batch keeps its original spectra and ID mappings limited to
                // the current batch.
                var spectraCreator = new SearchSpectraCreator(Ms1Tolerance.ToTolerance());
                spectraCreator.CreateAlphaBetaForMultipleSpectra(batch);
                // Alpha and beta spectra are searched separately; both result sets are keyed by
                // the temporary spectrum ID that links an alpha spectrum to its beta partner.
                var alphaResults = engine.PerformSearch(spectraCreator.ToSearchAlphaSpectra);
                var betaResults = engine.PerformSearch(spectraCreator.ToSearchBetaSpectra);
                // ToDictionary throws on a repeated SpectrumId, so search spectrum IDs must be
                // unique within a batch.
                var alphaSpectra = spectraCreator.ToSearchAlphaSpectra.ToDictionary(s => s.SpectrumId);
                var betaSpectra = spectraCreator.ToSearchBetaSpectra.ToDictionary(s => s.SpectrumId);

                // Each mapping ties one original spectrum to the temporary IDs of the alpha/beta
                // spectra made from it, so CSMs are built and committed per original spectrum.
                foreach (var mapping in spectraCreator.SpectrumIdToTempIdMapping)
                {
                    csmCreator.OriginalSpectrum = spectraCreator.OriginalSpectra[mapping.Key];
                    // Reset to 0 for every original spectrum before its CSMs are built.
                    csmCreator.PrecursorMassOffset = 0;
                    csmCreator.ConnectMsnInfoItemsToDoublets();
                    // Only temporary IDs with results in both the alpha and the beta search can
                    // form a pair; an ID with hits on one side only is skipped.
                    foreach (var tempId in mapping.Value.Where(id => alphaResults.ContainsKey(id) && betaResults.ContainsKey(id)))
                    {
                        csmCreator.AlphaSpectrum = alphaSpectra[tempId];
                        csmCreator.BetaSpectrum = betaSpectra[tempId];
                        // Target/target, target/decoy, decoy/target and decoy/decoy pairs, in that order.
                        var betaHits = UniqueHits(betaResults[tempId]);
                        foreach (var (alphaHits, isAlphaDecoy) in UniqueHits(alphaResults[tempId]))
                            foreach (var (hits, isBetaDecoy) in betaHits)
                                csmCreator.CreateCsms(alphaHits, alphaHits.Keys.ToList(), isAlphaDecoy, hits, hits.Keys.ToList(), isBetaDecoy);
                    }
                    // Commit must come before Reset: data from one original spectrum is written
                    // before the creator is cleared for the next one.
                    csmCreator.CommitData();
                    csmCreator.Reset();
                }
            }

            // Read once, after every batch has been committed.
            var csmDos = csmCreator.CrosslinkSpectrumMatchDos;
            var edssHelper = new EntityDataStorageServiceHelper<CrosslinkSpectrumMatch>(EntityDataService, ProcessingNodeInfo, WorkflowID);
            // Keys are CSM IDs, so ToDictionary would throw if two CSMs shared an ID; the same key
            // set is used for all three properties.
            edssHelper.UpdatePropertyWithValues("Combined Score", csmDos.ToDictionary(x => x.CsmId, x => x.CombinedScore), "0.00", 90);
            // The decoy flags are stored as "D" for decoy and "T" for target, separately for alpha
            // and beta.
            edssHelper.UpdatePropertyWithValues("Alpha T/D", csmDos.ToDictionary(x => x.CsmId, x => x.AlphaDecoy ? "D" : "T"), "0", 91);
            edssHelper.UpdatePropertyWithValues("Beta T/D", csmDos.ToDictionary(x => x.CsmId, x => x.BetaDecoy ? "D" : "T"), "0", 92);
            SendAndLogMessage($"{csmDos.Count} CSMs created for {_xlSpectra.Count} cross-link spectra.");

            // CSMs are sent before the spectra, and the finished event lists only the CSM data
            // type.
            SendResults(csmDos);
            SendResults(_xlSpectra);
            FireProcessingFinishedEvent(new ResultsArguments(new[] { DataTypeNames.CrosslinkSpectrumMatches }));
            // The base implementation is called last, after results and the finished event have
            // been sent.
            base.OnAllParentNodesFinished();
        }
    }
}
