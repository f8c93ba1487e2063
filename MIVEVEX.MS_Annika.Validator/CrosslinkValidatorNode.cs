/*
 * Validates cross-link spectrum matches (CSMs) sent by a parent search node and writes the results
 * back to the entity store. The two OnResultsSent sinks collect CSM data objects and cross-link
 * spectra into lists. OnAllParentNodesFinished then runs the pipeline once: it filters by peptide
 * score, groups CSMs by scan and raw file and picks the best of each group, computes delta Cn,
 * collects CSM confidences from FDR runs, builds and scores cross-links, trims CSMs and PSMs,
 * writes confidences and protein coverage, and persists per-file and total summaries.
 * PrepareCsmDos must run first, because the delta score, FDR and cleanup steps all read the groups
 * and top list it builds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MIVEVEX.MS_Annika.Search;
using MIVEVEX.MS_Annika.Search.Data;
using MIVEVEX.MS_Annika.Utils.Data;
using MIVEVEX.MS_Annika.Utils.Logging;
using MIVEVEX.MS_Annika.Validator.DataCreators;
using MIVEVEX.MS_Annika.Utils;
using MIVEVEX.MS_Annika.Utils.ReportEntities;
using MIVEVEX.MS_Annika.Validator.Data;
using Thermo.Magellan;
using Thermo.Magellan.BL.Data;
using Thermo.Magellan.BL.Processing;
using Thermo.Magellan.BL.Processing.Interfaces;
using Thermo.Magellan.BL.Reporting.Interfaces.Data;
using Thermo.Magellan.EntityDataFramework;
using Thermo.Magellan.Proteomics;
using Thermo.Magellan.Utilities;
using Thermo.PD.EntityDataFramework;

namespace MIVEVEX.MS_Annika.Validator
{
    [ProcessingNode("11D2F29A-C6EE-4BE2-86FA-7BA7613F8999", Category = "Crosslinking", DisplayName = "MS Annika Validator", Description = "Validates and persists CSMs", MainVersion = 0, MinorVersion = 1)]
    [LegalInformation(LegalNotice = "(C) Jane Doe, John Roe, Alex Poe and Sam Loe,\r\n" +
                                    "  Sample College\r\n" +
                                    "  Sample Lab")]
    [ProcessingNodeAppearance(ImageSmallSource = "annika_logo_pd_16.png", ImageLargeSource = "annika_logo_pd_32.png")]
    [ProcessingNodeConstraints(UsageConstraint = UsageConstraint.None)]
    [ConnectionPointDataContract("IncomingIdentifications", "CrossLinkSpectrumMatches")]
    [ConnectionPoint("Outgoing PSMs", ConnectionDirection = ConnectionDirection.Out, ConnectionMultiplicity = ConnectionMultiplicity.Single, ConnectionDisplayName = "PSM Validation")]
    [ConnectionPointDataContract("Outgoing PSMs", "http://thermo.magellan.com/owl/DataTypes/Psms", DataTypeAttributes = new string[] { "http://thermo.magellan.com/owl/DataTypes/Validated" })]
    [ConnectionPoint("Outgoing CSMs", ConnectionDirection = ConnectionDirection.Out, ConnectionMultiplicity = ConnectionMultiplicity.Single, ConnectionDisplayName = "CSM Validation")]
    [ConnectionPointDataContract("Outgoing CSMs", "Thermo.PD.EntityDataFramework.CrosslinkSpectrumMatch", DataTypeAttributes = new string[] { "http://thermo.magellan.com/owl/DataTypes/ScoredWithNativeScore", "http://thermo.magellan.com/owl/DataTypes/WithDecoys" })]
    [ConnectionPoint("Outgoing Cross-links", ConnectionDirection = ConnectionDirection.Out, ConnectionMultiplicity = ConnectionMultiplicity.Single, ConnectionDisplayName = "Outgoing Cross-links")]
    [ConnectionPointDataContract("Outgoing Cross-links", "Thermo.PD.EntityDataFramework.Crosslinks", DataTypeAttributes = new string[] { "http://thermo.magellan.com/owl/DataTypes/ScoredWithNativeScore", "http://thermo.magellan.com/owl/DataTypes/WithDecoys" })]
    public class CrosslinkValidatorNode : ProcessingNode<List<CrosslinkSpectrumMatch>, List<TargetPeptideSpectrumMatch>>,
        IResultsSink<List<CrosslinkSpectrumMatchDo>>,
        IResultsSink<CrosslinkSpectrumCollection>
    {
        #region Fields

        // Compile-time constants so the selection attribute below can list them; the chosen string
        // is passed unchanged to CrosslinkCreator.
        private const string GroupByParamValueSite = "site in protein";
        private const string GroupByParamValueSequences = "peptide sequences";

        // Every CSM data object received from parents, appended on each send; it keeps
        // filtered-out CSMs too, so decoy removal and the summary's NumFoundCsms see the full set.
        private readonly List<CrosslinkSpectrumMatchDo> _csmDos = new List<CrosslinkSpectrumMatchDo>();
        // Received cross-link spectra; read only by the summary step for spectrum and doublet
        // counts.
        private readonly List<CrosslinkSpectrumDo> _xlSpectra = new List<CrosslinkSpectrumDo>();
        // Pairs of CSM id and confidence, appended by each FDR run; each id must appear at most
        // once, because the lists are turned into dictionaries with ToDictionary, which throws on
        // duplicate keys.
        private readonly List<Tuple<int, MatchConfidence>> _csmConfidences = new List<Tuple<int, MatchConfidence>>(); 

        // Key is (FirstScan, RawFileId); after PrepareCsmDos each list is sorted so its
        // best-scoring CSM sits at index 0.
        private Dictionary<Tuple<int, int>, List<CrosslinkSpectrumMatchDo>> _scanAndFileIdToCsmDos;
        // The first element of every scan/file group; this is the only set that gets CSM-level FDR
        // and feeds crosslink creation.
        private List<CrosslinkSpectrumMatchDo> _topCsmDos;

        // Built in OnAllParentNodesFinished from the high and medium cutoffs, and shared by the
        // joint, link-type and alpha/beta FDR paths.
        private FalseDiscoveryRateCalculator _csmLevelFdrCalculator;

        [DoubleParameter(Category = "1. CSM-level FDR calculation",
            DisplayName = "Medium confidence FDR cutoff",
            Description = "The Medium Confidence CSM level FDR cutoff",
            ValueRequired = true,
            DefaultValue = "0.05",
            MinimumValue = "0.0",
            MaximumValue = "1.0",
            Position = 1,
            IsHidden = false, IsAdvanced = false)]
        public DoubleParameter MediumCsmLevelFdr;

        [DoubleParameter(Category = "1. CSM-level FDR calculation",
            DisplayName = "High confidence FDR cutoff",
            Description = "The high confidence CSM level FDR cutoff",
            ValueRequired = true,
            DefaultValue = "0.01",
            MinimumValue = "0.0",
            MaximumValue = "1.0",
            Position = 2,
            IsHidden = false, IsAdvanced = false)]
        public DoubleParameter HighCsmLevelFdr;

        [BooleanParameter(Category = "1. CSM-level FDR calculation",
            DisplayName = "Include Decoy CSMs",
            Description = "Should CSMs marked as decoys be reported in the output?",
            ValueRequired = true,
            DefaultValue = "true",
            Position = 3,
            IsHidden = false, IsAdvanced = true)]
        public BooleanParameter IncludeDecoyCsmsInOutput;

        // When true, CalculateFdrForCsmsSeparatedByLinkType runs one FDR calculation per link type
        // instead of one over all top CSMs.
        [BooleanParameter(Category = "1. CSM-level FDR calculation",
            DisplayName = "Separate Intra/Inter-link FDR",
            Description = "Separate FDR calculation for inter- and intra-links",
            ValueRequired = true,
            DefaultValue = "false",
            Position = 4,
            IsHidden = false,
            IsAdvanced = true)]
        public BooleanParameter SeparateIntraInterLinkFdr;

        [DoubleParameter(Category = "2. Crosslink-level FDR Calculation",
            DisplayName = "Medium confidence FDR cutoff",
            Description = "The Medium Confidence crosslink level FDR cutoff  (often 5% -> use 0.05)",
            ValueRequired = true,
            DefaultValue = "0.05",
            MinimumValue = "0.0",
            MaximumValue = "1.0",
            Position = 1,
            IsHidden = false, IsAdvanced = false)]
        public DoubleParameter MediumCrosslinkLevelFdr;

        [DoubleParameter(Category = "2. Crosslink-level FDR Calculation",
            DisplayName = "High confidence FDR cutoff",
            Description = "The high confidence crosslink level FDR cutoff  (often 1% -> use 0.01)",
            ValueRequired = true,
            DefaultValue = "0.01",
            MinimumValue = "0.0",
            MaximumValue = "1.0",
            Position = 2,
            IsHidden = false, IsAdvanced = false)]
        public DoubleParameter HighCrosslinkLevelFdr;

        [BooleanParameter(Category = "2. Crosslink-level FDR Calculation",
            DisplayName = "Include Decoy Crosslinks",
            Description = "Should cross-links marked as decoys be reported in the output?",
            ValueRequired = true,
            DefaultValue = "true",
            Position = 3,
            IsHidden = false, IsAdvanced = true)]
        public BooleanParameter IncludeDecoyCrosslinksInOutput;

        // Passed to CrosslinkCreator as the grouping mode.
        [StringSelectionParameter(Category = "2. Crosslink-level FDR Calculation",
            SelectionValues = new[]
            {
                GroupByParamValueSite,
                GroupByParamValueSequences
            },
            DefaultValue = GroupByParamValueSite,
            Description = "How cross-links are created: \nIf grouped by site, a cross-link contains all CSMs that correspond to the same protein position (even if the peptide sequences are not the same).\nIn sequence grouping mode each pair of peptide sequences (and their positions in the protein) is used to determine the grouping. Peptides that are sub-sequences of each other will not be grouped in this mode.",
            DisplayName = "Group Crosslinks by",
            IsAdvanced = true,
            IsHidden = false,
            Position = 3,
            ValueRequired = true,
            IsMultiSelect = false)]
        public SelectionParameter<string> GroupByParameter;

        // During cleanup each sorted scan/file group keeps only its first N CSMs; with N = 1 a
        // group of three loses its second and third entries.
        [IntegerParameter(Category = "3. Additional Parameters",
            DisplayName = "Top N CSMs",
            Description = "The number of top CSMs that are displayed in the result.",
            ValueRequired = true,
            DefaultValue = "1",
            IsHidden = false,
            IsAdvanced = true,
            MinimumValue = "1")]
        public IntegerParameter TopNCsms;

        // Compared against the delta Cn of adjacent CSMs in CalculateAndPersistCsmDeltaScore; at
        // the default of 1 no pair is removed unless its delta reaches 1.
        [DoubleParameter(Category = "3. Additional Parameters",
            DisplayName = "DeltaCn Filter",
            Description = "The cutoff for the delta Cn filter. Elements under the threshold are retained. DeltaCn is calculated for each CSM (if multiple CSMs exist for one spectrum) as:\n1 - combinedScore(csm2) / combinedScore(csm1)\nwhere: \nthe CSMs are ordered descending by their combined score, csm1 is the csm with the higher score and csm2 is the next csm with the lower score of the two.",
            ValueRequired = true,
            DefaultValue = "1",
            IsHidden = false,
            IsAdvanced = true,
            MinimumValue = "0.0", 
            MaximumValue = "1.0")]
        public DoubleParameter DeltaCnFilter;

        // A CSM is dropped in PrepareCsmDos when either peptide score is below this value; a score
        // equal to the cutoff passes.
        [DoubleParameter(Category = "3. Additional Parameters",
            DisplayName = "Individual peptide score filter",
            Description = "The score both peptides have to surpass to accept the CSM.",
            DefaultValue = "0.0", 
            ValueRequired = true, 
            IsHidden = false, 
            IsAdvanced = true,
            MinimumValue = "0.0")]
        public DoubleParameter IndividualPeptideScoreFilterCutoff;

        // Hidden switch that sends each FDR run through
        // CalculateConfidencesForAlphaBetaSeparation.
        [BooleanParameter(Category = "3. Additional Parameters", 
            DisplayName = "Separate Alpha/Beta FDR", 
            Description = "Calculate FDR for Alpha and Beta peptides separately and a subsequent combined FDR on the remaining CSMs.", 
            ValueRequired = true, 
            DefaultValue = "False",
            Position = 3, 
            IsHidden = true, 
            IsAdvanced = true)]
        public BooleanParameter CalculateSeparateAlphaBeta;

        // Set at the end of a full run so later calls to OnAllParentNodesFinished return at once.
        private bool _validationFinished = false;
        #endregion Fields 

        #region Methods

        // Public Methods

        public override void OnNodeInitialized()
        {
            // Only the first parent is checked here, while PrepareCsmDos searches all parents by
            // display name.
            var parentNode = ParentNodes.FirstOrDefault();

            // A missing parent or one with another display name fails initialization with both a
            // logged error and an exception.
            if (parentNode == null || !parentNode.DisplayName.Equals("MS Annika Search"))
            {
                SendAndLogErrorMessage("The Validator can only be used after an MS Annika Search Node.");
                throw new ArgumentException("The Validator can only be used after an MS Annika Search Node.");
            }
            
            base.OnNodeInitialized();
        }

        // May be called several times; each batch is appended, not replaced.
        public void OnResultsSent(IProcessingNode sender, List<CrosslinkSpectrumMatchDo> result)
        {
            _csmDos.AddAll(result);
        }

        // Appends like the CSM sink; these spectra only feed summary counts.
        public void OnResultsSent(IProcessingNode sender, CrosslinkSpectrumCollection result)
        {
            _xlSpectra.AddAll(result);
        }

        public override void OnAllParentNodesFinished()
        {
            // block nodes that execute this one multiple times
            if (_validationFinished)
                return;
            
            // Logs the assembly version before any processing.
            SendAndLogMessage("((VERSION)):" + Utils.Utils.AssemblyInfoHelper.GetAssemblyVersion());

            // Routes PDLogger output to verbose node messages; this must come before the first
            // PDLogger.Log call below.
            PDLogger.SetLoggingMethod(s => SendAndLogVerboseMessage(s, true));

            PDLogger.Log("starting MS Annika Validator");

            // Builds the scan/file groups and the top list that every later step reads.
            if (!PrepareCsmDos())
            {
                base.OnAllParentNodesFinished();
                return;
            }

            PDLogger.Log("initialised validator node.");

            SendAndLogMessage($"CSMs for {_topCsmDos.Count} unique scan numbers retained after " +
                              $"initial alpha and beta score cutoff of {IndividualPeptideScoreFilterCutoff.Value}.");
            PDLogger.Log($"CSMs for {_topCsmDos.Count} unique scan numbers retained after " +
                         $"initial alpha and beta score cutoff of {IndividualPeptideScoreFilterCutoff.Value}.");

            // Created only after the top list exists, so that every FDR path below uses the same
            // cutoffs.
            _csmLevelFdrCalculator = new FalseDiscoveryRateCalculator(HighCsmLevelFdr.Value, MediumCsmLevelFdr.Value,
                s => SendAndLogMessage(s, verbose: true));

            // Runs on the sorted groups before FDR and removes CSMs from the store whose delta Cn
            // fails the filter.
            CalculateAndPersistCsmDeltaScore();

            if (SeparateIntraInterLinkFdr.Value)
            {
                SendAndLogMessage("Calculating CSM-level FDR for inter- and intra-links separately.");
                PDLogger.Log("Calculating CSM-level FDR for inter- and intra-links separately.");

                CalculateFdrForCsmsSeparatedByLinkType();
            }
            else
            {
                SendAndLogMessage("Calculating CSM-level FDR.");
                PDLogger.Log("Calculating CSM-level FDR.");

                // Joint path: one FDR calculation over all top CSMs.
                CalculateConfidencesForCsmDos(_topCsmDos);
            }


            // Cross-links are built only from the top CSM of each scan/file group.
            var crosslinkCreator = new CrosslinkCreator(_topCsmDos, EntityDataService, WorkflowID, GroupByParameter.Value);
            crosslinkCreator.CreateCrosslinks();

            PDLogger.Log("calculating crosslink level FDR.");
            crosslinkCreator.CalculateFdr(HighCrosslinkLevelFdr.Value, MediumCrosslinkLevelFdr.Value, IncludeDecoyCrosslinksInOutput.Value,
                s => SendAndLogMessage(s, verbose: true));

            // Cross-links must be persisted before the summary step, which reads them back from
            // the store.
            crosslinkCreator.PersistCrosslinks(ProcessingServices, ProcessingNodeInfo);

            PDLogger.Log("finished crosslink creation and validation.");

            // remove csms according to top N and decoy
            PDLogger.Log("starting cleanup...");
            // Lists are sorted best first, so Skip(TopNCsms) yields everything after the first N;
            // with N = 2 and scores 9, 7, 3, only the 3 is removed.
            var toRemove = _scanAndFileIdToCsmDos.Values
                .SelectMany(x => x.Skip(TopNCsms.Value).Select(y => y.CrosslinkSpectrumMatch)).ToList();

            EntityDataService.RemoveItems(toRemove);

            // Uses the full received list, so decoys that are not top CSMs are also removed; a CSM
            // counts as decoy if either peptide is.
            if (!IncludeDecoyCsmsInOutput.Value)
            {
                EntityDataService.RemoveItems(_csmDos
                    .Where(x => x.AlphaDecoy || x.BetaDecoy)
                    .Select(y => y.CrosslinkSpectrumMatch));
            }

            // Confidences are written after the removals above; CSM confidences must be set before
            // the summary counts, which read MatchConfidence from the store.
            FillCsmConfidenceField();
            // Reads CSM-to-PSM connections of the CSMs still stored, so it must run after all CSM
            // removals.
            FillPsmConfidenceField();
            // Coverage uses only the proteins connected to the CSMs that remain.
            CalculateAndPersistProteinSequenceCoverage();
            
            // summary
            PDLogger.Log("persisting per file summaries....");
            // Summaries are built last, so their counts reflect the final contents of the store.
            CreateAndPersistCrosslinkSummaryItems();

            base.OnAllParentNodesFinished();

            // Sends every CSM and target PSM read back from the store, not the in-memory lists.
            SendResults(EntityDataService.CreateEntityItemReader().ReadAll<CrosslinkSpectrumMatch>().ToList());
            SendResults(EntityDataService.CreateEntityItemReader().ReadAll<TargetPeptideSpectrumMatch>().ToList());

            // Set only after a complete run; the early return after PrepareCsmDos leaves it false.
            _validationFinished = true;

            PDLogger.Log("finished execution of MS Annika Validator");

            // Signals that CSM results are available to downstream nodes.
            FireProcessingFinishedEvent(new ResultsArguments(
                new[] { "Thermo.PD.EntityDataFramework.CrosslinkSpectrumMatch" }));
        }

        // Private Methods

        private void CalculateAndPersistProteinSequenceCoverage()
        {
            // update coverage
            var csmsWithProteins = EntityDataService.CreateEntityItemReader()
                .ReadAllFlat<CrosslinkSpectrumMatch, TargetProtein>();


            // Maps each accession to the first protein object seen for it and to every peptide
            // sequence from CSMs connected to it; both sequences of each CSM are added, duplicates
            // included.
            var coverageMap = new Dictionary<string, Tuple<TargetProtein, List<string>>>();

            foreach (var csmWithProteins in csmsWithProteins)
            {
                var (csm, proteins) = csmWithProteins;
                foreach (var targetProtein in proteins)
                {
                    // Only the first protein per accession is stored; later CSMs just add
                    // sequences to its list.
                    coverageMap.AddIfNotContainsKey(targetProtein.Accession,
                        Tuple.Create(targetProtein, new List<string>()));
                    coverageMap[targetProtein.Accession].Item2.Add(csm.SequenceA);
                    coverageMap[targetProtein.Accession].Item2.Add(csm.SequenceB);

                }
            }

            // Coverage comes from ProteinCoverageCalculator over the protein sequence and the
            // collected peptides, and is keyed by UniqueSequenceID because the store update uses
            // that key.
            var coverageBySequenceId = coverageMap.ToDictionary(x => x.Value.Item1.UniqueSequenceID,
                x => ProteinCoverageCalculator.Coverage(x.Value.Item1.Sequence, x.Value.Item2));

            var coverageProperty =
                EntityDataService.GetProperty<TargetProtein, double>(prot => prot.Coverage);

            // Writes coverage only for proteins linked to a remaining CSM; other proteins keep
            // their stored values.
            ProcessingServices.EntityDataStorageService.UpdateItems(coverageProperty, coverageBySequenceId);


            // create GridPropertyValues
            var helper = new MIVEVEX.MS_Annika.Utils.EntityUtilities.EntityDataStorageServiceHelper<TargetProtein>(ProcessingServices.EntityDataStorageService, ProcessingNodeInfo, WorkflowID);

            // Sequence length becomes an extra grid column, shown with format "0".
            var valueLenDict = coverageMap.ToDictionary(x => x.Value.Item1.UniqueSequenceID,
                x => x.Value.Item1.Sequence.Length);

            helper.UpdatePropertyWithValuesNoWorkflow("Sequence Length", valueLenDict, format: "0", maxValue: int.MaxValue,
                visibility: GridVisibility.TreeTable);
        }

        private void FillPsmConfidenceField()
        {
            // CSM id to confidence; only CSMs that went through FDR have an entry.
            var confidenceByCsmId = _csmConfidences.ToDictionary(x => x.Item1, x => x.Item2);

            // Each entry pairs a CSM still in the store with its connected target PSMs.
            var spectrumMatchsAndListOfPsms = EntityDataService.CreateEntityItemReader()
                .ReadAllFlat<CrosslinkSpectrumMatch, TargetPeptideSpectrumMatch>().ToArray();

            var psmConfidences = new List<Tuple<int, MatchConfidence>>();

            foreach (var spectrumMatchsAndListOfPsm in spectrumMatchsAndListOfPsms)
            {
                var (csm, listOfPsms) = spectrumMatchsAndListOfPsm;

                // CSMs without a computed confidence give their PSMs no confidence, but those PSMs
                // are still kept by the set below.
                if (confidenceByCsmId.TryGetValue(csm.ID, out var conf))
                {
                    // Every connected PSM inherits its CSM's confidence, keyed by PeptideID.
                    psmConfidences.AddAll(listOfPsms.Select(x => Tuple.Create(((PeptideSpectrumMatch)x).PeptideID, conf)));
                }
            }

            // PSM ids connected to any remaining CSM, whether or not that CSM has a confidence.
            var keepPsmIds = new HashSet<int>(spectrumMatchsAndListOfPsms.SelectMany(x => x.Item2.Select(y => ((PeptideSpectrumMatch)y).PeptideID)));

            // Only PSMs whose identifying node name matches the search node are candidates; PSMs
            // from other nodes are never removed here.
            var psmsToRemove = EntityDataService.CreateEntityItemReader().ReadAll<TargetPeptideSpectrumMatch>().Where(x => x.IdentifyingNodeName.Equals("MS Annika"))
                .Where(x => !keepPsmIds.Contains(((PeptideSpectrumMatch)x).PeptideID));
            EntityDataService.RemoveItems(psmsToRemove);

            var prop = EntityDataService.GetProperty<TargetPeptideSpectrumMatch, MatchConfidence>(match => match.MatchConfidence);

            // Updates match confidence by PeptideID.
            ProcessingServices.EntityDataStorageService.UpdateItems(prop, WorkflowID, psmConfidences.ToDictionary(x => x.Item1, x => x.Item2));
        }

        private void CreateAndPersistCrosslinkSummaryItems()
        {
            // Spectra
            var perFileSpecs = _xlSpectra.GroupBy(x => x.Spectrum.RawFileId, x => x)
                .ToDictionary(x => x.Key, x => x.ToList());

            // CSM DOs
            var perFileCsmDos = _csmDos.GroupBy(x => x.CrosslinkSpectrumMatch.SpectrumFileId, x => x)
                .ToDictionary(x => x.Key, x => x.ToList());

            // CSMs
            var allCsms = EntityDataService.CreateEntityItemReader().ReadAll<CrosslinkSpectrumMatch>().ToList();
            // Stored CSMs per spectrum file, after all removals.
            var perFileCsms = allCsms
                .GroupBy(x => x.SpectrumFileId, x => x)
                .ToDictionary(x => x.Key, x => x.ToList());

            // Crosslinks
            var allXls = EntityDataService.CreateEntityItemReader().ReadAll<Crosslinks>().ToList();
            // Groups all cross-links by confidence across files; it feeds only the totals.
            var xlCountsByConfidence = allXls
                .GroupBy(x => x.AdditionalValues.GetValue("Confidence"),
                    x => x).ToDictionary(x => x.Key, x => x.Count());
            // Cross-links per file, using the file id held in their additional values.
            var perFileXl = allXls
                .GroupBy(x => Convert.ToInt32(x.AdditionalValues.GetValue("FileID")), x => x)
                .ToDictionary(x => x.Key, x => x.ToList());

            // Files that have both received spectra and received CSMs; a file also needs stored
            // CSMs and cross-links, which the loop checks.
            var sharedFileIds = perFileSpecs.Keys.Intersect(perFileCsmDos.Keys);

            var summaryItems = new List<CrosslinkSummaryItem>();
            var csmConnections = new List<Tuple<CrosslinkSpectrumMatch, CrosslinkSummaryItem>>();
            var xlConnections = new List<Tuple<Crosslinks, CrosslinkSummaryItem>>();



            // Total
            var linkTypeCounts = allCsms.GroupBy(x => x.LinkType, x => x)
                .ToDictionary(x => x.Key, x => x.Count());

            // Total row. NumFoundCsms counts every received CSM, NumTopCsms the CSMs still stored,
            // and NumMediumCsms counts medium or high; with 3 high and 2 medium, NumMediumCsms is
            // 5 and NumHighCsms is 3.
            var totalCsi = new CrosslinkSummaryItem(WorkflowID, EntityDataService.NextId<CrosslinkSummaryItem>())
            {
                FileName = "Total",
                FilePath = "",
                NumIdentifiedSpectra = _xlSpectra.Count,
                NumFoundDoublets = _xlSpectra.Select(x => x.Doublets.Count).Sum(),
                NumFoundCsms = _csmDos.Count,
                NumTopCsms = allCsms.Count,
                NumMediumCsms = allCsms.Count(x =>
                    x.MatchConfidence == MatchConfidence.High || x.MatchConfidence == MatchConfidence.Medium),
                NumHighCsms = allCsms.Count(x => x.MatchConfidence == MatchConfidence.High),
                NumFoundInterlinks = linkTypeCounts.TryGetValue(CrosslinkType.Interlink, out var numInter) ? numInter : 0,
                NumFoundIntralinks = linkTypeCounts.TryGetValue(CrosslinkType.Intralink, out var numIntra) ? numIntra : 0,

                NumFoundCrosslinks = allXls.Count,
                NumFoundMediumOrHighCrosslinks = (xlCountsByConfidence.TryGetValue(MatchConfidence.Medium, out var numMedXls) ? numMedXls : 0) +
                                                 (xlCountsByConfidence.TryGetValue(MatchConfidence.High, out var numHighXls) ? numHighXls : 0),
                NumFoundHighCrosslinks = xlCountsByConfidence.TryGetValue(MatchConfidence.High, out var numHighXls2) ? numHighXls2 : 0
            };

            // The total row is inserted even when no file passes the checks below.
            summaryItems.Add(totalCsi);


            foreach (var fileId in sharedFileIds)
            {
                // Files that fail any lookup get no summary row and no connections, including none
                // to the total row.
                if (!perFileSpecs.TryGetValue(fileId, out var specDos) ||
                    !perFileCsmDos.TryGetValue(fileId, out var csmDos) ||
                    !perFileCsms.TryGetValue(fileId, out var csms) ||
                    !perFileXl.TryGetValue(fileId, out var xlDos)
                    )
                    continue;

                // Per-file cross-link counts by confidence, the same way the totals are computed.
                var xlsConfidence = xlDos.GroupBy(x => x.AdditionalValues.GetValue("Confidence"), x => x).ToDictionary(x => x.Key, x => x.Count());
                var fileLinkTypeCounts = csms.GroupBy(x => x.LinkType, x => x).ToDictionary(x => x.Key, x => x.Count());

                // File name and path come from the first stored CSM; the list is non-empty because
                // its group exists.
                var csi = new CrosslinkSummaryItem(WorkflowID, EntityDataService.NextId<CrosslinkSummaryItem>())
                {
                    FileName = csms.First().SpectrumFileName,
                    FilePath = csms.First().SpectrumFilePath,
                    NumIdentifiedSpectra = specDos.Count,
                    NumFoundDoublets = specDos.Select(x => x.Doublets.Count).Sum(),
                    NumFoundCsms = csmDos.Count,
                    NumMediumCsms = csms.Count(x => x.MatchConfidence == MatchConfidence.High || x.MatchConfidence == MatchConfidence.Medium),
                    NumHighCsms = csms.Count(x => x.MatchConfidence == MatchConfidence.High),
                    NumTopCsms = csms.Count,
                    NumFoundInterlinks = fileLinkTypeCounts.TryGetValue(CrosslinkType.Interlink, out var numInter2) ? numInter2 : 0,
                    NumFoundIntralinks = fileLinkTypeCounts.TryGetValue(CrosslinkType.Intralink, out var numIntra2) ? numIntra2 : 0,
                    NumFoundCrosslinks = xlDos.Count,
                    NumFoundMediumOrHighCrosslinks = (xlsConfidence.TryGetValue(MatchConfidence.Medium, out var numMedXls2) ? numMedXls2 : 0) + 
                                                     (xlsConfidence.TryGetValue(MatchConfidence.High, out var numHighXls3) ? numHighXls3 : 0),
                    NumFoundHighCrosslinks = xlsConfidence.TryGetValue(MatchConfidence.High, out var numHighXls4) ? numHighXls4 : 0
                };

                summaryItems.Add(csi);

                // Each stored CSM of the file is linked to both its file row and the total row, so
                // the total row only links items from files that passed.
                csmConnections.AddAll(csms.Select(x => Tuple.Create(x, csi)));
                csmConnections.AddAll(csms.Select(x => Tuple.Create(x, totalCsi)));
                xlConnections.AddAll(xlDos.Select(x => Tuple.Create(x, csi)));
                xlConnections.AddAll(xlDos.Select(x => Tuple.Create(x, totalCsi)));
            }

            // Rows are inserted before the connections that refer to them.
            EntityDataService.InsertItems(summaryItems);

            EntityDataService.ConnectItems(csmConnections);
            EntityDataService.ConnectItems(xlConnections);
        }

        private void CalculateAndPersistCsmDeltaScore()
        {
            // Delta Cn keyed by CSM id, later written as a grid column.
            var values = new Dictionary<int, double>();
            var toRemove = new List<CrosslinkSpectrumMatch>();

            foreach (var csmDos in _scanAndFileIdToCsmDos.Values)
            {
                // Walks adjacent pairs of the best-first list, and each pair's delta goes to the
                // higher one. For scores 10, 8, 2 the pairs give 0.2 and 0.75; with filter 0.5 the
                // 10 keeps 0.2 and the 8 is removed.
                for (var i = 1; i < csmDos.Count; i++)
                {
                    var top = csmDos[i - 1];
                    var second = csmDos[i];

                    var deltaCn = 1 - (second.CombinedScore / top.CombinedScore);

                    if (deltaCn < DeltaCnFilter.Value)
                    {
                        values.Add(top.CsmId, deltaCn);
                    }
                    else
                    {
                        toRemove.Add(top.CrosslinkSpectrumMatch);
                    }
                }

                // A single CSM has no competitor and gets delta 0.
                if (csmDos.Count == 1)
                {
                    values.Add(csmDos.First().CsmId, 0.0);
                }
                else if (csmDos.Any())
                {
                    // The last CSM has no lower neighbour and so no value from the loop; with a
                    // filter below 1 it is removed, otherwise it gets 1.0. In the 10, 8, 2 example
                    // with filter 0.5 the 2 is removed.
                    var lastCsmDo = csmDos.Last();

                    if (DeltaCnFilter.Value < 1.0)
                    { 
                        toRemove.Add(lastCsmDo.CrosslinkSpectrumMatch);
                    }
                    else
                    {
                        values.Add(lastCsmDo.CsmId, 1.0);
                    }
                }
            }

            // Removals affect only the store; the groups and _topCsmDos still hold these entries.
            EntityDataService.RemoveItems(toRemove);

            var helper = new MIVEVEX.MS_Annika.Utils.EntityUtilities.EntityDataStorageServiceHelper<CrosslinkSpectrumMatch>(ProcessingServices.EntityDataStorageService, ProcessingNodeInfo, WorkflowID);

            // Written as the "Delta Cn" column with two decimals.
            helper.UpdatePropertyWithValues("Delta Cn", values, format: "0.00", maxValue: 1100,
                visibility: GridVisibility.TreeTable);
        }

        private void CalculateFdrForCsmsSeparatedByLinkType()
        {
            // separate
            var splitCsmDos = _topCsmDos.GroupBy(x => x.CrosslinkSpectrumMatch.LinkType, x => x)
                .ToDictionary(x => x.Key, x => x.ToList());

            // Each link type runs its own FDR calculation, appending its own confidences to the
            // shared list.
            if (splitCsmDos.TryGetValue(CrosslinkType.Interlink, out var interlinks))
            {
                CalculateConfidencesForCsmDos(interlinks);
            }
            else
            {
                SendAndLogMessage("No inter-links found.");
            }

            if (splitCsmDos.TryGetValue(CrosslinkType.Intralink, out var intralinks))
            {
                CalculateConfidencesForCsmDos(intralinks);

            }
            else
            {
                SendAndLogMessage("No intra-links found.");

            }
        }

        private void CalculateConfidencesForCsmDos(List<CrosslinkSpectrumMatchDo> csmDos)
        {
            // The choice between alpha/beta separation and a single combined-score run applies to
            // every call, including each link-type group.
            if (CalculateSeparateAlphaBeta.Value)
            {
                CalculateConfidencesForAlphaBetaSeparation(csmDos);
            }
            else
            {
                // One tuple per CSM built by FromCsmDo, scored together in a single FDR run.
                _csmConfidences.AddAll(_csmLevelFdrCalculator
                    .CalculateConfidencesList(csmDos.Select(CalculateConfidenceTuple.FromCsmDo).ToList()));
            }
        }

        private void CalculateConfidencesForAlphaBetaSeparation(List<CrosslinkSpectrumMatchDo> csmDos)
        {
            SendAndLogMessage($"Calculating separate Alpha/Beta FDR for {csmDos.Count} items.");

            // Alpha tuples use peptide A's score and decoy flag; beta tuples use B's. Both carry
            // the CSM id so the results can be paired.
            var aCalculateConfidenceTuples = csmDos.Select(x => CalculateConfidenceTuple.Create(x.PepAScore, x.CsmId, x.AlphaDecoy)).ToList();

            var bCalculateConfidenceTuples = csmDos.Select(x => CalculateConfidenceTuple.Create(x.PepBScore, x.CsmId, x.BetaDecoy)).ToList();

            var alphaConfidences = _csmLevelFdrCalculator.CalculateConfidences(aCalculateConfidenceTuples);

            var betaConfidences = _csmLevelFdrCalculator.CalculateConfidences(bCalculateConfidenceTuples);

            // A count mismatch is only logged; processing continues with the combine step.
            if (alphaConfidences.Count != betaConfidences.Count)
            {
                SendAndLogErrorMessage("Different number of alpha and beta confidences.");
            }

            var combinedConfidences = CalculateConfidenceTuple.CombineAlphaBetaConfidences(alphaConfidences, betaConfidences);

            // use min alpha/beta confidence to calculate csmLevelFDR on the remainder
            // e.g. CSMs with two low confidence ids should be removed before
            var csmDoMap = csmDos.ToDictionary(x => x.CsmId, x => x);
            // Splits CSMs by whether the combined alpha/beta confidence is above Low, compared by
            // enum integer value; the lookup maps each back to its data object.
            var csmDosByAboveLow = combinedConfidences.ToLookup(x => (int)x.Item2 > (int)MatchConfidence.Low, x => csmDoMap[x.Item1]);

            // Only the CSMs above Low get a second, combined FDR run.
            var aboveLowTuples = csmDosByAboveLow[true].Select(CalculateConfidenceTuple.FromCsmDo).ToList();

            var toRemove = csmDosByAboveLow[false];

            SendAndLogMessage($"separate alpha/beta FDR resulted in {csmDos.Count - aboveLowTuples.Count} CSMs" +
                              $" with low or unknown confidence. calculating FDR on the remaining {aboveLowTuples.Count} CSMs.");

            // CSMs at or below Low are recorded as Low without a further FDR run.
            _csmConfidences.AddAll(toRemove.Select(x => Tuple.Create(x.CsmId, MatchConfidence.Low)));
            _csmConfidences.AddAll(_csmLevelFdrCalculator.CalculateConfidencesList(aboveLowTuples));
        }
        
        private void FillCsmConfidenceField()
        {
            // Nothing is written when no FDR run produced confidences.
            if (_csmConfidences == null || !_csmConfidences.Any()) return;

            var prop = EntityDataService.GetProperty<CrosslinkSpectrumMatch, MatchConfidence>(match => match.MatchConfidence);

            // Updates the match confidence of CSMs by CSM id.
            ProcessingServices.EntityDataStorageService.UpdateItems(prop, WorkflowID, _csmConfidences.ToDictionary(x => x.Item1, x => x.Item2));

        }
        
        private bool PrepareCsmDos()
        {
            // Unlike OnNodeInitialized, this searches every parent for the expected display name.
            var parentNode = ParentNodes
                .FirstOrDefault(x => x.DisplayName == "MS Annika Search");

            if (parentNode == null || !parentNode.DisplayName.Equals("MS Annika Search"))
            {
                SendAndLogErrorMessage("The Validator can only be used after an MS Annika Search.");
                throw new ArgumentException("The Validator can only be used after an MS Annika Search.");
            }

            _scanAndFileIdToCsmDos = new Dictionary<Tuple<int, int>, List<CrosslinkSpectrumMatchDo>>();
            var individualPeptideScoreFilter = IndividualPeptideScoreFilterCutoff.Value;
            var toRemove = new List<CrosslinkSpectrumMatch>();

            foreach (var csmDo in _csmDos)
            {
                // Both peptides must reach the cutoff; with cutoff 5, scores of 6 and 4.9 remove
                // the CSM.
                if (csmDo.PepAScore < individualPeptideScoreFilter || 
                    csmDo.PepBScore < individualPeptideScoreFilter)
                {
                    toRemove.Add(csmDo.CrosslinkSpectrumMatch);
                }
                else
                {
                    // CSMs sharing the same first scan and raw file compete for the same spectrum.
                    var key = Tuple.Create(csmDo.CrosslinkSpectrumMatch.FirstScan, csmDo.CrosslinkSpectrumMatch.RawFileId);

                    // A list is created only when a CSM is added to it, so no group is ever empty.
                    _scanAndFileIdToCsmDos.AddIfNotContainsKey(key, new List<CrosslinkSpectrumMatchDo>());
                    _scanAndFileIdToCsmDos[key].Add(csmDo);
                }
            }

            // Filtered CSMs are removed from the store and never enter a group.
            EntityDataService.RemoveItems(toRemove);

            _topCsmDos = new List<CrosslinkSpectrumMatchDo>(_scanAndFileIdToCsmDos.Count);

            // Sorts each group best first, which the delta Cn pairing, top-N cleanup and First()
            // below all rely on.
            var csmCompare = new CsmDoDescendingComparer(1e-09);

            foreach (var csmDoGroup in _scanAndFileIdToCsmDos.Values)
            {
                csmDoGroup.Sort(csmCompare);
                // The first element after sorting is the group's top CSM.
                _topCsmDos.Add(csmDoGroup.First());
            }
            // Control reaches here only with groups and top list built; a missing parent throws
            // above instead.
            return true;
        }

        #endregion Methods 
    }
}
