/*
 * Routes AI camera event rows to per-hour event table segments using a small SQLite file,
 * routing-sidecar.db, kept in the same directory as the configured event database, and defines the
 * holder types used by vector writes and paged read sessions. Writers call ResolveStartupSelection
 * or ResolveWriteGroups to pick where rows go, then RecordCommittedRows after a commit so the
 * stored row count and time range for that hour and segment stay current. Readers call
 * ResolveReadTargets or ResolveReportReadTargets, which turn recorded time ranges into tables to
 * scan and fall back to a supplied resolver when the sidecar has nothing. Every sidecar access in
 * this class runs inside the owner's UseOwnedRoutingSidecarConnection and calls EnsureSchema
 * first.
 */
using ObmeLia.Persistence.Contracts;
using ObmeLia.Persistence.Models;
using NLog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

namespace ObmeLia.Persistence.Modules
{
    public partial class DbManager : IDbManager, IDisposable
    {
        /// <summary>
        /// Immutable result of picking a vector database segment. It records where the choice came
        /// from and whether it is the forward tail or a historical route.
        /// </summary>
        private sealed class VectorRoutingStartupSelection
        {
            public VectorRoutingStartupSelection(
                VectorDbSegmentSelection vectorDbSegment,
                string source,
                bool isForwardTailWrite = true,
                bool isHistoricalRoute = false,
                VectorTableRoutingMetadata matchedRoutingRecord = null)
            {
                // A selection without a segment is meaningless, so a null segment fails at
                // construction instead of at first use.
                VectorDbSegment = vectorDbSegment ?? throw new ArgumentNullException(nameof(vectorDbSegment));
                // A blank or whitespace source is replaced with "sidecar", so Source is never
                // empty when it is logged or compared.
                Source = string.IsNullOrWhiteSpace(source) ? "sidecar" : source;
                IsForwardTailWrite = isForwardTailWrite;
                IsHistoricalRoute = isHistoricalRoute;
                // Null unless the selection was matched to an existing routing record.
                MatchedRoutingRecord = matchedRoutingRecord;
            }

            public VectorDbSegmentSelection VectorDbSegment { get; }

            public string Source { get; }

            public bool IsForwardTailWrite { get; }

            public bool IsHistoricalRoute { get; }

            public VectorTableRoutingMetadata MatchedRoutingRecord { get; }
        }

        /// <summary>
        /// Mutable row shape for vector routing metadata. Its fields are settable so a reader can
        /// fill them one column at a time.
        /// </summary>
        private sealed class VectorTableRoutingMetadata
        {
            public string HourBucket { get; set; }

            public int VectorDbSegmentNumber { get; set; }

            public string VectorTableName { get; set; }

            /// <summary>
            /// Nullable because a segment may have no recorded time range yet.
            /// </summary>
            public DateTime? RangeStartTime { get; set; }

            public DateTime? RangeEndTime { get; set; }

            /// <summary>
            /// Flag telling the next write to move past this segment instead of appending to it.
            /// </summary>
            public bool AdvanceOnNextWrite { get; set; }
        }

        /// <summary>
        /// One queued vector write. The private constructor forces callers through CreatePerson or
        /// CreateFace, so Kind always matches the factory used.
        /// </summary>
        private sealed class PendingVectorWrite
        {
            private PendingVectorWrite(
                string vectorDbBasePath,
                string hourBucket,
                string tableName,
                VectorWriteKind kind,
                DateTime eventDateTime,
                AICameraEvent aiCameraEvent)
            {
                VectorDbBasePath = vectorDbBasePath;
                HourBucket = hourBucket;
                TableName = tableName;
                Kind = kind;
                EventDateTime = eventDateTime;
                // A pending write without its source event is rejected here, since every other
                // field is derived from it.
                Event = aiCameraEvent ?? throw new ArgumentNullException(nameof(aiCameraEvent));
            }

            public string VectorDbBasePath { get; }

            public string HourBucket { get; }

            public string TableName { get; }

            public VectorWriteKind Kind { get; }

            public DateTime EventDateTime { get; }

            public AICameraEvent Event { get; }

            /// <summary>
            /// Builds a Person write. The event time is copied from the event itself, so
            /// EventDateTime and Event.EventDateTime agree at creation.
            /// </summary>
            public static PendingVectorWrite CreatePerson(
                string vectorDbBasePath,
                string hourBucket,
                string tableName,
                AICameraEvent aiCameraEvent)
            {
                return new PendingVectorWrite(
                    vectorDbBasePath,
                    hourBucket,
                    tableName,
                    VectorWriteKind.Person,
                    aiCameraEvent.EventDateTime,
                    aiCameraEvent);
            }

            /// <summary>
            /// Same as CreatePerson but tags the write as Face. Path, bucket and table are passed
            /// through unchanged.
            /// </summary>
            public static PendingVectorWrite CreateFace(
                string vectorDbBasePath,
                string hourBucket,
                string tableName,
                AICameraEvent aiCameraEvent)
            {
                return new PendingVectorWrite(
                    vectorDbBasePath,
                    hourBucket,
                    tableName,
                    VectorWriteKind.Face,
                    aiCameraEvent.EventDateTime,
                    aiCameraEvent);
            }
        }

