/*
 * Three-state support flag where zero means Undefined, not No.
 */
namespace PriviTec.Models
{
    public enum REIDSupport
    {
        Undefined = 0,
        No = 1,
        Yes = 2,
    }
}
