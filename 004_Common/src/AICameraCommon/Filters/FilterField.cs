/*
 * Enum filters for person and vehicle attributes. GENDER, ACCESSORY, CLOTHING_LENGTH and COLOR
 * give each member its own bit, so several can be combined with bitwise OR. AGE and VEHICLE_TYPE
 * number their members in sequence.
 */
namespace AICameraCommon.Filters
{
    public enum GENDER
    {
        NONE = 0,

        FEMALE = 1 << 0,
        MALE = 1 << 1,
    }

    /// <summary>
    /// These values are sequential, so they cannot be combined as flags: YOUNG | ADULT gives 1 | 2
    /// = 3, which equals MIDDLE.
    /// </summary>
    public enum AGE
    {
        NONE = 0,

        YOUNG = 1,
        ADULT = 2,
        MIDDLE = 3,
        SENIOR = 4,
    }

    public enum ACCESSORY
    {
        NONE = 0,

        WEAR = 1,
        NOT = 1 << 1,
    }

    public enum CLOTHING_LENGTH
    {
        NONE = 0,

        LONG = 1 << 0,
        SHORT = 1 << 1,
    }

    public enum COLOR
    {
        NONE = 0,

        BLACK = 1 << 0,
        GRAY = 1 << 1,
        WHITE = 1 << 2,
        RED = 1 << 3,
        ORANGE = 1 << 4,
        YELLOW = 1 << 5,
        GREEN = 1 << 6,
        BLUE = 1 << 7,
        PURPLE = 1 << 8,
    }

    public enum VEHICLE_TYPE
    {
        NONE = 0,

        CAR = 1,
        BUS = 2,
        TRUCK = 3,
        MOTORCYCLE = 4,
        BICYCLE = 5,
    }
}
