/*
 * Declares three named choices for how a precursor charge is determined.
 */
using System;

namespace MIVEVEX.MS_Annika.MS_Amanda.Core
{
    /// <summary>
    /// Enum representing possible precursor charge determination algorithms
    /// </summary>
    public enum ChargeDeterminationAlgo
    {
        /// <summary>
        /// Implicit value 0, so an unassigned field of this enum reads as this choice.
        /// </summary>
        AMANDA_DETERMINED,

        PD_DETERMINED,
        NO_DEISOTOPING
    }
}
