/*
 * Holds every field of one AI camera event in a single mutable object: Guid-typed camera and
 * parent/child ids, the snapshot as a path string and as raw bytes, and the person and face ReID
 * vectors. ShallowClone gives a field-by-field copy.
 */
using System;

namespace ObmeLia.Persistence.Models
{
    /// <summary>
    /// One AI camera event (Person, Face, Vehicle, ...) as the plug-in writes it and the reports read it back.
    /// </summary>
    public class AICameraEvent
    {
        public int Id { get; set; }
        public Guid Guid { get; set; }
        public long ObjectId { get; set; }
        public Guid CameraName { get; set; }
        public DateTime EventDateTime { get; set; }
        public string EventTime { get; set; }
        public string EventType { get; set; }
        public string CustomTag { get; set; }
        public string Snapshot { get; set; }
        public byte[] SnapshotData { get; set; }
        public string SnapshotDestinationPath { get; set; }
        public string Hitmap { get; set; }
        public long ParentObjectId { get; set; }
        public Guid ParentGuid { get; set; }
        public Guid ChildGuid { get; set; }
        public int ChildFrontalScore { get; set; }
        public int FrontalScore { get; set; }
        public int HasReID { get; set; }
        public int IsBestshot { get; set; }
        public string VectorVersion { get; set; }
        public float[] ReIDFeaturesPerson { get; set; }
        public float[] ReIDFeaturesFace { get; set; }
        public int Rotate { get; set; }

        /// <summary>
        /// MemberwiseClone copies field values, so the clone shares SnapshotData and both ReID
        /// float arrays with the original. To keep the two apart, give the clone new arrays rather
        /// than editing the shared ones element by element.
        /// </summary>
        public AICameraEvent ShallowClone()
        {
            return (AICameraEvent)MemberwiseClone();
        }
    }
}
