/*
 * Helpers that give event and vector SQLite databases numbered segments, as extra files and extra
 * tables. Segment 1 is always the unsuffixed name. Later segments add "-N" to a file name or "_N"
 * to a table name, with N of 2 or more. Discovery methods list the segments that exist in
 * ascending order, and the read-path methods reverse that order so the newest segment comes first.
 * The same helpers pick the startup write segment, split a read time range into hourly buckets,
 * map event types to tables, and filter events before consolidated or vector writes.
 */
using ObmeLia.Persistence.Contracts;
using ObmeLia.Persistence.Models;
using NLog;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Collections.Concurrent;
using System.Collections;
using System.Runtime.InteropServices;
using System.Globalization;

namespace ObmeLia.Persistence.Modules
{
    public partial class DbManager : IDbManager, IDisposable
    {
        /// <summary>벡터 DB 세그먼트 번호 파싱 헬퍼</summary>
        private static bool TryParseVectorDbSegmentNumber(string fileName, string configuredBaseName, string configuredExtension, out int segmentNumber)
        {
            // Cleared first so every false return leaves 0 in the out value.
            segmentNumber = 0;
            if (string.IsNullOrWhiteSpace(fileName) ||
                !fileName.EndsWith(configuredExtension, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // The extension was checked above, so stripping it leaves "base-N" for the prefix
            // check and the number parse.
            string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(fileName);
            string segmentPrefix = configuredBaseName + "-";
            if (!fileNameWithoutExtension.StartsWith(segmentPrefix, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // NumberStyles.None accepts digits only, so signs, spaces and overflowing values all
            // fail. The ">= 2" check rejects "-1" and "-0" because segment 1 is the unsuffixed
            // file. Example: "vectorDB-3.db" with base "vectorDB" and ".db" gives 3, while
            // "vectorDB-x.db" gives false.
            return int.TryParse(
                fileNameWithoutExtension.Substring(segmentPrefix.Length),
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out segmentNumber) && segmentNumber >= 2;
        }

        /// <summary>벡터 DB 세그먼트 경로 생성 헬퍼</summary>
        private static string GetVectorDbSegmentPath(string configuredVectorDbPath, int segmentNumber)
        {
            // Segment 1, and zero or negative numbers, map to the configured path itself, matching
            // the unsuffixed-file rule used by discovery.
            if (segmentNumber <= 1)
            {
                return configuredVectorDbPath;
            }

            string directoryName = Path.GetDirectoryName(configuredVectorDbPath);
            string baseName = Path.GetFileNameWithoutExtension(configuredVectorDbPath);
            string extension = Path.GetExtension(configuredVectorDbPath);
            // Example: "d/vectorDB.db" with segment 3 gives "vectorDB-3.db", which is then
            // combined back with "d".
            string segmentFileName = string.Format("{0}-{1}{2}", baseName, segmentNumber, extension);

            return string.IsNullOrWhiteSpace(directoryName)
                ? segmentFileName
                : Path.Combine(directoryName, segmentFileName);
        }

        /// <summary>
        /// Thin pass-through to GetVectorDbSegmentPath.
        /// </summary>
        private static string ResolveVectorDbPath(string configuredVectorDbPath, int segmentNumber)
        {
            return GetVectorDbSegmentPath(configuredVectorDbPath, segmentNumber);
        }

        // 벡터 DB 파일을 시간 시작점 기준으로 세그먼트화한다.
        private static string ResolveVectorDbPathForRecord(string configuredVectorDbPath, string recordHourBucket, int segmentNumber)
        {
            string directoryName = Path.GetDirectoryName(configuredVectorDbPath);
            string extension = Path.GetExtension(configuredVectorDbPath);
            string baseName = Path.GetFileNameWithoutExtension(configuredVectorDbPath);
            // Only a '-' after the first character counts. Text after the last '-' is dropped, so
            // a configured name that already carries a suffix has it replaced rather than
            // extended.
            int datedBaseSeparatorIndex = baseName.LastIndexOf('-');
            string configuredBaseName = datedBaseSeparatorIndex > 0
                ? baseName.Substring(0, datedBaseSeparatorIndex)
                : baseName;
            // Path.GetFileName keeps only the last path component of the bucket. Example:
            // "d/vectorDB.db" with bucket "H" gives "d/vectorDB-H.db".
            string datedBaseName = configuredBaseName + "-" + Path.GetFileName(recordHourBucket);
            string datedVectorDbPath = Path.Combine(directoryName, datedBaseName + extension);
            // The bucket-named path is then numbered like any other segment, so segment 2 gives
            // "vectorDB-H-2.db".
            return GetVectorDbSegmentPath(datedVectorDbPath, segmentNumber);
        }

        // 세그먼트에는 본 파일과 SQLite WAL/SHM sidecar가 포함된다.
        private static long GetVectorDbSegmentFootprintBytes(string vectorDbPath)
        {
            // SQLite keeps WAL and shared-memory data in "-wal" and "-shm" files beside the
            // database. Each part that is absent adds 0 instead of throwing.
            return GetFileSizeIfExists(vectorDbPath)
                + GetFileSizeIfExists(vectorDbPath + "-wal")
                + GetFileSizeIfExists(vectorDbPath + "-shm");
        }

        private static long GetFileSizeIfExists(string filePath)
        {
            if (!File.Exists(filePath))
            {
                return 0L;
            }
            return new FileInfo(filePath).Length;
        }

        private static string ResolveEventTableName(string eventType)
        {
            // The match is exact and case-sensitive. "WisenetRoadAI Vehicle" and "Barcode" are
            // aliases, and any other value, null included, falls to the default "WiseDetector"
            // table.
            switch (eventType)
            {
                case "Person":
                    return "Person";
                case "Face":
                    return "Face";
                case "Vehicle":
                    return "Vehicle";
                case "LicensePlate":
                    return "LicensePlate";
                case "RoadAI":
                case "WisenetRoadAI Vehicle":
                    return "RoadAI";
                case "WisePack":
                    return "WisePack";
                case "WiseBCR":
                case "Barcode":
                    return "WiseBCR";
                case "SoundClassification":
                    return "SoundClassification";
                default:
                    return "WiseDetector";
            }
        }

        private static bool ShouldPersistConsolidatedEvent(AICameraEvent aiCameraEvent)
        {
            // A missing event or blank type is never persisted.
            if (aiCameraEvent == null || string.IsNullOrWhiteSpace(aiCameraEvent.EventType))
            {
                return false;
            }

            string resolvedTableName = ResolveEventTableName(aiCameraEvent.EventType);
            // Events whose resolved table is not in KnownEventTableNames are rejected.
            if (!KnownEventTableNames.Contains(resolvedTableName))
            {
                return false;
            }

            // Person rows are written only for best-shot events.
            if (string.Equals(resolvedTableName, "Person", StringComparison.Ordinal))
            {
                return aiCameraEvent.IsBestshot == 1;
            }

            // Face events that carry ReID but have a frontal score below 50 are rejected. Faces
            // without ReID pass whatever their score.
            if (string.Equals(resolvedTableName, "Face", StringComparison.Ordinal) &&
                aiCameraEvent.HasReID == 1 &&
                aiCameraEvent.FrontalScore < 50)
            {
                return false;
            }

            return true;
        }

        private static List<AICameraEvent> NormalizeBlockedFaceEvents(IEnumerable<AICameraEvent> aiCameraEvents)
        {
            // Materialises the input once, with null treated as empty, so the in-place
            // replacements below work on an indexable list.
            var normalizedEvents = (aiCameraEvents ?? Enumerable.Empty<AICameraEvent>()).ToList();
            // When face ReID writes are allowed, the list comes back with its items untouched.
            if (!IsFaceReIDWriteBlocked())
            {
                return normalizedEvents;
            }

            for (int index = 0; index < normalizedEvents.Count; index++)
            {
                AICameraEvent item = normalizedEvents[index];
                // Null items and non-Face events stay in place unchanged.
                if (item == null ||
                    !string.Equals(ResolveEventTableName(item.EventType), "Face", StringComparison.Ordinal))
                {
                    continue;
                }

                // The list slot is replaced with a ShallowClone rather than editing the item
                // itself. Its ReID flag, vector version and face features are cleared so the event
                // can still be stored without a face vector.
                var sanitized = item.ShallowClone();
                sanitized.HasReID = 0;
                sanitized.VectorVersion = null;
                sanitized.ReIDFeaturesFace = null;
                normalizedEvents[index] = sanitized;
            }

            return normalizedEvents;
        }

        private List<AICameraEvent> FilterVectorWriteEvents(IEnumerable<AICameraEvent> aiCameraEvents, bool mutateFaceObjectCache = true)
        {
            var filteredEvents = new List<AICameraEvent>();
            // When the shared face cache must not be changed, a dictionary keyed by camera and
            // object id and scoped to this call is handed to the tracking helpers. Otherwise they
            // receive null.
            var validationFaceStates = mutateFaceObjectCache
                ? null
                : new Dictionary<(Guid cameraGuid, long objectID), (bool persistedReID, int frontalScore)>();

            foreach (AICameraEvent aiCameraEvent in aiCameraEvents ?? Enumerable.Empty<AICameraEvent>())
            {
                string tableName = ResolveEventTableName(aiCameraEvent.EventType);

                // Person events are decided before the face ReID block check, so that block never
                // affects person vectors. Only best shots that carry person features are kept, as
                // the original instance.
                if (string.Equals(tableName, "Person", StringComparison.Ordinal))
                {
                    if (aiCameraEvent.IsBestshot == 1 && aiCameraEvent.ReIDFeaturesPerson != null)
                    {
                        filteredEvents.Add(aiCameraEvent);
                    }
                    continue;
                }

                // Everything else that reaches here is kept only if it is a Face event with face
                // features and a frontal score of at least 50, and only while face ReID writes are
                // not blocked.
                if (!string.Equals(tableName, "Face", StringComparison.Ordinal) ||
                    IsFaceReIDWriteBlocked() ||
                    aiCameraEvent.ReIDFeaturesFace == null ||
                    aiCameraEvent.FrontalScore < 50)
                {
                    continue;
                }

                // Later steps may clear fields, so they work on a clone.
                var filteredEvent = aiCameraEvent.ShallowClone();
                // A face with no parent object is kept as-is, without tracking.
                if (filteredEvent.ParentObjectId == 0)
                {
                    filteredEvents.Add(filteredEvent);
                    continue;
                }

                if (filteredEvent.IsBestshot == 1)
                {
                    // A best shot whose tracking is rejected is still kept, but with its ReID data
                    // and parent link stripped.
                    if (!TryTrackBestshotFace(filteredEvent, mutateFaceObjectCache, validationFaceStates))
                    {
                        filteredEvent.HasReID = 0;
                        filteredEvent.ReIDFeaturesFace = null;
                        filteredEvent.ParentObjectId = 0;
                    }

                    filteredEvents.Add(filteredEvent);
                    continue;
                }

                // Non-best-shot tracked faces are kept only when IsTrackedFaceEventPersisted
                // accepts them, and dropped otherwise.
                if (IsTrackedFaceEventPersisted(filteredEvent, mutateFaceObjectCache, validationFaceStates))
                {
                    filteredEvents.Add(filteredEvent);
                }
            }

            return filteredEvents;
        }

        List<string> GetLstDBPathName(Guid camGuid, DateTime startDateTime, DateTime endDateTime)
        {
            var lstDbPathName = new List<string>();
            // Walks one day at a time from the end date back to the start date, comparing dates
            // only. Every calendar day in the range is visited, and an end before the start gives
            // an empty list.
            for(var tmpDateTime = endDateTime; DateTime.Compare(startDateTime.Date, tmpDateTime.Date) <= 0; tmpDateTime = tmpDateTime.AddDays(-1))
            {
                var dbPathName = m_dbLocationManager.GetDBPathName(_path, camGuid, tmpDateTime);
                lstDbPathName.Add(dbPathName);
            }

            // Several days can map to the same database path, so duplicates are removed with a
            // case-insensitive comparison.
            return lstDbPathName.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>읽기 전용 경로도 날짜 단위 분산 DB를 시간 단위로 분리한다.</summary>
        private List<ReadHourBucket> GetReadHourBuckets(DateTime startDateTime, DateTime endDateTime)
        {
            // Event buckets use GetEventReadTargets, while report buckets use
            // GetReportEventReadTargets.
            return GetReadHourBuckets(startDateTime, endDateTime, GetEventReadTargets);
        }

        private List<ReadHourBucket> GetReportReadHourBuckets(DateTime startDateTime, DateTime endDateTime)
        {
            return GetReadHourBuckets(startDateTime, endDateTime, GetReportEventReadTargets);
        }

        /// <summary>
        /// Builds one bucket per clock hour, newest first. Each bucket holds time bounds clipped to
        /// the request, the event tables to read and the vector files that exist.
        /// </summary>
        private List<ReadHourBucket> GetReadHourBuckets(DateTime startDateTime, DateTime endDateTime,
            Func<string, string, string, DateTime, DateTime, List<ReadEventTarget>> resolveEventReadTargets)
        {
            var readHourBuckets = new List<ReadHourBucket>();
            // A reversed range yields no buckets.
            if (endDateTime < startDateTime)
            {
                return readHourBuckets;
            }

            // firstHour and requestEndHour are both the end time cut down to its hour, and the
            // start time cut down the same way is the last hour visited. Kind is kept so
            // comparisons stay consistent.
            var firstHour = new DateTime(endDateTime.Year, endDateTime.Month, endDateTime.Day, endDateTime.Hour, 0, 0, endDateTime.Kind);
            var lastHour = new DateTime(startDateTime.Year, startDateTime.Month, startDateTime.Day, startDateTime.Hour, 0, 0, startDateTime.Kind);
            var requestEndHour = new DateTime(endDateTime.Year, endDateTime.Month, endDateTime.Day, endDateTime.Hour, 0, 0, endDateTime.Kind);

            // Example: from 10:20:00 to 12:05:30 visits hours 12, 11 and 10, giving
            // 12:00:00–12:05:30, 11:00:00–11:59:59 and 10:20:00–10:59:59.
            for (var currentHour = firstHour; currentHour >= lastHour; currentHour = currentHour.AddHours(-1))
            {
                var hourlyEventDbPath = GetHourlyDatabasePath("eventDB.db", currentHour);
                var hourlyVectorDbPath = GetHourlyDatabasePath("vectorDB.db", currentHour);
                var hourBucket = GetHourlyBucketLabel(currentHour);
                // Only the earliest hour starts at the requested start. Other hours start at the
                // top of the hour.
                var bucketStart = currentHour == lastHour ? startDateTime : currentHour;
                // Only the latest hour ends at the requested end. Other hours end at minute 59,
                // second 59.
                var bucketEnd = currentHour == requestEndHour ? endDateTime : currentHour.AddHours(1).AddSeconds(-1);
                // The Unix millisecond bounds treat the local clock values as UTC regardless of
                // Kind. The end is pushed to the last millisecond of its second, so 12:05:30
                // becomes 12:05:30.999.
                var readHourBucket = new ReadHourBucket
                {
                    StartTime = bucketStart.ToString("HH:mm:ss", CultureInfo.InvariantCulture),
                    EndTime = bucketEnd.ToString("HH:mm:ss", CultureInfo.InvariantCulture),
                    StartEventDateTime = new DateTimeOffset(DateTime.SpecifyKind(bucketStart, DateTimeKind.Utc)).ToUnixTimeMilliseconds(),
                    EndEventDateTime = new DateTimeOffset(DateTime.SpecifyKind(bucketEnd.AddSeconds(1).AddMilliseconds(-1), DateTimeKind.Utc)).ToUnixTimeMilliseconds(),
                    VectorDbBasePath = hourlyVectorDbPath,
                    HourBucket = hourBucket,
                    BucketStart = bucketStart,
                    BucketEnd = bucketEnd,
                };
                // The resolver receives the hourly event DB path, the consolidated table name, and
                // the clipped bounds of this bucket.
                readHourBucket.EventReadTargets.AddRange(
                    resolveEventReadTargets(hourlyEventDbPath, ConsolidatedEventTableName, hourBucket, bucketStart, bucketEnd));
                // Only vector segment files that exist on disk are listed, newest segment first.
                readHourBucket.VectorDbPaths.AddRange(GetExistingVectorReadPaths(hourlyVectorDbPath));
                readHourBuckets.Add(readHourBucket);
            }

            return readHourBuckets;
        }

        /// <summary>
        /// Delegates to EventTableRoutingSidecar and passes this manager along.
        /// </summary>
        private List<ReadEventTarget> GetEventReadTargets(string configuredEventDbPath, string configuredBaseTableName, string hourBucket, DateTime startDateTime, DateTime endDateTime)
        {
            return EventTableRoutingSidecar.ResolveReadTargets(
                this,
                configuredEventDbPath,
                configuredBaseTableName,
                hourBucket,
                startDateTime,
                endDateTime);
        }

        /// <summary>
        /// Report counterpart of GetEventReadTargets, using the sidecar's report resolver.
        /// </summary>
        private List<ReadEventTarget> GetReportEventReadTargets(string configuredEventDbPath, string configuredBaseTableName, string hourBucket, DateTime startDateTime, DateTime endDateTime)
        {
            return EventTableRoutingSidecar.ResolveReportReadTargets(
                this,
                configuredEventDbPath,
                configuredBaseTableName,
                hourBucket,
                startDateTime,
                endDateTime);
        }

        /// <summary>
        /// Opens each existing event segment file, newest first. It returns a target for each file
        /// that holds at least one segment of the base table.
        /// </summary>
        private static List<ReadEventTarget> GetExistingEventReadTargets(string configuredEventDbPath, string configuredBaseTableName)
        {
            var readEventTargets = new List<ReadEventTarget>();
            foreach (string eventDbPath in GetExistingEventReadPaths(configuredEventDbPath))
            {
                var sqliteDbManager = new SQLiteDbManager();
                try
                {
                    bool createdNew;
                    // Files that fail to open are skipped rather than stopping the scan. The
                    // finally block still closes them.
                    if (sqliteDbManager.Open(eventDbPath, false, out createdNew, setjournal_mode: false) < 0)
                    {
                        continue;
                    }

                    RecordReportReadFallbackDiscoveryOpen();
                    // Table segments are listed newest first, matching the file order.
                    var readEventTableNames = GetEventTableNamesForRead(sqliteDbManager, configuredBaseTableName);
                    if (readEventTableNames.Count == 0)
                    {
                        continue;
                    }

                    // The target pairs the file path with its table names, so readers query only
                    // tables that exist.
                    readEventTargets.Add(new ReadEventTarget(eventDbPath, readEventTableNames));
                }
                finally
                {
                    // Runs on every path, including the continue statements above, so no
                    // connection stays open.
                    sqliteDbManager.Close();
                }
            }

            return readEventTargets;
        }

        /// <summary>
        /// Builds targets from file existence alone, without opening any database. Every target has
        /// an empty table list.
        /// </summary>
        private static List<ReadEventTarget> GetExistingReportEventReadTargets(string configuredEventDbPath, string configuredBaseTableName)
        {
            return GetExistingEventReadPaths(configuredEventDbPath)
                .Select(eventDbPath => new ReadEventTarget(eventDbPath, Enumerable.Empty<string>()))
                .ToList();
        }

        /// <summary>
        /// Maps discovered segment numbers to paths from highest to lowest. Files that disappeared
        /// after the directory scan are dropped.
        /// </summary>
        private static List<string> GetExistingEventReadPaths(string configuredEventDbPath)
        {
            return DiscoverExistingEventDatabaseSegments(configuredEventDbPath)
                .OrderByDescending(segmentNumber => segmentNumber)
                .Select(segmentNumber => GetEventDatabaseSegmentPath(configuredEventDbPath, segmentNumber))
                .Where(File.Exists)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        private static List<int> DiscoverExistingVectorDatabaseSegments(string configuredVectorDbPath)
        {
            string directoryName = Path.GetDirectoryName(configuredVectorDbPath);
            // A path with no directory part, or a missing directory, yields no segments, so such a
            // path is never read.
            if (string.IsNullOrWhiteSpace(directoryName) || !Directory.Exists(directoryName))
            {
                return new List<int>();
            }

            string configuredFileName = Path.GetFileName(configuredVectorDbPath);
            string configuredBaseName = Path.GetFileNameWithoutExtension(configuredVectorDbPath);
            string configuredExtension = Path.GetExtension(configuredVectorDbPath);

            // The wildcard only gathers candidates. Each name is then classified exactly: the
            // configured name is segment 1, a valid "-N" suffix is N, and anything else is 0 and
            // filtered out. Example: "vectorDB.db", "vectorDB-2.db", "vectorDB-3.db" and
            // "vectorDBold.db" give [1, 2, 3].
            return Directory.EnumerateFiles(directoryName, configuredBaseName + "*" + configuredExtension, SearchOption.TopDirectoryOnly)
                .Select(filePath => Path.GetFileName(filePath))
                .Select(fileName =>
                {
                    if (string.Equals(fileName, configuredFileName, StringComparison.OrdinalIgnoreCase))
                    {
                        return 1;
                    }

                    return TryParseVectorDbSegmentNumber(fileName, configuredBaseName, configuredExtension, out int segmentNumber)
                        ? segmentNumber
                        : 0;
                })
                .Where(segmentNumber => segmentNumber > 0)
                .Distinct()
                .OrderBy(segmentNumber => segmentNumber)
                .ToList();
        }

        /// <summary>
        /// Same ordering and existence filter as GetExistingEventReadPaths, but for vector segment
        /// files.
        /// </summary>
        private static List<string> GetExistingVectorReadPaths(string configuredVectorDbPath)
        {
            return DiscoverExistingVectorDatabaseSegments(configuredVectorDbPath)
                .OrderByDescending(segmentNumber => segmentNumber)
                .Select(segmentNumber => GetVectorDbSegmentPath(configuredVectorDbPath, segmentNumber))
                .Where(File.Exists)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Returns a SQL predicate on EventType that selects rows for one configured table within
        /// the consolidated table.
        /// </summary>
        private static string GetConsolidatedEventTypeCondition(string configuredTypeTableName)
        {
            switch (configuredTypeTableName)
            {
                case "RoadAI":
                    return "EventType = 'RoadAI'";
                case "WiseBCR":
                    return "EventType = 'WiseBCR'";
                case "WiseDetector":
                    // The catch-all table matches every type outside the eight named ones. This
                    // mirrors the default branch of ResolveEventTableName.
                    return "EventType NOT IN ('Person', 'Face', 'Vehicle', 'LicensePlate', 'RoadAI', 'WisePack', 'WiseBCR', 'SoundClassification')";
                default:
                    // Single quotes are doubled to fit inside the SQL literal, and null becomes an
                    // empty-string match.
                    return "EventType = '" + (configuredTypeTableName ?? string.Empty).Replace("'", "''") + "'";
            }
        }

        /// <summary>
        /// Returns null when no Person filter applies, so callers must handle a missing condition.
        /// </summary>
        private static string GetSearchEventTypeCondition(AIEventsGeneralSearchFilter filter)
        {
            if (filter == null || !filter.IsCheckedPerson)
            {
                return null;
            }

            // The condition is qualified with "Person", so the query it joins must name a table or
            // alias Person.
            return "Person.EventType = 'Person'";
        }

        /// <summary>
        /// Makes sure the schema name points at the given file. Attaching the same path again is a
        /// no-op, and a different path replaces the old attachment.
        /// </summary>
        private static void AttachReadOnlyDatabase(SQLiteDbManager sqliteDbManager, string databasePath, string schemaName)
        {
            string currentAttachedPath = null;
            using (var command = new SQLiteCommand("PRAGMA database_list;", sqliteDbManager.DB))
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    if (string.Equals(reader["name"]?.ToString(), schemaName, StringComparison.OrdinalIgnoreCase))
                    {
                        currentAttachedPath = reader["file"]?.ToString();
                        break;
                    }
                }
            }

            if (!string.IsNullOrEmpty(currentAttachedPath))
            {
                // The paths are compared case-insensitively, so a change in case alone does not
                // cause a re-attach.
                if (string.Equals(currentAttachedPath, databasePath, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                // SQLite rejects an ATTACH under a schema name that is already in use, so the old
                // attachment is removed first.
                using (var detachCommand = new SQLiteCommand("DETACH DATABASE [" + EscapeSqliteIdentifier(schemaName) + "];", sqliteDbManager.DB))
                {
                    detachCommand.ExecuteNonQuery();
                }
            }

            // The path is bound as a parameter. The schema name can't be bound, so it is escaped
            // into brackets.
            using (var command = new SQLiteCommand("ATTACH DATABASE @DatabasePath AS [" + EscapeSqliteIdentifier(schemaName) + "];", sqliteDbManager.DB))
            {
                command.Parameters.AddWithValue("@DatabasePath", databasePath);
                command.ExecuteNonQuery();
            }
        }

        private static string GetPersonVectorTableName(Guid cameraGuid)
        {
            return VectorTableNameDefinition.GetPersonVectorTableName(cameraGuid);
        }

        private static string GetFaceVectorTableName(Guid cameraGuid)
        {
            return VectorTableNameDefinition.GetFaceVectorTableName(cameraGuid);
        }

        private static List<string> GetDiscoveredVectorTableNames(SQLiteDbManager sqliteDbManager, Func<string, bool> matcher, string legacyTableName)
        {
            // Keeps the tables the matcher accepts, without duplicates. The legacy table is sorted
            // first and the rest alphabetically, ignoring case. Example: FaceVector_x,
            // FaceVector_1 and FaceVector_a give FaceVector_1, FaceVector_a, FaceVector_x.
            return sqliteDbManager.GetExistingTableNames()
                .Where(matcher)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(tableName => string.Equals(tableName, legacyTableName, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                .ThenBy(tableName => tableName, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        private static List<string> GetPersonVectorTableNames(SQLiteDbManager sqliteDbManager)
        {
            return GetDiscoveredVectorTableNames(sqliteDbManager, VectorTableNameDefinition.IsPersonVectorTableName, "PersonVector_1");
        }

        private static List<string> GetFaceVectorTableNames(SQLiteDbManager sqliteDbManager)
        {
            return GetDiscoveredVectorTableNames(sqliteDbManager, VectorTableNameDefinition.IsFaceVectorTableName, "FaceVector_1");
        }

        private static List<string> GetCameraScopedVectorTableNames(SQLiteDbManager sqliteDbManager, Guid cameraGuid, Func<Guid, string> getTableName)
        {
            // An empty camera id yields no tables without querying the schema.
            if (cameraGuid == Guid.Empty)
            {
                return new List<string>();
            }

            var tableName = getTableName(cameraGuid);
            var existingTableNames = sqliteDbManager.GetExistingTableNames();
            // The result holds at most one name, and only when that table exists under a
            // case-insensitive match.
            if (!existingTableNames.Any(existing => string.Equals(existing, tableName, StringComparison.OrdinalIgnoreCase)))
            {
                return new List<string>();
            }

            return new List<string> { tableName };
        }

        /// <summary>
        /// Maps the table names in the database to segment numbers in ascending order. The base
        /// table is 1, "Base_N" is N, and other names are dropped. Example: Face, Face_2, Face_10
        /// and FaceVector_1 give [1, 2, 10].
        /// </summary>
        private static List<int> DiscoverExistingEventTableSegments(SQLiteDbManager sqliteDbManager, string configuredBaseTableName)
        {
            return sqliteDbManager.GetExistingTableNames()
                .Select(tableName =>
                {
                    if (string.Equals(tableName, configuredBaseTableName, StringComparison.OrdinalIgnoreCase))
                    {
                        return 1;
                    }

                    return TryParseEventTableSegmentNumber(tableName, configuredBaseTableName, out int segmentNumber)
                        ? segmentNumber
                        : 0;
                })
                .Where(segmentNumber => segmentNumber > 0)
                .Distinct()
                .OrderBy(segmentNumber => segmentNumber)
                .ToList();
        }

        private static List<string> GetEventTableNames(SQLiteDbManager sqliteDbManager, string configuredBaseTableName)
        {
            return DiscoverExistingEventTableSegments(sqliteDbManager, configuredBaseTableName)
                .Select(segmentNumber => GetEventTableSegmentName(configuredBaseTableName, segmentNumber))
                .ToList();
        }

        /// <summary>
        /// Same discovery as GetEventTableNames, reversed so that reads visit the newest segment
        /// first.
        /// </summary>
        private static List<string> GetEventTableNamesForRead(SQLiteDbManager sqliteDbManager, string configuredBaseTableName)
        {
            return DiscoverExistingEventTableSegments(sqliteDbManager, configuredBaseTableName)
                .OrderByDescending(segmentNumber => segmentNumber)
                .Select(segmentNumber => GetEventTableSegmentName(configuredBaseTableName, segmentNumber))
                .ToList();
        }

        /// <summary>
        /// Event DB counterpart of DiscoverExistingVectorDatabaseSegments, with the same rules for
        /// directories, wildcards and numbering.
        /// </summary>
        private static List<int> DiscoverExistingEventDatabaseSegments(string configuredEventDbPath)
        {
            string directoryName = Path.GetDirectoryName(configuredEventDbPath);
            if (string.IsNullOrWhiteSpace(directoryName) || !Directory.Exists(directoryName))
            {
                return new List<int>();
            }

            string configuredFileName = Path.GetFileName(configuredEventDbPath);
            string configuredBaseName = Path.GetFileNameWithoutExtension(configuredEventDbPath);
            string configuredExtension = Path.GetExtension(configuredEventDbPath);

            return Directory.EnumerateFiles(directoryName, configuredBaseName + "*" + configuredExtension, SearchOption.TopDirectoryOnly)
                .Select(filePath => Path.GetFileName(filePath))
                .Select(fileName =>
                {
                    if (string.Equals(fileName, configuredFileName, StringComparison.OrdinalIgnoreCase))
                    {
                        return 1;
                    }

                    return TryParseEventDatabaseSegmentNumber(fileName, configuredBaseName, configuredExtension, out int segmentNumber)
                        ? segmentNumber
                        : 0;
                })
                .Where(segmentNumber => segmentNumber > 0)
                .Distinct()
                .OrderBy(segmentNumber => segmentNumber)
                .ToList();
        }

        private static bool TryParseEventDatabaseSegmentNumber(string fileName, string configuredBaseName, string configuredExtension, out int segmentNumber)
        {
            segmentNumber = 0;
            if (string.IsNullOrWhiteSpace(fileName) ||
                !fileName.EndsWith(configuredExtension, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(fileName);
            string segmentPrefix = configuredBaseName + "-";
            if (!fileNameWithoutExtension.StartsWith(segmentPrefix, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // Digits only, with overflow rejected and a minimum of 2. Example: "eventDB-2.db"
            // gives 2 and "eventDB-1.db" gives false.
            return int.TryParse(
                fileNameWithoutExtension.Substring(segmentPrefix.Length),
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out segmentNumber) && segmentNumber >= 2;
        }

        /// <summary>
        /// Example: "d/eventDB.db" with segment 4 gives "d/eventDB-4.db". Segment 1 or lower
        /// returns the configured path.
        /// </summary>
        private static string GetEventDatabaseSegmentPath(string configuredEventDbPath, int segmentNumber)
        {
            if (segmentNumber <= 1)
            {
                return configuredEventDbPath;
            }

            string directoryName = Path.GetDirectoryName(configuredEventDbPath);
            string baseName = Path.GetFileNameWithoutExtension(configuredEventDbPath);
            string extension = Path.GetExtension(configuredEventDbPath);
            string segmentFileName = string.Format("{0}-{1}{2}", baseName, segmentNumber, extension);

            return string.IsNullOrWhiteSpace(directoryName)
                ? segmentFileName
                : Path.Combine(directoryName, segmentFileName);
        }

        /// <summary>
        /// Matches a known base table, or any of its "_N" segments with N of 2 or more, ignoring
        /// case.
        /// </summary>
        private static bool IsKnownEventTableName(string tableName)
        {
            foreach (string knownEventTableName in KnownEventTableNames)
            {
                if (string.Equals(tableName, knownEventTableName, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                // The discard keeps the parse as a pure match test.
                if (TryParseEventTableSegmentNumber(tableName, knownEventTableName, out _))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Sums rows over every existing table that is a known event table or one of its segments.
        /// Duplicate names are counted once.
        /// </summary>
        private static long CountEventRowsAcrossKnownTables(SQLiteDbManager sqliteDbManager)
        {
            return sqliteDbManager.GetExistingTableNames()
                .Where(IsKnownEventTableName)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Sum(tableName => CountEventRows(sqliteDbManager, tableName));
        }

        private static long CountEventRowsAcrossKnownTables(string eventDbPath)
        {
            var sqliteDbManager = new SQLiteDbManager();
            try
            {
                bool createdNew;
                // This overload enables the journal mode, unlike the read discovery above, and an
                // open failure throws instead of being skipped.
                if (sqliteDbManager.Open(eventDbPath, false, out createdNew, setjournal_mode: true) < 0)
                {
                    throw new DataException("Failed to open event database '" + eventDbPath + "'");
                }

                // A database created by this open has no rows, so counting is skipped.
                return createdNew ? 0 : CountEventRowsAcrossKnownTables(sqliteDbManager);
            }
            finally
            {
                sqliteDbManager.Close();
            }
        }

        /// <summary>
        /// The file segment is always 1 with reason "reuse-single-file". Only its starting row
        /// count varies.
        /// </summary>
        private static EventDatabaseSegmentSelection ResolveStartupEventDatabaseSegment(string configuredEventDbPath)
        {
            string startupEventDbPath = GetEventDatabaseSegmentPath(configuredEventDbPath, 1);
            // An absent file counts as 0 rows, so it is never opened here.
            long startupRowCount = File.Exists(startupEventDbPath)
                ? CountEventRowsAcrossKnownTables(startupEventDbPath)
                : 0L;

            return new EventDatabaseSegmentSelection(1, startupEventDbPath, startupRowCount, "reuse-single-file");
        }

        /// <summary>
        /// Picks the table segment that writes should continue in, and its starting row count. It
        /// relies on discovery returning numbers in ascending order, so the last entry is the
        /// highest segment.
        /// </summary>
        private static EventTableSegmentSelection ResolveStartupEventTableSegment(SQLiteDbManager sqliteDbManager, string configuredBaseTableName)
        {
            var existingSegments = DiscoverExistingEventTableSegments(sqliteDbManager, configuredBaseTableName);
            // With no base table or segments present, the first segment is the unsuffixed base
            // name.
            if (existingSegments.Count == 0)
            {
                return new EventTableSegmentSelection(
                    1,
                    GetEventTableSegmentName(configuredBaseTableName, 1),
                    0L,
                    "create-first-segment");
            }

            var lastSegmentNumber = existingSegments[existingSegments.Count - 1];
            var lastSegmentName = GetEventTableSegmentName(configuredBaseTableName, lastSegmentNumber);
            var lastSegmentRowCount = CountEventRows(sqliteDbManager, lastSegmentName);
            // A full last segment moves writes to the next number with a count of 0. Example:
            // segments [1, 2] with Base_2 holding MaxRowsPerEventTableSegment rows select 3, named
            // "Base_3".
            if (lastSegmentRowCount >= MaxRowsPerEventTableSegment)
            {
                var nextSegmentNumber = lastSegmentNumber + 1;
                return new EventTableSegmentSelection(
                    nextSegmentNumber,
                    GetEventTableSegmentName(configuredBaseTableName, nextSegmentNumber),
                    0L,
                    "advance-to-next-segment");
            }

            return new EventTableSegmentSelection(
                lastSegmentNumber,
                lastSegmentName,
                lastSegmentRowCount,
                "reuse-last-segment");
        }

        private static bool TryParseEventTableSegmentNumber(string tableName, string configuredBaseTableName, out int segmentNumber)
        {
            segmentNumber = 0;
            // Tables use an underscore separator, while files use a hyphen.
            string segmentPrefix = configuredBaseTableName + "_";
            if (!tableName.StartsWith(segmentPrefix, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return int.TryParse(
                tableName.Substring(segmentPrefix.Length),
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out segmentNumber) && segmentNumber >= 2;
        }

        /// <summary>
        /// Segment 1 or lower is the bare base name. Example: base "Face" with segment 3 gives
        /// "Face_3".
        /// </summary>
        private static string GetEventTableSegmentName(string configuredBaseTableName, int segmentNumber)
        {
            if (segmentNumber <= 1)
            {
                return configuredBaseTableName;
            }

            return string.Format("{0}_{1}", configuredBaseTableName, segmentNumber);
        }
    }
}
