/*
 * Stretches face similarities above 0.65 upward along a quadratic curve and also inverts that
 * curve. Values at or below 0.65 only get rounded, values above 1 become 1, and every other result
 * is rounded to four decimals, half away from zero.
 */
using System;

namespace ObmeLia.Persistence.Helpers
{
    public class FaceSimilarityReScorer
    {
        public static double ReScoreFaceSimilarity(double faceSimilarity)
        {
            if (faceSimilarity <= 0.65)
            {
                return Math.Round(faceSimilarity, 4, MidpointRounding.AwayFromZero);
            }
            else if (faceSimilarity <= 1)
            {
                // Example: 0.9 gives 1 − 2.857142857142857 × 0.01 ≈ 0.9714. At 0.65 the result is
                // exactly 0.65, so the two branches meet.
                double rescore = 2.857142857142857 * Math.Pow(1 - faceSimilarity, 2);
                return Math.Round(1 - rescore, 4, MidpointRounding.AwayFromZero);
            }
            else
            {
                return 1;
            }
        }

        public static double ReverseReScoreFaceSimilarity(double rescore)
        {
            if (rescore <= 0.65)
            {
                return Math.Round(rescore, 4, MidpointRounding.AwayFromZero);
            }
            else if (rescore < 1)
            {
                // Example: 0.9714 maps back to about 0.9. Rounding in both directions makes round
                // trips approximate.
                double faceSimilarity = 1 - Math.Sqrt((1 - rescore) / 2.857142857142857);
                return Math.Round(faceSimilarity, 4, MidpointRounding.AwayFromZero);
            }
            else
            {
                return 1;
            }
        }

    }
}
