/*
 * Serves a single list of ion-type strings under the descriptor IonOptions through the
 * IDataProvider interface. Lookup by ID or by XML always throws NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Thermo.Magellan.BL.Data;

namespace MIVEVEX.MS_Annika.Utils.DataProviders
{
    public class CrossLinkDataProvider : IDataProvider
    {
        public const string IonOptions = "IonOptions";
        private readonly Dictionary<string, string[]> _selectionValues;

        public string[] DataDescriptors { get; } = { IonOptions };

        public CrossLinkDataProvider(string[] ionTypes)
        {
            // Stores the caller's array as given.
            _selectionValues = new Dictionary<string, string[]>
            {
                { IonOptions, ionTypes }
            };
        }

        public object GetByID(string dataDescriptor, int id)
        {
            throw new NotSupportedException();
        }

        public object GetByValueString(string dataDescriptor, string valueString)
        {
            // Returns the entry equal to valueString, or null when none matches; an unknown
            // descriptor throws inside GetData.
            return GetData(dataDescriptor).Cast<string>().FirstOrDefault(item => valueString == item);
        }

        public object GetByXml(string dataDescriptor, string xmlString)
        {
            throw new NotSupportedException();
        }

        public IEnumerable<object> GetData(string dataDescriptor)
        {
            // Every descriptor other than IonOptions throws NotSupportedException.
            if (_selectionValues.ContainsKey(dataDescriptor))
                return _selectionValues[dataDescriptor];

            throw new NotSupportedException();
        }
    }
}
