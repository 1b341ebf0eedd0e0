/*
 * Exposes ObjectDetectionSupport as a constant feature identifier string.
 */
namespace PriviTec.Models
{
    public class ObjectDetectionSupport
    {
        public const string Id = "ObjectDetectionSupport";
    }
}
