namespace PriviTec.Models
{
    public class SimilaritySearchConstants
    {
        #region Constants

        /// <summary>
        /// The minimum similarity score supported in device (Analytics) : 0.625f
        /// </summary>
        public const float FaceSimilarityMinValue = 0.625f;

        /// <summary>
        /// The minimum frontal value supported in device (Analytics) : 50
        /// </summary>
        public const int FaceFrontalScoreMinValue = 50;

        /// <summary>
        /// 0 means front
        /// </summary>
        public const int FaceGoodShotFrontalScore = 0;

        #endregion Constants
    }
}
