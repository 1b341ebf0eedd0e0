/*
 * Clears face re-identification features, flag and vector version on Face events when such writes
 * are blocked, passing all other events through as given.
 */
namespace ObmeLia.Persistence.Models
{
    internal static class FaceReIDWritePolicy
    {
        internal static AICameraEvent Normalize(AICameraEvent source, bool faceReIDWriteBlocked)
        {
            // The Face check is ordinal, so differently cased event types pass through unchanged.
            if (source == null ||
                !faceReIDWriteBlocked ||
                !string.Equals(source.EventType, "Face", global::System.StringComparison.Ordinal))
            {
                return source;
            }

            AICameraEvent clone = source.ShallowClone();
            clone.ReIDFeaturesFace = null;
            clone.HasReID = 0;
            clone.VectorVersion = null;
            return clone;
        }
    }
}