        /// <summary>
        /// Wraps one sidecar write so the thread that runs it and the thread that waits on it can
        /// hand over completion and any exception through a reset event.
        /// </summary>
        private sealed class RoutingSidecarWriteWorkItem
        {
            private readonly Action _writeAction;
            /// <summary>
            /// Starts unsignalled. Execute sets it exactly once, whatever the outcome, which
            /// releases every waiter.
            /// </summary>
            private readonly ManualResetEventSlim _completed = new ManualResetEventSlim(false);

            public RoutingSidecarWriteWorkItem(long sequence, string source, Action writeAction)
            {
                // The source text is built into the failure message, so an empty source is refused
                // up front.
                if (string.IsNullOrWhiteSpace(source))
                {
                    throw new ArgumentException("Routing-sidecar write source was required.", nameof(source));
                }

                Sequence = sequence;
                Source = source;
                _writeAction = writeAction ?? throw new ArgumentNullException(nameof(writeAction));
            }

            public long Sequence { get; }

            public string Source { get; }

            public Exception Failure { get; private set; }

            /// <summary>
            /// Runs the write on the executing thread and never lets its exception escape. The
            /// exception is stored in Failure so it can be rethrown on the waiting thread.
            /// </summary>
            public void Execute()
            {
                try
                {
                    _writeAction();
                }
                catch (Exception ex)
                {
                    // Failure is assigned before the event is set in the finally block, so a
                    // waiter woken by Set sees the stored exception.
                    Failure = ex;
                }
                finally
                {
                    // Set runs in finally so a waiter is released even when the write throws.
                    // Without it, WaitForCompletion would block forever.
                    _completed.Set();
                }
            }

            /// <summary>
            /// Blocks until Execute has finished. If the write failed, it throws an
            /// InvalidOperationException that carries the source, the sequence and the original
            /// exception as the inner exception.
            /// </summary>
            public void WaitForCompletion()
            {
                _completed.Wait();
                if (Failure != null)
                {
                    throw new InvalidOperationException(
                        $"Routing-sidecar lane failed for {Source} commit update. sequence={Sequence}",
                        Failure);
                }
            }
        }

        /// <summary>
        /// Describes one hour's worth of a read: the time span and which event tables and vector
        /// database files hold data for it.
        /// </summary>
        private sealed class ReadHourBucket
        {
            public string StartTime { get; set; }

            public string EndTime { get; set; }

            /// <summary>
            /// Event time bounds kept as long values, next to the StartTime and EndTime text forms.
            /// </summary>
            public long StartEventDateTime { get; set; }

            public long EndEventDateTime { get; set; }

            public List<ReadEventTarget> EventReadTargets { get; } = new List<ReadEventTarget>();

            public List<string> VectorDbPaths { get; } = new List<string>();

            public string VectorDbBasePath { get; set; }

            public string HourBucket { get; set; }

            public DateTime BucketStart { get; set; }

            public DateTime BucketEnd { get; set; }
        }

        /// <summary>
        /// One event database file plus the event tables to read in it. Table order is kept because
        /// callers rank tables by read priority.
        /// </summary>
        private sealed class ReadEventTarget
        {
            public ReadEventTarget(string eventDbPath, IEnumerable<string> eventTableNames)
            {
                if (string.IsNullOrWhiteSpace(eventDbPath))
                {
                    throw new ArgumentException("Event DB path was required.", nameof(eventDbPath));
                }

                EventDbPath = eventDbPath;
                // A null table list becomes empty. Blank names are dropped and case-insensitive
                // duplicates are removed while the first spelling and order are kept. For example
                // ["T_2", "t_2", "", "T"] becomes ["T_2", "T"].
                EventTableNames = (eventTableNames ?? Enumerable.Empty<string>())
                    .Where(tableName => !string.IsNullOrWhiteSpace(tableName))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }

            public string EventDbPath { get; }

            public List<string> EventTableNames { get; }
        }

        /// <summary>
        /// State of a paged search that resumes across calls. It holds an open connection and a
        /// cursor position given by camera index, target index, table index and last row id.
        /// SyncRoot lets callers serialise page requests on one session.
        /// </summary>
        private sealed class SearchReadSession : IDisposable
        {
            public readonly object SyncRoot = new object();

            public Guid SessionId { get; set; }

            public string HourBucket { get; set; }

            public DateTime StartDateTime { get; set; }

            public DateTime EndDateTime { get; set; }

            /// <summary>
            /// Lets a caller check whether a resumed request uses the same filters as the one that
            /// opened the session.
            /// </summary>
            public string FilterFingerprint { get; set; }

            public SQLiteDbManager Connection { get; set; }

