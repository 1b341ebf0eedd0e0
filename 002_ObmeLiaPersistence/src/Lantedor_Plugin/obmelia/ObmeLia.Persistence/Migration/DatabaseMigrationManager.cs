using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using ObmeLia.Persistence.Contracts;
using ObmeLia.Persistence.Models;
using ObmeLia.Persistence.Modules;
using PriviTec.Log;

namespace  ObmeLia.Persistence.Migration
{
    public class DatabaseMigrationManager
    {
        private static readonly NLog.Logger m_logger = NLog.LogManager.GetCurrentClassLogger();
        public static async Task MigrateAllDataBases(List<string> pathList, DBLocationManagerBase dbLocationManager)
        {
            try
            {
                var databasePathList = pathList.Distinct().ToList();

                // Today → Other days
                var (targetDays, otherDays) = DateDirectoryManager.PartitionByToday(databasePathList, dbLocationManager);
                m_logger.WriteInfo("Today Migration starting...");
                DateTime today_Start = DateTime.Now;
                MigrateAllDatabasesInPath(targetDays.ToList());
                var migrationTime = (DateTime.Now - today_Start).TotalSeconds;
                m_logger.WriteInfo($"Today Migration completed in {migrationTime:F2}s");
                m_logger.WriteInfo("Other days Migration starting...");
                DateTime otherDaysStartTime = DateTime.Now;
                await Task.Run(() =>
                {
                    MigrateAllDatabasesInPath(otherDays.ToList());
                });
                var otherDaysTime = (DateTime.Now - otherDaysStartTime).TotalSeconds;
                m_logger.WriteInfo($"Other days Migration completed in {otherDaysTime:F2}s");
            }
            catch (Exception ex)
            {
                m_logger.WriteError($"Critical exception in MigrateAllDatabases: {ex.Message}\n{ex.StackTrace}");
            }
        }

        private static bool PerformMigration(SQLiteDbManager sqliteDBManager, int fromVersion)
        {
            string dbFileName = sqliteDBManager.DB.FileName;

            try
            {
                sqliteDBManager.BeginTransaction();

                if (fromVersion < DatabaseVersion.Encode(1, 7, 0))
                {
                    m_logger.WriteDebug("Applying migration to 1.07.00 for " + dbFileName);
                    DateTime startTime = DateTime.Now;
                    var executeOrThrow = ExecuteOrThrowIfNot0(dbFileName);
                    executeOrThrow(() => sqliteDBManager.AddColumn<EventImgChildModel>("Person", "Guid", Guid.Empty), "Failed to add column 'Guid' to Person table");
                    executeOrThrow(() => sqliteDBManager.AddColumn<EventImgChildModel>("Person", "ChildGuid", Guid.Empty), "Failed to add column 'ChildGuid' to Person table");
                    executeOrThrow(() => sqliteDBManager.AddColumn<EventImgChildModel>("Person", "HasReID", false), "Failed to add column 'HasReID' to Person table");
                    executeOrThrow(() => sqliteDBManager.AddColumn<EventImgChildModel>("Person", "ChildFrontalScore", -1), "Failed to add column 'ChildFrontalScore' to Person table");
                    executeOrThrow(() => sqliteDBManager.AddColumn<EventImgChildModel>("Person", "VectorVersion", null), "Failed to add column 'VectorVersion' to Person table");

                    executeOrThrow(() => sqliteDBManager.AddColumn<EventImgParentModel>("Face", "Guid", Guid.Empty), "Failed to add column 'Guid' to Face table");
                    executeOrThrow(() => sqliteDBManager.AddColumn<EventImgParentModel>("Face", "ParentObjectId", Guid.Empty), "Failed to add column 'ParentObjectId' to Face table");
                    executeOrThrow(() => sqliteDBManager.AddColumn<EventImgParentModel>("Face", "HasReID", false), "Failed to add column 'HasReID' to Face table");
                    executeOrThrow(() => sqliteDBManager.AddColumn<EventImgParentModel>("Face", "VectorVersion", null), "Failed to add column 'VectorVersion' to Face table");

                    executeOrThrow(() => sqliteDBManager.CreateVectorTable<PersonVectorModel_1>("PersonVector_1"), "Failed to create vector table 'PersonVector_1'");
                    executeOrThrow(() => sqliteDBManager.CreateVectorTable<FaceVectorModel_1>("FaceVector_1"), "Failed to create vector table 'FaceVector_1'");

                    foreach (var tableName in new[] { "Person", "Face", "Vehicle", "LicensePlate", "RoadAI", "WiseDetector", "WisePack", "WiseBCR", "SoundClassification" })
                    {
                        if (tableName == "Person")
                            executeOrThrow(() => sqliteDBManager.CreateIndexQuery<EventImgChildModel>(tableName), $"Failed to create index for {tableName} table");
                        else if (tableName == "Face")
                            executeOrThrow(() => sqliteDBManager.CreateIndexQuery<EventImgParentModel>(tableName), $"Failed to create index for {tableName} table");
                        else
                            executeOrThrow(() => sqliteDBManager.CreateIndexQuery<EventImgModel>(tableName), $"Failed to create index for {tableName} table");
                    }

                    sqliteDBManager.SetDatabaseVersion(DatabaseVersion.Encode(1, 7, 0));
                    var migrationTime = (DateTime.Now - startTime).TotalSeconds;
                    m_logger.WriteInfo($"Migration completed in {migrationTime:F2}s for {dbFileName}");
                }

                sqliteDBManager.CommitTransaction();
                return true;
            }
            catch (Exception ex)
            {
                m_logger.WriteError($"Migration failed for {dbFileName}: {ex.Message}\n{ex.StackTrace}");
                return false;
            }
        }

