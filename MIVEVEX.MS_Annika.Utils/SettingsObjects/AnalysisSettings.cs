/*
 * Holds the parameters of a cross-link analysis: the MS2 tolerance, the minimum charge, whether to
 * search for cross-link spectra, and the cross-linker. It can also hold the cross-linker as a
 * ModificationParameter and an N-terminal flag. Every property has a public setter, so values can
 * change after construction.
 */
using MIVEVEX.MS_Annika.MS_Amanda.Utils;
using MIVEVEX.MS_Annika.Utils.Data;
using Thermo.Magellan.BL.Data;

namespace MIVEVEX.MS_Annika.Utils.SettingsObjects
{
    public class AnalysisSettings
    {
        public Tolerance Ms2Tolerance { get; set; }
        public int MinimumCharge { get; set; }
        public bool SearchForCrossLinkSpectra { get; set; }
        public Crosslinker Crosslinker { get; set; }
        public ModificationParameter PdCrosslinker { get; set; }
        public bool NtermCrosslinker { get; set; }

        /// <summary>
        /// This shorter constructor leaves PdCrosslinker null and NtermCrosslinker false, so code
        /// that reads either one needs the six-argument form.
        /// </summary>
        public AnalysisSettings(Tolerance ms2Tolerance, int minimumCharge, bool searchForCrossLinkSpectra,
            Crosslinker crosslinker)
        {
            Ms2Tolerance = ms2Tolerance;
            MinimumCharge = minimumCharge;
            SearchForCrossLinkSpectra = searchForCrossLinkSpectra;
            Crosslinker = crosslinker;
        }

        /// <summary>
        /// Sets all six properties.
        /// </summary>
        public AnalysisSettings(Tolerance ms2Tolerance, int minimumCharge, bool searchForCrossLinkSpectra,
            Crosslinker crosslinker,
            ModificationParameter pdCrosslinker, bool ntermCrosslinker)
        {
            Ms2Tolerance = ms2Tolerance;
            MinimumCharge = minimumCharge;
            SearchForCrossLinkSpectra = searchForCrossLinkSpectra;
            Crosslinker = crosslinker;
            PdCrosslinker = pdCrosslinker;
            NtermCrosslinker = ntermCrosslinker;
        }
    }
}
