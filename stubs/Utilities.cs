// Stand-in for the host program's SDK: collection helpers and protein coverage.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Thermo.Magellan.Utilities
{
    public static class EnumerableExtensions
    {
        public static void AddAll<T>(this ICollection<T> collection, IEnumerable<T> items)
        {
            foreach (var item in items)
            {
                collection.Add(item);
            }
        }

        public static void ForEach<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
            {
                action(item);
            }
        }

        /// <summary>Adds the entry unless the key exists; true when it was added.</summary>
        public static bool AddIfNotContainsKey<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, TValue value)
        {
            if (dictionary.ContainsKey(key)) return false;
            dictionary.Add(key, value);
            return true;
        }

        /// <summary>The first element with the largest key; throws on an empty sequence.</summary>
        public static T MaxElement<T, TKey>(this IEnumerable<T> items, Func<T, TKey> key) where TKey : IComparable<TKey> =>
            Extreme(items, key, 1);

        /// <summary>The first element with the smallest key; throws on an empty sequence.</summary>
        public static T MinElement<T, TKey>(this IEnumerable<T> items, Func<T, TKey> key) where TKey : IComparable<TKey> =>
            Extreme(items, key, -1);

        private static T Extreme<T, TKey>(IEnumerable<T> items, Func<T, TKey> key, int sign) where TKey : IComparable<TKey>
        {
            using (var e = items.GetEnumerator())
            {
                if (!e.MoveNext()) throw new InvalidOperationException("Sequence contains no elements");
                var best = e.Current;
                var bestKey = key(best);
                while (e.MoveNext())
                {
                    var currentKey = key(e.Current);
                    if (currentKey.CompareTo(bestKey) * sign > 0)
                    {
                        best = e.Current;
                        bestKey = currentKey;
                    }
                }
                return best;
            }
        }
    }
}

namespace Thermo.Magellan.BL.Reporting.Interfaces.Data
{
    public static class ProteinCoverageCalculator
    {
        /// <summary>Percent of the residues of <paramref name="sequence"/> inside any occurrence of any peptide.</summary>
        public static double Coverage(string sequence, IEnumerable<string> peptides)
        {
            if (string.IsNullOrEmpty(sequence)) return 0d;
            var covered = new bool[sequence.Length];
            foreach (var peptide in peptides.Where(p => !string.IsNullOrEmpty(p)).Distinct())
            {
                for (var start = sequence.IndexOf(peptide, StringComparison.Ordinal); start >= 0;
                     start = sequence.IndexOf(peptide, start + 1, StringComparison.Ordinal))
                {
                    for (var i = start; i < start + peptide.Length; i++) covered[i] = true;
                }
            }
            return 100d * covered.Count(x => x) / sequence.Length;
        }
    }
}
