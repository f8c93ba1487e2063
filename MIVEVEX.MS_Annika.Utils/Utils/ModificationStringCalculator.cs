/*
 * Builds text forms of the modifications in a Peptide's Modifications array, where index 0 is the
 * N-terminus, the last index is the C-terminus, and a null entry means unmodified. Each entry is
 * written as residue and position followed by the modification title in parentheses, and entries
 * are joined by semicolons. The modified-sequence form lowercases the modified residues instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MIVEVEX.MS_Annika.MS_Amanda.Utils;
using static System.Text.Encoding;
using Thermo.Magellan.Utilities;

namespace MIVEVEX.MS_Annika.Utils.Utils
{
    public static class ModificationStringCalculator
    {
        /// <summary>
        /// pos is a modification index: 0 is the N-terminus, pos equal to sequence length + 1 is the
        /// C-terminus, and residues are 1-based, e.g. pos 3 of "PEPTIDE" gives "P3".
        /// </summary>
        private static string GetAminoAcidForModString(int pos, string sequence)
        {
            // This check comes before indexing, because sequence[pos − 1] would be out of range
            // for the C-terminal position.
            if (pos == sequence.Length + 1)
            {
                return "Cterm";
            }

            if (pos == 0)
            {
                return "Nterm";
            }
            return $"{sequence[pos - 1]}{pos}";
        }

        private static IEnumerable<string> CreateCombinedModificationsForMultiplePeptides(
            IEnumerable<Peptide> peptides)
        {
            // Entries from all peptides are sorted by index alone, so peptides interleave. A
            // modification at 1 in the second peptide comes before one at 3 in the first. OrderBy
            // is stable, so equal indices keep peptide order, and Distinct drops identical
            // strings.
            List<Tuple<int, string>> modStrings = new List<Tuple<int, string>>();
            foreach (var peptide in peptides)
            {
                var posModString = peptide.Modifications
                    .Select((x, i) =>
                    {
                        if (x != null)
                        {
                            return Tuple.Create(i,
                                GetAminoAcidForModString(i, Default.GetString(peptide.Sequence)) + "(" + x.Title +
                                ")");
                        }

                        return null;
                    })
                    .Where(x => x != null);
                modStrings.AddAll(posModString);
            }

            return modStrings.OrderBy(x => x.Item1).Select(x => x.Item2).Distinct();
        }

        public static string CreateModificationsForMultiplePeptides(IEnumerable<Peptide> peptides)
        {
            // No peptides or no modifications give an empty string.
            return string.Join(";",
                CreateCombinedModificationsForMultiplePeptides(peptides));
        }

        private static IEnumerable<string> CreateModificationsStringEnumerable(Peptide peptide, string sequence)
        {
            return peptide.Modifications.Select((x, i) =>
                {
                    if (x != null)
                    {
                        return GetAminoAcidForModString(i, sequence) + "(" + x.Title + ")";
                    }

                    return null;
                })
                .Where(x => x != null);
        }

        public static string CreateModifiedPeptideSequence(Peptide pep)
        {
            var seq = new StringBuilder(pep.Sequence.Length);
            // Indices 0 and the last index are skipped, so terminal modifications leave the output
            // unchanged. For "PEPTIDE" with a modification at index 3 the result is "PEpTIDE".
            for (int i = 1; i < pep.Modifications.Length - 1; i++)
            {
                if (pep.Modifications[i] != null)
                {
                    seq.Append((System.Convert.ToChar(pep.Sequence[i - 1]).ToString()).ToLower());
                }
                else
                {
                    seq.Append(System.Convert.ToChar(pep.Sequence[i - 1]));
                }
            }

            return seq.ToString();
        }
        
        /// <summary>
        /// The sequence argument is used only for residue letters, so it must match the peptide's
        /// length.
        /// </summary>
        public static string CreateModificationStringForPosition(Peptide peptide, string sequence)
        {
            return string.Join(";", CreateModificationsStringEnumerable(peptide, sequence));
        }
    }
}
