/*
 * Declares a delegate type that takes a CameraTypeGetResult and returns a nullable bool.
 */
using PriviTec.Models;

namespace PriviTec.MetadataModule
{
    public delegate bool? UpdatePluginConfigIfNeededDelegate(CameraTypeGetResult cameraType);
}
