using MIVEVEX.MS_Annika.MS_Amanda.Utils;
using MIVEVEX.MS_Annika.Utils.Data;
using Thermo.Magellan.EntityDataFramework;

namespace MIVEVEX.MS_Annika.Utils.ReportEntities
{
    /// <summary>
    /// One doublet pair found in a spectrum, as persisted by the Detector. The Search reads the
    /// items back by spectrum file and scan and connects them to CSMs of the same doublet group.
    /// The ID is the doublet's own ID.
    /// </summary>
    [EntityExport("6F0D3C1A-52E8-4C4B-9A57-2D1E8B7C4F90",
        TableName = "CrosslinkDoublets",
        DisplayName = "Crosslink Doublets",
        Visibility = GridVisibility.ConnectedGridViews)]
    public class ReportDoubletItem : DynamicEntity
    {
        [EntityProperty(DisplayName = "ID",
            DataPurpose = "UniqueID")]
        [EntityId(1)]
        public int Id { get; set; }

        [EntityProperty(DisplayName = "Spectrum ID")]
        [GridDisplayOptions(VisiblePosition = 1)]
        public int SpectrumId { get; set; }

        [EntityProperty(DisplayName = "Spectrum File ID")]
        [GridDisplayOptions(VisiblePosition = 2)]
        public int SpectrumFileId { get; set; }

        [EntityProperty(DisplayName = "Scan Number")]
        [GridDisplayOptions(VisiblePosition = 3)]
        public int ScanNumber { get; set; }

        [EntityProperty(DisplayName = "Doublet Group")]
        [GridDisplayOptions(VisiblePosition = 4)]
        public int DoubletGroup { get; set; }

        /// <summary>
        /// The strategy that found the doublet: "Evidence", "Indication" or "Mango".
        /// </summary>
        [EntityProperty(DisplayName = "Identification Mode")]
        [GridDisplayOptions(VisiblePosition = 5)]
        public string IdentificationMode { get; set; }

        /// <summary>
        /// The peaks found in the spectrum as "L:m/z/charge;H:m/z/charge"; calculated peaks are
        /// left out.
        /// </summary>
        [EntityProperty(DisplayName = "Alpha Peaks")]
        [GridDisplayOptions(VisiblePosition = 6)]
        public string AlphaPeaks { get; set; }

        [EntityProperty(DisplayName = "Beta Peaks")]
        [GridDisplayOptions(VisiblePosition = 7)]
        public string BetaPeaks { get; set; }

        [EntityProperty(DisplayName = "Precursor Mass")]
        [GridDisplayOptions(VisiblePosition = 8, DataFormat = "0.0000")]
        public double PrecursorMass { get; set; }

        [EntityProperty(DisplayName = "Precursor Mass Offset")]
        [GridDisplayOptions(VisiblePosition = 9)]
        public int PrecursorMassOffset { get; set; }

        public ReportDoubletItem()
        {
        }

        public ReportDoubletItem(CrosslinkDoublets doublet, Spectrum spectrum, string identificationMode)
        {
            Id = doublet.DoubletId;
            SpectrumId = spectrum.SpectrumId;
            SpectrumFileId = spectrum.RawFileId;
            ScanNumber = spectrum.ScanNumber;
            DoubletGroup = doublet.DoubletGroup;
            IdentificationMode = identificationMode;
            AlphaPeaks = doublet.Doublets.Alpha.GetHeavyLightString();
            BetaPeaks = doublet.Doublets.Beta.GetHeavyLightString();
            PrecursorMass = doublet.PrecursorMass;
            PrecursorMassOffset = doublet.PrecursorMassOffset;
        }
    }
}
