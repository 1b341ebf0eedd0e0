/*
 * Reads paged event rows through two kinds of long-lived, resumable read sessions: report
 * federation sessions and search sessions. For federation, the batch reader walks a nested cursor
 * kept on the session (camera plan, then event type, then event table, then a descending row Id).
 * It issues one SQLite query per table and saves where the page stopped, so the next call resumes
 * there. Small helpers advance or finish that cursor and build the fixed-shape rejected,
 * concurrent, connection-failure and read-failure results. For search, ReadSearchPage finds or
 * creates a session under a shared lock, checks each request against the session's fixed plan,
 * reads under the session's own lock, and removes the session once it completes, fails or is
 * canceled.
 */
using AutoMapper;
using ObmeLia.Persistence.Contracts;
using ObmeLia.Persistence.Handlers;
using ObmeLia.Persistence.Helpers;
using ObmeLia.Persistence.Models;
using PriviTec.Log;
using NLog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace ObmeLia.Persistence.Modules
{
    public partial class DbManager : IDbManager, IDisposable
    {
        /// <summary>
        /// Fills one page of at most min(1000, MaximumResultCount) rows by mutating the session's
        /// CurrentCameraIndex, TypeTableIndex, TableIndex, CursorActive and CursorRowId in place,
        /// so repeated calls with the same session continue the same scan. Within a camera every
        /// event type is tried against every event table, newest Id first; a page can span several
        /// tables, types and cameras until it is full.
        /// </summary>
        private ReportFederationReadResult ReadReportFederationBatchFromSession(
            ReportFederationReadSession session,
            ReportFederationReadRequest request,
            CancellationToken cancellationToken,
            Guid performanceQueryId)
        {
            // Seeding the identity fields here means every return path, including the early ones,
            // echoes the session's id, root and hour bucket.
            var result = new ReportFederationReadResult
            {
                SessionId = session.SessionId,
                FederateRoot = session.FederateRoot,
                HourBucket = session.HourBucket
            };

            // Caps the page size: a request for 5000 gives 1000, a request for 200 gives 200, and
            // 0 or a negative count gives a non-positive limit.
            int limit = Math.Min(1000, request.MaximumResultCount);
            // A non-positive limit reads nothing and leaves the session untouched; it only reports
            // the current position, with HasMoreRows true while cameras remain in the plan.
            if (limit <= 0)
            {
                result.CurrentCameraGuid = GetCurrentReportFederationCamera(session);
                result.CurrentCameraIndex = session.CurrentCameraIndex;
                result.CurrentTypeTableIndex = session.TypeTableIndex;
                result.CurrentTableIndex = session.TableIndex;
                result.HasMoreRows = session.CurrentCameraIndex < session.CameraPlan.Count;
                result.CompletionReason = "EmptyPageMaximum";
                return result;
            }

            cancellationToken.ThrowIfCancellationRequested();

            // With no connection, read targets or event types, the whole plan is finished at once,
            // so any later call also sees an exhausted session instead of retrying.
            if (session.Connection == null ||
                session.EventReadTargets.Count == 0 ||
                session.EventTypeTables.Count == 0)
            {
                CompleteReportFederationReadPlan(session, result, "EmptyReadPlan");
                return result;
            }

            // Only the first read target is used, and its path must match the file the session's
            // connection has open (compared case-insensitively). A mismatch throws rather than
            // reading from a different database.
            var eventTarget = session.EventReadTargets[0];
            if (!string.Equals(
                    eventTarget.EventDbPath,
                    session.Connection.DB?.FileName,
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new ReportFederationSessionConnectionException(
                    "A Report federation session attempted to use a different event database target.");
            }

            if (eventTarget.EventTableNames.Count == 0)
            {
                CompleteReportFederationReadPlan(session, result, "EmptyReadPlan");
                return result;
            }

            // The column list is built from the public property names of
            // ConsolidatedEventWriteModel, so the SELECT returns exactly the columns the model
            // maps.
            string projection = string.Join(
                ", ",
                ReflectionHelper.GetPublicProperties<ConsolidatedEventWriteModel>()
                    .Select(property => property.Name));

            // cameraComplete records that this call crossed a camera boundary, and
            // hadCameraFailure that a camera was skipped after a query error. The cursor values
            // report the last row returned and stay 0 when no row was read.
            bool cameraComplete = false;
            bool hadCameraFailure = false;
            int cursorSegmentNumber = 0;
            int cursorRowId = 0;
            // The loop ends when the camera plan is exhausted or the page holds limit rows; early
            // breaks below also end the page when a table is only partly read or a camera fails.
            while (session.CurrentCameraIndex < session.CameraPlan.Count &&
                   result.Rows.Count < limit)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Every event type has been tried for this camera, so the scan moves to the next
                // camera with its inner indexes and cursor reset.
                if (session.TypeTableIndex >= session.EventTypeTables.Count)
                {
                    AdvanceReportFederationCamera(session);
                    cameraComplete = true;
                    continue;
                }

                string eventType = session.EventTypeTables[session.TypeTableIndex];
                // Every table has been read for this event type, so the next type starts again at
                // the first table with no row cursor.
                if (session.TableIndex >= eventTarget.EventTableNames.Count)
                {
                    session.TypeTableIndex++;
                    session.TableIndex = 0;
                    session.CursorActive = false;
                    session.CursorRowId = 0;
                    continue;
                }

                string eventTableName = eventTarget.EventTableNames[session.TableIndex];
                // The remaining page capacity: with limit 100 and 70 rows already collected, this
                // table may contribute at most 30.
                int rowsToRead = limit - result.Rows.Count;
                // All conditions are ANDed: camera, the event-type condition from
                // GetConsolidatedEventTypeCondition, and an inclusive time range.
                var conditions = new List<string>
                {
                    "CameraName = @CameraName",
                    GetConsolidatedEventTypeCondition(eventType),
                    "EventDateTime >= @StartEventDateTime",
                    "EventDateTime <= @EndEventDateTime"
                };

                // Face events are limited to rows flagged as best shots.
                if (string.Equals(eventType, "Face", StringComparison.OrdinalIgnoreCase))
                {
                    conditions.Add("IsBestshot = 1");
                }

                // Times are bound as UTC Unix milliseconds. The end bound is pushed to the last
                // millisecond of its second, so an end of 10:59:59.000 becomes 10:59:59.999 and
                // rows within that second still match.
                var parameters = new List<(string ParameterName, DbType DataType, object Value)>
                {
                    ("@CameraName",
                     DbType.String,
                     session.CameraPlan[session.CurrentCameraIndex].ToString()),
                    ("@StartEventDateTime",
                     DbType.Int64,
                     ToUtcUnixTimeMilliseconds(session.StartDateTime)),
                    ("@EndEventDateTime",
                     DbType.Int64,
                     ToUtcUnixTimeMilliseconds(session.EndDateTime.AddSeconds(1).AddMilliseconds(-1)))
                };

                // Rows are read in descending Id, and the stored cursor is one below the last row
                // returned, so Id <= cursor resumes exactly after it without repeating that row.
                if (session.CursorActive)
                {
                    conditions.Add("Id <= @CursorRowId");
                    parameters.Add(("@CursorRowId", DbType.Int32, session.CursorRowId));
                }

                // One extra row is requested beyond rowsToRead; receiving it shows the table still
                // has matching rows without a separate count query. The table name is escaped and
                // bracketed because it cannot be a bound parameter.
                string selectQuery = string.Format(
                    @"SELECT {0}
FROM [{1}]
WHERE {2}
ORDER BY {3} DESC
LIMIT {4}",
                    projection,
                    EscapeSqliteIdentifier(eventTableName),
                    string.Join(" AND ", conditions),
                    "Id",
                    rowsToRead + 1);

                var rows = new List<ConsolidatedEventWriteModel>();
                try
                {
                    // SelectWithJoin yields results in pages; all pages are collected before any
                    // row is used.
                    foreach (var page in session.Connection.GetTable<ConsolidatedEventWriteModel>(
                                 eventTableName,
                                 false)
                                 .SelectWithJoin(selectQuery, parameters, true))
                    {
                        rows.AddRange(page);
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation passes through unchanged so it is never counted as a camera
                    // failure.
                    throw;
                }
                catch (SQLiteQueryExecutionException error)
                {
                    // A query error on a lost connection ends the session as a connection failure.
                    // On a live connection, only this camera is given up on and the scan goes on
                    // with the next one.
                    if (session.Connection == null || !session.Connection.IsConnected)
                    {
                        throw new ReportFederationSessionConnectionException(
                            "The event database connection failed while reading camera " +
                            (session.CameraPlan[session.CurrentCameraIndex] + ": " + error.Message));
                    }

                    hadCameraFailure = true;
                    result.IsCameraFailure = true;
                    result.ErrorMessage = error.InnerException?.Message ?? error.Message;

                    m_logger.WriteError(
                        "[ReportFederationSession] Camera query failed; continuing with the next camera. " +
                        string.Format("SessionId={0} Root={1} ", session.SessionId, session.FederateRoot) +
                        string.Format("Camera={0} ", session.CameraPlan[session.CurrentCameraIndex]) +
                        string.Format("Table={0} {1}", eventTableName, error));

                    // The failed camera is skipped entirely, and the page ends here even if it
                    // holds fewer rows than the limit, so the caller sees the failure flag on this
                    // page.
                    AdvanceReportFederationCamera(session);
                    cameraComplete = true;
                    break;
                }
                catch (Exception databaseError)
                {
                    // Any other error becomes a connection failure if the connection dropped;
                    // otherwise it is rethrown as is.
                    if (!session.Connection.IsConnected)
                    {
                        throw new ReportFederationSessionConnectionException(
                            "The event database connection failed while reading camera " +
                            (session.CameraPlan[session.CurrentCameraIndex] + ": " + databaseError.Message));
                    }

                    throw;
                }

                // No matching rows remain in this table, so the scan moves to the next table and
                // clears the cursor.
                if (rows.Count == 0)
                {
                    session.TableIndex++;
                    session.CursorActive = false;
                    session.CursorRowId = 0;
                    continue;
                }

                // Fetched rows go through ResolveSnapshotReadCompatibility with the database path
                // before mapping. Only up to rowsToRead of them are returned: with 30 wanted and
                // 31 fetched, 30 are taken; with 12 fetched, all 12 are.
                ResolveSnapshotReadCompatibility(rows, eventTarget.EventDbPath);
                int rowsFromPage = Math.Min(rowsToRead, rows.Count);
                var pageRows = rows.Take(rowsFromPage).ToList();
                result.Rows.AddRange(MapCanonicalReadEvents(pageRows));

                // The last returned row has the smallest Id of the page; its table's segment
                // number and its Id are what the result reports as the cursor.
                var lastRow = pageRows[pageRows.Count - 1];
                cursorSegmentNumber = GetEventTableSegmentNumber(eventTableName);
                cursorRowId = lastRow.Id;

                // The extra row came back, so this table is not exhausted: the cursor becomes last
                // Id minus one (Id 1200 gives 1199, and an Id of 0 or less gives 0) and the page
                // stops because it is full.
                if (rows.Count > rowsToRead)
                {
                    session.CursorActive = true;
                    session.CursorRowId = lastRow.Id <= 0 ? 0 : lastRow.Id - 1;
                    break;
                }

                // The table was fully read within this page, so the loop continues with the next
                // table to fill any remaining capacity.
                session.TableIndex++;
                session.CursorActive = false;
                session.CursorRowId = 0;
            }

            // Once the camera plan is exhausted the session is complete. A skipped camera takes
            // precedence as the reason; otherwise an empty page reads as EmptyReadPlan and a
            // non-empty one as ReadPlanExhausted.
            if (session.CurrentCameraIndex >= session.CameraPlan.Count)
            {
                result.IsSessionComplete = true;
                result.IsCameraComplete = true;
                result.CompletionReason = hadCameraFailure
                    ? "CameraQueryFailure"
                    : result.Rows.Count == 0 ? "EmptyReadPlan" : "ReadPlanExhausted";
            }
            else
            {
                // Cameras remain, so the session stays open; the reason is PageMaximum unless a
                // camera failure ended the page early.
                result.IsCameraComplete = cameraComplete;
                result.IsSessionComplete = false;
                result.CompletionReason = hadCameraFailure ? "CameraQueryFailure" : "PageMaximum";
            }

            result.HasMoreRows = !result.IsSessionComplete;
            result.CursorSegmentNumber = cursorSegmentNumber;
            result.CursorRowId = cursorRowId;
            // These report where the next call will resume, taken after all index changes made in
            // this call.
            result.CurrentCameraGuid = GetCurrentReportFederationCamera(session);
            result.CurrentCameraIndex = session.CurrentCameraIndex;
            result.CurrentTypeTableIndex = session.TypeTableIndex;
            result.CurrentTableIndex = session.TableIndex;
            return result;
        }

        /// <summary>
        /// Moves the camera index past the end of the plan and clears the inner cursor, so the
        /// session reads as exhausted from then on. The result is marked complete with no current
        /// camera.
        /// </summary>
        private static void CompleteReportFederationReadPlan(
            ReportFederationReadSession session,
            ReportFederationReadResult result,
            string completionReason)
        {
            session.CurrentCameraIndex = session.CameraPlan.Count;
            session.TypeTableIndex = 0;
            session.TableIndex = 0;
            session.CursorActive = false;
            session.CursorRowId = 0;
            result.IsCameraComplete = true;
            result.IsSessionComplete = true;
            result.HasMoreRows = false;
            result.CompletionReason = completionReason;
            result.CurrentCameraGuid = Guid.Empty;
            result.CurrentCameraIndex = session.CurrentCameraIndex;
            result.CurrentTypeTableIndex = session.TypeTableIndex;
            result.CurrentTableIndex = session.TableIndex;
        }

        /// <summary>
        /// Yields Guid.Empty whenever the index is outside the plan, which includes the state after
        /// the plan has been exhausted.
        /// </summary>
        private static Guid GetCurrentReportFederationCamera(ReportFederationReadSession session)
        {
            return session.CurrentCameraIndex >= 0 &&
                   session.CurrentCameraIndex < session.CameraPlan.Count
                ? session.CameraPlan[session.CurrentCameraIndex]
                : Guid.Empty;
        }

        /// <summary>
        /// Starting a new camera always begins at the first event type and first table, with no row
        /// cursor, so its newest rows are read first.
        /// </summary>
        private static void AdvanceReportFederationCamera(ReportFederationReadSession session)
        {
            session.CurrentCameraIndex++;
            session.TypeTableIndex = 0;
            session.TableIndex = 0;
            session.CursorActive = false;
            session.CursorRowId = 0;
        }

        /// <summary>
        /// Removes the session only if the registered entry is this same instance, so a stale
        /// reference cannot evict a newer session with the same id. Disposal, the close counter and
        /// the log happen outside the lock and only for the caller that actually removed it.
        /// </summary>
        private void RemoveReportFederationReadSession(
            ReportFederationReadSession session,
            string reason)
        {
            bool isRemoved = false;
            lock (m_reportFederationSessionLock)
            {
                if (m_reportFederationSessions.TryGetValue(session.SessionId, out ReportFederationReadSession current) &&
                    ReferenceEquals(current, session))
                {
                    m_reportFederationSessions.Remove(session.SessionId);
                    isRemoved = true;
                }
            }

            if (!isRemoved)
            {
                return;
            }

            // Whether a connection existed is read before Dispose runs and is passed to the close
            // counter.
            bool wasOpen = session.Connection != null;
            session.Dispose();
            RecordReportFederationSessionClose(wasOpen);
            m_logger.WriteInfo(
                "[ReportFederationSession] Action=Close Reason=" + reason + " " +
                string.Format("SessionId={0} Root={1} ", session.SessionId, session.FederateRoot) +
                string.Format("HourBucket={0} Pages={1}", session.HourBucket, session.PageCount));
        }

        /// <summary>
        /// Marks the result as both camera- and session-complete so the caller stops reading
        /// instead of retrying the same request.
        /// </summary>
        private static ReportFederationReadResult RejectedReportFederationRead(string message)
        {
            return new ReportFederationReadResult
            {
                IsRejected = true,
                IsCameraComplete = true,
                IsSessionComplete = true,
                CompletionReason = "InvalidRequest",
                ErrorMessage = message
            };
        }

        /// <summary>
        /// Unlike the other rejections, this leaves the session incomplete with HasMoreRows true,
        /// so the caller can retry the same session later.
        /// </summary>
        private static ReportFederationReadResult ConcurrentReportFederationRead()
        {
            return new ReportFederationReadResult
            {
                IsRejected = true,
                IsConcurrentRead = true,
                IsCameraComplete = false,
                IsSessionComplete = false,
                HasMoreRows = true,
                CompletionReason = "ConcurrentRead"
            };
        }

        /// <summary>
        /// A connection failure is terminal: both completion flags are set and the message is
        /// carried through.
        /// </summary>
        private static ReportFederationReadResult ConnectionFailureReportFederationRead(string message)
        {
            return new ReportFederationReadResult
            {
                IsConnectionFailure = true,
                IsCameraComplete = true,
                IsSessionComplete = true,
                CompletionReason = "ConnectionFailure",
                ErrorMessage = message
            };
        }

        /// <summary>
        /// A read failure is terminal as well, distinguished from a connection failure only by its
        /// flag and reason.
        /// </summary>
        private static ReportFederationReadResult ReadFailureReportFederationRead(string message)
        {
            return new ReportFederationReadResult
            {
                IsReadFailure = true,
                IsCameraComplete = true,
                IsSessionComplete = true,
                CompletionReason = "ReadFailure",
                ErrorMessage = message
            };
        }
        /// <summary>
        /// Two locks are used: m_searchSessionLock guards the session table and creation, so
        /// concurrent first requests for one id create only one session, and each session's
        /// SyncRoot serializes page reads on that session. A null request or an empty session id is
        /// rejected before any session is touched.
        /// </summary>
        public SearchPageReadResult ReadSearchPage(
            SearchPageReadRequest request,
            CancellationToken cancellationToken,
            Guid performanceQueryId = default(Guid))
        {
            if (request == null)
            {
                return RejectedSearchPage("Search page request was required.");
            }

            if (request.SessionId == Guid.Empty)
            {
                return RejectedSearchPage("Search session ID was required.");
            }

            // Expired sessions are purged before lookup, so an expired session is not reused for
            // this request.
            CleanupExpiredSearchSessions(DateTime.UtcNow);

            SearchReadSession session;
            lock (m_searchSessionLock)
            {
                if (m_searchSessions.TryGetValue(request.SessionId, out session))
                {
                    RecordSearchSessionReuse();
                }
                else
                {
                    try
                    {
                        // The session is added only after creation succeeds, so a failed creation
                        // leaves nothing registered. Request errors become rejections; connection
                        // and unexpected errors become connection failures, with the unexpected
                        // ones logged.
                        session = CreateSearchReadSession(request, performanceQueryId);
                        m_searchSessions.Add(session.SessionId, session);
                        // The open counter moves only when a connection was actually opened; a
                        // session can exist without one when its database file is absent or no
                        // event database was resolved.
                        if (session.Connection != null)
                        {
                            RecordSearchSessionOpen();
                        }

                        m_logger.WriteInfo(
                            string.Format("[SearchSession] Action=Create SessionId={0} ", session.SessionId) +
                            string.Format("HourBucket={0} Camera={1} ", session.HourBucket, request.CameraGuid) +
                            "EventDbPath=" + session.Connection?.DB?.FileName + " " +
                            string.Format("OpenCount={0}", GetSearchSessionOpenCount()));
                    }
                    catch (SearchSessionRequestException error)
                    {
                        return RejectedSearchPage(error.Message);
                    }
                    catch (SearchSessionConnectionException error)
                    {
                        return ConnectionFailureSearchPage(error.Message);
                    }
                    catch (Exception error)
                    {
                        m_logger.WriteError(
                            string.Format(
                                "[SearchSession] Create failed. SessionId={0} {1}",
                                request.SessionId,
                                error));
                        return ConnectionFailureSearchPage(error.Message);
                    }
                }
            }

            lock (session.SyncRoot)
            {
                // Another thread may have removed and disposed the session between the table
                // lookup and taking this lock.
                if (session.IsDisposed)
                {
                    return RejectedSearchPage("Search session is no longer active.");
                }

                // Every page request must repeat the session's range, plan, current camera and
                // filter fingerprint exactly; any difference is rejected without reading.
                if (!IsCompatibleSearchPageRequest(session, request, out string compatibilityReason))
                {
                    return RejectedSearchPage(compatibilityReason);
                }

                session.LastAccessUtc = DateTime.UtcNow;
                try
                {
                    SearchPageReadResult page =
                        ReadSearchPageFromSession(session, request, cancellationToken, performanceQueryId);
                    // Terminal pages are counted too. Completion and failures remove the session,
                    // so a later request with the same id creates a fresh one.
                    session.PageCount++;
                    if (page.IsSessionComplete || page.IsConnectionFailure || page.IsReadFailure)
                    {
                        RemoveSearchReadSession(session, page.CompletionReason);
                    }

                    m_logger.WriteInfo(
                        string.Format("[SearchSession] Action=Page SessionId={0} ", session.SessionId) +
                        string.Format("HourBucket={0} Camera={1} ", session.HourBucket, request.CameraGuid) +
                        string.Format("Page={0} Rows={1} ", session.PageCount, page.Rows.Count) +
                        string.Format(
                            "CursorSegment={0} CursorRowId={1} ",
                            page.CursorSegmentNumber,
                            page.CursorRowId) +
                        string.Format(
                            "CameraComplete={0} SessionComplete={1} ",
                            page.IsCameraComplete,
                            page.IsSessionComplete) +
                        "Reason=" + page.CompletionReason);
                    return page;
                }
                catch (OperationCanceledException)
                {
                    // A canceled read removes the session before rethrowing, so a canceled session
                    // cannot be resumed.
                    RemoveSearchReadSession(session, "Canceled");
                    throw;
                }
                catch (SearchSessionConnectionException error)
                {
                    m_logger.WriteError(
                        string.Format("[SearchSession] Connection failed. SessionId={0} ", session.SessionId) +
                        string.Format(
                            "HourBucket={0} Camera={1} {2}",
                            session.HourBucket,
                            request.CameraGuid,
                            error));
                    // Connection failures are returned as a result, not thrown, and the session is
                    // removed under the same reason.
                    SearchPageReadResult connectionFailure = ConnectionFailureSearchPage(error.Message);
                    RemoveSearchReadSession(session, connectionFailure.CompletionReason);
                    return connectionFailure;
                }
                catch (Exception error)
                {
                    m_logger.WriteError(
                        string.Format("[SearchSession] Read failed. SessionId={0} ", session.SessionId) +
                        string.Format(
                            "HourBucket={0} Camera={1} {2}",
                            session.HourBucket,
                            request.CameraGuid,
                            error));
                    // Any other error becomes a read-failure result and likewise removes the
                    // session.
                    SearchPageReadResult readFailure = ReadFailureSearchPage(error.Message);
                    RemoveSearchReadSession(session, readFailure.CompletionReason);
                    return readFailure;
                }
            }
        }

        /// <summary>
        /// Validates the request into a fixed plan before building the session: a non-empty camera
        /// plan with no empty or duplicate ids, the request's camera first, a filter present, and
        /// start no later than end.
        /// </summary>
        private SearchReadSession CreateSearchReadSession(SearchPageReadRequest request, Guid performanceQueryId)
        {
            var cameraPlan = (request.CameraPlan ?? new List<Guid>()).ToList();
            if (cameraPlan.Count == 0 ||
                cameraPlan.Any(camera => camera == Guid.Empty) ||
                cameraPlan.Distinct().Count() != cameraPlan.Count)
            {
                throw new SearchSessionRequestException(
                    "A search session requires a non-empty ordered camera plan without duplicates.");
            }

            // A new session must begin at the first camera of the plan; later requests are checked
            // against the advancing index instead.
            if (request.CameraGuid != cameraPlan[0])
            {
                throw new SearchSessionRequestException(
                    "The current camera did not match the immutable search-session plan.");
            }

            if (request.Filter == null)
            {
                throw new SearchSessionRequestException("Search filter was required.");
            }

            if (request.EndDateTime < request.StartDateTime)
            {
                throw new SearchSessionRequestException(
                    "A search session must remain inside one hour bucket.");
            }

            // Start and end must share an hour bucket label that also equals the requested bucket:
            // 10:15 to 10:45 passes, while 10:50 to 11:05 is rejected.
            string startBucket = GetHourlyBucketLabel(request.StartDateTime);
            string endBucket = GetHourlyBucketLabel(request.EndDateTime);
            if (!string.Equals(startBucket, endBucket, StringComparison.OrdinalIgnoreCase))
            {
                throw new SearchSessionRequestException(
                    "A search session must remain inside one hour bucket.");
            }

            if (!string.Equals(startBucket, request.HourBucket, StringComparison.OrdinalIgnoreCase))
            {
                throw new SearchSessionRequestException(
                    "The requested hour bucket did not match the search time range.");
            }

            // The read plan itself must resolve to exactly one hour bucket, whose read targets and
            // vector paths are copied into the session.
            var hourBuckets = GetReadHourBuckets(request.StartDateTime, request.EndDateTime);
            if (hourBuckets.Count != 1)
            {
                throw new SearchSessionRequestException(
                    "The search read plan did not resolve to exactly one hour bucket.");
            }

            var hourBucket = hourBuckets[0];
            // The session keeps its own copies of the plan lists. A null fingerprint is stored as
            // an empty string so later comparisons treat null and empty alike.
            var session = new SearchReadSession
            {
                SessionId = request.SessionId,
                HourBucket = request.HourBucket,
                StartDateTime = request.StartDateTime,
                EndDateTime = request.EndDateTime,
                CameraPlan = cameraPlan,
                FilterFingerprint = request.FilterFingerprint ?? string.Empty,
                EventReadTargets = hourBucket.EventReadTargets.ToList(),
                VectorDbPaths = hourBucket.VectorDbPaths.ToList(),
                LastAccessUtc = DateTime.UtcNow
            };

            // Event database paths are deduplicated case-insensitively; more than one distinct
            // path is rejected because a session holds a single connection.
            string[] eventDatabasePaths = session.EventReadTargets
                .Select(target => target.EventDbPath)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            if (eventDatabasePaths.Length > 1)
            {
                throw new SearchSessionRequestException(
                    "A search session resolved more than one event database target.");
            }

            // With no path, or with a path whose file does not exist, the session is returned
            // without a connection.
            if (eventDatabasePaths.Length == 1)
            {
                if (!File.Exists(eventDatabasePaths[0]))
                {
                    return session;
                }

                // Timing and the debug logs that bracket the open run only when a performance
                // query id is supplied.
                Stopwatch dbOpenStopwatch = performanceQueryId == Guid.Empty
                    ? null
                    : Stopwatch.StartNew();
                if (dbOpenStopwatch != null)
                {
                    m_logger.WriteDebug(
                        "[SearchPerformance] Phase=DbFileOpenStart " +
                        string.Format("CurrentTime={0:yyyy-MM-dd HH:mm:ss.fff} ", DateTime.Now) +
                        string.Format("QueryId={0} SessionId={1} ", performanceQueryId, session.SessionId) +
                        "HourBucket=" + session.HourBucket +
                        " EventDbPath=" + eventDatabasePaths[0]);
                }

                var openedConnection = new SQLiteDbManager();
                int openResult = -1;
                string dbOpenResult = "Error";
                try
                {
                    // A negative result means the open failed: the manager is closed and a
                    // connection exception is thrown, so Connection is assigned only on success.
                    openResult = openedConnection.Open(
                        eventDatabasePaths[0],
                        true,
                        out bool openedFall2024Database,
                        true);
                    dbOpenResult = openResult < 0 ? "OpenFailed" : "Success";
                    if (openResult < 0)
                    {
                        openedConnection.Close();
                        throw new SearchSessionConnectionException(
                            "Failed to open event database '" + eventDatabasePaths[0] + "'.");
                    }

                    session.Connection = openedConnection;
                }
                finally
                {
                    // The end log is written even when Open throws, in which case the result stays
                    // "Error" and the open result stays -1.
                    if (dbOpenStopwatch != null)
                    {
                        dbOpenStopwatch.Stop();
                        m_logger.WriteDebug(
                            "[SearchPerformance] Phase=DbFileOpenEnd " +
                            string.Format("CurrentTime={0:yyyy-MM-dd HH:mm:ss.fff} ", DateTime.Now) +
                            string.Format("QueryId={0} SessionId={1} ", performanceQueryId, session.SessionId) +
                            "HourBucket=" + session.HourBucket +
                            " EventDbPath=" + eventDatabasePaths[0] + " " +
                            string.Format("Result={0} OpenResult={1} ", dbOpenResult, openResult) +
                            string.Format("ElapsedMs={0}", dbOpenStopwatch.ElapsedMilliseconds));
                    }
                }
            }

            return session;
        }

        /// <summary>
        /// Compares a follow-up request with the session's fixed state. The hour bucket is compared
        /// case-insensitively, the fingerprint ordinally and case-sensitively, and camera plans
        /// element by element in order.
        /// </summary>
        private static bool IsCompatibleSearchPageRequest(
            SearchReadSession session,
            SearchPageReadRequest request,
            out string reason)
        {
            reason = null;
            // A null plan is treated as empty, so it fails the sequence comparison against any
            // stored plan.
            var cameraPlan = (request.CameraPlan ?? new List<Guid>()).ToList();
            if (!string.Equals(session.HourBucket, request.HourBucket, StringComparison.OrdinalIgnoreCase) ||
                session.StartDateTime != request.StartDateTime ||
                session.EndDateTime != request.EndDateTime)
            {
                reason = "Search session hour bucket or time range changed.";
                return false;
            }

            if (!session.CameraPlan.SequenceEqual(cameraPlan))
            {
                reason = "Search session camera plan changed.";
                return false;
            }

            // An index past the end of the plan, or a request naming any camera other than the
            // session's current one, is rejected.
            if (session.CurrentCameraIndex >= session.CameraPlan.Count ||
                request.CameraGuid != session.CameraPlan[session.CurrentCameraIndex])
            {
                reason = "Search session camera order advanced unexpectedly.";
                return false;
            }

            if (!string.Equals(
                    session.FilterFingerprint,
                    request.FilterFingerprint ?? string.Empty,
                    StringComparison.Ordinal))
            {
                reason = "Search session filter changed.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Wraps the core page read with optional timing logs, then attaches projected face data
        /// when the filter asks for checked persons and the page has rows.
        /// </summary>
        private SearchPageReadResult ReadSearchPageFromSession(
            SearchReadSession session,
            SearchPageReadRequest request,
            CancellationToken cancellationToken,
            Guid performanceQueryId)
        {
            // A stopwatch exists only for a non-empty performance query id; every timing log below
            // depends on it.
            Stopwatch dbStopwatch = performanceQueryId == Guid.Empty
                ? null
                : Stopwatch.StartNew();
            string dbReadResult = "InProgress";
            int dbReadRowCount = 0;
            if (dbStopwatch != null)
            {
                m_logger.WriteDebug(
                    "[SearchPerformance] Phase=DbReadStart " +
                    string.Format("CurrentTime={0:yyyy-MM-dd HH:mm:ss.fff} ", DateTime.Now) +
                    string.Format("QueryId={0} SessionId={1} ", performanceQueryId, session.SessionId) +
                    string.Format("HourBucket={0} Camera={1} ", session.HourBucket, request.CameraGuid) +
                    string.Format(
                        "From={0:o} To={1:o} ",
                        session.StartDateTime,
                        session.EndDateTime) +
                    string.Format("Limit={0}", request.MaximumResultCount));
            }

            SearchPageReadResult page = null;
            try
            {
                page = ReadSearchPageFromSessionCore(session, request, cancellationToken);
                dbReadRowCount = page.Rows == null ? 0 : page.Rows.Count;
                dbReadResult = "Success";
            }
            catch (OperationCanceledException)
            {
                dbReadResult = "Canceled";
                throw;
            }
            catch (Exception error)
            {
                dbReadResult = "Error";
                if (dbStopwatch != null)
                {
                    m_logger.WriteDebug(
                        "[SearchPerformance] Phase=DbReadError " +
                        string.Format("CurrentTime={0:yyyy-MM-dd HH:mm:ss.fff} ", DateTime.Now) +
                        string.Format("QueryId={0} SessionId={1} ", performanceQueryId, session.SessionId) +
                        string.Format("HourBucket={0} Camera={1} ", session.HourBucket, request.CameraGuid) +
                        string.Format("Exception={0}", error));
                }

                throw;
            }
            finally
            {
                // The end log runs on success, cancellation and error alike, carrying whichever
                // result label was set.
                if (dbStopwatch != null)
                {
                    dbStopwatch.Stop();
                    m_logger.WriteDebug(
                        "[SearchPerformance] Phase=DbReadEnd " +
                        string.Format("CurrentTime={0:yyyy-MM-dd HH:mm:ss.fff} ", DateTime.Now) +
                        string.Format("QueryId={0} SessionId={1} ", performanceQueryId, session.SessionId) +
                        string.Format("HourBucket={0} Camera={1} ", session.HourBucket, request.CameraGuid) +
                        string.Format("Result={0} Rows={1} ", dbReadResult, dbReadRowCount) +
                        string.Format("ElapsedMs={0}", dbStopwatch.ElapsedMilliseconds));
                }
            }

            // This runs after the timed section, so its cost is not included in the logged read
            // time; it uses the session's connection and vector database paths.
            if (page.Rows.Count > 0 && request.Filter.IsCheckedPerson)
            {
                ApplyProjectedFaceData(page.Rows, session.Connection, session.VectorDbPaths);
            }

            return page;
        }
    }
}