            public List<Guid> CameraPlan { get; set; } = new List<Guid>();

            public List<ReadEventTarget> EventReadTargets { get; set; } = new List<ReadEventTarget>();

            public List<string> VectorDbPaths { get; set; } = new List<string>();

            public int CurrentCameraIndex { get; set; }

            public int TargetIndex { get; set; }

            public int TableIndex { get; set; }

            public bool CursorActive { get; set; }

            /// <summary>
            /// Row id where the next page continues. It only has meaning while CursorActive is
            /// true.
            /// </summary>
            public int CursorRowId { get; set; }

            public int PageCount { get; set; }

            public DateTime LastAccessUtc { get; set; }

            public bool IsDisposed { get; private set; }

            /// <summary>
            /// Idempotent: IsDisposed is set before the connection is closed, so a second call
            /// returns at once without touching the already-released connection.
            /// </summary>
            public void Dispose()
            {
                if (IsDisposed)
                    return;

                IsDisposed = true;
                Connection?.Close();
                // The connection reference is cleared so a disposed session cannot be reused to
                // query.
                Connection = null;
            }
        }

        /// <summary>
        /// Paged session for federated report reads. It mirrors SearchReadSession but walks event
        /// type tables (TypeTableIndex) instead of vector database paths.
        /// </summary>
        private sealed class ReportFederationReadSession : IDisposable
        {
            public readonly object SyncRoot = new object();

            public Guid SessionId { get; set; }

            public Guid FederateRoot { get; set; }

            public string HourBucket { get; set; }

            public DateTime StartDateTime { get; set; }

            public DateTime EndDateTime { get; set; }

            public string FilterFingerprint { get; set; }

            public SQLiteDbManager Connection { get; set; }

            public List<Guid> CameraPlan { get; set; } = new List<Guid>();

            public List<ReadEventTarget> EventReadTargets { get; set; } = new List<ReadEventTarget>();

            public List<string> EventTypeTables { get; set; } = new List<string>();

            public int CurrentCameraIndex { get; set; }

            public int TypeTableIndex { get; set; }

            public int TableIndex { get; set; }

            public bool CursorActive { get; set; }

            public int CursorRowId { get; set; }

            public int PageCount { get; set; }

            public DateTime LastAccessUtc { get; set; }

            public bool IsDisposed { get; private set; }

            /// <summary>
            /// Same idempotent close as SearchReadSession.Dispose: the flag is set first, then the
            /// connection is closed and its reference cleared.
            /// </summary>
            public void Dispose()
            {
                if (IsDisposed)
                    return;

                IsDisposed = true;
                Connection?.Close();
                Connection = null;
            }
        }

        /// <summary>
        /// Groups the vector writes that share one routing selection so they can be written against
        /// the same segment together.
        /// </summary>
        private sealed class VectorWriteRoutingGroup
        {
            public VectorWriteRoutingGroup(VectorRoutingStartupSelection selection)
            {
                // Every group needs a selection, because the writes list alone does not say where
                // the writes go.
                Selection = selection ?? throw new ArgumentNullException(nameof(selection));
                Writes = new List<PendingVectorWrite>();
            }

            public VectorRoutingStartupSelection Selection { get; }

            public List<PendingVectorWrite> Writes { get; }
        }

        private static partial class EventTableRoutingSidecar
        {
            /// <summary>
            /// Fixed file name. The sidecar always sits in the same directory as the configured
            /// event database, as built by GetSidecarPath.
            /// </summary>
            private const string SidecarFileName = "routing-sidecar.db";

