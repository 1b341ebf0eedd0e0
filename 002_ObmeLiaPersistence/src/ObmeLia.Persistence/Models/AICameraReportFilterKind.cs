namespace ObmeLia.Persistence.Models
{
    /// <summary>
    /// How a report file was produced (limits + field semantics on read-back).
    /// </summary>
    public enum AICameraReportFilterKind
    {
        Unknown = 0,
        /// <summary>Options dialog / standard search — no row cap.</summary>
        GeneralSearch = 1,
        /// <summary>Similarity search — confidence cap / options limit.</summary>
        SimilaritySearch = 2,
    }
}
