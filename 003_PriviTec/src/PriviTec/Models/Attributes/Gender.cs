/*
 * Gender values, with NONE at zero meaning the gender is unset.
 */
namespace PriviTec.Models
{
    public enum GENDER
    {
        NONE = 0,
        FEMALE,
        MALE
    }
}
