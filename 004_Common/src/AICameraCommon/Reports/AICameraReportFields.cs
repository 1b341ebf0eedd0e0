namespace AICameraCommon.Reports
{
    /// <summary>
    /// Names of columns in the Event Search report result DataTable and CSV output.
    /// </summary>
    public class AICameraReportFields
    {
        public const string ObjectId = "ObjectId";
        public const string CameraName = "CameraName";
        public const string EventTime = "EventTime";
        public const string CustomTag = "CustomTag";
        public const string Snapshot = "Snapshot";
        public const string AdditionalInfo = "AdditionalInfo";
        /// <summary>
        /// The column name is "Id", not "RowId". Always refer to it through this constant.
        /// </summary>
        public const string RowId = "Id"; // AI server Id
    }
}
