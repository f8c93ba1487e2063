/*
 * Translates search settings into the objects the search engine consumes: FASTA databases with
 * optional generated decoys, an enzyme with its cleavage specificity, fixed and variable
 * modifications, and mass tolerances. It also picks batch sizes for proteins and spectra from the
 * enzyme and the free physical memory reported by the operating system. ParseEnzyme encodes
 * unspecific cleavage as the site string "X", which GetProteinSpectraNumbers then tests to choose
 * its smallest batches. The modification helpers append to a list owned by the caller, and the
 * non-terminal helper also updates a shared set of residues that already carry a fixed
 * modification.
 */
using System;
using System.Collections.Generic;
using Thermo.Magellan.BL.Data;
using Thermo.Magellan.Proteomics;
using MIVEVEX.MS_Annika.MS_Amanda.Core;
using MIVEVEX.MS_Annika.MS_Amanda.Utils;
using MIVEVEX.MS_Annika.Utils.FastaUtilities;
using System.Text.RegularExpressions;
using System.Linq;
using Thermo.Magellan.MassSpec;

namespace MIVEVEX.MS_Annika.Search.CrosslinkSeachUtils
{
    internal static class InitialiseSearchEngineHelper
    {
        /// <summary>
        /// Returns one entry per file in the parameter, in its enumeration order. When decoySearch
        /// is false, the decoy slot is left unset.
        /// </summary>
        public static List<FastaDBFile> PrepareFastaFiles(FastaFileParameter fastaDatabase, bool decoySearch, Enzyme enzyme, string decoyGenerationStrategy, bool recalculateDecoys)
        {
            List<FastaDBFile> fastaFiles = new List<FastaDBFile>();
            foreach (Thermo.Magellan.BL.Data.FastaFile file in fastaDatabase.Values)
            {
                FastaDBFile fdbFile = new FastaDBFile(new AFastaFile(file.FullPhysicalFileName, file.VirtualFileName));
                if (decoySearch)
                {
                    // The helper is chosen by the strategy string and built for the given enzyme
                    // and file. The result of DoTransform, which receives recalculateDecoys,
                    // becomes the path of a decoy file named "decoy".
                    fdbFile.fastaDecoy = new AFastaFile(
                    FastaFileHelperFactory.GetFastaFileHelperForString(
                        decoyGenerationStrategy, enzyme, file).DoTransform(recalculateDecoys), "decoy");
                }
                fastaFiles.Add(fdbFile);
            }
            return fastaFiles;
        }

        public static Enzyme ParseEnzyme(EnzymeParameter enzymeParam)
        {
            Enzyme enzyme = new Enzyme
            {
                Name = enzymeParam.Enzyme.Name,
                CleavageSites = enzymeParam.Enzyme.CleavageSites,
                CleavageInhibitors = enzymeParam.Enzyme.CleavageInhibitors,
                Offset = enzymeParam.Enzyme.Offset
            };

            // The semi variants only change Specificity. NoCleavage empties the cleavage sites and
            // Unspecific sets them to "X"; both of these, like any other value, leave Specificity
            // as the initializer left it.
            if (enzymeParam.CleavageSpecificity == CleavageSpecificity.SemiNTerminal)
                enzyme.Specificity = Enzyme.CLEAVAGE_SPECIFICITY.SEMI_N_TERM;
            else if (enzymeParam.CleavageSpecificity == CleavageSpecificity.SemiCTerminal)
                enzyme.Specificity = Enzyme.CLEAVAGE_SPECIFICITY.SEMI_C_TERM;
            else if (enzymeParam.CleavageSpecificity == CleavageSpecificity.Semi)
                enzyme.Specificity = Enzyme.CLEAVAGE_SPECIFICITY.SEMI;
            else if (enzymeParam.CleavageSpecificity == CleavageSpecificity.NoCleavage)
                enzyme.CleavageSites = "";
            else if (enzymeParam.CleavageSpecificity == CleavageSpecificity.Unspecific)
                enzyme.CleavageSites = "X";


            return enzyme;
        }

