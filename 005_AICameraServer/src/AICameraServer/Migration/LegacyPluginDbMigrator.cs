using AICameraServer.Modules;
using ObmeLia.Persistence.Contracts;
using ObmeLia.Persistence.Models;
using ObmeLia.Persistence.Modules;
using PriviTec.Log;
using NLog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace AICameraServer.Migration
{
    /// <summary>
    /// Read-through of the hourly event databases left under the previous DB root after the root moved:
    /// the reports read the events there, and the hour databases they read are then moved into the current root.
    /// </summary>
    public static class LegacyPluginDbMigrator
    {
        private static readonly Logger m_logger = LogManager.GetCurrentClassLogger();

        // hour databases claimed by a report until their move is queued (or given up)
        private static readonly ConcurrentDictionary<string, bool> m_claimedFiles = new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        public class LegacyFileReadResult
        {
            public string FilePath { get; set; }
            public DateTime Hour { get; set; }
        }

        public class LegacySearchReadResult
        {
            public List<AICameraEvent> Events { get; } = new List<AICameraEvent>();
            public List<LegacyFileReadResult> FileResults { get; } = new List<LegacyFileReadResult>();
        }

        public static LegacySearchReadResult ReadLegacyEventsForSearch(string previousDbPath, Guid cameraId, DateTime from, DateTime to, string[] eventTypes)
        {
            var result = new LegacySearchReadResult();
            if (eventTypes == null || eventTypes.Length == 0 || to < from)
            {
                return result;
            }

            // the hour databases of the range that are still under the previous root; an hour database holds all cameras,
            // so one that an earlier camera of the report (or another report) claimed for its move is read all the same
            var isAnyHourLeft = false;
            for (var hour = new DateTime(from.Year, from.Month, from.Day, from.Hour, 0, 0, from.Kind); hour <= to; hour = hour.AddHours(1))
            {
                var filePath = DBLocationManager.Instance.GetDBPathName(previousDbPath, cameraId, hour);
                isAnyHourLeft |= File.Exists(filePath);
                if (File.Exists(filePath) && m_claimedFiles.TryAdd(filePath, true))
                {
                    result.FileResults.Add(new LegacyFileReadResult { FilePath = filePath, Hour = hour });
                }
            }
            if (!isAnyHourLeft)
            {
                return result;
            }

            var filter = new AIEventsGeneralSearchFilter
            {
                IsCheckedPerson = eventTypes.Contains("Person"),
                IsCheckedFace = eventTypes.Contains("Face"),
                IsCheckedVehicle = eventTypes.Contains("Vehicle"),
                IsCheckedLicensePlate = eventTypes.Contains("LicensePlate"),
                IsCheckedFFGroup = eventTypes.Contains("RoadAI"),
                IsCheckedWDEvent = eventTypes.Contains("WiseDetector"),
                IsCheckedBarcode = eventTypes.Contains("WiseBCR"),
                IsCheckedWisePack = eventTypes.Contains("WisePack"),
            };
            using (var legacyDbManager = new DbManager(DBLocationManager.Instance, DatabaseVersion.Instance))
            {
                legacyDbManager.SetDBPath(previousDbPath);
                foreach (var events in legacyDbManager.GetReportEventsWithFilters(new List<Guid> { cameraId }, from, to, filter, CancellationToken.None))
                {
                    // the read resolves each best shot's "snapshot/<file>.bin:offset:length" into Base64, as for the current root
                    events.ForEach(x => x.SnapshotData = string.IsNullOrEmpty(x.Snapshot) ? null : Convert.FromBase64String(x.Snapshot));
                    result.Events.AddRange(events);
                }
            }
            return result;
        }

        /// <summary>
        /// Queues the move of the claimed hour databases into the current root. A database whose hour the current root
        /// already holds is not admitted: its claim is released, and it stays under the previous root. The move enters the
        /// plug-in's storage admission (none given: the shared gate), so it waits while a failed root move is not corrected.
        /// </summary>
        internal static bool TryQueueMigrationBatch(string currentDbPath, List<LegacyFileReadResult> fileResults, StorageOperationAdmission storageOperationAdmission = null)
        {
            var admitted = new List<LegacyFileReadResult>();
            var isAllAdmitted = true;
            foreach (var fileResult in fileResults)
            {
                if (File.Exists(DBLocationManager.Instance.GetDBPathName(currentDbPath, Guid.Empty, fileResult.Hour)))
                {
                    m_claimedFiles.TryRemove(fileResult.FilePath, out _);
                    isAllAdmitted = false;
                    continue;
                }
                admitted.Add(fileResult);
            }

            if (admitted.Any())
            {
                Task.Run(() => MoveHourDatabases(currentDbPath, admitted, storageOperationAdmission ?? new StorageOperationAdmission(new object(), new StorageMaintenanceGate())));
            }
            return isAllAdmitted;
        }

        private static void MoveHourDatabases(string currentDbPath, List<LegacyFileReadResult> fileResults, StorageOperationAdmission storageOperationAdmission)
        {
            // not while the storage root moves, a failed move waits for its correction or a cleanup runs: the claims are released and a later report moves them
            if (!storageOperationAdmission.TryEnterOnDemandMigration())
            {
                fileResults.ForEach(x => m_claimedFiles.TryRemove(x.FilePath, out _));
                return;
            }

            try
            {
                MoveHourDatabaseFiles(currentDbPath, fileResults);
            }
            finally
            {
                storageOperationAdmission.ExitOnDemandMigration();
            }
        }

        private static void MoveHourDatabaseFiles(string currentDbPath, List<LegacyFileReadResult> fileResults)
        {
            foreach (var fileResult in fileResults)
            {
                try
                {
                    var targetDirectory = Path.GetDirectoryName(DBLocationManager.Instance.GetDBPathName(currentDbPath, Guid.Empty, fileResult.Hour));
                    Directory.CreateDirectory(targetDirectory);
                    // the event and vector databases of the hour, with their journal files
                    var hourSuffix = "-" + fileResult.Hour.ToString("HH", CultureInfo.InvariantCulture) + ".db";
                    foreach (var source in Directory.GetFiles(Path.GetDirectoryName(fileResult.FilePath))
                        .Where(x => Path.GetFileName(x).StartsWith("eventDB" + hourSuffix, StringComparison.OrdinalIgnoreCase)
                                 || Path.GetFileName(x).StartsWith("vectorDB" + hourSuffix, StringComparison.OrdinalIgnoreCase)))
                    {
                        File.Move(source, Path.Combine(targetDirectory, Path.GetFileName(source)));
                    }
                    // the day's rolling best shot files that the moved events point at ("snapshot/<file>.bin:offset:length"),
                    // copied: the day's other hours under the previous root point at them too
                    var snapshotDirectory = Path.Combine(Path.GetDirectoryName(fileResult.FilePath), "snapshot");
                    foreach (var source in Directory.Exists(snapshotDirectory) ? Directory.GetFiles(snapshotDirectory, "*.bin") : new string[0])
                    {
                        var target = Path.Combine(targetDirectory, "snapshot", Path.GetFileName(source));
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        if (!File.Exists(target))
                        {
                            File.Copy(source, target);
                        }
                    }
                    m_logger.WriteInfo($"Legacy hour database migrated: {fileResult.FilePath} -> {targetDirectory}");
                }
                catch (Exception ex)
                {
                    m_logger.WriteError($"Legacy hour database migration failed: {fileResult.FilePath}: {ex.Message}");
                }
                finally
                {
                    m_claimedFiles.TryRemove(fileResult.FilePath, out _);
                }
            }
        }
    }
}
