/*
 * Keeps SQLite databases under a root path set by SetDBPath, and works out hourly database, vector
 * database and snapshot paths from camera events and times. Routing-sidecar access runs through
 * two cached connection slots, "latest" and "temp", guarded by m_routingSidecarConnectionLock;
 * writes go one at a time through a single background thread fed by a blocking queue, while each
 * caller waits for its own item. Search and report-federation read sessions sit in Guid-keyed
 * dictionaries that two timers sweep once a minute. SetDBPath, ResetRoutingSidecarConnections and
 * Dispose all stop the write lane before closing sidecar handles, so queued writes finish first.
 * Static counters, each gated by its own enable flag, record diagnostic events.
 */
using ObmeLia.Persistence.Contracts;
using ObmeLia.Persistence.Migration;
using ObmeLia.Persistence.Models;
using PriviTec.Log;
using System.Data.SQLite;
using System.Data;
using System.IO.Compression;
using NLog;

using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.IO;
using System.Threading;

namespace ObmeLia.Persistence.Modules
{
    public partial class DbManager : IDbManager, IDisposable
    {
        /// <summary>
        /// Static, so one policy delegate serves every DbManager instance; a null value means no
        /// policy is installed.
        /// </summary>
        private static Func<bool> m_faceReIDWriteBlockedProvider;

        public static void SetFaceReIDWriteBlockedProvider(Func<bool> provider)
        {
            // Exchange publishes the delegate atomically, so other threads see either the old
            // provider or the new one; passing null turns blocking off again.
            System.Threading.Interlocked.Exchange(ref m_faceReIDWriteBlockedProvider, provider);
        }

        private static bool IsFaceReIDWriteBlocked()
        {
            // CompareExchange with null as both value and comparand is an atomic read that never
            // changes the field.
            var provider = System.Threading.Interlocked.CompareExchange(ref m_faceReIDWriteBlockedProvider, null, null);
            if (provider == null)
            {
                // With no provider installed, Face ReID writes are allowed.
                return false;
            }

            try
            {
                return provider();
            }
            catch (Exception exception)
            {
                // A provider that throws fails closed: the error is logged and the call reports
                // blocked rather than allowed.
                m_logger.WriteError($"Face ReID policy could not be evaluated; blocking Face ReID. {exception}");
                return true;
            }
        }

        /// <summary>
        /// Reads are blocked under exactly the same rule as writes, so any change to
        /// IsFaceReIDWriteBlocked changes read behaviour too.
        /// </summary>
        public static bool IsFaceReIDReadBlocked()
        {
            return IsFaceReIDWriteBlocked();
        }