        /// <summary>
        /// Always reports charges 2 to 3; no input affects the result.
        /// </summary>
        public static void GetStartEndChargesSs(out int chargeStart, out int chargeEnd)
        {
            chargeStart = 2;
            chargeEnd = 3;
        }

        public static void GetProteinSpectraNumbers(Enzyme enzyme, out int maxNoProteins, out int maxNoSpectra, int nrOfModifs)
        {
            // Free memory in megabytes. If the performance counter cannot be read, 30000 is
            // assumed, which lands in the largest tier below.
            float memSize;
            try
            {
                using (var counter = new System.Diagnostics.PerformanceCounter("Memory", "Available MBytes"))
                    memSize = counter.NextValue();
            }
            catch (Exception)
            {
                memSize = 30000;
            }

            // Only the "X" site string from unspecific cleavage takes this branch; the empty site
            // string from NoCleavage uses the tiers below. Here the only distinction is whether
            // free memory is below 4096 MB, and the modification count is ignored.
            if (enzyme.CleavageSites == "X")
            {
                if (memSize < (1024d * 4))
                {
                    maxNoProteins = 400;
                    maxNoSpectra = 500;
                }
                else
                {
                    maxNoProteins = 800;
                    maxNoSpectra = 700;
                }
            }
            else
            {
                // The tiers split at 4096, 8192 and 16384 MB, and more than four modifications
                // lowers the spectra limit in each tier. For example, 6000 MB with three
                // modifications gives 8000 proteins and 15000 spectra.
                if (memSize < (1024d * 4))
                {
                    maxNoSpectra = nrOfModifs > 4 ? 5000 : 10000;
                    maxNoProteins = 4000;
                }
                else
                    if (memSize < (1024 * 8))
                    {
                        maxNoSpectra = nrOfModifs > 4 ? 10000 : 15000;
                        maxNoProteins = 8000;
                    }
                    else
                        if (memSize < (1024 * 16))
                        {
                            maxNoSpectra = nrOfModifs > 4 ? 20000 : 30000;
                            maxNoProteins = 25000;
                        }
                        else
                        {
                            maxNoProteins = 25000;
                            maxNoSpectra = nrOfModifs > 4 ? 20000 : 40000;
                        }
            }
            // Any specificity other than fully specific halves the protein limit by integer
            // division. The 6000 MB example with semi cleavage drops to 4000 proteins, and
            // unspecific cleavage below 4096 MB drops from 400 to 200.
            if (enzyme.Specificity != Enzyme.CLEAVAGE_SPECIFICITY.SPECIFIC)
            {
                maxNoProteins = maxNoProteins / 2;
            }
        }

        /// <summary>
        /// Reads a percentage from free text and returns it as a fraction, using the first run of
        /// digits directly followed by a percent sign. A string holding "25%" yields 0.25, and a
        /// null string yields 1.0.
        /// </summary>
        public static double GetRatio(string text)
        {
            if (text == null)
                return 1.0;
            Regex pattern = new Regex(@"(\d+)\%");
            Match match = pattern.Match(text);
            if (match.Groups.Count > 1)
            {
                return (double.Parse(match.Groups[1].Value) / 100);
            }
            return 1.0;
        }
    }

