/*
 * Computes the cosine similarity of two equal-length float vectors in one pass and rescales it
 * from [-1, 1] onto [0, 1]. Mismatched lengths are logged and rejected with an ArgumentException.
 */
using System;
using PriviTec.Log;
using NLog;

namespace ObmeLia.Persistence.Helpers {
    public class CosineSimilarityCalculator {

        private static readonly Logger m_logger = LogManager.GetCurrentClassLogger();

        public static double CalculateCosineSimilarity(float[] vector1, float[] vector2) {
            if (vector1.Length != vector2.Length) {
                m_logger.WriteError("Both length of the vectors are different");
                throw new ArgumentException("Both length of the vectors are different");
            }

            double dotProduct = 0;
            double normVector1 = 0;
            double normVector2 = 0;

            for (int i = 0; i < vector1.Length; i++) {
                dotProduct += vector1[i] * vector2[i];
                normVector1 += vector1[i] * vector1[i];
                normVector2 += vector2[i] * vector2[i];
            }

            // A zero vector would divide by zero; it scores 0, the bottom of the rescaled range
            // rather than the neutral 0.5.
            if (normVector1 == 0 || normVector2 == 0) {
                return 0;
            }

            double cosineSimilarity = dotProduct / (Math.Sqrt(normVector1) * Math.Sqrt(normVector2));
            // Example: a raw value of 1 gives 1, 0 gives 0.5, and -1 gives 0.
            double normalizedCosineSimilarity = (cosineSimilarity / 2) + 0.5;
            return normalizedCosineSimilarity;
        }
    }
}
