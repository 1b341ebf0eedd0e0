/*
 * Accessory attribute values, with NONE as the zero default.
 */
namespace PriviTec.Models
{
    public enum ACCESSORY {
        NONE = 0,
        WEAR,
        NOT
    }
}
