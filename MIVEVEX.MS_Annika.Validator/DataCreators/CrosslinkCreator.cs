/*
 * Builds crosslink entities from the top crosslink spectrum matches and collects per-crosslink
 * values for storage. CreateCrosslinks has CombineCsmsToCrosslinks group the CSMs under a key
 * chosen by the grouping mode, caching each CSM's protein connection strings by CSM ID along the
 * way. The highest-scoring CSM of each group then supplies the crosslink's sequences, positions,
 * proteins and score. CalculateFdr turns the collected score tuples into confidences and may drop
 * decoys. PersistCrosslinks writes the items, their connections and every per-ID dictionary, so it
 * should run after the other two; until CalculateFdr runs, the confidences it stores are empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MIVEVEX.MS_Annika.MS_Amanda.Utils;
using MIVEVEX.MS_Annika.Search.Data;
using MIVEVEX.MS_Annika.Utils;
using MIVEVEX.MS_Annika.Utils.EntityUtilities;
using MIVEVEX.MS_Annika.Utils.Logging;
using MIVEVEX.MS_Annika.Utils.Utils;
using MIVEVEX.MS_Annika.Validator.Data;
using Thermo.Magellan.BL.Data;
using Thermo.Magellan.BL.Processing.Interfaces;
using Thermo.Magellan.EntityDataFramework;
using Thermo.Magellan.Proteomics;
using Thermo.Magellan.Utilities;
using Thermo.PD.EntityDataFramework;

namespace MIVEVEX.MS_Annika.Validator.DataCreators
{
    public class CrosslinkCreator
    {
        /// <summary>
        /// Keyed by crosslink ID and holding semicolon-joined positions, these get an entry only
        /// when the top CSM has a cached connection string, and stay empty for a decoy side.
        /// </summary>
        private readonly Dictionary<int, string> _crosslinkPepAToPositionsInProtein;
        private readonly Dictionary<int, string> _crosslinkPepBToPositionsInProtein;
        /// <summary>
        /// The set uses the given comparer to decide which crosslink-protein pairs count as
        /// duplicates, so repeated pairs from AddAll are stored once.
        /// </summary>
        private readonly HashSet<Tuple<Crosslinks, TargetProtein>> _crosslinkProteinConnections;
        private readonly Dictionary<int, double> _crosslinkToTopScore;
        /// <summary>
        /// Filled in CombineCsmsToCrosslinks and read in CreateCrosslinkToProteinPositions, so
        /// grouping must run before crosslinks are built.
        /// </summary>
        private readonly Dictionary<int, CsmProteinConnectionStringDo> _csmProteinConnectionsStrings;
        private readonly IEntityDataService _eds;
        private readonly List<CalculateConfidenceTuple> _fdrCalcTuples;
        private readonly string _groupBy;
        private readonly Dictionary<int, bool> _isCrosslinkDecoy;

        private readonly Dictionary<int, string> _modificationsA;
        private readonly Dictionary<int, string> _modificationsB;
        private readonly Dictionary<int, int> _spectrumFileId;
        private readonly List<CrosslinkSpectrumMatchDo> _topCsmDos;
        private readonly int _workflowId;
        /// <summary>
        /// Starts empty and is replaced wholesale by CalculateFdr.
        /// </summary>
        private Dictionary<int, MatchConfidence> _confidences;
        private List<Tuple<CrosslinkSpectrumMatch, Crosslinks>> _csmCrosslinksConnections;

        public List<Crosslinks> Crosslinks { get; private set; }

        public CrosslinkCreator(List<CrosslinkSpectrumMatchDo> topCsmDos, IEntityDataService eds, int workflowId, string groupBy)
        {
            _topCsmDos = topCsmDos;
            _eds = eds;
            _workflowId = workflowId;
            _groupBy = groupBy;

            _crosslinkToTopScore = new Dictionary<int, double>();
            _confidences = new Dictionary<int, MatchConfidence>();
            _isCrosslinkDecoy = new Dictionary<int, bool>();
            _crosslinkPepAToPositionsInProtein = new Dictionary<int, string>();
            _crosslinkPepBToPositionsInProtein = new Dictionary<int, string>();
            _crosslinkProteinConnections = new HashSet<Tuple<Crosslinks, TargetProtein>>(new CrosslinksTargetProteinTupleComparer());
            _fdrCalcTuples = new List<CalculateConfidenceTuple>();

            _modificationsA = new Dictionary<int, string>();
            _modificationsB = new Dictionary<int, string>();
            _spectrumFileId = new Dictionary<int, int>();

            Crosslinks = new List<Crosslinks>();
            _csmProteinConnectionsStrings = new Dictionary<int, CsmProteinConnectionStringDo>();
        }

        public void CreateCrosslinks()
        {
            PDLogger.Log("starting combination of csms to crosslinks.", 1);
            var csmCrosslinksDict = CombineCsmsToCrosslinks();

            _csmCrosslinksConnections = new List<Tuple<CrosslinkSpectrumMatch, Crosslinks>>();
            foreach (var csms in csmCrosslinksDict.Values)
            {
                // Only the CSM with the largest CombinedScore shapes the crosslink; the others add
                // only to the PSM count, modifications and connections.
                var topCsm = csms.MaxElement(x => x.CombinedScore);
                var topCsmEntity = topCsm.CrosslinkSpectrumMatch;
                var crosslinkId = _eds.NextId<Crosslinks>();
                // A decoy side gets position -1, which CalculateFdr later uses to drop decoys.
                // Accessions start empty and LinkType starts as INTRA;
                // CreateCrosslinkToProteinPositions may overwrite both.
                var crosslink = new Crosslinks
                {
                    ID = crosslinkId,
                    WorkflowId = _workflowId,
                    SequenceA = CreateSequenceWithPosition(topCsmEntity.SequenceA, topCsmEntity.CrosslinkerPositionA),
                    SequenceB = CreateSequenceWithPosition(topCsmEntity.SequenceB, topCsmEntity.CrosslinkerPositionB),
                    Crosslinker = topCsmEntity.Crosslinker,
                    NumberPsms = csms.Count,
                    PositionA = topCsm.AlphaDecoy ? -1 : topCsmEntity.CrosslinkerPositionA,
                    PositionB = topCsm.BetaDecoy ? -1 : topCsmEntity.CrosslinkerPositionB,
                    AccessionA = "",
                    AccessionB = "",
                    ProteinDescriptionA = "",
                    ProteinDescriptionB = "",
                    LinkType = CrosslinkType.INTRA
                };

                // A crosslink counts as a decoy when either of its peptides is a decoy.
                var isDecoy = topCsm.AlphaDecoy || topCsm.BetaDecoy;

                // Dictionary.Add throws on a repeated key, so each crosslink ID must be new, which
                // NextId provides.
                _isCrosslinkDecoy.Add(crosslinkId, isDecoy);
                _crosslinkToTopScore.Add(crosslinkId, topCsm.CombinedScore);
                CreateCrosslinkToProteinPositions(topCsm, crosslink);

                Crosslinks.Add(crosslink);
                foreach (var csmDo in csms)
                {
                    _csmCrosslinksConnections.Add(new Tuple<CrosslinkSpectrumMatch, Crosslinks>(csmDo.CrosslinkSpectrumMatch, crosslink));
                }

                // Modifications are merged over all CSMs in the group, not just the top one.
                _modificationsA.Add(crosslinkId, ModificationStringCalculator.CreateModificationsForMultiplePeptides(csms.Select(x => x.PeptideAlpha)));
                _modificationsB.Add(crosslinkId, ModificationStringCalculator.CreateModificationsForMultiplePeptides(csms.Select(x => x.PeptideBeta)));
                _spectrumFileId.Add(crosslinkId, topCsmEntity.SpectrumFileId);

                // FDR works on one tuple per crosslink, scored by the top CSM.
                _fdrCalcTuples.Add(CalculateConfidenceTuple.Create(topCsm.CombinedScore, crosslinkId, isDecoy));
            }

            PDLogger.Log($"finished creating crosslinks, created {Crosslinks.Count} crosslinks total.", 1);
        }

        /// <summary>
        /// Marks the crosslinked residue with brackets, taking position as 1-based. For example,
        /// "PEPKTIDE" with position 4 becomes "PEPK]TIDE" and then "PEP[K]TIDE". Position 0
        /// prefixes "[*]", and a negative position gives an empty string.
        /// </summary>
        private string CreateSequenceWithPosition(string sequence, int position)
        {
            if (position < 0)
            {
                return "";
            }
            if (position == 0)
            {
                return "[*]" + sequence;
            }
            // The "]" goes in first so that the "[" index, which is lower, is not shifted.
            return sequence.Insert(position, "]").Insert(position - 1, "[");
        }

        public void PersistCrosslinks(ProcessingServices ps, ProcessingNodeInfo nodeInfo)
        {
            // The crosslinks are inserted before any connection refers to them.
            _eds.InsertItems(Crosslinks);
            _eds.ConnectItems(_csmCrosslinksConnections);
            var helper = new EntityDataStorageServiceHelper<Crosslinks>(ps.EntityDataStorageService, nodeInfo, _workflowId);
            _eds.ConnectItems(_crosslinkProteinConnections);

            // Each call writes one per-ID dictionary as a named property of the crosslink table.
            // FileID is stored hidden.
            helper.UpdatePropertyWithValues("Best CSM Score", _crosslinkToTopScore, "0.00", 80, GridVisibility.Detail);
            helper.UpdatePropertyWithValues("In protein A", _crosslinkPepAToPositionsInProtein, "0", 122, GridVisibility.Detail);
            helper.UpdatePropertyWithValues("In protein B", _crosslinkPepBToPositionsInProtein, "0", 152, GridVisibility.Detail);
            helper.UpdatePropertyWithValues("Decoy", _isCrosslinkDecoy, "0", 159, GridVisibility.Detail);
            helper.UpdatePropertyWithValues("Modifications A", _modificationsA, "0", 121, GridVisibility.Detail);
            helper.UpdatePropertyWithValues("Modifications B", _modificationsB, "0", 151, GridVisibility.Detail);
            helper.UpdatePropertyWithValues("FileID", _spectrumFileId, "0", Int32.MaxValue, GridVisibility.Hidden);
            helper.CreateAndUpdateNonPdConfidenceField(_confidences, "Confidence");
        }

        private void CreateCrosslinkToProteinPositions(CrosslinkSpectrumMatchDo csmDo, Crosslinks crosslink)
        {
            // Without a cached string, no position entries are added, accessions stay empty,
            // LinkType stays INTRA and ParentProteinCount is not set.
            if (!_csmProteinConnectionsStrings.TryGetValue(csmDo.CsmId, out var csmConnectionStringDo))
            {
                return;
            }
            _crosslinkPepAToPositionsInProtein.Add(crosslink.ID, "");
            _crosslinkPepBToPositionsInProtein.Add(crosslink.ID, "");
            var alphaProteins = csmDo.ProteinReferences.GetAccessions(true, false).ToList();
            var betaProteins = csmDo.ProteinReferences.GetAccessions(false, false).ToList();
            // Protein links, accessions, descriptions and positions are filled only for non-decoy
            // sides; a decoy side keeps its empty defaults.
            if (!csmDo.AlphaDecoy)
            {
                _crosslinkProteinConnections.AddAll(csmDo.ProteinReferences.AlphaTargets.Select(x => Tuple.Create(crosslink, x.Protein)));
                crosslink.AccessionA = csmConnectionStringDo.AlphaTargetAccessions;
                crosslink.ProteinDescriptionA = csmConnectionStringDo.AlphaTargetDescriptions;
                _crosslinkPepAToPositionsInProtein[crosslink.ID] = string.Join(";", csmConnectionStringDo.AlphaTargetPositions);
            }

            if (!csmDo.BetaDecoy)
            {
                _crosslinkProteinConnections.AddAll(csmDo.ProteinReferences.BetaTargets.Select(x => Tuple.Create(crosslink, x.Protein)));
                crosslink.AccessionB = csmConnectionStringDo.BetaTargetAccessions;
                crosslink.ProteinDescriptionB = csmConnectionStringDo.BetaTargetDescriptions;
                _crosslinkPepBToPositionsInProtein[crosslink.ID] = string.Join(";", csmConnectionStringDo.BetaTargetPositions);
            }

            // The link is INTER when the two accession lists share nothing, which includes either
            // list being empty. Alpha {P1,P2} with beta {P2,P3} shares P2 and stays INTRA.
            if (alphaProteins.Intersect(betaProteins).Any() == false)
            {
                crosslink.LinkType = CrosslinkType.INTER;
            }
            // This counts distinct accessions over both sides, so the example above gives 3.
            crosslink.ParentProteinCount = alphaProteins.Union(betaProteins).Distinct().Count();
        }

        internal void CalculateFdr(double highConfidence, double mediumConfidence, bool keepInOutput, Action<string> sendAndLogMessage)
        {
            var fdrCalculator = new FalseDiscoveryRateCalculator(highConfidence, mediumConfidence, sendAndLogMessage);
            // The confidences are keyed by the crosslink IDs passed in the tuples.
            _confidences = fdrCalculator.CalculateConfidences(_fdrCalcTuples);
            if (!keepInOutput)
            {
                // This keeps only crosslinks with both positions at 0 or above, which drops any
                // crosslink with a decoy side. The per-ID dictionaries and the connections are not
                // filtered here.
                Crosslinks = Crosslinks.Where(x => x.PositionA >= 0 && x.PositionB >= 0).ToList();
            }
        }

        /// <summary>
        /// Returns groups keyed by a string that depends on _groupBy. Each CSM joins exactly one
        /// group, in input order.
        /// </summary>
        private Dictionary<string, List<CrosslinkSpectrumMatchDo>> CombineCsmsToCrosslinks()
        {
            PDLogger.Log($"combining {_topCsmDos.Count} CSMs to crosslinks", 2);
            var i = 0;
            var combinedCsms = new Dictionary<string, List<CrosslinkSpectrumMatchDo>>();
            foreach (var csmDo in _topCsmDos)
            {
                // Logs before incrementing, so the messages report 0, 100, 200 and so on.
                if (i % 100 == 0)
                {
                    PDLogger.Log($"processed {i} csms.", 2);
                }

                i++;
                var csmPd = csmDo.CrosslinkSpectrumMatch;
                var csmConnectionStringDo = new CsmProteinConnectionStringDo(csmDo);
                // Add throws if two CSMs share a CsmId.
                _csmProteinConnectionsStrings.Add(csmDo.CsmId, csmConnectionStringDo);
                // The default key is the CSM's own ID, so each CSM becomes its own crosslink
                // unless _groupBy exactly matches one of the two case-sensitive values below.
                var pepKeyValue = $"{csmPd.ID}";
                if (_groupBy.Equals("peptide sequences"))
                {
                    // CSMs with the same sequences and linker positions merge, for example under
                    // the key "PEPKTIDE;LINKERK;4;6".
                    pepKeyValue = $"{csmPd.SequenceA};{csmPd.SequenceB};{csmPd.CrosslinkerPositionA};{csmPd.CrosslinkerPositionB}";
                }
                else if (_groupBy.Equals("site in protein"))
                {
                    pepKeyValue = csmConnectionStringDo.GetProteinAndLocationKeyString();
                }
                // The list is created on first sight of a key so that later CSMs with the same key
                // append to it.
                if (!combinedCsms.ContainsKey(pepKeyValue))
                {
                    combinedCsms[pepKeyValue] = new List<CrosslinkSpectrumMatchDo>();
                }

                combinedCsms[pepKeyValue].Add(csmDo);
            }

            PDLogger.Log($"finished combining csms.", 2);
            return combinedCsms;
        }
    }
}
