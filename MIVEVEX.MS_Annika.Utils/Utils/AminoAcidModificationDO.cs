using Thermo.Magellan.Proteomics;

namespace MIVEVEX.MS_Annika.Utils.Utils
{
    /// <summary>
    /// A modification chosen in a node's parameters, reduced to what identifies it among the
    /// persisted modifications: its name and its delta monoisotopic mass.
    /// </summary>
    public class AminoAcidModificationDO
    {
        public string Name { get; }

        public double DeltaMonoisotopicMass { get; }

        public AminoAcidModificationDO(string name, double deltaMonoisotopicMass)
        {
            Name = name;
            DeltaMonoisotopicMass = deltaMonoisotopicMass;
        }

        public AminoAcidModificationDO(ModificationDefinition modification)
            : this(modification.Name, modification.DeltaMonoisotopicMass)
        {
        }
    }
}
