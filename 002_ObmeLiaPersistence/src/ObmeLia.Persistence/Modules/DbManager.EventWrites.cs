/*
 * Writes batches of camera events into SQLite event databases and matching vector databases, both
 * split by hour bucket and further into segments chosen by the routing sidecars. AddObjectInfo
 * runs three steps in a fixed order: it checks vector routing, then writes event rows, then writes
 * vector rows. Each write path first filters the events and groups them by target database path
 * and hour. It then asks the sidecar for segment selections, opens the chosen database, creates
 * and checks the table, inserts the rows and reports them back to the sidecar. When a temp manager
 * and a latest hour bucket are passed, events from other hours go through the temp manager
 * instead. That connection is closed when the call ends. Results are 0 when nothing is written and
 * -1 on any failure.
 */
using AutoMapper;
using ObmeLia.Persistence.Contracts;
using ObmeLia.Persistence.Migration;
using ObmeLia.Persistence.Models;
using PriviTec.Log;
using NLog;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
namespace ObmeLia.Persistence.Modules
{
    public partial class DbManager : IDbManager, IDisposable
    {
        /// <summary>
        /// Writes one person vector into the person table of the event's camera on an already open
        /// vector database. A negative create result becomes a DataException, so callers see
        /// failure as an exception rather than as a return code.
        /// </summary>
        static int InsertCameraOwnedPersonVector(SQLiteDbManager sqliteDbManager, AICameraEvent aiCameraEvent)
        {
            string tableName = GetPersonVectorTableName(aiCameraEvent.CameraName);
            if (sqliteDbManager.CreateVectorTable<PersonVectorModel>(tableName) < 0)
            {
                throw new DataException($"Failed to create vector table '{tableName}'");
            }

            // The table is checked against the forward-only layout before the insert, so a table
            // that does not match stops the write here.
            ValidateForwardOnlyPersonVectorWriteTable(sqliteDbManager, tableName);

            PersonVectorModel personVector = Mapper.Map<AICameraEvent, PersonVectorModel>(aiCameraEvent);
            return sqliteDbManager.GetVectorTable<PersonVectorModel>(tableName).Insert(personVector);
        }

        /// <summary>
        /// Face version of InsertCameraOwnedPersonVector: it creates the camera's face table if
        /// needed, checks its layout, maps the event to FaceVectorModel and inserts it.
        /// </summary>
        static int InsertCameraOwnedFaceVector(SQLiteDbManager sqliteDbManager, AICameraEvent aiCameraEvent)
        {
            string tableName = GetFaceVectorTableName(aiCameraEvent.CameraName);
            if (sqliteDbManager.CreateVectorTable<FaceVectorModel>(tableName) < 0)
            {
                throw new DataException($"Failed to create vector table '{tableName}'");
            }

            ValidateForwardOnlyFaceVectorWriteTable(sqliteDbManager, tableName);

            FaceVectorModel faceVector = Mapper.Map<AICameraEvent, FaceVectorModel>(aiCameraEvent);
            return sqliteDbManager.GetVectorTable<FaceVectorModel>(tableName).Insert(faceVector);
        }

        /// <summary>
        /// Batch person insert that splits the events by camera, because each camera owns its own
        /// table. Only the last group's insert result is returned, and an empty input returns 0.
        /// </summary>
        static int InsertCameraOwnedPersonVectors(SQLiteDbManager sqliteDbManager, IEnumerable<AICameraEvent> aiCameraEvents)
        {
            int index = 0;

            // Grouping by CameraName (a Guid) gives one create, check and insert sequence per
            // camera table. For example, events from two cameras produce two table names and two
            // inserts.
            foreach (IGrouping<Guid, AICameraEvent> group in aiCameraEvents.GroupBy(
                x => x.CameraName))
            {
                string tableName = GetPersonVectorTableName(group.Key);
                if (sqliteDbManager.CreateVectorTable<PersonVectorModel>(tableName) < 0)
                {
                    throw new DataException($"Failed to create vector table '{tableName}'");
                }

                ValidateForwardOnlyPersonVectorWriteTable(sqliteDbManager, tableName);

                List<PersonVectorModel> personVectors = Mapper.Map<List<AICameraEvent>, List<PersonVectorModel>>(group.ToList());
                // Each group's result overwrites index, so the earlier groups' results are not
                // kept.
                index = sqliteDbManager.GetVectorTable<PersonVectorModel>(tableName).Insert(personVectors);
            }

            return index;
        }

