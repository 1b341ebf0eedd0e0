/*
 * Plain data record for one AI camera detection event, carrying identifiers, time, tag, snapshot
 * and a re-identification feature vector. Only SnapshotData is marked XmlIgnore, so XmlSerializer
 * writes and reads the string Snapshot but leaves the raw byte array out.
 */
using PriviTec.Log;
using NLog;
using System;
using System.Xml.Serialization;

namespace PriviTec.Models
{
    public class AICameraMetadata
    {
        public Guid Guid { get; set; }
        public long ObjectId { get; set; }
        public Guid CameraName { get; set; }
        public string EventType { get; set; }
        public DateTime EventTime { get; set; }
        public string CustomTag { get; set; }
        public string Snapshot { get; set; }

        [XmlIgnore]
        public byte[] SnapshotData { get; set; }
        public string Hitmap { get; set; }
        public float[] ReIDFeatures { get; set; }
        public int FrontalScore { get; set; }
        public long ParentObjectId { get; set; }
        public Guid ChildGuid { get; set; }
        public string VectorVersion { get; set; }
        public Guid ParentGuid { get; set; }
        public int IsBestshot { get; set; }
    }
}
