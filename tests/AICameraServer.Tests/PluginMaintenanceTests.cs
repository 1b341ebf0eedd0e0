using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using AICameraCommon;
using AICameraServer.Migration;
using AICameraServer.Modules;
using Genetec.Sdk.Entities.Utilities;
using ObmeLia.Persistence.Contracts;
using ObmeLia.Persistence.Models;
using ObmeLia.Persistence.Modules;
using PriviTec.Models;
using Xunit;

namespace AICameraServer.Tests
{
    /// <summary>
    /// The started plug-in's storage cleanup and root move, database migration, configuration upgrade, face ReID mode and
    /// feature checks. The plug-ins share REIDFaceModeManager and DbManager's face write block, hence the collection.
    /// </summary>
    [Collection("persistence")]
    public class PluginMaintenanceTests
    {
        /// <summary>A day folder of the database root (yyyy/MM/dd, UTC) holding an hourly database of the given size.</summary>
        private static string DayFolder(string root, int days, long bytes = 1)
        {
            var day = DateTime.UtcNow.Date.AddDays(days);
            string folder = Path.Combine(root, day.ToString("yyyy", CultureInfo.InvariantCulture), day.ToString("MM", CultureInfo.InvariantCulture), day.ToString("dd", CultureInfo.InvariantCulture));
            Directory.CreateDirectory(folder);
            using (var file = File.Create(Path.Combine(folder, "eventDB-00.db")))
            {
                file.SetLength(bytes);
            }
            return folder;
        }

        /// <summary>An hourly database of version 0 with the per-type tables of the time, in a day folder of the database root.</summary>
        private static string OlderVersionDatabase(string root, int days)
        {
            string database = Path.Combine(DayFolder(root, days), "eventDB-00.db");
            File.Delete(database);
            using (var connection = new SQLiteConnection("Data Source=" + database))
            {
                connection.Open();
                new SQLiteCommand("CREATE TABLE Person (Id INTEGER PRIMARY KEY, CameraName TEXT, EventDateTime INTEGER, CustomTag TEXT);" +
                    "CREATE TABLE Face (Id INTEGER PRIMARY KEY, CameraName TEXT, EventDateTime INTEGER, CustomTag TEXT);", connection).ExecuteNonQuery();
            }
            return database;
        }

