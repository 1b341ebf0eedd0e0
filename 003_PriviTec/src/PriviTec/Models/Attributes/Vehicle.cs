/*
 * Vehicle kinds, with NONE as the zero default.
 */
namespace PriviTec.Models
{
    public enum VEHICLE_TYPE
    {
        NONE = 0,
        CAR,
        BUS,
        TRUCK,
        MOTORCYCLE,
        BICYCLE,
        SUV,
        VAN
    }
}
