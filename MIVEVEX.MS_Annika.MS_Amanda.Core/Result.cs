/*
 * The search result of one spectrum: its ID and, per searched precursor candidate (keyed by the
 * precursor m/z), the scored peptides. Both members are null until a caller assigns them.
 */
using System.Collections.Generic;

namespace MIVEVEX.MS_Annika.MS_Amanda.Core
{
    public class Result
    {
        public int SpectrumId { get; set; }

        public Dictionary<double, PrecusorResults> Scores { get; set; }
    }
}
