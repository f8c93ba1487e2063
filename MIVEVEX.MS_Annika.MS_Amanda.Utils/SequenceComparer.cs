namespace MIVEVEX.MS_Annika.MS_Amanda.Utils
{
    public static class SequenceComparer
    {
        /// <summary>
        /// Orders residue sequences byte by byte, a shorter sequence before a longer one that
        /// starts with it; "PEP" &lt; "PEPT" &lt; "PET".
        /// </summary>
        public static int Compare(byte[] x, byte[] y)
        {
            int length = x.Length < y.Length ? x.Length : y.Length;
            for (int i = 0; i < length; i++)
            {
                if (x[i] != y[i])
                {
                    return x[i].CompareTo(y[i]);
                }
            }
            return x.Length.CompareTo(y.Length);
        }
    }
}