        /// <summary>
        /// Closed at the end of Dispose, after every sidecar handle has been released.
        /// </summary>
        private SQLiteDbManager m_SQLiteDbManagerGlobal;
        private readonly object m_routingSidecarConnectionLock = new object();
        private readonly object m_routingSidecarWriteLaneLock = new object();
        private readonly object m_searchSessionLock = new object();
        private readonly Dictionary<Guid, SearchReadSession> m_searchSessions = new Dictionary<Guid, SearchReadSession>();
        private readonly object m_reportFederationSessionLock = new object();
        private readonly Dictionary<Guid, ReportFederationReadSession> m_reportFederationSessions = new Dictionary<Guid, ReportFederationReadSession>();
        /// <summary>
        /// "Latest" slot: this connection stays open across calls until a different path is
        /// requested or the slot is closed; the shown code touches it only while holding
        /// m_routingSidecarConnectionLock.
        /// </summary>
        private SQLiteConnection m_latestRoutingSidecarConnection;
        private string m_latestRoutingSidecarPath;
        /// <summary>
        /// "Temp" slot: opened for a single call, then closed again in the finally block of
        /// UseOwnedRoutingSidecarConnection.
        /// </summary>
        private SQLiteConnection m_tempRoutingSidecarConnection;
        private string m_tempRoutingSidecarPath;
        private readonly Timer m_searchSessionCleanupTimer;
        private readonly Timer m_reportFederationSessionCleanupTimer;
        /// <summary>
        /// The queue and its consumer thread are created, swapped out and nulled together while
        /// m_routingSidecarWriteLaneLock is held.
        /// </summary>
        private BlockingCollection<RoutingSidecarWriteWorkItem> m_routingSidecarWriteQueue;
        private Thread m_routingSidecarWriteThread;
        /// <summary>
        /// Pre-incremented under the lane lock, so the first queued write gets sequence 1 and
        /// numbers follow queue order; they appear only in log lines.
        /// </summary>
        private long m_nextRoutingSidecarWriteSequence;
        private DBLocationManagerBase m_dbLocationManager;
        private DatabaseVersionBase m_dbVersionBase;
        /// <summary>
        /// Empty until SetDBPath runs; every path helper below combines onto this root.
        /// </summary>
        private string _path = "";
        private readonly FaceObjectCache m_faceObjectCache = new FaceObjectCache(TimeSpan.FromMinutes(FaceObjectCacheExpiryMinutes));
        private const int ExtentSecondsForMatching = 300;
        private const int FaceObjectCacheExpiryMinutes = 10;
        /// <summary>
        /// 500 × 1024 × 1024 = 524,288,000 bytes, computed as a long.
        /// </summary>
        private const long MaxVectorDbFootprintBytes = 500L * 1024 * 1024;
        private const string ConsolidatedEventTableName = "ConsolidatedEvent";
        private const string AttachedVectorSchemaName = "vector_db";
        private const int FaceProjectionGuidBatchSize = 100;
        /// <summary>
        /// The diagnostic flags and counters are static and shared by all instances; the Clear
        /// methods reset data but leave each flag as it is.
        /// </summary>
        private static bool VectorAttachDiagnosticEnabled;
        private static bool VectorSidecarLookupDiagnosticEnabled;
        private static int VectorSidecarLookupCount;
        private static bool EventDbOpenDiagnosticEnabled;
        private static int EventDbOpenCount;
        private static bool SearchSessionDiagnosticEnabled;
        private static int SearchSessionOpenCount;
        private static int SearchSessionReuseCount;
        private static int SearchSessionCloseCount;
        private static bool ReportFederationSessionDiagnosticEnabled;
        private static int ReportFederationSessionOpenCount;
        private static int ReportFederationSessionReuseCount;
        private static int ReportFederationSessionCloseCount;
        private static int ReportFederationSessionAbortCount;
        private static int ReportFederationSessionTimeoutCount;
        private static int ReportFederationSessionConnectionFailureCount;
        private static int ReportFederationSessionReadFailureCount;
        private static int ActiveReportFederationConnectionCount;
        private static bool ReportReadDiagnosticEnabled;
        private static int ReportReadOpenCount;
        private static int ReportReadCloseCount;
        private static int ActiveReportReadConnectionCount;
        private static int ReportReadFallbackDiscoveryOpenCount;

        /// <summary>
        /// Enabling this diagnostic keeps any paths already collected; only
        /// ClearVectorAttachDiagnostic empties the list.
        /// </summary>
        internal static void EnableVectorAttachDiagnostic() { lock (VectorAttachDiagnosticLock) { VectorAttachDiagnosticEnabled = true; } }
        internal static void ClearVectorAttachDiagnostic() { lock (VectorAttachDiagnosticLock) { VectorAttachPaths.Clear(); } }
        /// <summary>
        /// Returns a copy, so callers can iterate it without holding the lock while recording goes
        /// on.
        /// </summary>
        internal static IReadOnlyList<string> GetVectorAttachPaths() { lock (VectorAttachDiagnosticLock) { return VectorAttachPaths.ToList(); } }
        /// <summary>
        /// Null or empty paths are dropped before the lock is taken, and nothing is recorded until
        /// the diagnostic is enabled.
        /// </summary>
        private static void RecordVectorAttachPath(string vectorDbPath) { if (string.IsNullOrEmpty(vectorDbPath)) return; lock (VectorAttachDiagnosticLock) { if (!VectorAttachDiagnosticEnabled) return; VectorAttachPaths.Add(vectorDbPath); } }

        internal static void EnableVectorSidecarLookupDiagnostic() { lock (VectorSidecarLookupDiagnosticLock) { VectorSidecarLookupDiagnosticEnabled = true; } }
        internal static void ClearVectorSidecarLookupDiagnostic() { lock (VectorSidecarLookupDiagnosticLock) { VectorSidecarLookupCount = 0; } }
        internal static int GetVectorSidecarLookupCount() { lock (VectorSidecarLookupDiagnosticLock) { return VectorSidecarLookupCount; } }
        private static void RecordVectorSidecarLookup() { lock (VectorSidecarLookupDiagnosticLock) { if (!VectorSidecarLookupDiagnosticEnabled) return; VectorSidecarLookupCount++; } }

