/*
 * Age bands, with NONE at zero meaning the age is unset.
 */
namespace PriviTec.Models
{
    public enum AGE {
        NONE = 0,
        YOUNG,
        ADULT,
        MIDDLE,
        SENIOR
    }
}
