namespace PriviTec.Models
{
    // Attribute values of the AI object custom tags (person_v1, face_v1, vehicle_v1), as their Get*String methods read them.

    public enum ECrowdDetectionAttributesGender : ulong
    {
        Female = 1,
        Male = 2,
    }

    public enum ECrowdDetectionAttributesAge : ulong
    {
        Young = 1,
        Adult = 2,
        Middle = 3,
        Old = 4,
    }

    public enum ECrowdDetectionAttributesBag : ulong
    {
        Bag = 1,
    }

    public enum EGlassTypeGlass : ulong
    {
        Glasses = 1,
        Noglass = 2,
    }

    public enum EMaskTypeMask : ulong
    {
        Mask = 1,
        Nomask = 2,
    }

    public enum EVehicleType : ulong
    {
        Car = 1,
        Bus = 2,
        Truck = 3,
        Motorcycle = 4,
        Bicycle = 5,
        SUV = 6,
        Van = 7,
    }
}
