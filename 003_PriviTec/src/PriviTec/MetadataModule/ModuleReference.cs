/*
 * Declares two callbacks: an async camera-type check from an id and password, and a removal by
 * media id.
 */
using System.Threading.Tasks;
using PriviTec.Models;

namespace PriviTec.MetadataModule
{
    /// <summary>
    /// id, pw
    /// </summary>
    public delegate Task<CameraTypeGetResult> OnCheckCameraType(string id, string pw);
    public delegate void OnRemoveFromRetryMap(uint mediaId);
}
