/*
 * Wraps a target database file; the one-argument constructor sets only fastaTarged, so fastaDecoy
 * stays null until assigned.
 */
namespace MIVEVEX.MS_Annika.MS_Amanda.Core
{
    public class FastaDBFile
    {
        public AFastaFile fastaTarged;
        public AFastaFile fastaDecoy;

        public FastaDBFile()
        {

        }

        public FastaDBFile(AFastaFile fastaTarget)
        {
            fastaTarged = fastaTarget;
        }
    }
}
