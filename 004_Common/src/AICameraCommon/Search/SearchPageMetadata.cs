/*
 * Immutable status snapshot for one page of search results, with one flag pair for the camera and
 * one for the session, and an optional reason. SearchPageProtocol writes it into a table and reads
 * it back out.
 */
namespace AICameraCommon.Search
{
    /// <summary>
    /// Typed page metadata carried alongside a search result table.
    /// </summary>
    public sealed class SearchPageMetadata
    {
        public SearchPageMetadata(
            bool isCameraComplete,
            bool isSessionComplete,
            bool isCameraFailure,
            bool isSessionFailure,
            string completionReason)
        {
            IsCameraComplete = isCameraComplete;
            IsSessionComplete = isSessionComplete;
            IsCameraFailure = isCameraFailure;
            IsSessionFailure = isSessionFailure;
            CompletionReason = completionReason;
        }

        public bool IsCameraComplete { get; private set; }

        public bool IsSessionComplete { get; private set; }

        public bool IsCameraFailure { get; private set; }

        public bool IsSessionFailure { get; private set; }

        /// <summary>
        /// Null when no reason was given. The protocol reader returns null whether the field is
        /// absent or is a JSON null.
        /// </summary>
        public string CompletionReason { get; private set; }
    }
}
