/*
 * Lets sets and dictionaries treat two peptide-match/protein pairs as the same link when workflow
 * id, peptide id and protein unique sequence id all agree, ignoring every other field.
 */
using System;
using System.Collections.Generic;

namespace MIVEVEX.MS_Annika.Search.DataCreators
{
    public class ComparePsmToProteinConnectionsComparer : IEqualityComparer<Tuple<Thermo.PD.EntityDataFramework.TargetPeptideSpectrumMatch, Thermo.PD.EntityDataFramework.TargetProtein>>
    {
        public bool Equals(Tuple<Thermo.PD.EntityDataFramework.TargetPeptideSpectrumMatch, Thermo.PD.EntityDataFramework.TargetProtein> x, Tuple<Thermo.PD.EntityDataFramework.TargetPeptideSpectrumMatch, Thermo.PD.EntityDataFramework.TargetProtein> y)
        {
            // Two null tuples are equal, and one null tuple is never equal to a non-null one.
            if (x == null)
            {
                return (y == null);
            }
            if (y == null)
            {
                return false;
            }

            // Non-null tuples must hold non-null items, since their ids are read directly.
            if (x.Item1.WorkflowID != y.Item1.WorkflowID)
            {
                return false;
            }

            if (x.Item1.PeptideID != y.Item1.PeptideID)
            {
                return false;
            }

            if (x.Item2.UniqueSequenceID != y.Item2.UniqueSequenceID)
            {
                return false;
            }

            return true;
        }

        public int GetHashCode(Tuple<Thermo.PD.EntityDataFramework.TargetPeptideSpectrumMatch, Thermo.PD.EntityDataFramework.TargetProtein> obj)
        {
            // Hashes exactly the three ids that Equals compares, so equal pairs always get equal
            // hash codes.
            return ((17*23 + obj.Item1.WorkflowID.GetHashCode()) * 23 + obj.Item1.PeptideID.GetHashCode()) * 23 +
                   obj.Item2.UniqueSequenceID.GetHashCode();
        }
    }
}
