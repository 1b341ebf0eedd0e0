/*
 * REID modes with explicit values, where zero disables it.
 */
namespace PriviTec.Models
{
    public enum REIDMode
    {
        Disable = 0,
        HumanOn = 1,
        HumanFaceOn = 2,
    }
}
