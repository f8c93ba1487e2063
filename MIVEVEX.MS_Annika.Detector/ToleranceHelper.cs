/*
 * Converts a mass tolerance parameter into a Tolerance of the same size, expressed in daltons or
 * ppm.
 */
using MIVEVEX.MS_Annika.MS_Amanda.Utils;
using Thermo.Magellan.BL.Data;
using Thermo.Magellan.MassSpec;


namespace MIVEVEX.MS_Annika.Detector
{
    public static class ToleranceHelper
    {
        public static Tolerance ToTolerance(this MassToleranceParameter pdTolerance)
        {
            var value = pdTolerance.Value.Tolerance;
            MassUnit unit;
            switch (pdTolerance.Value.Unit)
            {
                case MassToleranceUnit.Da:
                    unit = MassUnit.Dalton;
                    break;
                case MassToleranceUnit.ppm:
                    unit = MassUnit.ppm;
                    break;
                case MassToleranceUnit.mDa:
                    // Millidaltons are rescaled to daltons, so 5 mDa becomes 0.005 with unit
                    // Dalton.
                    value *= 0.001;
                    unit = MassUnit.Dalton;
                    break;
                // Any other unit keeps its value unchanged and is read as daltons.
                default:
                    unit = MassUnit.Dalton;
                    break;
            }

            return new Tolerance(value, unit);
        }
    }
}