            /// <summary>
            /// Splits a batch of committed rows into groups by target database path and table. A
            /// row whose time falls in an older segment's recorded range is routed back to that
            /// segment. Every other row, including one in the newest recorded segment, goes to the
            /// forward tail selection. Groups come back in the order their first row was seen.
            /// </summary>
            public static IReadOnlyList<EventWriteRoutingGroup> ResolveWriteGroups(
                DbManager owner,
                string configuredEventDbPath,
                string configuredEventDbFileName,
                string configuredBaseTableName,
                string hourBucket,
                int maxRowsPerSegment,
                IReadOnlyList<AICameraEvent> rows,
                bool useTempSlot)
            {
                // An empty batch has nothing to classify, so it is rejected rather than returning
                // no groups.
                if (rows == null || rows.Count == 0)
                    throw new ArgumentException("Committed event rows were required for routing selection.", nameof(rows));
                if (owner == null)
                    throw new ArgumentNullException(nameof(owner));

                string sidecarPath = GetSidecarPath(configuredEventDbPath);
                if (!File.Exists(sidecarPath))
                {
                    // With no sidecar, existing event files in the directory mean routing history
                    // is lost. Writing anyway could put rows in the wrong segment, so the method
                    // throws instead.
                    if (DayHasExistingEventDbFiles(configuredEventDbPath, configuredEventDbFileName))
                    {
                        throw new InvalidOperationException(
                            "Event table routing sidecar was missing for existing day data. sidecarPath=" + sidecarPath);
                    }

                    // A fresh day has no earlier rows to classify, so every row
                    // goes to the first segment.
                    return new[] { CreateRoutingGroup(CreateFirstSelection(configuredEventDbPath, configuredBaseTableName), rows) };
                }

                return owner.UseOwnedRoutingSidecarConnection(
                    sidecarPath,
                    useTempSlot,
                    connection =>
                    {
                        // Creates the routing table on first use of a sidecar file, so the queries
                        // below never hit a missing table.
                        EnsureSchema(connection);
                        EventRoutingStartupSelection forwardTailSelection = ResolveForwardTailSelection(
                            connection,
                            configuredEventDbPath,
                            configuredBaseTableName,
                            hourBucket,
                            maxRowsPerSegment,
                            sidecarPath);
                        List<EventTableRoutingMetadata> hourRecords = LoadHourRecords(connection, hourBucket);
                        // Segment number of the newest recorded segment, or 0 when the hour has no
                        // records. Rows owned by this segment go to the forward tail selection
                        // rather than to a matched route. That selection may be the next segment
                        // if this one is already full.
                        int forwardTailTableSegmentNumber = hourRecords.Count == 0
                            ? 0
                            : hourRecords[hourRecords.Count - 1].EventTableSegmentNumber;
                        Dictionary<string, EventWriteRoutingGroup> groups =
                            new Dictionary<string, EventWriteRoutingGroup>(StringComparer.OrdinalIgnoreCase);
                        List<EventWriteRoutingGroup> orderedGroups = new List<EventWriteRoutingGroup>();

                        foreach (AICameraEvent row in rows)
                        {
                            EventTableRoutingMetadata owningRecord = FindOwningRecord(hourRecords, row.EventDateTime);
                            // Example: records for segments 1 and 2, with 2 the tail. A row inside
                            // segment 1's range gets a matched selection for segment 1. A row
                            // inside segment 2's range, or outside every range, gets
                            // forwardTailSelection.
                            EventRoutingStartupSelection rowSelection = owningRecord != null
                                && owningRecord.EventTableSegmentNumber != forwardTailTableSegmentNumber
                                    ? CreateSelectionForMatchedRecord(
                                        owningRecord,
                                        configuredBaseTableName,
                                        configuredEventDbPath,
                                        sidecarPath,
                                        hourBucket)
                                    : forwardTailSelection;
                            // The key joins database path and table name with "|". The dictionary
                            // ignores case, so paths that differ only in case share one group.
                            string key = rowSelection.EventDbSegment.DatabasePath + "|" + rowSelection.EventTableSegment.TableName;
                            if (!groups.TryGetValue(key, out EventWriteRoutingGroup group))
                            {
                                group = new EventWriteRoutingGroup(rowSelection);
                                groups[key] = group;
                                // The dictionary gives lookup and the list keeps first-seen order,
                                // which a Dictionary alone does not promise.
                                orderedGroups.Add(group);
                            }

                            group.Rows.Add(row);
                        }

                        return orderedGroups;
                    });
            }

            /// <summary>
            /// Picks the segment new rows should start in, without classifying any rows. It uses
            /// the sidecar's forward tail when the file exists, and otherwise the first segment,
            /// provided the day has no event files yet.
            /// </summary>
            public static EventRoutingStartupSelection ResolveStartupSelection(
                DbManager owner,
                string configuredEventDbPath,
                string configuredEventDbFileName,
                string configuredBaseTableName,
                string hourBucket,
                int maxRowsPerSegment,
                bool useTempSlot)
            {
                if (owner == null)
                    throw new ArgumentNullException(nameof(owner));

                string sidecarPath = GetSidecarPath(configuredEventDbPath);
                // Without a sidecar, the method either throws for existing day data or falls
                // through to the first-segment selection at the end.
                if (!File.Exists(sidecarPath))
                {
                    if (DayHasExistingEventDbFiles(configuredEventDbPath, configuredEventDbFileName))
                    {
                        throw new InvalidOperationException(
                            "Event table routing sidecar was missing for existing day data. sidecarPath=" + sidecarPath);
                    }
                }
                else
                {
                    return owner.UseOwnedRoutingSidecarConnection(
                        sidecarPath,
                        useTempSlot,
                        connection =>
                        {
                            EnsureSchema(connection);
                            return ResolveForwardTailSelection(
                                connection,
                                configuredEventDbPath,
                                configuredBaseTableName,
                                hourBucket,
                                maxRowsPerSegment,
                                sidecarPath);
                        });
                }

                // Reached only when there is no sidecar and no existing day event files. This is
                // the same bootstrap selection ResolveWriteGroups uses for a fresh day.
                return CreateFirstSelection(configuredEventDbPath, configuredBaseTableName);
            }

