using System;

namespace MIVEVEX.MS_Annika.MS_Amanda.Utils
{
    /// <summary>
    /// A fixed or variable modification of one amino acid, optionally only at the peptide
    /// (NTerminal, CTerminal) or protein (ProteinTerminal) terminus. Masses are mass deltas;
    /// NeutralLosses are the masses its carriers may lose in fragmentation.
    /// </summary>
    public class Modification
    {
        public Modification(string title, string fullName, double monoMass, double avgMass, char aminoAcid,
            bool fixedModification, double[] neutralLosses, bool nTerminal, bool cTerminal, int id,
            bool proteinTerminal = false, bool semiFixed = false)
        {
            Title = title;
            FullName = fullName;
            MonoMass = monoMass;
            AvgMass = avgMass;
            AA = aminoAcid;
            Fixed = fixedModification;
            NeutralLosses = neutralLosses ?? new double[0];
            NTerminal = nTerminal;
            CTerminal = cTerminal;
            ID = id;
            ProteinTerminal = proteinTerminal;
            SemiFixed = semiFixed;
        }

        /// <summary>Short name (abbreviation), as written in modification strings.</summary>
        public string Title { get; }
        public string FullName { get; }
        public double MonoMass { get; }
        public double AvgMass { get; }
        /// <summary>The modified amino acid.</summary>
        public char AA { get; }
        public bool Fixed { get; }
        /// <summary>Fixed only at the given terminus, variable elsewhere.</summary>
        public bool SemiFixed { get; }
        public double[] NeutralLosses { get; }
        public bool NTerminal { get; }
        public bool CTerminal { get; }
        public bool ProteinTerminal { get; }
        /// <summary>ID of the host's modification entity.</summary>
        public int ID { get; }
        /// <summary>Marks the cross-linker's modification, which CSM mass checks leave out.</summary>
        public bool IsCrosslinkModif { get; set; }

        public double Mass(bool mono) => mono ? MonoMass : AvgMass;

        /// <summary>
        /// CSM duplicates are judged by what gets reported: title and modification ID.
        /// </summary>
        public bool IsEqualForCsmReportingDuplicateElimination(Modification other)
        {
            return other != null && Title == other.Title && ID == other.ID;
        }

        /// <summary>
        /// The same chemical change at the same kind of site; the fixed flag does not count.
        /// </summary>
        public override bool Equals(object obj)
        {
            return obj is Modification m && Title == m.Title && FullName == m.FullName && AA == m.AA &&
                   MonoMass == m.MonoMass && NTerminal == m.NTerminal && CTerminal == m.CTerminal &&
                   ProteinTerminal == m.ProteinTerminal && ID == m.ID;
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(Title, AA, MonoMass, ID);
        }
    }
}
