/*
 * Turns a crosslink match's protein references into strings and position lists for the alpha and
 * beta peptides, split into target and decoy proteins. Positions are crosslink sites within the
 * protein: the peptide's protein position plus the crosslinker position in the peptide.
 * GetProteinAndLocationKeyString concatenates all of these into one key, so matches on the same
 * proteins and sites produce equal strings.
 */
using System.Collections.Generic;
using System.Linq;
using MIVEVEX.MS_Annika.Search.Data;
using Thermo.PD.EntityDataFramework;

namespace MIVEVEX.MS_Annika.Validator.Data
{
    internal class CsmProteinConnectionStringDo
    {
        // Alpha
        public string AlphaTargetAccessions { get; }
        public string AlphaDecoyAccessions { get; }
        public string AlphaTargetDescriptions { get; }
        public List<int> AlphaTargetPositions { get; }
        public List<int> AlphaDecoyPositions { get; }

        // Beta
        public string BetaTargetAccessions { get; }
        public string BetaDecoyAccessions { get; }
        public string BetaTargetDescriptions { get; }
        public List<int> BetaTargetPositions { get; }
        public List<int> BetaDecoyPositions { get; }

        public CsmProteinConnectionStringDo(CrosslinkSpectrumMatchDo csmDo)
        {
            // Alpha
            {
                // Sorting by position keeps target accessions, descriptions and positions in the
                // same order as each other.
                var targets = csmDo.ProteinReferences.AlphaTargets.OrderBy(x => x.Position).ToList();
                var targetProteins = targets.Select(x => x.Protein).ToList();

                var xlPosA = csmDo.CrosslinkSpectrumMatch.CrosslinkerPositionA;
                AlphaTargetAccessions = GetString(targetProteins, x => x.Accession);
                AlphaTargetDescriptions = GetString(targetProteins, x => x.Description);
                // Example: a peptide starting at protein position 100 with crosslinker position 5
                // gives site 105.
                AlphaTargetPositions = targets.Select(x => x.Position + xlPosA).ToList();


                // Decoy references are not sorted and keep their source order.
                AlphaDecoyAccessions =
                    GetString(csmDo.ProteinReferences.AlphaDecoys.Select(x => x.Protein), x => x.Accession);
                AlphaDecoyPositions = csmDo.ProteinReferences.AlphaDecoys.Select(x => x.Position + xlPosA).ToList();
            }

            // Beta
            {
                // The same steps as for alpha, using the beta references and crosslinker position
                // B.
                var targets = csmDo.ProteinReferences.BetaTargets.OrderBy(x => x.Position).ToList();
                var targetProteins = targets.Select(x => x.Protein).ToList();

                var xlPosB = csmDo.CrosslinkSpectrumMatch.CrosslinkerPositionB;
                BetaTargetAccessions = GetString(targetProteins, x => x.Accession);
                BetaTargetDescriptions = GetString(targetProteins, x => x.Description);
                BetaTargetPositions = targets.Select(x => x.Position + xlPosB).ToList();

                BetaDecoyAccessions =
                    GetString(csmDo.ProteinReferences.BetaDecoys.Select(x => x.Protein), x => x.Accession);
                BetaDecoyPositions = csmDo.ProteinReferences.BetaDecoys.Select(x => x.Position + xlPosB).ToList();
            }
        }

        public string GetProteinAndLocationKeyString()
        {
            // Example: alpha targets P1 and P2 at sites 105 and 230, beta target Q1 at site 12, no
            // decoys, gives "P1;P2-_105,230-_Q1-_12-". Alpha always comes first, so swapping the
            // peptides changes the key.
            return $"{AlphaTargetAccessions}-{AlphaDecoyAccessions}_" + string.Join(",", AlphaTargetPositions) + "-" +
                   string.Join(",", AlphaDecoyPositions) + "_" + $"{BetaTargetAccessions}-{BetaDecoyAccessions}_"
                   + string.Join(",", BetaTargetPositions) + "-" + string.Join(",", BetaDecoyPositions);
        }

        /// <summary>
        /// Joins with semicolons; an empty sequence yields an empty string.
        /// </summary>
        private string GetString<T>(IEnumerable<T> proteins, System.Func<T, string> func)
            where T : ReportProtein
        {
            return string.Join(";", proteins.Select(func));
        }
    }
}
