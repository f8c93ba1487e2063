/*
 * A hidden report entity, table "ModPos", whose rows carry only the composite key of WorkflowId
 * and Id and no other declared columns.
 */
using MIVEVEX.MS_Annika.MS_Amanda.Utils;
using Thermo.Magellan.BL.Data;
using Thermo.Magellan.EntityDataFramework;

namespace MIVEVEX.MS_Annika.Utils.ReportEntities
{
    [EntityExportAttribute("D1C2E3B0-1891-42D8-965F-A67C40E8C614",
        TableName = "ModPos",
        DisplayName = "ModificationPosition",
        Visibility = GridVisibility.Hidden)]
    public class MyModificationPosition : DynamicEntity
    {
        [EntityProperty(DisplayName = "Workflow ID",
            DataPurpose = "ResultItemDataPurpose/WorkflowID")]
        [EntityId(1)]
        public int WorkflowId { get; set; }

        [EntityProperty(DisplayName = "ID",
            DataPurpose = "UniqueID")]
        [EntityId(2)]
        public int Id { get; set; }


        /// <summary>
        /// The only constructor, so both key properties start at 0 and must be set afterwards.
        /// </summary>
        public MyModificationPosition()
        {
        }
    }
}