        /// <summary>
        /// Face counterpart of InsertCameraOwnedPersonVectors, with the same grouping per camera
        /// and the same rule of returning the last group's result.
        /// </summary>
        static int InsertCameraOwnedFaceVectors(SQLiteDbManager sqliteDbManager, IEnumerable<AICameraEvent> aiCameraEvents)
        {
            int index = 0;

            foreach (IGrouping<Guid, AICameraEvent> group in aiCameraEvents.GroupBy(
                x => x.CameraName))
            {
                string tableName = GetFaceVectorTableName(group.Key);
                if (sqliteDbManager.CreateVectorTable<FaceVectorModel>(tableName) < 0)
                {
                    throw new DataException($"Failed to create vector table '{tableName}'");
                }

                ValidateForwardOnlyFaceVectorWriteTable(sqliteDbManager, tableName);

                List<FaceVectorModel> faceVectors = Mapper.Map<List<AICameraEvent>, List<FaceVectorModel>>(group.ToList());
                index = sqliteDbManager.GetVectorTable<FaceVectorModel>(tableName).Insert(faceVectors);
            }

            return index;
        }

        /// <summary>
        /// Turns events into pending vector writes, each tagged with its vector database base path,
        /// hour bucket label and camera table name. Null input counts as no events. Events of other
        /// types, and events without the matching feature array, produce no write.
        /// </summary>
        List<PendingVectorWrite> BuildPendingVectorWrites(IEnumerable<AICameraEvent> aiCameraEvents)
        {
            List<PendingVectorWrite> pendingWrites = new List<PendingVectorWrite>();

            foreach (AICameraEvent aiCameraEvent in aiCameraEvents ?? Enumerable.Empty<AICameraEvent>())
            {
                string vectorDbBasePath = GetVectorDBPathName(aiCameraEvent);
                string hourBucket = GetHourlyBucketLabel(aiCameraEvent.EventDateTime);
                // The resolved table name, not the raw event type, decides between "Person" and
                // "Face". The event write path stores this same name as EventType.
                string eventType = ResolveEventTableName(aiCameraEvent.EventType);

                if (eventType == "Person" && aiCameraEvent.ReIDFeaturesPerson != null)
                {
                    pendingWrites.Add(PendingVectorWrite.CreatePerson(
                        vectorDbBasePath,
                        hourBucket,
                        GetPersonVectorTableName(aiCameraEvent.CameraName),
                        aiCameraEvent));
                    // A person event cannot also match the face branch, so skipping ahead only
                    // avoids the second test.
                    continue;
                }

                // Face vectors are skipped entirely while face ReID writing is blocked, even when
                // face features are present.
                if (eventType == "Face" && !IsFaceReIDWriteBlocked() && aiCameraEvent.ReIDFeaturesFace != null)
                {
                    pendingWrites.Add(PendingVectorWrite.CreateFace(
                        vectorDbBasePath,
                        hourBucket,
                        GetFaceVectorTableName(aiCameraEvent.CameraName),
                        aiCameraEvent));
                }
            }

            return pendingWrites;
        }

