/*
 * Defines the single event and batch message shapes sent to clients, and maps type names from
 * camera metadata to enum values.
 */
using PriviTec.Models;
using System;

namespace PriviTec.LiveEventMonitor
{
    public class LiveEvent
    {
        public Guid Device { get; set; }
        public LiveEventType LiveEventType { get; set; }
        public DateTime EventTime { get; set; }
        public string CustomTag { get; set; }
        public string BinarySource { get; set; }
    }

    /// <summary>
    /// One outgoing message; in LiveEventSender every client's batch from one send shares the same
    /// Id.
    /// </summary>
    public class ListLiveEvent
    {
        public Guid Id { get; set; }
        public System.Collections.Generic.List<LiveEvent> List_LiveEvent { get; set; }

    }

    public static class LiveEventMonitorHelper
    {
        /// <summary>
        /// Matching is exact and case-sensitive; any other string, null included, maps to
        /// UserDefined.
        /// </summary>
        public static LiveEventType GetLiveEventType(string eventType)
        {
            switch (eventType)
            {
                case "Person":
                    return LiveEventType.Person;

                case "Vehicle":
                    return LiveEventType.Vehicle;

                case "LicensePlate":
                    return LiveEventType.LicensePlate;

                case "Face":
                    return LiveEventType.Face;

                case "WisenetRoadAI Vehicle":
                    return LiveEventType.RoadAI;
                case "WisePack":
                    return LiveEventType.WisePack;
                case "SoundClassification":
                    return LiveEventType.SoundClassification;
                default:
                    return LiveEventType.UserDefined;
            }
        }

        /// <summary>
        /// Same exact matching; unrecognised or null names give Undefined, which passes the
        /// configuration only if listed or if no list types are configured.
        /// </summary>
        public static WhiteBlacklistType GetWblistType(string wblistType)
        {
            switch (wblistType)
            {
                case "Whitelist":
                    return WhiteBlacklistType.Whitelist;

                case "Blacklist":
                    return WhiteBlacklistType.Blacklist;

                default:
                    return WhiteBlacklistType.Undefined;
            }
        }
    }
}
