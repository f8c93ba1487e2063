using System;
using System.IO;
using System.Linq;
using System.Text;
using MIVEVEX.MS_Annika.MS_Amanda.Utils;
using Thermo.Magellan.BL.Data;

namespace MIVEVEX.MS_Annika.Utils.FastaUtilities
{
    /// <summary>
    /// Writes the decoy FASTA file of a target FASTA file: one decoy per target entry, in the same
    /// order, so that the n-th decoy belongs to the n-th target.
    /// </summary>
    public class FastaFileHelper
    {
        private readonly bool _pseudoReverse;
        private readonly Enzyme _enzyme;
        private readonly FastaFile _file;

        internal FastaFileHelper(bool pseudoReverse, Enzyme enzyme, FastaFile file)
        {
            _pseudoReverse = pseudoReverse;
            _enzyme = enzyme;
            _file = file;
        }

        /// <summary>
        /// Returns the path of the decoy file beside the target file; an existing one is kept
        /// unless recalculate is set.
        /// </summary>
        public string DoTransform(bool recalculate)
        {
            var target = _file.FullPhysicalFileName;
            var decoyPath = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(target)),
                Path.GetFileNameWithoutExtension(target) + (_pseudoReverse ? "_pseudoreverse" : "_reverse") + "_decoy.fasta");
            if (File.Exists(decoyPath) && !recalculate)
            {
                return decoyPath;
            }
            var decoys = new StringBuilder();
            foreach (var entry in File.ReadAllText(target).Split('>', StringSplitOptions.RemoveEmptyEntries))
            {
                var lines = entry.Split('\n');
                var sequence = string.Concat(lines.Skip(1).SelectMany(l => l.Trim().ToUpperInvariant()).Where(char.IsLetter));
                decoys.Append(">REV_").AppendLine(lines[0].Trim()).AppendLine(_pseudoReverse ? PseudoReverse(sequence) : Reverse(sequence));
            }
            File.WriteAllText(decoyPath, decoys.ToString());
            return decoyPath;
        }

        private static string Reverse(string sequence)
        {
            return new string(sequence.Reverse().ToArray());
        }

        /// <summary>
        /// Reverses each enzymatic peptide but keeps its cleavage residue in place (the last one
        /// when the enzyme cleaves after its site, the first one when it cleaves before), so that
        /// decoy peptides have the masses and termini of the target peptides.
        /// </summary>
        private string PseudoReverse(string sequence)
        {
            var result = new StringBuilder();
            var start = 0;
            for (var i = 0; i <= sequence.Length; i++)
            {
                var cut = i == sequence.Length || (_enzyme.Offset == 1
                    ? i > 0 && _enzyme.CleavageSites.Contains(sequence[i - 1])
                    : i > 0 && _enzyme.CleavageSites.Contains(sequence[i]));
                if (!cut || i == start) continue;
                var peptide = sequence.Substring(start, i - start);
                var keepLast = _enzyme.Offset == 1 && _enzyme.CleavageSites.Contains(peptide[peptide.Length - 1]);
                var keepFirst = _enzyme.Offset != 1 && _enzyme.CleavageSites.Contains(peptide[0]);
                var inner = peptide.Substring(keepFirst ? 1 : 0, peptide.Length - (keepFirst ? 1 : 0) - (keepLast ? 1 : 0));
                result.Append(keepFirst ? peptide.Substring(0, 1) : "").Append(Reverse(inner)).Append(keepLast ? peptide.Substring(peptide.Length - 1) : "");
                start = i;
            }
            return result.ToString();
        }
    }

    public static class FastaFileHelperFactory
    {
        /// <summary>The strategy is "Reverse" or "Pseudo-Reverse" (enzyme-aware).</summary>
        public static FastaFileHelper GetFastaFileHelperForString(string strategy, Enzyme enzyme, FastaFile file)
        {
            switch (strategy)
            {
                case "Reverse": return new FastaFileHelper(false, enzyme, file);
                case "Pseudo-Reverse": return new FastaFileHelper(true, enzyme, file);
                default: throw new ArgumentException("Unknown decoy generation strategy: " + strategy);
            }
        }
    }
}
