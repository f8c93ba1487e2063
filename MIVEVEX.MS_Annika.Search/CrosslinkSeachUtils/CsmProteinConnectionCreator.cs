/*
 * Collects, for each crosslink spectrum match, the proteins that contain its alpha and beta
 * peptides and where each peptide starts, then writes those start positions as stored properties.
 * FindConnectedProteins is called once per peptide and fills one of two maps keyed by CSM id.
 * CreateAndPersistCsmPositions writes both maps, and GetCsmProteinReferences reads them back. The
 * maps keep growing until Reset clears them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MIVEVEX.MS_Annika.MS_Amanda.Utils;
using MIVEVEX.MS_Annika.Search.Data;
using MIVEVEX.MS_Annika.Utils.EntityUtilities;
using Thermo.Magellan.EntityDataFramework;
using Thermo.Magellan.Utilities;
using Thermo.PD.EntityDataFramework;

namespace MIVEVEX.MS_Annika.Search.CrosslinkSeachUtils
{
    /**
     * This class can be used to create the relationship between peptides and proteins. When creating the protein associations, the workflow is as follows:
     * Find all the proteins for this csm
     * Compute the starting position of this csm in all those peptides
     * Save the positions in the db
     */
    public class CsmProteinConnectionCreator<T> where T : ReportProtein
    {
        /// <summary>
        /// The outer key is the FASTA key used in a peptide's ProteinReferences, and the inner key
        /// is the protein id.
        /// </summary>
        private readonly Dictionary<string, Dictionary<int, T>> _fastaToProteinIdToProteinMapping;
        private readonly EntityDataStorageServiceHelper<CrosslinkSpectrumMatch> _edssHelper;
        private readonly Dictionary<int, List<ProteinAndLocation<T>>> _csmIdToProteinAndLocationAlpha;
        private readonly Dictionary<int, List<ProteinAndLocation<T>>> _csmIdToProteinAndLocationBeta;

        public CsmProteinConnectionCreator(Dictionary<string, Dictionary<int, T>> fastaToProteinIdToProteinMapping,
            EntityDataStorageServiceHelper<CrosslinkSpectrumMatch> edssHelper)
        {
            _edssHelper = edssHelper;
            _fastaToProteinIdToProteinMapping = fastaToProteinIdToProteinMapping;
            _csmIdToProteinAndLocationAlpha = new Dictionary<int, List<ProteinAndLocation<T>>>();
            _csmIdToProteinAndLocationBeta = new Dictionary<int, List<ProteinAndLocation<T>>>();
        }
        

        /**
         * Resets the data
         */
        public void Reset()
        {
            _csmIdToProteinAndLocationAlpha.Clear();
            _csmIdToProteinAndLocationBeta.Clear();
        }

        /**
         * Finds the proteins connected to the peptide
         */
        public void FindConnectedProteins(CrosslinkSpectrumMatch csm, Peptide peptide, bool isAlpha)
        {
            foreach (var fastaProteinReferences in peptide.ProteinReferences)
            {
                // Every FASTA key on the peptide must be in the mapping, otherwise the indexer
                // throws.
                var idToProteinDictionary = _fastaToProteinIdToProteinMapping[fastaProteinReferences.Key];
                var proteins = fastaProteinReferences.Value.SelectMany(x => x.Value);
                var csmIdToProteinAndLocation = GetCsmIdToProteinAndLocation(isAlpha);
                foreach (var id in proteins)
                {
                    // Protein ids that are missing from the mapping are skipped, and a CSM gets a
                    // list only when at least one protein is found. Calling this twice for the
                    // same CSM and side appends the proteins again.
                    if (!idToProteinDictionary.TryGetValue(id, out var protein)) continue;
                    csmIdToProteinAndLocation.AddIfNotContainsKey(csm.ID, new List<ProteinAndLocation<T>>());
                    // An ordinal IndexOf returns only the first occurrence, and it returns -1 when
                    // the sequence is not in the protein.
                    var startPosition = protein.Sequence.IndexOf(Encoding.Default.GetString(peptide.Sequence), StringComparison.Ordinal);
                    csmIdToProteinAndLocation[csm.ID].Add(new ProteinAndLocation<T>(protein, startPosition));
                }
            }
        }

        private Dictionary<int, List<ProteinAndLocation<T>>> GetCsmIdToProteinAndLocation(bool isAlpha) =>
            !isAlpha ? _csmIdToProteinAndLocationBeta : _csmIdToProteinAndLocationAlpha;

        /**
         * Persists the found CSM positions of one alpha or beta peptide
         */
        private void CreateAndPersistPositionsForOnePeptide(bool alpha, Dictionary<int, string> data)
        {
            // Writes the property "A in protein" or "B in protein". It passes the string "0", a
            // fixed domain number for each side, and hidden grid visibility.
            var key = alpha ? "A" : "B";
            var maxValue = alpha ? 545 : 1045;
            _edssHelper.UpdatePropertyWithValues(key + " in protein", data, "0",
                maxValue, GridVisibility.Hidden);
        }

        /**
         * Persists the found CSM positions
         */
        public void CreateAndPersistCsmPositions()
        {
            // Positions are joined with semicolons, so starts 12 and 340 give "12;340". CSMs with
            // no protein found have no entry here.
            var alphaData = _csmIdToProteinAndLocationAlpha.ToDictionary(x => x.Key,
                x => string.Join(";",
                    x.Value.Select(y => y.Position)));
            CreateAndPersistPositionsForOnePeptide(true, alphaData);
            
            var betaData = _csmIdToProteinAndLocationBeta.ToDictionary(x => x.Key,
                x => string.Join(";",
                    x.Value.Select(y => y.Position)));
            CreateAndPersistPositionsForOnePeptide(false, betaData);
        }

        public List<ProteinAndLocation<T>> GetCsmProteinReferences(bool alpha, int csmId)
        {
            // Returns the stored list itself, so a caller's changes affect later persistence. An
            // unknown id gets a new empty list.
            return GetCsmIdToProteinAndLocation(alpha).TryGetValue(csmId, out var references) ? references : new List<ProteinAndLocation<T>>();
        }
    }
}