        private static void MigrateAllDatabasesInPath(List<string> paths)
        {
            try
            {
                m_logger.WriteInfo($"Starting database {paths.Count}EA migration process... databases({string.Join(",", paths)})");
                DateTime migrationStartTime = DateTime.Now;
                List<string> databaseFiles = paths;


                int migratedCount = 0;
                int skippedCount = 0;
                int errorCount = 0;
                object lockObj = new object();

                Parallel.ForEach(databaseFiles,
                    new ParallelOptions { MaxDegreeOfParallelism = Math.Min(2, Environment.ProcessorCount) },
                    (string dbFile) =>
                {
                    SQLiteDbManager sqliteDBManager = null;
                    var currentDbFile = dbFile;

                    try
                    {
                        sqliteDBManager = new SQLiteDbManager();
                        if (sqliteDBManager.Open(dbFile, true, out bool _, true) != 0)
                        {
                            lock (lockObj) { errorCount++; }
                            m_logger.WriteError($"Failed to open database: {currentDbFile}");
                            return;
                        }
                        int databaseNeedVersion = DatabaseVersion.Current;
                        int currentVersion = sqliteDBManager.GetDatabaseVersion();

                        if (currentVersion >= databaseNeedVersion)
                        {
                            lock (lockObj) { skippedCount++; }
                            m_logger.WriteDebug($"Skipped (already v{DatabaseVersion.ToString(currentVersion)}): {currentDbFile}");
                            return;
                        }
                        var success = PerformMigration(sqliteDBManager, currentVersion);
                        if (success)
                        {
                            lock (lockObj) { migratedCount++; }
                            m_logger.WriteInfo($"Migrated {DatabaseVersion.ToString(currentVersion)}→{DatabaseVersion.ToString(databaseNeedVersion)}: {currentDbFile}");
                        }
                        else
                        {
                            lock (lockObj) { errorCount++; }
                            m_logger.WriteError($"Failed to migrate {DatabaseVersion.ToString(currentVersion)}→{DatabaseVersion.ToString(databaseNeedVersion)}: {currentDbFile}");
                        }
                        return;
                    }
                    catch (Exception ex)
                    {
                        lock (lockObj) { errorCount++; }
                        m_logger.WriteError($"Exception while migrating {currentDbFile}: {ex.Message}\n{ex.StackTrace}");
                        return;
                    }
                    finally
                    {
                        sqliteDBManager?.Close();
                    }
                });

                var migrationTime = (DateTime.Now - migrationStartTime).TotalSeconds;
                m_logger.WriteInfo($"Migration completed in {migrationTime:F2}s - Migrated: {migratedCount}, Skipped: {skippedCount}, Errors: {errorCount}");

                if (errorCount > 0)
                {
                    m_logger.WriteError($"Migration completed with {errorCount} error(s). Please check the logs.");
                }
            }
            catch (Exception ex)
            {
                m_logger.WriteError($"Critical exception in MigrateAllDatabases: {ex.Message}\n{ex.StackTrace}");
                throw;
            }
        }

        private static void ExecuteOrThrow(Func<int> operation, string errorMessage, int expectedResult = 0)
        {
            int result = operation();
            if (result != expectedResult)
            {
                throw new Exception($"{errorMessage} (Error code: {result})");
            }
        }
        private static Action<Func<int>, string> ExecuteOrThrowIfNot0(string dbFileName) => (operation, errorMessage) => ExecuteOrThrow(operation, dbFileName + " " + errorMessage, 0);
    }
}
