/*
 * Moves AI camera events into per-camera, per-day SQLite event databases and streams them back out
 * in batches filtered by camera, event type and time range; it also closes idle or all search-read
 * sessions. The write path groups events by camera and day, maps each group to a model chosen by
 * the type name and inserts it through segment helpers. The read paths turn a filter into type
 * names, split the time range into hour buckets, resolve each bucket to database files and table
 * names, and yield mapped batches. The read methods are C# iterators, so no database is opened
 * until the caller enumerates, and each opened connection is closed in a finally block when
 * enumeration ends or the enumerator is disposed. Search sessions sit in a shared collection keyed
 * by session id and guarded by m_searchSessionLock, while each session is disposed under its own
 * SyncRoot.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;

using AutoMapper;

using ObmeLia.Persistence.Contracts;
using ObmeLia.Persistence.Helpers;
using ObmeLia.Persistence.Models;

using PriviTec.Log;

using NLog;

namespace ObmeLia.Persistence.Modules
{
    public partial class DbManager : IDbManager, IDisposable
    {
        #region Method
        /// <summary>
        /// Writes events into the database for their camera and calendar day. Groups run in
        /// parallel, each with its own SQLiteDbManager, so no connection is shared between threads.
        /// strTypeTable picks the mapping target: "Person" maps to EventImgChildModel, "Face" to
        /// EventImgParentModel, and any other value to EventImgModel. A failure in one group is
        /// logged with its record count and does not stop the other groups. The outer catch logs
        /// failures raised outside the per-group bodies.
        /// </summary>
        public void AddObjectInfoMigration(List<AICameraEvent> aiCameraEventList, string strTypeTable)
        {
            try
            {
                // The key uses EventDateTime.Date, so events from one camera at 09:00 and 18:00
                // share a group, while a third event from that camera at 01:00 the next day forms
                // a second group and goes to a different database path.
                Parallel.ForEach(NormalizeBlockedFaceEvents(aiCameraEventList)
                                                .GroupBy(x => new { x.CameraName, Date = x.EventDateTime.Date })
                                                .Select(cam => new { camName = cam.Key.CameraName, date = cam.Key.Date, list = cam.ToList() }),
                date =>
                {
                    try
                    {
                        var path = GetDBPathName(date.camName, date.date);
                        var sqliteDbManager = new SQLiteDbManager();
                        // segmentSelection and writeDbOpened are passed by ref to the insert
                        // below, which can update both; the analyze command runs only when
                        // writeDbOpened ends up true.
                        var segmentSelection = OpenEventWriteDatabaseSegment(sqliteDbManager, path, false, false, out bool writeDbOpened);
                        if (strTypeTable == "Person")
                        {
                            var list = Mapper.Map<List<AICameraEvent>, List<EventImgChildModel>>(date.list);
                            InsertSegmentedEvents(sqliteDbManager, path, strTypeTable, list, false, false, ref segmentSelection, ref writeDbOpened);
                            if (writeDbOpened)
                            {
                                sqliteDbManager.ExcuteAnalyzeCommand();
                            }

                            sqliteDbManager.Close();
                        }
                        else if (strTypeTable == "Face")
                        {
                            var list = Mapper.Map<List<AICameraEvent>, List<EventImgParentModel>>(date.list);
                            InsertSegmentedEvents(sqliteDbManager, path, strTypeTable, list, false, false, ref segmentSelection, ref writeDbOpened);
                            if (writeDbOpened)
                            {
                                sqliteDbManager.ExcuteAnalyzeCommand();
                            }

                            sqliteDbManager.Close();
                        }
                        else
                        {
                            var list = Mapper.Map<List<AICameraEvent>, List<EventImgModel>>(date.list);
                            InsertSegmentedEvents(sqliteDbManager, path, strTypeTable, list, false, false, ref segmentSelection, ref writeDbOpened);
                            if (writeDbOpened)
                            {
                                sqliteDbManager.ExcuteAnalyzeCommand();
                            }

                            sqliteDbManager.Close();
                        }
                    }
                    catch (Exception ex)
                    {
                        // The record count identifies which camera/day group failed, since the
                        // loop variable holds only that group's list.
                        m_logger.WriteError($"Exception while adding migration events to the table." +
                            $" Table records count {date.list.Count}\n {ex}");
                    }
                });
            }
            catch (Exception ex)
            {
                m_logger.WriteError($"Exception while adding event image to the table\n {ex}");
            }
        }

        /// <summary>
        /// Streams event batches for the selected cameras over the time range, one sequence per
        /// camera, hour bucket, database target and type name. Type names come from the first
        /// checked flag in a fixed order (Person, Face, Vehicle, LicensePlate, FFGroup, WDEvent,
        /// Barcode, WisePack), so checking both Person and Face reads only Person rows; WisePack
        /// adds both WisePack and SoundClassification. With no flag checked the list is empty, and
        /// each existing database is opened and optimized without any select. toRowId above zero
        /// limits rows to Id at or below it.
        /// </summary>
        public IEnumerable<List<AICameraEvent>> GetAllEventsWithFilters(IList<Guid> selectedCameras, DateTime startDateTime, DateTime endDateTime, AIEventsGeneralSearchFilter filter, int toRowId)
        {
            var typeTables = new List<string>();
            if (filter.IsCheckedPerson)
            {
                typeTables.Add("Person");
            }
            else if (filter.IsCheckedFace)
            {
                typeTables.Add("Face");
            }
            else if (filter.IsCheckedVehicle)
            {
                typeTables.Add("Vehicle");
            }
            else if (filter.IsCheckedLicensePlate)
            {
                typeTables.Add("LicensePlate");
            }
            else if (filter.IsCheckedFFGroup)
            {
                typeTables.Add("RoadAI");
            }
            else if (filter.IsCheckedWDEvent)
            {
                typeTables.Add("WiseDetector");
            }
            else if (filter.IsCheckedBarcode)
            {
                typeTables.Add("WiseBCR");
            }
            else if (filter.IsCheckedWisePack)
            {
                typeTables.Add("WisePack");
                typeTables.Add("SoundClassification");
            }

            // Take all property names of ConsolidatedEventWriteModel
            var selectQuery = string.Join(", ", (ReflectionHelper.GetPublicProperties<ConsolidatedEventWriteModel>().Select(property => property.Name)));

            // The bucket split is redone for every camera, so a database holding several cameras
            // is opened and closed once per camera.
            foreach (var cameraGUID in selectedCameras)
            {

                m_logger.WriteDebug($"startDateTime: {startDateTime}, endDateTime: {endDateTime}");
                var readBuckets = GetReadHourBuckets(startDateTime, endDateTime);
                foreach (var readBucket in readBuckets)
                {
                    foreach (var eventReadTarget in readBucket.EventReadTargets)
                    {
                        var pathEvent = eventReadTarget.EventDbPath;
                        // A fresh manager per target. The finally below closes it on every exit
                        // path, including the continue after a failed open and the caller
                        // disposing this iterator early.
                        var sqliteDbManagerforSearch = new SQLiteDbManager();
                            try
                        {
                            // A missing file is skipped without logging; a negative result from
                            // Open is logged and skipped.
                            if (CheckExist(pathEvent))
                            {
                                if (sqliteDbManagerforSearch.Open(pathEvent, false, out bool bIsExist, true) < 0)
                                {
                                    m_logger.WriteDebug("Cannot open db. : " + pathEvent);
                                    continue;
                                }

                                // Rows come back newest Id first within each table.
                                string otherQuery = "ORDER BY ID DESC";

                                foreach (var strTypeTable in typeTables)
                                {
                                    // Conditions are joined with AND, so a row must match the
                                    // camera, the type condition and both bucket bounds, which are
                                    // inclusive at each end.
                                    var whereQueryConditionList = new List<string>
                                    {
                                        $"CameraName = '{cameraGUID}'",
                                        GetConsolidatedEventTypeCondition(strTypeTable),
                                        $"EventDateTime >= {readBucket.StartEventDateTime}",
                                        $"EventDateTime <= {readBucket.EndEventDateTime}"
                                    };
                                    // Only load events up to the given row id
                                    if (toRowId > 0)
                                        whereQueryConditionList.Insert(0, $"Id <= {toRowId}");

                                    // Face reads keep only rows flagged IsBestshot = 1.
                                    if (string.Equals(strTypeTable, "Face", StringComparison.OrdinalIgnoreCase))
                                        whereQueryConditionList.Add("IsBestshot = 1");

                                    /// Take all event details according to filters
                                    IEnumerable<List<ConsolidatedEventWriteModel>> eventList;

                                    // Building the segment query is guarded on its own; a failure
                                    // here logs and skips only this type name.
                                    try
                                    {
                                        var whereQuery = string.Join(" AND ", whereQueryConditionList);
                                        eventList = SelectEventBatchesAcrossSegments(
                                            sqliteDbManagerforSearch,
                                            ConsolidatedEventTableName,
                                            tableName => sqliteDbManagerforSearch
                                                .GetTable<ConsolidatedEventWriteModel>(tableName)
                                                .Select(selectQuery, whereQuery, otherQuery),
                                            eventReadTarget.EventTableNames);
                                    }
                                    catch (Exception ex)
                                    {
                                        m_logger.WriteError($"Get event image: GetTable func did not return valid value: {pathEvent} {strTypeTable} \nexception {ex}");
                                        continue;
                                    }

                                    // MoveNext is called by hand because C# does not allow yield
                                    // return inside a try block that has a catch. A select error
                                    // raised during MoveNext is logged and ends this type's
                                    // reading, while the yield stays outside the try.
                                    using (var eventListIterator = eventList.GetEnumerator())
                                    {
                                        bool bHasNext = true;
                                        while (bHasNext)
                                        {
                                            try
                                            {
                                                bHasNext = eventListIterator.MoveNext();
                                            }
                                            catch (Exception ex)
                                            {
                                                m_logger.WriteError($"Get event image: Select func did not return valid values: {pathEvent} {strTypeTable} \nexception {ex}");
                                                break;
                                            }

                                            if (bHasNext)
                                            {
                                                // Each raw batch from the segment helper goes
                                                // through ResolveSnapshotReadCompatibility before it
                                                // is mapped and yielded as one list of
                                                // AICameraEvent.
                                                ResolveSnapshotReadCompatibility(eventListIterator.Current, pathEvent);
                                                yield return MapCanonicalReadEvents(eventListIterator.Current);
                                            }
                                        }
                                    }
                                }

                                // Optimize runs only after every type name has been read for this
                                // database, so it is skipped if the caller stops enumerating
                                // earlier.
                                sqliteDbManagerforSearch.ExcuteOptimizeCommand();
                            }
                        }
                        finally
                        {
                            sqliteDbManagerforSearch.Close();
                        }
                    }
                }
            }


        }

        /// <summary>
        /// Report variant. Because this is an iterator, the argument checks throw
        /// ArgumentNullException only when enumeration starts. Each hour bucket resolves to a
        /// single database, which is opened once and read for every camera, type name and table.
        /// Cancellation throws OperationCanceledException at each loop level rather than ending
        /// quietly. There is no row-id limit.
        /// </summary>
        public IEnumerable<List<AICameraEvent>> GetReportEventsWithFilters(IList<Guid> selectedCameras,
            DateTime startDateTime,
            DateTime endDateTime,
            AIEventsGeneralSearchFilter filter,
            CancellationToken cancellationToken)
        {
            if (selectedCameras == null)
                throw new ArgumentNullException(nameof(selectedCameras));
            if (filter == null)
                throw new ArgumentNullException(nameof(filter));

            var typeTables = GetGeneralReportEventTypeTables(filter);

            // With no checked flag nothing is opened and the sequence is empty.
            if (typeTables.Count == 0)
                yield break;

            var selectQuery = string.Join(", ",
                (ReflectionHelper.GetPublicProperties<ConsolidatedEventWriteModel>()
                    .Select(property => property.Name)));

            var readBuckets = GetReportReadHourBuckets(startDateTime, endDateTime);

            foreach (var readBucket in readBuckets)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Targets are merged by path, ignoring case, and their table names are combined.
                // For example, "A.db" with t1 and "a.db" with t2 become one target keyed by the
                // first path seen, with tables t1 and t2.
                var readTargets = readBucket.EventReadTargets
                    .GroupBy(target => target.EventDbPath, StringComparer.OrdinalIgnoreCase)
                    .Select(group => new ReadEventTarget(
                        group.Key,
                        group.SelectMany(target => target.EventTableNames)))
                    .ToList();

                // If one hour resolves to more than one distinct file, the whole enumeration
                // aborts with InvalidOperationException and none of those files is read.
                if (readTargets.Count > 1)
                    throw new InvalidOperationException($"Report hour bucket '{readBucket.HourBucket}' resolved multiple physical event DB targets; the local Report read requires exactly one target per hour.");

                foreach (var eventReadTarget in readTargets)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    var pathEvent = eventReadTarget.EventDbPath;

                    if (!CheckExist(pathEvent))
                        continue;

                    var sqliteDbManagerForReportRead = new SQLiteDbManager();
                    // connectionOpened records that RecordReportReadOpen ran, so the finally calls
                    // RecordReportReadClose only for connections that were counted as opened.
                    var connectionOpened = false;

                    try
                    {
                        if (sqliteDbManagerForReportRead.Open(pathEvent, false, out bool bIsExist, true) < 0)
                        {
                            m_logger.WriteDebug("Cannot open Report event db. : " + pathEvent);
                            continue;
                        }
                        connectionOpened = true;
                        RecordReportReadOpen();

                        var eventTableNames = eventReadTarget.EventTableNames;
                        // An empty table list from the bucket means the tables are looked up in
                        // the open database under ConsolidatedEventTableName.
                        if (eventTableNames.Count == 0)
                        {
                            eventTableNames = GetEventTableNamesForRead(
                                sqliteDbManagerForReportRead,
                                ConsolidatedEventTableName);
                        }

                        foreach (var cameraGUID in selectedCameras)
                        {
                            cancellationToken.ThrowIfCancellationRequested();

                            foreach (var strTypeTable in typeTables)
                            {
                                cancellationToken.ThrowIfCancellationRequested();

                                var whereQueryConditionList = new List<string>
                                {
                                    $"CameraName = '{cameraGUID}'",
                                    GetConsolidatedEventTypeCondition(strTypeTable),
                                    $"EventDateTime >= {readBucket.StartEventDateTime}",
                                    $"EventDateTime <= {readBucket.EndEventDateTime}"
                                };

                                if (string.Equals(strTypeTable, "Face", StringComparison.OrdinalIgnoreCase))
                                    whereQueryConditionList.Add("IsBestshot = 1");

                                var whereQuery = string.Join(" AND ", whereQueryConditionList);
                                const string otherQuery = "ORDER BY ID DESC";

                                foreach (var eventTableName in eventTableNames)
                                {
                                    List<List<ConsolidatedEventWriteModel>> eventBatches;
                                    // MaterializeEventBatches returns a fully built list, so
                                    // select errors surface inside this try. The yield below then
                                    // runs outside the try, where C# allows it.
                                    try
                                    {
                                        eventBatches =
                                            MaterializeEventBatches(
                                                () => sqliteDbManagerForReportRead
                                                    .GetTable<ConsolidatedEventWriteModel>(eventTableName)
                                                    .Select(selectQuery, whereQuery, otherQuery),
                                                cancellationToken);
                                    }
                                    catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                                    {
                                        // The exception is rethrown only when this token is
                                        // cancelled. Any other exception, including an
                                        // OperationCanceledException tied to a different token, is
                                        // logged and skips just this table.
                                        throw;
                                    }
                                    catch (Exception ex)
                                    {
                                        m_logger.WriteError($"Report event read failed: {pathEvent} {strTypeTable} " +
                                                   $"table={eventTableName}\n{ex}");
                                        continue;
                                    }

                                    foreach (var eventBatch in eventBatches)
                                    {
                                        cancellationToken.ThrowIfCancellationRequested();
                                        ResolveSnapshotReadCompatibility(eventBatch, pathEvent);
                                        yield return MapCanonicalReadEvents(eventBatch);
                                    }
                                }
                            }
                        }

                        // This line is reached only when the caller enumerates every batch without
                        // cancellation; otherwise the finally closes the database without
                        // optimizing.
                        sqliteDbManagerForReportRead.ExcuteOptimizeCommand();
                    }
                    finally
                    {
                        if (connectionOpened)
                        {
                            RecordReportReadClose();
                        }

                        sqliteDbManagerForReportRead.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Uses the same first-match order as the inline chain in GetAllEventsWithFilters. It
        /// returns an empty list when no flag is set, one name for most flags, and two names only
        /// for WisePack.
        /// </summary>
        private static List<string> GetGeneralReportEventTypeTables(AIEventsGeneralSearchFilter filter)
        {
            var typeTables = new List<string>();
            if (filter.IsCheckedPerson)
            {
                typeTables.Add("Person");
            }
            else if (filter.IsCheckedFace)
            {
                typeTables.Add("Face");
            }
            else if (filter.IsCheckedVehicle)
            {
                typeTables.Add("Vehicle");
            }
            else if (filter.IsCheckedLicensePlate)
            {
                typeTables.Add("LicensePlate");
            }
            else if (filter.IsCheckedFFGroup)
            {
                typeTables.Add("RoadAI");
            }
            else if (filter.IsCheckedWDEvent)
            {
                typeTables.Add("WiseDetector");
            }
            else if (filter.IsCheckedBarcode)
            {
                typeTables.Add("WiseBCR");
            }
            else if (filter.IsCheckedWisePack)
            {
                typeTables.Add("WisePack");
                typeTables.Add("SoundClassification");
            }

            return typeTables;
        }

        /// <summary>
        /// Works like GetAllEventsWithFilters but leaves the Snapshot column out of the select and
        /// has no row-id limit. Face rows are still limited to IsBestshot = 1. Cancellation ends
        /// the sequence quietly instead of throwing; it is checked before each camera, before each
        /// target and before each MoveNext.
        /// </summary>
        public IEnumerable<List<AICameraEvent>> GetAllEventsWithFiltersWithoutBestshot(IList<Guid> selectedCameras, DateTime startDateTime, DateTime endDateTime, AIEventsGeneralSearchFilter filter, CancellationToken cancellationToken)
        {
            var typeTables = new List<string>();
            if (filter.IsCheckedPerson)
            {

                typeTables.Add("Person");
            }
            else if (filter.IsCheckedFace)
            {
                typeTables.Add("Face");
            }
            else if (filter.IsCheckedVehicle)
            {
                typeTables.Add("Vehicle");
            }
            else if (filter.IsCheckedLicensePlate)
            {
                typeTables.Add("LicensePlate");
            }
            else if (filter.IsCheckedFFGroup)
            {
                typeTables.Add("RoadAI");
            }
            else if (filter.IsCheckedWDEvent)
            {
                typeTables.Add("WiseDetector");
            }
            else if (filter.IsCheckedBarcode)
            {
                typeTables.Add("WiseBCR");
            }
            else if (filter.IsCheckedWisePack)
            {
                // Sub-filters narrow WisePack. Shopping-cart or forklift selects WisePack, and a
                // non-empty sound-type list selects SoundClassification; with neither, both are
                // read. lstSoundType must be non-null whenever WisePack is the first checked flag.
                var event_flag = false;
                if (filter.IsCheckedWisePackShoppingCart || filter.IsCheckedWisePackForklift)
                {
                    typeTables.Add("WisePack");
                    event_flag = true;
                }
                if (filter.lstSoundType.Count > 0)
                {
                    typeTables.Add("SoundClassification");
                    event_flag = true;
                }
                if (!event_flag)
                {

                    typeTables.Add("WisePack");
                    typeTables.Add("SoundClassification");
                }
            }

            // Take all property names of ConsolidatedEventWriteModel except the snapshot
            var aProp = ReflectionHelper.GetPublicProperties<ConsolidatedEventWriteModel>(); 
            // Column names are joined with "," and Snapshot is excluded, so the snapshot column is
            // never read from the table here.
            var selectSql = string.Join(",", aProp.Where(x => x.Name != "Snapshot").Select(x => x.Name));

            foreach (var cameraGUID in selectedCameras)
            {
                // After cancellation, a break in the read loop still lets the remaining type names
                // be walked, and each exits at its own check. The optimize step and close for the
                // current database still run, and later targets and cameras stop at their checks,
                // so the sequence just ends.
                if (cancellationToken.IsCancellationRequested)
                    break;

                var readBuckets = GetReadHourBuckets(startDateTime, endDateTime);
                foreach (var readBucket in readBuckets)
                {
                    foreach (var eventReadTarget in readBucket.EventReadTargets)
                    {

                        var pathEvent = eventReadTarget.EventDbPath;

                        if (cancellationToken.IsCancellationRequested)
                            break;

                        var sqliteDbManager = new SQLiteDbManager();

                        try
                        {
                            if (CheckExist(pathEvent))
                            {
                                if (sqliteDbManager.Open(pathEvent, false, out bool bIsExist, true) < 0)
                                {
                                    m_logger.WriteDebug("Cannot open db. : " + pathEvent);
                                    continue;
                                }

                                string otherQuery = "ORDER BY ID DESC";

                                foreach (var strTypeTable in typeTables)
                                {
                                    List<string> whereQueryList = new List<string>();

                                    whereQueryList.Add($"CameraName = '{cameraGUID}'");
                                    whereQueryList.Add(GetConsolidatedEventTypeCondition(strTypeTable));
                                    whereQueryList.Add($"EventDateTime >= {readBucket.StartEventDateTime} AND EventDateTime <= {readBucket.EndEventDateTime}");

                                    if (string.Equals(strTypeTable, "Face", StringComparison.OrdinalIgnoreCase))
                                        whereQueryList.Add("IsBestshot = 1");

                                    /// Take all event details according to filters
                                    string whereQuery = string.Join(" AND ", whereQueryList);

                                    IEnumerable<List<ConsolidatedEventWriteModel>> eventList;

                                    // This call has no try/catch of its own; only errors raised
                                    // during MoveNext below are logged and contained.
                                    eventList = SelectEventBatchesAcrossSegments(
                                        sqliteDbManager,
                                        ConsolidatedEventTableName,
                                        tableName => sqliteDbManager.GetTable<ConsolidatedEventWriteModel>(tableName).Select(selectSql, whereQuery, otherQuery),
                                        eventReadTarget.EventTableNames);

                                    // Same manual enumeration as above, so MoveNext can be guarded
                                    // while the yield stays outside the try.
                                    using (IEnumerator<List<ConsolidatedEventWriteModel>> eventListIterator = eventList.GetEnumerator())
                                    {
                                        bool bHasNext = true;
                                        while (bHasNext)
                                        {
                                            try
                                            {
                                                if (cancellationToken.IsCancellationRequested)
                                                    break;

                                                bHasNext = eventListIterator.MoveNext();
                                            }
                                            catch (Exception ex)
                                            {
                                                m_logger.WriteError($"Select func did not return valid values: {pathEvent} {strTypeTable}\n {ex}");
                                                break;
                                            }

                                            if (bHasNext)
                                            {
                                                ResolveSnapshotReadCompatibility(eventListIterator.Current, pathEvent);
                                                yield return MapCanonicalReadEvents(eventListIterator.Current);
                                            }
                                        }
                                    }
                                }
                                sqliteDbManager.ExcuteOptimizeCommand();
                            }
                        }
                        finally
                        {
                            sqliteDbManager.Close();
                        }
                    }
                }
            }

        }

        /// <summary>
        /// The count is read under m_searchSessionLock so it does not race with cleanup or
        /// close-all changing the collection.
        /// </summary>
        internal int GetActiveSearchSessionCount()
        {
            lock (m_searchSessionLock)
            {
                return this.m_searchSessions.Count;
            }
        }

        /// <summary>
        /// Removes and disposes sessions whose idle time since LastAccessUtc is at least
        /// SearchSessionIdleTimeout, and returns how many were closed. A session last accessed
        /// exactly one timeout before nowUtc is expired, since only a strictly shorter gap keeps
        /// it. nowUtc is subtracted directly from LastAccessUtc, so callers pass UTC time.
        /// </summary>
        internal int CleanupExpiredSearchSessions(DateTime nowUtc)
        {
            var expiredSessions = new List<SearchReadSession>();

            lock (m_searchSessionLock)
            {
                // ToList snapshots the values so removing entries inside the loop does not change
                // the collection being enumerated.
                foreach (var session in m_searchSessions.Values.ToList())
                {
                    if (nowUtc - session.LastAccessUtc < SearchSessionIdleTimeout)
                        continue;

                    m_searchSessions.Remove(session.SessionId);
                    expiredSessions.Add(session);
                }
            }

            // Disposal happens after m_searchSessionLock is released, so a slow dispose does not
            // hold the shared lock. Each dispose takes that session's SyncRoot, so it cannot
            // overlap other code holding the same lock.
            foreach (var session in expiredSessions)
            {
                lock (session.SyncRoot)
                {
                    session.Dispose();
                }

                // Each closed session is counted through RecordSearchSessionClose and logged with
                // its hour bucket and page count.
                RecordSearchSessionClose();
                m_logger.WriteInfo($"[SearchSession] Action=Close Reason=IdleTimeout SessionId={session.SessionId} " +
                          $"HourBucket={session.HourBucket} Pages={session.PageCount}");
            }

            return expiredSessions.Count;
        }

        /// <summary>
        /// Detaches every session in one locked step, then disposes each one outside the shared
        /// lock under its own SyncRoot, recording and logging each close with the given reason.
        /// Sessions added after the clear are not touched.
        /// </summary>
        private void CloseAllSearchSessions(string reason)
        {
            List<SearchReadSession> sessionsToClose;

            lock (m_searchSessionLock)
            {
                sessionsToClose = m_searchSessions.Values.ToList();
                m_searchSessions.Clear();
            }

            foreach (var session in sessionsToClose)
            {
                lock (session.SyncRoot)
                {
                    session.Dispose();
                }

                RecordSearchSessionClose();
                m_logger.WriteInfo($"[SearchSession] Action=Close Reason={reason} SessionId={session.SessionId} " +
                          $"HourBucket={session.HourBucket} Pages={session.PageCount}");
            }
        }

        #endregion
    }
}
