/*
 * Column names for ReID report results, meant to be used in place of literal strings so the report
 * table and CSV output agree. Each constant's value is the column name itself.
 */
namespace AICameraCommon.Reports
{
    /// <summary>
    /// Names of columns in the ReID report result DataTable and CSV output.
    /// </summary>
    public class ReIDReportFields
    {
        public const string Guid = "Guid";
        public const string ObjectId = "ObjectId";
        public const string CameraName = "CameraName";
        public const string EventTime = "EventTime";
        public const string CustomTagStr = "CustomTagStr";
        public const string Snapshot = "Snapshot";
        public const string AdditionalInfo = "AdditionalInfo";
        public const string ReIDFeaturesPerson = "ReIDFeaturesPerson";
        public const string ReIDFeaturesFace = "ReIDFeaturesFace";
        public const string FrontalScore = "FrontalScore";
        public const string Similarity = "Similarity";
        /// <summary>
        /// The column is named "Id", not "RowId", so look it up through this constant rather than
        /// by the field's name.
        /// </summary>
        public const string RowId = "Id";
        public const string ChildGuid = "ChildGuid";
        public const string Gender = "Gender";
        public const string GenderPerson = "GenderPerson";
        public const string GenderFace = "GenderFace";
        public const string HasReID = "HasReID";
        public const string ChildFrontalScore = "ChildFrontalScore";
        public const string DisableFaceEvents = "DisableFaceEvents";
        public const string CustomTag = "CustomTag";

        /// <summary>
        /// Person and face similarity get their own columns alongside Similarity.
        /// </summary>
        public const string PersonSimilarity = "PersonSimilarity";
        public const string FaceSimilarity = "FaceSimilarity";

        public const string QueryType = "QueryType";
        public const string ReportResultCandidateType = "ReportResultCandidateType";
    }
}