            /// <summary>
            /// Records a committed batch in the sidecar. RowCount is overwritten with the caller's
            /// total after the commit, not incremented. The time range is widened to cover the
            /// batch. The whole update is passed as one action to ExecuteRoutingSidecarWrite under
            /// the source "event".
            /// </summary>
            public static void RecordCommittedRows(
                DbManager owner,
                string configuredEventDbPath,
                string hourBucket,
                int eventTableSegmentNumber,
                long rowCountAfterCommit,
                IReadOnlyList<AICameraEvent> rows,
                bool useTempSlot)
            {
                if (rows == null || rows.Count == 0)
                    throw new ArgumentException("Committed event rows were required for routing sidecar update.", nameof(rows));
                if (owner == null)
                    throw new ArgumentNullException(nameof(owner));

                // The batch bounds are computed before the write action runs, so the action
                // captures fixed values rather than the row list.
                DateTime batchStart = rows.Min(row => row.EventDateTime);
                DateTime batchEnd = rows.Max(row => row.EventDateTime);
                string sidecarPath = GetSidecarPath(configuredEventDbPath);
                owner.ExecuteRoutingSidecarWrite(
                    "event",
                    () => owner.UseOwnedRoutingSidecarConnection(
                    sidecarPath,
                    useTempSlot,
                    connection =>
                    {
                        EnsureSchema(connection);
                        EventTableRoutingMetadata existingRecord = LoadRecord(connection, hourBucket, eventTableSegmentNumber);
                        // Merging only ever widens the stored range. Example: stored 10..20 and
                        // batch 5..15 give 5..20. With no record, or no stored start, the batch
                        // start is used.
                        DateTime mergedStart = existingRecord?.RangeStartTime == null || existingRecord.RangeStartTime.Value > batchStart
                            ? batchStart
                            : existingRecord.RangeStartTime.Value;
                        DateTime mergedEnd = existingRecord?.RangeEndTime == null || existingRecord.RangeEndTime.Value < batchEnd
                            ? batchEnd
                            : existingRecord.RangeEndTime.Value;

                        // The replace runs in its own transaction on the sidecar connection, so a
                        // failed insert leaves the previous row for this hour and segment as it
                        // was.
                        using (SQLiteTransaction transaction = connection.BeginTransaction())
                        {
                            // INSERT OR REPLACE on the (HourBucket, EventTableSegmentNumber)
                            // primary key creates the row on the first commit and replaces the
                            // whole row on later ones.
                            using (SQLiteCommand command = new SQLiteCommand(
                                "INSERT OR REPLACE INTO EventTableRouting (\r\n" +
                                "HourBucket, EventTableSegmentNumber, RangeStartTime, RangeEndTime, RowCount)\r\n" +
                                "VALUES (\r\n" +
                                "@HourBucket, @EventTableSegmentNumber, @RangeStartTime, @RangeEndTime, @RowCount);",
                                connection,
                                transaction))
                            {
                                command.Parameters.AddWithValue("@HourBucket", hourBucket);
                                command.Parameters.AddWithValue("@EventTableSegmentNumber", eventTableSegmentNumber);
                                // Times are stored as integers through ToUtcUnixTimeMilliseconds,
                                // which is the form RangeStartTime and RangeEndTime hold in the
                                // schema.
                                command.Parameters.AddWithValue("@RangeStartTime", ToUtcUnixTimeMilliseconds(mergedStart));
                                command.Parameters.AddWithValue("@RangeEndTime", ToUtcUnixTimeMilliseconds(mergedEnd));
                                command.Parameters.AddWithValue("@RowCount", rowCountAfterCommit);
                                command.ExecuteNonQuery();
                            }

                            transaction.Commit();
                        }
                    })
                );
            }

            /// <summary>
            /// Read targets for search. When the sidecar cannot answer, it falls back to
            /// GetExistingEventReadTargets.
            /// </summary>
            public static List<ReadEventTarget> ResolveReadTargets(
                DbManager owner,
                string configuredEventDbPath,
                string configuredBaseTableName,
                string hourBucket,
                DateTime startDateTime,
                DateTime endDateTime)
            {
                return ResolveReadTargets(
                    owner,
                    configuredEventDbPath,
                    configuredBaseTableName,
                    hourBucket,
                    startDateTime,
                    endDateTime,
                    GetExistingEventReadTargets);
            }

            /// <summary>
            /// Read targets for reports. The logic is identical to ResolveReadTargets except that
            /// the fallback is GetExistingReportEventReadTargets.
            /// </summary>
            public static List<ReadEventTarget> ResolveReportReadTargets(
                DbManager owner,
                string configuredEventDbPath,
                string configuredBaseTableName,
                string hourBucket,
                DateTime startDateTime,
                DateTime endDateTime)
            {
                return ResolveReadTargets(
                    owner,
                    configuredEventDbPath,
                    configuredBaseTableName,
                    hourBucket,
                    startDateTime,
                    endDateTime,
                    GetExistingReportEventReadTargets);
            }

