/*
 * Holds per-spectrum search results with no logic of its own; every member starts null until a
 * caller assigns it.
 */
using System.Collections.Generic;
using MIVEVEX.MS_Annika.MS_Amanda.Utils;
    
namespace MIVEVEX.MS_Annika.MS_Amanda.Core
{
    public class SpectrumMatchesCollection
    {
        public Spectrum spectrum { get; set; }
        public Spectrum spectrumCleanedSS;

        public PrecusorResults resultsFirstSearchTarget;
        public PrecusorResults resultsFirstSearchDecoy;

        /// <summary>
        /// Keyed by a double; null until a caller creates the dictionary.
        /// </summary>
        public Dictionary<double, PrecusorResults> resultsSecondSearchTarget;
        public Dictionary<double, PrecusorResults> resultsSecondSearchDecoy;
    }
}
