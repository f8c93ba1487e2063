/*
 * Pairs one spectrum with the crosslink doublets found in it, and gathers such pairs in a list
 * type that carries a fixed data-type name.
 */
using System.Collections.Generic;
using MIVEVEX.MS_Annika.MS_Amanda.Utils;

namespace MIVEVEX.MS_Annika.Utils.Data
{
    public class CrosslinkSpectrumCollection : List<CrosslinkSpectrumDo>
    {
        public const string DataTypeName = "CrossLinkSpectra";
    }


    public class CrosslinkSpectrumDo
    {
        public Spectrum Spectrum { get; }

        public List<CrosslinkDoublets> Doublets { get; }

        public CrosslinkSpectrumDo(Spectrum spectrum, List<CrosslinkDoublets> doublets)
        {
            Spectrum = spectrum;
            Doublets = doublets;
        }
    }
}
