/*
 * Builds one seven-column row of the basic CSV layout from a crosslink and one spectrum match. It
 * adds each peptide's link positions within its proteins to the accessions, decoy flags and score
 * set by the base class.
 */
namespace MIVEVEX.MS_Annika.xiViewExporter
{
    using System.Globalization;

    using Thermo.PD.EntityDataFramework;

    public class BasicReportItem : ReportItemBase
    {
        public string CrosslinkPositionsAlpha { get; }
        public string CrosslinkPositionsBeta { get; }

        public BasicReportItem(CrosslinkSpectrumMatch csm, Crosslinks crosslink) : base(csm, crosslink)
        {
            CrosslinkPositionsAlpha = PrepareLinkerPositions(csm, true, csm.CrosslinkerPositionA);
            CrosslinkPositionsBeta = PrepareLinkerPositions(csm, false, csm.CrosslinkerPositionB);
        }

        public override string CsvString()
        {
            // Invariant culture keeps a period as the score's decimal mark, so no comma splits the
            // column.
            return CrosslinkPositionsAlpha + "," + CrosslinkPositionsBeta
                     + "," + Protein1 + "," + string.Format(CultureInfo.InvariantCulture, "{0},{1},{2},{3}", Protein2, Decoy1, Decoy2, Score);
        }

        public static string DoGetHeader()
        {
            return "AbsPos1,AbsPos2,Protein1,Protein2,Decoy1,Decoy2,Score";
        }
    }
}