        /// <summary>
        /// Dry run of the vector routing that AddObjectInfo performs before any row is written, so
        /// routing problems stop the event write as well. It resolves the segments without the temp
        /// slot and checks that each target table already present has the forward-only layout. The
        /// selections it resolves are not used for writing.
        /// </summary>
        void ValidateVectorWriteState(IEnumerable<AICameraEvent> aiCameraEvents)
        {
            // Sorting by time before grouping means the first write of each group is its earliest
            // one, because GroupBy keeps the input order.
            List<PendingVectorWrite> pendingWrites = BuildPendingVectorWrites(FilterVectorWriteEvents(aiCameraEvents, false))
                .OrderBy((PendingVectorWrite write) => write.EventDateTime)
                .ToList();

            // The key joins the base path and the hour bucket, compared without regard to case.
            // For example, "D:\v" with "2024010112" and "d:\V" with the same hour fall into one
            // group.
            foreach (IGrouping<string, PendingVectorWrite> hourGroup in pendingWrites.GroupBy(
                (PendingVectorWrite write) => $"{write.VectorDbBasePath}|{write.HourBucket}",
                StringComparer.OrdinalIgnoreCase))
            {
                List<PendingVectorWrite> hourWrites = hourGroup.ToList();
                PendingVectorWrite firstWrite = hourWrites[0];
                IReadOnlyList<VectorWriteRoutingGroup> routingGroups = VectorTableRoutingSidecar.ResolveWriteGroups(
                    this,
                    firstWrite.VectorDbBasePath,
                    "vectorDB.db",
                    firstWrite.HourBucket,
                    MaxVectorDbFootprintBytes,
                    hourWrites,
                    useTempSlot: false);

                foreach (VectorWriteRoutingGroup routingGroup in routingGroups)
                {
                    // The first write's table name and kind stand for the whole routing group.
                    string tableName = routingGroup.Writes[0].TableName;
                    if (routingGroup.Writes[0].Kind == VectorWriteKind.Person)
                    {
                        ValidateExistingForwardOnlyVectorWriteTable<PersonVectorModel>(
                            routingGroup.Selection.VectorDbSegment.DatabasePath,
                            tableName,
                            "person vector",
                            RemovedForwardOnlyVectorColumns);
                    }
                    else
                    {
                        ValidateExistingForwardOnlyVectorWriteTable<FaceVectorModel>(
                            routingGroup.Selection.VectorDbSegment.DatabasePath,
                            tableName,
                            "face vector",
                            RemovedForwardOnlyVectorColumns);
                    }
                }
            }
        }

        /// <summary>
        /// Resolves the event table routing for each target database before anything is inserted,
        /// and discards the result. Any exception it raises reaches AddEventObjectInfo's handler
        /// and turns the call into -1 before any row is written.
        /// </summary>
        void ValidateEventWriteState(IEnumerable<AICameraEvent> aiCameraEvents, string latestHourBucket)
        {
            // The same filter and time ordering as the real write, so the validation sees the same
            // groups in the same order.
            List<AICameraEvent> events = (aiCameraEvents ?? Enumerable.Empty<AICameraEvent>())
                .Where(ShouldPersistConsolidatedEvent)
                .OrderBy((AICameraEvent aiCameraEvent) => aiCameraEvent.EventDateTime)
                .ToList();

            foreach (IGrouping<string, AICameraEvent> group in events.GroupBy(GetDBPathName, StringComparer.OrdinalIgnoreCase))
            {
                List<AICameraEvent> bucketEvents = group.ToList();
                if (bucketEvents.Count == 0)
                    continue;

                string hourBucket = GetHourlyBucketLabel(bucketEvents[0].EventDateTime);
                // Here the forward-tail flag depends only on latestHourBucket. A null latest
                // bucket means every group is treated as a normal write.
                bool forwardTailOnly = latestHourBucket != null && !string.Equals(hourBucket, latestHourBucket, StringComparison.OrdinalIgnoreCase);
                EventTableRoutingSidecar.ResolveWriteGroups(
                    this,
                    group.Key,
                    "eventDB.db",
                    ConsolidatedEventTableName,
                    hourBucket,
                    MaxRowsPerEventTableSegment,
                    bucketEvents,
                    forwardTailOnly);
            }
        }

        /// <summary>
        /// Convenience entry point that opens its own SQLite manager for the call. It always closes
        /// the manager, even when the write throws or returns early.
        /// </summary>
        public int AddEventObjectInfo(List<AICameraEvent> aiCameraEvents)
        {
            SQLiteDbManager sqliteDbManager = new SQLiteDbManager();
            // A null active path means the first EnsureOpenEventWriteDatabase call has no
            // connection it can reuse.
            string activeEventDbPath = null;

            try
            {
                return AddEventObjectInfo(aiCameraEvents, sqliteDbManager, ref activeEventDbPath);
            }
            finally
            {
                sqliteDbManager.Close();
            }
        }

