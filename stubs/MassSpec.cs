// Stand-in for the host program's SDK: mass spectra and mass tolerances.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Thermo.Magellan.MassSpec
{
    /// <summary>Units of a mass tolerance; the long names are aliases of the short ones.</summary>
    public enum MassToleranceUnit
    {
        Da = 0,
        ppm = 1,
        mDa = 2,
        ElectronVolts = 3,
        Daltons = Da,
        PartsPerMillion = ppm,
        MilliDaltons = mDa
    }

    public class MassTolerance
    {
        public MassTolerance(double tolerance, MassToleranceUnit unit)
        {
            Tolerance = tolerance;
            Unit = unit;
        }

        public double Tolerance { get; }
        public MassToleranceUnit Unit { get; }

        /// <summary>The window around <paramref name="value"/> (ppm are relative to it; eV count as Da).</summary>
        public MassRange GetRange(double value)
        {
            double delta;
            switch (Unit)
            {
                case MassToleranceUnit.ppm:
                    delta = Math.Abs(value) * Tolerance * 1e-6;
                    break;
                case MassToleranceUnit.mDa:
                    delta = Tolerance * 1e-3;
                    break;
                default:
                    delta = Tolerance;
                    break;
            }
            return new MassRange(value - delta, value + delta);
        }

        /// <summary>Reads "10 ppm", "0.02 Da", "20 mDa" or "1 eV".</summary>
        public static MassTolerance Parse(string text)
        {
            var match = Regex.Match(text, @"^\s*([-+]?[0-9.]+(?:[eE][-+]?[0-9]+)?)\s*(Da|mDa|ppm|eV|mmu)\s*$", RegexOptions.IgnoreCase);
            if (!match.Success) throw new FormatException($"Not a mass tolerance: \"{text}\"");
            var value = double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
            switch (match.Groups[2].Value.ToLowerInvariant())
            {
                case "ppm": return new MassTolerance(value, MassToleranceUnit.ppm);
                case "mda":
                case "mmu": return new MassTolerance(value, MassToleranceUnit.mDa);
                case "ev": return new MassTolerance(value, MassToleranceUnit.ElectronVolts);
                default: return new MassTolerance(value, MassToleranceUnit.Da);
            }
        }

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0} {1}", Tolerance, Unit);
    }

    public class MassRange
    {
        public MassRange(double lowerBound, double upperBound)
        {
            LowerBound = lowerBound;
            UpperBound = upperBound;
        }

        public double LowerBound { get; }
        public double UpperBound { get; }

        public bool IsValueInside(double value) => value >= LowerBound && value <= UpperBound;
    }

    public class PeakCentroid
    {
        public PeakCentroid(double position, double intensity, int charge = 0)
        {
            Position = position;
            Intensity = intensity;
            Charge = charge;
        }

        /// <summary>m/z.</summary>
        public double Position { get; }
        public double Intensity { get; }
        /// <summary>0 when unknown.</summary>
        public int Charge { get; }
    }

    public class SpectrumHeader
    {
        public int SpectrumID { get; set; }
        /// <summary>ID of the raw file (a WorkflowInputFile ID).</summary>
        public int FileID { get; set; }
        public List<int> ScanNumbers { get; set; } = new List<int>();
        public List<int> MasterScanNumbers { get; set; } = new List<int>();
        /// <summary>Minutes.</summary>
        public double RetentionTimeCenter { get; set; }
    }

    /// <summary>The precursor of an MSn spectrum.</summary>
    public class PrecursorInfo
    {
        public List<PeakCentroid> MonoisotopicPeakCentroids { get; set; } = new List<PeakCentroid>();
        /// <summary>The MS1 spectrum the precursor was picked from.</summary>
        public MassSpectrum PrecursorSpectrum { get; set; } = new MassSpectrum();
    }

    public class MassSpectrum
    {
        public SpectrumHeader Header { get; set; } = new SpectrumHeader();
        public PrecursorInfo Precursor { get; set; }
        public List<PeakCentroid> PeakCentroids { get; set; } = new List<PeakCentroid>();
    }

    public class MassSpectrumCollection : List<MassSpectrum>
    {
    }
}
