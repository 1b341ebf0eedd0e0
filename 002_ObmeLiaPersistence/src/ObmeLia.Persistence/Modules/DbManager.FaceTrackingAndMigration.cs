/*
 * Keeps the face bestshot and goodshot bookkeeping for the vector write path, runs maintenance
 * over the database files under the root path, and holds the routing-selection types of the event
 * write path. Both face checks work in one of two modes: they either record into the shared
 * m_faceObjectCache or only update a dictionary the caller passes in, keyed by camera and parent
 * object id. The maintenance methods list root files matching a pattern through
 * GetRootDatabaseFiles. Each file gets its own SQLiteDbManager, which is closed in a finally block
 * whatever the outcome. The routing selection classes carry a chosen database segment and table
 * segment together through a write.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using ObmeLia.Persistence.Migration;
using ObmeLia.Persistence.Contracts;
using ObmeLia.Persistence.Models;
using PriviTec.Log;

namespace ObmeLia.Persistence.Modules
{
    /// <summary>
    /// Shared state of the DbManager pieces: logger, limits, known tables, session timeouts, diagnostics,
    /// the face bestshot tracking of the vector write path and the event routing/segment selections.
    /// </summary>
    public partial class DbManager : IDbManager, IDisposable
    {
        #region Fields

        private static readonly NLog.Logger m_logger = NLog.LogManager.GetCurrentClassLogger();

        private const int MaxRowsPerEventTableSegment = 1000000;

        /// <summary>
        /// Both idle timeouts are five minutes and are set once at type initialization; changing
        /// one does not change the other.
        /// </summary>
        private static readonly TimeSpan SearchSessionIdleTimeout = TimeSpan.FromMinutes(5);
        private static readonly TimeSpan ReportFederationSessionIdleTimeout = TimeSpan.FromMinutes(5);

        // Event types that have a row in ConsolidatedEvent (ResolveEventTableName), and the consolidated table itself.
        private static readonly HashSet<string> KnownEventTableNames = new HashSet<string>(StringComparer.Ordinal)
        {
            "Person", "Face", "Vehicle", "LicensePlate", "RoadAI", "WisePack", "WiseBCR", "SoundClassification", "WiseDetector",
            ConsolidatedEventTableName
        };

        // Columns of the older per-type tables that the forward-only tables no longer hold (the reads project them as literals).
        private static readonly string[] RemovedForwardOnlyEventColumns = { "EventTime", "ChildGuid", "ChildFrontalScore" };
        private static readonly string[] RemovedForwardOnlyVectorColumns = Array.Empty<string>();

        /// <summary>
        /// Static, so this list is shared by every DbManager instance in the process, not kept per
        /// instance.
        /// </summary>
        private static readonly List<string> VectorAttachPaths = new List<string>();
        private static readonly object VectorAttachDiagnosticLock = new object();
        private static readonly object VectorSidecarLookupDiagnosticLock = new object();
        private static readonly object EventDbOpenDiagnosticLock = new object();
        private static readonly object ReportReadDiagnosticLock = new object();
        private static readonly object SearchSessionDiagnosticLock = new object();
        private static readonly object ReportFederationSessionDiagnosticLock = new object();
        /// <summary>
        /// Static and writable, so a change made through one DbManager is seen by every instance.
        /// </summary>
        private static bool VectorSidecarTimeSkipEnabled = true;

        #endregion

        #region Methods

        /// <summary>
        /// A null or blank path returns false without touching the file system; otherwise the
        /// result is File.Exists.
        /// </summary>
        private static bool CheckExist(string path)
        {
            return !string.IsNullOrWhiteSpace(path) && File.Exists(path);
        }

        // The Person row that owns a Face: the face row of the group carries the Person's object id.
        private static string PersonByChildSql(string tableName)
        {
            // The table name is interpolated into the text because SQLite cannot bind identifiers
            // as parameters, so it goes through EscapeSqliteIdentifier inside brackets. The caller
            // must bind @CameraName and @FaceGuid.
            return $@"SELECT Id, Guid, EventDateTime, CustomTag, ParentObjectId FROM [{EscapeSqliteIdentifier(tableName)}]
WHERE EventType = 'Face'
  AND CameraName = @CameraName
  AND Guid = @FaceGuid";
        }

        // The first bestshot face of a person object keeps its ReID vector; a later one does not.
        private bool TryTrackBestshotFace(AICameraEvent faceEvent, bool mutateFaceObjectCache,
            Dictionary<(Guid cameraGuid, long objectID), (bool persistedReID, int frontalScore)> validationFaceStates)
        {
            // With mutateFaceObjectCache the shared cache decides and records the bestshot.
            // Otherwise only validationFaceStates changes, so a check can run without affecting
            // later real writes.
            if (mutateFaceObjectCache)
            {
                return m_faceObjectCache.TryRecordBestshot(faceEvent.CameraName, faceEvent.ParentObjectId);
            }

            var key = (faceEvent.CameraName, faceEvent.ParentObjectId);
            // Example: the first face for (camera, object 7) finds no entry, stores (true, its
            // score) and returns true. A second face for the same pair finds persistedReID true
            // and returns false.
            if (validationFaceStates.TryGetValue(key, out var state) && state.persistedReID)
            {
                return false;
            }

            // This replaces any stored goodshot score with the current face's score.
            validationFaceStates[key] = (true, faceEvent.FrontalScore);
            return true;
        }

        // A goodshot face is kept until its person object has a bestshot or enough goodshots.
        private bool IsTrackedFaceEventPersisted(AICameraEvent faceEvent, bool mutateFaceObjectCache,
            Dictionary<(Guid cameraGuid, long objectID), (bool persistedReID, int frontalScore)> validationFaceStates)
        {
            if (mutateFaceObjectCache)
            {
                return m_faceObjectCache.TryRecordGoodshot(faceEvent.CameraName, faceEvent.ParentObjectId, faceEvent.FrontalScore);
            }

            var key = (faceEvent.CameraName, faceEvent.ParentObjectId);
            // On a miss, state is the default tuple (false, 0), so a new pair falls through and is
            // stored below.
            validationFaceStates.TryGetValue(key, out var state);
            // After a bestshot has been recorded for the pair, later goodshots return false. In
            // this mode only that condition ends the tracking.
            if (state.persistedReID)
            {
                return false;
            }

            // Keeps the highest frontal score seen so far. Example: goodshots scoring 40 and then
            // 65 leave (false, 65), and both calls return true.
            validationFaceStates[key] = (false, Math.Max(state.frontalScore, faceEvent.FrontalScore));
            return true;
        }

        #endregion

        #region Database maintenance

        // Older per-camera/day databases of the root get the ReID columns and vector tables (1.07.00): today's first,
        // the other days in the background.
        public void MigrateDatabaseToReIDFeature()
        {
            // The value the migration call returns is dropped with a discard, so this method
            // returns without inspecting it. Only the root path is passed in.
            _ = new DatabaseMigrationManagerBase().MigrateAllDataBases(new List<string> { _path }, m_dbLocationManager);
        }

        // Hourly event databases written before the event table had its index get it on every segment.
        public void MigrateDatabaseToCreateIndex()
        {
            foreach (string eventDbPath in GetRootDatabaseFiles("eventDB*.db"))
            {
                var sqliteDbManager = new SQLiteDbManager();
                try
                {
                    // A negative result from Open means failure. That file is logged and skipped,
                    // and the remaining files are still processed.
                    if (sqliteDbManager.Open(eventDbPath, false, out _, true) < 0)
                    {
                        m_logger.WriteError("Cannot open event database for index creation: " + eventDbPath);
                        // The continue still runs the finally block, so the failed manager is
                        // closed before the next file.
                        continue;
                    }

                    // Indexes are created on every event table found in the file, not just one, so
                    // segmented tables all get the index.
                    foreach (string tableName in GetEventTableNames(sqliteDbManager, ConsolidatedEventTableName))
                    {
                        sqliteDbManager.CreateIndexQuery<ConsolidatedEventWriteModel>(tableName);
                    }
                }
                finally
                {
                    sqliteDbManager.Close();
                }
            }
        }

        // Empties every Face vector table of the hourly vector databases of the root (Face ReID consent withdrawn).
        public bool PurgeCurrentFaceVectorTables(CancellationToken cancellationToken)
        {
            foreach (string vectorDbPath in GetRootDatabaseFiles("vectorDB*.db"))
            {
                // Cancellation is checked before each file and before each table. The resulting
                // OperationCanceledException leaves files already purged as they are.
                cancellationToken.ThrowIfCancellationRequested();
                var sqliteDbManager = new SQLiteDbManager();
                try
                {
                    // This opens the file with true as the second argument, unlike the index
                    // migration. An open failure stops the whole purge with false, and later files
                    // are left untouched.
                    if (sqliteDbManager.Open(vectorDbPath, true, out _, true) < 0)
                    {
                        m_logger.WriteError("Cannot open vector database for the FaceVector purge: " + vectorDbPath);
                        return false;
                    }

                    foreach (string tableName in GetFaceVectorTableNames(sqliteDbManager))
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        // A negative result from ExecuteNonQuery stops the purge with false.
                        // Tables and files already emptied stay emptied.
                        if (sqliteDbManager.ExecuteNonQuery("DELETE FROM [" + EscapeSqliteIdentifier(tableName) + "];") < 0)
                        {
                            return false;
                        }
                    }

                    m_logger.WriteInfo("FaceVector tables purged: " + vectorDbPath);
                }
                finally
                {
                    sqliteDbManager.Close();
                }
            }

            // Also reached when the root holds no vector files, so a missing or empty root counts
            // as success.
            return true;
        }

        private List<string> GetRootDatabaseFiles(string searchPattern)
        {
            // A blank or missing root gives an empty list, so callers loop zero times instead of
            // throwing.
            if (string.IsNullOrWhiteSpace(_path) || !Directory.Exists(_path))
            {
                return new List<string>();
            }

            // Subfolders are searched too. ToList finishes the enumeration before any file is
            // opened.
            return Directory.EnumerateFiles(_path, searchPattern, SearchOption.AllDirectories).ToList();
        }

        #endregion

        #region Event routing and segment selections

        /// <summary>
        /// A mutable bag of values. A null range time means that bound is not set.
        /// </summary>
        private sealed class EventTableRoutingMetadata
        {
            public string HourBucket { get; set; }

            public int EventTableSegmentNumber { get; set; }

            public DateTime? RangeStartTime { get; set; }

            public DateTime? RangeEndTime { get; set; }

            public long RowCount { get; set; }
        }

        private sealed class EventRoutingStartupSelection
        {
            public EventRoutingStartupSelection(
                EventDatabaseSegmentSelection eventDbSegment,
                EventTableSegmentSelection eventTableSegment,
                string source,
                bool isForwardTailWrite = true,
                bool isHistoricalRoute = false,
                EventTableRoutingMetadata matchedRoutingRecord = null)
            {
                // Both segment selections are required, and a null throws at construction rather
                // than later during the write.
                EventDbSegment = eventDbSegment ?? throw new ArgumentNullException(nameof(eventDbSegment));
                EventTableSegment = eventTableSegment ?? throw new ArgumentNullException(nameof(eventTableSegment));
                // A null or blank source becomes "sidecar". By default a selection is a forward
                // tail write and not a historical route.
                Source = string.IsNullOrWhiteSpace(source) ? "sidecar" : source;
                IsForwardTailWrite = isForwardTailWrite;
                IsHistoricalRoute = isHistoricalRoute;
                MatchedRoutingRecord = matchedRoutingRecord;
            }

            public EventDatabaseSegmentSelection EventDbSegment { get; }

            public EventTableSegmentSelection EventTableSegment { get; }

            public string Source { get; }

            public bool IsForwardTailWrite { get; }

            public bool IsHistoricalRoute { get; }

            public EventTableRoutingMetadata MatchedRoutingRecord { get; }
        }

        private sealed class EventWriteRoutingGroup
        {
            public EventWriteRoutingGroup(EventRoutingStartupSelection selection)
            {
                Selection = selection ?? throw new ArgumentNullException(nameof(selection));
                // Every group starts with an empty Rows list that it owns. The reference is
                // read-only, but rows are added to the list itself.
                Rows = new List<AICameraEvent>();
            }

            public EventRoutingStartupSelection Selection { get; }

            public List<AICameraEvent> Rows { get; }
        }

        private sealed class EventDatabaseSegmentSelection
        {
            /// <summary>
            /// Stores its arguments as given with no checks, so a null path or reason is accepted.
            /// The object is immutable after construction.
            /// </summary>
            public EventDatabaseSegmentSelection(int segmentNumber, string databasePath, long rowCount, string selectionReason)
            {
                SegmentNumber = segmentNumber;
                DatabasePath = databasePath;
                RowCount = rowCount;
                SelectionReason = selectionReason;
            }

            public int SegmentNumber { get; }

            public string DatabasePath { get; }

            public long RowCount { get; }

            public string SelectionReason { get; }
        }

        private sealed class EventTableSegmentSelection
        {
            /// <summary>
            /// Immutable after construction and unchecked, like EventDatabaseSegmentSelection.
            /// </summary>
            public EventTableSegmentSelection(int segmentNumber, string tableName, long rowCount, string selectionReason)
            {
                SegmentNumber = segmentNumber;
                TableName = tableName;
                RowCount = rowCount;
                SelectionReason = selectionReason;
            }

            public int SegmentNumber { get; }

            public string TableName { get; }

            public long RowCount { get; }

            public string SelectionReason { get; }
        }

        private sealed class VectorDbSegmentSelection
        {
            public VectorDbSegmentSelection(int segmentNumber, string databasePath, long footprintBytes, string selectionReason)
            {
                SegmentNumber = segmentNumber;
                DatabasePath = databasePath;
                SelectionReason = selectionReason;
            }

            public int SegmentNumber { get; }

            public string DatabasePath { get; }

            public string SelectionReason { get; }
        }

        #endregion
    }
}
