using System;
using System.Collections.Generic;
using System.Linq;

namespace MIVEVEX.MS_Annika.MS_Amanda.Utils
{
    /// <summary>
    /// A peptide candidate matched to a spectrum. Sequence holds the residues as ASCII bytes.
    /// Modifications has Sequence.Length + 2 slots: 0 is the N-terminus, i the i-th residue
    /// (1-based) and Length + 1 the C-terminus; unmodified slots are null.
    /// ProteinReferences maps a FASTA file path to the IDs of the proteins holding the peptide,
    /// split into target (false) and decoy (true) proteins. During the search the references
    /// gather in UnfinalizedProteinReferences until FinalizeProteinReferensies files them under
    /// the searched file's path.
    /// </summary>
    public class Peptide
    {
        public Peptide(byte[] sequence, Modification[] modifications, int missedCleavages, bool useMonoisotopicMass)
        {
            Sequence = sequence;
            Modifications = modifications ?? new Modification[sequence.Length + 2];
            MissedCleavages = missedCleavages;
            Mass = ChemicalUtils.CalculatePeptideMass(System.Text.Encoding.ASCII.GetString(sequence), useMonoisotopicMass)
                   + Modifications.Where(m => m != null).Sum(m => m.Mass(useMonoisotopicMass));
        }

        public byte[] Sequence { get; set; }
        public Modification[] Modifications { get; set; }
        /// <summary>Neutral mass of the modified peptide.</summary>
        public double Mass { get; set; }
        public int MissedCleavages { get; set; }
        /// <summary>The precursor of the spectrum this peptide was matched to.</summary>
        public Precursor Precursor { get; set; }
        /// <summary>1 for the peptides of the best score of a spectrum, 2 for the next and so on.</summary>
        public int MSAmandaRank { get; set; }
        /// <summary>Number of theoretical fragment ions, and how many of them matched a peak.</summary>
        public int NrIons { get; set; }
        public int MatchedIons { get; set; }
        public double[] IonsNoNL { get; set; }
        public IonWithNL[] IonsWithNL { get; set; }
        public Dictionary<string, Dictionary<bool, List<int>>> ProteinReferences { get; set; } = new Dictionary<string, Dictionary<bool, List<int>>>();
        public Dictionary<bool, List<int>> UnfinalizedProteinReferences { get; set; } = new Dictionary<bool, List<int>>();

        /// <summary>
        /// Files the references gathered during the search under the given FASTA path.
        /// </summary>
        public void FinalizeProteinReferensies(string fastaFileName)
        {
            foreach (var references in UnfinalizedProteinReferences)
            {
                AddReferences(fastaFileName, references.Key, references.Value);
            }
            UnfinalizedProteinReferences.Clear();
        }

        public bool HasTargetMatches()
        {
            return ProteinReferences.Values.Concat(new[] { UnfinalizedProteinReferences })
                .Any(r => r.TryGetValue(false, out List<int> ids) && ids.Any());
        }

        /// <summary>
        /// Moves the decoy references to a copy of this peptide, filed under the decoy path that
        /// targetToDecoy gives for their target path, and returns it; null when there are none.
        /// </summary>
        public Peptide DecomposeDecoyMatches(Dictionary<string, string> targetToDecoy)
        {
            Peptide decoy = null;
            foreach (string fasta in ProteinReferences.Keys.ToList())
            {
                if (!ProteinReferences[fasta].TryGetValue(true, out List<int> ids))
                {
                    continue;
                }
                ProteinReferences[fasta].Remove(true);
                if (!ProteinReferences[fasta].Any())
                {
                    ProteinReferences.Remove(fasta);
                }
                if (!ids.Any())
                {
                    continue;
                }
                if (decoy == null)
                {
                    decoy = (Peptide)MemberwiseClone();
                    decoy.ProteinReferences = new Dictionary<string, Dictionary<bool, List<int>>>();
                    decoy.UnfinalizedProteinReferences = new Dictionary<bool, List<int>>();
                }
                decoy.AddReferences(targetToDecoy.TryGetValue(fasta, out string decoyFasta) ? decoyFasta : fasta, true, ids);
            }
            return decoy;
        }

        public void MergeProteinReferencesFrom(Peptide other)
        {
            foreach (var fasta in other.ProteinReferences)
            {
                foreach (var references in fasta.Value)
                {
                    AddReferences(fasta.Key, references.Key, references.Value);
                }
            }
        }

        private void AddReferences(string fasta, bool decoy, IEnumerable<int> ids)
        {
            if (!ProteinReferences.TryGetValue(fasta, out var byKind))
            {
                byKind = new Dictionary<bool, List<int>>();
                ProteinReferences.Add(fasta, byKind);
            }
            if (!byKind.TryGetValue(decoy, out var list))
            {
                list = new List<int>();
                byKind.Add(decoy, list);
            }
            list.AddRange(ids.Where(id => !list.Contains(id)).ToList());
        }

