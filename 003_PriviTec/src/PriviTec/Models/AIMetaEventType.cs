namespace PriviTec.Models
{
    /// <summary>
    /// Object types of the AI metadata (tt:Class/tt:Type), as event types
    /// </summary>
    public enum AIMetaEventType
    {
        /// <summary>
        /// Members have no explicit values, so their order fixes their numbers. Each name, except
        /// WisenetRoadAIVehicle, is also its event name.
        /// </summary>
        Person,
        Face,
        Vehicle,
        LicensePlate,
        WisenetRoadAIVehicle,
        ShoppingCart,
        Forklift,
        WisePack,
        Barcode,
    }

    /// <summary>
    /// The AI engines named by tt:Frame/@Source
    /// </summary>
    public enum AIEngineType
    {
        WisenetRoadAI,
        ParkWatch,
    }

    public static class AIMetaEventTypeExtension
    {
        /// <summary>
        /// The event type name of an object type ("WisenetRoadAI Vehicle" for the RoadAI vehicle)
        /// </summary>
        public static string GetAIMetaEventName(this AIMetaEventType type)
        {
            // Only WisenetRoadAIVehicle gets a spaced name. Every other member returns its enum
            // name, so renaming a member also renames its event.
            return type == AIMetaEventType.WisenetRoadAIVehicle ? "WisenetRoadAI Vehicle" : type.ToString();
        }
    }
}