        internal static void EnableEventDbOpenDiagnostic() { lock (EventDbOpenDiagnosticLock) { EventDbOpenDiagnosticEnabled = true; } }
        internal static void ClearEventDbOpenDiagnostic() { lock (EventDbOpenDiagnosticLock) { EventDbOpenCount = 0; } }
        internal static int GetEventDbOpenCount() { lock (EventDbOpenDiagnosticLock) { return EventDbOpenCount; } }
        /// <summary>
        /// Unlike the vector diagnostics, enabling the report-read diagnostic also zeroes all four
        /// of its counters.
        /// </summary>
        internal static void EnableReportReadDiagnostic() { lock (ReportReadDiagnosticLock) { ReportReadDiagnosticEnabled = true; ReportReadOpenCount = 0; ReportReadCloseCount = 0; ActiveReportReadConnectionCount = 0; ReportReadFallbackDiscoveryOpenCount = 0; } }
        internal static void ClearReportReadDiagnostic() { lock (ReportReadDiagnosticLock) { ReportReadOpenCount = 0; ReportReadCloseCount = 0; ActiveReportReadConnectionCount = 0; ReportReadFallbackDiscoveryOpenCount = 0; } }
        internal static int GetReportReadOpenCount() { lock (ReportReadDiagnosticLock) { return ReportReadOpenCount; } }
        internal static int GetReportReadCloseCount() { lock (ReportReadDiagnosticLock) { return ReportReadCloseCount; } }
        internal static int GetActiveReportReadConnectionCount() { lock (ReportReadDiagnosticLock) { return ActiveReportReadConnectionCount; } }
        internal static int GetReportReadFallbackDiscoveryOpenCount() { lock (ReportReadDiagnosticLock) { return ReportReadFallbackDiscoveryOpenCount; } }
        private static void RecordReportReadFallbackDiscoveryOpen() { lock (ReportReadDiagnosticLock) { if (ReportReadDiagnosticEnabled) ReportReadFallbackDiscoveryOpenCount++; } }
        private static void RecordReportReadOpen() { lock (ReportReadDiagnosticLock) { if (!ReportReadDiagnosticEnabled) return; ReportReadOpenCount++; ActiveReportReadConnectionCount++; } }
        /// <summary>
        /// Math.Max keeps the active count from going negative when a close has no matching
        /// recorded open, for example a connection opened before the diagnostic was enabled: 0
        /// stays 0.
        /// </summary>
        private static void RecordReportReadClose() { lock (ReportReadDiagnosticLock) { if (!ReportReadDiagnosticEnabled) return; ReportReadCloseCount++; ActiveReportReadConnectionCount = Math.Max(0, ActiveReportReadConnectionCount - 1); } }
        internal static void EnableSearchSessionDiagnostic() { lock (SearchSessionDiagnosticLock) { SearchSessionDiagnosticEnabled = true; SearchSessionOpenCount = 0; SearchSessionReuseCount = 0; SearchSessionCloseCount = 0; } }
        internal static void ClearSearchSessionDiagnostic() { lock (SearchSessionDiagnosticLock) { SearchSessionOpenCount = 0; SearchSessionReuseCount = 0; SearchSessionCloseCount = 0; } }
        internal static int GetSearchSessionOpenCount() { lock (SearchSessionDiagnosticLock) { return SearchSessionOpenCount; } }
        internal static int GetSearchSessionReuseCount() { lock (SearchSessionDiagnosticLock) { return SearchSessionReuseCount; } }
        internal static int GetSearchSessionCloseCount() { lock (SearchSessionDiagnosticLock) { return SearchSessionCloseCount; } }
        /// <summary>
        /// Enabling resets all eight federation counters, so counts start from the moment of
        /// enabling.
        /// </summary>
        internal static void EnableReportFederationSessionDiagnostic()
        {
            lock (ReportFederationSessionDiagnosticLock)
            {
                ReportFederationSessionDiagnosticEnabled = true;
                ReportFederationSessionOpenCount = 0;
                ReportFederationSessionReuseCount = 0;
                ReportFederationSessionCloseCount = 0;
                ReportFederationSessionAbortCount = 0;
                ReportFederationSessionTimeoutCount = 0;
                ReportFederationSessionConnectionFailureCount = 0;
                ReportFederationSessionReadFailureCount = 0;
                ActiveReportFederationConnectionCount = 0;
            }
        }
        internal static void ClearReportFederationSessionDiagnostic()
        {
            lock (ReportFederationSessionDiagnosticLock)
            {
                ReportFederationSessionOpenCount = 0;
                ReportFederationSessionReuseCount = 0;
                ReportFederationSessionCloseCount = 0;
                ReportFederationSessionAbortCount = 0;
                ReportFederationSessionTimeoutCount = 0;
                ReportFederationSessionConnectionFailureCount = 0;
                ReportFederationSessionReadFailureCount = 0;
                ActiveReportFederationConnectionCount = 0;
            }
        }
        internal static int GetReportFederationSessionOpenCount() { lock (ReportFederationSessionDiagnosticLock) { return ReportFederationSessionOpenCount; } }
        internal static int GetReportFederationSessionReuseCount() { lock (ReportFederationSessionDiagnosticLock) { return ReportFederationSessionReuseCount; } }
        internal static int GetReportFederationSessionCloseCount() { lock (ReportFederationSessionDiagnosticLock) { return ReportFederationSessionCloseCount; } }
        internal static int GetReportFederationSessionAbortCount() { lock (ReportFederationSessionDiagnosticLock) { return ReportFederationSessionAbortCount; } }
        internal static int GetReportFederationSessionTimeoutCount() { lock (ReportFederationSessionDiagnosticLock) { return ReportFederationSessionTimeoutCount; } }
        internal static int GetReportFederationSessionConnectionFailureCount() { lock (ReportFederationSessionDiagnosticLock) { return ReportFederationSessionConnectionFailureCount; } }
        internal static int GetReportFederationSessionReadFailureCount() { lock (ReportFederationSessionDiagnosticLock) { return ReportFederationSessionReadFailureCount; } }
        internal static int GetActiveReportFederationConnectionCount() { lock (ReportFederationSessionDiagnosticLock) { return ActiveReportFederationConnectionCount; } }
        /// <summary>
        /// Only sessions that actually hold a connection raise the active-connection count; the
        /// open count rises either way.
        /// </summary>
        private static void RecordReportFederationSessionOpen(bool hasConnection)
        {
            lock (ReportFederationSessionDiagnosticLock)
            {
                if (!ReportFederationSessionDiagnosticEnabled) return;
                ReportFederationSessionOpenCount++;
                if (hasConnection) ActiveReportFederationConnectionCount++;
            }
        }
        private static void RecordReportFederationSessionReuse()
        {
            lock (ReportFederationSessionDiagnosticLock)
            {
                if (ReportFederationSessionDiagnosticEnabled) ReportFederationSessionReuseCount++;
            }
        }
        /// <summary>
        /// Mirrors RecordReportFederationSessionOpen: the active count drops only for sessions that
        /// held a connection, and it is clamped at zero.
        /// </summary>
        private static void RecordReportFederationSessionClose(bool hadConnection)
        {
            lock (ReportFederationSessionDiagnosticLock)
            {
                if (!ReportFederationSessionDiagnosticEnabled) return;
                ReportFederationSessionCloseCount++;
                if (hadConnection) ActiveReportFederationConnectionCount = Math.Max(0, ActiveReportFederationConnectionCount - 1);
            }
        }
        private static void RecordReportFederationSessionAbort()
        {
            lock (ReportFederationSessionDiagnosticLock) { if (ReportFederationSessionDiagnosticEnabled) ReportFederationSessionAbortCount++; }
        }
        private static void RecordReportFederationSessionTimeout()
        {
            lock (ReportFederationSessionDiagnosticLock) { if (ReportFederationSessionDiagnosticEnabled) ReportFederationSessionTimeoutCount++; }
        }
        private static void RecordReportFederationSessionConnectionFailure()
        {
            lock (ReportFederationSessionDiagnosticLock) { if (ReportFederationSessionDiagnosticEnabled) ReportFederationSessionConnectionFailureCount++; }
        }
        private static void RecordReportFederationSessionReadFailure()
        {
            lock (ReportFederationSessionDiagnosticLock) { if (ReportFederationSessionDiagnosticEnabled) ReportFederationSessionReadFailureCount++; }
        }
        private static void RecordSearchSessionOpen() { lock (SearchSessionDiagnosticLock) { if (SearchSessionDiagnosticEnabled) SearchSessionOpenCount++; } }
        private static void RecordSearchSessionReuse() { lock (SearchSessionDiagnosticLock) { if (SearchSessionDiagnosticEnabled) SearchSessionReuseCount++; } }
        private static void RecordSearchSessionClose() { lock (SearchSessionDiagnosticLock) { if (SearchSessionDiagnosticEnabled) SearchSessionCloseCount++; } }
        private static void RecordEventDbOpen() { lock (EventDbOpenDiagnosticLock) { if (!EventDbOpenDiagnosticEnabled) return; EventDbOpenCount++; } }
        /// <summary>
        /// These toggles write a static flag shared by all instances without taking any lock.
        /// </summary>
        internal static void DisableVectorSidecarTimeSkip() { VectorSidecarTimeSkipEnabled = false; }
        internal static void EnableVectorSidecarTimeSkip() { VectorSidecarTimeSkipEnabled = true; }

