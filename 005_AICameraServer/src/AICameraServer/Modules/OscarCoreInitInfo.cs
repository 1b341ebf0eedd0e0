/*
 * Groups two raw-data callbacks, a camera-type check callback and RTSP connection settings into
 * one object.
 */
namespace AICameraServer
{
    public class OscarCoreInitInfo
    {
        public OscarSdkCore.OnRawMeta OnRawMeta { get; set; }
        public OscarSdkCore.OnRawMetaImage OnRawMetaImage { get; set; }
        public RtspInfo RtspInfo { get; set; }
        public OnCheckCameraType OnCheckCameraType { get; set; }
    }
}
