/*
 * Plain record of one camera event: object id, camera Guid, event type and time, custom tag, and
 * snapshot and hitmap strings.
 */
using System;
using Genetec.Sdk;

namespace AICameraServer
{
    public class AICameraMetadata
    {
        public Int64 ObjectId { get; set; }
        public Guid CameraName { get; set; }
        public string EventType { get; set; }
        public DateTime EventTime { get; set; }
        public string CustomTag { get; set; }
        public string Snapshot { get; set; }
        public string Hitmap { get; set; }
    }

}
