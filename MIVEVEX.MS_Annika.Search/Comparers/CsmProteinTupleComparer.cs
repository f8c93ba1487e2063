/*
 * Provides two equality comparers for pairs of a crosslink spectrum match and a protein: one
 * generic over report protein types and one fixed to target proteins. Both apply the same rule,
 * treating pairs as equal when the match IDs and the proteins' unique sequence IDs are equal.
 */
using System;
using System.Collections.Generic;
using Thermo.PD.EntityDataFramework;

namespace MIVEVEX.MS_Annika.Search.Comparers
{
    class CsmProteinTupleComparer<T> : IEqualityComparer<Tuple<CrosslinkSpectrumMatch, T>> where T : ReportProtein
    {
        public bool Equals(Tuple<CrosslinkSpectrumMatch, T> x, Tuple<CrosslinkSpectrumMatch, T> y)
        {
            if (x == null)
                return (y == null);
            if (y == null)
                return false;
            // The IDs are compared with Equals, so only their values matter, not which match or
            // protein instances hold them. The null checks above cover only the pairs, not the
            // items inside them.
            if (x.Item1.ID.Equals(y.Item1.ID))
            {
                return x.Item2.UniqueSequenceID.Equals(y.Item2.UniqueSequenceID);
            }

            return false;
        }

        public int GetHashCode(Tuple<CrosslinkSpectrumMatch, T> obj)
        {
            return obj.Item1.GetHashCode() ^ obj.Item2.GetHashCode();
        }
    }


    class CsmTargetProteinTupleComparer : IEqualityComparer<Tuple<CrosslinkSpectrumMatch, TargetProtein>>
    {
        public bool Equals(Tuple<CrosslinkSpectrumMatch, TargetProtein> x, Tuple<CrosslinkSpectrumMatch, TargetProtein> y)
        {
            if (x == null)
                return (y == null);
            if (y == null)
                return false;
            // Same rule as the generic comparer: the match ID is checked first, then the unique
            // sequence ID.
            if (x.Item1.ID.Equals(y.Item1.ID))
            {
                return x.Item2.UniqueSequenceID.Equals(y.Item2.UniqueSequenceID);
            }

            return false;
        }

        public int GetHashCode(Tuple<CrosslinkSpectrumMatch, TargetProtein> obj)
        {
            return obj.Item1.GetHashCode() ^ obj.Item2.GetHashCode();
        }
    }
}
