/*
 * Pages through person events stored in per-hour SQLite event databases for a search session, and
 * also streams ReID person events straight from those databases, filling in face scores from
 * vector databases. A paged read keeps its position in a SearchReadSession between calls: the
 * camera index, event target index, table index and a row-id cursor. Each call resumes from that
 * position and moves it forward, so calls for one session must run in order. The streaming reader
 * opens each event database for a camera and hour bucket, yields row batches, and closes the
 * database before moving on. The helpers for face scores and gender backfill open every listed
 * vector database that exists, one at a time.
 */
using AutoMapper;
using ObmeLia.Persistence.Contracts;
using ObmeLia.Persistence.Handlers;
using ObmeLia.Persistence.Models;
using PriviTec;
using PriviTec.Log;
using NLog;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Xml.Serialization;

namespace ObmeLia.Persistence.Modules
{
    public partial class DbManager : ObmeLia.Persistence.Contracts.IDbManager, IDisposable
    {
        /// <summary>
        /// Fills one page of at most 1000 rows from the session's current camera and saves where it
        /// stopped in the session. Tables are read newest Id first, fetching one row more than
        /// needed to learn whether the table has more. Example: with a page size of 100 and a table
        /// of 250 matching rows, the first call fetches 101 rows, returns 100, and sets the cursor
        /// to the 100th row's Id minus 1. The next call reads only rows with Id at or below that
        /// cursor.
        /// </summary>
        private SearchPageReadResult ReadSearchPageFromSessionCore(SearchReadSession session, SearchPageReadRequest request, CancellationToken cancellationToken)
        {
            SearchPageReadResult result = new SearchPageReadResult();
            // A request maximum above 1000 is cut to 1000. Zero or a negative value returns a
            // finished, empty page without touching the session.
            int remainingCount = Math.Min(1000, request.MaximumResultCount);
            if (remainingCount <= 0)
            {
                result.IsCameraComplete = true;
                result.IsSessionComplete = true;
                result.CompletionReason = "EmptyPageMaximum";
                return result;
            }

            cancellationToken.ThrowIfCancellationRequested();

            string eventTypeCondition = GetSearchEventTypeCondition(request.Filter);
            // A null condition reports "FilterHasNoPersonScope" even when the connection is also
            // missing. An empty or blank condition, or no connection, reports "NoEventReadTarget".
            // Either way the camera is closed and the session moves to the next camera.
            if (string.IsNullOrWhiteSpace(eventTypeCondition) || session.Connection == null)
            {
                return CompleteCurrentCamera(session, result,
                    eventTypeCondition == null ? "FilterHasNoPersonScope" : "NoEventReadTarget");
            }

            int lastSegmentNumber = 0;
            int lastRowId = 0;

            // The loop runs until the page is full or every target of this camera has been read.
            // The target and table indexes persist in the session, so the next call picks up the
            // same table.
            while (session.TargetIndex < session.EventReadTargets.Count && result.Rows.Count < remainingCount)
            {
                cancellationToken.ThrowIfCancellationRequested();

                ReadEventTarget target = session.EventReadTargets[session.TargetIndex];
                // A session holds one open connection, so each target must name that connection's
                // database file. The comparison ignores case. A mismatch stops the read with an
                // exception instead of querying the wrong file.
                if (!string.Equals(target.EventDbPath, session.Connection.DB.FileName, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException("A search session attempted to use a different event database target.");
                }

                while (session.TableIndex < target.EventTableNames.Count && result.Rows.Count < remainingCount)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    string tableName = target.EventTableNames[session.TableIndex];
                    // Only the rows still missing from the page are requested from this table. For
                    // example, 100 minus 60 rows already taken asks for 40.
                    int fetchCount = remainingCount - result.Rows.Count;

                    string columns = string.Format(
                        "Person.{0}, Person.{1}, '{2}' AS {3},\r\n    Person.{4}, Person.{5}, Person.{6},\r\n    '' AS {7}, Person.{8}, Person.{9}, Person.{10},\r\n    Person.{11}, -1 AS {12},\r\n    Person.{13}, Person.{14}",
                        "Id", "Guid", Guid.Empty, "ChildGuid",
                        "ObjectId", "CameraName", "EventDateTime",
                        "EventTime", "EventType", "CustomTag", "Hitmap",
                        "HasReID", "ChildFrontalScore", "VectorVersion", "IsBestshot");

                    List<string> whereConditions = new List<string>();
                    whereConditions.Add("Person.CameraName = @CameraName");
                    whereConditions.Add(eventTypeCondition);
                    whereConditions.Add("Person.EventDateTime >= @StartEventDateTime");
                    whereConditions.Add("Person.EventDateTime <= @EndEventDateTime");
                    // With the person or face filter checked, only best-shot rows are returned.
                    if (request.Filter.IsCheckedPerson || request.Filter.IsCheckedFace)
                    {
                        whereConditions.Add("Person.IsBestshot = 1");
                    }

                    // Times are sent as UTC Unix milliseconds. The end bound is widened to the
                    // last millisecond of its second. For example, an end of 12:00:05 becomes
                    // 12:00:05.999, so events within that second are included.
                    var parameters = new List<(string name, DbType type, object value)>
                    {
                        ("@CameraName", DbType.String, request.CameraGuid.ToString()),
                        ("@StartEventDateTime", DbType.Int64, ToUtcUnixTimeMilliseconds(session.StartDateTime)),
                        ("@EndEventDateTime", DbType.Int64, ToUtcUnixTimeMilliseconds(session.EndDateTime.AddSeconds(1).AddMilliseconds(-1)))
                    };

                    // The cursor is set only while the current table still has unread rows from an
                    // earlier page. It limits this query to rows at or below the saved Id.
                    if (session.CursorActive)
                    {
                        whereConditions.Add("Person.Id <= @CursorRowId");
                        parameters.Add(("@CursorRowId", DbType.Int32, session.CursorRowId));
                    }

                    // The extra row requested by the LIMIT tells whether this table has rows
                    // beyond the page.
                    string sql = string.Format(
                        "SELECT {0}\r\nFROM [{1}] AS Person\r\nWHERE {2}\r\nORDER BY Person.{3} DESC\r\nLIMIT {4}",
                        columns,
                        EscapeSqliteIdentifier(tableName),
                        string.Join(" AND ", whereConditions),
                        "Id",
                        fetchCount + 1);

                    List<PersonFaceVectorEventImgModel> tableRowsPlusOne =
                        new List<PersonFaceVectorEventImgModel>();
                    try
                    {
                        foreach (var chunk in session.Connection.GetTable<PersonFaceVectorEventImgModel>(tableName)
                            .SelectWithJoin(sql, parameters, true))
                        {
                            tableRowsPlusOne.AddRange(chunk);
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation is rethrown before the general handler, so it is never
                        // wrapped as a connection failure.
                        throw;
                    }
                    catch (SQLiteQueryExecutionException exception)
                    {
                        // A failed query on one table ends only this camera. The position of the
                        // last row already returned is kept on the result, and the result is
                        // marked as a camera failure.
                        result.CursorSegmentNumber = lastSegmentNumber;
                        result.CursorRowId = lastRowId;
                        result.ErrorMessage = exception.InnerException?.Message ?? exception.Message;
                        PluginLoggerExtension.WriteError(m_logger,
                            "[SearchSession] Camera query failed; continuing with the next camera. " +
                            $"SessionId={session.SessionId} HourBucket={session.HourBucket} " +
                            $"Camera={request.CameraGuid} Table={tableName} {exception}");
                        return CompleteCurrentCamera(session, result, "CameraQueryFailure", isCameraFailure: true);
                    }
                    catch (Exception exception)
                    {
                        // If the connection has dropped, any other error becomes a
                        // SearchSessionConnectionException. With a live connection, the original
                        // exception is rethrown.
                        if (session.Connection?.IsConnected != true)
                        {
                            throw new SearchSessionConnectionException(string.Format(
                                "The event database connection failed while reading camera {0}: {1}",
                                request.CameraGuid,
                                exception.Message));
                        }

                        throw;
                    }

                    // An empty result means this table has nothing left in range. The read moves
                    // to the next table and clears the cursor.
                    if (tableRowsPlusOne.Count == 0)
                    {
                        session.TableIndex++;
                        session.CursorActive = false;
                        session.CursorRowId = 0;
                        continue;
                    }

                    // With 101 rows fetched for a request of 100, only 100 are kept. The 101st row
                    // only proves that more rows exist.
                    int resultCount = Math.Min(fetchCount, tableRowsPlusOne.Count);
                    result.Rows.AddRange(tableRowsPlusOne.Take(resultCount));

                    // The last kept row gives the reported position: its table's segment number
                    // and its Id.
                    PersonFaceVectorEventImgModel lastRow = tableRowsPlusOne[resultCount - 1];
                    lastSegmentNumber = GetEventTableSegmentNumber(tableName);
                    lastRowId = lastRow.Id;

                    // More rows than requested means the page is now full. The reader stays on
                    // this table and breaks out. The outer loop then ends because the row count
                    // equals remainingCount.
                    if (tableRowsPlusOne.Count > fetchCount)
                    {
                        session.CursorActive = true;
                        // The next page starts just below the last returned Id. An Id of 0 or less
                        // gives a cursor of 0.
                        session.CursorRowId = lastRow.Id <= 0 ? 0 : lastRow.Id - 1;
                        break;
                    }

                    session.TableIndex++;
                    session.CursorActive = false;
                    session.CursorRowId = 0;
                }

                // Once every table of a target has been read, the reader moves to the next target
                // starting at its first table, with the cursor cleared.
                if (session.TableIndex >= target.EventTableNames.Count)
                {
                    session.TargetIndex++;
                    session.TableIndex = 0;
                    session.CursorActive = false;
                    session.CursorRowId = 0;
                }
            }

            result.CursorSegmentNumber = lastSegmentNumber;
            result.CursorRowId = lastRowId;
            result.IsCameraComplete = session.TargetIndex >= session.EventReadTargets.Count;
            // The session is complete only when this camera is done and it is the last entry in
            // CameraPlan. For example, with 3 cameras and CurrentCameraIndex 2, the session is
            // complete.
            result.IsSessionComplete = result.IsCameraComplete && session.CurrentCameraIndex >= session.CameraPlan.Count - 1;
            result.CompletionReason = result.IsCameraComplete
                ? (result.Rows.Count == 0 ? "EmptyReadPlan" : "ReadPlanExhausted")
                : "PageMaximum";
            // When another camera remains, the session already points to it for the next call. The
            // result still describes the camera just finished.
            if (result.IsCameraComplete && !result.IsSessionComplete)
            {
                AdvanceToNextCamera(session);
            }

            return result;
        }

        /// <summary>
        /// Marks the current camera as finished with the given reason and advances the session
        /// unless this camera is the last in the plan. It is used for early exits, such as a filter
        /// with no person scope, no read target, or a failed query. Any rows or cursor values
        /// already on the result are kept.
        /// </summary>
        private static SearchPageReadResult CompleteCurrentCamera(SearchReadSession session, SearchPageReadResult result, string completionReason, bool isCameraFailure = false)
        {
            result.IsCameraComplete = true;
            result.IsSessionComplete = session.CurrentCameraIndex >= session.CameraPlan.Count - 1;
            result.IsCameraFailure = isCameraFailure;
            result.CompletionReason = completionReason;
            if (!result.IsSessionComplete)
            {
                AdvanceToNextCamera(session);
            }

            return result;
        }

        /// <summary>
        /// Moves the session to the next camera in the plan and resets the target, table and row-id
        /// cursor, so that camera is read from its newest row. It does not check whether another
        /// camera exists; callers check that first.
        /// </summary>
        private static void AdvanceToNextCamera(SearchReadSession session)
        {
            session.CurrentCameraIndex++;
            session.TargetIndex = 0;
            session.TableIndex = 0;
            session.CursorActive = false;
            session.CursorRowId = 0;
        }

        /// <summary>
        /// Removes the session under the lock only if the dictionary still holds this exact
        /// instance. Because of that check, only the first of several calls disposes it, counts the
        /// close and logs it. A newer session stored under the same id is left in place. Disposal
        /// and logging happen outside the lock.
        /// </summary>
        private void RemoveSearchReadSession(SearchReadSession session, string reason)
        {
            bool removed = false;
            lock (m_searchSessionLock)
            {
                if (m_searchSessions.TryGetValue(session.SessionId, out SearchReadSession existing) && object.ReferenceEquals(existing, session))
                {
                    m_searchSessions.Remove(session.SessionId);
                    removed = true;
                }
            }

            if (!removed)
            {
                return;
            }

            session.Dispose();
            RecordSearchSessionClose();
            PluginLoggerExtension.WriteInfo(m_logger,
                $"[SearchSession] Action=Close Reason={reason} SessionId={session.SessionId} " +
                $"HourBucket={session.HourBucket} Pages={session.PageCount}");
        }

        /// <summary>
        /// Builds a final result for a request that was refused. Both the camera and the session
        /// are marked complete, so the caller stops paging.
        /// </summary>
        private static SearchPageReadResult RejectedSearchPage(string message)
        {
            return new SearchPageReadResult
            {
                IsRejected = true,
                IsCameraComplete = true,
                IsSessionComplete = true,
                CompletionReason = "InvalidRequest",
                ErrorMessage = message
            };
        }

        /// <summary>
        /// Builds a final result for a lost database connection. Both completion flags are set, so
        /// paging ends.
        /// </summary>
        private static SearchPageReadResult ConnectionFailureSearchPage(string message)
        {
            return new SearchPageReadResult
            {
                IsConnectionFailure = true,
                IsCameraComplete = true,
                IsSessionComplete = true,
                CompletionReason = "ConnectionFailure",
                ErrorMessage = message
            };
        }

        /// <summary>
        /// Builds a final result for a failed read. The flags end the whole session, not just the
        /// current camera.
        /// </summary>
        private static SearchPageReadResult ReadFailureSearchPage(string message)
        {
            return new SearchPageReadResult
            {
                IsReadFailure = true,
                IsCameraComplete = true,
                IsSessionComplete = true,
                CompletionReason = "ReadFailure",
                ErrorMessage = message
            };
        }

        /// <summary>
        /// Lazily yields batches of person events, newest Id first, for each camera, then each hour
        /// bucket, then each event database target of that bucket. Batches have projected face data
        /// added before they are yielded. Nothing runs until enumeration starts. Cancellation ends
        /// enumeration quietly without throwing. When performanceQueryId is not empty, start, open
        /// and end phases are logged with a result of Success, Error or Canceled.
        /// </summary>
        public IEnumerable<List<PersonFaceVectorEventImgModel>> GetReIDEventsWithFiltersWithoutBestshot(
            IList<Guid> selectedCameras,
            DateTime startDateTime,
            DateTime endDateTime,
            AIEventsGeneralSearchFilter filter,
            int toRowId,
            CancellationToken cancellationToken,
            int limit = 0,
            Guid performanceQueryId = default)
        {
            // This timer is logged only when enumeration reaches the end normally. A consumer that
            // stops early or hits an exception skips that log line.
            var elapsedStopwatch = Stopwatch.StartNew();
            Stopwatch dbReadStopwatch = null;
            string dbReadResult = "InProgress";
            int dbReadRowCount = 0;

            if (performanceQueryId != Guid.Empty)
            {
                dbReadStopwatch = Stopwatch.StartNew();
                PluginLoggerExtension.WriteDebug(m_logger,
                    "[SearchPerformance] Phase=DbReadStart " +
                    $"CurrentTime={DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} QueryId={performanceQueryId} " +
                    $"Cameras={string.Join(",", selectedCameras)} From={startDateTime:o} To={endDateTime:o} Limit={limit}");
            }

            try
            {
            // With the person filter unchecked, nothing is yielded and the read is recorded as a
            // success.
            if (!filter.IsCheckedPerson)
            {
                dbReadResult = "Success";
                yield break;
            }

            foreach (var cameraGuid in selectedCameras)
            {
                if (cancellationToken.IsCancellationRequested)
                    break;

                // The hour buckets depend only on the time range. They are rebuilt for each
                // camera, and the toRowId flags below are reset per camera.
                var readBuckets = GetReadHourBuckets(startDateTime, endDateTime);

                // The toRowId cursor is applied only to the first table query of each camera.
                bool toRowIdApplied = false;
                // Set inside the SQL-building lambda the first time it adds the toRowId condition.
                // It stays set for the rest of this camera, so only one segment table query is
                // limited by toRowId.
                bool toRowIdAppliedToCursorSegment = false;
                foreach (var readBucket in readBuckets)
                {
                    // Only the first bucket of each camera can carry the toRowId bound. Later
                    // buckets are read without it.
                    bool applyToRowIdForThisBucket = toRowId > 0 && !toRowIdApplied;
                    toRowIdApplied = true;
                // 하나의 hour bucket 조회 대상 DB만 순회하며 조회
                foreach (var eventReadTarget in readBucket.EventReadTargets)
                {
                    string eventDbPath = eventReadTarget.EventDbPath;

                    if (cancellationToken.IsCancellationRequested)
                        break;

                    // A fresh manager is opened for each target and always closed in the finally
                    // block. That includes a failed open, cancellation, or a consumer that stops
                    // enumerating while suspended at the yield.
                    SQLiteDbManager sqliteDbManagerforSearch = new SQLiteDbManager();
                    try
                    {
                        if (CheckExist(eventDbPath))
                        {
                            int ret = -1;
                            bool isInit;

                            var dbOpenStopwatch = performanceQueryId == Guid.Empty ? null : Stopwatch.StartNew();
                            if (dbOpenStopwatch != null)
                            {
                                PluginLoggerExtension.WriteDebug(m_logger,
                                    "[SearchPerformance] Phase=DbFileOpenStart " +
                                    $"CurrentTime={DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} QueryId={performanceQueryId} Camera={cameraGuid} " +
                                    $"EventDbPath={eventDbPath}");
                            }

                            // The value stays "Error" if Open throws. With performance logging on,
                            // that marks the whole read as Error before the exception leaves.
                            string dbOpenResult = "Error";
                            try
                            {
                                ret = sqliteDbManagerforSearch.Open(eventDbPath, true, out isInit);
                                dbOpenResult = ret < 0 ? "OpenFailed" : "Success";
                            }
                            finally
                            {
                                if (dbOpenStopwatch != null)
                                {
                                    if (dbOpenResult != "Success")
                                        dbReadResult = "Error";

                                    dbOpenStopwatch.Stop();
                                    PluginLoggerExtension.WriteDebug(m_logger,
                                        "[SearchPerformance] Phase=DbFileOpenEnd " +
                                        $"CurrentTime={DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} QueryId={performanceQueryId} " +
                                        $"Camera={cameraGuid} EventDbPath={eventDbPath} " +
                                        $"Result={dbOpenResult} OpenResult={ret} " +
                                        $"ElapsedMs={dbOpenStopwatch.ElapsedMilliseconds}");
                                }
                            }

                            // A database that cannot be opened is logged and skipped. Reading
                            // continues with the next target.
                            if (ret < 0)
                            {
                                PluginLoggerExtension.WriteDebug(m_logger, "Cannot open db. : " + eventDbPath);
                                continue;
                            }

                            string selectQuery =
                                string.Format(
                                    "Person.{0}, Person.{1}, '{2}' AS {3},\r\n    Person.{4}, Person.{5}, Person.{6},\r\n    '' AS {7}, Person.{8}, Person.{9},\r\n    Person.{10}, -1 AS {11},\r\n    Person.{12}, Person.{13}",
                                    "Id", "Guid", Guid.Empty, "ChildGuid",
                                    "ObjectId", "CameraName", "EventDateTime",
                                    "EventTime", "CustomTag", "Hitmap",
                                    "HasReID", "ChildFrontalScore", "VectorVersion", "IsBestshot");

                            // Values are written straight into the SQL text. The best-shot
                            // condition applies to every query here.
                            var whereConditions = new List<string>
                        {
                            string.Format("{0}.{1} = '{2}'", "Person", "CameraName", cameraGuid),
                            string.Format("{0}.{1} = '{2}'", "Person", "EventType", "Person"),
                            string.Format("{0}.{1} >= {2}", "Person", "EventDateTime", readBucket.StartEventDateTime),
                            string.Format("{0}.{1} <= {2}", "Person", "EventDateTime", readBucket.EndEventDateTime),
                            string.Format("{0}.{1} = {2}", "Person", "IsBestshot", 1),
                        };

                            string toRowIdCondition = null;
                            if (applyToRowIdForThisBucket)
                            {
                                toRowIdCondition = string.Format("{0}.{1} <= {2}", "Person", "Id", toRowId);
                            }

                            // The limit is applied to each segment table query separately, not to
                            // the total across tables. Zero or a negative limit adds no LIMIT
                            // clause.
                            string limitQuery = limit > 0 ? string.Format("LIMIT {0}", limit) : string.Empty;

                            using (IEnumerator<List<PersonFaceVectorEventImgModel>> eventListIterator =
                                   SelectEventBatchesAcrossSegmentsWithJoin<PersonFaceVectorEventImgModel>(
                                       sqliteDbManagerforSearch,
                                       ConsolidatedEventTableName,
                                       tableName =>
                                       {
                                           string rowIdCondition = null;
                                           // The toRowId bound is added only to the first segment
                                           // query built for this camera. Other segments reuse the
                                           // shared condition list unchanged.
                                           if (toRowIdCondition != null && !toRowIdAppliedToCursorSegment)
                                           {
                                               toRowIdAppliedToCursorSegment = true;
                                               rowIdCondition = toRowIdCondition;
                                           }

                                           List<string> segmentWhereConditions = whereConditions;
                                           if (rowIdCondition != null)
                                           {
                                               segmentWhereConditions = new List<string>(whereConditions)
                                               {
                                                    rowIdCondition
                                               };
                                           }

                                           return
                                               "SELECT " + selectQuery +
                                               "\r\n    FROM [" + EscapeSqliteIdentifier(tableName) + "] AS Person" +
                                               "\r\n    WHERE " + string.Join(" AND ", segmentWhereConditions) +
                                               "\r\n    ORDER BY Person.Id DESC" +
                                               "\r\n    " + limitQuery;
                                       },
                                       null,
                                       eventReadTarget.EventTableNames).GetEnumerator())
                            {
                                bool hasNext = true;
                                while (hasNext)
                                {
                                    try
                                    {
                                        // Cancellation is checked before each batch. It ends the
                                        // read of this database without an error.
                                        if (cancellationToken.IsCancellationRequested)
                                            break;

                                        hasNext = eventListIterator.MoveNext();
                                    }
                                    catch (Exception exception)
                                    {
                                        // A failed batch stops reading only this database. It is
                                        // logged, and the overall result is marked Error, which
                                        // stays Error for the rest of the enumeration.
                                        dbReadResult = "Error";
                                        PluginLoggerExtension.WriteError(m_logger,
                                            $"Select func did not return valid values: {eventDbPath} {"Person"}\n {exception}");
                                        if (performanceQueryId != Guid.Empty)
                                        {
                                            PluginLoggerExtension.WriteDebug(m_logger,
                                                "[SearchPerformance] Phase=DbReadError " +
                                                $"CurrentTime={DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} QueryId={performanceQueryId} " +
                                                $"EventDbPath={eventDbPath} " +
                                                $"Result=Error Exception={exception}");
                                        }

                                        break;
                                    }

                                    if (hasNext)
                                    {
                                        List<PersonFaceVectorEventImgModel> busyEventList = eventListIterator.Current;

                                        ApplyProjectedFaceData(
                                            busyEventList,
                                            sqliteDbManagerforSearch,
                                            readBucket.VectorDbPaths);

                                        dbReadRowCount += busyEventList?.Count ?? 0;
                                        // The result is set to Success before yielding. If the
                                        // consumer stops at this point, the finally block logs
                                        // Success instead of treating the unfinished state as an
                                        // error. It goes back to InProgress when enumeration
                                        // resumes.
                                        if (dbReadResult != "Error")
                                            dbReadResult = "Success";

                                        yield return busyEventList;

                                        if (dbReadResult != "Error")
                                            dbReadResult = "InProgress";
                                    }
                                }
                            }

                            // The optimize command runs after each successfully opened database,
                            // including after a read error or cancellation.
                            sqliteDbManagerforSearch.ExcuteOptimizeCommand();
                            continue;
                        }
                    }
                    finally
                    {
                        sqliteDbManagerforSearch.Close();
                    }
                }
                }
            }

            // Reaching here with the state still InProgress means every database was read without
            // error.
            if (dbReadResult == "InProgress")
                dbReadResult = "Success";

            elapsedStopwatch.Stop();
            PluginLoggerExtension.WriteDebug(m_logger, $"Elapsed time: {elapsedStopwatch.ElapsedMilliseconds}");
            }
            finally
            {
                if (dbReadStopwatch != null)
                {
                    // Cancellation turns any non-error state into "Canceled". A state still
                    // InProgress here, such as after an exception escaped, is logged as "Error".
                    if (cancellationToken.IsCancellationRequested && dbReadResult != "Error")
                        dbReadResult = "Canceled";
                    else if (dbReadResult == "InProgress")
                        dbReadResult = "Error";

                    dbReadStopwatch.Stop();
                    PluginLoggerExtension.WriteDebug(m_logger,
                        "[SearchPerformance] Phase=DbReadEnd " +
                        $"CurrentTime={DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} QueryId={performanceQueryId} " +
                        $"Result={dbReadResult} Rows={dbReadRowCount} ElapsedMs={dbReadStopwatch.ElapsedMilliseconds}");
                }
            }
        }

        /// <summary>
        /// Builds the lookup key as "camera|parentObjectId" using invariant culture. A null camera
        /// name becomes an empty string, so null and "" give the same key. For example, camera
        /// "cam" with object 42 gives "cam|42".
        /// </summary>
        private static string BuildFaceProjectionKey(string cameraName, long parentObjectId)
        {
            return string.Format(CultureInfo.InvariantCulture, "{0}|{1}", cameraName ?? string.Empty, parentObjectId);
        }

        /// <summary>
        /// Maps face Guids to their FrontalScore, read from the face tables of each existing vector
        /// database. Only the first score found for a Guid is kept, checking databases in the order
        /// given and then tables in the order listed. Guids are compared without regard to case. It
        /// returns an empty map when face ReID reads are blocked or no valid Guid is given. It
        /// throws if an existing database cannot be opened.
        /// </summary>
        private Dictionary<string, int> LoadProjectedFaceFrontalScores(
            SQLiteDbManager sqliteDbManagerforSearch,
            IEnumerable<string> vectorDbPaths,
            IEnumerable<string> faceGuids)
        {
            var scoreByGuid = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            if (IsFaceReIDReadBlocked())
            {
                return scoreByGuid;
            }

            // The passed manager is only checked for null here. Every lookup uses its own
            // connection to each vector database.
            if (sqliteDbManagerforSearch == null)
            {
                throw new ArgumentNullException(nameof(sqliteDbManagerforSearch));
            }

            // Blank Guids are dropped and case-insensitive duplicates removed. This lets the count
            // check below tell when every requested Guid has been found.
            var requestedGuids = (faceGuids ?? Enumerable.Empty<string>())
                .Where(guid => !string.IsNullOrWhiteSpace(guid))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (requestedGuids.Count == 0)
            {
                return scoreByGuid;
            }

            // Paths that do not exist are skipped, and a path listed twice, in any case, is opened
            // only once.
            foreach (var vectorDbPath in (vectorDbPaths ?? Enumerable.Empty<string>())
                .Where(CheckExist)
                .Distinct(StringComparer.OrdinalIgnoreCase))
            {
                var vectorDbForSearch = new SQLiteDbManager();
                try
                {
                    if (vectorDbForSearch.Open(vectorDbPath, true, out _) < 0)
                    {
                        throw new InvalidOperationException("Failed to open vector database for projected face score lookup: " + vectorDbPath);
                    }

                    // A database with no face tables adds nothing and is skipped. Its connection
                    // is still closed by the finally block.
                    var faceTableNames = GetFaceVectorTableNames(vectorDbForSearch).Select(EscapeSqliteIdentifier).ToList();
                    if (faceTableNames.Count == 0)
                    {
                        continue;
                    }

                    // Guids are queried in fixed-size batches. For example, if the batch size were
                    // 100, then 250 Guids would run as batches starting at 0, 100 and 200, the
                    // last holding 50.
                    for (int batchStart = 0; batchStart < requestedGuids.Count; batchStart += FaceProjectionGuidBatchSize)
                    {
                        var batch = requestedGuids.Skip(batchStart).Take(FaceProjectionGuidBatchSize).ToList();
                        if (batch.Count == 0)
                        {
                            continue;
                        }

                        // Each batch gets its own numbered parameters, @FaceGuid0 upward, shared
                        // by every SELECT in the union.
                        var parameterNames = batch.Select((_, index) => "@FaceGuid" + index).ToArray();
                        string inClause = string.Join(", ", parameterNames);
                        // One statement joins a SELECT for each face table with UNION ALL. Only
                        // rows with Version -100 are matched.
                        string sql = string.Join(
                            Environment.NewLine + "UNION ALL" + Environment.NewLine,
                            faceTableNames.Select(tableName =>
                                "SELECT Guid, FrontalScore FROM [" + tableName + "] " +
                                "WHERE Version = -100 AND Guid IN (" + inClause + ")"));

                        using (var command = new SQLiteCommand(sql, vectorDbForSearch.DB))
                        {
                            for (int index = 0; index < batch.Count; index++)
                            {
                                command.Parameters.AddWithValue(parameterNames[index], batch[index]);
                            }

                            using (var reader = command.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    string guid = reader["Guid"]?.ToString();
                                    // A Guid already found, in an earlier table, batch or
                                    // database, keeps its first score. Later rows for it are
                                    // ignored.
                                    if (string.IsNullOrWhiteSpace(guid) || scoreByGuid.ContainsKey(guid))
                                    {
                                        continue;
                                    }

                                    scoreByGuid[guid] = Convert.ToInt32(reader["FrontalScore"], CultureInfo.InvariantCulture);
                                }
                            }
                        }

                        // Once every requested Guid has a score, the method returns at once. The
                        // finally block still closes this database, and the remaining databases
                        // are not opened.
                        if (scoreByGuid.Count == requestedGuids.Count)
                        {
                            return scoreByGuid;
                        }
                    }
                }
                finally
                {
                    // The connection is closed on every path: a skip, an early return, or an
                    // exception such as a failed open.
                    vectorDbForSearch.Close();
                }
            }

            return scoreByGuid;
        }