    static class InitializeSearchEngineModificationHelper
    {
        /// <summary>
        /// Skips the whole modification when it is null, has no definition, carries ID -1, has no
        /// residues, or its first residue has ID -1. fixedAAs is shared across calls: a fixed
        /// modification is added only for residues not yet in the set and then claims them, and a
        /// variable modification is dropped on any residue already claimed. With a fixed
        /// modification on C added first, a later variable one on C is ignored; in the other order
        /// both are kept.
        /// </summary>
        public static void AddNonTerminalModification(List<Modification> myModifs, ModificationParameter modif, bool fix, bool nTerm, bool cTerm, HashSet<char> fixedAAs)
        {
            if (modif != null && modif.Modification != null && modif.Modification.ID != -1 && modif.Acids.Length > 0 && modif.Acids[0].ID != -1)
            {
                foreach (AminoAcidDO aa in modif.Acids)
                {
                    // Single throws unless exactly one target of the modification matches this
                    // residue.
                    var target = modif.Modification.ModificationTargets.Single(t => t.AminoAcid.OneLetterCode == aa.OneLetterCode);
                    // Neutral loss masses are copied in the target's enumeration order.
                    double[] neutrals = new double[target.NeutralLosses.Count()];
                    int neutralLossIndex = 0;
                    foreach (var neuLoss in target.NeutralLosses)
                    {
                        neutrals[neutralLossIndex] = neuLoss.MonoisotopicMass;
                        neutralLossIndex++;
                    }
                    if (fix || !fixedAAs.Contains(aa.OneLetterCode))
                    {
                        if (fix)
                        {
                            if (fixedAAs.Contains(aa.OneLetterCode))
                                continue;
                            fixedAAs.Add(aa.OneLetterCode);
                        }
                        myModifs.Add(new Modification(modif.Modification.Abbreviation, modif.Modification.Name, modif.Modification.DeltaMonoisotopicMass, modif.Modification.DeltaAverageMass, aa.OneLetterCode, fix, neutrals, nTerm, cTerm, modif.Modification.ID));
                    }

                }
            }
        }

        /// <summary>
        /// Unlike the non-terminal helper, this adds one entry per listed residue without checking
        /// residue IDs or fixed residues, and it forwards the protein-terminal and semiFixed flags.
        /// An empty residue list adds nothing.
        /// </summary>
        public static void AddTerminalModification(List<Modification> myModifs, ModificationParameter modif, bool fix, bool nTerm, bool cTerm, bool protein, bool semiFixed = false)
        {
            if (modif != null && modif.Modification != null && modif.Modification.ID != -1)
            {
                foreach (AminoAcidDO aa in modif.Acids)
                {
                    var target = modif.Modification.ModificationTargets.Single(t => t.AminoAcid.OneLetterCode == aa.OneLetterCode);
                    double[] neutrals = new double[target.NeutralLosses.Count()];
                    int neutralLossIndex = 0;
                    foreach (var neuLoss in target.NeutralLosses)
                    {
                        neutrals[neutralLossIndex] = neuLoss.MonoisotopicMass;
                        neutralLossIndex++;
                    }
                    myModifs.Add(new Modification(modif.Modification.Abbreviation, modif.Modification.Name, modif.Modification.DeltaMonoisotopicMass, modif.Modification.DeltaAverageMass, target.AminoAcid.OneLetterCode, fix, neutrals, nTerm, cTerm, modif.Modification.ID, protein, semiFixed));
                }
            }
        }
    }

    static class ToleranceHelper
    {
        /// <summary>
        /// Maps the platform tolerance to the engine's units. Daltons and electron volts keep their
        /// value as daltons, ppm stays ppm, and millidaltons are scaled to daltons, so 20 mDa
        /// becomes 0.02 Da. Any other unit is treated as daltons with the value unchanged.
        /// </summary>
        public static Tolerance ToTolerance(this MassToleranceParameter pdTolerance)
        {
            double tolerance = pdTolerance.Value.Tolerance;
            MassUnit unit;
            switch (pdTolerance.Value.Unit)
            {
                case MassToleranceUnit.Daltons:
                case MassToleranceUnit.ElectronVolts:
                    unit = MassUnit.DALTON;
                    break;
                case MassToleranceUnit.PartsPerMillion:
                    unit = MassUnit.PPM;
                    break;
                case MassToleranceUnit.MilliDaltons:
                    tolerance = tolerance * 0.001;
                    unit = MassUnit.DALTON;
                    break;
                default:
                    unit = MassUnit.DALTON;
                    break;
            }
            return new Tolerance(tolerance, unit);
        }
    }
}