            /// <summary>
            /// Shared resolver. The fallback handles two cases: no sidecar file, and no recorded
            /// range overlapping the window. Otherwise it returns exactly one target, the hour's
            /// event database, listing the overlapping segment tables from highest segment number
            /// down.
            /// </summary>
            private static List<ReadEventTarget> ResolveReadTargets(
                DbManager owner,
                string configuredEventDbPath,
                string configuredBaseTableName,
                string hourBucket,
                DateTime startDateTime,
                DateTime endDateTime,
                Func<string, string, List<ReadEventTarget>> fallbackTargetResolver)
            {
                // A reversed window could never overlap any range. It is refused rather than
                // silently returning the fallback.
                if (endDateTime < startDateTime)
                    throw new ArgumentException("Event read target resolution requires end time to be on or after start time.");
                if (owner == null)
                    throw new ArgumentNullException(nameof(owner));

                string sidecarPath = GetSidecarPath(configuredEventDbPath);
                if (!File.Exists(sidecarPath))
                {
                    return fallbackTargetResolver(configuredEventDbPath, configuredBaseTableName);
                }

                return owner.UseOwnedRoutingSidecarConnection(
                    sidecarPath,
                    true,
                    connection =>
                    {
                        EnsureSchema(connection);
                        // Keeps only segments whose recorded range overlaps the requested window.
                        // The overlap test, including how a null bound is treated, is done by
                        // RangesOverlap.
                        List<EventTableRoutingMetadata> overlappingRecords = LoadHourRecords(connection, hourBucket)
                            .Where(record => RangesOverlap(record.RangeStartTime, record.RangeEndTime, startDateTime, endDateTime))
                            .ToList();
                        if (overlappingRecords.Count == 0)
                        {
                            return fallbackTargetResolver(configuredEventDbPath, configuredBaseTableName);
                        }

                        // Called without the configured path, so the database file is always
                        // placed in the sidecar's directory.
                        string eventDbPath = ResolveEventDbPath(sidecarPath, hourBucket);
                        List<string> eventTableNames = overlappingRecords
                            .Select(record => GetEventTableSegmentName(configuredBaseTableName, record.EventTableSegmentNumber))
                            .Distinct(StringComparer.OrdinalIgnoreCase)
                            .OrderByDescending(tableName => GetEventTableReadOrder(configuredBaseTableName, tableName))
                            .ToList();

                        return new List<ReadEventTarget>
                        {
                            new ReadEventTarget(eventDbPath, eventTableNames)
                        };
                    });
            }

            /// <summary>
            /// Builds the day database path eventDB-&lt;token&gt;.db. The token is the last path
            /// segment of hourBucket: "a/b/c" gives "c".
            /// </summary>
            private static string ResolveEventDbPath(
                string sidecarPath,
                string hourBucket,
                string configuredEventDbPath = null)
            {
                // Both separator characters are accepted and empty pieces dropped, so a trailing
                // separator does not produce an empty token.
                string dayToken = hourBucket.Split(
                    new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar },
                    StringSplitOptions.RemoveEmptyEntries).Last();
                string eventDbBaseName = Path.GetFileNameWithoutExtension("eventDB.db");
                string eventDbExtension = Path.GetExtension("eventDB.db");

                // Day files are named eventDB-<day>.db; when the configured path
                // follows that scheme, its directory is kept as written.
                if (!string.IsNullOrWhiteSpace(configuredEventDbPath))
                {
                    // Strips the suffix after the last '-'. Example: "eventDB-x" has '-' at index
                    // 7, leaving "eventDB", which matches. A name with no '-', or one starting
                    // with '-', is compared whole.
                    string configuredFileName = Path.GetFileNameWithoutExtension(configuredEventDbPath);
                    int separatorIndex = configuredFileName.LastIndexOf('-');
                    string configuredBaseName = separatorIndex > 0
                        ? configuredFileName.Substring(0, separatorIndex)
                        : configuredFileName;
                    if (string.Equals(configuredBaseName, eventDbBaseName, StringComparison.OrdinalIgnoreCase))
                    {
                        // Keeps everything before the file name, trailing separator included, so
                        // appending the new file name needs no extra separator. Example:
                        // "data/eventDB-x.db" gives "data/eventDB-c.db".
                        string configuredDirectory = configuredEventDbPath.Substring(
                            0,
                            configuredEventDbPath.Length - Path.GetFileName(configuredEventDbPath).Length);
                        return configuredDirectory + eventDbBaseName + "-" + dayToken + eventDbExtension;
                    }
                }

                // Used when no configured path is given or its name does not follow the
                // eventDB-<day> pattern.
                string eventDatabaseDirectory = Path.GetDirectoryName(sidecarPath);
                if (string.IsNullOrWhiteSpace(eventDatabaseDirectory))
                {
                    throw new InvalidOperationException("Routing sidecar day directory was required for event DB path resolution.");
                }

                return Path.Combine(eventDatabaseDirectory, eventDbBaseName + "-" + dayToken + eventDbExtension);
            }

