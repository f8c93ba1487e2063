/*
 * Builds one row of the extended CSV layout, adding peptide sequences, peptide positions, link
 * positions, charge, rank, scan ID and masses to the base-class columns. The caller supplies the
 * rank, and several columns hold the same fixed values on every row. CsvString and DoGetHeader
 * list the same 21 columns in the same order.
 */
namespace MIVEVEX.MS_Annika.xiViewExporter
{
    using System.Globalization;

    using Thermo.PD.EntityDataFramework;

    public class ExtendedReportItem : ReportItemBase
    {
        public string PepSeq1 { get; }
        public string PepSeq2 { get; }
        public string PepPos1 { get; }
        public string PepPos2 { get; }
        public int LinkPos1 { get; }
        public int LinkPos2 { get; }
        public int Rank { get; }
        public int Charge { get; }
        public double CrossLinkerModMass { get; }
        public int ScanId { get; }
        public string PeakListFileName { get; }
        public string FragmentTolerance { get; }
        public string IonTypes { get; }
        public double ExpMz { get; }
        public double CalcMz { get; }
        public string PassThreshold { get; }

        public ExtendedReportItem(CrosslinkSpectrumMatch csm, Crosslinks crosslink, int rank) : base(csm, crosslink)
        {
            PepSeq1 = csm.SequenceA;
            PepSeq2 = csm.SequenceB;
            // No link position is added here, so these hold the semicolon-separated Ainprotein and
            // Binprotein values unchanged.
            PepPos1 = PrepareLinkerPositions(csm, true);
            PepPos2 = PrepareLinkerPositions(csm, false);
            LinkPos1 = csm.CrosslinkerPositionA;
            LinkPos2 = csm.CrosslinkerPositionB;
            Charge = csm.ChargeState;
            Rank = rank;
            // This is constant for every row, as are the tolerance, ion types and pass flag below;
            // the peak-list name is left empty.
            CrossLinkerModMass = 158.0038;
            ScanId = csm.ID;
            PeakListFileName = string.Empty;
            FragmentTolerance = "20 ppm";
            IonTypes = "peptide;b;y";
            ExpMz = csm.MonoisotopicMass;
            CalcMz = csm.TheoreticalGroupingMass;
            PassThreshold = "TRUE";
        }

        public override string CsvString()
        {
            // The first two segments end with a comma so the three formatted pieces join into one
            // line; invariant culture keeps periods in the masses and score.
            return string.Format(CultureInfo.InvariantCulture, "{0},{1},{2},{3},{4},{5},{6},{7},",
                      PepSeq1, PepSeq2, PepPos1, PepPos2, LinkPos1, LinkPos2, Protein1, Protein2)
                   + string.Format(CultureInfo.InvariantCulture, "{0},{1},{2},{3},{4},{5},",
                      Rank, Charge, CrossLinkerModMass, ScanId, PeakListFileName, FragmentTolerance)
                   + string.Format(CultureInfo.InvariantCulture, "{0},{1},{2},{3},{4},{5},{6}",
                      IonTypes, ExpMz, CalcMz, Decoy1, Decoy2, Score, PassThreshold);
        }

        public static string DoGetHeader()
        {
            return "PepSeq1,PepSeq2,PepPos1,PepPos2,LinkPos1,LinkPos2,Protein1,Protein2,Rank,Charge" +
                   ",CrossLinkerModMass,ScanId,PeakListFileName,FragmentTolerance,IonTypes,ExpMz,CalcMz,Decoy1,Decoy2" +
                   ",Score,PassThreshold";
        }
    }
}