        /// <summary>
        /// Writes through a manager the caller owns and keeps open. activeEventDbPath is updated to
        /// the last segment database written, so the caller can pass it back on the next call.
        /// </summary>
        public int AddEventObjectInfo(List<AICameraEvent> aiCameraEvents, SQLiteDbManager sqliteDbManager, ref string activeEventDbPath)
        {
            // No temp manager is passed, so forwardTailOnly stays false and every row goes through
            // sqliteDbManager. This local only satisfies the ref parameter.
            string latestActiveEventDbPath = null;

            return AddEventObjectInfo(
                aiCameraEvents,
                latestHourBucket: null,
                latestSqliteDbManager: sqliteDbManager,
                latestActiveEventDbPath: ref activeEventDbPath,
                tempSqliteDbManager: null,
                tempActiveEventDbPath: ref latestActiveEventDbPath);
        }

        /// <summary>
        /// Core event write. It validates the routing first, then handles each target database path
        /// in time order. For each routing group it opens the selected segment database and creates
        /// and checks the table, then inserts the rows, commits and records them in the sidecar. It
        /// returns the last insert's result, 0 when no event survives filtering, and -1 on failure.
        /// </summary>
        public int AddEventObjectInfo(
            List<AICameraEvent> aiCameraEvents,
            string latestHourBucket,
            SQLiteDbManager latestSqliteDbManager,
            ref string latestActiveEventDbPath,
            SQLiteDbManager tempSqliteDbManager,
            ref string tempActiveEventDbPath)
        {
            if (latestSqliteDbManager == null)
            {
                throw new ArgumentNullException(nameof(latestSqliteDbManager));
            }

            // Blocked face events are normalized before the persistence filter runs, so both steps
            // see the same list as the vector path.
            List<AICameraEvent> filteredAiCameraEvents = NormalizeBlockedFaceEvents(aiCameraEvents)
                .Where(ShouldPersistConsolidatedEvent)
                .ToList();

            if (filteredAiCameraEvents.Count == 0)
            {
                return 0;
            }

            int affectedRow = 0;
            try
            {
                // Validation runs inside the try, so a routing error is logged and returned as -1
                // instead of being thrown to the caller.
                ValidateEventWriteState(filteredAiCameraEvents, latestHourBucket);

                // Ordering by time before grouping makes bucketEvents[0] the earliest event, which
                // supplies the hour label.
                foreach (IGrouping<string, AICameraEvent> group in filteredAiCameraEvents.OrderBy(
                    (AICameraEvent x) => x.EventDateTime).GroupBy((AICameraEvent x) => GetDBPathName(x), StringComparer.OrdinalIgnoreCase))
                {
                    string dbPath = group.Key;
                    string directoryName = Path.GetDirectoryName(dbPath);
                    // The folder of the event database is created on demand. A bare file name
                    // gives an empty directory name and is left alone.
                    if (!string.IsNullOrWhiteSpace(directoryName))
                    {
                        Directory.CreateDirectory(directoryName);
                    }
                    List<AICameraEvent> bucketEvents = group.ToList();
                    string hourBucket = GetHourlyBucketLabel(bucketEvents[0].EventDateTime);
                    // Forward-tail mode needs all three conditions: a temp manager, a known latest
                    // bucket and a different hour. Only then do the writes go to the temp manager.
                    bool forwardTailOnly = tempSqliteDbManager != null
                        && latestHourBucket != null
                        && !string.Equals(hourBucket, latestHourBucket, StringComparison.OrdinalIgnoreCase);
                    SQLiteDbManager targetSqliteDbManager = forwardTailOnly
                        ? tempSqliteDbManager
                        : latestSqliteDbManager;
                    IReadOnlyList<EventWriteRoutingGroup> routingGroups = EventTableRoutingSidecar.ResolveWriteGroups(
                        this,
                        dbPath,
                        "eventDB.db",
                        ConsolidatedEventTableName,
                        hourBucket,
                        MaxRowsPerEventTableSegment,
                        bucketEvents,
                        forwardTailOnly);

                    foreach (EventWriteRoutingGroup routingGroup in routingGroups)
                    {
                        int rowOffset = 0;
                        while (rowOffset < routingGroup.Rows.Count)
                        {
                            EventRoutingStartupSelection activeSelection = routingGroup.Selection;
                            if (routingGroup.Selection.IsForwardTailWrite && rowOffset > 0)
                            {
                                activeSelection = EventTableRoutingSidecar.ResolveStartupSelection(
                                    this,
                                    dbPath,
                                    "eventDB.db",
                                    ConsolidatedEventTableName,
                                    hourBucket,
                                    MaxRowsPerEventTableSegment,
                                    forwardTailOnly);
                            }

                            // Both branches assign createdTempDatabase: the first one declares it,
                            // and the second reuses the same variable.
                            int activeEventDbStatus = forwardTailOnly
                                ? EnsureOpenEventWriteDatabase(
                                    tempSqliteDbManager,
                                    activeSelection.EventDbSegment.DatabasePath,
                                    ref tempActiveEventDbPath,
                                    out bool createdTempDatabase)
                                : EnsureOpenEventWriteDatabase(
                                    latestSqliteDbManager,
                                    activeSelection.EventDbSegment.DatabasePath,
                                    ref latestActiveEventDbPath,
                                    out createdTempDatabase);
                            // This return happens inside the try, so it is not logged, but the
                            // finally block still closes the temp database.
                            if (activeEventDbStatus < 0)
                            {
                                return -1;
                            }

                            // A database created by this call is stamped with the encoded version.
                            // For example, version 2.3.4 is written as 2*1000000 + 3*10000 + 4 =
                            // 2030004.
                            if (createdTempDatabase)
                            {
                                targetSqliteDbManager.SetDatabaseVersion(m_dbVersionBase.Current);
                            }

                            if (targetSqliteDbManager.CreateTable<ConsolidatedEventWriteModel>(activeSelection.EventTableSegment.TableName) < 0)
                            {
                                throw new DataException($"Failed to create event table '{activeSelection.EventTableSegment.TableName}'");
                            }

                            // The table is checked after it is created, so both new tables and
                            // existing tables are compared with the write model before the insert.
                            ValidateForwardOnlyEventWriteTableIfNeeded<ConsolidatedEventWriteModel>(
                                targetSqliteDbManager,
                                activeSelection.EventTableSegment.TableName);

                            // All rows from rowOffset to the end are taken at once, so one pass
                            // writes the whole routing group.
                            int remainingRows = routingGroup.Rows.Count - rowOffset;
                            List<AICameraEvent> transactionRows = routingGroup.Rows.GetRange(rowOffset, remainingRows);
                            // The destination database path is recorded against the rows before
                            // they are mapped and inserted.
                            RecordSnapshotDestinationPath(transactionRows, activeSelection.EventDbSegment.DatabasePath);
                            List<ConsolidatedEventWriteModel> consolidatedEvents =
                                Mapper.Map<List<AICameraEvent>, List<ConsolidatedEventWriteModel>>(transactionRows);
                            // The mapped EventType is replaced by its resolved table name, the
                            // same name used when routing vectors.
                            foreach (ConsolidatedEventWriteModel eventRow in consolidatedEvents)
                            {
                                eventRow.EventType = ResolveEventTableName(eventRow.EventType);
                            }

                            // A single row goes through the single-object Insert, and larger
                            // batches go through the list overload.
                            if (consolidatedEvents.Count == 1)
                            {
                                affectedRow = targetSqliteDbManager.GetTable<ConsolidatedEventWriteModel>(
                                    activeSelection.EventTableSegment.TableName,
                                    false).Insert(consolidatedEvents[0]);
                            }
                            else
                            {
                                affectedRow = targetSqliteDbManager.GetTable<ConsolidatedEventWriteModel>(
                                    activeSelection.EventTableSegment.TableName,
                                    false).Insert(consolidatedEvents);
                            }

                            if (affectedRow < 0)
                            {
                                throw new DataException("Add event image : Insert did not return valid index");
                            }

                            // Rows are committed before counting, so the counts below and the
                            // sidecar record include them.
                            if (targetSqliteDbManager.IsTransaction)
                            {
                                if (targetSqliteDbManager.CommitTransaction() < 0)
                                {
                                    throw new DataException("Add event image : Failed to commit consolidated event rows");
                                }
                            }

                            // ANALYZE runs only on a database created during this call.
                            if (createdTempDatabase)
                            {
                                targetSqliteDbManager.ExcuteAnalyzeCommand();
                            }

                            // These counts are taken after the commit. The table count includes
                            // the rows just written.
                            long totalEventRows = CountEventRowsAcrossKnownTables(targetSqliteDbManager);
                            long activeTableRows = CountEventRows(targetSqliteDbManager, activeSelection.EventTableSegment.TableName);
                            LogActiveEventWriteState(
                                new EventDatabaseSegmentSelection(
                                    activeSelection.EventDbSegment.SegmentNumber,
                                    activeSelection.EventDbSegment.DatabasePath,
                                    totalEventRows,
                                    activeSelection.EventDbSegment.SelectionReason),
                                new EventTableSegmentSelection(
                                    activeSelection.EventTableSegment.SegmentNumber,
                                    activeSelection.EventTableSegment.TableName,
                                    activeTableRows,
                                    activeSelection.EventTableSegment.SelectionReason),
                                totalEventRows,
                                activeTableRows);

                            // The sidecar gets the table row count after the write, together with
                            // the rows themselves, so later routing can choose the next segment.
                            EventTableRoutingSidecar.RecordCommittedRows(
                                this,
                                dbPath,
                                hourBucket,
                                activeSelection.EventTableSegment.SegmentNumber,
                                activeTableRows,
                                transactionRows,
                                forwardTailOnly);

                            // The third argument is the table's row count before this write. For
                            // example, 1003 rows after inserting 5 gives 998 before.
                            LogEventForwardTailOvershoot(
                                activeSelection.EventDbSegment,
                                activeSelection.EventTableSegment,
                                activeTableRows - remainingRows,
                                remainingRows,
                                activeTableRows);

                            // The segment path is stored in the ref argument of whichever manager
                            // wrote it, so the caller and later calls see which database is
                            // active.
                            if (forwardTailOnly)
                            {
                                tempActiveEventDbPath = activeSelection.EventDbSegment.DatabasePath;
                            }
                            else
                            {
                                latestActiveEventDbPath = activeSelection.EventDbSegment.DatabasePath;
                            }

                            rowOffset += remainingRows;
                        }
                    }
                }
            }
            catch (Exception excp)
            {
                // Any exception, including one from validation or from a failed table creation,
                // becomes -1 and is logged with its details.
                affectedRow = -1;
                m_logger.WriteError($"Error while adding event image to the table {excp}");
            }
            finally
            {
                // The temp connection is closed on every exit path, including early returns. The
                // latest manager stays open for the caller.
                CloseTempWriteDatabase(tempSqliteDbManager, ref tempActiveEventDbPath);
            }

            return affectedRow;
        }

