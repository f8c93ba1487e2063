/*
 * Groups the protein hits of a crosslink spectrum match by peptide (alpha or beta) and by target
 * or decoy, each hit a protein paired with an integer position. The constructor fills all four
 * lists from two creators. The getters choose a list by their flags and project it to accession
 * strings.
 */
using System.Collections.Generic;
using System.Linq;
using MIVEVEX.MS_Annika.Search.CrosslinkSeachUtils;
using Thermo.PD.EntityDataFramework;

namespace MIVEVEX.MS_Annika.Search.Data
{
    public class CsmProteinReferences
    {
        public List<ProteinAndLocation<TargetProtein>> AlphaTargets { get; set; }
        public List<ProteinAndLocation<DecoyProtein>> AlphaDecoys { get; set; }
        public List<ProteinAndLocation<TargetProtein>> BetaTargets { get; set; }
        public List<ProteinAndLocation<DecoyProtein>> BetaDecoys { get; set; }

        public CsmProteinReferences(int csmId, CsmProteinConnectionCreator<TargetProtein> targetCreator,
            CsmProteinConnectionCreator<DecoyProtein> decoyCreator)
        {
            // Each creator is asked twice for the same CSM id, with true meaning the alpha peptide
            // and false the beta peptide.
            AlphaTargets = targetCreator.GetCsmProteinReferences(true, csmId);
            AlphaDecoys = decoyCreator.GetCsmProteinReferences(true, csmId);
            BetaTargets = targetCreator.GetCsmProteinReferences(false, csmId);
            BetaDecoys = decoyCreator.GetCsmProteinReferences(false, csmId);
        }

        public IEnumerable<ProteinAndLocation<TargetProtein>> GetTargets(bool alpha)
        {
            return alpha ? AlphaTargets : BetaTargets;
        }

        public IEnumerable<ProteinAndLocation<DecoyProtein>> GetDecoys(bool alpha)
        {
            return alpha ? AlphaDecoys : BetaDecoys;
        }

        public IEnumerable<string> GetAccessions(bool isAlpha, bool isDecoy)
        {
            return (isDecoy ? GetDecoys(isAlpha).Select(x => x.Protein.Accession) : GetTargets(isAlpha).Select(x => x.Protein.Accession));
        }

        public IEnumerable<string> GetCombinedTargetDecoyAccessions(bool isAlpha)
        {
            // Union drops duplicates, so an accession found under both decoy and target proteins
            // appears once. Decoy accessions come first, and the result is evaluated lazily.
            return GetAccessions(isAlpha, true).Union(GetAccessions(isAlpha, false));
        }
    }

    public class ProteinAndLocation<T> where T : ReportProtein
    {
        public T Protein { get; set; }
        public int Position { get; set; }
        public ProteinAndLocation(T protein, int position)
        {
            Protein = protein;
            Position = position;
        }
    }
}
