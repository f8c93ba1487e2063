/*
 * Element, particle and amino acid masses (monoisotopic and average, in Da) and the mass formulas
 * built on them. Chemicals holds the elements H, C, N, O, S, plus "p", the proton, and "i", the
 * mass difference between 13C and 12C, which is the spacing of neighbouring isotope peaks at charge 1.
 * AminoAcids holds residue masses, that is amino acids minus one water.
 */
using System;
using System.Collections.Generic;

namespace MIVEVEX.MS_Annika.MS_Amanda.Utils
{
    public static class ChemicalUtils
    {
        /// <summary>
        /// Peaks are keyed by m/z rounded to this many parts of a Dalton; see GetMassIndex.
        /// </summary>
        private const double MassIndexFactor = 10000.0;

        public static readonly Dictionary<string, Chemical> Chemicals = new Dictionary<string, Chemical>
        {
            { "H", new Chemical("H", 1.00782503207, 1.00794) },
            { "C", new Chemical("C", 12.0, 12.0107) },
            { "N", new Chemical("N", 14.0030740048, 14.0067) },
            { "O", new Chemical("O", 15.99491461956, 15.9994) },
            { "S", new Chemical("S", 31.97207100, 32.065) },
            { "p", new Chemical("p", 1.007276466812, 1.007276466812) },
            { "i", new Chemical("i", 1.0033548378, 1.0033548378) }
        };

        public static readonly Dictionary<char, AminoAcid> AminoAcids = new Dictionary<char, AminoAcid>
        {
            { 'G', new AminoAcid('G', 57.02146372, 57.0519) },
            { 'A', new AminoAcid('A', 71.03711379, 71.0788) },
            { 'S', new AminoAcid('S', 87.03202841, 87.0782) },
            { 'P', new AminoAcid('P', 97.05276385, 97.1167) },
            { 'V', new AminoAcid('V', 99.06841391, 99.1326) },
            { 'T', new AminoAcid('T', 101.04767847, 101.1051) },
            { 'C', new AminoAcid('C', 103.00918478, 103.1388) },
            { 'L', new AminoAcid('L', 113.08406398, 113.1594) },
            { 'I', new AminoAcid('I', 113.08406398, 113.1594) },
            { 'J', new AminoAcid('J', 113.08406398, 113.1594) },
            { 'N', new AminoAcid('N', 114.04292744, 114.1038) },
            { 'D', new AminoAcid('D', 115.02694303, 115.0886) },
            { 'Q', new AminoAcid('Q', 128.05857751, 128.1307) },
            { 'K', new AminoAcid('K', 128.09496302, 128.1741) },
            { 'E', new AminoAcid('E', 129.04259309, 129.1155) },
            { 'M', new AminoAcid('M', 131.04048491, 131.1926) },
            { 'H', new AminoAcid('H', 137.05891186, 137.1411) },
            { 'F', new AminoAcid('F', 147.06841391, 147.1766) },
            { 'U', new AminoAcid('U', 150.95363508, 150.0379) },
            { 'R', new AminoAcid('R', 156.10111103, 156.1875) },
            { 'Y', new AminoAcid('Y', 163.06332853, 163.1760) },
            { 'W', new AminoAcid('W', 186.07931295, 186.2132) },
            { 'O', new AminoAcid('O', 237.14772677, 237.2982) }
        };

        internal static double Water(bool mono) => 2 * Chemicals["H"].Mass(mono) + Chemicals["O"].Mass(mono);

        internal static double Ammonia(bool mono) => Chemicals["N"].Mass(mono) + 3 * Chemicals["H"].Mass(mono);

        /// <summary>
        /// Neutral mass of an unmodified peptide: its residues plus one water.
        /// </summary>
        public static double CalculatePeptideMass(string sequence, bool mono)
        {
            double mass = Water(mono);
            foreach (char aa in sequence)
            {
                mass += AminoAcids[aa].Mass(mono);
            }
            return mass;
        }

        /// <summary>
        /// Neutral mass of an ion seen at m/z with the given charge: charge times (m/z - proton).
        /// </summary>
        public static double CalculateUnchargedMass(double mz, int charge, bool mono)
        {
            return charge * (mz - Chemicals["p"].Mass(mono));
        }

        /// <summary>
        /// m/z of a neutral mass carrying the given number of protons.
        /// </summary>
        internal static double CalculateMz(double unchargedMass, int charge, bool mono)
        {
            return unchargedMass / charge + Chemicals["p"].Mass(mono);
        }

        /// <summary>
        /// Key of a peak in Spectrum.Peaks: the mass in units of 1/MassIndexFactor Da, rounded.
        /// </summary>
        public static int GetMassIndex(double mass)
        {
            return (int)Math.Round(mass * MassIndexFactor);
        }
    }

    public class Chemical
    {
        public Chemical(string name, double monoMass, double avgMass)
        {
            Name = name;
            MonoMass = monoMass;
            AvgMass = avgMass;
        }

        public string Name { get; }
        public double MonoMass { get; }
        public double AvgMass { get; }

        public double Mass(bool mono) => mono ? MonoMass : AvgMass;
    }

    public class AminoAcid
    {
        public AminoAcid(char oneLetterCode, double monoMass, double avgMass)
        {
            OneLetterCode = oneLetterCode;
            MonoMass = monoMass;
            AvgMass = avgMass;
        }

        public char OneLetterCode { get; }
        /// <summary>
        /// Residue mass, without the water of the free amino acid.
        /// </summary>
        public double MonoMass { get; }
        public double AvgMass { get; }

        public double Mass(bool mono) => mono ? MonoMass : AvgMass;
    }
}
