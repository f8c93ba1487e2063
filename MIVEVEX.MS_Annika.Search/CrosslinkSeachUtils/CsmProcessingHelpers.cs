/*
 * Merges the per-precursor search results back to their real spectra and removes repeated peptide
 * hits. CondenseResults walks the mapping from real spectrum ids to temporary ids and creates one
 * collection per real spectrum. Into it, it appends every first-search target and decoy hit of
 * each temporary id, merging lists that share a key. RemoveDuplicateHits works on a copy of one
 * result set and walks its keys in ascending order. It drops peptides whose sequence and
 * modifications already appeared under a smaller key, and stops keeping keys once topN distinct
 * peptides are seen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MIVEVEX.MS_Annika.MS_Amanda.Core;
using MIVEVEX.MS_Annika.MS_Amanda.Utils;
using MIVEVEX.MS_Annika.Search.Comparers;
using Thermo.Magellan.Utilities;

namespace MIVEVEX.MS_Annika.Search.CrosslinkSeachUtils
{
    public static class CsmProcessingHelpers
    {
        /**
         * Since we search each precursor as own spectrum, we need to combine all results. The dictionary contains
         * for the spectrum ID of the original spectra a collection with all results for this spectrum. The uncondensed
         * results have origin spectrum IDs too. However, they are not identical to the original spectrum ID.
         * This method makes sure that the results of one Spectrum/Precursor are together in one collection.
         * <param name="allResultsUncondensed">The results as they were returned from the search.</param>
         * <param name="specIdToTempSpecIdMapping">The mapping of the original spectrum IDs to the ids returned from the search.</param>
         * <param name="origSpectra">The mapping of ids to the original spectra.</param>
         */
        public static Dictionary<int, SpectrumMatchesCollection> CondenseResults(
            Dictionary<int, SpectrumMatchesCollection> allResultsUncondensed,
            Dictionary<int, List<int>> specIdToTempSpecIdMapping,
            Dictionary<int, Spectrum> origSpectra)
        {
            // Every original id in the mapping gets an entry, even one with no temporary ids. Each
            // of those ids must exist in origSpectra, or the indexer throws.
            var results = new Dictionary<int, SpectrumMatchesCollection>();
            foreach (var origSpecIdToTempSpecId in specIdToTempSpecIdMapping)
            {
                var origSpectrumId = origSpecIdToTempSpecId.Key;
                if (!results.ContainsKey(origSpectrumId))
                {
                    // The second-search dictionaries start empty, and this method does not fill
                    // them.
                    results[origSpectrumId] = new SpectrumMatchesCollection
                    {
                        spectrum = origSpectra[origSpectrumId],
                        resultsFirstSearchTarget = new PrecusorResults(),
                        resultsFirstSearchDecoy = new PrecusorResults(),
                        resultsSecondSearchDecoy = new Dictionary<double, PrecusorResults>(),
                        resultsSecondSearchTarget = new Dictionary<double, PrecusorResults>()
                    };
                }

                // Every temporary id must be a key in allResultsUncondensed, otherwise the indexer
                // throws.
                foreach (var tempSpecId in origSpecIdToTempSpecId.Value)
                {
                    AddAllSearchResultsToCombinedResults(
                        allResultsUncondensed[tempSpecId].resultsFirstSearchTarget,
                        results[origSpectrumId].resultsFirstSearchTarget);

                    AddAllSearchResultsToCombinedResults(
                        allResultsUncondensed[tempSpecId].resultsFirstSearchDecoy,
                        results[origSpectrumId].resultsFirstSearchDecoy);
                }
            }
            return results;
        }

        private static void AddAllSearchResultsToCombinedResults(PrecusorResults searchResults,
            PrecusorResults combinedResults)
        {
            // Hits under a key that is already present are appended to the existing list, so the
            // results of two temporary spectra with the same key end up in one list.
            foreach (var hitEntry in searchResults)
            {
                if (!combinedResults.ContainsKey(hitEntry.Key))
                {
                    combinedResults.Add(hitEntry.Key, new List<Peptide>());
                }
                combinedResults[hitEntry.Key].AddAll(hitEntry.Value);
            }
        }

        /**
         * Remove the duplicate peptides that are created through the creation of the charge states.
         */
        public static PrecusorResults RemoveDuplicateHits(PrecusorResults targetHits,
            SequenceAndModificationsEqualityComparer comparer,
            int topN)
        {
            // An empty input is returned as the same instance, not as a copy.
            if (targetHits.Count == 0) return targetHits;
            var remainingResults = new PrecusorResults
            {
                numberOfPeptideCandidates = targetHits.numberOfPeptideCandidates
            };

            // Each list is copied, so removing peptides below leaves the input's lists untouched.
            foreach (var entry in targetHits)
            {
                remainingResults.Add(entry.Key, new List<Peptide>(entry.Value));
            }

            // All peptides under the smallest key are kept, and they seed the set of seen sequence
            // and modification combinations.
            var minimum = remainingResults.Keys.Min();
            var seenCombinations =
                new HashSet<Tuple<byte[], Modification[]>>(remainingResults[minimum]
                    .Select(p => new Tuple<byte[], Modification[]>(p.Sequence, p.Modifications)),
                    comparer);

            var newCombinations = new HashSet<Tuple<byte[], Modification[]>>(comparer);

            var toRemove = new List<double>();
            var indicesToRemove = new List<int>();
            foreach (var key in remainingResults.Keys.OrderBy(x => x).Skip(1))
            {
                // Once topN distinct combinations have been seen, every larger key is dropped
                // whole. Example with topN 3: key 1.0 holds P and Q, and key 2.0 holds P and R. P
                // is removed from 2.0 and R is added to the set. At key 3.0 the set already has
                // three entries, so 3.0 is removed.
                if (seenCombinations.Count >= topN)
                {
                    toRemove.Add(key);
                }
                else
                {
                    newCombinations.Clear();
                    indicesToRemove.Clear();
                    var peptides = remainingResults[key];
                    for (var i = 0; i < peptides.Count; i++)
                    {
                        var combination = new Tuple<byte[], Modification[]>(peptides[i].Sequence, peptides[i].Modifications);
                        // A peptide is compared only with peptides under smaller keys, so two
                        // equal peptides under the same key both stay.
                        if (!seenCombinations.Contains(combination, comparer))
                        {
                            newCombinations.Add(combination);
                        }
                        else
                        {
                            indicesToRemove.Add(i);
                        }
                    }
        
                    // A key is removed whole if all its peptides were seen before or its list is
                    // empty.
                    if (newCombinations.Count == 0)
                    {
                        toRemove.Add(key);
                    }
                    else
                    {
                        // Indices are removed from highest to lowest, so earlier removals do not
                        // shift the positions still waiting to be removed.
                        indicesToRemove.Reverse();
                        foreach (var index in indicesToRemove)
                        {
                            peptides.RemoveAt(index);
                        }

                        seenCombinations.AddAll(newCombinations);
                    }
                }
            }

            foreach (var k in toRemove)
            {
                remainingResults.Remove(k);
            }

            return remainingResults;
        }
    }
}
