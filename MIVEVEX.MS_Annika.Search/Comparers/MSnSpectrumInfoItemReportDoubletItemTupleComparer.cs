/*
 * Treats two pairs of a spectrum and a doublet report item as the same when they point to the same
 * spectrum in the same spectrum file and to the same doublet item id.
 */
using System;
using System.Collections.Generic;
using MIVEVEX.MS_Annika.Utils.ReportEntities;
using Thermo.PD.EntityDataFramework;

namespace MIVEVEX.MS_Annika.Search.Comparers
{
    class MSnSpectrumInfoItemReportDoubletItemTupleComparer : IEqualityComparer<Tuple<MSnSpectrumInfo, ReportDoubletItem>>
    {
        public bool Equals(Tuple<MSnSpectrumInfo, ReportDoubletItem> x, Tuple<MSnSpectrumInfo, ReportDoubletItem> y)
        {
            // Two null pairs are equal; the items inside a pair are dereferenced without a null
            // check.
            if(x == null) return y == null;
            if (y == null) return false;

            if (x.Item1.SpectrumFileID != y.Item1.SpectrumFileID) return false;
            if (x.Item1.SpectrumID != y.Item1.SpectrumID) return false;
            if (x.Item2.Id != y.Item2.Id) return false;

            return true;
        }

        public int GetHashCode(Tuple<MSnSpectrumInfo, ReportDoubletItem> obj)
        {
            return obj.Item1.GetHashCode() ^ obj.Item2.GetHashCode();
        }
    }
}
