/*
 * Accepted event batches are split into two lane copies and handed to bounded event-write and
 * vector-write queues, with a shared pending-batch counter that each lane job must settle exactly
 * once. A dedicated event-write thread takes batches, writes snapshot files, keeps SQLite handles
 * matched to the current hour bucket, persists through m_pluginDbManager, and reopens handles
 * after failures. Per-lane in-flight counters and the pending counter feed IsWriteLaneWorkRunning
 * and the shutdown wait. Shutdown waits for all three queues and every counter to reach zero, then
 * joins the lane threads before returning.
 */
using AICameraServer.LiveEventMonitor;
using AICameraServer.Services;
using Genetec.Sdk.Plugin;
using ObmeLia.Persistence.Models;
using PriviTec;
using PriviTec.Log;
using PriviTec.MetadataModule;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace AICameraServer
{
    public partial class PluginModule : Plugin
        , ILiveEventMonitorModule
        , IDbOperationStatusProvider
    {
        /// <summary>
        /// A volatile read lets the shutdown poll see increments and decrements that lane threads
        /// make with Interlocked.
        /// </summary>
        private int GetSnapshotLaneInFlightCount()
        {
            return Volatile.Read(ref _snapshotLaneInFlightCount);
        }

        /// <summary>
        /// Retries TryAdd in 500 ms waits, so a full queue blocks the caller until space frees up,
        /// _stop is set, the queue is null or adding is completed. Returns false without queuing in
        /// those cases, and the caller must then release that lane's reservation itself.
        /// </summary>
        private bool TryEnqueueWriteBatch<T>(BlockingCollection<T>? writeQueue, T batch)
        {
            while (!_stop && writeQueue != null && !writeQueue.IsAddingCompleted)
            {
                try
                {
                    if (writeQueue.TryAdd(batch, 500))
                    {
                        return true;
                    }
                }
                catch (InvalidOperationException)
                {
                    // TryAdd throws InvalidOperationException when CompleteAdding runs between the
                    // IsAddingCompleted check and the add, so that race is treated as a closed
                    // lane.
                    break;
                }
            }

            return false;
        }

        private void QueueAcceptedWriteBatch(List<AICameraEvent> batch)
        {
            // A null or empty batch returns before the pending counter is touched, so nothing
            // needs settling.
            if (batch == null || batch.Count == 0)
            {
                return;
            }

            // If shutdown already stopped new lane work, do not pretend the batch was queued.
            if (_stop)
            {
                m_logger.WriteInfo($"Accepted drain rejected batch because shutdown already stopped new lane intake. {DescribeWriteLaneState(batch)}");
                return;
            }

            // Keep lane payloads detached from the live drained objects so later queue/requeue logic
            // still owns a safe copy if a batch is rejected or re-driven after an outage.
            var eventBatch = batch.Select(item => item.ShallowClone()).ToList();
            // Each lane gets its own list from a separate Select pass, so a lane's worker or
            // requeue logic holds a list no other lane shares.
            var vectorBatch = batch.Select(item => item.ShallowClone()).ToList();
            foreach (var item in vectorBatch)
            {
                // Keep vector-lane payloads metadata-only even if an upstream path still carries
                // image bytes. Snapshot files, previews, and storage metadata still live on evt.
                item.SnapshotData = null;
            }

            // Track both lane handoffs together so the metadata module can still distinguish
            // "persisted locally" from "fully delivered downstream" even though receiver ACK and
            // post-unlock drain are already decoupled. Each accepted batch must eventually
            // complete one event-lane job and one vector-lane job.
            Interlocked.Add(ref _pendingDbWriteBatchCount, 2);
            // The counter is raised before either enqueue so a fast worker's CompleteDbWriteBatch
            // cannot run before the increment and leave the count wrong; refreshing status here
            // marks work as running right away.
            UpdateWriteLaneWorkRunningStatus();

            if (!TryEnqueueWriteBatch(_eventWriteQueue, eventBatch))
            {
                m_logger.WriteError($"Accepted drain failed to enqueue batch to event-write lane. {DescribeWriteLaneState(batch)}");
                // Settles only the event lane's half of the reservation. Example: the count goes 0
                // to 2, the event handoff fails and it drops to 1, then the vector worker's
                // completion brings it to 0.
                CompleteDbWriteBatch();
            }
            else
            {
                m_logger.WriteInfo($"Accepted drain handed batch to event-write lane. {DescribeWriteLaneState(batch)}");
            }

            // The vector handoff is tried even when the event handoff failed, because each lane
            // settles its own half of the counter.
            if (!TryEnqueueWriteBatch(_vectorWriteQueue, vectorBatch))
            {
                m_logger.WriteError($"Accepted drain failed to enqueue batch to vector-write lane. {DescribeWriteLaneState(batch)}");
                CompleteDbWriteBatch();
                return;
            }

            m_logger.WriteInfo($"Accepted drain handed batch to vector-write lane. {DescribeWriteLaneState(batch)}");
        }

        /// <summary>
        /// Settles one lane job's reservation, whether the job was refused at handoff or finished
        /// by a worker in its finally block. A decrement that goes below zero is clamped back to 0,
        /// so extra completions cannot leave a negative count that would keep the shutdown check
        /// from ever seeing zero.
        /// </summary>
        private void CompleteDbWriteBatch()
        {
            // If a queue is rejected before handoff, short-circuit that lane so shutdown and
            // module-state checks do not wait for a batch that was never accepted downstream.
            if (Interlocked.Decrement(ref _pendingDbWriteBatchCount) < 0)
            {
                Interlocked.Exchange(ref _pendingDbWriteBatchCount, 0);
            }

            UpdateWriteLaneWorkRunningStatus();
        }

        private void WaitForWriteLaneShutdown()
        {
            // The 30-second deadline covers only the drain polling. The thread joins that follow
            // can add up to 5 s each, so the call can take up to about 45 s.
            var deadline = DateTime.UtcNow.AddSeconds(30);

            // Shutdown waits for the accepted-batch lane queues to drain, then waits for the
            // dedicated lane threads themselves to exit before the caller releases
            // `m_pluginDbManager`. Otherwise a worker can still be flushing vector/media work after
            // the original unlock window has already closed out from underneath it.
            while (DateTime.UtcNow < deadline)
            {
                // Empty queues alone are not enough. A worker that has just taken a batch but not
                // yet incremented its in-flight count shows an empty queue and zero in flight, but
                // the pending counter stays above zero until its finally block settles it.
                if (
                    (_eventWriteQueue?.Count ?? 0) == 0 &&
                    (_vectorWriteQueue?.Count ?? 0) == 0 &&
                    (_snapshotWriteQueue?.Count ?? 0) == 0 &&
                    Volatile.Read(ref _pendingDbWriteBatchCount) == 0 &&
                    GetEventLaneInFlightCount() == 0 &&
                    GetVectorLaneInFlightCount() == 0 &&
                    GetSnapshotLaneInFlightCount() == 0)
                {
                    // All three joins run even if an earlier one fails, because each is a separate
                    // statement with no short-circuit.
                    var eventStopped = WaitForLaneThreadToStop(_threadEventWrite, TimeSpan.FromSeconds(5));
                    var vectorStopped = WaitForLaneThreadToStop(_threadVectorWrite, TimeSpan.FromSeconds(5));
                    var snapshotStopped = WaitForLaneThreadToStop(_threadSnapshotWrite, TimeSpan.FromSeconds(5));
                    if (!eventStopped || !vectorStopped || !snapshotStopped)
                    {
                        // A thread that did not stop ends the wait at once and falls through to
                        // the timeout log instead of polling again.
                        break;
                    }

                    // Refreshes IsWriteLaneWorkRunning so it shows the drained state before
                    // shutdown continues.
                    UpdateWriteLaneWorkRunningStatus();
                    m_logger.WriteInfo($"Write-lane shutdown drained outstanding backlog. {DescribeWriteLaneState(null)}");
                    return;
                }

                Thread.Sleep(100);
            }

            m_logger.WriteError($"Write-lane shutdown timed out before dedicated lane backlog drained. {DescribeWriteLaneState(null)}");
        }

        /// <summary>
        /// Returns true when there is nothing to wait for: a null field or a thread that has
        /// already exited. RunEventWrite nulls its field on exit, so a finished event lane is
        /// counted as stopped. A lane thread that calls this on itself gets false, because it
        /// cannot join itself.
        /// </summary>
        private static bool WaitForLaneThreadToStop(Thread? thread, TimeSpan timeout)
        {
            if (thread == null || !thread.IsAlive)
            {
                return true;
            }

            if (ReferenceEquals(thread, Thread.CurrentThread))
            {
                return false;
            }

            return thread.Join(timeout);
        }
        /// <summary>
        /// Stores the reason so LogEventWriteConnectionTransition can name it when the next batch
        /// reopens the handle. Then it closes the latest handle and the temp handle and forgets the
        /// hour bucket.
        /// </summary>
        private void ResetEventWriteConnection(string reason)
        {
            _eventWritePendingOpenReason = reason;

            if (_eventWriteDbManager.IsConnected)
            {
                m_logger.WriteInfo(
                    $"Event-write lane closing latest SQLite handle. reason={reason}, activeEventDb={Path.GetFileName(_activeEventWriteDbPath)}");
            }

            if (_eventWriteDbManager.Close() < 0)
            {
                m_logger.WriteError(
                    $"Event-write lane failed to close latest SQLite handle. reason={reason}, activeEventDb={Path.GetFileName(_activeEventWriteDbPath)}");
            }

            // The path is cleared even when Close reported failure, so the next write is handed a
            // null active path instead of a stale one.
            _activeEventWriteDbPath = null;
            CloseEventWriteTempSlot(reason);
            // A null bucket makes the next EnsureLatestEventHourBucket take the current label
            // without logging a transition or closing anything again.
            _latestEventHourBucket = null;
        }

        /// <summary>
        /// Closes only the temp handle and clears its path. The latest handle and hour bucket are
        /// left alone, and Close returning a negative value is logged as a failure.
        /// </summary>
        private void CloseEventWriteTempSlot(string reason)
        {
            if (_eventWriteTempDbManager.IsConnected)
            {
                m_logger.WriteInfo(
                    $"Event-write lane closing temp SQLite handle. reason={reason}, activeTempEventDb={Path.GetFileName(_activeEventWriteTempDbPath)}");
            }

            if (_eventWriteTempDbManager.Close() < 0)
            {
                m_logger.WriteError(
                    $"Event-write lane failed to close temp SQLite handle. reason={reason}, activeTempEventDb={Path.GetFileName(_activeEventWriteTempDbPath)}");
            }

            _activeEventWriteTempDbPath = null;
        }

        /// <summary>
        /// Does the same for the vector lane as ResetEventWriteConnection, using the vector
        /// handles, paths, pending reason and hour bucket.
        /// </summary>
        private void ResetVectorWriteConnection(string reason)
        {
            _vectorWritePendingOpenReason = reason;

            if (_vectorWriteDbManager.IsConnected)
            {
                m_logger.WriteInfo(
                    $"Vector-write lane closing latest SQLite handle. reason={reason}, activeVectorDb={Path.GetFileName(_activeVectorWriteDbPath)}");
            }

            if (_vectorWriteDbManager.Close() < 0)
            {
                m_logger.WriteError(
                    $"Vector-write lane failed to close latest SQLite handle. reason={reason}, activeVectorDb={Path.GetFileName(_activeVectorWriteDbPath)}");
            }

            _activeVectorWriteDbPath = null;
            CloseVectorWriteTempSlot(reason);
            _latestVectorHourBucket = null;
        }

        /// <summary>
        /// Closes only the vector temp handle and clears its path, logging a negative Close result
        /// as a failure.
        /// </summary>
        private void CloseVectorWriteTempSlot(string reason)
        {
            if (_vectorWriteTempDbManager.IsConnected)
            {
                m_logger.WriteInfo(
                    $"Vector-write lane closing temp SQLite handle. reason={reason}, activeTempVectorDb={Path.GetFileName(_activeVectorWriteTempDbPath)}");
            }

            if (_vectorWriteTempDbManager.Close() < 0)
            {
                m_logger.WriteError(
                    $"Vector-write lane failed to close temp SQLite handle. reason={reason}, activeTempVectorDb={Path.GetFileName(_activeVectorWriteTempDbPath)}");
            }

            _activeVectorWriteTempDbPath = null;
        }

        /// <summary>
        /// The label comes from the current UTC time, so both lanes get the same bucket during the
        /// same hour.
        /// </summary>
        private static string GetLatestHourBucketLabel()
        {
            return ObmeLia.Persistence.Modules.DbManager.GetHourlyBucketLabel(DateTime.UtcNow);
        }

        /// <summary>
        /// Same label, compared case-insensitively: nothing to do. A new label after an earlier one
        /// closes the latest handle and clears its path, so the next AddEventObjectInfo call gets a
        /// null path for the new bucket. Example: a batch at 10:59 and one at 11:00 UTC get
        /// different labels, and the second batch forces the close. The temp handle is not touched
        /// here.
        /// </summary>
        private void EnsureLatestEventHourBucket()
        {
            var currentHourBucket = GetLatestHourBucketLabel();
            if (string.Equals(currentHourBucket, _latestEventHourBucket, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // A null previous bucket means first use or a reset, so the label is just recorded.
            if (_latestEventHourBucket != null)
            {
                m_logger.WriteInfo(
                    $"Event-write lane latest hourBucket transitioned. previousLatestHourBucket={_latestEventHourBucket}, newLatestHourBucket={currentHourBucket}");

                if (_eventWriteDbManager.IsConnected && _eventWriteDbManager.Close() < 0)
                {
                    m_logger.WriteError(
                        $"Event-write lane failed to close previous latest SQLite handle on hourBucket transition. previousLatestHourBucket={_latestEventHourBucket}");
                }

                _activeEventWriteDbPath = null;
            }

            _latestEventHourBucket = currentHourBucket;
        }

        /// <summary>
        /// Does the same hour-bucket rotation for the vector lane's latest handle and path.
        /// </summary>
        private void EnsureLatestVectorHourBucket()
        {
            var currentHourBucket = GetLatestHourBucketLabel();
            if (string.Equals(currentHourBucket, _latestVectorHourBucket, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            if (_latestVectorHourBucket != null)
            {
                m_logger.WriteInfo(
                    $"Vector-write lane latest hourBucket transitioned. previousLatestHourBucket={_latestVectorHourBucket}, newLatestHourBucket={currentHourBucket}");

                if (_vectorWriteDbManager.IsConnected && _vectorWriteDbManager.Close() < 0)
                {
                    m_logger.WriteError(
                        $"Vector-write lane failed to close previous latest SQLite handle on hourBucket transition. previousLatestHourBucket={_latestVectorHourBucket}");
                }

                _activeVectorWriteDbPath = null;
            }

            _latestVectorHourBucket = currentHourBucket;
        }

        /// <summary>
        /// Any outstanding lane reservation is enough to report running work without taking the
        /// module lock. Only at zero do the metadata modules' IsEventSaveProcessing flags decide
        /// the value.
        /// </summary>
        private void UpdateWriteLaneWorkRunningStatus()
        {
            if (Volatile.Read(ref _pendingDbWriteBatchCount) > 0)
            {
                IsWriteLaneWorkRunning = true;
                return;
            }

            lock (m_lockLstAICameraMetadataModule)
            {
                IsWriteLaneWorkRunning = lstAICameraMetadataModule.Any(module => module.IsEventSaveProcessing);
            }
        }

        /// <summary>
        /// Reads every module's event queue under the same lock that guards the module list, so the
        /// list cannot change during the scan.
        /// </summary>
        private bool HasPendingEventSendWork()
        {
            lock (m_lockLstAICameraMetadataModule)
            {
                return lstAICameraMetadataModule.Any(module => module.QueueEvent.Count > 0);
            }
        }

        /// <summary>
        /// Returns the incremented count, which the caller passes back to ReleaseEventLaneInFlight
        /// so each release matches one track.
        /// </summary>
        private int TrackEventLaneInFlight()
        {
            return Interlocked.Increment(ref _eventLaneInFlightCount);
        }

        private int TrackVectorLaneInFlight()
        {
            return Interlocked.Increment(ref _vectorLaneInFlightCount);
        }

        /// <summary>
        /// Decrements only when given a positive value from a Track call, so a zero or negative
        /// value does not lower the counter.
        /// </summary>
        private void ReleaseEventLaneInFlight(int laneInFlight)
        {
            if (laneInFlight > 0)
            {
                Interlocked.Decrement(ref _eventLaneInFlightCount);
            }
        }

        private void ReleaseVectorLaneInFlight(int laneInFlight)
        {
            if (laneInFlight > 0)
            {
                Interlocked.Decrement(ref _vectorLaneInFlightCount);
            }
        }

        /// <summary>
        /// Tracks the snapshot lane the same way, and its count is read by the shutdown wait.
        /// </summary>
        private int TrackSnapshotLaneInFlight()
        {
            return Interlocked.Increment(ref _snapshotLaneInFlightCount);
        }

        private void ReleaseSnapshotLaneInFlight(int laneInFlight)
        {
            if (laneInFlight > 0)
            {
                Interlocked.Decrement(ref _snapshotLaneInFlightCount);
            }
        }

        /// <summary>
        /// Runs after a write. It logs nothing unless the handle is now connected with an active
        /// path. If the handle was closed before the write, it logs a reopen with the stored
        /// reason, except when there is no reason or the reason is "shutdown". If the handle stayed
        /// open but the path changed, it logs a rotation. Either way the stored reason is cleared.
        /// Example: the first batch after startup has wasConnected false and no reason, so it logs
        /// nothing.
        /// </summary>
        private void LogEventWriteConnectionTransition(List<AICameraEvent> batch, bool wasConnected, string? previousActivePath)
        {
            if (!_eventWriteDbManager.IsConnected || string.IsNullOrWhiteSpace(_activeEventWriteDbPath))
            {
                return;
            }

            if (!wasConnected)
            {
                if (!string.IsNullOrWhiteSpace(_eventWritePendingOpenReason) &&
                    !string.Equals(_eventWritePendingOpenReason, "shutdown", StringComparison.OrdinalIgnoreCase))
                {
                    m_logger.WriteInfo(
                        $"Event-write lane reopened SQLite handle after {_eventWritePendingOpenReason}. " +
                        $"activeEventDb={Path.GetFileName(_activeEventWriteDbPath)}, {DescribeWriteLaneState(batch)}");
                }

                _eventWritePendingOpenReason = null;
                return;
            }

            if (!string.Equals(previousActivePath, _activeEventWriteDbPath, StringComparison.OrdinalIgnoreCase))
            {
                m_logger.WriteInfo(
                    $"Event-write lane rotated active route. previousActiveEventDb={Path.GetFileName(previousActivePath)}, " +
                    $"activeEventDb={Path.GetFileName(_activeEventWriteDbPath)}, {DescribeWriteLaneState(batch)}");
            }

            _eventWritePendingOpenReason = null;
        }

        /// <summary>
        /// Applies the same reopen and rotation logging to the vector lane's handle, path and
        /// pending reason.
        /// </summary>
        private void LogVectorWriteConnectionTransition(List<AICameraEvent> batch, bool wasConnected, string? previousActivePath)
        {
            if (!_vectorWriteDbManager.IsConnected || string.IsNullOrWhiteSpace(_activeVectorWriteDbPath))
            {
                return;
            }

            if (!wasConnected)
            {
                if (!string.IsNullOrWhiteSpace(_vectorWritePendingOpenReason) &&
                    !string.Equals(_vectorWritePendingOpenReason, "shutdown", StringComparison.OrdinalIgnoreCase))
                {
                    m_logger.WriteInfo(
                        $"Vector-write lane reopened SQLite handle after {_vectorWritePendingOpenReason}. " +
                        $"activeVectorDb={Path.GetFileName(_activeVectorWriteDbPath)}, {DescribeWriteLaneState(batch)}");
                }

                _vectorWritePendingOpenReason = null;
                return;
            }

            if (!string.Equals(previousActivePath, _activeVectorWriteDbPath, StringComparison.OrdinalIgnoreCase))
            {
                m_logger.WriteInfo(
                    $"Vector-write lane rotated active route. previousActiveVectorDb={Path.GetFileName(previousActivePath)}, " +
                    $"activeVectorDb={Path.GetFileName(_activeVectorWriteDbPath)}, {DescribeWriteLaneState(batch)}");
            }

            _vectorWritePendingOpenReason = null;
        }

        private List<AICameraEvent> BuildEventWriteBatch(AICameraMetadataModule metaSource)
        {
            var result = new List<AICameraEvent>();
            // The count is taken once, so events added while draining wait for the next batch
            // instead of keeping this loop going. A failed TryDequeue ends the loop early.
            var drainCount = metaSource.QueueEvent.Count;

            for (int i = 0; i < drainCount; i++)
            {
                if (!metaSource.QueueEvent.TryDequeue(out var meta))
                {
                    break;
                }

                var element = new AICameraEvent()
                {   // Rebuild the persisted row directly from the drained parent payload so the
                    // event lane remains self-contained even if only the batch object survived.
                    CameraName = meta.CameraName,
                    EventDateTime = meta.EventTime,
                    EventTime = meta.EventTime.ToString("HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture),
                    ObjectId = meta.ObjectId,
                    EventType = meta.EventType,
                    CustomTag = meta.CustomTag,
                    Snapshot = meta.Snapshot ?? string.Empty,
                    SnapshotData = meta.SnapshotData,
                    Hitmap = meta.Hitmap,
                };

                // A Face event while face ReID is blocked gets no face features, has HasReID set
                // to 0 and has a null VectorVersion. Person features go to ReIDFeaturesPerson, and
                // any other event type stores no features.
                var faceBlocked = meta.EventType == "Face" && REIDFaceModeManager.IsFaceReIDBlocked;
                if (meta.EventType == "Person")
                {
                    element.ReIDFeaturesPerson = meta.ReIDFeatures;
                }
                else if (meta.EventType == "Face" && !faceBlocked)
                {
                    element.ReIDFeaturesFace = meta.ReIDFeatures;
                }

                // A Guid.Empty from the source is replaced with a new Guid, so every built row
                // gets a non-empty Guid.
                element.Guid = meta.Guid != Guid.Empty ? meta.Guid : Guid.NewGuid();
                element.ChildGuid = meta.ChildGuid;
                element.HasReID = (faceBlocked || meta.ReIDFeatures == null) ? 0 : 1;
                element.FrontalScore = meta.FrontalScore;
                // ChildFrontalScore is always -1 and ParentGuid is always Guid.Empty for rows
                // built here, whatever the source holds.
                element.ChildFrontalScore = -1;
                element.VectorVersion = faceBlocked ? null : meta.VectorVersion;
                element.ParentObjectId = meta.ParentObjectId;
                element.Rotate = metaSource.CameraConfigInfo.UseFisheyeRotation;
                element.ParentGuid = Guid.Empty;
                element.IsBestshot = meta.IsBestshot;

                result.Add(element);
            }

            return result;
        }

        /// <summary>
        /// A null source list gives an empty batch. Rows from all modules are merged and sorted by
        /// event time, then by camera name. OrderBy is stable, so rows that tie on both keep each
        /// module's dequeue order.
        /// </summary>
        private List<AICameraEvent> BuildEventWriteBatch(IEnumerable<AICameraMetadataModule>? metaSources)
        {
            var result = new List<AICameraEvent>();

            if (metaSources == null)
            {
                return result;
            }

            foreach (var metaSource in metaSources)
            {
                result.AddRange(BuildEventWriteBatch(metaSource));
            }

            return result
                .OrderBy(evt => evt.EventDateTime)
                .ThenBy(evt => evt.CameraName)
                .ToList();
        }

            /// <summary>
            /// Keeps looping after _stop while batches remain, so shutdown drains the queue. The
            /// 500 ms TryTake timeout lets the loop re-check _stop when the queue is empty. Each
            /// batch is counted in flight and settles one pending reservation in finally, whether
            /// it succeeds, fails or throws.
            /// </summary>
            private void RunEventWrite()
            {
                try
                {
                    while (!_stop || (_eventWriteQueue?.Count ?? 0) > 0)
                    {
                        if (_eventWriteQueue != null && _eventWriteQueue.TryTake(out var batch, 500))
                        {
                            var laneInFlight = TrackEventLaneInFlight();
                            try
                            {
                                m_logger.WriteInfo($"Event-write lane started batch. {DescribeWriteLaneState(batch)}");
                                // Event/parent persistence is still anchored on SQLite, but snapshot file
                                // writes now happen here on the owned event-write lane rather than on the
                                // metadata/live-unlock path.
                                WriteSnapshotFilesInline(batch);
                                // The hour bucket is checked before the write so a bucket change
                                // closes the old handle before AddEventObjectInfo picks its
                                // target.
                                EnsureLatestEventHourBucket();
                                // Connection state and path are captured before the write, so
                                // LogEventWriteConnectionTransition can tell a reopen from a
                                // rotation once AddEventObjectInfo may have changed them through
                                // its ref arguments.
                                var wasConnected = _eventWriteDbManager.IsConnected;
                                var previousActivePath = _activeEventWriteDbPath;
                                var result = m_pluginDbManager.AddEventObjectInfo(batch, _latestEventHourBucket, _eventWriteDbManager, ref _activeEventWriteDbPath, _eventWriteTempDbManager, ref _activeEventWriteTempDbPath);
                                LogEventWriteConnectionTransition(batch, wasConnected, previousActivePath);

                                if (result < 0)
                                {
                                    m_logger.WriteError($"Event-write lane failed for batch and will reopen SQLite handle on next batch. activeEventDb={Path.GetFileName(_activeEventWriteDbPath)}, {DescribeWriteLaneState(batch)}");
                                    // A negative result closes both handles and stores
                                    // "write-failure", which the reopen log reports on the next
                                    // successful batch.
                                    ResetEventWriteConnection("write-failure");
                                }
                                else
                                {
                                    m_logger.WriteInfo($"Event-write lane completed batch. {DescribeWriteLaneState(batch)}");
                                }
                            }
                            catch (Exception ex)
                            {
                                m_logger.WriteError($"Event-write lane threw for batch and will reopen SQLite handle on next batch. activeEventDb={Path.GetFileName(_activeEventWriteDbPath)}, {DescribeWriteLaneState(batch)}. {ex}");
                                ResetEventWriteConnection("write-exception");
                            }
                            finally
                            {
                                // In-flight is released before the reservation, so the shutdown
                                // poll keeps seeing outstanding work until CompleteDbWriteBatch
                                // runs.
                                ReleaseEventLaneInFlight(laneInFlight);
                                // Release the accepted batch reservation even on failure/skip so an older
                                // DB handle, live-router outage, or per-camera handle issue cannot wedge
                                // `IsEventSaveProcessing` true forever and freeze service shutdown.
                                CompleteDbWriteBatch();
                            }
                        }
                    }

                    // Healthy batches keep the current event handle open across writes. Release it
                    // once during shutdown so vector/runtime apps also see a clean DB connection
                    // boundary without churning the handle on every batch.
                    ResetEventWriteConnection("shutdown");
                    m_logger.WriteDebug("AICameraServiceWorker thread Event Write stop...");
                }
                catch (Exception ex)
                {
                    // A failure outside the per-batch handling still closes the handles, and the
                    // stored reason is "thread-exception".
                    ResetEventWriteConnection("thread-exception");
                    m_logger.WriteError($"Exception {ex}");
                }
                finally
                {
                    // Clearing the field lets WaitForLaneThreadToStop treat this lane as stopped
                    // once the thread exits by any path.
                    _threadEventWrite = null;
                }
            }
    }
}
