/*
 * Three-state flag whose zero default means Undefined rather than No.
 */
namespace PriviTec.Models
{
    public enum AiCameraType
    {
        Undefined = 0,
        No = 1,
        Yes = 2,
    }
}