        /// <summary>
        /// Counterpart of the event convenience entry point: it opens a private manager for the
        /// vector write and always closes it.
        /// </summary>
        public int AddVectorObjectInfo(List<AICameraEvent> aiCameraEvents)
        {
            SQLiteDbManager sqliteDbManager = new SQLiteDbManager();
            string activeVectorDbPath = null;

            try
            {
                return AddVectorObjectInfo(aiCameraEvents, sqliteDbManager, ref activeVectorDbPath);
            }
            finally
            {
                sqliteDbManager.Close();
            }
        }

        /// <summary>
        /// Writes vectors through a caller-owned manager with no temp slot, so every hour group
        /// goes through sqliteDbManager.
        /// </summary>
        public int AddVectorObjectInfo(List<AICameraEvent> aiCameraEvents, SQLiteDbManager sqliteDbManager, ref string activeVectorDbPath)
        {
            string latestActiveVectorDbPath = null;

            return AddVectorObjectInfo(
                aiCameraEvents,
                latestHourBucket: null,
                latestSqliteDbManager: sqliteDbManager,
                latestActiveVectorDbPath: ref activeVectorDbPath,
                tempSqliteDbManager: null,
                tempActiveVectorDbPath: ref latestActiveVectorDbPath);
        }

        /// <summary>
        /// Core vector write. Pending writes are grouped by base path and hour, and the vector
        /// sidecar splits each group into routing groups by segment. Each routing group opens its
        /// segment database, inserts person or face vectors per camera table and records the
        /// committed rows. It returns the last insert result, 0 when nothing passes the filters,
        /// and -1 on failure.
        /// </summary>
        public int AddVectorObjectInfo(
            List<AICameraEvent> aiCameraEvents,
            string latestHourBucket,
            SQLiteDbManager latestSqliteDbManager,
            ref string latestActiveVectorDbPath,
            SQLiteDbManager tempSqliteDbManager,
            ref string tempActiveVectorDbPath)
        {
            if (latestSqliteDbManager == null)
            {
                throw new ArgumentNullException(nameof(latestSqliteDbManager));
            }

            int affectedRow = 0;
            // The filter is called with true here, while ValidateVectorWriteState calls it with
            // false.
            List<AICameraEvent> filteredAiCameraEvents = FilterVectorWriteEvents(NormalizeBlockedFaceEvents(aiCameraEvents), true);
            if (filteredAiCameraEvents.Count == 0)
            {
                return 0;
            }

            try
            {
                List<PendingVectorWrite> pendingWrites = BuildPendingVectorWrites(filteredAiCameraEvents)
                    .OrderBy((PendingVectorWrite write) => write.EventDateTime)
                    .ToList();

                foreach (IGrouping<string, PendingVectorWrite> hourGroup in pendingWrites.GroupBy(
                    (PendingVectorWrite write) => $"{write.VectorDbBasePath}|{write.HourBucket}",
                    StringComparer.OrdinalIgnoreCase))
                {
                    List<PendingVectorWrite> hourWrites = hourGroup.ToList();
                    PendingVectorWrite firstWrite = hourWrites[0];
                    string vectorDbBasePath = firstWrite.VectorDbBasePath;
                    string hourBucket = firstWrite.HourBucket;
                    // The same three conditions as the event path decide whether this hour goes to
                    // the temp manager.
                    bool forwardTailOnly = tempSqliteDbManager != null
                        && latestHourBucket != null
                        && !string.Equals(hourBucket, latestHourBucket, StringComparison.OrdinalIgnoreCase);
                    SQLiteDbManager targetSqliteDbManager = forwardTailOnly
                        ? tempSqliteDbManager
                        : latestSqliteDbManager;
                    // The folder of the vector base path is created before the sidecar resolves
                    // segments inside it.
                    string directoryName = Path.GetDirectoryName(vectorDbBasePath);
                    if (!string.IsNullOrWhiteSpace(directoryName))
                    {
                        Directory.CreateDirectory(directoryName);
                    }

                    IReadOnlyList<VectorWriteRoutingGroup> routingGroups = VectorTableRoutingSidecar.ResolveWriteGroups(
                        this,
                        vectorDbBasePath,
                        "vectorDB.db",
                        hourBucket,
                        MaxVectorDbFootprintBytes,
                        hourWrites,
                        forwardTailOnly);

                    foreach (VectorWriteRoutingGroup routingGroup in routingGroups)
                    {
                        int activeVectorDbStatus = forwardTailOnly
                            ? EnsureOpenVectorWriteDatabase(
                                tempSqliteDbManager,
                                routingGroup.Selection.VectorDbSegment.DatabasePath,
                                ref tempActiveVectorDbPath,
                                out bool createdTempDatabase)
                            : EnsureOpenVectorWriteDatabase(
                                latestSqliteDbManager,
                                routingGroup.Selection.VectorDbSegment.DatabasePath,
                                ref latestActiveVectorDbPath,
                                out createdTempDatabase);
                        // Returns -1 without logging. The finally block still closes the temp
                        // database.
                        if (activeVectorDbStatus < 0)
                        {
                            return -1;
                        }

                        LogActiveVectorWriteState(hourBucket, routingGroup);
                        LogVectorForwardGrowthSelection(hourBucket, vectorDbBasePath, routingGroup);
                        LogHistoricalVectorRoutingSelection(hourBucket, routingGroup);
                        // Only the events are passed to the insert helpers, which regroup them by
                        // camera to pick each table.
                        List<AICameraEvent> routedEvents = routingGroup.Writes.Select(write => write.Event).ToList();
                        if (routingGroup.Writes[0].Kind == VectorWriteKind.Person)
                        {
                            affectedRow = InsertCameraOwnedPersonVectors(targetSqliteDbManager, routedEvents);
                        }
                        else
                        {
                            affectedRow = InsertCameraOwnedFaceVectors(targetSqliteDbManager, routedEvents);
                        }

                        // ANALYZE runs before the result check, so a newly created database is
                        // analyzed even when the insert result is negative.
                        if (createdTempDatabase)
                        {
                            targetSqliteDbManager.ExcuteAnalyzeCommand();
                        }

                        if (affectedRow < 0)
                        {
                            throw new DataException("Add vector image : Insert did not return valid index");
                        }

                        if (forwardTailOnly)
                        {
                            tempActiveVectorDbPath = routingGroup.Selection.VectorDbSegment.DatabasePath;
                        }
                        else
                        {
                            latestActiveVectorDbPath = routingGroup.Selection.VectorDbSegment.DatabasePath;
                        }

                        // Only a forward-tail write can mark a roll, and only when the segment
                        // file has reached the size limit after this insert.
                        bool fileSegmentRolled = routingGroup.Selection.IsForwardTailWrite
                            && GetVectorDbSegmentFootprintBytes(routingGroup.Selection.VectorDbSegment.DatabasePath) >= MaxVectorDbFootprintBytes;

                        // Each write's event time is reported to the sidecar, along with the
                        // segment number, the table and the roll flag.
                        VectorTableRoutingSidecar.RecordCommittedRows(
                            this,
                            vectorDbBasePath,
                            hourBucket,
                            routingGroup.Selection.VectorDbSegment.SegmentNumber,
                            routingGroup.Writes[0].TableName,
                            routingGroup.Writes.Select(write => write.EventDateTime).ToArray(),
                            fileSegmentRolled,
                            forwardTailOnly);
                    }
                }
            }
            catch (Exception excp)
            {
                affectedRow = -1;
                m_logger.WriteError($"Exception while adding vector image to the table\n {excp}");
            }
            finally
            {
                CloseTempWriteDatabase(tempSqliteDbManager, ref tempActiveVectorDbPath);
            }
            return affectedRow;
        }

