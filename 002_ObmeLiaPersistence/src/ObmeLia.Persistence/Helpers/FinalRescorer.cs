/*
 * Merges a gallery item's person and face similarities into one score. Which rule applies depends
 * on whether the query and the gallery item have face features.
 */
using NLog;
using System;

namespace ObmeLia.Persistence.Helpers
{
    public class FinalRescorer
    {
        private static readonly Logger m_logger = LogManager.GetCurrentClassLogger();

        public static float CalculateFinalRescore(bool queryHasFaceFeature, bool galleryHasFaceFeature, float galleryPersonSimilarity, float galleryFaceSimilarity)
        {
            if (queryHasFaceFeature)
            {
                if (galleryHasFaceFeature)
                {
                    // The face score is never lowered. Example: person 0.8, face 0.85 gives
                    // min(0.8 + 0.08, 0.99) = 0.88, and max(0.85, 0.88) = 0.88.
                    return Math.Max(galleryFaceSimilarity, Math.Min(galleryPersonSimilarity + (galleryFaceSimilarity - 0.77f), 0.99f));
                }
                else
                {
                    // A gallery item without face features pays a fixed 0.05 penalty.
                    return galleryPersonSimilarity - 0.05f;
                }
            }
            else
            {
                if (galleryHasFaceFeature)
                {
                    return galleryPersonSimilarity;
                }
                else
                {
                    return galleryPersonSimilarity - 0.05f;
                }
            }
        }
    }

}
