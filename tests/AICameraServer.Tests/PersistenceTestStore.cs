using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using ObmeLia.Persistence.Contracts;
using ObmeLia.Persistence.Migration;
using ObmeLia.Persistence.Models;
using ObmeLia.Persistence.Modules;

namespace AICameraServer.Tests
{
    /// <summary>
    /// A DbManager on a temporary root, with the hourly event database location the plug-in uses
    /// (root/yyyy/MM/dd/eventDB-HH.db) and events written through the event-write lane's AddEventObjectInfo.
    /// </summary>
    internal sealed class PersistenceTestStore : IDisposable
    {
        public static readonly DateTime Hour = new DateTime(2025, 1, 2, 3, 0, 0, DateTimeKind.Utc);

        public PersistenceTestStore()
        {
            Root = Path.Combine(Path.GetTempPath(), "obmelia-" + Guid.NewGuid().ToString("N"));
            Db = new DbManager(new HourlyDbLocation(), new Version108());
            Db.SetDBPath(Root);
        }

        public string Root { get; }

        public DbManager Db { get; }

        public static AICameraEvent Event(Guid camera, string type, int minute, long objectId = 1)
        {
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
                return Db.AddEventObjectInfo(events, DbManager.GetHourlyBucketLabel(Hour), latest, ref latestPath, temp, ref tempPath);
            }
            finally
            {
                latest.Close();
            }
        }

        public void Dispose()
        {
            Db.Dispose();
            Directory.Delete(Root, true);
        }

        private sealed class Version108 : DatabaseVersionBase
        {
            public override int MAJOR => 1;
            public override int MINOR => 8;
            public override int PATCH => 0;
        }

        private sealed class HourlyDbLocation : DBLocationManagerBase
        {
            public override string GetDBPathName(string basePath, AICameraEvent aiCameraEvent)
            {
                DateTime t = aiCameraEvent.EventDateTime;
                return Path.Combine(basePath, t.ToString("yyyy", CultureInfo.InvariantCulture), t.ToString("MM", CultureInfo.InvariantCulture),
                    t.ToString("dd", CultureInfo.InvariantCulture), "eventDB-" + t.ToString("HH", CultureInfo.InvariantCulture) + ".db");
            }

            public override string GetDBPathName(string basePath, Guid cameraId, DateTime dt) => throw new NotSupportedException();
            public override bool ValidateDBFilePath(string basePath, string filePath) => throw new NotSupportedException();
            public override DateTime ExtractDateFromDbFilePath(string dbFilePath) => throw new NotSupportedException();
            public override IEnumerable<(string, DateTime)> GetDBFilesAndDateFromDBFilePath(string parentDir) => throw new NotSupportedException();
        }
    }
}
