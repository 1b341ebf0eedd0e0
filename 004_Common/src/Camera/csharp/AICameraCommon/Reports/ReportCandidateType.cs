namespace AICameraCommon.Reports
{
    public enum ReportResultCandidateType
    {
        Main = 1,
        Sub
    }
}
