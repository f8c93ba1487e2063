namespace MIVEVEX.MS_Annika.MS_Amanda.Utils
{
    /// <summary>
    /// Digestion rule: cleaves at the residues in CleavageSites ("" no cleavage, "X" any residue)
    /// unless the neighbouring residue is in CleavageInhibitors. Offset 1 cleaves after the site
    /// (C-terminal), 0 before it. Specificity says which peptide ends must follow the rule.
    /// </summary>
    public class Enzyme
    {
        public enum CLEAVAGE_SPECIFICITY
        {
            /// <summary>Both ends are cleavage sites.</summary>
            SPECIFIC,
            /// <summary>At least one end is a cleavage site.</summary>
            SEMI,
            /// <summary>The N-terminal end is a cleavage site.</summary>
            SEMI_N_TERM,
            /// <summary>The C-terminal end is a cleavage site.</summary>
            SEMI_C_TERM
        }

        public string Name { get; set; }

        public string CleavageSites { get; set; } = "";

        public string CleavageInhibitors { get; set; } = "";

        public int Offset { get; set; } = 1;

        public CLEAVAGE_SPECIFICITY Specificity { get; set; } = CLEAVAGE_SPECIFICITY.SPECIFIC;
    }
}
