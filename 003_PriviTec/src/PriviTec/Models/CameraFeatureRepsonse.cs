/*
 * Carries the outcome of reading a camera's supported features: a success flag, error text, the
 * feature collection, and separate results for IR, WiseStream III and attribute parsing.
 */
namespace PriviTec.Models
{
    public class CameraFeatureResoponse
    {
        public string ErrorMessage { get; set; } = string.Empty;
        public bool IsSuccess { get; set; } = true;
        public CameraSupportFeatureCollection FeatureCollection { get; set; }
        public AttributeResponse IRSuccess { get; set; } = AttributeResponse.NotSupport;
        public AttributeResponse WiseStreamIIISuccess { get; set; } = AttributeResponse.NotSupport;
        public AttributeResponse AttributeParseSuccess { get; set; }

        public CameraFeatureResoponse()
        {

        }

        /// <summary>
        /// Sets only the collection, message and flag. The attribute results keep their initial
        /// values, and AttributeParseSuccess stays at its type's default.
        /// </summary>
        public CameraFeatureResoponse(CameraSupportFeatureCollection cameraSupportFeature, string errorMessage, bool isSuccess)
        {
            FeatureCollection = cameraSupportFeature;
            ErrorMessage = errorMessage;
            IsSuccess = isSuccess;
        }
    }
}
