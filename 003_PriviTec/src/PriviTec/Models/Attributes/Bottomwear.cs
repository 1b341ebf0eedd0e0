/*
 * Clothing length values, with NONE as the zero default.
 */
namespace PriviTec.Models
{
    public enum CLOTHING_LENGTH
    {
        NONE = 0,
        LONG,
        SHORT
    }
}
