/*
 * Enums naming why a camera query failed and which query it was.
 */
namespace AICameraCommon.Models
{
    public enum FailureReason
    {
        Cgi,
        Parse,
    }

    public enum RequestType
    {
        RtspPort,
        LiveFeature,
        OpenApp,
        FisheyeLocation,
    }
}
