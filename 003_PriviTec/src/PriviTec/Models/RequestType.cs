/*
 * Request kinds. RtspPort comes first, so it is zero.
 */
namespace PriviTec.Models
{
    public enum RequestType
    {
        RtspPort,
        LiveFeature,
        FisheyeLocation,
    }
}
