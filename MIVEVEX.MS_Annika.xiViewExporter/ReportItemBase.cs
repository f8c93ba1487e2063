/*
 * Holds the columns shared by both row layouts and the helpers that read a spectrum match's
 * additional values. The constructor takes the accessions from the crosslink and the score from
 * the match. Derived classes add their own fields and CSV text, and GetHeader picks the header
 * that matches a layout.
 */
namespace MIVEVEX.MS_Annika.xiViewExporter
{
    using System.Collections.Generic;
    using System.Linq;

    using Thermo.Magellan.EntityDataFramework;
    using Thermo.PD.EntityDataFramework;

    public abstract class ReportItemBase
    {
        public abstract string CsvString();
        public string Protein1 { get; protected set; }
        public string Protein2 { get; protected set; }
        public string Decoy1 { get; protected set; }
        public string Decoy2 { get; protected set; }
        public double Score { get; protected set; }
        public int NumberProteinsAlpha { get; protected set; }
        public int NumberProteinsBeta { get; protected set; }

        protected ReportItemBase(CrosslinkSpectrumMatch csm, Crosslinks crosslink)
        {
            Protein1 = crosslink.AccessionA;
            Protein2 = crosslink.AccessionB;
            // The count is one more than the number of semicolons: "P1;P2" gives 2, so Decoy1
            // becomes "FALSE;FALSE"; an empty accession still counts as 1.
            NumberProteinsAlpha = Protein1.Count(x => x == ';') + 1;
            NumberProteinsBeta = Protein2.Count(x => x == ';') + 1;
            Decoy1 =
               string.Join(
                  ";",
                  Enumerable
                     .Repeat("FALSE", NumberProteinsAlpha));
            Decoy2 =
               string.Join(
                  ";",
                  Enumerable
                     .Repeat("FALSE", NumberProteinsBeta));
            Score = ParseScore(csm);
        }

        /// <summary>
        /// Counts a row as decoy when either accession is null or empty, or when either decoy list
        /// holds a TRUE entry.
        /// </summary>
        public bool IsDecoy()
        {
            if (string.IsNullOrEmpty(Protein1) || Decoy1.Contains("TRUE"))
                return true;
            if (string.IsNullOrEmpty(Protein2) || Decoy2.Contains("TRUE"))
                return true;
            return false;
        }

        public static double ParseScore(CrosslinkSpectrumMatch csm)
        {
            if (TryGet(csm, "CombinedScore", out double score))
            {
                return score;
            }
            return 0d;
        }

        /// <summary>
        /// Succeeds only when the key exists and its boxed value is of type T, so a value stored as
        /// another numeric type counts as missing and yields default.
        /// </summary>
        protected static bool TryGet<T>(CrosslinkSpectrumMatch csm, string propertyName, out T value)
        {
            if (csm.AdditionalValues.TryGetValue(propertyName, out var obj) && obj is T typedValue)
            {
                value = typedValue;
                return true;
            }
            value = default(T);
            return false;
        }

        /// <summary>
        /// Adds the link position to each semicolon-separated Ainprotein or Binprotein value:
        /// "12;40" with position 3 gives "15;43". A part that is not an integer gives -1, and a
        /// missing or non-string property gives an empty string.
        /// </summary>
        protected static string PrepareLinkerPositions(CrosslinkSpectrumMatch csm, bool alpha, int linkerPositionInPeptide = 0)
        {
            var key = alpha ? "Ainprotein" : "Binprotein";
            var list = new List<int>();
            if(TryGet(csm, key, out string propertyString))
            {
                list = propertyString.Split(';')
                    .Select(x => int.TryParse(x, out var position) ? position + linkerPositionInPeptide : -1)
                    .ToList();
            }
            return string.Join(";", list);
        }

        public static string GetHeader(ReportItemKind kind)
        {
            if (kind == ReportItemKind.Basic)
                return BasicReportItem.DoGetHeader();
            if (kind == ReportItemKind.Extended)
                return ExtendedReportItem.DoGetHeader();
            return "";
        }
    }
}
