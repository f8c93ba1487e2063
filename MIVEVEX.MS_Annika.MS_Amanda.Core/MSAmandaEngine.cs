/*
 * Runs a peptide search over every configured FASTA database and collects the matches per
 * spectrum. PerformSearch registers one SpectrumMatchesCollection per unique spectrum ID. It then
 * runs a first round through PerformSingleSearchRound, IdentifyPeptides and FinalizeResults, and
 * folds the per-database lists together with MergeResultsForAllFastaFiles. When the second search
 * is on, each spectrum loses the peaks explained by its best first-round peptide, is cloned once
 * per candidate MS1 precursor (optionally deisotoped by GetC12Peaks) and is searched again. Every
 * collection then passes through ApplyRestrictions, AssignMSAmandaRanks, DecomposeDecoyMatches and
 * FixNullResults in that order, and status text reaches the caller through
 * MessageNotificationEvent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MIVEVEX.MS_Annika.MS_Amanda.Utils;

namespace MIVEVEX.MS_Annika.MS_Amanda.Core
{
    /// <summary>
    /// Holds one search configuration that is set only in the constructor; no method writes these
    /// fields afterwards. Per-spectrum state such as the cleaned spectrum lives on the
    /// SpectrumMatchesCollection objects, not on the engine.
    /// </summary>
    public class MSAmandaEngine
    {
        #region privFields 
        /// <summary>
        /// Handed to every MSAmanda instance as ExternDatabaseDirectory.
        /// </summary>
        private String AmandaDBDirectory;
        /// <summary>
        /// Handed to every MSAmanda instance as ExternScratchResultDirectory.
        /// </summary>
        private String NodeScratchDirectory;
        /// <summary>
        /// Passed to MSAmanda as its engine-selection argument, unchanged.
        /// </summary>
        private double UseCoresPercentage;
        private int maxNumberProteins;
        /// <summary>
        /// Each entry is searched in list order in both rounds. Its target path is stamped on the
        /// peptides in FinalizeResults, and its target-to-decoy path pair drives the decoy split.
        /// </summary>
        private List<FastaDBFile> fastaToSearch;
        private InstrumentSetting InstrumentSetting;
        private Enzyme myEnzyme;
        /// <summary>
        /// Besides being passed to MSAmanda, this decides whether decoy matches are split out and
        /// whether the spectrum cleaner may pick a peptide without target matches.
        /// </summary>
        private bool UseDecoySearch;
        /// <summary>
        /// Used only by GetC12Peaks to open the window around each expected isotope position.
        /// </summary>
        private Tolerance M_MS1Tolerance;
        /// <summary>
        /// Used for precursor removal, for the y1 window and for deciding which spectrum peaks
        /// count as explained in the second-search cleaning.
        /// </summary>
        private Tolerance M_MS2Tolerance;
        private List<Modification> myModifs;
        private int MissedCleavages;
        /// <summary>
        /// Caps how many score keys survive per precursor entry, both in FinalizeResults and when
        /// databases are merged.
        /// </summary>
        private int MaxRank;
        private bool PerformDeisotoping;
        private int MaxNoModifs;
        private int MaxNoDynModifs;
        private int MaxNumberModSites;
        private int MaxNumberNeutralLoss;
        private int MaxNumberNeutralLossModifications;
        private int MinimumPepLength;
        private int MaximumPepLength;
        private bool SkipTargetMatchIfPresentInDecoyDatabase;
        /// <summary>
        /// The initializer is always overwritten by the constructor argument.
        /// </summary>
        private bool PerformSecondSearch = false;
        /// <summary>
        /// Number of second-search precursor entries kept per spectrum in ApplyRestrictions;
        /// entries tied with the last kept score are kept as well.
        /// </summary>
        private int MaxMultiplePrec;
        /// <summary>
        /// When true, the theoretical ion nearest the computed y1 mass is left out of the removal
        /// list, so the spectrum peak at y1 survives cleaning.
        /// </summary>
        private bool KeepY1Ion;
        /// <summary>
        /// Only ever switches water losses on in the cloned instrument setting used for cleaning; a
        /// false value leaves the engine setting as it is.
        /// </summary>
        private bool RemoveWaterLosses;
        private bool RemoveAmmoniaLosses;
        /// <summary>
        /// Drops second-search clones whose precursor position and charge equal the spectrum's own
        /// precursor.
        /// </summary>
        private bool ExcludeFirstPrecursor;
        /// <summary>
        /// Together with ChargeDeterminationAlgo.NO_DEISOTOPING, this routes MS1 precursor peaks
        /// through GetC12Peaks before second-search cloning.
        /// </summary>
        private bool DeisotopeMS1Peaks;
        /// <summary>
        /// Percent of GetC12Peaks residual peaks, taken most intense first, that get added with all
        /// configured charges; 50 with 7 residuals adds ceil(3.5) = 4.
        /// </summary>
        private int IntensityRankPercentThreshold;
        /// <summary>
        /// Compared on the MS Amanda scale from InternalScore2MSAmandaScore; the best match must
        /// reach it before any peaks are removed from the spectrum.
        /// </summary>
        private double AmandaScoreThresholdPeakRemoval;
        /// <summary>
        /// Also on the MS Amanda scale; below it the spectrum enters the second round uncleaned.
        /// </summary>
        private double AmandaScoreThresholdSecondSearch;
        private int[] ssChargeStatesStartEnd = new int[] { 2, 3 }; //default as in our journal paper
        private ChargeDeterminationAlgo ChargeDeterminationPrecursorPeaks = ChargeDeterminationAlgo.PD_DETERMINED; //default as in our journal paper
        /// <summary>
        /// When this is true, or when decoy search is off, the cleaner may pick its best peptide
        /// from all first-round peptides instead of only those with target matches.
        /// </summary>
        private bool AllowUseBestDecoyMatchForSpectrumCleaningofSS;//mit dieser Eigenschaft come ich noch nicht zurecht
        private bool UseMonoisotopicMass;
        /// <summary>
        /// Passed through to MSAmanda only.
        /// </summary>
        private bool IsCrosslinkSearch;
        #endregion

        #region Constructor

        /// <summary>
        /// creates a new instance of the MSAmanda CoreEngine
        /// </summary>
        #pragma warning disable
        public MSAmandaEngine(String AmandaDBDirectory, String NodeScratchDirectory,
            double UseCoresPercentage, int maxNumberProteins,
            List<FastaDBFile> fastaToSearch, InstrumentSetting InstrumentSetting,
            Enzyme myEnzyme, bool UseDecoySearch,
            Tolerance M_MS1Tolerance, Tolerance M_MS2Tolerance,
            List<Modification> myModifs, int MissedCleavages = 2,
            int MaxRank = 5, bool PerformDeisotoping = true, int MaxNoModifs = 3, int MaxNoDynModifs = 4, int MaxNumberModSites = 6,
            int MaxNumberNeutralLoss = 1, int MaxNumberNeutralLossModifications = 2,
            int MinimumPepLength = 6, int MaximumPepLength = 20,
            bool SkipTargetMatchIfPresentInDecoyDatabase = false,
            bool PerformSecondSearch = false, int MaxMultiplePrec = 5,
            bool KeepY1Ion = true, bool RemoveWaterLosses = true, bool RemoveAmmoniaLosses = true,
            bool ExcludeFirstPrecursor = true, bool DeisotopeMS1Peaks = false, int IntensityRankPercentThreshold = 100,
            double AmandaScoreThresholdPeakRemoval = 0.0d, double AmandaScoreThresholdSecondSearch = 0.0d,
            int ssChargeStatesStart = 2, int ssChargeStatesEnd = 3, ChargeDeterminationAlgo ChargeDeterminationPrecursorPeaks = ChargeDeterminationAlgo.PD_DETERMINED,
            bool AllowUseBestDecoyMatchForSpectrumCleaningofSS = false, bool UseMonoisotopicMass = true, bool IsCrosslinkSearch = false)
            #pragma warning restore
        {
            //Amanda variables
            this.AmandaDBDirectory = AmandaDBDirectory;
            // Every argument is stored as given, except for the peptide length pair and the charge
            // range written into ssChargeStatesStartEnd.
            this.NodeScratchDirectory = NodeScratchDirectory;
            this.UseCoresPercentage = UseCoresPercentage;
            this.maxNumberProteins = maxNumberProteins;
            this.fastaToSearch = fastaToSearch;
            this.InstrumentSetting = InstrumentSetting;
            this.myEnzyme = myEnzyme;
            this.UseDecoySearch = UseDecoySearch;
            this.M_MS1Tolerance = M_MS1Tolerance;
            this.M_MS2Tolerance = M_MS2Tolerance;
            this.myModifs = myModifs;
            this.MissedCleavages = MissedCleavages;
            this.MaxRank = MaxRank;
            this.PerformDeisotoping = PerformDeisotoping;
            this.MaxNoModifs = MaxNoModifs;
            this.MaxNoDynModifs = MaxNoDynModifs;
            this.MaxNumberModSites = MaxNumberModSites;
            this.MaxNumberNeutralLoss = MaxNumberNeutralLoss;
            this.MaxNumberNeutralLossModifications = MaxNumberNeutralLossModifications;
            //swap length variables if wrong way round
            if (MaximumPepLength < MinimumPepLength)
            {
                // A reversed pair is swapped, so min 20 and max 6 are stored as 6 and 20.
                this.MinimumPepLength = MaximumPepLength;
                this.MaximumPepLength = MinimumPepLength;
            }
            else
            {
                // An ordered pair, such as 6 and 20, is kept unchanged.
                this.MinimumPepLength = MinimumPepLength;
                this.MaximumPepLength = MaximumPepLength;
            }
            this.SkipTargetMatchIfPresentInDecoyDatabase = SkipTargetMatchIfPresentInDecoyDatabase;
            this.PerformSecondSearch = PerformSecondSearch;
            this.MaxMultiplePrec = MaxMultiplePrec;
            this.KeepY1Ion = KeepY1Ion;
            this.RemoveWaterLosses = RemoveWaterLosses;
            this.RemoveAmmoniaLosses = RemoveAmmoniaLosses;
            this.ExcludeFirstPrecursor = ExcludeFirstPrecursor;
            this.DeisotopeMS1Peaks = DeisotopeMS1Peaks;
            this.IntensityRankPercentThreshold = IntensityRankPercentThreshold;
            this.AmandaScoreThresholdPeakRemoval = AmandaScoreThresholdPeakRemoval;
            this.AmandaScoreThresholdSecondSearch = AmandaScoreThresholdSecondSearch;
            // Overwrites the {2, 3} default in this instance's own array. There is no check that
            // start is at most end; with start above end, AddSinglePeakWithAllCharges and the
            // PD_DETERMINED fan-out add no charges.
            ssChargeStatesStartEnd[0] = ssChargeStatesStart;
            ssChargeStatesStartEnd[1] = ssChargeStatesEnd;
            this.ChargeDeterminationPrecursorPeaks = ChargeDeterminationPrecursorPeaks;
            this.AllowUseBestDecoyMatchForSpectrumCleaningofSS = AllowUseBestDecoyMatchForSpectrumCleaningofSS;
            this.UseMonoisotopicMass = UseMonoisotopicMass;
            this.IsCrosslinkSearch = IsCrosslinkSearch;
        }
        #endregion
        #region Methoden

        /// <summary>
        /// main method of MSAmanda's core. Performs a search and returns a dictionary containing the fitting
        /// spectrum-to-peptide associations
        /// </summary>
        /// <param name="spectraToSearch">
        /// list of spectra that need to be searched
        /// </param>
        /// <returns>
        /// dictionary containing <see cref="SpectrumMatchesCollection"/> objects that are mapped
        /// to the spectrum ID they describe.
        /// </returns>
        public Dictionary<int, SpectrumMatchesCollection> PerformSearch(List<Spectrum> spectraToSearch)
        {
            // A full blocking collection, including a pass for pending finalizers, runs before any
            // result structures are built.
            this.ForceGC();
            Dictionary<int, SpectrumMatchesCollection> resultsCollection = new Dictionary<int, SpectrumMatchesCollection>();
            if (spectraToSearch.Count <= 0)
            {
                // An empty input returns an empty dictionary, and no search or message is
                // produced.
                return resultsCollection;
            }
            // Duplicates are removed from this copy, so the caller's list is not changed.
            List<Spectrum> uniqueSpectra = new List<Spectrum>(spectraToSearch);
            int index = uniqueSpectra.Count;
            // Walking from the end keeps the last occurrence of each ID, and RemoveAt never shifts
            // an index still to be visited. For IDs [7, 9, 7], index 2 registers 7, index 1
            // registers 9 and index 0 is removed, leaving [9, 7].
            while (--index >= 0)
            {
                if (!resultsCollection.ContainsKey(uniqueSpectra[index].SpectrumId))
                {
                    SpectrumMatchesCollection spCollection = new SpectrumMatchesCollection();
                    spCollection.spectrum = uniqueSpectra[index];
                    resultsCollection.Add(uniqueSpectra[index].SpectrumId, spCollection);
                }
                else
                {
                    // MSAmanda supposedly screens duplicates here
                    // because it generates duplicates for SN data
                    // for all and unknown reasons.
                    uniqueSpectra.RemoveAt(index);
                }
            }
            // The timing covers both search rounds and all post-processing, but not the garbage
            // collection above.
            DateTime startTime = DateTime.Now;
            List<List<Result>> matchesForEachFastaFile = new List<List<Result>>();
            // Fills one List<Result> per FASTA entry, in fastaToSearch order.
            PerformSingleSearchRound(matchesForEachFastaFile, false, uniqueSpectra);
            foreach (KeyValuePair<int, Result> kvResult in MergeResultsForAllFastaFiles(matchesForEachFastaFile))
            {
                // Only the first precursor entry of each merged result is kept for the first
                // round. FinalizeResults drops results with empty Scores, so First() always finds
                // an entry, and every key came from a spectrum in uniqueSpectra, so the indexer finds it.
                resultsCollection[kvResult.Key].resultsFirstSearchTarget = kvResult.Value.Scores.First().Value;
            }
            if (PerformSecondSearch)
            {
                List<List<Result>> ssAllFastasResults = new List<List<Result>>();
                // This must come after the loop above, because spectrum cleaning reads
                // resultsFirstSearchTarget to pick the best match.
                RunSecondSearch(ssAllFastasResults, resultsCollection);
                //Assign resultsSecondSearchTarget
                Dictionary<int, Result> ssMergedResults = MergeResultsForAllFastaFiles(ssAllFastasResults);
                foreach (KeyValuePair<int, Result> kvResult in ssMergedResults)
                {
                    // Unlike the first round, the whole precursor-keyed dictionary is kept, one
                    // entry per searched precursor candidate.
                    resultsCollection[kvResult.Key].resultsSecondSearchTarget = kvResult.Value.Scores;
                }
            }
            // The order matters. ApplyRestrictions creates the target containers that
            // DecomposeDecoyMatches indexes, and ranks are numbered over the target lists before
            // decoy peptides are split off.
            foreach (SpectrumMatchesCollection sp in resultsCollection.Values)
            {
		//Apply restrictions (NumberOfHits etc)
                ApplyRestrictions(sp);
                //AssignMSAmandaRanks
                AssignMSAmandaRanks(sp);
                //streaming....
                DecomposeDecoyMatches(sp);

                // Guarantees that all four containers are non-null, so the sums below never meet a
                // null collection, including for spectra that got no results.
                FixNullResults(sp);
            }
            // Counts peptide entries, not score keys; one spectrum with two scores holding 2 and 1
            // peptides adds 3.
            int totalNumberOfTargetHits = resultsCollection.Sum(t => t.Value.resultsFirstSearchTarget.Sum(s => s.Value.Count));
            int totalNumberOfDecoyHits = resultsCollection.Sum(t => t.Value.resultsFirstSearchDecoy.Sum(s => s.Value.Count));
            int totalNumberOfTargetHitsSS = 0;
            int totalNumberOfDecoyHitsSS = 0;
            if (PerformSecondSearch)
            {
                // Sums over every precursor entry, then every score, then the peptides in each
                // list.
                totalNumberOfTargetHitsSS = resultsCollection.Sum(t => t.Value.resultsSecondSearchTarget.Sum(mz => mz.Value.Sum(s => s.Value.Count)));
                totalNumberOfDecoyHitsSS = resultsCollection.Sum(t => t.Value.resultsSecondSearchDecoy.Sum(mz => mz.Value.Sum(s => s.Value.Count)));
            }
            TimeSpan elapsedTime = DateTime.Now - startTime;
            if (PerformSecondSearch)
            {
                // The first/second values are paired per kind: target counts first, then decoy
                // counts, then seconds with two decimals.
                SendAndLogMessage(String.Format("Scored {0}/{1} peptide hits and {2}/{3} decoy peptide hits in first/second searches in {4:F2} sec",
                    totalNumberOfTargetHits, totalNumberOfTargetHitsSS, totalNumberOfDecoyHits, totalNumberOfDecoyHitsSS, elapsedTime.TotalSeconds));
            }
            else
            {
                SendAndLogMessage(String.Format("Scored {0} peptide hits and {1} decoy peptide hits in {2:F2} sec", totalNumberOfTargetHits, totalNumberOfDecoyHits, elapsedTime.TotalSeconds));
            }
            return resultsCollection;
        }
        #endregion
        #region privateMethoden

        /// <summary>
        /// Maps an internal score in (0, 1) to the MS Amanda scale, where smaller internal scores
        /// give larger values. For example, 0.001 gives 30 and 0.5 gives about 3.01.
        /// </summary>
        public static double InternalScore2MSAmandaScore(double score)
        {
            double msScore = -10.0 * Math.Log10(score);
            // Results below 1 are clamped, so 0.9, which gives about 0.46, returns 1.0. An input
            // of 0 gives positive infinity, since Log10(0) is negative infinity.
            return ((msScore > 1.0) ? msScore : 1.0);
        }

        #region Events
        //Every class that wants to hand over messages need this event to be triggered!
        public event MSAmanda.NotificationEventHandler MessageNotificationEvent;

        //Process: MSAmanda calls this, which calls DoSearch etc...
        //Empfängt results for the first time ever
        private void PerformSingleSearchRound(List<List<Result>> matchesForEachFastaFile, bool second, List<Spectrum> spectraMultiplexed)
        {
            // Each database gets its own search, and its list is appended in turn, so position k
            // of matchesForEachFastaFile belongs to fastaToSearch[k].
            foreach (FastaDBFile db in this.fastaToSearch)
            {
                matchesForEachFastaFile.Add(IdentifyPeptides(spectraMultiplexed, this.myEnzyme, db, second));
            }
        }
        //called by (PerformSingleSearchRound)
        private List<Result> IdentifyPeptides(List<Spectrum> spectraMultiplexed, Enzyme enz, FastaDBFile fastaDB, bool second)
        {
            // A fresh MSAmanda instance is built per database and per round, with the directories
            // set through the object initializer after construction.
            MSAmanda myIdentifier = new MSAmanda(fastaDB, enz, this.MissedCleavages, spectraMultiplexed, this.UseDecoySearch,
                this.MaxRank, this.UseCoresPercentage, this.myModifs, this.M_MS1Tolerance, this.M_MS2Tolerance, this.maxNumberProteins,
                this.PerformDeisotoping, this.MaxNumberNeutralLoss, this.MaxNumberNeutralLossModifications, this.MaxMultiplePrec, 
                this.MaxNumberModSites, this.MinimumPepLength, this.MaximumPepLength, this.MaxNoModifs, this.MaxNoDynModifs, 
                this.InstrumentSetting, this.UseMonoisotopicMass, this.IsCrosslinkSearch) 
                {ExternScratchResultDirectory = this.NodeScratchDirectory, ExternDatabaseDirectory = this.AmandaDBDirectory};

            // MessageNotificationEvent is used by MSAmanda to pass results on to the viewer.
            myIdentifier.MessageNotificationEvent += new MSAmanda.NotificationEventHandler(this.OnNewMessage);
            // The initial value is always replaced by the out argument of Search2.
            bool searchSucceeded = true;
            if (second)
            {
                SendAndLogMessage("Identifying Second Peptides");
            }
            else
            {
                SendAndLogMessage("Identifying Peptides");
            }
            // Search2 returns the raw results and reports through its out flag whether the run
            // succeeded.
            List<Result> results = myIdentifier.Search2(out searchSucceeded);//results = searchMetohde
            // When the flag is false, this database's results are discarded and an empty list is
            // returned, so it contributes nothing to the merge.
            if (searchSucceeded)
            {
                // The target FASTA path is passed so every kept peptide gets its protein
                // references finalized against that file.
                return this.FinalizeResults(results, fastaDB.fastaTarged.FullPath, second);
            }
            return new List<Result>();
        }
        private List<Result> FinalizeResults(List<Result> searchResults, string fastaFileName, bool second)
        {
            // Capacity is a hint only; results with nothing left are not added.
            List<Result> finalizedResults = new List<Result>(searchResults.Count);
            for (int index = 0; index < searchResults.Count; index++)
            {
                //per spectrum
                foreach (KeyValuePair<double, PrecusorResults> precursorScores in searchResults[index].Scores)
                {
                    // The keys are copied first so that removing entries inside the loop does not
                    // disturb the enumeration.
                    double[] scores = precursorScores.Value.Keys.ToArray();
                    int position = scores.Length;
                    while (--position >= 0)
                    {
                        double score = scores[position];
                        // Keys at enumeration position MaxRank or later are removed, as is any key
                        // outside the open range (0, 1). With MaxRank 5 and seven keys, positions
                        // 5 and 6 go, and positions 0 to 4 stay only if their score lies strictly
                        // between 0 and 1.
                        if (position >= this.MaxRank)
                        {
                            precursorScores.Value.Remove(score);
                        }
                        else
                            if (score <= 0.0 || score >= 1.0)
                            {
                                //komischerweise passiert das schon (bei der Suche)
                                precursorScores.Value.Remove(score);
                            }
                    }
                    // A zero candidate count is replaced with the number of peptides left after
                    // trimming; two scores holding 3 and 2 peptides give 5.
                    if (precursorScores.Value.numberOfPeptideCandidates == 0)
                    {
                        precursorScores.Value.numberOfPeptideCandidates = precursorScores.Value.Sum(peps => peps.Value.Count);
                    }
                }
            }
            if (second)
            {
                // The second round searched one spectrum clone per precursor candidate. Grouping
                // by ID rebuilds a single Result per spectrum whose Scores are keyed by precursor.
                var resultsGroupedBySpectrumID = searchResults.GroupBy(r => r.SpectrumId);
                foreach (var g in resultsGroupedBySpectrumID)
                {
                    Result mergedResult = new Result();
                    mergedResult.SpectrumId = g.Key;//obviously spectrumId as key
                    mergedResult.Scores = new Dictionary<double, PrecusorResults>();
                    foreach (Result r in g) //each 'Result' belongs to one precursor mass candidate (first search: 1
                    {
                        foreach (KeyValuePair<double, PrecusorResults> precursorEntry in r.Scores) //there's only one entry since the first search returns one result == 1 precursor mass candidate
                        {
                            // The first entry for a precursor key wins. A later clone whose
                            // precursor key equals an already-merged one, for example the same
                            // position searched again, is dropped with its peptides.
                            if (!mergedResult.Scores.ContainsKey(precursorEntry.Key))
                            {
                                mergedResult.Scores.Add(precursorEntry.Key, precursorEntry.Value); // => seems always sorted as in r.Scores since the given sorted PrecursorResults are handed over
                            }
                        }
                    }
                    // Spectra with no precursor entries left are not returned, matching the
                    // first-round rule below.
                    if (mergedResult.Scores.Any())
                    {
                        finalizedResults.Add(mergedResult);
                    }
                }
            }
            else
            {
                finalizedResults.AddRange(searchResults.Where(r => r.Scores.Any()));//in some cases, that were i do not know, the score could be empty. i don't know why, but don't want to get crashes because of this.
            }

            //now, go through all results again and finalize the peptides with all used fasta files
            //Loop per result
            for (int idxResult = 0; idxResult < finalizedResults.Count; idxResult++)
            {
                //get peptides per precursor
                foreach (PrecusorResults results in finalizedResults[idxResult].Scores.Values)
                {
                    //get peptides per score
                    foreach (List<Peptide> resultList in results.Values)
                    {
                        //each identified peptide has to be finalized
                        for (int idxPep = 0; idxPep < resultList.Count; idxPep++)
                        {
                            // Runs after trimming and merging, so only surviving peptides get
                            // references for this database's target file.
                            resultList[idxPep].FinalizeProteinReferensies(fastaFileName);
                        }
                    }
                }
            }
            return finalizedResults;
        }
        /// <summary>
        /// Combines per-database result lists into one Result per spectrum ID. Precursor keys,
        /// score keys and equivalent peptides from later databases are folded into the first
        /// database's structures.
        /// </summary>
        private Dictionary<int, Result> MergeResultsForAllFastaFiles(List<List<Result>> matchesForAllFastaFiles)
        {
            // The first Result seen for an ID is stored as-is, and later databases are merged into
            // that same object, so it is changed in place.
            Dictionary<int, Result> result = new Dictionary<int, Result>();
            foreach (List<Result> fastaFileResults in matchesForAllFastaFiles)
            {
                foreach (Result item in fastaFileResults)
                {
                    Result storedResult;
                    if (result.TryGetValue(item.SpectrumId, out storedResult))
                    {
                        foreach (KeyValuePair<double, PrecusorResults> precursorEntry in item.Scores)
                        {
                            PrecusorResults storedPrecursorResults;
                            // The same precursor key was found in both, so candidate counts and
                            // score lists are combined.
                            if (storedResult.Scores.TryGetValue(precursorEntry.Key, out storedPrecursorResults))
                            {
                                // Candidate counts add across databases; 40 and 25 give 65.
                                storedPrecursorResults.numberOfPeptideCandidates += precursorEntry.Value.numberOfPeptideCandidates;
                                foreach (KeyValuePair<double, List<Peptide>> scoreItem in precursorEntry.Value)
                                {
                                    List<Peptide> storedPeptides;
                                    // A score key that the stored entry lacks is inserted under
                                    // the MaxRank cap.
                                    if (!storedPrecursorResults.TryGetValue(scoreItem.Key, out storedPeptides))
                                    {
                                        // When the entry already holds MaxRank keys and the last
                                        // enumerated key is smaller than the new one, the new
                                        // score is skipped.
                                        if ((storedPrecursorResults.Count >= this.MaxRank) && (storedPrecursorResults.Last().Key < scoreItem.Key))
                                            continue;
                                        storedPrecursorResults.Add(scoreItem.Key, scoreItem.Value);
                                        while (storedPrecursorResults.Count > this.MaxRank)
                                        {
                                            storedPrecursorResults.Remove(storedPrecursorResults.Last().Key);
                                        }
                                        continue;
                                    }
                                    // A score present in both merges peptide by peptide.
                                    foreach (Peptide peptide in scoreItem.Value)
                                    {
                                        // An equivalent peptide takes over the other one's protein
                                        // references, so a sequence found in two databases stays
                                        // one peptide listing proteins from both; a peptide
                                        // without an equivalent is appended.
                                        Peptide equivalentInResult = Peptide.FindEquivalent(storedPeptides, peptide);
                                        if (equivalentInResult != null)
                                        {
                                            equivalentInResult.MergeProteinReferencesFrom(peptide);
                                        }
                                        else
                                        {
                                            storedPeptides.Add(peptide);
                                        }
                                    }
                                }
                                continue;
                            }
                            // A precursor key that was not yet present is taken over together with
                            // its whole score dictionary.
                            storedResult.Scores.Add(precursorEntry.Key, precursorEntry.Value);
                        }
                        continue;
                    }
                    // The first occurrence of this spectrum ID across all databases.
                    result.Add(item.SpectrumId, item);
                }
            }
            return result;
        }
        //Process: SS
        private void RunSecondSearch(List<List<Result>> matchesForEachFastaFile, Dictionary<int, SpectrumMatchesCollection> resultsCollection) // kind of reparabola of the first search
        {
            // The whole second search is this one call; it fills matchesForEachFastaFile the same
            // way the first round does.
            ExtractSpectraAndRunSingleSearchRound(matchesForEachFastaFile, resultsCollection);
        }

        //called by RunSecondSearch
        private void ExtractSpectraAndRunSingleSearchRound(List<List<Result>> matchesForEachFastaFile, Dictionary<int, SpectrumMatchesCollection> resultsCollection)
        {
            // Clones from every spectrum are gathered first and then searched together in a single
            // round.
            List<Spectrum> multiplexedList = new List<Spectrum>();
            foreach (int spectrumId in resultsCollection.Keys)
            {
                // The cleaned spectrum is built at most once per ID and cached on the collection;
                // the clones below are made from it.
                var cleanedSpectrum = this.GetCleanedSpectrum(resultsCollection, spectrumId);
                if (cleanedSpectrum != null)
                {
                    SortedSet<double> c12PeaksForFiltering = new SortedSet<double>();
                    // By default the spectrum's own precursor peak list is used as delivered.
                    var goodMs1Peaks = resultsCollection[spectrumId].spectrum.PrecursorsPeaks;
                    // GetC12Peaks runs when MS1 deisotoping is on or the mode is NO_DEISOTOPING.
                    // Charges are taken from whole clusters only in AMANDA_DETERMINED mode, so
                    // under NO_DEISOTOPING the determineCharge argument is false.
                    if (this.DeisotopeMS1Peaks || this.ChargeDeterminationPrecursorPeaks == ChargeDeterminationAlgo.NO_DEISOTOPING)
                    {
                        goodMs1Peaks = GetC12Peaks(goodMs1Peaks, cleanedSpectrum.Precursor.MOverZ, (this.ChargeDeterminationPrecursorPeaks == ChargeDeterminationAlgo.AMANDA_DETERMINED));
                    }
                    // Sorted ascending so that the rank below can be read off the position of each
                    // intensity.
                    List<double> intensities = new List<double>(goodMs1Peaks.Select(p => p.Intensity));
                    intensities.Sort();
                    //monoisotopic of the massmaps
                    //cleaning of second search precursors (or else it would have twice the amount of hits
                    foreach (AMassCentroid precursorPeak in goodMs1Peaks)
                    {
                        c12PeaksForFiltering.Add(precursorPeak.Position);
                        // A peak is searched with its own charge when it came through GetC12Peaks
                        // or NO_DEISOTOPING applies, or, under PD_DETERMINED, when its charge is
                        // 2, 3 or 4. In AMANDA_DETERMINED mode without MS1 deisotoping, no branch
                        // matches and the peak yields no clone.
                        if (this.DeisotopeMS1Peaks || this.ChargeDeterminationPrecursorPeaks == ChargeDeterminationAlgo.NO_DEISOTOPING || (this.ChargeDeterminationPrecursorPeaks == ChargeDeterminationAlgo.PD_DETERMINED && (precursorPeak.Charge == 2 || precursorPeak.Charge == 3 || precursorPeak.Charge == 4))) //if == amanda determination of precursor charge state then we don't trust them and want to have 2,3,4 !
                        {
                            // Each clone is a separate search entry whose precursor is replaced by
                            // this peak's position and charge.
                            Spectrum spClone = cleanedSpectrum.CreateMultiplexForSS();
                            spClone.Precursor.SetMassCharge(precursorPeak.Position, precursorPeak.Charge, this.UseMonoisotopicMass); //using the precursor position derived from the c12Peaks, but with charge state 2/3 (as we assume them to be)
                            spClone.Precursor.Intensity = precursorPeak.Intensity;
                            // The most intense peak gets rank 1. With intensities [10, 20, 30],
                            // the peak at 30 has index 2 and rank 3 − 2 = 1, and the peak at 10
                            // gets rank 3. Equal intensities share the rank of their first index.
                            spClone.Precursor.Rank = intensities.Count - intensities.IndexOf(precursorPeak.Intensity);
                            // With ExcludeFirstPrecursor, a clone that repeats the spectrum's own
                            // precursor position and charge is not added.
                            if (this.ExcludeFirstPrecursor && (precursorPeak.Position == cleanedSpectrum.Precursor.MOverZ && cleanedSpectrum.Precursor.Charge == spClone.Precursor.Charge)) //need to explicitly remove 1st precursor because it breaks cleaning
                            {
                            }
                            else
                                multiplexedList.Add(spClone);
                        }
                        else if (this.ChargeDeterminationPrecursorPeaks == ChargeDeterminationAlgo.PD_DETERMINED)
                        {
                            //precursorPeak already in c12Filter
                            //but distribute negative charge peaks to all available charge states
                            for (int ssChargeState = 2; ssChargeState <= 4; ssChargeState++)
                            {
                                // PD_DETERMINED peaks with other charges fan out to every charge
                                // from 2 to 4 inside the configured range. With the {2, 3}
                                // default, a peak reported at charge 1 yields clones at charges 2
                                // and 3.
                                if (ssChargeStatesStartEnd[0] <= ssChargeState && ssChargeState <= ssChargeStatesStartEnd[1])
                                {
                                    Spectrum spClone = cleanedSpectrum.CreateMultiplexForSS();
                                    spClone.Precursor.SetMassCharge(precursorPeak.Position, ssChargeState, this.UseMonoisotopicMass); //set the precursor charge state temporarily and compute precursor mass accordingly
                                    spClone.Precursor.Intensity = precursorPeak.Intensity;
                                    spClone.Precursor.Rank = intensities.Count - intensities.IndexOf(precursorPeak.Intensity);
                                    if (this.ExcludeFirstPrecursor && (precursorPeak.Position == cleanedSpectrum.Precursor.MOverZ && cleanedSpectrum.Precursor.Charge == spClone.Precursor.Charge)) //need to explicitly remove 1st precursor because it breaks cleaning
                                    {
                                    }
                                    else
                                        multiplexedList.Add(spClone);
                                }
                            }
                        }
                    }
                }
            }

            // Searches all clones against every database, marked as the second round so
            // FinalizeResults regroups them by spectrum.
            PerformSingleSearchRound(matchesForEachFastaFile, true, multiplexedList);
        }
        // Gets a cleaned spectrum for the second search. The way this works is by simply identifying
        // The peaks used for the first search and then removing these peaks from the spectrum
        // in the second search
        private Spectrum GetCleanedSpectrum(Dictionary<int, SpectrumMatchesCollection> resultsCollection, int originalSpectrumID)
        {
            // The cache is checked first, so later calls for the same ID reuse the same cleaned
            // spectrum.
            if (resultsCollection[originalSpectrumID].spectrumCleanedSS != null)
            {
                return resultsCollection[originalSpectrumID].spectrumCleanedSS;
            }
            else
            {
                // The built spectrum is stored on the collection before it is returned.
                Spectrum cleanedSpectrum = this.doPrepareCleanedSpectrum(resultsCollection, originalSpectrumID);//could be improved by using madOverZ as key for the dictionary resultsCollection
                resultsCollection[originalSpectrumID].spectrumCleanedSS = cleanedSpectrum;
                return cleanedSpectrum;
            }
        }
        /// <summary>
        /// Builds the second-search spectrum. The best first-round match is chosen and converted to
        /// the MS Amanda scale, and, when it is strong enough, every peak within MS2 tolerance of
        /// that peptide's theoretical ions is dropped.
        /// </summary>
        private Spectrum doPrepareCleanedSpectrum(Dictionary<int, SpectrumMatchesCollection> resultsCollection, int originalSpectrumID)
        {
            if (!resultsCollection.ContainsKey(originalSpectrumID))
            {
                // An ID that is not in the dictionary yields no spectrum.
                return null;
            }

            // All changes below are made to the object returned by CloneForSS, not to the stored
            // spectrum.
            Spectrum preparedSpectrum = resultsCollection[originalSpectrumID].spectrum.CloneForSS();
            KeyValuePair<double, Peptide>? bestMatch = this.GetBestMatchForSpectrumCleaner(resultsCollection[originalSpectrumID]);
            // A spectrum without a usable first-round match still enters the second round,
            // uncleaned.
            if (!bestMatch.HasValue)
            {
                return preparedSpectrum;
            }
            // For example, an internal score of 0.01 becomes 20, which passes a threshold of 15.
            double amandaScore = InternalScore2MSAmandaScore(bestMatch.Value.Key);
            // A spectrum whose match is too weak is returned without any peaks removed.
            if (amandaScore < this.AmandaScoreThresholdSecondSearch)
            {
                return preparedSpectrum;
            }
            Peptide bestPeptide = bestMatch.Value.Value;
            // A score between the second-search and peak-removal thresholds also leaves the
            // spectrum unchanged.
            if (amandaScore >= this.AmandaScoreThresholdPeakRemoval)
            {
                // This snapshot is taken before precursor removal and deisotoping change the
                // spectrum; the kept peaks take their intensities from it.
                Dictionary<int, double> peaksBeforeProcessing = new Dictionary<int, double>(preparedSpectrum.Peaks);
                // These pre-processing masses are the candidates checked in the final filter.
                List<double> massesBeforeProcessing = new List<double>(preparedSpectrum.Masses);
                // Precursor removal and deisotoping affect the result only through which mass
                // indices remain in Peaks, which is checked at the filter below.
                SpectrumProcessor2.RemovePrecursor(preparedSpectrum, this.MaxNumberNeutralLossModifications, this.MaxNumberNeutralLoss, new List<Modification>(this.myModifs).ToArray(), this.UseMonoisotopicMass, this.M_MS2Tolerance);
                if (this.PerformDeisotoping)
                {
                    SpectrumProcessor2.DeisotopeSpectrum(preparedSpectrum);
                }

                // A clone is changed so the engine's own instrument setting stays as it is; the
                // loss flags can only be switched on here.
                InstrumentSetting cloneInstrumentSetting = this.InstrumentSetting.Clone();

                if (this.RemoveWaterLosses)
                {
                    cloneInstrumentSetting.UseWaterLosses = true;
                }
                if (this.RemoveAmmoniaLosses)
                {
                    cloneInstrumentSetting.UseAmmoniaLosses = true;
                }
                // Ions are recomputed only when switching a flag on actually changed the setting.
                // If water losses were already on, RemoveWaterLosses changes nothing and the
                // peptide's stored ions are used.
                bool useSelfGeneratedIons = (
                    cloneInstrumentSetting.UseWaterLosses != this.InstrumentSetting.UseWaterLosses ||
                    cloneInstrumentSetting.UseAmmoniaLosses != this.InstrumentSetting.UseAmmoniaLosses);
                
                double[] ionsNoNL = null;
                IonWithNL[] ionsWithNL = null;
                if (useSelfGeneratedIons)
                {
                    // Recomputes the ions for the cloned setting, with the range bounds 0.0 and
                    // 5000.0 passed in.
                    bestPeptide.CalculateIons(out ionsNoNL, out ionsWithNL, bestPeptide.Sequence, bestPeptide.Precursor.Charge, bestPeptide.Modifications, this.MaxNumberNeutralLoss, this.MaxNumberNeutralLossModifications, cloneInstrumentSetting, 0.0, 5000.0, this.UseMonoisotopicMass);
                }
                else
                {
                    ionsNoNL = bestPeptide.IonsNoNL;
                    ionsWithNL = bestPeptide.IonsWithNL;
                }
                // One combined list of theoretical m/z values, whose peaks will be removed from
                // the spectrum.
                List<double> ionsToRemove = new List<double>(ionsNoNL);
                if (ionsWithNL != null)
                {
                    ionsToRemove.AddRange(ionsWithNL.Select(ion => ion.mz));
                    if (this.RemoveAmmoniaLosses || this.RemoveWaterLosses) // this is necessary when running a NL search where only part of the modifications ar reported as neutral loss
                    {
                        // Besides each ion's mz, every double enumerated from the ion itself is
                        // added as well.
                        ionsToRemove.AddRange(ionsWithNL.SelectMany(a => a));
                    }
                }
 
                ionsToRemove.Sort(); //This is here to necessary to display candidate_totalPossibleDecoyAndTargetHits correctly (I miss a bit of insight on how this counter works)
                if (this.KeepY1Ion)
                {
                    // The y1 mass is the last residue's mass, plus twice the monoisotopic mass of
                    // the "H" entry, plus the "O" entry, plus the "p" entry.
                    double yIonMass = ChemicalUtils.AminoAcids[(char)bestPeptide.Sequence[bestPeptide.Sequence.Length - 1]].Mass(this.UseMonoisotopicMass) + 2 * ChemicalUtils.Chemicals["H"].MonoMass + ChemicalUtils.Chemicals["O"].MonoMass + ChemicalUtils.Chemicals["p"].MonoMass;
                    // The Modifications entries at positions Length and Length + 1 are added to
                    // the y1 mass when they are non-null.
                    if (bestPeptide.Modifications[bestPeptide.Sequence.Length] != null)
                    {
                        yIonMass += bestPeptide.Modifications[bestPeptide.Sequence.Length].Mass(UseMonoisotopicMass);
                    }
                    if (bestPeptide.Modifications[bestPeptide.Sequence.Length + 1] != null)
                    {
                        yIonMass += bestPeptide.Modifications[bestPeptide.Sequence.Length + 1].Mass(UseMonoisotopicMass);
                    }
                    // The window comes from the MS2 tolerance around the computed y1 mass, and
                    // ions must fall strictly inside it.
                    double lowerBoundYIon = this.M_MS2Tolerance.CalculateLowerBound(yIonMass);
                    double upperBoundYIon = this.M_MS2Tolerance.CalculateUpperBound(yIonMass);
                    List<double> yIonsInWindow = ionsToRemove.Where((i) => (i > lowerBoundYIon && i < upperBoundYIon)).ToList();
                    // With no ion in the window, nothing is spared, and only a debug message
                    // records the miss.
                    if (yIonsInWindow.Count == 0)
                    {
                        DebugLogMessage("could not find y1 ion for spectrum " + preparedSpectrum.SpectrumId);
                    }
                    else if (yIonsInWindow.Count == 1)
                    {
                        // A single ion in the window is removed from the removal list, so the
                        // spectrum peak at y1 survives the filter.
                        ionsToRemove.Remove(yIonsInWindow.First());
                    }
                    else
                    {
                        // With several ions in the window, only the one closest to the y1 mass is
                        // spared, with 100 as the starting distance. For ions 0.004 and 0.001
                        // away, the second one is removed from the list.
                        double smallestDistance = 100;
                        double nearestMz = 0;
                        foreach (double mzInWindow in yIonsInWindow)
                        {
                            double distance = Math.Abs(yIonMass - mzInWindow);
                            if (distance < smallestDistance)
                            {
                                smallestDistance = distance;
                                nearestMz = mzInWindow;
                            }
                        }
                        // List.Remove deletes only the first equal value, so any other ions at the
                        // same m/z still cause removal.
                        ionsToRemove.Remove(nearestMz);
                    }
                }
                Dictionary<int, double> preparedFinalFilterDictionary = new Dictionary<int, double>(preparedSpectrum.Peaks.Count);
                SortedSet<double> preparedFinalFilterMasses = new SortedSet<double>();
                // Walks the masses from before precursor removal; a mass survives only when it is
                // unexplained and still present in the processed Peaks.
                foreach (double peakMass in massesBeforeProcessing)
                {
                    double lowerBound = this.M_MS2Tolerance.CalculateLowerBound(peakMass);
                    double upperBound = this.M_MS2Tolerance.CalculateUpperBound(peakMass);
                    // A peak is dropped when any ion lies strictly inside its MS2 window. With
                    // ions {300.10} and a window of ±0.02, a peak at 300.11 is dropped and a peak
                    // at 450.20 is kept.
                    if (ionsToRemove.Where((i) => i > lowerBound && i < upperBound).Count() <= 0)
                    {
                        // The mass index has to exist in the processed Peaks, so peaks removed as
                        // precursor or isotope peaks stay removed.
                        int massIndex = ChemicalUtils.GetMassIndex(peakMass);
                        if (preparedSpectrum.Peaks.ContainsKey(massIndex))
                        {
                            // The intensity comes from the snapshot taken before processing.
                            preparedFinalFilterDictionary.Add(massIndex, peaksBeforeProcessing[massIndex]);
                            preparedFinalFilterMasses.Add(peakMass);
                        }
                    }
                }
                // Both Peaks and Masses are replaced, so they describe the same filtered peak set.
                preparedSpectrum.Peaks = preparedFinalFilterDictionary;
                preparedSpectrum.Masses = preparedFinalFilterMasses;
            }
            return preparedSpectrum;
        }
        /// <summary>
        /// Picks the first first-round score key, in enumeration order, that has an eligible
        /// peptide, and then breaks ties among that score's peptides.
        /// </summary>
        private KeyValuePair<double, Peptide>? GetBestMatchForSpectrumCleaner(SpectrumMatchesCollection spMatch)
        {
            // This default is never returned, because a missing match returns null.
            double bestScore = 1.0;
            List<Peptide> bestPeptides = null;
            Peptide bestPeptide;
            if (spMatch.resultsFirstSearchTarget != null && spMatch.resultsFirstSearchTarget.Any())
            {
                foreach (KeyValuePair<double, List<Peptide>> peptideResults in spMatch.resultsFirstSearchTarget)
                {
                    List<Peptide> peptidesForScore;
                    // Every peptide is eligible when decoy search is off or the allow flag is set;
                    // otherwise only peptides reporting target matches count.
                    if (!this.UseDecoySearch || this.AllowUseBestDecoyMatchForSpectrumCleaningofSS)
                    {
                        peptidesForScore = peptideResults.Value;
                    }
                    else
                    {
                        peptidesForScore = peptideResults.Value.Where(p => p.HasTargetMatches()).ToList();
                    }

                    if (peptidesForScore.Count > 0)
                    {
                        bestScore = peptideResults.Key;
                        bestPeptides = peptidesForScore;
                        // Stops at the first qualifying score, so lower-ranked scores are never
                        // looked at.
                        break;
                    }
                }
            }
            if (bestPeptides == null)
            {
                return null;
            }
            if (!bestPeptides.Any())
            {
                return null;
            }
            // A single peptide is returned as it is.
            if (1 == bestPeptides.Count())
            {
                return new KeyValuePair<double, Peptide>(bestScore, bestPeptides.First());
            }
            // Ties are broken in this order: the longer sequence wins, then fewer missed
            // cleavages, then the one SequenceComparer orders first. For example, lengths 9 and 11
            // pick 11, and two 10-mers with 1 and 0 missed cleavages pick the one with 0.
            bestPeptide = bestPeptides[0];
            for (int i = 1; i < bestPeptides.Count(); i++)
            {
                Peptide potentialBestMatch = bestPeptides[i];
                if (potentialBestMatch.Sequence.Length != bestPeptide.Sequence.Length)
                {
                    if (potentialBestMatch.Sequence.Length > bestPeptide.Sequence.Length)
                    {
                        bestPeptide = potentialBestMatch;
                    }
                    continue;
                }
                if (potentialBestMatch.MissedCleavages != bestPeptide.MissedCleavages)
                {
                    if (potentialBestMatch.MissedCleavages < bestPeptide.MissedCleavages)
                    {
                        bestPeptide = potentialBestMatch;
                    }
                    continue;
                }
                // Reached only when length and missed cleavages are equal; a negative comparison
                // makes the candidate the new best.
                int comparison = SequenceComparer.Compare(potentialBestMatch.Sequence, bestPeptide.Sequence);
                if (comparison != 0 && comparison < 0)
                {
                    bestPeptide = potentialBestMatch;
                }
            }
            return new KeyValuePair<double, Peptide>(bestScore, bestPeptide);
        }

        /// <summary>
        /// Groups MS1 peaks into isotope clusters for charges 4, 3 and 2 and keeps the leading
        /// cluster peaks with their charge. Peaks that fit no lasting cluster are added back, most
        /// intense first up to the percentage cap, once for each configured second-search charge.
        /// </summary>
        private List<AMassCentroid> GetC12Peaks(List<AMassCentroid> ms1Peaks, double originalPrecursorMZValue, bool determineCharge)
        {
            var ret = new List<AMassCentroid>();

            //zum Checken bis 4-fach geladen
            var ISOTOPE_MZ_DIFF = ChemicalUtils.Chemicals["i"].MonoMass;

            // For each charge, clusters are stored as lists; element 0 is the peak that started
            // the cluster, followed by its isotopes in step order.
            var clusters = new Dictionary<int, List<List<AMassCentroid>>>();//key=charge, value=list of cluster

            // Keyed by peak position, so peaks at exactly the same position share one charge list.
            var point2Cluster = new Dictionary<double, List<int>>();//for each peak the charges at to which it was assigned

            // Peaks collected here are later added to the result with all configured charges.
            var residualPeaks = new List<AMassCentroid>();
            // Ascending order means a cluster always starts at its lowest-m/z peak.
            foreach (AMassCentroid point in ms1Peaks.OrderBy(p => p.Position))
            {
                // Charges are tried from 4 down to 2, independently, so one peak can start
                // clusters for several charges.
                for (int i = 4; i > 1; i--)
                {
                    //proof if peak already assigned to cluster with the same charge
                    if (point2Cluster.ContainsKey(point.Position) && point2Cluster[point.Position].Contains(i))
                    {
                        // A peak already taken as an isotope for this charge does not start a
                        // nested cluster of its own.
                        continue;
                    }
                    else
                    {
                        // Looks up to five isotope steps ahead and stops at the first missing one.
                        for (int cnt = 1; cnt <= 5; cnt++)
                        {
                            // Step cnt lies cnt × d / charge above the peak, where d is the "i"
                            // entry's monoisotopic mass; for a peak at 500.0 with charge 2, step 3
                            // lies at 500.0 + 1.5·d.
                            double mzValue = point.Position + ISOTOPE_MZ_DIFF / i * cnt;

                            double isotopeLowerBound = this.M_MS1Tolerance.CalculateLowerBound(mzValue);
                            double isotopeUpperBound = this.M_MS1Tolerance.CalculateUpperBound(mzValue);

                            // Searches the unsorted input list, and only the first peak in the
                            // window is taken.
                            var filteredPeaks = ms1Peaks.Where(p => (p.Position >= isotopeLowerBound
                                                                     && p.Position <= isotopeUpperBound));
                            if (filteredPeaks.Any())
                            {
                                var isotopePeak = filteredPeaks.First();
                                if (point2Cluster.ContainsKey(isotopePeak.Position))
                                {
                                    point2Cluster[isotopePeak.Position].Add(i);
                                }
                                else
                                {
                                    point2Cluster.Add(isotopePeak.Position, new List<int>() { i });
                                }
                                //wenn Erweiterung auf Cluster zugelassen wird so ist cnt == 1, sonst ist cnt == 1 immer true
                                if (cnt == 1)
                                {
                                    // A cluster is opened only when the first isotope is found, so
                                    // a peak without one never gets a cluster for that charge.
                                    if (!clusters.ContainsKey(i))
                                    {
                                        clusters.Add(i, new List<List<AMassCentroid>>());
                                    }
                                    var tmpList = new List<AMassCentroid>();
                                    tmpList.Add(point);
                                    clusters[i].Add(tmpList);

                                    if (point2Cluster.ContainsKey(point.Position))
                                    {
                                        point2Cluster[point.Position].Add(i);
                                    }
                                    else
                                    {
                                        point2Cluster.Add(point.Position, new List<int>() { i });
                                    }
                                }

                                //muss aktuellen Cluster von i ergänzen mit allen Charges in dieser Region
                                clusters[i][clusters[i].Count - 1].Add(isotopePeak);
                            }
                            else
                            {
                                // Stopping at the first gap keeps every cluster a contiguous run
                                // of isotope steps.
                                break; //Gradient is as high as possible, no values to the right
                            }
                        }
                    }
                }
                // A peak that neither started nor joined any cluster becomes a residual.
                if (!point2Cluster.ContainsKey(point.Position))
                {
                    residualPeaks.Add(point);
                }
            }//EOF foreach ms1 peaks

            //take care of 1-3 peaks single clusters and remove them if not important
            foreach (int charge in clusters.Keys)
            {
                // ToArray lets short clusters be removed inside the loop. A cluster under three
                // peaks, that is a start peak with fewer than two isotopes, is dissolved.
                foreach (var cluster in clusters[charge].ToArray())
                {
                    if (cluster.Count < 3)
                    {
                        foreach (AMassCentroid m in cluster)
                        {
                            // A peak that belonged only to this cluster becomes a residual; a
                            // shared peak just loses this charge.
                            if (point2Cluster[m.Position].Count == 1)//if the peak is not part of another cluster, it has to be added to return
                            {
                                residualPeaks.Add(m);
                            }
                            else
                            {

                                point2Cluster[m.Position].Remove(charge);//entfernt halt die jeweilige Ladung
                            }

                        }

                        clusters[charge].Remove(cluster);
                    }
                }
            }

            // Only clusters with three or more peaks are left at this point.
            foreach (int charge in clusters.Keys)//keys are charges
            {
                foreach (var cluster in clusters[charge])//elements are the possible peaks, which can be seen as isotopes with a given charge
                {
                    if (cluster.Count > 2)
                    {
                        var averageIntensityWithinCluster = cluster.Average(p => p.Intensity);
                        // A start peak under 30% of its first isotope is treated as not
                        // monoisotopic and removed. Starts of 100 and 400 remove the first peak,
                        // since 100 < 120.
                        if (cluster.Count > 1 && cluster[0].Intensity < (cluster[1].Intensity * 0.30))// obs 30% da unscharf gemessen wird im ersten peak oft kein peak gefunden oder er ist kleiner obwohl er eigentlich nen peak sein müsste?
                        {
                            if (point2Cluster.ContainsKey(cluster[0].Position))
                            {
                                if (point2Cluster[cluster[0].Position].Count > 1)
                                {
                                    point2Cluster[cluster[0].Position].Remove(charge);
                                }
                                else
                                {
                                    residualPeaks.Add(cluster[0]);
                                }
                                cluster.RemoveAt(0);
                            }
                            else
                            {
                                DebugLogMessage("Error in C12 deisotoping");
                            }
                        }

                        // Walks neighbouring isotopes and adds single-cluster peaks whose
                        // intensity pattern fits, comparing each step's difference with the
                        // previous one.
                        bool lastFalling = false;
                        double lastDelta = Math.Abs(cluster[0].Intensity - cluster[1].Intensity);
                        for (int i = 1; i < cluster.Count; i++)
                        {
                            double intensityDelta = Math.Abs(cluster[i - 1].Intensity - cluster[i].Intensity);
                            if (cluster[i - 1].Intensity < cluster[i].Intensity)
                            {
                                // A rise counts after a fall, when the jump exceeds twice the
                                // previous difference, or when the previous peak is above 95% of
                                // the current one. For example, 100 to 103 qualifies, since 97.85
                                // < 100.
                                if (lastFalling || intensityDelta > lastDelta * 2.0 || cluster[i].Intensity * 0.95 < cluster[i - 1].Intensity)
                                {
                                    if (point2Cluster[cluster[i].Position].Count == 1)
                                    {
                                        this.AddSinglePeak(cluster[i], charge, ret); //verschieben der gefundenen isotopen in Hauptset
                                    }
                                    lastFalling = false;
                                }
                            }
                            else
                            {
                                // A fall keeps the peak if it stays above 80% of the previous one,
                                // so 100 to 85 is added and 100 to 70 is not.
                                lastFalling = true;
                                //change further removal..
                                if ((cluster[i - 1].Intensity * 0.8) < cluster[i].Intensity)
                                {
                                    if (point2Cluster[cluster[i].Position].Count == 1)
                                    {
                                        this.AddSinglePeak(cluster[i], charge, ret); //verschieben der gefundenen isotopen in Hauptset
                                    }
                                }
                            }

                            lastDelta = intensityDelta;
                        }
                        //remove last isotope peak, if it assigned to multiple clusters
                        if (cluster.Count < 3)
                        {
                            foreach (AMassCentroid deltaPeak in cluster)
                            {
                                if (point2Cluster[deltaPeak.Position].Count == 1)
                                {
                                    residualPeaks.Add(deltaPeak);
                                }
                            }
                        }
                        else
                        {
                            //add large peaks
                            if (point2Cluster[cluster.ElementAt(0).Position].Count == 1 || point2Cluster[cluster.ElementAt(0).Position].Max() == charge)
                            {
                                // The start peak is added when it belongs to this charge alone or
                                // this is its highest charge, together with the rest of the
                                // cluster when charges are being determined.
                                if (determineCharge)
                                {
                                    foreach (var peak in cluster)
                                        AddSinglePeak(peak, charge, ret);
                                }
                                else
                                AddSinglePeak(cluster.ElementAt(0), charge, ret);
                            }
                        }
                    }//EOF if (cluster.Count > 2)
                    else
                    {
                        foreach (AMassCentroid smallPeak in cluster)
                        {
                            if (point2Cluster[smallPeak.Position].Count == 1)
                            {
                                residualPeaks.Add(smallPeak);
                            }
                        }
                    }
                }//EOF foreach(cluster in ...)
            }//EOF foreach(charge in ...)

            // Residuals are handled from the most intense down, so the cap below keeps the
            // strongest ones.
            var residualSpectrumPeaks = residualPeaks.OrderByDescending(c => c.Intensity).ToList();//Intensity sort order important later... Take care!
            //add most intensive peaks directly, mostly peaks out of the cluster requirement but important as well.
            int maxPeaksToAdd = determineCharge ? residualSpectrumPeaks.Count() : (int)Math.Ceiling((IntensityRankPercentThreshold / 100.0) * residualSpectrumPeaks.Count());

            // The cap is every residual when charges are determined, otherwise ceil(percent/100 ×
            // count); 100% with 7 residuals gives 7, and 0% gives none.
            int alreadyAddedPeaks = 0;
            foreach (var residualPeak in residualSpectrumPeaks)
            {
                if (alreadyAddedPeaks == maxPeaksToAdd)
                {
                    break;
                }
                // Each residual is added once per charge in the configured range, and each pair is
                // added only once.
                this.AddSinglePeakWithAllCharges(residualPeak, ret);
#pragma warning disable
                alreadyAddedPeaks++;
#pragma warning restore
            }
            // The result may list the same position several times, but each with a different
            // charge.
            return ret;
        }
        /// <summary>
        /// Adds a clone carrying the given charge, so the caller's peak object is never changed.
        /// </summary>
        private void AddSinglePeak(AMassCentroid massCentroid, int charge, List<AMassCentroid> finalColl)
        {
            var newPeak = massCentroid.Clone();
            newPeak.Charge = (short)charge;
            // A linear search on position and charge keeps each pair unique in the result.
            if (finalColl.Find(m => m.Charge == newPeak.Charge && m.Position == newPeak.Position) == null)
            {
                finalColl.Add(newPeak);
            }
        }

        /// <summary>
        /// Adds the peak once for every charge from start to end inclusive; {2, 3} adds charges 2
        /// and 3, and start &gt; end adds nothing.
        /// </summary>
        private void AddSinglePeakWithAllCharges(AMassCentroid massCentroid, List<AMassCentroid> finalColl)
        {
            int startingChargeNumber = this.ssChargeStatesStartEnd[0];
            int endCharge = this.ssChargeStatesStartEnd[1];
            for (int charge = startingChargeNumber; charge <= endCharge; charge++)
            {
                AddSinglePeak(massCentroid, charge, finalColl);
            }

        }
        //Process: SS & Finish
        private void ApplyRestrictions(SpectrumMatchesCollection sp)
        {
            // Creates the target containers that are still missing, so later steps can index them
            // without null checks.
            if (sp.resultsFirstSearchTarget == null)
            {
                sp.resultsFirstSearchTarget = new PrecusorResults();
            }

            if (this.PerformSecondSearch && sp.resultsSecondSearchTarget == null)
            {
                sp.resultsSecondSearchTarget = new Dictionary<double, PrecusorResults>();
            }
            if (this.PerformSecondSearch)
            {
                // Each precursor entry is scored by its first score key, or by 1.0 when the entry
                // is empty. Valid scores lie below 1, so empty entries sort last.
                List<KeyValuePair<double, double>> peptideScorePerPrecursorMz = sp.resultsSecondSearchTarget.Select(kvMZ => new KeyValuePair<double, double>(kvMZ.Key, kvMZ.Value.Any() ? kvMZ.Value.First().Key : 1.0)).ToList();
                // Ascending order puts the best-scoring precursors first.
                peptideScorePerPrecursorMz.Sort((p1, p2) => p1.Value.CompareTo(p2.Value));
                // Keeps MaxMultiplePrec entries plus any tied with the last kept score. With a
                // limit of 2 and scores [0.01, 0.02, 0.02, 0.05], endIndex moves from 1 to 2 and
                // only the 0.05 entry is removed.
                int endIndex = this.MaxMultiplePrec - 1;
                if (endIndex < peptideScorePerPrecursorMz.Count)
                {
                    double targetScore = peptideScorePerPrecursorMz[endIndex].Value;
                    for (int i = endIndex + 1; (i < peptideScorePerPrecursorMz.Count); i++)
                    {
                        if (peptideScorePerPrecursorMz[i].Value > targetScore)
                        {
                            break;
                        }
                        endIndex = i;
                    }
                }
                // With fewer entries than the limit, the end index shrinks to the last entry, so
                // nothing is removed.
                endIndex = Math.Min(endIndex, peptideScorePerPrecursorMz.Count - 1);
                for (int i = endIndex + 1; i < peptideScorePerPrecursorMz.Count; i++)
                {
                    sp.resultsSecondSearchTarget.Remove(peptideScorePerPrecursorMz[i].Key);
                }
            }
            if (this.PerformSecondSearch)
            {
                // Empty precursor entries are removed last, including any that were kept under the
                // limit.
                foreach (KeyValuePair<double, PrecusorResults> precursorResults in sp.resultsSecondSearchTarget.Where(kvMz => !kvMz.Value.Any()).ToArray())
                {
                    sp.resultsSecondSearchTarget.Remove(precursorResults.Key);
                }
            }
        }

        /// <summary>
        /// Numbers ranks separately for the first-round list and for each second-search precursor
        /// entry.
        /// </summary>
        private void AssignMSAmandaRanks(SpectrumMatchesCollection sp)
        {
            if (sp.resultsFirstSearchTarget != null)
            {
                doAssignMSAmandaRanks(sp.resultsFirstSearchTarget);
            }
            if (this.PerformSecondSearch && sp.resultsSecondSearchTarget != null)
            {
                foreach (PrecusorResults pResults in sp.resultsSecondSearchTarget.Values)
                {
                    doAssignMSAmandaRanks(pResults);
                }
            }
        }
        /// <summary>
        /// Every peptide under the same score key shares a rank, and ranks rise by one per key in
        /// enumeration order. Keys holding 2, 1 and 3 peptides give ranks 1, 1, 2, 3, 3, 3.
        /// </summary>
        private void doAssignMSAmandaRanks(PrecusorResults pResults)
        {
            int globalMSAmandaRank = 1;
            foreach (List<Peptide> scoreList in pResults.Values)
            {
                for (int i = 0; i < scoreList.Count; i++)
                {
                    scoreList[i].MSAmandaRank = globalMSAmandaRank;
                }
                globalMSAmandaRank++;
            }
        }

        //Process: DecoySearch

        /// <param name="fromTarget">Needs to be modified so that target Peptides stay only, and decoy peptides are transferred to the output. out is unfortunately a reserved name, hence toDecoy</param>
        private void doDecomposeDecoyMatches(PrecusorResults fromTarget, Dictionary<string, string> targetToDecoyMapper, out PrecusorResults toDecoy)
        {
            // The decoy side starts empty but copies the target's candidate count.
            toDecoy = new PrecusorResults();
            toDecoy.numberOfPeptideCandidates = fromTarget.numberOfPeptideCandidates;
            // We have to remove these keys later, but must not edit the dictionary
            // while looping it, hence the list.
            List<double> keysToRemove = new List<double>();
            // The keys are copied so that emptied scores can be handled without disturbing the
            // enumeration.
            foreach (double score in fromTarget.Keys.ToArray())
            {
                List<Peptide> scoreList = fromTarget[score];
                List<Peptide> newDecoyList = new List<Peptide>();
                int index = scoreList.Count;
                // Walking backwards keeps RemoveAt safe; as a result, each decoy list is filled in
                // reverse target order.
                while (--index >= 0)
                {
                    Peptide p = scoreList[index];
                    // A non-null return is that peptide's decoy counterpart for this score.
                    var decoyPeptide = p.DecomposeDecoyMatches(targetToDecoyMapper);
                    if (decoyPeptide != null)
                    {
                        newDecoyList.Add(decoyPeptide);
                    }
                    // A target peptide left with no protein references is no longer a target match
                    // and is removed.
                    if (!p.ProteinReferences.Any())
                    {
                        scoreList.RemoveAt(index);
                    }
                }
                // Only scores that produced decoy peptides get a decoy entry.
                if (newDecoyList.Any())
                {
                    toDecoy.Add(score, newDecoyList);
                }
                if (!scoreList.Any())
                {
                    keysToRemove.Add(score);
                }
            }
            foreach(var key in keysToRemove)
            {
                fromTarget.Remove(key);
            }
        }

        private void DecomposeDecoyMatches(SpectrumMatchesCollection sp)
        {
            // Without decoy search, nothing is split, and FixNullResults later supplies the empty
            // decoy containers.
            if (!this.UseDecoySearch)
            {
                return;
            }

            // Maps each target FASTA path to its decoy path; when a target path repeats, the first
            // pairing is kept.
            Dictionary<string, string> mapTargetToDecoyFastas = new Dictionary<string, string>();
            foreach (FastaDBFile fastaDBFile in this.fastaToSearch)
            {
                if (!mapTargetToDecoyFastas.ContainsKey(fastaDBFile.fastaTarged.FullPath))
                {
                    mapTargetToDecoyFastas.Add(fastaDBFile.fastaTarged.FullPath, fastaDBFile.fastaDecoy.FullPath);
                }
            }

            // Only a non-empty first-round list is split; otherwise the decoy side is created
            // empty below.
            if (sp.resultsFirstSearchTarget.Any())
            {
                PrecusorResults outFirstSearchDecoy;
                this.doDecomposeDecoyMatches(sp.resultsFirstSearchTarget, mapTargetToDecoyFastas, out outFirstSearchDecoy);
                sp.resultsFirstSearchDecoy = outFirstSearchDecoy;
            }
            if (sp.resultsFirstSearchDecoy == null)
            {
                sp.resultsFirstSearchDecoy = new PrecusorResults();
            }

            if (this.PerformSecondSearch)
            {
                Dictionary<double, PrecusorResults> secondSearchDecoy = new Dictionary<double, PrecusorResults>();
                // The keys are copied because entries whose targets all move to the decoy side are
                // removed inside the loop.
                foreach (double mz in sp.resultsSecondSearchTarget.Keys.ToArray())
                {
                    PrecusorResults pRes = sp.resultsSecondSearchTarget[mz];
                    PrecusorResults precursorDecoy;
                    this.doDecomposeDecoyMatches(pRes, mapTargetToDecoyFastas, out precursorDecoy);
                    if (precursorDecoy.Any())
                    {
                        // Decoy entries are kept only for precursors that produced decoy matches.
                        secondSearchDecoy.Add(mz, precursorDecoy);
                    }
                    if (!pRes.Any())
                    {
                        sp.resultsSecondSearchTarget.Remove(mz);
                    }
                }
                sp.resultsSecondSearchDecoy = secondSearchDecoy;
            }
            if (sp.resultsSecondSearchDecoy == null)
            {
                sp.resultsSecondSearchDecoy = new Dictionary<double, PrecusorResults>();
            }

            // Removal runs after the split, so only decoy peptides filed under the same score are
            // compared.
            if (this.SkipTargetMatchIfPresentInDecoyDatabase)
            {
                // remove target results that also exist in the decoy database
                doSkipTargetMatchIfPresentInDecoyDatabase(sp.resultsFirstSearchTarget, sp.resultsFirstSearchDecoy);
                if (this.PerformSecondSearch)
                {
                    // Only precursor keys present on both sides can hold duplicates.
                    var mzKeysInBothKeepOnlyDoubles = new HashSet<double>(sp.resultsSecondSearchTarget.Keys);
                    mzKeysInBothKeepOnlyDoubles.IntersectWith(sp.resultsSecondSearchDecoy.Keys);
                    foreach (double mz in mzKeysInBothKeepOnlyDoubles)
                    {
                        doSkipTargetMatchIfPresentInDecoyDatabase(sp.resultsSecondSearchTarget[mz], sp.resultsSecondSearchDecoy[mz]);
                        // A precursor entry emptied by the removal is dropped.
                        if (sp.resultsSecondSearchTarget[mz].Count() == 0)
                        {
                            sp.resultsSecondSearchTarget.Remove(mz);
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Fills any of the four containers that is still null, so consumers of the results never
        /// have to check for null.
        /// </summary>
        private void FixNullResults(SpectrumMatchesCollection sp)
        {
            if (sp.resultsFirstSearchTarget == null)
            {
                sp.resultsFirstSearchTarget = new PrecusorResults();
            }
            if (sp.resultsFirstSearchDecoy == null)
            {
                sp.resultsFirstSearchDecoy = new PrecusorResults();
            }
            if (sp.resultsSecondSearchDecoy == null)
            {
                sp.resultsSecondSearchDecoy = new Dictionary<double, PrecusorResults>();
            }
            if (sp.resultsSecondSearchTarget == null)
            {
                sp.resultsSecondSearchTarget = new Dictionary<double, PrecusorResults>();
            }
        }
        #endregion
        #region "Helper"
        /// <summary>
        /// Compares only peptides filed under the same score. A target peptide with an equivalent
        /// in the decoy list at that score is removed, and an emptied score is dropped; peptides at
        /// different scores are never compared.
        /// </summary>
        private static void doSkipTargetMatchIfPresentInDecoyDatabase(PrecusorResults prTargets, PrecusorResults prDecoys)
        {
            // For all score values in common
            HashSet<double> sharedScores = new HashSet<double>(prTargets.Keys);
            sharedScores.IntersectWith(prDecoys.Keys);
            foreach (double sharedScore in sharedScores)
            {
                List<Peptide> peptidesTargets = prTargets[sharedScore];
                List<Peptide> peptidesDecoys = prDecoys[sharedScore];
                int index = peptidesTargets.Count;
                while (--index >= 0)
                {
                    if (Peptide.FindEquivalent(peptidesDecoys, peptidesTargets[index]) != null)
                    {
                        peptidesTargets.RemoveAt(index);
                    }
                }
                if (peptidesTargets.Count == 0)
                {
                    prTargets.Remove(sharedScore);
                }
            }
        }/*this methods removes the target if its present in decoy (better pep sequence)
            //at least its what logic dictates */


        private void ForceGC()
        {
            // The first collection queues finalizers, the wait runs them, and the second
            // collection reclaims what they released.
            GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced);
            GC.WaitForPendingFinalizers();
            GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced);
        }
        #endregion

        #region Message Handler
        /// <summary>
        /// The handler is copied to a local before invoking it, so a handler that unsubscribes
        /// between the check and the call cannot cause a null invocation.
        /// </summary>
        private void OnNewMessage(object sender, MessageEventArgs e)
        {
            if (this.MessageNotificationEvent != null)
            {
                MSAmanda.NotificationEventHandler handler = this.MessageNotificationEvent;
                handler(sender, e);
            }
        }
        private void SendAndLogMessage(string message)
        {
            // Plain status messages pass false as the second argument.
            this.OnNewMessage(this, new MessageEventArgs(message, false));
        }

        private void DebugLogMessage(string message)
        {
            // Debug messages pass true as the second argument; otherwise they travel the same
            // path.
            this.OnNewMessage(this, new MessageEventArgs(message, true));
        }
        #endregion

        #endregion
    }
}