        [Fact]
        public void CleanupRemovesTheDaysPastTheRetentionThenTheOldestDaysOverTheMaximumSize()
        {
            using var started = new StartedPlugin();
            started.Start();
            string expired = DayFolder(started.DbRoot, -40);
            // sparse files: three days of 0.6 GB each
            var days = new[] { -3, -2, -1 }.Select(x => DayFolder(started.DbRoot, x, 600L << 20)).ToArray();

            // the daily timer's callback: 30 days are kept
            typeof(PluginModule).GetMethod("OnCleanupDBTimer", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(started.Plugin, new object[] { null });
            Assert.True(StartedPlugin.WaitFor(() => !Directory.Exists(expired)));
            Assert.All(days, x => Assert.True(Directory.Exists(x)));

            // a lower maximum size is cleaned up once it is saved
            started.Reconfigure(x => x.dBSettings.MaximumSizeInGB = 1);
            Assert.True(StartedPlugin.WaitFor(() => !Directory.Exists(days[1])));
            Assert.False(Directory.Exists(days[0]));
            Assert.True(Directory.Exists(days[2]));
        }

        [Fact]
        public void RootMoveMovesTheTreeAndThePluginReadsFromTheNewRoot()
        {
            using var started = new StartedPlugin();
            Guid camera = started.AddCamera(isAICamera: true);
            started.Start();
            Assert.True(StartedPlugin.WaitFor(() => started.Events(camera).Count > 0));

            string newRoot = Path.Combine(started.Folder, "moved");
            started.Reconfigure(x => { x.dBSettings.PreviousDBPath = x.dBSettings.DBPath; x.dBSettings.DBPath = newRoot; });

            // the files moved, the emptied folders went, the move is recorded as done
            Assert.True(StartedPlugin.WaitFor(() => !Directory.Exists(started.DbRoot)));
            Assert.True(File.Exists(Path.Combine(newRoot, "2025", "12", "10", "eventDB-10.db")));
            Assert.True(StartedPlugin.WaitFor(() => started.Configuration.dBSettings.DBMovingProgress == 100));
            Assert.False(started.Configuration.dBSettings.IsDBError);
            IDbManager pluginDb = started.Field<DbManager>("m_pluginDbManager");
            var events = pluginDb.GetReportEventsWithFilters(new List<Guid> { camera }, StartedPlugin.EventHour, StartedPlugin.EventHour.AddMinutes(59),
                new AIEventsGeneralSearchFilter { IsCheckedPerson = true }, CancellationToken.None).SelectMany(x => x);
            Assert.Contains(events, x => x.ObjectId == 42);
        }

        [Fact]
        public void MoveAfterAFailedOneStartsFromTheRootInUse()
        {
            using var started = new StartedPlugin();
            Guid camera = started.AddCamera(isAICamera: true);
            started.Start();
            Assert.True(StartedPlugin.WaitFor(() => started.Events(camera).Count > 0));

            // a root below a regular file cannot be created: the move fails and the plug-in goes on under its root
            File.WriteAllText(Path.Combine(started.Folder, "file"), "");
            started.Reconfigure(x => { x.dBSettings.PreviousDBPath = x.dBSettings.DBPath; x.dBSettings.DBPath = Path.Combine(started.Folder, "file", "db"); });
            Assert.True(StartedPlugin.WaitFor(() => started.Configuration.dBSettings.IsDBError));

            // the corrected root: the databases move there from the root in use
            started.Reconfigure(x => x.dBSettings.DBPath = Path.Combine(started.Folder, "db3"));
            Assert.True(StartedPlugin.WaitFor(() => started.Configuration.dBSettings.DBMovingProgress == 100));
            IDbManager pluginDb = started.Field<DbManager>("m_pluginDbManager");
            var events = pluginDb.GetReportEventsWithFilters(new List<Guid> { camera }, StartedPlugin.EventHour, StartedPlugin.EventHour.AddMinutes(59),
                new AIEventsGeneralSearchFilter { IsCheckedPerson = true }, CancellationToken.None).SelectMany(x => x);
            Assert.Contains(events, x => x.ObjectId == 42);
        }

        [Fact]
        public void CleanupAskedWhileTheStartMigratesTheOtherDaysRunsAfterTheMigration()
        {
            using var started = new StartedPlugin();
            // ten older-version hour databases a day in 60 days past 20 days: the start migrates them for a few seconds
            var expired = Enumerable.Range(21, 60).Select(x => Path.GetDirectoryName(OlderVersionDatabase(started.DbRoot, -x))).ToList();
            expired.ForEach(x => Enumerable.Range(1, 9).ToList().ForEach(h => File.Copy(Path.Combine(x, "eventDB-00.db"), Path.Combine(x, $"eventDB-{h:00}.db"))));
            // the start waits for thread pool threads (the broadcast's custom entity query) that the busy migration would hold up
            ThreadPool.SetMinThreads(16, 16);
            started.Start();

            // a lower retention saved meanwhile: the cleanup is retried after the migration, and no migrated database comes back
            started.Reconfigure(x => x.dBSettings.DBAutoCleanupAfterDays = 20);
            var migration = started.Field<System.Threading.Tasks.Task>("m_postMigrationTask");
            Assert.False(migration.IsCompleted);
            Assert.True(StartedPlugin.WaitFor(() => migration.IsCompleted && expired.All(x => !Directory.Exists(x)), 60));
        }

        [Fact]
        public void DatabaseOfAnOlderVersionIsMigratedAtTheStart()
        {
            using var started = new StartedPlugin();
            string database = OlderVersionDatabase(started.DbRoot, -3);

            started.Start();

            long Read(string query)
            {
                using var connection = new SQLiteConnection("Data Source=" + database);
                connection.Open();
                return Convert.ToInt64(new SQLiteCommand(query, connection).ExecuteScalar());
            }
            Assert.True(StartedPlugin.WaitFor(() => Read("PRAGMA user_version") == DatabaseVersion.Encode(1, 7, 1)));
            Assert.Equal(1, Read("SELECT COUNT(*) FROM pragma_table_info('Face') WHERE name = 'IsBestshot'"));
            Assert.Equal(1, Read("SELECT COUNT(*) FROM pragma_table_info('Person') WHERE name = 'ChildGuid'"));
        }

        [Fact]
        public void ConfigurationOfVersion104IsUpgradedOnLoadAndSaved()
        {
            using var started = new StartedPlugin();
            started.AddCamera(isAICamera: false);
            var camera = started.NewConfiguration().lstActivateCamera.Single();
            camera.Address = null;
            // v1.04.00 kept its database settings in the configuration itself, stored under the name PluginConfig
            var configV4 = new PluginConfigV4("v1.04.00", new List<CameraInfo> { camera }, new List<ExternalDeviceInfo>(), -1, started.DbRoot, true, 20, Guid.NewGuid());

            started.Start(SerializationHelper.SerializeToString(configV4).Replace(nameof(PluginConfigV4), nameof(PluginConfig)));

            var config = started.Configuration;
            Assert.Equal(PluginConfig.CurrentVersion, config.Version);
            Assert.Equal(started.DbRoot, config.dBSettings.DBPath);
            Assert.Equal(20, config.dBSettings.DBAutoCleanupAfterDays);
            Assert.Equal(REIDFaceMode.NotConsented_Off, config.REIDFaceModeInfo.REIDFaceMode);
            // the camera's address comes from its video unit (v1.06.00)
            Assert.Equal("127.0.0.1", config.lstActivateCamera.Single().Address);
        }

        [Fact]
        public void FaceModeChangedToOffPurgesTheFaceVectors()
        {
            using var started = new StartedPlugin();
            var consented = started.NewConfiguration();
            consented.REIDFaceModeInfo.REIDFaceMode = REIDFaceMode.Consented_On;
            started.Start(SerializationHelper.SerializeToString(consented));

            // a person and its face with their vectors in the plug-in's database root
            Guid camera = Guid.NewGuid();
            var person = PersistenceTestStore.Event(camera, "Person", 10);
            person.HasReID = 1;
            person.ReIDFeaturesPerson = PersistenceVectorTests.Vector(0);
            var face = PersistenceTestStore.Event(camera, "Face", 11);
            face.ParentObjectId = 1;
            face.FrontalScore = 80;
            face.HasReID = 1;
            face.ReIDFeaturesFace = PersistenceVectorTests.Vector(5);
            using var db = new DbManager(DBLocationManager.Instance, DatabaseVersion.Instance);
            db.SetDBPath(started.DbRoot);
            Assert.True(db.AddObjectInfo(new List<AICameraEvent> { person, face }) >= 0);
            VectorWithGenderModel Stored() => Assert.Single(db.GetREIDs(new REIDRequest
            {
                Guid = person.Guid, FaceGuid = face.Guid, CameraName = camera, EventDateTime = person.EventDateTime, EventType = "Person"
            }, CancellationToken.None));
            Assert.NotNull(Stored().ReIDFeaturesFace);

            started.Reconfigure(x => x.REIDFaceModeInfo = new REIDFaceModeInfo { REIDFaceMode = REIDFaceMode.NotConsented_Off, LastModifiedDate = DateTime.UtcNow });

            Assert.True(StartedPlugin.WaitFor(() => Stored().ReIDFeaturesFace == null));
            Assert.NotNull(Stored().ReIDFeaturesPerson);
        }

        [Fact]
        public void CameraWhoseFeatureCheckFailedGetsTheFeaturesItsCameraReportsSaved()
        {
            using var started = new StartedPlugin();
            started.AddCamera(isAICamera: false);
            started.Start();

            // the Config Tool could not reach the camera: no features, marked as failed
            started.Reconfigure(x => x.lstActivateCamera[0].CameraSupportFeatureCollection = new CameraSupportFeatureCollection(new List<CameraSupportFeature>(), true));

            // the plug-in's feature check timer retries it (its 30 s interval shortened)
            var featuresCheckTimer = started.Field<FeaturesCheckTimer>("m_featuresCheckTimer");
            Assert.True(StartedPlugin.WaitFor(() => started.Field<System.Timers.Timer>("m_checkTimer", featuresCheckTimer) != null));
            started.Field<System.Timers.Timer>("m_checkTimer", featuresCheckTimer).Interval = 200;
            Assert.True(StartedPlugin.WaitFor(() => !started.Configuration.lstActivateCamera[0].CameraSupportFeatureCollection.HasError));
            Assert.Contains(started.Configuration.lstActivateCamera[0].CameraSupportFeatureCollection.CameraSupportFeatureList, x => x.Id == "MetadataShareOn");
        }

        [Fact]
        public void FailedCameraIsCheckedAgainBesideAConfiguredCameraThatTheSystemNoLongerHolds()
        {
            using var started = new StartedPlugin();
            started.AddCamera(isAICamera: false);
            started.Start();

            // a failed camera that the system no longer holds, before the one whose check failed
            started.Reconfigure(x =>
            {
                x.lstActivateCamera[0].CameraSupportFeatureCollection = new CameraSupportFeatureCollection(new List<CameraSupportFeature>(), true);
                x.lstActivateCamera.Insert(0, new CameraInfo { Guid = Guid.NewGuid(), CameraName = "removed", CameraSupportFeatureCollection = new CameraSupportFeatureCollection(new List<CameraSupportFeature>(), true) });
            });

            var featuresCheckTimer = started.Field<FeaturesCheckTimer>("m_featuresCheckTimer");
            Assert.True(StartedPlugin.WaitFor(() => started.Field<System.Timers.Timer>("m_checkTimer", featuresCheckTimer) != null));
            started.Field<System.Timers.Timer>("m_checkTimer", featuresCheckTimer).Interval = 200;
            Assert.True(StartedPlugin.WaitFor(() => !started.Configuration.lstActivateCamera[1].CameraSupportFeatureCollection.HasError));
            Assert.True(started.Configuration.lstActivateCamera[0].CameraSupportFeatureCollection.HasError);
        }
    }
}