        /// <summary>
        /// A null event returns -1 without any database work. Otherwise the event is wrapped in a
        /// one-item list and written through the batch path.
        /// </summary>
        public int AddObjectInfo(AICameraEvent aiCameraEvent)
        {
            if (aiCameraEvent == null)
            {
                return -1;
            }

            return AddObjectInfo(new List<AICameraEvent> { aiCameraEvent });
        }

        /// <summary>
        /// Runs in order: face normalization, vector routing validation, the event write, then the
        /// vector write. Event rows that are already written stay in place if the vector write
        /// later fails.
        /// </summary>
        public int AddObjectInfo(List<AICameraEvent> aiCameraEvent)
        {
            List<AICameraEvent> filteredAiCameraEvents = NormalizeBlockedFaceEvents(aiCameraEvent);
            try
            {
                ValidateVectorWriteState(filteredAiCameraEvents);
            }
            catch (Exception excp)
            {
                m_logger.WriteError($"Exception while validating vector routing sidecar before event write\n {excp}");
                // A validation failure stops the call before either database is touched.
                return -1;
            }

            int eventResult = AddEventObjectInfo(filteredAiCameraEvents);
            if (eventResult < 0)
            {
                return eventResult;
            }

            int vectorResult = AddVectorObjectInfo(filteredAiCameraEvents);
            // A failed vector write takes priority in the result. Otherwise the event write's
            // result is returned.
            return vectorResult < 0 ? vectorResult : eventResult;
        }
    }
}
