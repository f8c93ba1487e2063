/*
 * Searches one FASTA database against a list of spectra; MSAmandaEngine builds one instance per
 * database and round. Search2 reads the target proteins and, with decoy search on, the decoy
 * proteins (plain FASTA, proteins numbered 1, 2, ... in file order), digests them with the enzyme
 * and builds the modified peptides whose mass fits a precursor candidate of some spectrum within
 * the MS1 tolerance. Each such peptide is matched against the spectrum's peaks by its fragment
 * ions within the MS2 tolerance and scored as the binomial probability of matching at least as
 * many ions by chance, so smaller is better. Every spectrum gets one Result whose single entry,
 * keyed by the precursor m/z, keeps the MaxRank best scores.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using MIVEVEX.MS_Annika.MS_Amanda.Utils;

namespace MIVEVEX.MS_Annika.MS_Amanda.Core
{
    public class MSAmanda
    {
        public delegate void NotificationEventHandler(object sender, MessageEventArgs e);

        public event NotificationEventHandler MessageNotificationEvent;

        /// <summary>
        /// The smallest score handed out. A better match would underflow to 0, which the engine
        /// drops as invalid.
        /// </summary>
        private const double MinimumScore = 1e-300;
        /// <summary>
        /// Stands in for the cross-linker when fragment ions are computed: an ion holding the
        /// cross-linked residue carries the partner peptide or a linker stub, so its m/z is not
        /// known, and this mass moves it out of the m/z range to be left out.
        /// </summary>
        private const double CrosslinkSitePlaceholderMass = 1e7;

        #region privFields
        private FastaDBFile fastaDB;
        private Enzyme enzyme;
        private int missedCleavages;
        private List<Spectrum> spectra;
        private bool useDecoy;
        private int maxRank;
        private double coresSelector;
        private List<Modification> modifications;
        private Tolerance ms1Tolerance;
        private Tolerance ms2Tolerance;
        private int maxProteins;
        private bool deisotoping;
        private int maxNeutralLoss;
        private int maxNeutralLossMods;
        private int maxMultiplePrecursors;
        /// <summary>
        /// Per variable modification, only its first this many possible sites (from the
        /// N-terminus) of a peptide are tried.
        /// </summary>
        private int maxModSites;
        private int minPepLength;
        private int maxPepLength;
        /// <summary>
        /// Most variable modifications per peptide, the cross-linker not counted.
        /// </summary>
        private int maxMods;
        /// <summary>
        /// Most occurrences of one variable modification per peptide.
        /// </summary>
        private int maxDynMods;
        private InstrumentSetting instrumentSetting;
        private bool useMonoisotopic;
        /// <summary>
        /// With this on, every peptide carries exactly one modification marked IsCrosslinkModif
        /// (when the list holds one). It marks the link site, and its mass counts neither in the
        /// peptide mass, which the searched precursor holds without the cross-linker, nor in the
        /// fragment ions, whose ions over the site are left out.
        /// </summary>
        private bool isCrosslinkSearch;
        private Modification crosslinkSitePlaceholder;
        #endregion

        public string ExternScratchResultDirectory { get; set; }

        public string ExternDatabaseDirectory { get; set; }

        #region Constructor
        public MSAmanda(FastaDBFile fastaDB, Enzyme enzyme, int missedCleavages, List<Spectrum> spectra, bool useDecoy,
            int maxRank, double coresSelector, List<Modification> modifications, Tolerance ms1Tolerance, Tolerance ms2Tolerance,
            int maxProteins, bool deisotoping, int maxNeutralLoss, int maxNeutralLossMods, int maxMultiplePrecursors,
            int maxModSites, int minPepLength, int maxPepLength, int maxMods, int maxDynMods,
            InstrumentSetting instrumentSetting, bool useMonoisotopic, bool isCrosslinkSearch)
        {
            this.fastaDB = fastaDB;
            this.enzyme = enzyme;
            this.missedCleavages = missedCleavages;
            this.spectra = spectra ?? new List<Spectrum>();
            this.useDecoy = useDecoy;
            this.maxRank = maxRank;
            this.coresSelector = coresSelector;
            this.modifications = (modifications ?? new List<Modification>()).Where(m => m != null).ToList();
            this.ms1Tolerance = ms1Tolerance;
            this.ms2Tolerance = ms2Tolerance;
            this.maxProteins = maxProteins;
            this.deisotoping = deisotoping;
            this.maxNeutralLoss = maxNeutralLoss;
            this.maxNeutralLossMods = maxNeutralLossMods;
            this.maxMultiplePrecursors = maxMultiplePrecursors;
            this.maxModSites = maxModSites;
            this.minPepLength = Math.Min(minPepLength, maxPepLength);
            this.maxPepLength = Math.Max(minPepLength, maxPepLength);
            this.maxMods = maxMods;
            this.maxDynMods = maxDynMods;
            this.instrumentSetting = instrumentSetting ?? new InstrumentSetting();
            this.useMonoisotopic = useMonoisotopic;
            this.isCrosslinkSearch = isCrosslinkSearch;
            crosslinkSitePlaceholder = new Modification("XL", "cross-link site", CrosslinkSitePlaceholderMass,
                CrosslinkSitePlaceholderMass, 'X', false, null, false, false, -1);
        }
        #endregion

        /// <summary>
        /// A peptide with its modifications, the mass its precursor must have and the target and
        /// decoy proteins holding it.
        /// </summary>
        private class Candidate
        {
            public byte[] Sequence;
            public Modification[] Modifications;
            public int MissedCleavages;
            public double Mass;
            public List<int> TargetIds = new List<int>();
            public List<int> DecoyIds = new List<int>();
        }

        #region Search
        /// <summary>
        /// Returns one Result per searched spectrum, in list order; success is false, with no
        /// results, when a FASTA file cannot be read.
        /// </summary>
        public List<Result> Search2(out bool success)
        {
            success = true;
            List<Result> results = new List<Result>();
            List<Spectrum> searchable = spectra.Where(s => s != null && s.Precursor != null && s.Precursor.Charge > 0 && s.Precursor.UnChargedMass > 0).ToList();
            if (!searchable.Any())
            {
                return results;
            }
            List<Tuple<int, string, bool>> proteins = new List<Tuple<int, string, bool>>();
            if (fastaDB == null || fastaDB.fastaTarged == null || fastaDB.fastaTarged.FullPath == null)
            {
                SendMessage("No target FASTA file to search", false);
                success = false;
                return results;
            }
            try
            {
                proteins.AddRange(ReadFasta(fastaDB.fastaTarged.FullPath).Select(p => Tuple.Create(p.Item1, p.Item2, false)));
                if (useDecoy && fastaDB.fastaDecoy != null && fastaDB.fastaDecoy.FullPath != null)
                {
                    proteins.AddRange(ReadFasta(fastaDB.fastaDecoy.FullPath).Select(p => Tuple.Create(p.Item1, p.Item2, true)));
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException || e is NotSupportedException)
            {
                SendMessage("Could not read the FASTA file: " + e.Message, false);
                success = false;
                return results;
            }

            // The precursor candidates of all spectra, sorted by mass, so that peptides fitting
            // none of them are never kept.
            Dictionary<Spectrum, List<Precursor>> precursorsPerSpectrum = searchable.ToDictionary(s => s, GetPrecursorCandidates);
            double[] precursorMasses = precursorsPerSpectrum.Values.SelectMany(l => l.Select(p => p.UnChargedMass)).OrderBy(m => m).ToArray();

            Dictionary<string, Candidate> candidates = new Dictionary<string, Candidate>();
            foreach (Tuple<int, string, bool> protein in proteins)
            {
                foreach (Tuple<int, int, int> peptide in Digest(protein.Item2))
                {
                    AddCandidates(protein.Item2.Substring(peptide.Item1, peptide.Item2 - peptide.Item1), peptide.Item1 == 0,
                        peptide.Item2 == protein.Item2.Length, peptide.Item3, protein.Item1, protein.Item3, candidates, precursorMasses);
                }
            }
            List<Candidate> sortedCandidates = candidates.Values.OrderBy(c => c.Mass).ToList();
            double[] candidateMasses = sortedCandidates.Select(c => c.Mass).ToArray();
            SendMessage(String.Format("Searching {0} spectra against {1} target and {2} decoy proteins with {3} fitting peptides",
                searchable.Count, proteins.Count(p => !p.Item3), proteins.Count(p => p.Item3), sortedCandidates.Count), false);

            foreach (Spectrum spectrum in searchable)
            {
                results.Add(SearchSpectrum(spectrum, precursorsPerSpectrum[spectrum], sortedCandidates, candidateMasses));
            }
            return results;
        }

        /// <summary>
        /// The spectrum's precursor and, when its viable precursor peaks belong to it (their
        /// offset-0 peak is its mass), the other viable peaks with the same charge. Spectra made
        /// from one part of a cross-link keep the viable peaks of the whole, which are not used.
        /// </summary>
        private List<Precursor> GetPrecursorCandidates(Spectrum spectrum)
        {
            Precursor own = spectrum.Precursor.Clone();
            List<Precursor> precursors = new List<Precursor> { own };
            List<ViablePrecursorPeak> viable = spectrum.ViablePrecursorPeaks ?? new List<ViablePrecursorPeak>();
            if (viable.Any(v => v.Offset == 0 && ms1Tolerance.EqualWithTolerance(own.UnChargedMass, v.UnchargedPosition)))
            {
                double proton = ChemicalUtils.Chemicals["p"].Mass(useMonoisotopic);
                foreach (ViablePrecursorPeak peak in viable.Where(v => v.Offset != 0 && v.UnchargedPosition > 0))
                {
                    precursors.Add(new Precursor(peak.UnchargedPosition / own.Charge + proton, own.Charge, own.Intensity, useMonoisotopic) { Rank = own.Rank });
                }
            }
            return precursors;
        }

        private Result SearchSpectrum(Spectrum spectrum, List<Precursor> precursors, List<Candidate> sortedCandidates, double[] candidateMasses)
        {
            PrecusorResults precursorResults = new PrecusorResults();
            Result result = new Result { SpectrumId = spectrum.SpectrumId, Scores = new Dictionary<double, PrecusorResults>() };
            result.Scores.Add(spectrum.Precursor.MOverZ, precursorResults);

            // Each fitting peptide is scored once, with the precursor candidate closest in mass.
            Dictionary<Candidate, Precursor> fitting = new Dictionary<Candidate, Precursor>();
            foreach (Precursor precursor in precursors)
            {
                double lower = ms1Tolerance.CalculateLowerBound(precursor.UnChargedMass);
                double upper = ms1Tolerance.CalculateUpperBound(precursor.UnChargedMass);
                for (int i = LowerIndex(candidateMasses, lower); i < candidateMasses.Length && candidateMasses[i] <= upper; i++)
                {
                    Precursor known;
                    if (!fitting.TryGetValue(sortedCandidates[i], out known) ||
                        Math.Abs(known.UnChargedMass - candidateMasses[i]) > Math.Abs(precursor.UnChargedMass - candidateMasses[i]))
                    {
                        fitting[sortedCandidates[i]] = precursor;
                    }
                }
            }
            precursorResults.numberOfPeptideCandidates = fitting.Count;

            Spectrum scored = spectrum;
            if (deisotoping)
            {
                // A deep copy, so the caller's spectrum keeps all its peaks.
                scored = new Spectrum(spectrum);
                SpectrumProcessor2.DeisotopeSpectrum(scored);
            }
            double[] peaks = scored.Masses.ToArray();
            if (peaks.Length == 0 || !fitting.Any())
            {
                return result;
            }
            double minMz = ms2Tolerance.CalculateLowerBound(peaks[0]);
            double maxMz = ms2Tolerance.CalculateUpperBound(peaks[peaks.Length - 1]);
            // The chance that a random m/z lies within tolerance of some peak: the peaks' windows
            // over the spectrum's m/z range.
            double middle = (peaks[0] + peaks[peaks.Length - 1]) / 2.0;
            double window = ms2Tolerance.CalculateUpperBound(middle) - ms2Tolerance.CalculateLowerBound(middle);
            double chance = Math.Min(0.5, Math.Max(1e-9, peaks.Length * window / (maxMz - minMz + window)));

            foreach (KeyValuePair<Candidate, Precursor> match in fitting)
            {
                Candidate candidate = match.Key;
                Peptide peptide = new Peptide(candidate.Sequence, (Modification[])candidate.Modifications.Clone(), candidate.MissedCleavages, useMonoisotopic);
                Modification[] ionModifications = peptide.Modifications
                    .Select(m => m != null && IsCrosslinkSite(m) ? crosslinkSitePlaceholder : m).ToArray();
                double[] ionsNoNL;
                IonWithNL[] ionsWithNL;
                peptide.CalculateIons(out ionsNoNL, out ionsWithNL, peptide.Sequence, match.Value.Charge, ionModifications,
                    maxNeutralLoss, maxNeutralLossMods, instrumentSetting, minMz, maxMz, useMonoisotopic);
                int nrIons = ionsNoNL.Length + ionsWithNL.Length;
                int matchedIons = ionsNoNL.Count(ion => HasPeak(peaks, ion)) + ionsWithNL.Count(ion => HasPeak(peaks, ion.mz) || ion.Any(mz => HasPeak(peaks, mz)));
                double score = Math.Max(MinimumScore, BinomialTail(nrIons, matchedIons, chance));
                if (matchedIons == 0 || score >= 1.0)
                {
                    continue;
                }
                peptide.Mass = candidate.Mass;
                peptide.Precursor = match.Value.Clone();
                peptide.NrIons = nrIons;
                peptide.MatchedIons = matchedIons;
                peptide.IonsNoNL = ionsNoNL;
                peptide.IonsWithNL = ionsWithNL;
                if (candidate.TargetIds.Any())
                {
                    peptide.UnfinalizedProteinReferences.Add(false, new List<int>(candidate.TargetIds));
                }
                if (candidate.DecoyIds.Any())
                {
                    peptide.UnfinalizedProteinReferences.Add(true, new List<int>(candidate.DecoyIds));
                }
                List<Peptide> samePeptides;
                if (!precursorResults.TryGetValue(score, out samePeptides))
                {
                    samePeptides = new List<Peptide>();
                    precursorResults.Add(score, samePeptides);
                }
                samePeptides.Add(peptide);
            }
            // Only the MaxRank best scores stay; the peptides of one score share its rank.
            while (precursorResults.Count > Math.Max(0, maxRank))
            {
                precursorResults.Remove(precursorResults.Keys.Last());
            }
            int rank = 1;
            foreach (List<Peptide> samePeptides in precursorResults.Values)
            {
                samePeptides.ForEach(p => p.MSAmandaRank = rank);
                rank++;
            }
            return result;
        }

        /// <summary>
        /// True when a peak lies within MS2 tolerance of the ion's m/z.
        /// </summary>
        private bool HasPeak(double[] peaks, double mz)
        {
            double upper = ms2Tolerance.CalculateUpperBound(mz);
            int i = LowerIndex(peaks, ms2Tolerance.CalculateLowerBound(mz));
            return i < peaks.Length && peaks[i] <= upper;
        }

        /// <summary>
        /// Index of the first value not below the bound in an ascending array, or its length.
        /// </summary>
        private static int LowerIndex(double[] sorted, double bound)
        {
            int low = 0;
            int high = sorted.Length;
            while (low < high)
            {
                int mid = (low + high) / 2;
                if (sorted[mid] < bound)
                {
                    low = mid + 1;
                }
                else
                {
                    high = mid;
                }
            }
            return low;
        }

        /// <summary>
        /// P(X &gt;= k) for X binomial with n trials and success chance p, summed in log space;
        /// 1 when k is 0, and 0 when k exceeds n.
        /// </summary>
        private static double BinomialTail(int n, int k, double p)
        {
            if (k <= 0)
            {
                return 1.0;
            }
            if (k > n)
            {
                return 0.0;
            }
            double[] logFactorial = new double[n + 1];
            for (int i = 1; i <= n; i++)
            {
                logFactorial[i] = logFactorial[i - 1] + Math.Log(i);
            }
            double[] logTerms = new double[n - k + 1];
            for (int i = k; i <= n; i++)
            {
                logTerms[i - k] = logFactorial[n] - logFactorial[i] - logFactorial[n - i] + i * Math.Log(p) + (n - i) * Math.Log(1.0 - p);
            }
            double max = logTerms.Max();
            return Math.Min(1.0, Math.Exp(max + Math.Log(logTerms.Sum(t => Math.Exp(t - max)))));
        }
        #endregion

        #region Proteins and peptides
        /// <summary>
        /// The entries of a FASTA file as (ID, sequence), the ID counting entries from 1 in file
        /// order; sequences keep letters only, in upper case.
        /// </summary>
        private static List<Tuple<int, string>> ReadFasta(string path)
        {
            List<Tuple<int, string>> proteins = new List<Tuple<int, string>>();
            StringBuilder sequence = null;
            foreach (string line in File.ReadLines(path))
            {
                if (line.StartsWith(">"))
                {
                    if (sequence != null)
                    {
                        proteins.Add(Tuple.Create(proteins.Count + 1, sequence.ToString()));
                    }
                    sequence = new StringBuilder();
                }
                else if (sequence != null)
                {
                    sequence.Append(line.Where(char.IsLetter).Select(char.ToUpperInvariant).ToArray());
                }
            }
            if (sequence != null)
            {
                proteins.Add(Tuple.Create(proteins.Count + 1, sequence.ToString()));
            }
            return proteins;
        }

        /// <summary>
        /// The peptides of a protein as (start, end exclusive, missed cleavages), within the length
        /// bounds. The enzyme cuts after (offset 1) or before (offset 0) a site residue unless the
        /// residue on the other side of the cut is an inhibitor; "X" cuts everywhere and "" nowhere.
        /// The specificity says which peptide ends must be cuts or protein ends.
        /// </summary>
        private IEnumerable<Tuple<int, int, int>> Digest(string protein)
        {
            string sites = enzyme.CleavageSites ?? "";
            string inhibitors = enzyme.CleavageInhibitors ?? "";
            bool unspecific = sites.Contains('X');
            bool[] cut = new bool[protein.Length + 1];
            cut[0] = true;
            cut[protein.Length] = true;
            for (int p = 1; p < protein.Length; p++)
            {
                cut[p] = unspecific || (enzyme.Offset == 0
                    ? sites.IndexOf(protein[p]) >= 0 && inhibitors.IndexOf(protein[p - 1]) < 0
                    : sites.IndexOf(protein[p - 1]) >= 0 && inhibitors.IndexOf(protein[p]) < 0);
            }
            for (int start = 0; start < protein.Length; start++)
            {
                int internalCuts = 0;
                for (int end = start + 1; end <= protein.Length && end - start <= maxPepLength; end++)
                {
                    if (end - 1 > start && cut[end - 1] && !unspecific)
                    {
                        internalCuts++;
                    }
                    if (internalCuts > missedCleavages)
                    {
                        break;
                    }
                    if (end - start < minPepLength)
                    {
                        continue;
                    }
                    bool specific;
                    switch (enzyme.Specificity)
                    {
                        case Enzyme.CLEAVAGE_SPECIFICITY.SEMI:
                            specific = cut[start] || cut[end];
                            break;
                        case Enzyme.CLEAVAGE_SPECIFICITY.SEMI_N_TERM:
                            specific = cut[start];
                            break;
                        case Enzyme.CLEAVAGE_SPECIFICITY.SEMI_C_TERM:
                            specific = cut[end];
                            break;
                        default:
                            specific = cut[start] && cut[end];
                            break;
                    }
                    if (specific)
                    {
                        yield return Tuple.Create(start, end, internalCuts);
                    }
                }
            }
        }

        /// <summary>
        /// True for the cross-linker's modification in a cross-link search.
        /// </summary>
        private bool IsCrosslinkSite(Modification modification)
        {
            return isCrosslinkSearch && modification.IsCrosslinkModif;
        }

        /// <summary>
        /// True when a modification of the given residue applies to it; a terminal modification
        /// whose residue is no amino acid (such as 'X') applies to any.
        /// </summary>
        private static bool Applies(Modification modification, char residue, bool terminal)
        {
            return modification.AA == residue || (terminal && !ChemicalUtils.AminoAcids.ContainsKey(modification.AA));
        }

        /// <summary>
        /// Adds the modified forms of one peptide occurrence whose mass fits a precursor: fixed
        /// modifications on every site they apply to, and every combination of variable ones within
        /// the limits. Forms already known from another occurrence gain the protein's ID.
        /// </summary>
        private void AddCandidates(string sequence, bool proteinNTerm, bool proteinCTerm, int missed, int proteinId, bool isDecoy,
            Dictionary<string, Candidate> candidates, double[] precursorMasses)
        {
            if (sequence.Any(aa => !ChemicalUtils.AminoAcids.ContainsKey(aa)))
            {
                return;
            }
            int length = sequence.Length;
            Modification[] slots = new Modification[length + 2];
            List<Tuple<int, Modification>> variableSites = new List<Tuple<int, Modification>>();
            foreach (Modification modification in modifications)
            {
                bool terminal = modification.NTerminal || modification.CTerminal;
                List<int> sites = new List<int>();
                if (modification.NTerminal && (!modification.ProteinTerminal || proteinNTerm) && Applies(modification, sequence[0], true))
                {
                    sites.Add(0);
                }
                if (modification.CTerminal && (!modification.ProteinTerminal || proteinCTerm) && Applies(modification, sequence[length - 1], true))
                {
                    sites.Add(length + 1);
                }
                List<int> residueSites = Enumerable.Range(1, length).Where(i => Applies(modification, sequence[i - 1], false)).ToList();
                if (!terminal)
                {
                    sites.AddRange(residueSites);
                }
                if (modification.Fixed || (terminal && modification.SemiFixed))
                {
                    // A semi-fixed modification is fixed at its terminus and variable on its residues.
                    foreach (int site in sites.Where(s => slots[s] == null))
                    {
                        slots[site] = modification;
                    }
                    if (!modification.SemiFixed)
                    {
                        continue;
                    }
                    sites = residueSites;
                }
                variableSites.AddRange(sites.Take(Math.Max(0, maxModSites)).Select(s => Tuple.Create(s, modification)));
            }
            variableSites.RemoveAll(s => slots[s.Item1] != null);
            bool needsCrosslinker = isCrosslinkSearch && modifications.Any(m => m.IsCrosslinkModif);
            byte[] bytes = Encoding.ASCII.GetBytes(sequence);
            double baseMass = ChemicalUtils.CalculatePeptideMass(sequence, useMonoisotopic)
                              + slots.Where(m => m != null && !IsCrosslinkSite(m)).Sum(m => m.Mass(useMonoisotopic));
            int fixedCrosslinkers = slots.Count(m => m != null && IsCrosslinkSite(m));
            Dictionary<Modification, int> perModification = new Dictionary<Modification, int>();

            void Choose(int next, int count, int crosslinkers, double mass)
            {
                if (next == variableSites.Count)
                {
                    if ((!needsCrosslinker || crosslinkers == 1) && FitsPrecursor(precursorMasses, mass))
                    {
                        AddCandidate(bytes, slots, missed, mass, proteinId, isDecoy, candidates);
                    }
                    return;
                }
                Choose(next + 1, count, crosslinkers, mass);
                int site = variableSites[next].Item1;
                Modification modification = variableSites[next].Item2;
                bool crosslinker = IsCrosslinkSite(modification);
                int used;
                perModification.TryGetValue(modification, out used);
                if (slots[site] != null || (crosslinker ? crosslinkers >= 1 : (count >= maxMods || used >= maxDynMods)))
                {
                    return;
                }
                slots[site] = modification;
                perModification[modification] = used + 1;
                Choose(next + 1, crosslinker ? count : count + 1, crosslinker ? crosslinkers + 1 : crosslinkers,
                    crosslinker ? mass : mass + modification.Mass(useMonoisotopic));
                perModification[modification] = used;
                slots[site] = null;
            }
            Choose(0, 0, fixedCrosslinkers, baseMass);
        }

        private static void AddCandidate(byte[] sequence, Modification[] slots, int missed, double mass, int proteinId, bool isDecoy,
            Dictionary<string, Candidate> candidates)
        {
            string key = Encoding.ASCII.GetString(sequence) + "|" + string.Join(",", slots.Select(m => m == null ? "" : m.Title + "#" + m.ID + "#" + m.MonoMass.ToString("R") + "#" + m.NTerminal + m.CTerminal));
            Candidate candidate;
            if (!candidates.TryGetValue(key, out candidate))
            {
                candidate = new Candidate { Sequence = sequence, Modifications = (Modification[])slots.Clone(), MissedCleavages = missed, Mass = mass };
                candidates.Add(key, candidate);
            }
            List<int> ids = isDecoy ? candidate.DecoyIds : candidate.TargetIds;
            if (!ids.Contains(proteinId))
            {
                ids.Add(proteinId);
            }
        }

        /// <summary>
        /// True when the mass lies within MS1 tolerance of some precursor candidate.
        /// </summary>
        private bool FitsPrecursor(double[] precursorMasses, double mass)
        {
            double halfWidth = ms1Tolerance.CalculateUpperBound(mass) - mass;
            for (int i = LowerIndex(precursorMasses, mass - 2 * halfWidth - 1e-9); i < precursorMasses.Length && precursorMasses[i] <= mass + 2 * halfWidth + 1e-9; i++)
            {
                if (ms1Tolerance.EqualWithTolerance(precursorMasses[i], mass))
                {
                    return true;
                }
            }
            return false;
        }
        #endregion

        #region Message Handler
        private void SendMessage(string message, bool isDebug)
        {
            NotificationEventHandler handler = MessageNotificationEvent;
            if (handler != null)
            {
                handler(this, new MessageEventArgs(message, isDebug));
            }
        }
        #endregion
    }
}