        /// <summary>
        /// The first peptide of the list with the same sequence and modifications, or null.
        /// </summary>
        public static Peptide FindEquivalent(List<Peptide> peptides, Peptide peptide)
        {
            return peptides.FirstOrDefault(p => p.Sequence.SequenceEqual(peptide.Sequence)
                                                && p.Modifications.Length == peptide.Modifications.Length
                                                && p.Modifications.Zip(peptide.Modifications, (a, b) => object.Equals(a, b)).All(e => e));
        }

        /// <summary>
        /// Theoretical fragment ions of the given sequence and modification slots, for every ion
        /// series switched on in the setting and every fragment charge from 1 to charge - 1 (at
        /// least 1), inside [minMz, maxMz]. An ion that can lose water (holding S, T, E or D, when
        /// the setting allows it), ammonia (R, K, N or Q) or a neutral loss of one of its first
        /// maxNumberNeutralLossModifications modifications goes to ionsWithNL with the m/z values
        /// after up to maxNumberNeutralLoss of these losses; all other ions go to ionsNoNL, sorted.
        /// </summary>
        public void CalculateIons(out double[] ionsNoNL, out IonWithNL[] ionsWithNL, byte[] sequence, int charge,
            Modification[] modifications, int maxNumberNeutralLoss, int maxNumberNeutralLossModifications,
            InstrumentSetting setting, double minMz, double maxMz, bool useMonoisotopicMass)
        {
            bool mono = useMonoisotopicMass;
            int length = sequence.Length;
            double h = ChemicalUtils.Chemicals["H"].Mass(mono);
            double co = ChemicalUtils.Chemicals["C"].Mass(mono) + ChemicalUtils.Chemicals["O"].Mass(mono);
            double water = ChemicalUtils.Water(mono);
            double ammonia = ChemicalUtils.Ammonia(mono);
            // Slot masses: residue plus its modification, the termini adding their modifications.
            double[] slotMass = new double[length + 2];
            for (int slot = 0; slot < length + 2; slot++)
            {
                slotMass[slot] = (slot >= 1 && slot <= length ? ChemicalUtils.AminoAcids[(char)sequence[slot - 1]].Mass(mono) : 0.0)
                                 + (modifications[slot] != null ? modifications[slot].Mass(mono) : 0.0);
            }
            double total = slotMass.Sum();
            var noNL = new List<double>();
            var withNL = new List<IonWithNL>();

            void AddIon(double neutralMass, int firstSlot, int lastSlot)
            {
                var losses = new List<double>();
                var residues = Enumerable.Range(firstSlot, lastSlot - firstSlot + 1)
                    .Where(s => s >= 1 && s <= length).Select(s => (char)sequence[s - 1]).ToList();
                if (setting.UseWaterLosses && residues.Any(aa => "STED".IndexOf(aa) >= 0))
                {
                    losses.Add(water);
                }
                if (setting.UseAmmoniaLosses && residues.Any(aa => "RKNQ".IndexOf(aa) >= 0))
                {
                    losses.Add(ammonia);
                }
                losses.AddRange(Enumerable.Range(firstSlot, lastSlot - firstSlot + 1)
                    .Select(s => modifications[s]).Where(m => m != null && m.NeutralLosses.Any(l => l > 0))
                    .Take(maxNumberNeutralLossModifications).SelectMany(m => m.NeutralLosses.Where(l => l > 0)));
                var shifts = SpectrumProcessor2.CombineLosses(losses.Distinct().ToList(), maxNumberNeutralLoss);
                for (int z = 1; z <= Math.Max(1, charge - 1); z++)
                {
                    double mz = ChemicalUtils.CalculateMz(neutralMass, z, mono);
                    if (mz < minMz || mz > maxMz)
                    {
                        continue;
                    }
                    if (shifts.Any())
                    {
                        withNL.Add(new IonWithNL(mz, shifts.Select(s => ChemicalUtils.CalculateMz(neutralMass - s, z, mono))
                            .Where(m => m >= minMz && m <= maxMz).ToArray()));
                    }
                    else
                    {
                        noNL.Add(mz);
                    }
                }
            }

            double prefix = slotMass[0];
            for (int i = 1; i < length; i++)
            {
                // N-terminal fragments hold slots 0..i, C-terminal ones slots i+1..length+1.
                prefix += slotMass[i];
                double b = prefix;
                double y = total - prefix + water;
                if (setting.UseAIons) AddIon(b - co, 0, i);
                if (setting.UseBIons) AddIon(b, 0, i);
                if (setting.UseCIons) AddIon(b + ammonia, 0, i);
                if (setting.UseXIons) AddIon(y + co - 2 * h, i + 1, length + 1);
                if (setting.UseYIons) AddIon(y, i + 1, length + 1);
                if (setting.UseZIons) AddIon(y - ammonia, i + 1, length + 1);
                if (setting.UseZPlusOneIons) AddIon(y - ammonia + h, i + 1, length + 1);
            }
            noNL.Sort();
            ionsNoNL = noNL.ToArray();
            ionsWithNL = withNL.ToArray();
        }
    }
}
