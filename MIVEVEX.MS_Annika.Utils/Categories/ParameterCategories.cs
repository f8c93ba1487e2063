/*
 * Holds string constants that name the search engine, its detector, search and validator nodes,
 * and the headings under which each node's parameters are grouped. Because every member is const,
 * its value is copied into each assembly that compiles against it, so changing a string takes
 * effect there only after that assembly is rebuilt.
 */
using Thermo.Magellan.Utilities;

namespace MIVEVEX.MS_Annika.Utils.Categories
{
    /// <summary>
    /// Class containing some final strings as names for parameter grouping
    /// </summary>
    public static class ParameterCategories
    {
        public const string SearchEngineName = "MS Annika";
        public const string DetectorNode = "MS Annika Detector";
        public const string SearchNode = "MS Annika Search";
        public const string ValidatorNode = "MS Annika Validator";

        /// <summary>
        /// Detector headings: the unnumbered ConfigCrosslinker is kept apart from the numbered
        /// headings that follow it.
        /// </summary>
        public static class DetectorNodeParameterCategories
        {
            public const string ConfigCrosslinker = "Crosslinker Settings";

            public const string InputData = "1. Settings";
            public const string Crosslinker = "2. Crosslinker Settings";
            public const string Identification = "3. Doublet Selection";
            public const string DoubletDuplicateElimination = "4. Duplicate Doublet Elimination Parameters";
        }

        /// <summary>
        /// Search headings: the two Config entries and the six remaining entries are separate sets
        /// of names, and each set numbers its entries on its own.
        /// </summary>
        public static class SearchNodeParameterCategories
        {
            public const string ConfigPerformance = "1. Performance Settings";
            public const string ConfigAdditional = "2. Additional Settings";

            public const string InputData = "1. Settings";
            public const string CrosslinkSettings = "2. Crosslink Search Settings";
            public const string Scoring = "3. Scoring Settings";
            public const string Decoy = "4. Decoy Settings";
            public const string StatMods = "3. Static Modifications";
            public const string DynMods = "4. Dynamic Modifications";
            public const string AdditionalSettings = "5. Additional Settings";
            public const string Performance = "6. Performance Settings";
        }

        /// <summary>
        /// Validator headings run from the CSM-level FDR step through the crosslink-level step to
        /// additional parameters.
        /// </summary>
        public static class ValidatorNodeParameterCategories
        {
            public const string CsmLevelFdr = "1. CSM-level FDR calculation";
            public const string CrosslinkLevelFdr = "2. Crosslink-level FDR Calculation";
            public const string AdditionalParameters = "3. Additional Parameters";
        }
    }
}
