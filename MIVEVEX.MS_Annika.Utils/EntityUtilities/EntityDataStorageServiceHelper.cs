using System.Collections.Generic;
using System.Linq;
using Thermo.Magellan.BL.Processing.Interfaces;
using Thermo.Magellan.EntityDataFramework;

namespace MIVEVEX.MS_Annika.Utils.EntityUtilities
{
    /// <summary>
    /// Writes values of extra (non-declared) properties of entities of type T through the entity
    /// data service. The stored property name is the display name without blanks and symbols, so
    /// "A in protein" is read back as "Ainprotein". Format, position and visibility only describe
    /// the grid column.
    /// </summary>
    public class EntityDataStorageServiceHelper<T> where T : DynamicEntity
    {
        private readonly IEntityDataService _entityDataService;

        public ProcessingNodeInfo NodeInfo { get; }
        public int WorkflowId { get; }

        public EntityDataStorageServiceHelper(IEntityDataService entityDataService, ProcessingNodeInfo nodeInfo, int workflowId)
        {
            _entityDataService = entityDataService;
            NodeInfo = nodeInfo;
            WorkflowId = workflowId;
        }

        /// <summary>
        /// Sets the value of each item whose key is this workflow and the dictionary key.
        /// </summary>
        public void UpdatePropertyWithValues<TValue>(string displayName, IDictionary<int, TValue> values,
            string format = "0", int maxValue = int.MaxValue, GridVisibility visibility = GridVisibility.Detail)
        {
            _entityDataService.UpdateItems(_entityDataService.GetProperty<T, TValue>(ToPropertyName(displayName)), WorkflowId, values);
        }

        /// <summary>
        /// Sets the value of each item whose key is the dictionary key alone.
        /// </summary>
        public void UpdatePropertyWithValuesNoWorkflow<TKey, TValue>(string displayName, IDictionary<TKey, TValue> values,
            string format = "0", int maxValue = int.MaxValue, GridVisibility visibility = GridVisibility.Detail)
        {
            _entityDataService.UpdateItems(_entityDataService.GetProperty<T, TValue>(ToPropertyName(displayName)), values);
        }

        /// <summary>
        /// A confidence column of the project's own, beside the host's MatchConfidence.
        /// </summary>
        public void CreateAndUpdateNonPdConfidenceField<TValue>(IDictionary<int, TValue> confidences, string displayName)
        {
            UpdatePropertyWithValues(displayName, confidences);
        }

        private static string ToPropertyName(string displayName)
        {
            return new string(displayName.Where(char.IsLetterOrDigit).ToArray());
        }
    }
}
