/*
 * Holds the score, id and decoy flag that the false discovery rate calculation consumes, and
 * builds it from a crosslink match. It also merges two separate confidence results into one,
 * keeping the lower level for each id.
 */
using System.Collections.Generic;
using System.Linq;
using MIVEVEX.MS_Annika.Search.Data;
using Thermo.Magellan.Proteomics;

namespace MIVEVEX.MS_Annika.Validator.Data
{
    public class CalculateConfidenceTuple
    {
        public double Score { get; }
        public int Id { get; }
        public bool IsDecoy { get; }

        public CalculateConfidenceTuple(double score, int id, bool isDecoy)
        {
            Score = score;
            Id = id;
            IsDecoy = isDecoy;
        }

        public static CalculateConfidenceTuple Create(double score, int id, bool decoy)
        {
            return new CalculateConfidenceTuple(score, id, decoy);
        }

        /// <summary>
        /// Uses the combined score, and marks the match as a decoy if either peptide is a decoy.
        /// </summary>
        public static CalculateConfidenceTuple FromCsmDo(CrosslinkSpectrumMatchDo csmDo)
        {
            return new CalculateConfidenceTuple(
                csmDo.CombinedScore,
                csmDo.CrosslinkSpectrumMatch.ID,
                csmDo.AlphaDecoy || csmDo.BetaDecoy);
        }

        /// <summary>
        /// Only ids present in both dictionaries are returned; an id found in just one is dropped.
        /// For each kept id, the confidence with the smaller underlying enum value wins.
        /// </summary>
        public static List<System.Tuple<int, MatchConfidence>> CombineAlphaBetaConfidences(Dictionary<int, MatchConfidence> alphaConfidences, Dictionary<int, MatchConfidence> betaConfidences)
        {
            var combinedConfidences = new List<System.Tuple<int, MatchConfidence>>();

            foreach (var id in alphaConfidences.Keys.Intersect(betaConfidences.Keys))
            {
                var alphaConfidence = alphaConfidences[id];
                var betaConfidence = betaConfidences[id];
                combinedConfidences.Add(System.Tuple.Create(id, alphaConfidence < betaConfidence ? alphaConfidence : betaConfidence));
            }

            return combinedConfidences;
        }
    }
}
