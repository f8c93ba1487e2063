using System.Collections;
using System.Collections.Generic;

namespace MIVEVEX.MS_Annika.MS_Amanda.Utils
{
    /// <summary>
    /// A fragment ion that may lose neutral molecules: mz is the intact ion's m/z, and enumerating
    /// the ion yields the m/z values after each possible loss.
    /// </summary>
    public class IonWithNL : IEnumerable<double>
    {
        public readonly double mz;
        public readonly double[] NeutralLossMzs;

        public IonWithNL(double mz, double[] neutralLossMzs)
        {
            this.mz = mz;
            NeutralLossMzs = neutralLossMzs;
        }

        public IEnumerator<double> GetEnumerator()
        {
            return ((IEnumerable<double>)NeutralLossMzs).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
