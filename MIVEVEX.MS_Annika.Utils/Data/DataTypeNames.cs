namespace MIVEVEX.MS_Annika.Utils.Data
{
    public static class DataTypeNames
    {
        /// <summary>
        /// This value equals CrosslinkSpectrumCollection.DataTypeName.
        /// </summary>
        public const string CrossLinkSpectra = "CrossLinkSpectra";
        public const string CrosslinkSpectrumMatches = "CrossLinkSpectrumMatches";
    }
}
