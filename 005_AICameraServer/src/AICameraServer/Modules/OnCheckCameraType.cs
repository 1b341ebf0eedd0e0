/*
 * Async callback signature that resolves a camera's type from its id and password.
 */
using PriviTec.Models;
using System.Threading.Tasks;

namespace AICameraServer
{
    public delegate Task<CameraTypeGetResult> OnCheckCameraType(string id, string pw);
}
