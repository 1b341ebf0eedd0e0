/*
 * Gives the persistence tests an isolated DbManager rooted in a new temporary folder. A fixed UTC
 * hour is the reference for every event helper and hourly bucket label. Event builds minimal
 * events at a minute offset from that hour, and Write stores a list through AddEventObjectInfo
 * into that hour's bucket. Dispose disposes the manager before removing the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using AICameraServer.Migration;
using AICameraServer.Modules;
using ObmeLia.Persistence.Models;
using ObmeLia.Persistence.Modules;

namespace AICameraServer.Tests
{
    /// <summary>
    /// A DbManager on a temporary root, with the plug-in's hourly event database location (DBLocationManager)
    /// (root/yyyy/MM/dd/eventDB-HH.db) and events written through the event-write lane's AddEventObjectInfo.
    /// </summary>
    internal sealed class PersistenceTestStore : IDisposable
    {
        /// <summary>
        /// Fixed at minute zero, so minute offsets up to 59 stay inside one hourly bucket.
        /// </summary>
        public static readonly DateTime Hour = new DateTime(2025, 1, 2, 3, 0, 0, DateTimeKind.Utc);

        public PersistenceTestStore()
        {
            // The "N" format gives 32 hex digits without dashes, making the folder unique to each
            // store.
            Root = Path.Combine(Path.GetTempPath(), "obmelia-" + Guid.NewGuid().ToString("N"));
            // DBLocationManager.Instance and DatabaseVersion.Instance are shared singletons, one
            // reason the persistence tests run in a single collection.
            Db = new DbManager(DBLocationManager.Instance, DatabaseVersion.Instance);
            Db.SetDBPath(Root);
        }

        public string Root { get; }

        public DbManager Db { get; }

        public static AICameraEvent Event(Guid camera, string type, int minute, long objectId = 1)
        {
            // CustomTag, IsBestshot and ChildFrontalScore are fixed, so only camera, type, minute
            // and objectId vary between events.
            return new AICameraEvent
            {
                Guid = Guid.NewGuid(), CameraName = camera, EventType = type, ObjectId = objectId,
                EventDateTime = Hour.AddMinutes(minute), CustomTag = "0", IsBestshot = 1, ChildFrontalScore = -1
            };
        }

        public int Write(List<AICameraEvent> events)
        {
            var latest = new SQLiteDbManager();
            var temp = new SQLiteDbManager();
            string latestPath = null, tempPath = null;
            try
            {
                // Every event goes to the bucket of Hour whatever its minute. Each call starts
                // with null ref paths and a new latest and temp manager.
                return Db.AddEventObjectInfo(events, DbManager.GetHourlyBucketLabel(Hour), latest, ref latestPath, temp, ref tempPath);
            }
            finally
            {
                // latest is closed even if the write throws.
                latest.Close();
            }
        }

        public void Dispose()
        {
            // The manager is disposed first, then the whole root is deleted recursively.
            Db.Dispose();
            Directory.Delete(Root, true);
        }
    }
}
