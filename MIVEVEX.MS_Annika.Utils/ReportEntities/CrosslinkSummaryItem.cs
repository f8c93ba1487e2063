/*
 * A report entity holding per-file counts of cross-links, CSMs, link types, spectra and doublets,
 * exported as the "CrosslinkSummary" table through the entity data framework attributes. Each row
 * is keyed by the pair WorkflowId and Id, and the GridDisplayOptions positions fix the column
 * order. The class holds values only and computes nothing.
 */
using Thermo.Magellan.BL.Data;
using Thermo.Magellan.EntityDataFramework;

namespace MIVEVEX.MS_Annika.Utils.ReportEntities
{
    [EntityExport("BC003559-A615-4B7E-B684-FB94EDA8891A",
        TableName = "CrosslinkSummary",
        DisplayName = "Crosslink Summary",
        Visibility = GridVisibility.None)]
    [PredefinedEntityProperty("PredefinedEntityPropertyNames/Checkable")]
    [PredefinedEntityProperty("PredefinedEntityPropertyNames/Excludable")]
    public class CrosslinkSummaryItem : DynamicEntity
    {
        /// <summary>
        /// WorkflowId and Id together form the row key, in EntityId order 1 then 2, so a pair that
        /// repeats within a report names the same entity.
        /// </summary>
        [EntityProperty(
            DisplayName = "Workflow ID",
            DataPurpose = "ResultItemDataPurpose/WorkflowID")]
        [EntityId(1)]
        public int WorkflowId { get; set; }

        [EntityProperty(
            DisplayName = "ID",
            DataPurpose = "UniqueID")]
        [EntityId(2)]
        public int Id { get; set; }

        [EntityProperty(DisplayName = "File name")]
        [GridDisplayOptions(VisiblePosition = 3)]
        public string FileName { get; set; }

        [EntityProperty(DisplayName = "File path")]
        [GridDisplayOptions(VisiblePosition = 50)]
        public string FilePath { get; set; }

        /// <summary>
        /// The VisiblePosition values group the columns: cross-link counts at 10 to 12, CSM counts
        /// at 20 to 23, link types at 30 and 31, spectra and doublets at 40 and 41, and the file
        /// path last at 50.
        /// </summary>
        [EntityProperty(DisplayName = "# Cross-links")]
        [GridDisplayOptions(VisiblePosition = 10)]
        public int NumFoundCrosslinks { get; set; }

        /// <summary>
        /// The description says this count includes high-confidence cross-links, so it should be no
        /// smaller than NumFoundHighCrosslinks.
        /// </summary>
        [EntityProperty(DisplayName = "# Medium Confidence Cross-links",
            Description = "Cross-links with medium or high confidence.")]
        [GridDisplayOptions(VisiblePosition = 11)]
        public int NumFoundMediumOrHighCrosslinks { get; set; }

        [EntityProperty(DisplayName = "# High Confidence Cross-links")]
        [GridDisplayOptions(VisiblePosition = 12)]
        public int NumFoundHighCrosslinks { get; set; }

        /// <summary>
        /// NumFoundCsms counts every CSM, while NumTopCsms (shown as "# CSMs") counts the spectra
        /// in which a CSM was found.
        /// </summary>
        [EntityProperty(DisplayName = "# All CSMs",
            Description =
                "The total number of CSMs. With default settings, only the top CSM is exported, but can be changed in MS Annika Validator.")]
        [GridDisplayOptions(VisiblePosition = 20)]
        public int NumFoundCsms { get; set; }

        [EntityProperty(DisplayName = "# CSMs",
            Description = "The number of Spectra in which a csm was identified. ")]
        [GridDisplayOptions(VisiblePosition = 21)]
        public int NumTopCsms { get; set; }

        [EntityProperty(DisplayName = "# Medium Confidence CSMs",
            Description = "CSMs with medium or high confidence.")]
        [GridDisplayOptions(VisiblePosition = 22)]
        public int NumMediumCsms { get; set; }

        [EntityProperty(DisplayName = "# High Confidence CSMs",
            Description = "CSMs with high confidence.")]
        [GridDisplayOptions(VisiblePosition = 23)]
        public int NumHighCsms { get; set; }

        [EntityProperty(DisplayName = "# Interlink CSMs")]
        [GridDisplayOptions(VisiblePosition = 30)]
        public int NumFoundInterlinks { get; set; }

        [EntityProperty(DisplayName = "# Intralinks CSMs")]
        [GridDisplayOptions(VisiblePosition = 31)]
        public int NumFoundIntralinks { get; set; }

        [EntityProperty(DisplayName = "# Crosslink Spectra")]
        [GridDisplayOptions(VisiblePosition = 40)]
        public int NumIdentifiedSpectra { get; set; }

        [EntityProperty(DisplayName = "# found Doublets")]
        [GridDisplayOptions(VisiblePosition = 41)]
        public int NumFoundDoublets { get; set; }


        /// <summary>
        /// Leaves both key properties at 0 and every count at 0.
        /// </summary>
        public CrosslinkSummaryItem()
        {
        }

        /// <summary>
        /// Sets only the key. The counts stay 0 and the file strings stay null until they are
        /// assigned.
        /// </summary>
        public CrosslinkSummaryItem(int workflowId, int id)
        {
            this.WorkflowId = workflowId;
            this.Id = id;
        }
    }
}
