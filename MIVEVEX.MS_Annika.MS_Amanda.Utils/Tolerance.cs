using System;

namespace MIVEVEX.MS_Annika.MS_Amanda.Utils
{
    /// <summary>
    /// A symmetric mass window, absolute (Da, mmu) or relative to the mass (ppm).
    /// </summary>
    public class Tolerance
    {
        public Tolerance(double value, MassUnit unit)
        {
            Value = value;
            Unit = unit;
        }

        public double Value { get; }

        public MassUnit Unit { get; }

        /// <summary>
        /// Half width of the window around the given mass, in Da; 10 ppm at 1000 gives 0.01.
        /// </summary>
        private double GetToleranceInDalton(double mass)
        {
            switch (Unit)
            {
                case MassUnit.PPM:
                    return Math.Abs(mass) * Value / 1000000.0;
                case MassUnit.Millimass:
                    return Value / 1000.0;
                default:
                    return Value;
            }
        }

        public double CalculateLowerBound(double mass)
        {
            return mass - GetToleranceInDalton(mass);
        }

        public double CalculateUpperBound(double mass)
        {
            return mass + GetToleranceInDalton(mass);
        }

        /// <summary>
        /// True when other lies inside the window around mass, bounds included.
        /// </summary>
        public bool EqualWithTolerance(double mass, double other)
        {
            return other >= CalculateLowerBound(mass) && other <= CalculateUpperBound(mass);
        }

        public bool NotEqualWithinTolerance(double mass, double other)
        {
            return !EqualWithTolerance(mass, other);
        }
    }
}
