/*
 * Holds a file path and a short name as public fields; the parameterless constructor leaves both
 * null until assigned.
 */
namespace MIVEVEX.MS_Annika.MS_Amanda.Core
{
    public class AFastaFile
    {
        public string FullPath;
        public string NeatName;

        public AFastaFile()
        {

        }

        public AFastaFile(string fullPath, string neatName)
        {
            FullPath = fullPath;
            NeatName = neatName;
        }
    }
}
