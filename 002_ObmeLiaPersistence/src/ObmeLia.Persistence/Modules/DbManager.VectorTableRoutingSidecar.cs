/*
 * Routes vector writes to segment database files and prunes read paths using a SQLite sidecar
 * database in the vector day directory. The sidecar keeps one row per hour bucket, segment number
 * and table name, holding the time range of committed rows and a flag that forces the next write
 * to a new segment. ResolveWriteGroups reads those rows to split pending writes into groups by
 * segment path and table. RecordCommittedRows widens the stored range after a commit.
 * ResolveReadPaths drops segment files whose recorded ranges all miss a query window. Each sidecar
 * connection comes from the owning DbManager, and EnsureSchema runs on it before any query; a few
 * event-table helpers sit alongside.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Linq;
using ObmeLia.Persistence.Contracts;

namespace ObmeLia.Persistence.Modules
{
    public partial class DbManager : IDbManager, IDisposable
    {
        private static partial class EventTableRoutingSidecar
        {
            /// <summary>
            /// Builds an event routing selection for a record whose time range owns the event: the
            /// database segment is always number 1, at the path ResolveEventDbPath gives from the
            /// sidecar path, hour bucket and configured path. The table segment takes the record's
            /// segment number and a name built from the configured base table name. Both selections
            /// carry the record's RowCount and the reason "historical-range-match", and the record
            /// itself is attached as metadata.
            /// </summary>
            private static EventRoutingStartupSelection CreateSelectionForMatchedRecord(
                EventTableRoutingMetadata matchedRecord,
                string configuredBaseTableName,
                string configuredEventDbPath,
                string sidecarPath,
                string hourBucket)
            {
                // A null record is rejected up front, since its segment number and row count are
                // read below.
                if (matchedRecord == null)
                {
                    throw new ArgumentNullException("matchedRecord");
                }

                string eventDbPath = ResolveEventDbPath(sidecarPath, hourBucket, configuredEventDbPath);
                string tableName = GetEventTableSegmentName(
                    configuredBaseTableName,
                    matchedRecord.EventTableSegmentNumber);

                return new EventRoutingStartupSelection(
                    new EventDatabaseSegmentSelection(
                        1,
                        eventDbPath,
                        matchedRecord.RowCount,
                        "historical-range-match"),
                    new EventTableSegmentSelection(
                        matchedRecord.EventTableSegmentNumber,
                        tableName,
                        matchedRecord.RowCount,
                        "historical-range-match"),
                    "sidecar",
                    false,
                    true,
                    matchedRecord);
            }

            /// <summary>
            /// Returns the first record, in the order given, whose start and end are both set and
            /// bracket eventTime inclusively at both ends. A record with either bound null never
            /// matches, and null is returned when nothing matches.
            /// </summary>
            private static EventTableRoutingMetadata FindOwningRecord(
                IEnumerable<EventTableRoutingMetadata> hourRecords,
                DateTime eventTime)
            {
                return hourRecords.FirstOrDefault(
                    record =>
                        record.RangeStartTime.HasValue &&
                        record.RangeEndTime.HasValue &&
                        record.RangeStartTime.Value <= eventTime &&
                        record.RangeEndTime.Value >= eventTime);
            }

            /// <summary>
            /// Maps one sidecar row to event metadata; the two range columns are turned back into
            /// DateTime values by FromUtcUnixTimeMilliseconds, and the numeric columns are
            /// converted with the invariant culture.
            /// </summary>
            private static EventTableRoutingMetadata ReadMetadata(SQLiteDataReader reader)
            {
                return new EventTableRoutingMetadata
                {
                    HourBucket = Convert.ToString(reader["HourBucket"], CultureInfo.InvariantCulture),
                    EventTableSegmentNumber = Convert.ToInt32(
                        reader["EventTableSegmentNumber"],
                        CultureInfo.InvariantCulture),
                    RangeStartTime = FromUtcUnixTimeMilliseconds(reader["RangeStartTime"]),
                    RangeEndTime = FromUtcUnixTimeMilliseconds(reader["RangeEndTime"]),
                    RowCount = Convert.ToInt64(
                        reader["RowCount"],
                        CultureInfo.InvariantCulture)
                };
            }

            /// <summary>
            /// Reports whether the day directory already holds event database files, either the
            /// configured file itself or a numbered sibling of it.
            /// </summary>
            private static bool DayHasExistingEventDbFiles(
                string configuredEventDbPath,
                string configuredEventDbFileName)
            {
                string directoryPath = Path.GetDirectoryName(configuredEventDbPath);
                // A path with no directory part, or a directory that does not exist yet, means the
                // day has no files at all.
                if (string.IsNullOrWhiteSpace(directoryPath) || !Directory.Exists(directoryPath))
                {
                    return false;
                }

                if (File.Exists(configuredEventDbPath))
                {
                    return true;
                }

                // Siblings are matched by the pattern "<name>-*<ext>" in the top directory only,
                // so a configured file name "events.db" matches "events-2.db" but not files in
                // subfolders.
                string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(configuredEventDbFileName);
                string extension = Path.GetExtension(configuredEventDbFileName);
                return Directory
                    .EnumerateFiles(
                        directoryPath,
                        fileNameWithoutExtension + "-*" + extension,
                        SearchOption.TopDirectoryOnly)
                    .Any();
            }
        }

        private static partial class VectorTableRoutingSidecar
        {
            /// <summary>
            /// Fixed file name of the sidecar; GetSidecarPath places it in the same directory as
            /// the configured vector database.
            /// </summary>
            private const string SidecarFileName = "routing-sidecar.db";

            /// <summary>
            /// Splits pending writes into groups, one per target segment path and table, and
            /// attaches to each the selection that chose its segment. Without a sidecar file it
            /// either bootstraps segment 1 or throws, depending on whether segment files already
            /// exist. With a sidecar, each write whose event time falls inside a range recorded for
            /// an older segment of its table is sent back to that segment. All other writes go to
            /// the table's forward tail, which may advance to a new segment. Groups are returned in
            /// the order their first write appears.
            /// </summary>
            public static IReadOnlyList<VectorWriteRoutingGroup> ResolveWriteGroups(
                DbManager owner,
                string configuredVectorDbPath,
                string configuredVectorDbFileName,
                string hourBucket,
                long maxVectorDbFootprintBytes,
                IReadOnlyList<PendingVectorWrite> writes,
                bool useTempSlot)
            {
                // Empty input is rejected before the owner is checked, so a call with no writes
                // and no owner reports the writes argument.
                if (writes == null || writes.Count == 0)
                {
                    throw new ArgumentException("Committed vector rows were required for routing selection.", "writes");
                }

                if (owner == null)
                {
                    throw new ArgumentNullException("owner");
                }

                string sidecarPath = GetSidecarPath(configuredVectorDbPath);
                if (!File.Exists(sidecarPath))
                {
                    // If segment files exist but the sidecar does not, the ranges of existing data
                    // are unknown and writes could not be routed to their owning segments, so this
                    // fails instead of guessing.
                    if (DbManager.DiscoverExistingVectorDatabaseSegments(configuredVectorDbPath)
                            .Any())
                    {
                        throw new InvalidOperationException(
                            "Vector table routing sidecar was missing for existing day data. " +
                            "sidecarPath=" +
                            sidecarPath);
                    }

                    // On a brand-new day every write goes to segment 1, and the writes are grouped
                    // only by table name, compared case-sensitively.
                    VectorRoutingStartupSelection bootstrapSelection = CreateFirstSelection(configuredVectorDbPath);
                    return writes
                        .GroupBy(
                            write => write.TableName,
                            StringComparer.Ordinal)
                        .Select(
                            group => CreateRoutingGroup(
                                bootstrapSelection,
                                group.ToList()))
                        .ToList();
                }

                // The routing result is produced inside the callback, so all lookups for the batch
                // share one sidecar connection.
                return owner.UseOwnedRoutingSidecarConnection(
                    sidecarPath,
                    useTempSlot,
                    connection =>
                    {
                        // The schema is ensured before validation and reads, so an empty sidecar
                        // file still has the routing table to query.
                        EnsureSchema(connection);
                        ValidateExistingState(
                            connection,
                            configuredVectorDbPath,
                            configuredVectorDbFileName,
                            sidecarPath);

                        // All rows for this hour are loaded once and reused for every write; the
                        // list is ordered by segment then table, so the lowest segment wins if
                        // ranges overlap.
                        List<VectorTableRoutingMetadata> hourRecords = LoadHourRecords(
                            connection,
                            hourBucket);
                        // Highest segment number recorded per table in this hour; rows for table
                        // "A" in segments 1 and 3 give A → 3.
                        Dictionary<string, int> maximumSegmentByTable = hourRecords
                            .GroupBy(
                                record => record.VectorTableName,
                                StringComparer.Ordinal)
                            .ToDictionary(
                                group => group.Key,
                                group => group.Max(
                                    record => record.VectorDbSegmentNumber),
                                StringComparer.Ordinal);

                        Dictionary<string, VectorWriteRoutingGroup> groups =
                            new Dictionary<string, VectorWriteRoutingGroup>(
                                StringComparer.OrdinalIgnoreCase);
                        List<VectorWriteRoutingGroup> result = new List<VectorWriteRoutingGroup>();

                        foreach (PendingVectorWrite write in writes)
                        {
                            VectorTableRoutingMetadata matchedRecord = FindOwningRecord(
                                hourRecords,
                                write.TableName,
                                write.EventDateTime);
                            int globalMaximumSegment;
                            if (!maximumSegmentByTable.TryGetValue(
                                    write.TableName,
                                    out globalMaximumSegment))
                            {
                                // A table with no rows this hour gets 0; such a write has no
                                // matched record either, so it goes to the forward tail.
                                globalMaximumSegment = 0;
                            }

                            // A match in the table's highest segment is treated like no match,
                            // because that segment is still the active tail and may need to
                            // advance. With A's maximum at 3, a time inside segment 3's range goes
                            // forward, while a time inside segment 1's range is pinned to segment
                            // 1.
                            bool matchesLatestSegment = matchedRecord != null &&
                                matchedRecord.VectorDbSegmentNumber >= globalMaximumSegment;
                            VectorRoutingStartupSelection selection =
                                matchedRecord == null || matchesLatestSegment
                                    ? ResolveForwardTailSelection(
                                        connection,
                                        configuredVectorDbPath,
                                        configuredVectorDbFileName,
                                        hourBucket,
                                        sidecarPath,
                                        write.TableName,
                                        maxVectorDbFootprintBytes)
                                    : CreateSelectionForMatchedRecord(
                                        configuredVectorDbPath,
                                        matchedRecord);

                            // Writes share a group only when both the target database path and the
                            // table name agree; the dictionary compares this key ignoring case.
                            string groupKey = selection.VectorDbSegment.DatabasePath +
                                "|" +
                                write.TableName;
                            VectorWriteRoutingGroup group;
                            // The first write for a key creates the group and adds it to the
                            // result, which fixes the output order.
                            if (!groups.TryGetValue(groupKey, out group))
                            {
                                group = new VectorWriteRoutingGroup(selection);
                                groups[groupKey] = group;
                                result.Add(group);
                            }

                            // Writes are appended in input order within their group.
                            group.Writes.Add(write);
                        }

                        return result;
                    });
            }

            /// <summary>
            /// After rows are committed to a segment table, records their time span in the sidecar
            /// under the hour bucket, segment number and table name. A stored range is only widened
            /// to take in the new batch, never narrowed. The advance flag is overwritten with the
            /// passed value. The work runs through the owner's routing-sidecar write wrapper,
            /// tagged "vector", on an owned sidecar connection.
            /// </summary>
            public static void RecordCommittedRows(
                DbManager owner,
                string configuredVectorDbPath,
                string hourBucket,
                int vectorDbSegmentNumber,
                string vectorTableName,
                IReadOnlyList<DateTime> eventTimes,
                bool advanceOnNextWrite = false,
                bool useTempSlot = false)
            {
                // At least one event time is needed to compute the batch bounds below.
                if (eventTimes == null || eventTimes.Count == 0)
                {
                    throw new ArgumentException(
                        "Committed vector event times were required for routing sidecar update.",
                        "eventTimes");
                }

                if (owner == null)
                {
                    throw new ArgumentNullException("owner");
                }

                // The batch is reduced to its earliest and latest event time; only those two
                // values reach the sidecar.
                DateTime batchStart = eventTimes.Min();
                DateTime batchEnd = eventTimes.Max();
                string sidecarPath = GetSidecarPath(configuredVectorDbPath);

                owner.ExecuteRoutingSidecarWrite(
                    "vector",
                    () => owner.UseOwnedRoutingSidecarConnection(
                        sidecarPath,
                        useTempSlot,
                        connection =>
                        {
                            // EnsureSchema runs first here too, so the insert below has a table to
                            // write into.
                            EnsureSchema(connection);

                            // The existing row for the same primary key is read so its range can
                            // be merged with the batch.
                            VectorTableRoutingMetadata existing = LoadRecord(
                                connection,
                                hourBucket,
                                vectorDbSegmentNumber,
                                vectorTableName);
                            // Merges the ranges: the earlier start and the later end are kept. An
                            // existing 10:05–10:20 row and a 10:00–10:15 batch store 10:00–10:20.
                            // A missing row or a null bound takes the batch value.
                            DateTime rangeStartTime = existing?.RangeStartTime.HasValue == true &&
                                    existing.RangeStartTime.Value <= batchStart
                                ? existing.RangeStartTime.Value
                                : batchStart;
                            DateTime rangeEndTime = existing?.RangeEndTime.HasValue == true &&
                                    existing.RangeEndTime.Value >= batchEnd
                                ? existing.RangeEndTime.Value
                                : batchEnd;

                            // INSERT OR REPLACE replaces the whole row on the primary key, so
                            // AdvanceOnNextWrite is reset to the passed flag even if it was set
                            // before.
                            using (SQLiteTransaction transaction = connection.BeginTransaction())
                            using (SQLiteCommand command = new SQLiteCommand(
                                @"INSERT OR REPLACE INTO VectorTableRouting (
HourBucket, VectorDbSegmentNumber, VectorTableName, RangeStartTime, RangeEndTime, AdvanceOnNextWrite)
VALUES (
@HourBucket, @VectorDbSegmentNumber, @VectorTableName, @RangeStartTime, @RangeEndTime, @AdvanceOnNextWrite);",
                                connection,
                                transaction))
                            {
                                command.Parameters.AddWithValue("@HourBucket", hourBucket);
                                command.Parameters.AddWithValue("@VectorDbSegmentNumber", vectorDbSegmentNumber);
                                command.Parameters.AddWithValue("@VectorTableName", vectorTableName);
                                // Times are stored as UTC Unix milliseconds, the same form
                                // ReadMetadata converts back.
                                command.Parameters.AddWithValue("@RangeStartTime", ToUtcUnixTimeMilliseconds(rangeStartTime));
                                command.Parameters.AddWithValue("@RangeEndTime", ToUtcUnixTimeMilliseconds(rangeEndTime));
                                command.Parameters.AddWithValue(
                                    "@AdvanceOnNextWrite",
                                    advanceOnNextWrite ? 1 : 0);
                                command.ExecuteNonQuery();
                                transaction.Commit();
                            }
                        }));
            }

            /// <summary>
            /// Lists the vector database paths a query over [startDateTime, endDateTime] must open
            /// within one hour bucket. Every existing segment path is kept unless the sidecar
            /// proves the whole segment misses the window. A segment is dropped only when each of
            /// its rows for the hour, across all tables, fails RangesOverlap. A segment with no
            /// rows in the sidecar is therefore always kept.
            /// </summary>
            public static List<string> ResolveReadPaths(
                DbManager owner,
                string configuredVectorDbPath,
                string hourBucket,
                DateTime startDateTime,
                DateTime endDateTime)
            {
                // An inverted window is rejected before anything else; equal start and end is
                // allowed.
                if (endDateTime < startDateTime)
                {
                    throw new ArgumentException("Vector read path resolution requires end time to be on or after start time.");
                }

                if (owner == null)
                {
                    throw new ArgumentNullException("owner");
                }

                // This list of existing paths is returned unchanged whenever pruning is switched
                // off, the sidecar file is absent, the hour has no rows, or no segment is fully
                // out of range.
                List<string> fallbackPaths = DbManager.GetExistingVectorReadPaths(configuredVectorDbPath);
                if (!DbManager.VectorSidecarTimeSkipEnabled)
                {
                    return fallbackPaths;
                }

                string sidecarPath = GetSidecarPath(configuredVectorDbPath);
                if (!File.Exists(sidecarPath))
                {
                    return fallbackPaths;
                }

                // Called only once the sidecar file is known to exist, just before it is opened.
                DbManager.RecordVectorSidecarLookup();

                return owner.UseOwnedRoutingSidecarConnection(
                    sidecarPath,
                    true,
                    connection =>
                    {
                        EnsureSchema(connection);
                        List<VectorTableRoutingMetadata> hourRecords = LoadHourRecords(
                            connection,
                            hourBucket);
                        if (hourRecords.Count == 0)
                        {
                            return fallbackPaths;
                        }

                        // Segments whose every row misses the window. For example, take segment 1
                        // with A at 10:00–10:10, and segment 2 with A at 10:20–10:40 and B at
                        // 10:05–10:08. A query for 10:25–10:30 drops segment 1 and keeps segment
                        // 2, because A overlaps even though B does not.
                        HashSet<int> outOfRangeSegments = new HashSet<int>(
                            hourRecords
                                .GroupBy(record => record.VectorDbSegmentNumber)
                                .Where(group => group.All(
                                    record => !DbManager.RangesOverlap(
                                        record.RangeStartTime,
                                        record.RangeEndTime,
                                        startDateTime,
                                        endDateTime)))
                                .Select(group => group.Key));

                        if (outOfRangeSegments.Count == 0)
                        {
                            return fallbackPaths;
                        }

                        // Each candidate path is mapped back to its segment number and filtered
                        // against the out-of-range set, keeping the order of the original list.
                        return fallbackPaths
                            .Where(
                                path => !outOfRangeSegments.Contains(
                                    GetVectorDbSegmentNumberFromPath(
                                        path,
                                        configuredVectorDbPath)))
                            .ToList();
                    });
            }

            /// <summary>
            /// Recovers a segment number from a file path. The configured path itself, compared
            /// ignoring case, is segment 1. Any file name TryParseVectorDbSegmentNumber cannot
            /// parse against the configured base name and extension is also treated as segment 1,
            /// so such a path is pruned whenever segment 1 is out of range.
            /// </summary>
            private static int GetVectorDbSegmentNumberFromPath(
                string vectorDbPath,
                string configuredVectorDbPath)
            {
                if (string.Equals(vectorDbPath, configuredVectorDbPath, StringComparison.OrdinalIgnoreCase))
                {
                    return 1;
                }

                string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(configuredVectorDbPath);
                string extension = Path.GetExtension(configuredVectorDbPath);
                int parsedSegmentNumber;
                if (!DbManager.TryParseVectorDbSegmentNumber(
                        Path.GetFileName(vectorDbPath),
                        fileNameWithoutExtension,
                        extension,
                        out parsedSegmentNumber))
                {
                    return 1;
                }

                return parsedSegmentNumber;
            }

            /// <summary>
            /// The sidecar lives beside the configured vector database file; a bare file name such
            /// as "vectors.db" has an empty directory part and makes this throw.
            /// </summary>
            private static string GetSidecarPath(string configuredVectorDbPath)
            {
                string dayDirectory = Path.GetDirectoryName(configuredVectorDbPath);
                if (string.IsNullOrWhiteSpace(dayDirectory))
                {
                    throw new InvalidOperationException(
                        "Vector database day directory was required for routing sidecar.");
                }

                return Path.Combine(dayDirectory, SidecarFileName);
            }

            /// <summary>
            /// Selection for a day with no segments yet: segment 1 at its computed path, footprint
            /// 0, source "bootstrap" and no metadata record.
            /// </summary>
            private static VectorRoutingStartupSelection CreateFirstSelection(string configuredVectorDbPath)
            {
                return new VectorRoutingStartupSelection(
                    new VectorDbSegmentSelection(
                        1,
                        DbManager.GetVectorDbSegmentPath(configuredVectorDbPath, 1),
                        0L,
                        "create-first-segment"),
                    "bootstrap",
                    true,
                    false,
                    null);
            }

            /// <summary>
            /// Picks the segment for writes that are not pinned to an older range: the table's
            /// highest segment this hour, advanced to the next number when needed. A table with no
            /// rows this hour follows the hour's highest segment, with the size limit applied. With
            /// no rows in the hour at all, it bootstraps segment 1 only if the day has no segment
            /// files, and throws otherwise. This means a new hour bucket on a day that already has
            /// files fails here.
            /// </summary>
            private static VectorRoutingStartupSelection ResolveForwardTailSelection(
                SQLiteConnection connection,
                string configuredVectorDbPath,
                string configuredVectorDbFileName,
                string hourBucket,
                string sidecarPath,
                string vectorTableName,
                long maxVectorDbFootprintBytes)
            {
                VectorTableRoutingMetadata tableTail = LoadForwardTail(connection, hourBucket, vectorTableName);
                if (tableTail == null)
                {
                    if (!string.IsNullOrWhiteSpace(vectorTableName))
                    {
                        // A blank table name passed to LoadForwardTail returns the hour's highest
                        // segment over all tables, ties broken by the smallest table name.
                        VectorTableRoutingMetadata hourTail = LoadForwardTail(connection, hourBucket, null);
                        if (hourTail != null)
                        {
                            return new VectorRoutingStartupSelection(
                                ResolveVectorDbSegmentSelection(
                                    configuredVectorDbPath,
                                    hourTail,
                                    maxVectorDbFootprintBytes,
                                    false),
                                "sidecar",
                                true,
                                false,
                                hourTail);
                        }
                    }

                    bool dayHasExistingSegments = DbManager.DiscoverExistingVectorDatabaseSegments(
                        configuredVectorDbPath)
                        .Any();
                    if (!dayHasExistingSegments)
                    {
                        return CreateFirstSelection(configuredVectorDbPath);
                    }

                    throw new InvalidOperationException(
                        "Vector table routing sidecar was missing active hour metadata. " +
                        "sidecarPath=" +
                        sidecarPath +
                        ", hourBucket=" +
                        hourBucket);
                }

                // The hour's overall tail is compared with the table's tail to tell whether this
                // table is already in the newest segment.
                VectorTableRoutingMetadata latestTail = LoadForwardTail(connection, hourBucket, null);
                // When the table sits at or above the hour's newest segment, only the stored flag
                // decides advancing. When it lags behind, the file-size limit also applies. For
                // example, table A at segment 2 with the hour's newest at 3 checks segment 2's
                // footprint and moves to 3 if that footprint is at or over the limit.
                bool useAdvanceFlagOnly = !string.IsNullOrWhiteSpace(vectorTableName) &&
                    (latestTail == null ||
                     tableTail.VectorDbSegmentNumber >= latestTail.VectorDbSegmentNumber);
                VectorDbSegmentSelection selection = ResolveVectorDbSegmentSelection(
                    configuredVectorDbPath,
                    tableTail,
                    maxVectorDbFootprintBytes,
                    useAdvanceFlagOnly);

                return new VectorRoutingStartupSelection(
                    selection,
                    "sidecar",
                    true,
                    false,
                    tableTail);
            }

            /// <summary>
            /// Turns a tail record into a concrete segment choice. The record's segment file must
            /// already exist; its footprint is measured and compared with the limit unless only the
            /// advance flag counts. Advancing always goes to the tail's number plus one. The
            /// reported footprint is that of the current tail file, not of the new segment.
            /// </summary>
            private static VectorDbSegmentSelection ResolveVectorDbSegmentSelection(
                string configuredVectorDbPath,
                VectorTableRoutingMetadata activeTail,
                long maxVectorDbFootprintBytes,
                bool useAdvanceFlagOnly)
            {
                if (activeTail == null)
                {
                    throw new ArgumentNullException("activeTail");
                }

                string activeSegmentPath = DbManager.ResolveVectorDbPath(
                    configuredVectorDbPath,
                    activeTail.VectorDbSegmentNumber);
                // A sidecar row pointing at a file that is not on disk stops routing with an error
                // instead of silently creating a replacement.
                if (!File.Exists(activeSegmentPath))
                {
                    throw new InvalidOperationException(
                        "Vector table routing sidecar referenced missing vector database file. " +
                        "vectorDbPath=" +
                        activeSegmentPath);
                }

                long activeSegmentFootprintBytes = DbManager.GetVectorDbSegmentFootprintBytes(
                    activeSegmentPath);
                // With a 100 MB limit and a 120 MB file, the flag alone does not advance when
                // useAdvanceFlagOnly is true. Otherwise the size check moves the write to the next
                // segment; a set flag advances in both cases.
                bool shouldAdvance = useAdvanceFlagOnly
                    ? activeTail.AdvanceOnNextWrite
                    : activeTail.AdvanceOnNextWrite ||
                    activeSegmentFootprintBytes >= maxVectorDbFootprintBytes;

                if (shouldAdvance)
                {
                    int nextSegmentNumber = activeTail.VectorDbSegmentNumber + 1;
                    return new VectorDbSegmentSelection(
                        nextSegmentNumber,
                        DbManager.GetVectorDbSegmentPath(
                            configuredVectorDbPath,
                            nextSegmentNumber),
                        activeSegmentFootprintBytes,
                        "advance-to-next-segment");
                }

                return new VectorDbSegmentSelection(
                    activeTail.VectorDbSegmentNumber,
                    activeSegmentPath,
                    activeSegmentFootprintBytes,
                    "reuse-last-segment");
            }

            /// <summary>
            /// Returns the row with the highest segment number in the hour, for one table or, when
            /// the name is blank, for any table, or null when the hour has no matching rows.
            /// </summary>
            private static VectorTableRoutingMetadata LoadForwardTail(
                SQLiteConnection connection,
                string hourBucket,
                string vectorTableName)
            {
                using (SQLiteCommand command = new SQLiteCommand(
                    string.IsNullOrWhiteSpace(vectorTableName)
                        ? @"SELECT HourBucket, VectorDbSegmentNumber, VectorTableName, RangeStartTime, RangeEndTime, AdvanceOnNextWrite
FROM VectorTableRouting
WHERE HourBucket = @HourBucket
ORDER BY VectorDbSegmentNumber DESC, VectorTableName ASC
LIMIT 1;"
                        : @"SELECT HourBucket, VectorDbSegmentNumber, VectorTableName, RangeStartTime, RangeEndTime, AdvanceOnNextWrite
FROM VectorTableRouting
WHERE HourBucket = @HourBucket AND VectorTableName = @VectorTableName
ORDER BY VectorDbSegmentNumber DESC
LIMIT 1;",
                    connection))
                {
                    command.Parameters.AddWithValue("@HourBucket", hourBucket);
                    if (!string.IsNullOrWhiteSpace(vectorTableName))
                    {
                        command.Parameters.AddWithValue("@VectorTableName", vectorTableName);
                    }

                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {
                        return reader.Read() ? ReadMetadata(reader) : null;
                    }
                }
            }

            /// <summary>
            /// Loads every row of one hour bucket ordered by segment then table name;
            /// FindOwningRecord depends on this order to prefer lower segments.
            /// </summary>
            private static List<VectorTableRoutingMetadata> LoadHourRecords(
                SQLiteConnection connection,
                string hourBucket)
            {
                using (SQLiteCommand command = new SQLiteCommand(
                    @"SELECT HourBucket, VectorDbSegmentNumber, VectorTableName, RangeStartTime, RangeEndTime, AdvanceOnNextWrite
FROM VectorTableRouting
WHERE HourBucket = @HourBucket
ORDER BY VectorDbSegmentNumber ASC, VectorTableName ASC;",
                    connection))
                {
                    command.Parameters.AddWithValue("@HourBucket", hourBucket);
                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {
                        List<VectorTableRoutingMetadata> records = new List<VectorTableRoutingMetadata>();
                        while (reader.Read())
                        {
                            records.Add(ReadMetadata(reader));
                        }

                        return records;
                    }
                }
            }

            /// <summary>
            /// Loads every row across all hours, ordered by hour bucket, table name and segment
            /// number.
            /// </summary>
            private static List<VectorTableRoutingMetadata> LoadAllRecords(SQLiteConnection connection)
            {
                using (SQLiteCommand command = new SQLiteCommand(
                    @"SELECT HourBucket, VectorDbSegmentNumber, VectorTableName, RangeStartTime, RangeEndTime, AdvanceOnNextWrite
FROM VectorTableRouting
ORDER BY HourBucket ASC, VectorTableName ASC, VectorDbSegmentNumber ASC;",
                    connection))
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    List<VectorTableRoutingMetadata> records = new List<VectorTableRoutingMetadata>();
                    while (reader.Read())
                    {
                        records.Add(ReadMetadata(reader));
                    }

                    return records;
                }
            }

            /// <summary>
            /// Looks up the single row for a full primary key, or null if it was never recorded.
            /// </summary>
            private static VectorTableRoutingMetadata LoadRecord(
                SQLiteConnection connection,
                string hourBucket,
                int vectorDbSegmentNumber,
                string vectorTableName)
            {
                using (SQLiteCommand command = new SQLiteCommand(
                    @"SELECT HourBucket, VectorDbSegmentNumber, VectorTableName, RangeStartTime, RangeEndTime, AdvanceOnNextWrite
FROM VectorTableRouting
WHERE HourBucket = @HourBucket AND VectorDbSegmentNumber = @VectorDbSegmentNumber AND VectorTableName = @VectorTableName
LIMIT 1;",
                    connection))
                {
                    command.Parameters.AddWithValue("@HourBucket", hourBucket);
                    command.Parameters.AddWithValue("@VectorDbSegmentNumber", vectorDbSegmentNumber);
                    command.Parameters.AddWithValue("@VectorTableName", vectorTableName);

                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {
                        return reader.Read() ? ReadMetadata(reader) : null;
                    }
                }
            }

            /// <summary>
            /// Maps one routing row; AdvanceOnNextWrite is true for any nonzero stored value, and
            /// null range columns stay null through FromUtcUnixTimeMilliseconds.
            /// </summary>
            private static VectorTableRoutingMetadata ReadMetadata(SQLiteDataReader reader)
            {
                return new VectorTableRoutingMetadata
                {
                    HourBucket = Convert.ToString(reader["HourBucket"], CultureInfo.InvariantCulture),
                    VectorDbSegmentNumber = Convert.ToInt32(
                        reader["VectorDbSegmentNumber"],
                        CultureInfo.InvariantCulture),
                    VectorTableName = Convert.ToString(reader["VectorTableName"], CultureInfo.InvariantCulture),
                    RangeStartTime = FromUtcUnixTimeMilliseconds(reader["RangeStartTime"]),
                    RangeEndTime = FromUtcUnixTimeMilliseconds(reader["RangeEndTime"]),
                    AdvanceOnNextWrite = Convert.ToInt32(
                        reader["AdvanceOnNextWrite"],
                        CultureInfo.InvariantCulture) != 0
                };
            }

            /// <summary>
            /// Wraps an already-chosen selection with its writes; used only on the bootstrap path,
            /// where grouping is done by LINQ.
            /// </summary>
            private static VectorWriteRoutingGroup CreateRoutingGroup(
                VectorRoutingStartupSelection selection,
                IReadOnlyList<PendingVectorWrite> writes)
            {
                VectorWriteRoutingGroup group = new VectorWriteRoutingGroup(selection);
                group.Writes.AddRange(writes);
                return group;
            }

            /// <summary>
            /// Same inclusive range test as the event variant, restricted to rows whose table name
            /// matches exactly, case-sensitively; rows with a null bound are skipped.
            /// </summary>
            private static VectorTableRoutingMetadata FindOwningRecord(
                IEnumerable<VectorTableRoutingMetadata> hourRecords,
                string vectorTableName,
                DateTime eventTime)
            {
                return hourRecords.FirstOrDefault(
                    record =>
                        string.Equals(record.VectorTableName, vectorTableName, StringComparison.Ordinal) &&
                        record.RangeStartTime.HasValue &&
                        record.RangeEndTime.HasValue &&
                        record.RangeStartTime.Value <= eventTime &&
                        record.RangeEndTime.Value >= eventTime);
            }

            /// <summary>
            /// Pins writes to the segment whose recorded range owns them. The path comes from
            /// ResolveVectorDbPath, and unlike the forward tail the file is neither checked for
            /// existence nor measured, so the footprint is reported as 0.
            /// </summary>
            private static VectorRoutingStartupSelection CreateSelectionForMatchedRecord(
                string configuredVectorDbPath,
                VectorTableRoutingMetadata matchedRecord)
            {
                if (matchedRecord == null)
                {
                    throw new ArgumentNullException("matchedRecord");
                }

                return new VectorRoutingStartupSelection(
                    new VectorDbSegmentSelection(
                        matchedRecord.VectorDbSegmentNumber,
                        DbManager.ResolveVectorDbPath(
                            configuredVectorDbPath,
                            matchedRecord.VectorDbSegmentNumber),
                        0L,
                        "historical-range-match"),
                    "sidecar",
                    false,
                    true,
                    matchedRecord);
            }

            /// <summary>
            /// Creates the routing table and its lookup index if absent; the primary key gives one
            /// row per hour bucket, segment and table, which INSERT OR REPLACE relies on.
            /// </summary>
            private static void EnsureSchema(SQLiteConnection connection)
            {
                using (SQLiteCommand command = new SQLiteCommand(
                    @"CREATE TABLE IF NOT EXISTS VectorTableRouting (
HourBucket TEXT NOT NULL,
VectorDbSegmentNumber INTEGER NOT NULL,
VectorTableName TEXT NOT NULL,
RangeStartTime INTEGER NULL,
RangeEndTime INTEGER NULL,
AdvanceOnNextWrite INTEGER NOT NULL DEFAULT 0,
PRIMARY KEY (HourBucket, VectorDbSegmentNumber, VectorTableName)
);
CREATE INDEX IF NOT EXISTS IX_VectorTableRouting_HourBucket
ON VectorTableRouting (HourBucket, VectorTableName, VectorDbSegmentNumber);",
                    connection))
                {
                    // Both statements run in a single command, so the index is created only after
                    // the table exists.
                    command.ExecuteNonQuery();
                }

                // CREATE TABLE IF NOT EXISTS leaves an existing table untouched, so a table
                // already present without AdvanceOnNextWrite is handled here, given the same
                // definition with default 0.
                EnsureColumnExists(
                    connection,
                    "VectorTableRouting",
                    "AdvanceOnNextWrite",
                    "INTEGER NOT NULL DEFAULT 0");
            }
        }
    }
}