            /// <summary>
            /// Puts the sidecar next to the configured event database. A path with no directory
            /// part throws instead of resolving against the working directory.
            /// </summary>
            private static string GetSidecarPath(string configuredEventDbPath)
            {
                string dayDirectory = Path.GetDirectoryName(configuredEventDbPath);
                if (string.IsNullOrWhiteSpace(dayDirectory))
                {
                    throw new InvalidOperationException("Event database day directory was required for routing sidecar.");
                }

                return Path.Combine(dayDirectory, SidecarFileName);
            }

            /// <summary>
            /// Bootstrap choice: database segment 1 and table segment 1, both with a row count of
            /// 0, marked as forward tail with source "bootstrap".
            /// </summary>
            private static EventRoutingStartupSelection CreateFirstSelection(
                string configuredEventDbPath,
                string configuredBaseTableName)
            {
                return new EventRoutingStartupSelection(
                    new EventDatabaseSegmentSelection(
                        1,
                        GetEventDatabaseSegmentPath(configuredEventDbPath, 1),
                        0,
                        "create-first-segment"),
                    new EventTableSegmentSelection(
                        1,
                        GetEventTableSegmentName(configuredBaseTableName, 1),
                        0,
                        "create-first-segment"),
                    "bootstrap",
                    true);
            }

            /// <summary>
            /// Chooses where new rows append. It starts from the hour's highest-numbered recorded
            /// segment, reuses it while its row count is below maxRowsPerSegment, and otherwise
            /// moves to the next number with a count of 0. The database segment is always 1 at the
            /// day file path.
            /// </summary>
            private static EventRoutingStartupSelection ResolveForwardTailSelection(
                SQLiteConnection connection,
                string configuredEventDbPath,
                string configuredBaseTableName,
                string hourBucket,
                int maxRowsPerSegment,
                string sidecarPath)
            {
                EventTableRoutingMetadata storedRecord = LoadForwardTail(connection, hourBucket);
                if (storedRecord == null)
                {
                    // An hour with no record is only treated as fresh when no event database
                    // segments exist. Otherwise the sidecar is missing metadata for real data and
                    // the method throws.
                    if (DiscoverExistingEventDatabaseSegments(configuredEventDbPath).Any())
                    {
                        throw new InvalidOperationException(
                            "Event table routing sidecar was missing active hour metadata. sidecarPath=" + sidecarPath
                            + ", hourBucket=" + hourBucket);
                    }

                    return CreateFirstSelection(configuredEventDbPath, configuredBaseTableName);
                }

                string eventDbPath = ResolveEventDbPath(sidecarPath, hourBucket, configuredEventDbPath);
                // Total across all of the hour's segments. It is given to the database selection,
                // while the table selection gets only the tail's own count.
                long totalHourRowCount = SumHourRowCount(connection, hourBucket);
                // The limit is inclusive. With a max of 500, a tail holding 500 rows advances to
                // the next segment, while one holding 499 is reused with count 499.
                if (storedRecord.RowCount >= maxRowsPerSegment)
                {
                    // The next segment has no sidecar record yet. RecordCommittedRows creates it
                    // when its first batch commits.
                    int nextTableSegment = storedRecord.EventTableSegmentNumber + 1;
                    return new EventRoutingStartupSelection(
                        new EventDatabaseSegmentSelection(
                            1,
                            eventDbPath,
                            totalHourRowCount,
                            "reuse-single-file"),
                        new EventTableSegmentSelection(
                            nextTableSegment,
                            GetEventTableSegmentName(configuredBaseTableName, nextTableSegment),
                            0,
                            "advance-to-next-segment"),
                        "sidecar",
                        true);
                }

                return new EventRoutingStartupSelection(
                    new EventDatabaseSegmentSelection(
                        1,
                        eventDbPath,
                        totalHourRowCount,
                        "reuse-single-file"),
                    new EventTableSegmentSelection(
                        storedRecord.EventTableSegmentNumber,
                        GetEventTableSegmentName(configuredBaseTableName, storedRecord.EventTableSegmentNumber),
                        storedRecord.RowCount,
                        "reuse-last-segment"),
                    "sidecar",
                    true);
            }

            /// <summary>
            /// Idempotent schema setup. The composite primary key allows one routing row per hour
            /// and segment, which the INSERT OR REPLACE in RecordCommittedRows depends on.
            /// </summary>
            private static void EnsureSchema(SQLiteConnection connection)
            {
                using (SQLiteCommand command = new SQLiteCommand(
                    "CREATE TABLE IF NOT EXISTS EventTableRouting (\r\n" +
                    "HourBucket TEXT NOT NULL,\r\n" +
                    "EventTableSegmentNumber INTEGER NOT NULL,\r\n" +
                    "RangeStartTime INTEGER NULL,\r\n" +
                    "RangeEndTime INTEGER NULL,\r\n" +
                    "RowCount INTEGER NOT NULL,\r\n" +
                    "PRIMARY KEY (HourBucket, EventTableSegmentNumber)\r\n" +
                    ");\r\n" +
                    "CREATE INDEX IF NOT EXISTS IX_EventTableRouting_HourBucket\r\n" +
                    "ON EventTableRouting (HourBucket, EventTableSegmentNumber);",
                    connection))
                {
                    command.ExecuteNonQuery();
                }
            }

