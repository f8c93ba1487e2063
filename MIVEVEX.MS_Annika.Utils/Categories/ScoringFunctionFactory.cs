/*
 * Maps a fixed set of names to functions that combine two scores into one value; callers look a
 * function up by its exact name and then call it on each pair of scores.
 */
namespace MIVEVEX.MS_Annika.Utils.Categories
{
    /// <summary>
    /// Factory that maps scoring function names to the functions combining two scores
    /// </summary>
    public static class ScoringFunctionFactory
    {
        #region Scoring Functions

        /// <summary>
        /// Smaller score divided by larger, so for positive inputs the result lies in (0, 1], for
        /// example 2 and 8 give 0.25, and equal inputs give 1.
        /// </summary>
        private static double MinOverMax(double x, double y)
        {
            return x < y
                ? x / y
                : y / x;
        }

        private static double GeomMean(double x, double y)
        {
            return System.Math.Sqrt(x * y);
        }

        private static double SmallerOfBoth(double x, double y)
        {
            return x < y
                ? x
                : y;
        }

        private static double MeanTimesNorm(double x, double y)
        {
            // Mean scaled by the ratio, for example 2 and 8 give 5 * 0.25 = 1.25.
            return (x + y) / 2 * MinOverMax(x, y);
        }

        private static double MeanTimesSqrtNorm(double x, double y)
        {
            // Using the square root of the ratio penalises imbalance less, for example 2 and 8
            // give 5 * 0.5 = 2.5.
            return (x + y) / 2 * System.Math.Sqrt(MinOverMax(x, y));
        }

        #endregion

        /// <summary>
        /// Matching is exact and case-sensitive, MinOverMax itself has no name here, and any
        /// unknown name throws ArgumentException.
        /// </summary>
        public static System.Func<double, double, double> GetScoringFunctionForString(string scoringFunctionName)
        {
            switch (scoringFunctionName)
            {
                case "sqrt(a*b)":
                    return GeomMean;
                case "((a+b)/2) * min/max":
                    return MeanTimesNorm;
                case "((a+b)/2) * sqrt(min/max)":
                    return MeanTimesSqrtNorm;
                case "smaller of both":
                    return SmallerOfBoth;
                default:
                    throw new System.ArgumentException($"scoring function \"{scoringFunctionName}\" could not be found!");
            }
        }
    }
}
