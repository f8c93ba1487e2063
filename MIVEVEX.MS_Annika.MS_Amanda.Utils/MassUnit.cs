namespace MIVEVEX.MS_Annika.MS_Amanda.Utils
{
    /// <summary>
    /// Unit of a Tolerance. Dalton and ppm are other spellings of DALTON and PPM; Millimass is
    /// milli-Dalton (mmu).
    /// </summary>
    public enum MassUnit
    {
        DALTON,
        PPM,
        Millimass,
        Dalton = DALTON,
        ppm = PPM
    }
}
