/*
 * Serves paged report-federation reads over per-session SQLite connections, and also closes the
 * separate search sessions. Sessions live in dictionaries keyed by Guid and guarded by a shared
 * lock, while each session's own SyncRoot serializes work on that session.
 * ReadReportFederationBatch first purges idle sessions, then finds or creates the session under
 * the dictionary lock and checks the request against the session's fixed plan. It then reads one
 * batch under SyncRoot, and hands the session to RemoveReportFederationReadSession on any terminal
 * result, failure or cancellation. The abort, idle-timeout and close-all paths take the session
 * out of the dictionary first and dispose it afterwards under its SyncRoot, recording metrics and
 * an info log line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Serialization;
using AutoMapper;
using NLog;
using NLog.Config;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Data.SQLite;
using System.Security.Cryptography;
using ObmeLia.Persistence.Contracts;
using ObmeLia.Persistence.Models;

using NLogLayoutRenderers = global::NLog.LayoutRenderers;
using PriviTec.Log;

namespace ObmeLia.Persistence.Modules
{
    /// <summary>
    /// Database Interface class for interacting with database records.
    /// </summary>
    public partial class DbManager : IDbManager, IDisposable
    {
        /// <summary>
		/// Close an indexed-read session when a federated query is cancelled or abandoned.
		/// </summary>
		/// <param name="sessionId">Federated query ID.</param>
        public void AbortSearchSession(Guid sessionId)
        {
            // An empty Guid can never be a registered session, so it returns at once without
            // counting or logging.
            if (sessionId == Guid.Empty)
            {
                return;
            }

            SearchReadSession session = null;
            // Only the lookup and removal run under the dictionary lock, so that other sessions
            // are not blocked while this one is disposed.
            lock (m_searchSessionLock)
            {
                if (m_searchSessions.TryGetValue(sessionId, out session))
                {
                    m_searchSessions.Remove(sessionId);
                }
            }

            // The session is unknown or was already removed, so a repeated abort is a silent no-op
            // and is not counted twice.
            if (session == null)
            {
                return;
            }

            // Taking SyncRoot waits for any read in progress on this session to finish before it
            // is disposed.
            lock (session.SyncRoot)
            {
                session.Dispose();
            }

            RecordSearchSessionClose();
            m_logger.WriteInfo($"[SearchSession] Action=Close Reason=Abort " +
                $"SessionId={session.SessionId} " +
                $"HourBucket={session.HourBucket} Pages={session.PageCount}");
        }

        internal int GetActiveReportFederationSessionCount()
        {
            // Reads the count under the same lock that guards adds and removals, so it is a
            // consistent snapshot.
            lock (m_reportFederationSessionLock)
            {
                return m_reportFederationSessions.Count;
            }
        }

        /// <summary>
        /// Closes the connection but leaves the session registered, so later reads find a session
        /// whose connection is closed. Returns false when the ID is unknown or the session has no
        /// open database handle.
        /// </summary>
        internal bool BreakReportFederationSessionConnectionForTest(Guid sessionId)
        {
            ReportFederationReadSession session;
            lock (m_reportFederationSessionLock)
            {
                if (!m_reportFederationSessions.TryGetValue(sessionId, out session))
                {
                    return false;
                }
            }

            lock (session.SyncRoot)
            {
                if (session.Connection?.DB == null)
                {
                    return false;
                }

                session.Connection.Close();
                return true;
            }
        }

        /// <summary>
        /// A session expires once the time since LastAccessUtc reaches
        /// ReportFederationSessionIdleTimeout. With a 5-minute timeout, one touched exactly 5
        /// minutes ago expires and one touched 4m59s ago stays. Returns how many sessions were
        /// closed.
        /// </summary>
        internal int CleanupExpiredReportFederationSessions(DateTime nowUtc)
        {
            var expired = new List<ReportFederationReadSession>();
            lock (m_reportFederationSessionLock)
            {
                // Iterates over a snapshot because entries are removed from the dictionary inside
                // the loop.
                foreach (var session in m_reportFederationSessions.Values.ToList())
                {
                    if (nowUtc - session.LastAccessUtc < ReportFederationSessionIdleTimeout)
                    {
                        continue;
                    }

                    m_reportFederationSessions.Remove(session.SessionId);
                    expired.Add(session);
                }
            }

            // Disposal runs after the dictionary lock is released, and each session's SyncRoot
            // makes it wait for a read still in progress.
            foreach (var session in expired)
            {
                bool wasActive;
                lock (session.SyncRoot)
                {
                    // Records whether a connection existed before disposal. Sessions created for a
                    // missing event database never get one, and the close counter tells the two
                    // cases apart.
                    wasActive = session.Connection != null;
                    session.Dispose();
                }

                // Timeouts raise both the timeout counter and the general close counter.
                RecordReportFederationSessionTimeout();
                RecordReportFederationSessionClose(wasActive);
                m_logger.WriteInfo("[ReportFederationSession] Action=Close Reason=IdleTimeout " +
                    $"SessionId={session.SessionId} Root={session.FederateRoot} " +
                    $"HourBucket={session.HourBucket} Pages={session.PageCount}");
            }

            return expired.Count;
        }

        /// <summary>
        /// Empties the whole dictionary in one locked step, then disposes and logs each session
        /// with the given reason outside the lock.
        /// </summary>
        private void CloseAllReportFederationSessions(string reason)
        {
            List<ReportFederationReadSession> sessions;
            lock (m_reportFederationSessionLock)
            {
                sessions = m_reportFederationSessions.Values.ToList();
                m_reportFederationSessions.Clear();
            }

            foreach (var session in sessions)
            {
                bool wasActive;
                lock (session.SyncRoot)
                {
                    wasActive = session.Connection != null;
                    session.Dispose();
                }

                RecordReportFederationSessionClose(wasActive);
                m_logger.WriteInfo("[ReportFederationSession] Action=Close Reason=" + reason + " " +
                    $"SessionId={session.SessionId} Root={session.FederateRoot} " +
                    $"HourBucket={session.HourBucket} Pages={session.PageCount}");
            }
        }

        /// <summary>
        /// Close an indexed-read session when a federate query is cancelled or abandoned.
        /// </summary>
        /// <param name="sessionId">Federate query ID.</param>
        public void AbortReportFederationSession(Guid sessionId)
        {
            // An empty ID is ignored, as in AbortSearchSession.
            if (sessionId == Guid.Empty)
            {
                return;
            }

            ReportFederationReadSession session = null;
            bool wasActive;
            lock (m_reportFederationSessionLock)
            {
                // Removal happens before disposal, so a concurrent ReadReportFederationBatch can
                // no longer look this session up once the lock is released.
                if (m_reportFederationSessions.TryGetValue(sessionId, out session))
                {
                    m_reportFederationSessions.Remove(sessionId);
                }
            }

            if (session == null)
            {
                return;
            }

            lock (session.SyncRoot)
            {
                // Captured before Dispose so the close metric knows whether the session held a
                // database connection.
                wasActive = session.Connection != null;
                session.Dispose();
            }

            // Aborts raise both the abort counter and the close counter.
            RecordReportFederationSessionAbort();
            RecordReportFederationSessionClose(wasActive);
            m_logger.WriteInfo("[ReportFederationSession] Action=Close Reason=Abort " +
                $"SessionId={session.SessionId} Root={session.FederateRoot} " +
                $"HourBucket={session.HourBucket} Pages={session.PageCount}");
        }

        /// <summary>
        /// Reads one page for a federation session, creating the session on its first request.
        /// Every outcome except cancellation comes back as a result object with a status flag
        /// rather than an exception.
        /// </summary>
        public ReportFederationReadResult ReadReportFederationBatch(ReportFederationReadRequest request, CancellationToken cancellationToken, Guid performanceQueryId = default)
        {
            if (request == null)
            {
                // These two rejections carry no session fields, since there is nothing to
                // identify.
                return RejectedReportFederationRead("Report federation read request was required.");
            }

            if (request.SessionId == Guid.Empty)
            {
                return RejectedReportFederationRead("Report federation session ID was required.");
            }

            // Idle sessions are reclaimed lazily on each read call, before the lookup. If a
            // session expires between pages, a new one is created under the same ID. That new
            // session fails creation unless the request's camera is again the first one in the
            // plan.
            CleanupExpiredReportFederationSessions(DateTime.UtcNow);

            ReportFederationReadSession session;
            lock (m_reportFederationSessionLock)
            {
                // Creation, including opening the SQLite file, runs while the dictionary lock is
                // held, so reads for other sessions wait during it.
                if (!m_reportFederationSessions.TryGetValue(request.SessionId, out session))
                {
                    try
                    {
                        session = CreateReportFederationReadSession(request, performanceQueryId);
                        // The session is registered only after creation succeeds, so a failed
                        // creation leaves nothing behind to clean up.
                        m_reportFederationSessions.Add(session.SessionId, session);
                        // The open counter is told whether an event database connection was
                        // actually made.
                        RecordReportFederationSessionOpen(session.Connection != null);
                        m_logger.WriteInfo($"[ReportFederationSession] Action=Create SessionId={session.SessionId} " +
                            $"Root={session.FederateRoot} HourBucket={session.HourBucket} " +
                            $"Camera={request.CameraGuid} EventDbPath={session.Connection?.DB?.FileName}");
                    }
                    catch (ReportFederationSessionRequestException ex)
                    {
                        // Request validation failed before any session existed, so the rejection
                        // echoes the identity fields from the request itself.
                        var rejected = RejectedReportFederationRead(ex.Message);
                        rejected.SessionId = request.SessionId;
                        rejected.FederateRoot = request.FederateRoot;
                        rejected.HourBucket = request.HourBucket;
                        return rejected;
                    }
                    catch (ReportFederationSessionConnectionException ex)
                    {
                        // The database could not be opened. This is reported as a connection
                        // failure, not a rejection.
                        RecordReportFederationSessionConnectionFailure();
                        var connectionFailure = ConnectionFailureReportFederationRead(ex.Message);
                        connectionFailure.SessionId = request.SessionId;
                        connectionFailure.FederateRoot = request.FederateRoot;
                        connectionFailure.HourBucket = request.HourBucket;
                        return connectionFailure;
                    }
                    catch (Exception ex)
                    {
                        // Any other creation error is also counted and reported as a connection
                        // failure, and the full exception is logged.
                        RecordReportFederationSessionConnectionFailure();
                        m_logger.WriteError($"[ReportFederationSession] Create failed. SessionId={request.SessionId} {ex}");
                        var connectionFailure = ConnectionFailureReportFederationRead(ex.Message);
                        connectionFailure.SessionId = request.SessionId;
                        connectionFailure.FederateRoot = request.FederateRoot;
                        connectionFailure.HourBucket = request.HourBucket;
                        return connectionFailure;
                    }
                }
                else
                {
                    // Counts a later page that reuses an existing session.
                    RecordReportFederationSessionReuse();
                }
            }

            // Does not wait. A second concurrent read on the same session gets an immediate busy
            // result, and the session stays registered for the read that holds the lock.
            if (!Monitor.TryEnter(session.SyncRoot))
            {
                var busy = ConcurrentReportFederationRead();
                busy.SessionId = session.SessionId;
                busy.FederateRoot = session.FederateRoot;
                busy.HourBucket = session.HourBucket;
                return busy;
            }

            try
            {
                // An abort or timeout may have disposed the session between the dictionary lookup
                // and acquiring SyncRoot. It is reported as rejected and fully complete so the
                // caller stops paging.
                if (session.IsDisposed)
                {
                    return new ReportFederationReadResult
                    {
                        SessionId = session.SessionId,
                        FederateRoot = session.FederateRoot,
                        HourBucket = session.HourBucket,
                        IsRejected = true,
                        IsCameraComplete = true,
                        IsSessionComplete = true,
                        CompletionReason = "InvalidRequest",
                        ErrorMessage = "Report federation session is no longer active."
                    };
                }

                // A mismatched request is rejected but the session is not removed, so a later
                // correct request can still continue it.
                if (!IsCompatibleReportFederationRead(session, request, out string incompatibleReason))
                {
                    return new ReportFederationReadResult
                    {
                        SessionId = session.SessionId,
                        FederateRoot = session.FederateRoot,
                        HourBucket = session.HourBucket,
                        IsRejected = true,
                        IsCameraComplete = true,
                        IsSessionComplete = true,
                        CompletionReason = "InvalidRequest",
                        ErrorMessage = incompatibleReason
                    };
                }

                // Refreshed before the read, so the idle timer counts from the start of this page.
                session.LastAccessUtc = DateTime.UtcNow;
                try
                {
                    var result = ReadReportFederationBatchFromSession(session, request, cancellationToken, performanceQueryId);
                    // Counts every page that returns a result, including results that report a
                    // failure flag.
                    session.PageCount++;
                    // Complete, failed or rejected results end the session. Only results still in
                    // progress keep it registered for the next page.
                    if (result.IsSessionComplete || result.IsConnectionFailure || result.IsReadFailure || result.IsRejected)
                    {
                        RemoveReportFederationReadSession(session, result.CompletionReason);
                    }

                    m_logger.WriteInfo($"[ReportFederationSession] Action=Read SessionId={session.SessionId} " +
                        $"Root={session.FederateRoot} HourBucket={session.HourBucket} " +
                        $"Page={session.PageCount} Rows={result.Rows.Count} " +
                        $"CursorSegment={result.CursorSegmentNumber} CursorRowId={result.CursorRowId} " +
                        $"CameraComplete={result.IsCameraComplete} SessionComplete={result.IsSessionComplete} " +
                        $"HasMore={result.HasMoreRows} Reason={result.CompletionReason}");
                    return result;
                }
                catch (OperationCanceledException)
                {
                    // Cancellation tears the session down with reason "Canceled" and rethrows, so
                    // the caller sees the exception rather than a result.
                    RemoveReportFederationReadSession(session, "Canceled");
                    throw;
                }
                catch (ReportFederationSessionConnectionException ex)
                {
                    RecordReportFederationSessionConnectionFailure();
                    m_logger.WriteError($"[ReportFederationSession] Connection failed. SessionId={session.SessionId} " +
                        $"Root={session.FederateRoot} HourBucket={session.HourBucket} {ex}");
                    // Connection errors during a read become a connection-failure result carrying
                    // the session's identity, and end the session.
                    var connectionFailure = ConnectionFailureReportFederationRead(ex.Message);
                    connectionFailure.SessionId = session.SessionId;
                    connectionFailure.FederateRoot = session.FederateRoot;
                    connectionFailure.HourBucket = session.HourBucket;
                    RemoveReportFederationReadSession(session, connectionFailure.CompletionReason);
                    return connectionFailure;
                }
                catch (Exception ex)
                {
                    // Any other read error becomes a read-failure result and also ends the
                    // session.
                    RecordReportFederationSessionReadFailure();
                    m_logger.WriteError($"[ReportFederationSession] Read failed. SessionId={session.SessionId} " +
                        $"Root={session.FederateRoot} HourBucket={session.HourBucket} {ex}");
                    var readFailure = ReadFailureReportFederationRead(ex.Message);
                    readFailure.SessionId = session.SessionId;
                    readFailure.FederateRoot = session.FederateRoot;
                    readFailure.HourBucket = session.HourBucket;
                    RemoveReportFederationReadSession(session, readFailure.CompletionReason);
                    return readFailure;
                }
            }
            finally
            {
                // Releases the monitor on every path that got past TryEnter, including the
                // rethrown cancellation.
                Monitor.Exit(session.SyncRoot);
            }
        }

        /// <summary>
        /// Validates the request and builds a session for one federate root, one hour bucket and at
        /// most one event database. It throws the request exception for invalid input and the
        /// connection exception when the database cannot be opened.
        /// </summary>
        private ReportFederationReadSession CreateReportFederationReadSession(ReportFederationReadRequest request, Guid performanceQueryId)
        {
            // Copies the plan so later changes to the caller's list cannot alter the session's
            // fixed plan.
            var cameraPlan = (request.CameraPlan ?? new List<Guid>()).ToList();
            if (request.FederateRoot == Guid.Empty)
            {
                throw new ReportFederationSessionRequestException("A Report federation session requires a federate root.");
            }

            // The plan must be non-empty, hold no empty Guids and contain no repeats. For example,
            // [A, B, A] fails because 2 distinct values differ from a count of 3.
            if (cameraPlan.Count == 0 || cameraPlan.Any(camera => camera == Guid.Empty) || cameraPlan.Distinct().Count() != cameraPlan.Count)
            {
                throw new ReportFederationSessionRequestException("A Report federation session requires a non-empty ordered camera plan without duplicates.");
            }

            // A new session must begin at the first camera of the plan.
            if (request.CameraGuid != cameraPlan[0])
            {
                throw new ReportFederationSessionRequestException("The current camera did not match the immutable Report federation plan.");
            }

            if (request.Filter == null)
            {
                throw new ReportFederationSessionRequestException("Report federation filter was required.");
            }

            // The end must not precede the start, and both ends must produce the same hourly
            // label.
            if (request.EndDateTime < request.StartDateTime ||
                !string.Equals(GetHourlyBucketLabel(request.StartDateTime), GetHourlyBucketLabel(request.EndDateTime), StringComparison.OrdinalIgnoreCase))
            {
                throw new ReportFederationSessionRequestException("A Report federation session must remain inside one hour bucket.");
            }

            // The label the caller supplied must equal the one computed from the start time,
            // compared case-insensitively.
            if (!string.Equals(GetHourlyBucketLabel(request.StartDateTime), request.HourBucket, StringComparison.OrdinalIgnoreCase))
            {
                throw new ReportFederationSessionRequestException("The requested Report federation hour bucket did not match the time range.");
            }

            // The bucket resolver must also agree that the range covers exactly one bucket.
            var eventBuckets = GetReportReadHourBuckets(request.StartDateTime, request.EndDateTime);
            if (eventBuckets.Count != 1)
            {
                throw new ReportFederationSessionRequestException("The Report federation read plan did not resolve to exactly one hour bucket.");
            }

            var bucket = eventBuckets[0];
            // Targets that share an event database path (case-insensitive) are merged, with their
            // table names concatenated. For example, one path listed with [t1] and again with [t2]
            // becomes one target with [t1, t2].
            var session = new ReportFederationReadSession
            {
                SessionId = request.SessionId,
                FederateRoot = request.FederateRoot,
                HourBucket = request.HourBucket,
                StartDateTime = request.StartDateTime,
                EndDateTime = request.EndDateTime,
                CameraPlan = cameraPlan,
                FilterFingerprint = request.FilterFingerprint ?? string.Empty,
                EventReadTargets = bucket.EventReadTargets
                    .GroupBy(target => target.EventDbPath, StringComparer.OrdinalIgnoreCase)
                    .Select(group => new ReadEventTarget(group.Key, group.SelectMany(target => target.EventTableNames)))
                    .ToList(),
                EventTypeTables = GetGeneralReportEventTypeTables(request.Filter),
                LastAccessUtc = DateTime.UtcNow
            };

            // Collects the distinct physical database paths again, case-insensitively, to enforce
            // the single-database rule.
            string[] eventDbPaths = session.EventReadTargets
                .Select(target => target.EventDbPath)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            // A session holds at most one connection, so more than one database path is rejected.
            if (eventDbPaths.Length > 1)
            {
                throw new ReportFederationSessionRequestException("A Report federation session resolved more than one physical event database target.");
            }

            // With no path, or a file that does not exist, the session is returned without a
            // Connection. It is recorded as opened but inactive.
            if (eventDbPaths.Length == 0 || !File.Exists(eventDbPaths[0]))
            {
                return session;
            }

            var connection = new SQLiteDbManager();
            bool created;
            // A negative return from Open means failure. The manager is closed before throwing, so
            // no handle leaks.
            if (connection.Open(eventDbPaths[0], true, out created, true) < 0)
            {
                connection.Close();
                throw new ReportFederationSessionConnectionException($"Failed to open event database '{eventDbPaths[0]}'.");
            }

            try
            {
                var target = session.EventReadTargets[0];
                // When no table names were planned, they are read from the opened database.
                if (target.EventTableNames.Count == 0)
                {
                    target.EventTableNames.AddRange(GetEventTableNamesForRead(connection, ConsolidatedEventTableName));
                }

                // Connection is attached only after table discovery succeeds. On any error the
                // catch closes it and rethrows to the caller.
                session.Connection = connection;
                return session;
            }
            catch
            {
                connection.Close();
                throw;
            }
        }

        /// <summary>
        /// Checks that a follow-up request still describes the session's fixed plan. On a mismatch
        /// it returns false with a reason.
        /// </summary>
        private static bool IsCompatibleReportFederationRead(ReportFederationReadSession session, ReportFederationReadRequest request, out string reason)
        {
            reason = null;
            var requestedPlan = (request.CameraPlan ?? new List<Guid>()).ToList();
            // The root and bucket must match (bucket compared case-insensitively), and the start
            // and end must match exactly.
            if (session.FederateRoot != request.FederateRoot ||
                !string.Equals(session.HourBucket, request.HourBucket, StringComparison.OrdinalIgnoreCase) ||
                session.StartDateTime != request.StartDateTime ||
                session.EndDateTime != request.EndDateTime)
            {
                reason = "Report federation session root, hour bucket, or time range changed.";
                return false;
            }

            // The plan must match in order, element by element. A reordered but otherwise equal
            // plan is incompatible.
            if (!session.CameraPlan.SequenceEqual(requestedPlan))
            {
                reason = "Report federation session camera plan changed.";
                return false;
            }

            // The request must name the camera at CurrentCameraIndex, and an index past the end
            // means the plan is exhausted. For example, with plan [A, B] and index 1, a request
            // for A is rejected.
            if (session.CurrentCameraIndex >= session.CameraPlan.Count ||
                request.CameraGuid != session.CameraPlan[session.CurrentCameraIndex])
            {
                reason = "Report federation session camera order advanced unexpectedly.";
                return false;
            }

            // Compared ordinally, and a null fingerprint is treated as empty on both sides.
            if (!string.Equals(session.FilterFingerprint, request.FilterFingerprint ?? string.Empty, StringComparison.Ordinal))
            {
                reason = "Report federation session filter changed.";
                return false;
            }

            return true;
        }
    }
}
