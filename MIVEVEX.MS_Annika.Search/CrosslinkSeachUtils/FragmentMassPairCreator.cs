/*
 * Turns crosslink doublets into fragment mass pairs, drops pairs whose total mass lies outside an
 * MS2 tolerance window around the precursor mass, and merges pairs the supplied comparer treats as
 * equal into one representative per group. The abstract base runs this pipeline and leaves only
 * the choice of representative to subclasses. One subclass keeps the pair closest to the precursor
 * mass, and the other builds an averaged pair.
 */
using System.Collections.Generic;
using System.Linq;
using MIVEVEX.MS_Annika.Utils.Data;
using Thermo.Magellan.MassSpec;
using Thermo.Magellan.Utilities;

namespace MIVEVEX.MS_Annika.Search.CrosslinkSeachUtils
{
    internal abstract class FragmentMassPairCreator
    {
        /// <summary>
        /// Decides which pairs fall into the same group during reduction.
        /// </summary>
        protected FragmentMassPairComparer Comparer;
        protected MassTolerance Ms2Tolerance;

        protected FragmentMassPairCreator(FragmentMassPairComparer comparer, MassTolerance ms2Tolerance)
        {
            Comparer = comparer;
            Ms2Tolerance = ms2Tolerance;
        }

        protected abstract FragmentMassPair SelectionFunction(IGrouping<FragmentMassPair, FragmentMassPair> grouping, double precursorMass);

        public List<FragmentMassPair> CreateAndReduceFragmentMassPairs(List<CrosslinkDoublets> doublets, double precursorMass = double.NaN)
        {
            // The window is centred on precursorMass, and filtering happens before grouping, so
            // pairs outside the window never affect a group's representative. Without a precursor
            // mass (NaN) no pair is filtered out.
            var bounds = Ms2Tolerance.GetRange(precursorMass);
            return doublets
                    .Select(x => x.ToFragmentMassPair())
                    .Where(x => double.IsNaN(precursorMass) || bounds.IsValueInside(x.TotalMass))
                    .GroupBy(x => x, Comparer)
                    .Select(x => SelectionFunction(x, precursorMass))
                    .ToList();
        }

    }

    class MinToPrecursorFragmentMassPairCreator : FragmentMassPairCreator
    {
        public MinToPrecursorFragmentMassPairCreator(FragmentMassPairComparer comparer, MassTolerance ms2Tolerance) : base(comparer, ms2Tolerance) { }

        protected override FragmentMassPair SelectionFunction(IGrouping<FragmentMassPair, FragmentMassPair> grouping, double precursorMass)
        {
            // Picks the member with the smallest absolute gap between total mass and precursor
            // mass. With precursor 2000.00 and totals 1999.98 and 2000.01, the gaps are 0.02 and
            // 0.01, so the second pair wins.
            return grouping.MinElement(x => System.Math.Abs(x.TotalMass - precursorMass));
        }
    }

    class MeanInGroupFragmentMassPairCreator : FragmentMassPairCreator
    {
        public MeanInGroupFragmentMassPairCreator(FragmentMassPairComparer comparer, MassTolerance ms2Tolerance) : base(comparer, ms2Tolerance) { }

        protected override FragmentMassPair SelectionFunction(IGrouping<FragmentMassPair, FragmentMassPair> grouping, double precursorMass)
        {
            // GroupBy never yields an empty group, so Average and First always have elements.
            // Alpha masses 1000.0 and 1000.2 in one group give 1000.1. The new pair gets charge 1
            // on both sides, a total equal to the two averages summed, and its id, group and
            // offset from the first member.
            var alphaUnchargedMass = grouping.Select(x => x.AlphaUnchargedMass).Average();
            var betaUnchargedMass = grouping.Select(x => x.BetaUnchargedMass).Average();
            return new FragmentMassPair(alphaUnchargedMass, 1, betaUnchargedMass, 1, alphaUnchargedMass + betaUnchargedMass,
                grouping.First().DoubletId, grouping.First().DoubletGroup, grouping.First().PrecursorMassOffset);
        }
    }
}
