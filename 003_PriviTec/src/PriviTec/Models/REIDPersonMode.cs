/*
 * Person REID switch: zero is Off and one is On.
 */
namespace PriviTec.Models
{
    public enum REIDPersonMode
    {
        Off = 0,
        On= 1,
    }
}
