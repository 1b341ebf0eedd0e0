using System;

namespace ObmeLia.Persistence.Models
{
    /// <summary>
    /// One row of the hourly event database table ConsolidatedEvent (and its segments ConsolidatedEvent_N).
    /// EventDateTime is stored as UTC Unix milliseconds.
    /// </summary>
    [Index("CameraName", "EventType", "EventDateTime")]
    public class ConsolidatedEventWriteModel : DbModel
    {
        [PrimaryKey(AutoIncrement = true)]
        public int Id { get; set; }
        public string Guid { get; set; }
        public long ObjectId { get; set; }
        public string CameraName { get; set; }
        public long EventDateTime { get; set; }
        public string EventType { get; set; }
        public string CustomTag { get; set; }
        public string Snapshot { get; set; }
        public string Hitmap { get; set; }
        public long ParentObjectId { get; set; }
        public string ParentGuid { get; set; }
        public int HasReID { get; set; }
        public string VectorVersion { get; set; }
        public int IsBestshot { get; set; }
    }

    /// <summary>
    /// ConsolidatedEvent row as the ReID lookups read it (EventDateTime as DateTime).
    /// </summary>
    public class ConsolidatedEventModel : DbModel
    {
        public int Id { get; set; }
        public string Guid { get; set; }
        public DateTime EventDateTime { get; set; }
        public string CustomTag { get; set; }
        public long ParentObjectId { get; set; }
    }

    /// <summary>
    /// Event row of the older per-type tables (Vehicle, LicensePlate, ...).
    /// </summary>
    [Index("CameraName", "EventDateTime")]
    public class EventImgModel : DbModel
    {
        public int Id { get; set; }
        public string Guid { get; set; }
        public string CameraName { get; set; }
        public DateTime EventDateTime { get; set; }
        public string CustomTag { get; set; }
        public int HasReID { get; set; }
        public int IsBestshot { get; set; }
        public string VectorVersion { get; set; }
    }

    /// <summary>
    /// Person row: the child is the Face seen on the person.
    /// </summary>
    public class EventImgChildModel : EventImgModel
    {
        public long ObjectId { get; set; }
        public string ChildGuid { get; set; }
        public int ChildFrontalScore { get; set; }
    }

    /// <summary>
    /// Face row: the parent is the Person the face belongs to.
    /// </summary>
    public class EventImgParentModel : EventImgModel
    {
        public long ParentObjectId { get; set; }
        public string ParentGuid { get; set; }
    }
}
