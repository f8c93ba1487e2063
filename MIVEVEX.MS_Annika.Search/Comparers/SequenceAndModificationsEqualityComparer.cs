/*
 * Compares peptide candidates given as a byte sequence plus a modification array. Sequences must
 * match byte for byte. Modifications are compared position by position only when both arrays are
 * present.
 */
using System;
using System.Collections.Generic;
using MIVEVEX.MS_Annika.MS_Amanda.Utils;

namespace MIVEVEX.MS_Annika.Search.Comparers
{
    public class SequenceAndModificationsEqualityComparer : IEqualityComparer<Tuple<byte[], Modification[]>>
    {
        private static readonly ModificationComparer ModComparer = new ModificationComparer();
        private static readonly SequenceEqualityComparer SeqComparer = new SequenceEqualityComparer();

        public bool Equals(Tuple<byte[], Modification[]> x, Tuple<byte[], Modification[]> y)
        {
            if (x == null)
                return (y == null);

            if (y == null)
                return false;

            // Delegates to the shared SequenceEqualityComparer, which requires equal length and
            // equal bytes and treats two null sequences as equal.
            if (!SeqComparer.Equals(x.Item1, y.Item1))
                return false;

            // If either array is null, the modifications are ignored, so ({1,2}, null) equals
            // ({1,2}, [m]). Arrays of different length are unequal.
            if (x.Item2 != null && y.Item2 != null)
            {
                if (x.Item2.Length != y.Item2.Length)
                    return false;

                for (int i = 0; i < x.Item2.Length; i++)
                {
                    // object.Equals treats two nulls as equal and otherwise calls the
                    // Modification's own Equals.
                    if (!object.Equals(x.Item2[i], y.Item2[i]))
                        return false;
                }
            }
            return true;
        }

        public int GetHashCode(Tuple<byte[], Modification[]> obj)
        {
            // Every tuple gets this comparer's hash, so hashed collections fall back to Equals for
            // each pair.
            return this.GetHashCode();
        }

        /// <summary>
        /// Treats modifications as equal when their titles are equal, with two nulls counting as
        /// equal.
        /// </summary>
        private class ModificationComparer : IEqualityComparer<Modification>
        {
            public bool Equals(Modification x, Modification y)
            {
                if (x == null)
                    return (y == null);

                if (y == null)
                    return false;

                if (!(x.Title.Equals(y.Title)))
                    return false;

                return true;
            }

            public int GetHashCode(Modification obj)
            {
                return this.GetHashCode();
            }
        }
    }
    /// <summary>
    /// Byte-array equality requires the same length and the same byte at each position. GetHashCode
    /// returns the comparer's own hash, so all arrays share one code.
    /// </summary>
    class SequenceEqualityComparer : EqualityComparer<byte[]>
    {
        public override bool Equals(byte[] x, byte[] y)
        {
            if (x == null)
                return (y == null);

            if (y == null || x.Length != y.Length)
                return false;

            for (int i = 0; i < x.Length; i++)
            {
                if (!x[i].Equals(y[i])) return false;
            }
            return true;
        }

        public override int GetHashCode(byte[] obj)
        {
            return this.GetHashCode();
        }
    }
}
