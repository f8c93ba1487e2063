using System;
using System.Collections.Generic;
using Thermo.PD.EntityDataFramework;

namespace MIVEVEX.MS_Annika.Utils
{
    /// <summary>
    /// Two cross-link/protein pairs are equal when the cross-links share workflow and ID and the
    /// proteins share their sequence ID, so each connection is made once.
    /// </summary>
    public class CrosslinksTargetProteinTupleComparer : IEqualityComparer<Tuple<Crosslinks, TargetProtein>>
    {
        public bool Equals(Tuple<Crosslinks, TargetProtein> x, Tuple<Crosslinks, TargetProtein> y)
        {
            if (ReferenceEquals(x, y))
                return true;
            if (x == null || y == null)
                return false;

            return x.Item1.WorkflowId == y.Item1.WorkflowId &&
                   x.Item1.ID == y.Item1.ID &&
                   x.Item2.UniqueSequenceID == y.Item2.UniqueSequenceID;
        }

        public int GetHashCode(Tuple<Crosslinks, TargetProtein> obj)
        {
            return obj == null ? 0 : HashCode.Combine(obj.Item1.WorkflowId, obj.Item1.ID, obj.Item2.UniqueSequenceID);
        }
    }
}
