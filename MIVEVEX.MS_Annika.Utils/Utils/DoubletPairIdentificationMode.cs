/*
 * Three modes for identifying doublet pairs: Evidence, Indication, Combined.
 */
namespace MIVEVEX.MS_Annika.Utils.Utils
{
    public enum DoubletPairIdentificationMode
    {
        Evidence,
        Indication,
        Combined
    }
}
