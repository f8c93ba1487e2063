using System;
using System.Collections.Generic;
using System.Linq;

namespace MIVEVEX.MS_Annika.MS_Amanda.Utils
{
    /// <summary>
    /// Spectrum clean-up before scoring. Both methods remove peaks from Peaks and Masses together.
    /// </summary>
    public static class SpectrumProcessor2
    {
        /// <summary>
        /// Window in which a peak counts as the next isotope of another one.
        /// </summary>
        private static readonly Tolerance IsotopeTolerance = new Tolerance(0.01, MassUnit.DALTON);

        /// <summary>
        /// Removes the unfragmented precursor at every charge from 1 to its own, intact, after the
        /// loss of water or ammonia, and after up to maxNumberNeutralLoss neutral losses of the
        /// given modifications (none when maxNumberNeutralLossModifications is 0).
        /// </summary>
        public static void RemovePrecursor(Spectrum spectrum, int maxNumberNeutralLossModifications, int maxNumberNeutralLoss,
            Modification[] modifications, bool useMonoisotopicMass, Tolerance tolerance)
        {
            var shifts = new List<double> { 0.0, ChemicalUtils.Water(useMonoisotopicMass), ChemicalUtils.Ammonia(useMonoisotopicMass) };
            if (maxNumberNeutralLossModifications > 0)
            {
                var modLosses = modifications.SelectMany(m => m.NeutralLosses).Where(l => l > 0).Distinct().ToList();
                shifts.AddRange(CombineLosses(modLosses, maxNumberNeutralLoss));
            }
            double mass = spectrum.Precursor.UnChargedMass;
            for (int charge = 1; charge <= Math.Max(1, spectrum.Precursor.Charge); charge++)
            {
                foreach (double shift in shifts.Distinct())
                {
                    double mz = ChemicalUtils.CalculateMz(mass - shift, charge, useMonoisotopicMass);
                    spectrum.RemovePeaksBetween(tolerance.CalculateLowerBound(mz), tolerance.CalculateUpperBound(mz));
                }
            }
        }

        /// <summary>
        /// Keeps only the first peak of each isotope series. From the lowest m/z up, a peak
        /// followed by peaks one "i" step per charge apart loses those followers; charges are
        /// tried from the precursor charge down to 1 and the first that fits is taken.
        /// </summary>
        public static void DeisotopeSpectrum(Spectrum spectrum)
        {
            double isotopeStep = ChemicalUtils.Chemicals["i"].MonoMass;
            int maxCharge = Math.Max(1, spectrum.Precursor.Charge);
            var isotopes = new HashSet<double>();
            foreach (double mass in spectrum.Masses)
            {
                if (isotopes.Contains(mass))
                {
                    continue;
                }
                for (int charge = maxCharge; charge >= 1; charge--)
                {
                    var series = new List<double>();
                    for (int step = 1; ; step++)
                    {
                        double expected = mass + step * isotopeStep / charge;
                        var next = spectrum.Masses.GetViewBetween(IsotopeTolerance.CalculateLowerBound(expected),
                            IsotopeTolerance.CalculateUpperBound(expected)).Where(m => !isotopes.Contains(m)).ToList();
                        if (!next.Any())
                        {
                            break;
                        }
                        series.Add(next.OrderBy(m => Math.Abs(m - expected)).First());
                    }
                    if (series.Any())
                    {
                        isotopes.UnionWith(series);
                        break;
                    }
                }
            }
            foreach (double mass in isotopes)
            {
                spectrum.RemovePeaksBetween(mass, mass);
            }
        }

        /// <summary>
        /// Distinct sums of 1 to maxCount different entries of losses; {a, b} with 2 gives a, b, a+b.
        /// </summary>
        internal static List<double> CombineLosses(List<double> losses, int maxCount)
        {
            var sums = new List<double>();
            void Add(int start, int count, double sum)
            {
                for (int i = start; i < losses.Count; i++)
                {
                    sums.Add(sum + losses[i]);
                    if (count + 1 < maxCount)
                    {
                        Add(i + 1, count + 1, sum + losses[i]);
                    }
                }
            }
            if (maxCount > 0)
            {
                Add(0, 0, 0.0);
            }
            return sums.Distinct().ToList();
        }
    }
}
