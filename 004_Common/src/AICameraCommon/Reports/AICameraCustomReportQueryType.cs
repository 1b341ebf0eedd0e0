namespace AICameraCommon.Report
{
    /// <summary>
    /// Query type the plug-in reports its custom query results under.
    /// </summary>
    public enum AICameraCustomReportQueryType
    {
        /// <summary>
        /// The only member and value 0, so it is also this type's default.
        /// </summary>
        SearchClipFLessSearch
    }
}