        /// <summary>
        /// Both cleanup timers first fire one minute after construction and then once a minute on
        /// thread-pool threads, so they can run alongside caller threads.
        /// </summary>
        public DbManager(DBLocationManagerBase dbLocationManager, DatabaseVersionBase dbVersionBase)
        {
            m_dbLocationManager = dbLocationManager;
            m_dbVersionBase = dbVersionBase;
            m_SQLiteDbManagerGlobal = new SQLiteDbManager();
            // The sweep is given the current UTC time, so session expiry is judged in UTC.
            m_searchSessionCleanupTimer = new Timer(_ => CleanupExpiredSearchSessions(DateTime.UtcNow), null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
            m_reportFederationSessionCleanupTimer = new Timer(_ => CleanupExpiredReportFederationSessions(DateTime.UtcNow), null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
            AutoMapperHelper.InitializeMapDbModels();
        }

        /// <summary>
        /// Teardown order matters: sessions are closed first, then the write lane is drained and
        /// joined, and only then are sidecar slots checkpointed and closed, so no queued write runs
        /// against a handle that is being closed. A later sidecar write starts a fresh lane on
        /// demand.
        /// </summary>
        public void SetDBPath(string path)
        {
            CloseAllSearchSessions("database path changed");
            CloseAllReportFederationSessions("database path changed");
            StopRoutingSidecarWriteLane();
            lock (m_routingSidecarConnectionLock)
            {
                CloseOwnedRoutingSidecarConnection();
            }
            // The root is replaced only after the old handles are released; directory creation
            // failures are logged, not thrown.
            _path = path;
            CreateDirectory();
        }

        public void ResetRoutingSidecarConnections(string reason)
        {
            // These fields are read here without the connection lock, so the log line is
            // informational only; the close below runs whether or not it was logged.
            if (m_latestRoutingSidecarConnection != null || m_tempRoutingSidecarConnection != null)
            {
                m_logger.Info("Routing-sidecar lane closing SQLite handle. reason=" + reason +
                              ", activeSidecarDb=" + Path.GetFileName(m_latestRoutingSidecarPath));
            }

            StopRoutingSidecarWriteLane();
            lock (m_routingSidecarConnectionLock)
            {
                CloseOwnedRoutingSidecarConnection();
            }
        }

        /// <summary>
        /// Disposing the timers stops further cleanup ticks before sessions are closed; the rest
        /// follows the same order as SetDBPath and ends by closing the global SQLite manager.
        /// </summary>
        public void Dispose()
        {
            m_searchSessionCleanupTimer?.Dispose();
            m_reportFederationSessionCleanupTimer?.Dispose();
            CloseAllSearchSessions("database manager disposed");
            CloseAllReportFederationSessions("database manager disposed");
            StopRoutingSidecarWriteLane();
            lock (m_routingSidecarConnectionLock)
            {
                CloseOwnedRoutingSidecarConnection();
            }
            m_SQLiteDbManagerGlobal?.Close();
        }

        /// <summary>
        /// Runs an action on a sidecar connection while holding the connection lock, so calls
        /// through this helper never share a slot at the same time. Temp requests for the file
        /// already open in the latest slot reuse that connection and leave it open; other temp
        /// requests open the temp slot and always close it afterwards; non-temp requests reuse or
        /// replace the latest slot.
        /// </summary>
        private T UseOwnedRoutingSidecarConnection<T>(string sidecarPath, bool useTempSlot, Func<SQLiteConnection, T> action)
        {
            if (action == null)
            {
                throw new ArgumentNullException(nameof(action));
            }

            lock (m_routingSidecarConnectionLock)
            {
                // Comparison ignores case, so latest = "A.db" and a temp request for "a.db" share
                // the latest handle instead of opening a second connection to the same file.
                if (useTempSlot && string.Equals(m_latestRoutingSidecarPath, sidecarPath, StringComparison.OrdinalIgnoreCase))
                {
                    return action(GetOrOpenOwnedRoutingSidecarConnection(sidecarPath, useTempSlot: false));
                }

                if (useTempSlot)
                {
                    try
                    {
                        return action(GetOrOpenOwnedRoutingSidecarConnection(sidecarPath, useTempSlot: true));
                    }
                    finally
                    {
                        // Runs even if the action throws, so the temp handle never outlives the
                        // call; closing also checkpoints its WAL.
                        CloseRoutingSidecarSlot(ref m_tempRoutingSidecarConnection, ref m_tempRoutingSidecarPath);
                    }
                }

                return action(GetOrOpenOwnedRoutingSidecarConnection(sidecarPath, useTempSlot: false));
            }
        }

        /// <summary>
        /// Wraps the Action as a Func returning true so that both overloads share one locking path.
        /// </summary>
        private void UseOwnedRoutingSidecarConnection(string sidecarPath, bool useTempSlot, Action<SQLiteConnection> action)
        {
            if (action == null)
            {
                throw new ArgumentNullException(nameof(action));
            }

            UseOwnedRoutingSidecarConnection(sidecarPath, useTempSlot, connection =>
            {
                action(connection);
                return true;
            });
        }

        /// <summary>
        /// Enqueues under the lane lock, so sequence numbers match queue order, then waits outside
        /// the lock so other callers can enqueue while this one is blocked until the lane thread
        /// has run its item.
        /// </summary>
        private void ExecuteRoutingSidecarWrite(string source, Action writeAction)
        {
            if (writeAction == null)
            {
                throw new ArgumentNullException(nameof(writeAction));
            }

            RoutingSidecarWriteWorkItem workItem;
            lock (m_routingSidecarWriteLaneLock)
            {
                EnsureRoutingSidecarWriteLane();
                long sequence = ++m_nextRoutingSidecarWriteSequence;
                workItem = new RoutingSidecarWriteWorkItem(sequence, source, writeAction);
                m_routingSidecarWriteQueue.Add(workItem);
            }

            workItem.WaitForCompletion();
        }

        /// <summary>
        /// Called while the lane lock is held; it rebuilds the lane when
        /// StopRoutingSidecarWriteLane has cleared it or when the consumer thread is no longer
        /// alive.
        /// </summary>
        private void EnsureRoutingSidecarWriteLane()
        {
            if (m_routingSidecarWriteQueue != null &&
                m_routingSidecarWriteThread != null &&
                m_routingSidecarWriteThread.IsAlive)
            {
                return;
            }

            // The thread captures this particular queue instance, so if the fields are later
            // replaced, an older thread keeps draining only its own queue.
            var queue = new BlockingCollection<RoutingSidecarWriteWorkItem>(new ConcurrentQueue<RoutingSidecarWriteWorkItem>());
            m_routingSidecarWriteQueue = queue;
            // A background thread does not keep the process alive on shutdown.
            m_routingSidecarWriteThread = new Thread(() => RunRoutingSidecarWriteLane(queue))
            {
                Name = "DbManager Routing Sidecar Write Lane",
                IsBackground = true
            };
            m_routingSidecarWriteThread.Start();
        }

        /// <summary>
        /// The fields are detached under the lock, but CompleteAdding and Join run outside it, so
        /// new writers are not blocked during the drain; they simply create a new lane.
        /// CompleteAdding lets the thread finish the items already queued and then leave its loop.
        /// </summary>
        private void StopRoutingSidecarWriteLane()
        {
            BlockingCollection<RoutingSidecarWriteWorkItem> queue;
            Thread thread;
            lock (m_routingSidecarWriteLaneLock)
            {
                queue = m_routingSidecarWriteQueue;
                thread = m_routingSidecarWriteThread;
                m_routingSidecarWriteQueue = null;
                m_routingSidecarWriteThread = null;
            }

            queue?.CompleteAdding();
            // A join is skipped when this is called from the lane thread itself, because a thread
            // cannot wait for its own exit.
            if (thread != null && thread != Thread.CurrentThread)
            {
                thread.Join();
            }
        }

        private void RunRoutingSidecarWriteLane(BlockingCollection<RoutingSidecarWriteWorkItem> queue)
        {
            if (queue == null)
            {
                return;
            }

            // Blocks until an item arrives; the loop ends only once adding is complete and the
            // queue is empty.
            foreach (var workItem in queue.GetConsumingEnumerable())
            {
                m_logger.Info($"Routing-write lane started commit update. sequence={workItem.Sequence}, source={workItem.Source}");
                workItem.Execute();
                if (workItem.Failure == null)
                {
                    m_logger.Info($"Routing-write lane completed commit update. sequence={workItem.Sequence}, source={workItem.Source}");
                }
                else
                {
                    // After a failed write, both sidecar slots are checkpointed and closed under
                    // the connection lock, so the next access opens fresh handles.
                    lock (m_routingSidecarConnectionLock)
                    {
                        CloseOwnedRoutingSidecarConnection();
                    }
                    m_logger.Error($"Routing-write lane failed commit update. sequence={workItem.Sequence}, source={workItem.Source}. {workItem.Failure}");
                }
            }
        }

        /// <summary>
        /// Picks the slot's fields by ref, so GetOrOpenRoutingSidecarSlot can replace the cached
        /// connection and path in place.
        /// </summary>
        private SQLiteConnection GetOrOpenOwnedRoutingSidecarConnection(string sidecarPath, bool useTempSlot)
        {
            if (useTempSlot)
            {
                return GetOrOpenRoutingSidecarSlot(sidecarPath, ref m_tempRoutingSidecarConnection, ref m_tempRoutingSidecarPath);
            }

            return GetOrOpenRoutingSidecarSlot(sidecarPath, ref m_latestRoutingSidecarConnection, ref m_latestRoutingSidecarPath);
        }

        /// <summary>
        /// Reuses the slot only when it holds an open connection for the same path (ignoring case).
        /// A different path first closes the old connection with a checkpoint; a connection that is
        /// not open is disposed without one. A new connection is then opened and stored in the
        /// slot, for example latest = "x\\a.db" asked for "x\\b.db" closes a.db and opens b.db.
        /// </summary>
        private static SQLiteConnection GetOrOpenRoutingSidecarSlot(string sidecarPath, ref SQLiteConnection activeConnection, ref string activePath)
        {
            if (activeConnection != null && !string.Equals(activePath, sidecarPath, StringComparison.OrdinalIgnoreCase))
            {
                CloseRoutingSidecarSlot(ref activeConnection, ref activePath);
            }

            if (activeConnection?.State == ConnectionState.Open)
            {
                return activeConnection;
            }

            if (activeConnection != null)
            {
                activeConnection.Dispose();
                activeConnection = null;
                activePath = null;
            }

            var parentDirectory = Path.GetDirectoryName(sidecarPath);
            if (!string.IsNullOrWhiteSpace(parentDirectory))
            {
                // The parent folder is created first, so opening a sidecar in a new hourly folder
                // does not fail on a missing directory.
                Directory.CreateDirectory(parentDirectory);
            }

            // With pooling off, closing really releases the file handle, and the connection string
            // sets the WAL journal mode.
            var connection = new SQLiteConnection("Data Source=" + sidecarPath + ";Version=3;Pooling=false;journal mode = Wal;");
            connection.Open();
            activeConnection = connection;
            activePath = sidecarPath;
            return connection;
        }

        private void CloseOwnedRoutingSidecarConnection()
        {
            CloseRoutingSidecarSlot(ref m_latestRoutingSidecarConnection, ref m_latestRoutingSidecarPath);
            CloseRoutingSidecarSlot(ref m_tempRoutingSidecarConnection, ref m_tempRoutingSidecarPath);
        }

        /// <summary>
        /// A null slot still has its path cleared, so slot and path never fall out of step. An open
        /// connection runs a TRUNCATE checkpoint, which copies the WAL into the main file and
        /// truncates the WAL file to zero bytes before closing.
        /// </summary>
        private static void CloseRoutingSidecarSlot(ref SQLiteConnection connection, ref string path)
        {
            if (connection == null)
            {
                path = null;
                return;
            }

            if (connection.State == ConnectionState.Open)
            {
                using (var command = new SQLiteCommand("PRAGMA wal_checkpoint(TRUNCATE);", connection))
                {
                    command.ExecuteNonQuery();
                }

                connection.Close();
            }

            connection.Dispose();
            connection = null;
            path = null;
        }

        /// <summary>
        /// Failures are logged with the path and swallowed, so SetDBPath completes even when the
        /// root cannot be created.
        /// </summary>
        private void CreateDirectory()
        {
            try
            {
                if (!Directory.Exists(_path))
                {
                    Directory.CreateDirectory(_path);
                }
            }
            catch (Exception e)
            {
                m_logger.WriteError(_path + "\n " + "Exception " + e.ToString());
            }
        }

        /// <summary>
        /// The file layout per event comes from the injected location manager, given the current
        /// root.
        /// </summary>
        private string GetDBPathName(AICameraEvent aiCameraEvent)
        {
            return m_dbLocationManager.GetDBPathName(_path, aiCameraEvent);
        }

        public string GetSnapshotDirectoryForEvent(AICameraEvent aiCameraEvent)
        {
            return GetSnapshotDestinationPath(GetDBPathName(aiCameraEvent));
        }

        private string GetDBPathName(Guid cameraId, DateTime dt)
        {
            return m_dbLocationManager.GetDBPathName(_path, cameraId, dt);
        }

        /// <summary>
        /// One vector database at the root, unlike the overload below, which gives one file per
        /// hour.
        /// </summary>
        private string GetVectorDBPathName()
        {
            return Path.Combine(_path, "vectorDB.db");
        }

        private string GetVectorDBPathName(AICameraEvent aiCameraEvent)
        {
            // Uses the event's own time; for an event in hour 14 this gives
            // <root>\yyyy\MM\dd\vectorDB-14.db.
            return GetHourlyDatabasePath("vectorDB.db", aiCameraEvent.EventDateTime);
        }

        /// <summary>
        /// Returns a relative yyyy/MM/dd/HH label, joined with the platform separator. The DateTime
        /// is formatted as given, with no time-zone conversion.
        /// </summary>
        public static string GetHourlyBucketLabel(DateTime eventTime)
        {
            return Path.Combine(
                eventTime.ToString("yyyy", CultureInfo.InvariantCulture),
                eventTime.ToString("MM", CultureInfo.InvariantCulture),
                eventTime.ToString("dd", CultureInfo.InvariantCulture),
                eventTime.ToString("HH", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Unspecified values are treated as already UTC, not local; Local values are converted and
        /// Utc values pass through. An Unspecified value one second after the Unix epoch gives
        /// 1000.
        /// </summary>
        private static long ToUtcUnixTimeMilliseconds(DateTime value)
        {
            var utcValue = value.Kind == DateTimeKind.Unspecified
                ? DateTime.SpecifyKind(value, DateTimeKind.Utc)
                : value.ToUniversalTime();
            return new DateTimeOffset(utcValue, TimeSpan.Zero).ToUnixTimeMilliseconds();
        }

        /// <summary>
        /// NumberStyles.None rejects signs, whitespace and decimal points, so "-5" or "1.5" yield
        /// null rather than a time; values outside the DateTimeOffset range make
        /// FromUnixTimeMilliseconds throw.
        /// </summary>
        private static DateTime? FromUtcUnixTimeMilliseconds(object rawValue)
        {
            if (rawValue == null || rawValue == DBNull.Value)
            {
                return null;
            }

            long unixTime;
            if (!long.TryParse(Convert.ToString(rawValue, CultureInfo.InvariantCulture), NumberStyles.None, CultureInfo.InvariantCulture, out unixTime))
            {
                return null;
            }

            return DateTimeOffset.FromUnixTimeMilliseconds(unixTime).UtcDateTime;
        }

        /// <summary>
        /// A range with either bound missing counts as overlapping, so entries without time
        /// metadata are never filtered out. Both ends are inclusive: a range ending exactly at
        /// searchStartTime still matches.
        /// </summary>
        private static bool RangesOverlap(DateTime? rangeStartTime, DateTime? rangeEndTime, DateTime searchStartTime, DateTime searchEndTime)
        {
            if (!rangeStartTime.HasValue || !rangeEndTime.HasValue)
            {
                return true;
            }

            return rangeStartTime.Value <= searchEndTime && rangeEndTime.Value >= searchStartTime;
        }

        /// <summary>
        /// The snapshot folder is "snapshot" beside the event database file; a bare file name such
        /// as "events.db" has no directory part and throws.
        /// </summary>
        private static string GetSnapshotDestinationPath(string eventDbPath)
        {
            var eventDbDirectory = Path.GetDirectoryName(eventDbPath);
            if (string.IsNullOrWhiteSpace(eventDbDirectory))
            {
                throw new InvalidOperationException("Event database directory was required for snapshot destination.");
            }

            return Path.Combine(eventDbDirectory, "snapshot");
        }

        /// <summary>
        /// Only non-null rows with non-empty snapshot data get the path, and a null sequence
        /// returns before the path is computed, so it cannot throw.
        /// </summary>
        private static void RecordSnapshotDestinationPath(IEnumerable<ObmeLia.Persistence.Models.AICameraEvent> rows, string eventDbPath)
        {
            if (rows == null)
            {
                return;
            }

            var snapshotDestinationPath = GetSnapshotDestinationPath(eventDbPath);
            foreach (var row in rows)
            {
                if (row?.SnapshotData != null && row.SnapshotData.Length > 0)
                {
                    row.SnapshotDestinationPath = snapshotDestinationPath;
                }
            }
        }

        /// <summary>
        /// Builds &lt;root&gt;\yyyy\MM\dd\&lt;name&gt;-HH&lt;ext&gt; using the 24-hour clock; for
        /// "vectorDB.db" at hour 09 the file is vectorDB-09.db in that day's folder.
        /// </summary>
        private string GetHourlyDatabasePath(string databaseFileName, DateTime eventTime)
        {
            var directory = Path.Combine(
                _path,
                eventTime.ToString("yyyy", CultureInfo.InvariantCulture),
                eventTime.ToString("MM", CultureInfo.InvariantCulture),
                eventTime.ToString("dd", CultureInfo.InvariantCulture));
            var extension = Path.GetExtension(databaseFileName);
            var fileName = Path.GetFileNameWithoutExtension(databaseFileName);
            var hourlyFileName = fileName + "-" + eventTime.ToString("HH", CultureInfo.InvariantCulture) + extension;
            return Path.Combine(directory, hourlyFileName);
        }
    }
}
