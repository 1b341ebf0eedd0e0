namespace AICameraCommon.Reports
{
    public enum ReportResultCandidateType
    {
        /// <summary>
        /// Starts at 1, so the default value 0 is not a named member.
        /// </summary>
        Main = 1,
        Sub,

        // names of the ReID search processors (main query results and sub query candidates)
        MainResult = Main,
        MainQueryResult = Main,
        SubQueryCandidate = Sub,
        SubQueryCandidates = Sub
    }
}
