/*
 * Assigns each match Low, Medium or High confidence by walking the matches from lowest to highest
 * score while tracking a running decoy-to-target ratio. The ratio covers only the matches not yet
 * visited, so it estimates the false discovery rate at or above the current score. Confidence can
 * only rise as the walk goes on: once a threshold is met, every later, higher-scoring match keeps
 * at least that level. If the input has no targets or no decoys, every match gets Unknown instead.
 * Messages for those cases go through the supplied logging delegate.
 */
using System;
using System.Linq;
using Thermo.Magellan.Proteomics;

namespace MIVEVEX.MS_Annika.Validator
{
    using Data;
    using System.Collections.Generic;

    public class FalseDiscoveryRateCalculator
    {
        public double HighConfidenceThreshold { get; }
        public double MediumConfidenceThreshold { get; }

        public Action<string> SendAndLogMessage { get; }

        public FalseDiscoveryRateCalculator(double highConfidenceThreshold, double mediumConfidenceThreshold, Action<string> sendAndLogMessage)
        {
            HighConfidenceThreshold = highConfidenceThreshold;
            MediumConfidenceThreshold = mediumConfidenceThreshold;
            SendAndLogMessage = sendAndLogMessage;
        }

        public List<Tuple<int, MatchConfidence>> CalculateConfidencesList(List<CalculateConfidenceTuple> tuples)
        {
            // GroupBy creates a key only for flags that occur, so a missing key means no matches
            // of that kind; an empty list has no keys and returns an empty result.
            var countByIsDecoy = tuples
                .GroupBy(x => x.IsDecoy)
                .ToDictionary(x => x.Key, x => x.Count());

            if (!countByIsDecoy.ContainsKey(false))
            {
                SendAndLogMessage("No targets found! Assigning Unknown confidence...");
                return tuples.Select(x => Tuple.Create(x.Id, MatchConfidence.Unknown)).ToList();
            }
            if (!countByIsDecoy.ContainsKey(true))
            {
                SendAndLogMessage("No decoys found! Assigning Unknown confidence...");
                return tuples.Select(x => Tuple.Create(x.Id, MatchConfidence.Unknown)).ToList();
            }
            var confidenceTuples = new List<Tuple<int, MatchConfidence>>();
            var targetCount = countByIsDecoy[false];
            var decoyCount = countByIsDecoy[true];
            // Starts as the ratio over the whole list, because no match has been visited yet.
            var fdr = decoyCount / (double)targetCount;
            var confidence = MatchConfidence.Low;
            var mediumReached = false;
            var highReached = false;
            
            // Example: decoy(1), target(2), target(3) starts at 1/2 = 0.5, so the decoy gets Low.
            // Removing it gives 0/2 = 0, so both targets get High when the high threshold is at
            // least 0.
            foreach (var tuple in  tuples.OrderBy(x => x.Score))
            {
                if (!mediumReached && fdr <= MediumConfidenceThreshold)
                {
                    mediumReached = true;
                    confidence = MatchConfidence.Medium;
                }

                // Also sets the medium flag, so the medium branch can never later lower High back
                // to Medium.
                if (!highReached && fdr <= HighConfidenceThreshold)
                {
                    highReached = true;
                    mediumReached = true;
                    confidence = MatchConfidence.High;
                }

                // Confidence is recorded before the current match is removed from the counts, so
                // its own label includes it in the ratio.
                confidenceTuples.Add(Tuple.Create(tuple.Id, confidence));
                
                // Keep the target count at least 1 to avoid a division by 0.
                if (tuple.IsDecoy)
                {
                    decoyCount--;
                }
                else
                {
                    targetCount = Math.Max(targetCount-1,1);
                }

                // Recomputed over the remaining higher-scoring matches only.
                fdr = decoyCount / (double)targetCount;
            }

            return confidenceTuples;
        }

        /// <summary>
        /// ToDictionary throws ArgumentException if two tuples share an Id.
        /// </summary>
        public Dictionary<int, MatchConfidence> CalculateConfidences(List<CalculateConfidenceTuple> tuples)
        {
            return CalculateConfidencesList(tuples)
                .ToDictionary(x => x.Item1, x => x.Item2);
        }
    }
}