        /// <summary>
        /// Writes the given gender for each Guid into every person vector table of every existing
        /// vector database. It does nothing when face ReID reads are blocked or there are no
        /// updates. It throws if an existing database cannot be opened.
        /// </summary>
        private void WriteBackfilledPersonVectorGenders(
            IEnumerable<string> vectorDbPaths,
            List<(string guid, int gender)> updates)
        {
            // A null or empty update list returns before any database is opened.
            if (IsFaceReIDReadBlocked() || updates == null || updates.Count == 0)
            {
                return;
            }

            foreach (var vectorDbPath in (vectorDbPaths ?? Enumerable.Empty<string>())
                .Where(CheckExist)
                .Distinct(StringComparer.OrdinalIgnoreCase))
            {
                var vectorDbManager = new SQLiteDbManager();
                try
                {
                    if (vectorDbManager.Open(vectorDbPath, true, out _) < 0)
                    {
                        throw new InvalidOperationException("Failed to open vector database for Person gender backfill: " + vectorDbPath);
                    }

                    // A database with no person vector tables is skipped without writing anything.
                    var personTableNames = GetPersonVectorTableNames(vectorDbManager);
                    if (personTableNames.Count == 0)
                    {
                        continue;
                    }

                    // Each update is run against every person table, so a Guid is updated in
                    // whichever table holds it.
                    foreach (var update in updates)
                    {
                        var values = new List<(string name, DbType type, object value)>
                        {
                            ("@Gender", DbType.Int32, update.gender)
                        };
                        // The Guid is put into the WHERE clause as a string literal, with single
                        // quotes doubled. A null Guid becomes the empty literal ''.
                        string whereClause = "Guid = '" + update.guid?.Replace("'", "''") + "'";
                        var columnNames = new List<string> { "Gender" };

                        foreach (var tableName in personTableNames)
                        {
                            // Only the Gender column is written, and its value is passed as a
                            // parameter. There is one update call for each Guid and table pair.
                            vectorDbManager.GetVectorTable<PersonVectorModel_1>(tableName).Update(columnNames, whereClause, values);
                        }
                    }
                }
                finally
                {
                    vectorDbManager.Close();
                }
            }
        }
    }
}
