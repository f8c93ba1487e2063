/*
 * Defines when two pairs of a crosslink spectrum match and a report protein count as the same, so
 * duplicate pairs can be removed.
 */
using System;
using System.Collections.Generic;
using Thermo.PD.EntityDataFramework;

namespace MIVEVEX.MS_Annika.Search.Comparers
{
    class CrosslinkSpectrumMatchReportProteinComparer<T> : IEqualityComparer<Tuple<CrosslinkSpectrumMatch, T>> where T : ReportProtein
    {
        /// <summary>
        /// Nulls are compared level by level, with two nulls counting as equal, so two pairs whose
        /// matches are both null are equal whatever their proteins are. Otherwise the matches must
        /// agree on ID and WorkflowId, and the proteins on Accession and UniqueSequenceID.
        /// </summary>
        public bool Equals(Tuple<CrosslinkSpectrumMatch, T> x, Tuple<CrosslinkSpectrumMatch, T> y)
        {
            if (x == null)
                return (y == null);
            if (y == null)
                return false;
            if (x.Item1 == null)
                return (y.Item1 == null);
            if (y.Item1 == null)
                return false;
            if (x.Item2 == null)
                return (y.Item2 == null);
            if (y.Item2 == null)
                return false;
            if (x.Item1.ID != y.Item1.ID)
                return false;
            if (x.Item1.WorkflowId != y.Item1.WorkflowId)
                return false;
            if (x.Item2.Accession != y.Item2.Accession)
                return false;
            if (x.Item2.UniqueSequenceID != y.Item2.UniqueSequenceID)
                return false;
            return true;
        }

        public int GetHashCode(Tuple<CrosslinkSpectrumMatch, T> obj)
        {
            return obj.Item1.GetHashCode() ^ obj.Item2.GetHashCode();
        }
    }
}
