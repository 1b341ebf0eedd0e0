/*
 * Brings SQLite database files up to the schema version the steps target. MigrateAllDataBases
 * removes duplicate paths and splits them into today's files and the rest with
 * DateDirectoryManager. Both groups go through MigrateAllDatabasesInPath, which opens each file in
 * its own SQLiteDbManager, reads its stored version and asks GetMigrationFunctions for the steps
 * still needed. PerformMigration then runs those steps and their version writes inside one
 * transaction. Each step calls schema helpers through ExecuteOrThrowIfNot0, so any nonzero result
 * code throws, skips the commit and counts the file as an error instead of stopping the other
 * files.
 */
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
    /// <summary>
    /// One migration step: brings an open database (in its transaction) to the version the step is listed with.
    /// </summary>
    public delegate void PerformMigrationFunc(SQLiteDbManager sqliteDBManager);

    /// <summary>
    /// Migrates the databases of the given roots, today's first, the other days in the background: each database
    /// runs the steps that GetMigrationFunctions lists for its stored version (PRAGMA user_version).
    /// </summary>
    public class DatabaseMigrationManagerBase
    {
        private static readonly NLog.Logger m_logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Returns (target version, step) pairs for everything above fromVersion, and they must be
        /// in ascending order: PerformMigration applies them in list order, and the caller reports
        /// the last entry as the final version. For example, a database stored at 1.06.05 (1060005)
        /// is below 1070000 and gets the ReID step, while one already at 1070000 gets an empty list
        /// and is skipped. Overrides can add later steps after the base ones.
        /// </summary>
        public virtual List<(int, PerformMigrationFunc)> GetMigrationFunctions(int fromVersion)
        {
            var list = new List<(int, PerformMigrationFunc)>();
            if (fromVersion < DatabaseVersion.Encode(1, 7, 0))
            {
                list.Add((DatabaseVersion.Encode(1, 7, 0), PerformMigrationForREIDFeatures));
            }
            return list;
        }

        /// <summary>
        /// Never throws: failures from either phase are logged in the catch below. Because nothing
        /// is awaited before the first phase, today's databases are migrated on the caller's thread
        /// before this method returns its task. The task completes only after the other days have
        /// finished too.
        /// </summary>
        public async Task MigrateAllDataBases(List<string> pathList, DBLocationManagerBase dbLocationManager)
        {
            try
            {
                // Only exact duplicate strings are removed, so a file listed twice is not migrated
                // twice. Differently spelled paths to the same file are not merged.
                var databasePathList = pathList.Distinct().ToList();

                // Today → Other days
                var (targetDays, otherDays) = DateDirectoryManager.PartitionByToday(databasePathList, dbLocationManager);
                m_logger.WriteInfo("Today Migration starting...");
                DateTime today_Start = DateTime.Now;
                // Synchronous so that today's databases are finished before the slower background
                // pass starts.
                MigrateAllDatabasesInPath(targetDays.ToList());
                var migrationTime = (DateTime.Now - today_Start).TotalSeconds;
                m_logger.WriteInfo($"Today Migration completed in {migrationTime:F2}s");
                m_logger.WriteInfo("Other days Migration starting...");
                DateTime otherDaysStartTime = DateTime.Now;
                // The other days run on a thread-pool thread. Awaiting that work makes the timing
                // below cover the whole pass and lets exceptions rethrown by
                // MigrateAllDatabasesInPath reach the catch.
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

        /// <summary>
        /// Returns true only when every step, every version write and the commit ran without
        /// throwing. On any exception it logs the error and returns false without reaching
        /// CommitTransaction; closing the connection is left to the caller's finally block.
        /// </summary>
        private bool PerformMigration(SQLiteDbManager sqliteDBManager, List<(int, PerformMigrationFunc)> migrationFunctions)
        {
            string dbFileName = sqliteDBManager.DB.FileName;

            try
            {
                sqliteDBManager.BeginTransaction();

                foreach (var (version, performMigrationFunc) in migrationFunctions)
                {
                    m_logger.WriteDebug($"Applying migration to {DatabaseVersion.ToString(version)} for " + dbFileName);
                    DateTime startTime = DateTime.Now;
                    performMigrationFunc(sqliteDBManager);
                    // The version is written inside the same transaction as the step. It therefore
                    // becomes permanent only together with the schema changes at commit, and a
                    // failure in a later step leaves the stored version where the commit left it
                    // before.
                    sqliteDBManager.SetDatabaseVersion(version);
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

        // 1.07.00: the ReID columns of Person and Face, the vector tables and the event table indexes
        protected void PerformMigrationForREIDFeatures(SQLiteDbManager sqliteDBManager)
        {
            // Each helper call must return 0. Any other code throws with the file name and the
            // code in the message, so the remaining statements here do not run and
            // PerformMigration reports the file as failed.
            var executeOrThrow = ExecuteOrThrowIfNot0(sqliteDBManager.DB.FileName);
            // Person columns are added through EventImgChildModel and Face columns through
            // EventImgParentModel, and each call passes its own value as the third argument.
            executeOrThrow(() => sqliteDBManager.AddColumn<EventImgChildModel>("Person", "Guid", Guid.Empty), "Failed to add column 'Guid' to Person table");
            executeOrThrow(() => sqliteDBManager.AddColumn<EventImgChildModel>("Person", "ChildGuid", Guid.Empty), "Failed to add column 'ChildGuid' to Person table");
            executeOrThrow(() => sqliteDBManager.AddColumn<EventImgChildModel>("Person", "HasReID", false), "Failed to add column 'HasReID' to Person table");
            executeOrThrow(() => sqliteDBManager.AddColumn<EventImgChildModel>("Person", "ChildFrontalScore", -1), "Failed to add column 'ChildFrontalScore' to Person table");
            executeOrThrow(() => sqliteDBManager.AddColumn<EventImgChildModel>("Person", "VectorVersion", null), "Failed to add column 'VectorVersion' to Person table");

            executeOrThrow(() => sqliteDBManager.AddColumn<EventImgParentModel>("Face", "Guid", Guid.Empty), "Failed to add column 'Guid' to Face table");
            executeOrThrow(() => sqliteDBManager.AddColumn<EventImgParentModel>("Face", "ParentObjectId", Guid.Empty), "Failed to add column 'ParentObjectId' to Face table");
            executeOrThrow(() => sqliteDBManager.AddColumn<EventImgParentModel>("Face", "HasReID", false), "Failed to add column 'HasReID' to Face table");
            executeOrThrow(() => sqliteDBManager.AddColumn<EventImgParentModel>("Face", "VectorVersion", null), "Failed to add column 'VectorVersion' to Face table");

            // The vector tables are created only after all the Person and Face columns were added
            // without error.
            executeOrThrow(() => sqliteDBManager.CreateVectorTable<PersonVectorModel_1>("PersonVector_1"), "Failed to create vector table 'PersonVector_1'");
            executeOrThrow(() => sqliteDBManager.CreateVectorTable<FaceVectorModel_1>("FaceVector_1"), "Failed to create vector table 'FaceVector_1'");

            // Indexes are created on nine event tables. Person and Face use their own model types
            // for CreateIndexQuery, and every other table uses EventImgModel.
            foreach (var tableName in new[] { "Person", "Face", "Vehicle", "LicensePlate", "RoadAI", "WiseDetector", "WisePack", "WiseBCR", "SoundClassification" })
            {
                if (tableName == "Person")
                    executeOrThrow(() => sqliteDBManager.CreateIndexQuery<EventImgChildModel>(tableName), $"Failed to create index for {tableName} table");
                else if (tableName == "Face")
                    executeOrThrow(() => sqliteDBManager.CreateIndexQuery<EventImgParentModel>(tableName), $"Failed to create index for {tableName} table");
                else
                    executeOrThrow(() => sqliteDBManager.CreateIndexQuery<EventImgModel>(tableName), $"Failed to create index for {tableName} table");
            }
        }

        // 1.07.01: goodshots (a face with its ReID but without its best shot) are stored beside the best shots;
        // the rows stored before were all best shots
        protected void AddGoodshotRelatedColumns(SQLiteDbManager sqliteDBManager)
        {
            var executeOrThrow = ExecuteOrThrowIfNot0(sqliteDBManager.DB.FileName);
            executeOrThrow(() => sqliteDBManager.AddColumn<EventImgChildModel>("Person", "IsBestshot", 1), "Failed to add column 'IsBestshot' to Person table");
            executeOrThrow(() => sqliteDBManager.AddColumn<EventImgParentModel>("Face", "IsBestshot", 1), "Failed to add column 'IsBestshot' to Face table");
        }

        /// <summary>
        /// Per-file problems are counted and logged, never thrown, so one bad database does not
        /// stop the others. Only a failure outside the per-file body, such as a null list, is
        /// logged and rethrown to MigrateAllDataBases, which logs it again.
        /// </summary>
        private void MigrateAllDatabasesInPath(List<string> paths)
        {
            try
            {
                m_logger.WriteInfo($"Starting database {paths.Count}EA migration process... databases({string.Join(",", paths)})");
                DateTime migrationStartTime = DateTime.Now;
                List<string> databaseFiles = paths;


                int migratedCount = 0;
                int skippedCount = 0;
                int errorCount = 0;
                // Up to two worker threads update the three counters, and the lock keeps any
                // increment from being lost.
                object lockObj = new object();

                // At most two files are migrated at once, or one on a single-processor machine.
                Parallel.ForEach(databaseFiles,
                    new ParallelOptions { MaxDegreeOfParallelism = Math.Min(2, Environment.ProcessorCount) },
                    (string dbFile) =>
                {
                    SQLiteDbManager sqliteDBManager = null;
                    var currentDbFile = dbFile;

                    try
                    {
                        sqliteDBManager = new SQLiteDbManager();
                        // Open signals success with 0. Any other value counts as an error, and the
                        // finally block still runs to close the manager.
                        if (sqliteDBManager.Open(dbFile, true, out bool _, true) != 0)
                        {
                            lock (lockObj) { errorCount++; }
                            m_logger.WriteError($"Failed to open database: {currentDbFile}");
                            return;
                        }
                        int currentVersion = sqliteDBManager.GetDatabaseVersion();
                        var migrationFunctions = GetMigrationFunctions(currentVersion);

                        // An empty list means the stored version is already at or above every
                        // step's target, so the file is counted as skipped.
                        if (migrationFunctions.Count == 0)
                        {
                            lock (lockObj) { skippedCount++; }
                            m_logger.WriteDebug($"Skipped (already v{DatabaseVersion.ToString(currentVersion)}): {currentDbFile}");
                            return;
                        }
                        // Because the list is ascending, its last entry is the version the
                        // database ends at. For example, with only the ReID step this is 1070000,
                        // logged as 1.07.00.
                        int databaseNeedVersion = migrationFunctions[migrationFunctions.Count - 1].Item1;
                        var success = PerformMigration(sqliteDBManager, migrationFunctions);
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
                        // Exceptions from constructing or opening the manager, or from reading the
                        // version, land here. Exceptions inside the steps never reach it, because
                        // PerformMigration catches them itself.
                        lock (lockObj) { errorCount++; }
                        m_logger.WriteError($"Exception while migrating {currentDbFile}: {ex.Message}\n{ex.StackTrace}");
                        return;
                    }
                    finally
                    {
                        // Runs after every return above as well, so each opened database is
                        // closed. The null check covers a constructor that threw before the
                        // assignment.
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

        /// <summary>
        /// Calls the operation once and throws a plain Exception if its integer result differs from
        /// expectedResult (0 unless given). The message has the result code appended.
        /// </summary>
        private static void ExecuteOrThrow(Func<int> operation, string errorMessage, int expectedResult = 0)
        {
            int result = operation();
            if (result != expectedResult)
            {
                throw new Exception($"{errorMessage} (Error code: {result})");
            }
        }
        /// <summary>
        /// Fixes the file name and the expected value 0, so each message reads as the file name, a
        /// space, the step's message, then the error code in parentheses. This tells which of the
        /// parallel databases failed.
        /// </summary>
        private static Action<Func<int>, string> ExecuteOrThrowIfNot0(string dbFileName) => (operation, errorMessage) => ExecuteOrThrow(operation, dbFileName + " " + errorMessage, 0);
    }
}