            /// <summary>
            /// All of an hour's segments in ascending number order. ResolveWriteGroups relies on
            /// this order when it treats the last entry as the forward tail.
            /// </summary>
            private static List<EventTableRoutingMetadata> LoadHourRecords(SQLiteConnection connection, string hourBucket)
            {
                using (SQLiteCommand command = new SQLiteCommand(
                    "SELECT HourBucket, EventTableSegmentNumber, RangeStartTime, RangeEndTime, RowCount\r\n" +
                    "FROM EventTableRouting\r\n" +
                    "WHERE HourBucket = @HourBucket\r\n" +
                    "ORDER BY EventTableSegmentNumber ASC;",
                    connection))
                {
                    command.Parameters.AddWithValue("@HourBucket", hourBucket);
                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {
                        List<EventTableRoutingMetadata> results = new List<EventTableRoutingMetadata>();
                        while (reader.Read())
                        {
                            results.Add(ReadMetadata(reader));
                        }

                        return results;
                    }
                }
            }

            /// <summary>
            /// The forward tail is the hour's highest segment number, whatever its row count. It
            /// returns null when the hour has no records.
            /// </summary>
            private static EventTableRoutingMetadata LoadForwardTail(SQLiteConnection connection, string hourBucket)
            {
                using (SQLiteCommand command = new SQLiteCommand(
                    "SELECT HourBucket, EventTableSegmentNumber, RangeStartTime, RangeEndTime, RowCount\r\n" +
                    "FROM EventTableRouting\r\n" +
                    "WHERE HourBucket = @HourBucket\r\n" +
                    "ORDER BY EventTableSegmentNumber DESC\r\n" +
                    "LIMIT 1;",
                    connection))
                {
                    command.Parameters.AddWithValue("@HourBucket", hourBucket);
                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {
                        return reader.Read() ? ReadMetadata(reader) : null;
                    }
                }
            }

            /// <summary>
            /// Exact lookup of one hour and segment. Null lets the merge in RecordCommittedRows
            /// treat the batch as the first for that segment.
            /// </summary>
            private static EventTableRoutingMetadata LoadRecord(
                SQLiteConnection connection,
                string hourBucket,
                int eventTableSegmentNumber)
            {
                using (SQLiteCommand command = new SQLiteCommand(
                    "SELECT HourBucket, EventTableSegmentNumber, RangeStartTime, RangeEndTime, RowCount\r\n" +
                    "FROM EventTableRouting\r\n" +
                    "WHERE HourBucket = @HourBucket AND EventTableSegmentNumber = @EventTableSegmentNumber\r\n" +
                    "LIMIT 1;",
                    connection))
                {
                    command.Parameters.AddWithValue("@HourBucket", hourBucket);
                    command.Parameters.AddWithValue("@EventTableSegmentNumber", eventTableSegmentNumber);
                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {
                        return reader.Read() ? ReadMetadata(reader) : null;
                    }
                }
            }

            private static long SumHourRowCount(SQLiteConnection connection, string hourBucket)
            {
                // COALESCE turns the NULL that SUM returns over zero rows into 0, so an unrecorded
                // hour reports 0 instead of failing the conversion.
                using (SQLiteCommand command = new SQLiteCommand(
                    "SELECT COALESCE(SUM(RowCount), 0) FROM EventTableRouting WHERE HourBucket = @HourBucket;",
                    connection))
                {
                    command.Parameters.AddWithValue("@HourBucket", hourBucket);
                    return Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture);
                }
            }

            /// <summary>
            /// Sort key for read order. The base table name counts as segment 1, a parsed segment
            /// name yields its number, and an unparseable name gets 0 so it sorts last.
            /// </summary>
            private static int GetEventTableReadOrder(string configuredBaseTableName, string eventTableName)
            {
                // Tables are read by segment number, highest first; the base
                // table counts as segment 1.
                if (string.Equals(configuredBaseTableName, eventTableName, StringComparison.OrdinalIgnoreCase))
                {
                    return 1;
                }

                return DbManager.TryParseEventTableSegmentNumber(eventTableName, configuredBaseTableName, out int segmentNumber)
                    ? segmentNumber
                    : 0;
            }

            /// <summary>
            /// Wraps the whole batch into a single group. It is used when every row goes to the
            /// same selection.
            /// </summary>
            private static EventWriteRoutingGroup CreateRoutingGroup(
                EventRoutingStartupSelection selection,
                IReadOnlyList<AICameraEvent> rows)
            {
                EventWriteRoutingGroup group = new EventWriteRoutingGroup(selection);
                group.Rows.AddRange(rows);
                return group;
            }
        }
    }
}
