/*
 * Turns pairs of scored alpha and beta peptide candidates for one precursor spectrum into
 * crosslink-spectrum matches (CSMs) and persists them with all their links. The constructor loads
 * the persisted modifications and the target and decoy proteins. FetchAlreadyPersistedSpectra must
 * then load the doublet items and MSn spectrum infos, because ConnectMsnInfoItemsToDoublets and
 * CreateCsms read those lookups. For each spectrum the caller sets OriginalSpectrum,
 * AlphaSpectrum, BetaSpectrum and PrecursorMassOffset and calls CreateCsms, which fills in-memory
 * lists of matches, modification, spectrum, doublet and protein connections plus one PSM per
 * target peptide. CommitData then writes them all, and Reset empties the per-spectrum lists, so
 * calling Reset before CommitData drops pending results.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Thermo.Magellan.BL.Data;
using Thermo.Magellan.BL.Data.Constants;
using Thermo.Magellan.BL.Data.Enums;
using Thermo.Magellan.BL.Processing.Interfaces;
using Thermo.Magellan.EntityDataFramework;
using Thermo.Magellan.Proteomics;
using Thermo.Magellan.Utilities;
using Thermo.PD.EntityDataFramework;
using MIVEVEX.MS_Annika.Search.Comparers;
using MIVEVEX.MS_Annika.Search.CrosslinkSeachUtils;
using MIVEVEX.MS_Annika.Search.Data;
using MIVEVEX.MS_Annika.Utils.ReportEntities;
using MIVEVEX.MS_Annika.MS_Amanda.Utils;
using MIVEVEX.MS_Annika.MS_Amanda.Core;
using MIVEVEX.MS_Annika.Utils.EntityUtilities;
using MIVEVEX.MS_Annika.Utils.Utils;
using Modification = Thermo.PD.EntityDataFramework.Modification;

namespace MIVEVEX.MS_Annika.Search.DataCreators {

    /// <summary>
    /// Each instance keeps mutable per-spectrum state in plain lists and dictionaries that
    /// CreateCsms, CommitData and Reset all touch, so one instance handles one spectrum at a time.
    /// </summary>
    internal class CsmCreator {

        #region Constants
        /// <summary>
        /// These tags are written as the second property value of every modification connection,
        /// and CreatePsmForCrosslinkSpectrumMatch filters connections by these exact strings, so
        /// changing one changes which PSM receives a modification.
        /// </summary>
        public const string PeptideA = "PeptideA";
        public const string PeptideB = "PeptideB";
        #endregion

        #region Private fields
        /// <summary>
        /// CSMs created for the current spectrum; CommitData inserts them before any of the
        /// connection lists that refer to them.
        /// </summary>
        private readonly List<CrosslinkSpectrumMatch> _crosslinkSpectrumMatches;
        private readonly PeptideForCsmDuplicateEliminationComparer _peptideForCsmDuplicateEliminationComparer;
        private readonly SequenceEqualityComparer _sequenceEqualityComparer;
        /// <summary>
        /// One connection list per CSM holding its crosslinker positions and its other
        /// modifications, each tagged with a position and PeptideA or PeptideB.
        /// </summary>
        private readonly List<EntityConnectionItemList<CrosslinkSpectrumMatch, Modification>> _csmToModifications;
        private readonly List<EntityConnectionItemList<TargetPeptideSpectrumMatch, Modification>> _psmsToModifications;
        private readonly List<EntityConnectionItemList<CrosslinkSpectrumMatch, MSnSpectrumInfo>> _csmToMsnInfo;
        private readonly Modification _crosslinkModificationPd;
        private readonly string _crosslinkerName;
        private readonly double _protonMass;
        /// <summary>
        /// Per-CSM-ID values for the extra grid columns (accessions, modification strings,
        /// uncharged masses); CommitData writes them as additional CSM properties and Reset clears
        /// them.
        /// </summary>
        private readonly Dictionary<int, string> _csmIdToAccessionA;
        private readonly Dictionary<int, string> _csmIdToAccessionB;
        private readonly Dictionary<int, string> _modificationsA;
        private readonly Dictionary<int, string> _modificationsB;
        private readonly System.Func<double, double, double> _scoringFunction;
        private readonly Dictionary<int, List<int>> _spectrumIdToCsmMapping;
        private readonly IEntityDataService _entityDataService;
        private readonly double _crosslinkerEqualSequencesPenalty;
        private readonly double _sequenceLengthAdjusmtentLogBase;
        /// <summary>
        /// Pending CSM-to-doublet and spectrum-info-to-doublet links, collected per spectrum and
        /// written by CommitData.
        /// </summary>
        private readonly List<System.Tuple<CrosslinkSpectrumMatch, ReportDoubletItem>> _csmDoubletConnections;
        private readonly List<System.Tuple<MSnSpectrumInfo, ReportDoubletItem>> _msnInfoToDoubletConnections;
        private readonly List<System.Tuple<CrosslinkSpectrumMatch, TargetProtein>> _csmTargetProteinConnections;
        /// <summary>
        /// Spectrum infos grouped by raw file ID, then looked up by spectrum ID; this is null until
        /// FetchAlreadyPersistedSpectra runs.
        /// </summary>
        private Dictionary<int, ILookup<int, MSnSpectrumInfo>> _mSnSpectrumInfoLookup;
        private readonly bool _useMonoisotopic;
        private readonly EntityDataStorageServiceHelper<CrosslinkSpectrumMatch> _edssHelper;
        private readonly CrosslinkSpectrumMatchReportProteinComparer<TargetProtein> _targetConnectionComparer;
        /// <summary>
        /// Doublet items keyed by (spectrum file ID, scan number); this is also null until
        /// FetchAlreadyPersistedSpectra runs.
        /// </summary>
        private ILookup<System.Tuple<int, int>, ReportDoubletItem> _reportDoubletItemsByFileAndScan;
        private Dictionary<int, Modification> _modificationsDict;
        private Dictionary<int, double> _csmIdToUnchargedMassA;
        private Dictionary<int, double> _csmIdToUnchargedMassB;
        private readonly System.Action<string> _sendAndLogWarningMessage;
        private readonly List<TargetPeptideSpectrumMatch> _alphaPsms;
        private readonly List<TargetPeptideSpectrumMatch> _betaPsms;
        private List<System.Tuple<TargetPeptideSpectrumMatch, TargetProtein>> _psmConnections;
        private List<System.Tuple<CrosslinkSpectrumMatch, TargetPeptideSpectrumMatch>> _csmsToPsmConnections;
        private FastaFile[] _fastaDbs;
        /// <summary>
        /// Maps a target FASTA full path to its decoy FASTA full path; only files that have a decoy
        /// appear.
        /// </summary>
        private Dictionary<string, string> _targetToDecoyFilenameMapping;
        #endregion
        #region Constructor
        public CsmCreator(PeptideForCsmDuplicateEliminationComparer peptideForCsmDuplicateEliminationComparer, string crosslinkerName,
            int workflowId, AminoAcidModificationDO crosslinkModification, IEntityDataService entityDataService, 
            ProcessingServices processingServices, double crosslinkerEqualSequencesPenalty, double sequenceLengthAdjusmtentLogBase,
            FastaFile[] fastaDatabases, List<FastaDBFile> fastaDbFiles, ProcessingNodeInfo nodeInfo, System.Func<double, double, double> scoringFunction,
            bool useMonoisotopic, System.Action<string> sendAndLogErrorMessage, System.Action<string> sendAndLogWarningMessage) {

            _alphaPsms = new List<TargetPeptideSpectrumMatch>();
            _betaPsms = new List<TargetPeptideSpectrumMatch>();
            _fastaDbs = fastaDatabases;
            _psmConnections = new List<System.Tuple<TargetPeptideSpectrumMatch, TargetProtein>>();
            _psmsToModifications = new List<EntityConnectionItemList<TargetPeptideSpectrumMatch, Modification>>();
            _csmsToPsmConnections = new List<System.Tuple<CrosslinkSpectrumMatch, TargetPeptideSpectrumMatch>>();
            _entityDataService = entityDataService;
            _peptideForCsmDuplicateEliminationComparer = peptideForCsmDuplicateEliminationComparer;
            _crosslinkerName = crosslinkerName;
            // Used to turn the uncharged precursor mass into the singly protonated
            // MonoisotopicMass of each CSM.
            _protonMass = ChemicalUtils.Chemicals["p"].MonoMass;
            _crosslinkerEqualSequencesPenalty = crosslinkerEqualSequencesPenalty;
            _sequenceLengthAdjusmtentLogBase = sequenceLengthAdjusmtentLogBase;
            _scoringFunction = scoringFunction;
            _targetConnectionComparer = new CrosslinkSpectrumMatchReportProteinComparer<TargetProtein>();

            _crosslinkSpectrumMatches = new List<CrosslinkSpectrumMatch>();
            CrosslinkSpectrumMatchDos = new List<CrosslinkSpectrumMatchDo>();
            _sequenceEqualityComparer = new SequenceEqualityComparer();
            _csmToModifications = new List<EntityConnectionItemList<CrosslinkSpectrumMatch, Modification>>();
            _csmToMsnInfo = new List<EntityConnectionItemList<CrosslinkSpectrumMatch, MSnSpectrumInfo>>();
            _modificationsA = new Dictionary<int, string>();
            _modificationsB = new Dictionary<int, string>();
            _csmIdToUnchargedMassA = new Dictionary<int, double>();
            _csmIdToUnchargedMassB = new Dictionary<int, double>();
            _csmTargetProteinConnections = new List<System.Tuple<CrosslinkSpectrumMatch, TargetProtein>>();
            _edssHelper = new EntityDataStorageServiceHelper<CrosslinkSpectrumMatch>(processingServices.EntityDataStorageService, nodeInfo, workflowId);
            _useMonoisotopic = useMonoisotopic;
            _sendAndLogWarningMessage = sendAndLogWarningMessage;
            _spectrumIdToCsmMapping = new Dictionary<int, List<int>>();
            _csmIdToAccessionA = new Dictionary<int, string>();
            _csmIdToAccessionB = new Dictionary<int, string>();
            _csmDoubletConnections = new List<System.Tuple<CrosslinkSpectrumMatch, ReportDoubletItem>>();
            _msnInfoToDoubletConnections = new List<System.Tuple<MSnSpectrumInfo, ReportDoubletItem>>();

            // Every persisted modification is read once; ToDictionary throws if two share a
            // ModificationID.
            var modifications = _entityDataService.CreateEntityItemReader().ReadAll<Modification>().ToList();
            _modificationsDict = modifications.ToDictionary(x => x.ModificationID, x => x);
            // The crosslinker is matched by name and by a delta monoisotopic mass within 1e-5 Da.
            // Among those matches only one with PositionType None is kept, and the first wins if
            // there are several.
            var crosslinkMods = modifications.Where(x => x.Name == crosslinkModification.Name && System.Math.Abs(x.DeltaMonoisotopicMass - crosslinkModification.DeltaMonoisotopicMass) < 1e-05).ToList();
            _crosslinkModificationPd = crosslinkMods.FirstOrDefault(x => x.PositionType == AminoAcidModificationPositionType.None);
            // A missing crosslinker entity is reported through the error callback rather than
            // thrown.
            if (_crosslinkModificationPd == null) {
                sendAndLogErrorMessage("Crosslink Modification not found! Aborting...");
            }
            // ToDictionary throws if two FASTA entries share the same target path.
            _targetToDecoyFilenameMapping = fastaDbFiles.Where(x => x.fastaDecoy != null).ToDictionary(x => x.fastaTarged.FullPath, x => x.fastaDecoy.FullPath);
            // Protein preparation runs here, so TargetCreator and DecoyCreator exist as soon as
            // the constructor returns; it needs _fastaDbs and _targetToDecoyFilenameMapping
            // assigned above.
            FetchAndPrepareProteinsFromDb(processingServices);
        }
        #endregion

        #region public methods

        // PERFORMANCE INTESIVE TASK
        // This is only executed once per workflow
        public void FetchAndPrepareProteinsFromDb(ProcessingServices processingServices) {
            // Builds, per FASTA file, maps from protein ID to the persisted TargetProtein and
            // DecoyProtein and hands them to the two connection creators. Proteins are keyed by
            // UniqueSequenceID, and ToDictionary throws on duplicates.
            var dbTargetProteins = _entityDataService.CreateEntityItemReader().ReadAll<TargetProtein>().ToList();
            var targetsDict = dbTargetProteins.ToDictionary(x => x.UniqueSequenceID, x => x);
            var dbDecoyProteins = _entityDataService.CreateEntityItemReader().ReadAll<DecoyProtein>().ToList();
            var decoysDict = dbDecoyProteins.ToDictionary(x => x.UniqueSequenceID, x => x);
            // Targets and decoys are paired purely by read order, the n-th target with the n-th
            // decoy. Zip stops at the shorter list, and the pairing is only right if both reads
            // return matching orders.
            var dictForTargetAndDecoys = dbTargetProteins.Zip(dbDecoyProteins, (t, d) => new { t, d }).ToDictionary(x => x.t, x => x.d);
            var targetToDecoyHashCodeMapping = dictForTargetAndDecoys.ToDictionary(x => x.Key.UniqueSequenceID, x => x.Value.UniqueSequenceID);
            var targetIdsDict = new Dictionary<string, Dictionary<int, TargetProtein>>();
            var decoyIdsDict = new Dictionary<string, Dictionary<int, DecoyProtein>>();
            foreach (var fasta in _fastaDbs) {
                var proteinIdWithHashcode = processingServices.FastaFileService.ReadAllProteinIdsWithSequenceHashCode(fasta).ToList();
                // The FASTA service yields pairs of protein ID and sequence hash code. The hash
                // code is looked up as a target UniqueSequenceID, and a hash code with no
                // persisted target throws KeyNotFoundException.
                var proteinIds = proteinIdWithHashcode.ToDictionary(x => x.Key, x => targetsDict[x.Value]);
                targetIdsDict.Add(fasta.FullPhysicalFileName, proteinIds);
                // The decoy map reuses the target protein IDs but resolves each hash code through
                // the target-to-decoy pairing: protein P with hash h maps to the decoy paired with
                // the target whose ID is h.
                var decoyIds = proteinIdWithHashcode.ToDictionary(x => x.Key, x => decoysDict[targetToDecoyHashCodeMapping[x.Value]]);
                // Stored under the decoy file path, so every FASTA here needs an entry in
                // _targetToDecoyFilenameMapping keyed by the same path string, or the indexer
                // throws.
                decoyIdsDict.Add(_targetToDecoyFilenameMapping[fasta.FullPhysicalFileName], decoyIds);
            }
            // The CsmCreator fetches and prepares the DB information for the creation of CSMs since this is the 
            // only task scored and run in parrallel which profits from this data.
            TargetCreator = new CsmProteinConnectionCreator<TargetProtein>(targetIdsDict, _edssHelper);
            DecoyCreator = new CsmProteinConnectionCreator<DecoyProtein>(decoyIdsDict, _edssHelper);
        }

        // PERFORMANCE INTESIVE TASK
        // This is only executed once per workflow
        public void FetchAlreadyPersistedSpectra() {
            // Loads every persisted doublet item. An ILookup returns an empty sequence for a
            // missing (file, scan) key, so later queries need no existence check.
            _reportDoubletItemsByFileAndScan = _entityDataService.CreateEntityItemReader().ReadAll<ReportDoubletItem>()
                .ToLookup(x => System.Tuple.Create(x.SpectrumFileId, x.ScanNumber), x => x);
            // Spectrum infos are grouped by SpectrumFileID and then by SpectrumID; a spectrum ID
            // with several infos is later resolved with First().
            _mSnSpectrumInfoLookup = _entityDataService.CreateEntityItemReader().ReadAll<MSnSpectrumInfo>().GroupBy(x => x.SpectrumFileID)
                .ToDictionary(x => x.Key, x => x.ToLookup(y => y.SpectrumID, y => y));
        }
        #endregion

        #region Reset: for next spectrum

        public void Reset() {
            // Clears only per-spectrum working data; CrosslinkSpectrumMatchDos and
            // _spectrumIdToCsmMapping are not cleared here and keep growing across spectra.
            _crosslinkSpectrumMatches.Clear();
            _csmToMsnInfo.Clear();
            _csmToModifications.Clear();
            _csmDoubletConnections.Clear();
            _msnInfoToDoubletConnections.Clear();
            _csmTargetProteinConnections.Clear();
            _csmIdToAccessionA.Clear();
            _csmIdToAccessionB.Clear();
            _csmIdToUnchargedMassA.Clear();
            _csmIdToUnchargedMassB.Clear();
            _modificationsA.Clear();
            _modificationsB.Clear();
            // Also resets the per-spectrum state held inside both protein connection creators.
            TargetCreator.Reset();
            DecoyCreator.Reset();
            // reset is not a time intensive task but the lists contain large amount of objects
            _alphaPsms.Clear();
            _betaPsms.Clear();
            _psmsToModifications.Clear();
            _psmConnections.Clear();
            _csmsToPsmConnections.Clear();

        }

        #endregion

        private IEnumerable<ReportDoubletItem> GetReportDoubletItems(int rawFileId, int scan) {
            // Returns every doublet item recorded for the given raw file and scan, or an empty
            // sequence.
            return _reportDoubletItemsByFileAndScan[System.Tuple.Create(rawFileId, scan)];
        }

        private IEnumerable<ReportDoubletItem> GetReportDoubletItemsForCurrentSpectrum() {
            return GetReportDoubletItems(OriginalSpectrum.RawFileId, OriginalSpectrum.ScanNumber);
        }

        public void ConnectMsnInfoItemsToDoublets() {
            // Any() throws on a null lookup, so FetchAlreadyPersistedSpectra has to run before
            // this method.
            if (!_reportDoubletItemsByFileAndScan.Any()) {
                // the fastest way to check if there are doublets in this search
                return;
            }
            var reportDoubletItems = GetReportDoubletItemsForCurrentSpectrum();
            // this is only executed when there are doublets
            MSnSpectrumInfo info;
            // Nothing is connected without a persisted MSnSpectrumInfo for the current raw file
            // and spectrum ID. Pairs added again by repeated calls are removed by the Distinct in
            // CommitData.
            if (TryGetSpectrum(out info)) {
                reportDoubletItems.ForEach(x => _msnInfoToDoubletConnections.Add(System.Tuple.Create(info, x)));
            }
        }


        /// <summary>
        /// Pairs every distinct alpha peptide with every distinct beta peptide across all the given
        /// keys. For example, 2 alpha keys with 3 peptides each and 1 beta key with 2 peptides
        /// yield 2*3*2 = 12 CSMs. Each CSM gets its own ID, scores, proteins and modifications and
        /// at most two PSMs.
        /// </summary>
        public void CreateCsms(PrecusorResults alphaResults, List<double> alphaKeys, bool isAlphaDecoy, PrecusorResults betaResults, List<double> betaKeys, bool isBetaDecoy) {
            if (!_spectrumIdToCsmMapping.ContainsKey(OriginalSpectrum.SpectrumId)) {
                _spectrumIdToCsmMapping.Add(OriginalSpectrum.SpectrumId, new List<int>());
            }
            // remove duplicates :
            // use a different compare here which does not distinguish between pep a and pep b 
            // since A-B and B-A are the same crosslink only grouped by best PSMs
            foreach(var alphaKey in alphaKeys) {
                // Each key indexes the peptides stored under that internal score. The beta peptide
                // list is rebuilt for every alpha key.
                var alphaPeptides = alphaResults[alphaKey].Distinct(_peptideForCsmDuplicateEliminationComparer).ToList();
                foreach(var betaKey in betaKeys) {
                    var betaPeptides = betaResults[betaKey].Distinct(_peptideForCsmDuplicateEliminationComparer).ToList();

                    foreach(var pepa in alphaPeptides) {
                        foreach(var pepb in betaPeptides) {
                            var sequenceA = Encoding.Default.GetString(pepa.Sequence);
                            var sequenceB = Encoding.Default.GetString(pepb.Sequence);
                            // FindIndex returns the modification slot carrying the crosslinker, or
                            // -1 when none does. Slot 0 is the position before the peptide and is
                            // reported as 1 below.
                            var xlPosA = pepa.Modifications.ToList().FindIndex(x => x != null && _crosslinkerName.Equals(x.FullName));
                            var xlPosB = pepb.Modifications.ToList().FindIndex(x => x != null && _crosslinkerName.Equals(x.FullName));
                            // The expected precursor mass is the alpha and beta precursor masses
                            // plus the crosslinker delta plus PrecursorMassOffset times the mass
                            // of the "i" chemical entry; an offset of 0 leaves just the sum.
                            var calculatedMass = (AlphaSpectrum.Precursor.UnChargedMass
                                                  + BetaSpectrum.Precursor.UnChargedMass + _crosslinkModificationPd.DeltaMonoisotopicMass
                                                  + PrecursorMassOffset * ChemicalUtils.Chemicals["i"].MonoMass);

                            // A positive error means the summed mass exceeds the observed
                            // precursor mass, in ppm of the summed mass.
                            var massError = CalculateMassErrorInPpm(OriginalSpectrum.Precursor.UnChargedMass, calculatedMass);
                            var calcMassPepA = CalculatePeptideMassWithModifications(pepa, _useMonoisotopic);
                            var calcMassPepB = CalculatePeptideMassWithModifications(pepb, _useMonoisotopic);
                            // Each peptide's stored mass is compared with its sequence mass plus
                            // its non-crosslink modifications; the ppm result is stored as its m/z
                            // precision.
                            var mzErrorA = CalculateMassErrorInPpm(pepa.Mass, calcMassPepA);
                            var mzErrorB = CalculateMassErrorInPpm(pepb.Mass, calcMassPepB);
                            var csmId = _entityDataService.NextId<CrosslinkSpectrumMatch>();
                            // LinkType starts as Intra and switches to Inter further down once the
                            // accessions are known; MonoisotopicMass is the uncharged precursor
                            // mass plus one proton.
                            var csm = new CrosslinkSpectrumMatch {
                                FirstScan = OriginalSpectrum.ScanNumber,
                                ChargeState = (short) OriginalSpectrum.Precursor.Charge,
                                RetentionTime = OriginalSpectrum.RT,
                                ChargeA = "" + AlphaSpectrum.Precursor.Charge,
                                ChargeB = "" + BetaSpectrum.Precursor.Charge,
                                CrosslinkDetectionStrategy = "MS Annika",
                                Crosslinker = _crosslinkModificationPd.Name,
                                CrosslinkerPositionA = xlPosA == 0 ? 1 : xlPosA,
                                CrosslinkerPositionB = xlPosB == 0 ? 1 : xlPosB,
                                DeltaMass = massError,
                                ID = csmId,
                                LinkType = CrosslinkType.Intra,
                                MonoisotopicMass = OriginalSpectrum.Precursor.UnChargedMass + _protonMass,
                                Mz = OriginalSpectrum.Precursor.MOverZ,
                                MzA = $"{pepa.Precursor.MOverZ:0.000}",
                                MzB = $"{pepb.Precursor.MOverZ:0.000}",
                                MzPrecisionA = mzErrorA,
                                MzPrecisionB = mzErrorB,
                                RawFileId = OriginalSpectrum.RawFileId,
                                SequenceA = sequenceA,
                                SequenceB = sequenceB,
                                Sequence = sequenceA + "-" + sequenceB,
                                SpectrumFileName = OriginalSpectrum.RawFileName,
                                SpectrumFilePath = OriginalSpectrum.RawFilePath,
                                WorkflowId = _edssHelper.WorkflowId,
                                StudyFileId = "" + OriginalSpectrum.RawFileId
                            };

                            // The key is converted from an internal score to an MS Amanda score,
                            // then scaled by peptide length before the pair penalty applies.
                            var adjustedScorePepa = AdjustScoreForPeptide(MS_Amanda.Core.MSAmandaEngine.InternalScore2MSAmandaScore(alphaKey), pepa);
                            var adjustedScorePepb = AdjustScoreForPeptide(MS_Amanda.Core.MSAmandaEngine.InternalScore2MSAmandaScore(betaKey), pepb);

                            // _scoringFunction combines the two adjusted scores into the single
                            // CSM score stored in the data object.
                            var adjustedScore = AdjustScoreForPeptides(adjustedScorePepa, adjustedScorePepb, pepa, pepb);
                            var aCsmDo = new CrosslinkSpectrumMatchDo(csm, pepa, pepb, adjustedScore.Item1, adjustedScore.Item2, isAlphaDecoy, isBetaDecoy, 
                                _scoringFunction(adjustedScore.Item1, adjustedScore.Item2), alphaResults.numberOfPeptideCandidates, betaResults.numberOfPeptideCandidates);

                            // These per-ID dictionaries use Add, so a csmId repeated before Reset
                            // would throw ArgumentException.
                            _modificationsA.Add(csmId, ModificationStringCalculator.CreateModificationStringForPosition(pepa, sequenceA));
                            _modificationsB.Add(csmId, ModificationStringCalculator.CreateModificationStringForPosition(pepb, sequenceB));
                            _csmIdToUnchargedMassA.Add(csmId, pepa.Precursor.UnChargedMass);
                            _csmIdToUnchargedMassB.Add(csmId, pepb.Precursor.UnChargedMass);
                            // Doublet items are linked only when both peptide spectra belong to
                            // the same doublet group, and then only the current file and scan
                            // items of that group.
                            if (AlphaSpectrum.DoubletGroup == BetaSpectrum.DoubletGroup) {
                                GetReportDoubletItemsForCurrentSpectrum().Where(x => x.DoubletGroup == AlphaSpectrum.DoubletGroup)
                                    .ToList().ForEach(x => _csmDoubletConnections.Add(System.Tuple.Create(csm, x)));
                            }
                            CrosslinkSpectrumMatchDos.Add(aCsmDo);

                            _crosslinkSpectrumMatches.Add(csm);
                            // An empty array connects only the precursor spectrum and no fragment
                            // spectra.
                            ConnectToMSnSpectrumInfo(csm, new int[0]);
                            // connect prootiens
                            if(isAlphaDecoy) {
                                if(!isBetaDecoy) {
                                    DecoyCreator.FindConnectedProteins(csm, pepa, true);
                                    TargetCreator.FindConnectedProteins(csm, pepb, false);
                                } else {
                                    DecoyCreator.FindConnectedProteins(csm, pepa, true);
                                    DecoyCreator.FindConnectedProteins(csm, pepb, false);
                                }
                            } else {
                                if (isBetaDecoy) {
                                    TargetCreator.FindConnectedProteins(csm, pepa, true);
                                    DecoyCreator.FindConnectedProteins(csm, pepb, false);
                                } else {
                                    TargetCreator.FindConnectedProteins(csm, pepa, true);
                                    TargetCreator.FindConnectedProteins(csm, pepb, false);
                                }
                            }

                            // References are built after both FindConnectedProteins calls so they
                            // can read the proteins just registered for csmId.
                            aCsmDo.ProteinReferences = new CsmProteinReferences(csmId, TargetCreator, DecoyCreator);
                            var accessionsAlpha = aCsmDo.ProteinReferences.GetAccessions(true, false).ToList();
                            var accessionsAlphaDecoys = aCsmDo.ProteinReferences.GetAccessions(true, true).ToList();
                            var accessionsBeta = aCsmDo.ProteinReferences.GetAccessions(false, false).ToList();
                            var accessionsBetaDecoys = aCsmDo.ProteinReferences.GetAccessions(false, true).ToList();

                            // Only target proteins are connected to the CSM, and Union with
                            // _targetConnectionComparer drops tuples that comparer treats as
                            // equal.
                            var csmTargetDbProteinConnections = aCsmDo.ProteinReferences.AlphaTargets.Select(x => System.Tuple.Create(csm, x.Protein))
                                .Union(aCsmDo.ProteinReferences.BetaTargets.Select(x => System.Tuple.Create(csm, x.Protein)), _targetConnectionComparer);
                            _csmTargetProteinConnections.AddAll(csmTargetDbProteinConnections);
                            // determine linktype for csm
                            if (!accessionsAlpha.Union(accessionsAlphaDecoys).Intersect(accessionsBeta.Union(accessionsBetaDecoys)).Any()) {
                                csm.LinkType = CrosslinkType.Inter;
                            }
                            // The Accession A and B columns list target accessions only, joined by
                            // semicolons.
                            _csmIdToAccessionA.Add(csmId, string.Join(";", accessionsAlpha));
                            _csmIdToAccessionB.Add(csmId, string.Join(";", accessionsBeta));

                            var modificationConnection = new EntityConnectionItemList<CrosslinkSpectrumMatch, Modification>(csm, 1);
                            // Crosslink connections are added first; a crosslinker index of -1
                            // adds nothing for that peptide.
                            AddXlModificaitonConnection(modificationConnection, xlPosA, xlPosB);

                            // only add non xlinked modifications once

                            var nonXlinkedModificationPositionsA = pepa.Modifications.Select((mod, i) => new { mod, i }).Where(x => x.mod != null && !x.mod.IsCrosslinkModif).Select(x => x.i).ToList();
                            var nonXlinkedModificationPositionsB = pepb.Modifications.Select((mod, i) => new { mod, i }).Where(x => x.mod != null && !x.mod.IsCrosslinkModif).Select(x => x.i).ToList();

                            // Positions are raw modification slot indices. A modification whose ID
                            // is not among the persisted modifications is skipped without notice.
                            if (nonXlinkedModificationPositionsA.Any()) {
                                foreach (var index in nonXlinkedModificationPositionsA) {
                                    Modification mod;
                                    if (_modificationsDict.TryGetValue(pepa.Modifications[index].ID, out mod)) {
                                        AddNonXlModification(modificationConnection, mod, index, true);
                                    }
                                }
                            }
                            if (nonXlinkedModificationPositionsB.Any()) {
                                foreach (var index in nonXlinkedModificationPositionsB) {
                                    Modification mod;
                                    if (_modificationsDict.TryGetValue(pepb.Modifications[index].ID, out mod)) {
                                        AddNonXlModification(modificationConnection, mod, index, false);
                                    }
                                }
                            }
                            
                            // build separate psms
                            CreatePsmsForCrosslinkSpectrumMatch(aCsmDo, modificationConnection);

                            // The PSMs were built from this list just above, so every modification
                            // of both peptides had to be added before that call.
                            _csmToModifications.Add(modificationConnection);
                        }
                        
                    }
                }
            }
        }

        private void CreatePsmsForCrosslinkSpectrumMatch(CrosslinkSpectrumMatchDo csmDo, EntityConnectionItemList<CrosslinkSpectrumMatch, Modification> modificationConnections) {
            // Builds the alpha PSM first, then the beta PSM; each call skips its peptide if it is
            // a decoy.
            CreatePsmForCrosslinkSpectrumMatch(csmDo, modificationConnections, true);
            CreatePsmForCrosslinkSpectrumMatch(csmDo, modificationConnections, false);

        }

        private void CreatePsmForCrosslinkSpectrumMatch(CrosslinkSpectrumMatchDo csmDo, EntityConnectionItemList<CrosslinkSpectrumMatch, Modification> modificationConnections, bool isAlpha) {
            // Decoy peptides get no PSM, so a CSM of two decoys creates none.
            if(isAlpha & csmDo.AlphaDecoy || !isAlpha & csmDo.BetaDecoy) {
                return;
            }
            var protRefs = csmDo.ProteinReferences.GetTargets(isAlpha);
            var psms = isAlpha ? _alphaPsms : _betaPsms;
            var pep = isAlpha ? csmDo.PeptideAlpha : csmDo.PeptideBeta;

            var precursor = pep.Precursor;
            var csm = csmDo.CrosslinkSpectrumMatch;
            var sequence = Encoding.Default.GetString(pep.Sequence);
            var modificationPositions = ModificationStringCalculator.CreateModificationStringForPosition(pep, sequence);
            var modifiedSequence = ModificationStringCalculator.CreateModifiedPeptideSequence(pep);
            // BUILD PSMS FOR MULTI SEARCH ENGINE SUPPORT
            var psm = new TargetPeptideSpectrumMatch() {
                Charge = System.Convert.ToInt16(precursor.Charge),
                OriginalPrecursorCharge = System.Convert.ToInt16(precursor.Charge),
                SearchEngineRank = pep.MSAmandaRank,
                MassOverCharge = precursor.MOverZ,
                Mass = precursor.UnChargedMass,
                DeltaMassInDa = 0d,
                DeltaMassInPPM = 0d,
                TheoreticalMass = 0d,
                IonsMatched = pep.MatchedIons.ToString(),
                MatchedIonsCount = pep.MatchedIons,
                TotalIonsCount = System.Convert.ToInt16(pep.NrIons),
                RetentionTime = csmDo.CrosslinkSpectrumMatch.RetentionTime,
                FirstScan = csm.FirstScan,
                LastScan = csm.FirstScan,
                SpectrumFileName = csm.SpectrumFileName,
                SpectrumFileId = csm.SpectrumFileId,
                StudyFileId = csm.StudyFileId,
                MissedCleavages = System.Convert.ToInt16(pep.MissedCleavages),
                ConcatenatedRank = pep.MSAmandaRank,
                Rank = pep.MSAmandaRank,
                WorkflowID = csm.WorkflowID,
                PeptideID = _entityDataService.NextId<TargetPeptideSpectrumMatch>() + 10000000,
                IdentifyingNodeTypeName = "MS Annika",
                IdentifyingNodeName = "MS Annika",
                IdentifyingNodeSearchID = "MS Annika",
                Sequence = Encoding.Default.GetString(pep.Sequence), ModifiedSequence = modifiedSequence,
                DeltaCn = 0.0, Modifications = modificationPositions,
                Intensity = precursor.Intensity, DeltaScore = 0.0
            };
            // CREATE PSM TO SUPPORT XML EXPORT
            psms.Add(psm);
            // Each PSM is linked back to its CSM and kept in the alpha or beta list that
            // CommitData inserts.
            _csmsToPsmConnections.Add(System.Tuple.Create(csm, psm));
            // Keeps the connections whose second property value is this peptide's tag; this
            // depends on AddModificationConnection storing {position, tag} in that order.
            var relevantConnections = modificationConnections.ConnectedItems.Where(x => ((object[])x.PropertyValues)[1].ToString().Equals(isAlpha ? PeptideA : PeptideB)).ToList();
            _psmsToModifications.Add(CreatePsmModificatitions(psm, relevantConnections));
            // Every target protein reference of this side becomes a PSM-to-protein connection,
            // without any deduplication here.
            foreach (var protRef in protRefs) {
                _psmConnections.Add(System.Tuple.Create(psm, protRef.Protein));
            }
        }

        private EntityConnectionItemList<TargetPeptideSpectrumMatch, Modification> CreatePsmModificatitions(TargetPeptideSpectrumMatch psm, List<EntityConnectionItem<CrosslinkSpectrumMatch, Modification>> relevantConnections) {
            // Copies each CSM modification connection to the PSM, keeping the first related ID and
            // only the first property value (the position) while dropping the peptide tag.
            var result = new EntityConnectionItemList<TargetPeptideSpectrumMatch, Modification>(psm.GetIDs(), relevantConnections.Count);
            foreach(var conn in relevantConnections) {
                result.AddConnection(new object[] {
                    conn.EntityIdsT2.First()
                }, new object[] {
                    conn.PropertyValues.First()
                });
            }
            return result;
        }

        private bool TryGetSpectrum(out MSnSpectrumInfo info) {
            ILookup<int, MSnSpectrumInfo> spectrumLookup;
            // Looks up the current raw file first, then the spectrum ID, and takes the first info
            // when several exist.
            if(_mSnSpectrumInfoLookup.TryGetValue(OriginalSpectrum.RawFileId, out spectrumLookup)) {
                if(spectrumLookup.Contains(OriginalSpectrum.SpectrumId)) {
                    info = spectrumLookup[OriginalSpectrum.SpectrumId].First();
                    return true;
                }
            }
            info = null;
            return false;
        }

        private void AddNonXlModification(EntityConnectionItemList<CrosslinkSpectrumMatch, Modification> connections, Modification modification, int pos, bool alpha) {
            AddModificationConnection(connections, modification, pos, alpha);
        }

        private void AddXlModificaitonConnection(EntityConnectionItemList<CrosslinkSpectrumMatch, Modification> connections, int posA, int posB) {
            // Both peptides use the same crosslinker entity; a negative position is dropped in
            // AddModificationConnection.
            AddModificationConnection(connections, _crosslinkModificationPd, posA, true);
            AddModificationConnection(connections, _crosslinkModificationPd, posB, false);
        }

        private void AddModificationConnection(EntityConnectionItemList<CrosslinkSpectrumMatch, Modification> connections, Modification modification, int position, bool isAlpha) {
            var pepName = isAlpha ? PeptideA : PeptideB;
            if (position == 0) {
                position = 1; // Position prior of peptide is stored with one instead of zero
            }
            // Negative positions, such as -1 from a failed FindIndex, add no connection. Each
            // added connection gets a fresh MyModificationPosition ID and the properties
            // {position, tag}.
            if (position >= 0) {
                connections.AddConnection(
                    modification,
                    new object[] {_entityDataService.NextId<MyModificationPosition>()},
                    new object[] {position, pepName});
            }
        }

        private static double CalculateMassErrorInPpm(double theorethicalMass, double calculatedMass) {
            // The error is relative to the calculated mass: observed 2000.000 and calculated
            // 2000.010 give 0.010 / 2000.010 * 1e6 ≈ 5.0 ppm. A calculated mass of 0 yields
            // infinity or NaN.
            return (calculatedMass - theorethicalMass) / calculatedMass * 1000000;
        }

        private double CalculatePeptideMassWithModifications(Peptide peptide, bool mono) {
            // Sums the unmodified sequence mass and every non-crosslink modification, monoisotopic
            // or average as requested; crosslink modifications are excluded.
            var massPeptide = ChemicalUtils.CalculatePeptideMass(Encoding.Default.GetString(peptide.Sequence), mono);
            var massMods = peptide.Modifications.Where(x => x != null && !x.IsCrosslinkModif).Sum(x => x.Mass(mono));
            return massPeptide + massMods;
        }
        // extracted for testing

        private System.Tuple<double, double> AdjustScoreForPeptides(double scoreAlpha, double scoreBeta, Peptide pepA, Peptide pepB) {
            // When the comparer judges the sequences equal, both scores are scaled by the penalty:
            // scores 150 and 120 with penalty 0.5 become 75 and 60.
            if (_sequenceEqualityComparer.Equals(pepA.Sequence, pepB.Sequence)) {
                scoreAlpha *= _crosslinkerEqualSequencesPenalty;
                scoreBeta *= _crosslinkerEqualSequencesPenalty;
            }
            return new System.Tuple<double, double>(scoreAlpha, scoreBeta);
        }
        // extracted for testing
        private double AdjustScoreForPeptide(double score, Peptide peptide) {
            double adjustedScore = score;
            // Scales by the logarithm of the sequence length in the configured base. A score of 50
            // with length 8 and base 2 gives 50 * 3 = 150, length 1 gives 0, and an empty sequence
            // leaves the score unchanged.
            if (peptide.Sequence.Length > 0) {
                adjustedScore *= System.Math.Log(peptide.Sequence.Length, _sequenceLengthAdjusmtentLogBase);
            }
            return adjustedScore;
        }
        
        private void ConnectToMSnSpectrumInfo(CrosslinkSpectrumMatch csm, int[] fragmentSpectrumIds) {
            // One connection list per CSM is always added, even when the raw file has no spectrum
            // infos.
            var msnInfoConnection = new EntityConnectionItemList<CrosslinkSpectrumMatch, MSnSpectrumInfo>(csm, 1);
            ILookup<int, MSnSpectrumInfo> spectrumLookup;
            if (_mSnSpectrumInfoLookup.TryGetValue(OriginalSpectrum.RawFileId, out spectrumLookup)) {
                // scan is in file
                if (spectrumLookup.Contains(OriginalSpectrum.SpectrumId)) {
                    var msnSpectrum = spectrumLookup[OriginalSpectrum.SpectrumId].First();
                    // The current spectrum is tagged as the precursor; the loop below tags
                    // fragment spectra.
                    msnInfoConnection.AddConnection(msnSpectrum.GetIDs(), new object[] {CrosslinkSpectrumType.Precursor});
                }
                // fragment scans are in file
                foreach (var id in fragmentSpectrumIds) {
                    // Fragment spectrum IDs not present in this file are skipped.
                    if (spectrumLookup.Contains(id)) {
                        var msnSpectrum = spectrumLookup[id].First();
                        msnInfoConnection.AddConnection(msnSpectrum.GetIDs(), new object[] {CrosslinkSpectrumType.Fragment});
                    }
                }
            }
            _csmToMsnInfo.Add(msnInfoConnection);
        }

        //######################################################################
        //############################## COMMIT DATA ###########################
        //######################################################################

        public void CommitData() {

            // CSMs are inserted before any connection that refers to them, just as the PSM inserts
            // below precede their connections.
            _entityDataService.InsertItems(_crosslinkSpectrumMatches);
            _entityDataService.ConnectItems(_csmToMsnInfo);
            _entityDataService.ConnectItems(_csmToModifications);
            _entityDataService.ConnectItems(_csmDoubletConnections);
            // Distinct with the tuple comparer removes info-to-doublet pairs that were added more
            // than once.
            _entityDataService.ConnectItems(_msnInfoToDoubletConnections.Distinct(new MSnSpectrumInfoItemReportDoubletItemTupleComparer()));
            _entityDataService.ConnectItems(_csmTargetProteinConnections);
            // Update additional properties as they are used in connected grid views
            _edssHelper.UpdatePropertyWithValues("Accession A", _csmIdToAccessionA, "0", 545, GridVisibility.ConnectedGridViews);
            _edssHelper.UpdatePropertyWithValues("Accession B", _csmIdToAccessionB, "0", 1045, GridVisibility.ConnectedGridViews);
            _edssHelper.UpdatePropertyWithValues("Uncharged Mass A", _csmIdToUnchargedMassA, "0.000", 531, GridVisibility.ConnectedGridViews);
            _edssHelper.UpdatePropertyWithValues("Modifications A", _modificationsA,	"0", 543, GridVisibility.ConnectedGridViews);
            _edssHelper.UpdatePropertyWithValues("Modifications B", _modificationsB, "0", 1043, GridVisibility.ConnectedGridViews);
            _edssHelper.UpdatePropertyWithValues("Uncharged Mass B", _csmIdToUnchargedMassB, "0.000", 1031, GridVisibility.ConnectedGridViews);

            // Persists the CSM positions collected by the target connection creator.
            TargetCreator.CreateAndPersistCsmPositions();

            _entityDataService.InsertItems(_alphaPsms);
            _entityDataService.InsertItems(_betaPsms);
            _entityDataService.ConnectItems(_psmsToModifications);
            _entityDataService.ConnectItems(_psmConnections);
            _entityDataService.ConnectItems(_csmsToPsmConnections);
        }
        
        /// <summary>
        /// Set by FetchAndPrepareProteinsFromDb; they collect protein references per CSM and are
        /// reset with each spectrum.
        /// </summary>
        public CsmProteinConnectionCreator<DecoyProtein> DecoyCreator { get; set; }
        public CsmProteinConnectionCreator<TargetProtein> TargetCreator { get; set; }

        /// <summary>
        /// Receives one entry per CSM created and is not cleared by Reset.
        /// </summary>
        public List<CrosslinkSpectrumMatchDo> CrosslinkSpectrumMatchDos { get; set; }
        /// <summary>
        /// Must be set before ConnectMsnInfoItemsToDoublets or CreateCsms; its raw file ID,
        /// spectrum ID and scan select the stored spectrum info and doublet items.
        /// </summary>
        public Spectrum OriginalSpectrum { get; set; }
        /// <summary>
        /// The precursor masses of these two spectra form the expected crosslinked mass, and their
        /// doublet groups decide the doublet links.
        /// </summary>
        public Spectrum AlphaSpectrum { get; set; }
        public Spectrum BetaSpectrum { get; set; }
        /// <summary>
        /// Multiplier for the "i" chemical mass added to the expected precursor mass in CreateCsms.
        /// </summary>
        public int PrecursorMassOffset { get; set; }
    }
}
