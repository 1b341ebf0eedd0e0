/*
 * Keeps one AI metadata module per activated camera in step with the camera configuration, and
 * starts and stops the background worker threads and their bounded database write queues.
 * UpdateCameraList first prunes modules whose camera entity is gone, then queries every camera
 * and, for each one, removes, updates, replaces or opens a module based on a snapshot of the
 * activated-camera list. The shared lstAICameraMetadataModule is only touched under
 * m_lockLstAICameraMetadataModule, and each removal here disposes the module, drops it from the
 * list and removes its live event sender. RunWorkerThreads clears the stop flag and rebuilds
 * completed queues before any thread starts, while CloseWorkerThreads sets the flag once and then
 * waits for the write lanes to drain.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Xml;
using Genetec.Sdk.Entities;
using Genetec.Sdk.Plugin;

using NLog;
using PriviTec;
using PriviTec.Log;


using PriviTec.LiveEventMonitor;
using Genetec.Sdk;
using System.Threading.Tasks;
using PriviTec.Contracts;
using PriviTec.MetadataModule;
using ObmeLia.Persistence;
using ObmeLia.Persistence.Models;
using System.Xml.Serialization;
using System.IO.Compression;
using System.Net.Http;
using static System.Collections.Specialized.BitVector32;
using Newtonsoft.Json;
using Genetec.Sdk.Queries;
using static PriviTec.Models.Constants;
using PriviTec.Models;
using PriviTec.MetadataModule;
using AICameraCommon;

namespace AICameraServer
{
    public partial class PluginModule : Plugin, LiveEventMonitor.ILiveEventMonitorModule, AICameraServer.Services.IDbOperationStatusProvider
    {
        #region AICameraServiceWorker - AI metadata module management
        /// <summary>
        /// Every exception is caught and logged, so the returned task completes normally even on
        /// failure. A null, timed-out or row-less query result returns early, and the closing
        /// "done" log is then skipped.
        /// </summary>
        private async Task UpdateCameraList()
        {

            try
            {

                // Runs before the query, and removes at most one module per call because
                // DeleteMetadataModule stops after its first match.
                DeleteMetadataModule();




                lock (m_lockLstAICameraMetadataModule)
                {
                    m_logger.WriteDebug($"UpdateCameraList start - modules={lstAICameraMetadataModule.Count}");
                }

                // If the report manager gives back no EntityConfigurationQuery, the whole camera
                // loop is skipped and only the two count logs run.
                if (Engine.ReportManager.CreateReportQuery(ReportType.EntityConfiguration) is EntityConfigurationQuery entityConfigQuery)
                {
                    PluginConfig pluginConfigTmp;
                    // The rest of the method reads only pluginConfigTmp, which is built under
                    // m_lockPluginConfig, so the long camera loop does not hold that lock.
                    lock (m_lockPluginConfig)
                    {
                        pluginConfigTmp = new PluginConfig(m_pluginConfig);
                    }


                    entityConfigQuery.EntityTypeFilter.Add(EntityType.Camera);
                    // The query runs synchronously on the calling thread, inside this async
                    // method.
                    QueryCompletedEventArgs results = entityConfigQuery.Query();

                    if (results == null)
                    {
                        m_logger.WriteDebug("results is null");
                        return;
                    }

                    if (results.TimedOut)
                    {
                        m_logger.WriteDebug("query timeout");
                        return;
                    }

                    if (results.Data == null || results.Data.Rows == null)
                    {
                        m_logger.WriteDebug("Query results data is null");
                        return;
                    }

                    foreach (DataRow row in results.Data.Rows)
                    {
                        // Column 0 is cast to Guid; a value of any other type throws, and the
                        // outer catch then ends the whole update for all remaining cameras.
                        var cam = Engine.GetEntity((Guid)row[0]) as Camera;
                        if (cam == null)
                        {
                            m_logger.WriteError("cam null");
                            continue;
                        }

                        // Find returns the first entry with a matching Guid, or null when the
                        // camera is not in the activated list.
                        var wiseAICamInfo = pluginConfigTmp.lstActivateCamera.Find(s => s.Guid == cam.Guid);
                        // 활성 목록에 없거나 AI 검색이 꺼진 카메라: 모듈 제거.
                        if (wiseAICamInfo == null || wiseAICamInfo.UseAISearch == false)
                        {
                            // Iterating a ToArray copy lets the loop call Remove on the live list
                            // without breaking the enumeration.
                            lock (m_lockLstAICameraMetadataModule)
                            {
                                // 삭제할 카메라 모듈 찾기.
                                foreach (var module in lstAICameraMetadataModule.ToArray())
                                {
                                    if (module.CameraConfigInfo.Guid == cam.Guid)
                                    {
                                        // Disable 시 OpenAppImageTransfer 설정 반영.
                                        if (wiseAICamInfo != null)
                                        {
                                            m_logger.WriteDebug($"[WiseAI] Push imagetransfer (disable) - Camera={cam.Name}");
                                            // The push tasks are discarded and not awaited; the
                                            // null-conditional skips them when no feature checker
                                            // exists, and a null wiseAICamInfo means nothing is
                                            // pushed before disposal.
                                            _ = m_featureChecker?.ApplyOpenAppImageTransferAsync(wiseAICamInfo, Engine);

                                            // Disable 시 OpenAppSoundClassification 설정 반영.
                                            m_logger.WriteDebug($"[SoundClassification] Push (disable) - Camera={cam.Name}");
                                            _ = m_featureChecker?.ApplyOpenAppSoundClassificationAsync(wiseAICamInfo, Engine);
                                        }

                                        // Teardown order is dispose, then remove from the list,
                                        // then remove the live event sender keyed by the same
                                        // camera Guid.
                                        module.Dispose();


                                        lstAICameraMetadataModule.Remove(module);
                                        m_liveEventMonitorHelperModule.RemoveLiveEventSender(module.CameraConfigInfo.Guid);
                                        m_logger.WriteDebug("Delete Cam List - " + cam.Name);

                                        break;
                                    }

                                }

                                // This continue applies to the outer camera loop, so a camera
                                // without AI search never reaches the open step, whether or not a
                                // module existed for it.
                                continue;
                            }
                        }

                        // Stays true when no module exists for the camera or when the existing one
                        // was torn down for an RTSP change, and false only when an existing module
                        // is kept.
                        bool bNeedModuleOpen = true;

                        lock (m_lockLstAICameraMetadataModule)
                        {
                            foreach (var module in lstAICameraMetadataModule.ToArray())
                            {
                                if (module.CameraConfigInfo.Guid == cam.Guid)
                                {
                                    // The returned collection holds names of changed parameters;
                                    // only "EnabledObjectTypes" and "EnabledSoundTypes" trigger
                                    // pushes, but any non-empty result updates the module.
                                    var changedParameter = IsCameraPushNeeded(module.CameraConfigInfo, wiseAICamInfo);
                                    bool isFisheyeChanged = module.CameraConfigInfo.FisheyeRotateDegree != wiseAICamInfo.FisheyeRotateDegree
                                        || module.CameraConfigInfo.UseFisheyeRotation != wiseAICamInfo.UseFisheyeRotation;
                                    // RTSP 재연결 필요 여부.
                                    bool isRtspChanged = IsRtspReconnectNeeded(module.CameraConfigInfo, wiseAICamInfo);
                                    if (changedParameter.Count > 0)
                                    {
                                        // EnabledObjectTypes 변경 시 OpenAppImageTransfer 설정을 카메라에 반영한다.
                                        if (changedParameter.Contains("EnabledObjectTypes"))
                                        {
                                            // Built only for the log line: a null entry list or
                                            // null type list becomes empty, and types are
                                            // flattened and sorted, so entries with
                                            // ["person","car"] and ["bus"] log as
                                            // "bus,car,person".
                                            var aiTypes = wiseAICamInfo.AppImageTransferEntries?
                                                .SelectMany(en => en.EnabledObjectTypes ?? new System.Collections.Generic.List<string>())
                                                .OrderBy(x => x)
                                                .ToList()
                                                ?? new System.Collections.Generic.List<string>();

                                            m_logger.WriteDebug($"[WiseAI] Push imagetransfer - Camera={cam.Name}, types=[{string.Join(",", aiTypes)}]");
                                            _ = m_featureChecker?.ApplyOpenAppImageTransferAsync(wiseAICamInfo, Engine);
                                        }

                                        // EnabledSoundTypes 변경 시 OpenAppSoundClassification 설정을 카메라에 반영한다.
                                        if (changedParameter.Contains("EnabledSoundTypes"))
                                        {
                                            var soundTypes = wiseAICamInfo.AppSoundClassificationEntries?
                                                .SelectMany(en => en.EnabledSoundTypes ?? new System.Collections.Generic.List<string>())
                                                .OrderBy(x => x)
                                                .ToList()
                                                ?? new System.Collections.Generic.List<string>();

                                            m_logger.WriteDebug($"[SoundClassification] Push - Camera={cam.Name}, types=[{string.Join(",", soundTypes)}]");
                                            _ = m_featureChecker?.ApplyOpenAppSoundClassificationAsync(wiseAICamInfo, Engine);
                                        }

                                        // The module's camera info is refreshed only when
                                        // parameters or fisheye settings changed; otherwise it
                                        // keeps its current CameraConfigInfo.
                                        module.UpdateCamInfo(wiseAICamInfo);
                                    }
                                    // Fisheye 설정만 바뀐 경우 모듈의 카메라 정보만 갱신한다.
                                    else if (isFisheyeChanged)
                                    {
                                        module.UpdateCamInfo(wiseAICamInfo);
                                    }

                                    // An RTSP change disposes and removes the module without
                                    // breaking out, so bNeedModuleOpen stays true and a fresh
                                    // module is opened below with the new settings.
                                    if (isRtspChanged)
                                    {
                                        module.Dispose();
                                        lstAICameraMetadataModule.Remove(module);
                                        m_liveEventMonitorHelperModule.RemoveLiveEventSender(module.CameraConfigInfo.Guid);
                                    }
                                    else
                                    {
                                        // An unchanged RTSP setup keeps the existing module and
                                        // stops the search, so no second module is created for
                                        // this camera.
                                        bNeedModuleOpen = false;
                                        break;
                                    }
                                }
                            }
                        }

                        if (bNeedModuleOpen)
                        {
                            Genetec.Sdk.Entities.VideoUnit unit = null;

                            LiveEventSender<Guid> liveEventSender = null;
                            // wiseAICamInfo is non-null with UseAISearch true here, because the
                            // other cases continued earlier; a camera that is not an AI channel
                            // gets no module, yet "Add Cam List" is still logged.
                            if (wiseAICamInfo.IsAIChannel)
                            {
                                if (wiseAICamInfo.UseAISearch)
                                {
                                    liveEventSender = m_liveEventMonitorHelperModule.CreateLiveEventSender(wiseAICamInfo.Guid);
                                    // The module receives the single-camera refresh callback, its
                                    // own live event sender and the sound DB location manager;
                                    // OscarSdkService is set through the initializer.
                                    var module = new AICameraMetadataModule(wiseAICamInfo, RefreshSingleCameraAttributesAsync, liveEventSender, m_dbLocationManagerSound)
                                    {
                                        OscarSdkService = m_oscarService
                                    };
                                    m_logger.WriteDebug($"[Fisheye] New module added - Camera={wiseAICamInfo.CameraName}, initialDegree={wiseAICamInfo.FisheyeRotateDegree}");
                                    // The module is listed before its stream opens, so other paths
                                    // can already see or dispose it during the await, which has to
                                    // run outside the lock.
                                    lock (m_lockLstAICameraMetadataModule)
                                    {
                                        lstAICameraMetadataModule.Add(module);
                                    }
                                    unit = Engine.GetEntity(cam.Unit) as Genetec.Sdk.Entities.VideoUnit;
                                    var rtspInfoInitial = GetRtspInfo(unit, wiseAICamInfo);
                                    // When GetRtspInfo returns null the module stays registered
                                    // without an open stream.
                                    if (rtspInfoInitial != null)
                                    {
                                        m_logger.WriteDebug($"[OpenRtsp] Reason: ConfigChanged, Camera: {wiseAICamInfo.CameraName}, Url: {rtspInfoInitial.RtspUrl}, UseAISearch: {wiseAICamInfo.UseAISearch}");
                                        // Cameras are opened one after another, so a slow OpenRtsp
                                        // delays the processing of every later camera row.
                                        await module.OpenRtsp(rtspInfoInitial, wiseAICamInfo.UseAISearch);
                                    }
                                }
                            }

                            m_logger.WriteDebug($"Add Cam List - " + cam.Name);
                        }
                    }
                }

                lock (m_lockLstAICameraMetadataModule)
                {
                    m_logger.WriteDebug($"UpdateCameraList done - modules={lstAICameraMetadataModule.Count}");
                }


            }
            catch (Exception e)
            {
                m_logger.WriteError($"Exception " + e.ToString());
            }
        }
        #endregion

        #region Fisheye helper methods
        /// <summary>
        /// Walks the cameras one at a time, reading each camera's current fisheye rotation and
        /// writing the configured degree only when the two differ.
        /// </summary>
        private async Task SyncFisheyeRotationForActivatedCameras(IEnumerable<CameraInfo> activatedCameras)
        {
            if (activatedCameras == null)
            {
                return;
            }

            // Null entries are dropped, and the list is built once, before any await.
            List<CameraInfo> cameraList = activatedCameras.Where(c => c != null).ToList();

            foreach (var camInfo in cameraList)
            {
                int targetDegree = camInfo.FisheyeRotateDegree;

                // targetDegree 가 int.MinValue 이면 적용할 값이 없으므로 건너뛴다.
                if (targetDegree == int.MinValue)
                {
                    continue;
                }

                // Checked on each pass, so a null feature checker skips every camera without
                // reading anything.
                if (m_featureChecker == null)
                {
                    continue;
                }

                // ① 현재 회전 값 조회
                var (success, currentDegree, httpStatus) = await m_featureChecker.GetCurrentFisheyeRotationAsync(camInfo, Engine);
                // A failed read or an unknown current value skips the camera, so nothing is pushed
                // when the current state cannot be confirmed.
                if (!success || currentDegree == int.MinValue)
                {
                    m_logger.WriteDebug($"[Fisheye] Read failed - Camera: {camInfo.CameraName}, status={httpStatus}");
                    continue;
                }

                // ② 현재 값과 FisheyeRotateDegree 가 다르면 적용
                if (currentDegree != targetDegree)
                {
                    m_logger.WriteDebug($"[Fisheye] Push degree - Camera={camInfo.CameraName}, current={currentDegree}, target={targetDegree}");
                    await m_featureChecker.ApplyRotateInPlaceAsync(camInfo, Engine, targetDegree);
                }
            }
        }
        #endregion

        #region AICameraServiceWorker - metadata module cleanup for deleted cameras
        /// <summary>
        /// Removes only the first module whose camera entity Engine.GetEntity no longer finds,
        /// because of the break; further deleted cameras are handled by later calls.
        /// </summary>
        public void DeleteMetadataModule()
        {
            lock (m_lockLstAICameraMetadataModule)
            {
                foreach (var module in lstAICameraMetadataModule.ToArray())
                {
                    if (Engine.GetEntity(module.CameraConfigInfo.Guid) == null)
                    {
                        module.Dispose();
                        lstAICameraMetadataModule.Remove(module);
                        m_liveEventMonitorHelperModule.RemoveLiveEventSender(module.CameraConfigInfo.Guid);
                        m_logger.WriteDebug("Delete Cam List - Deleted Camera");
                        break;
                    }

                }
            }

        }
        #endregion

        #region AICameraServiceWorker - threads
        /// <summary>
        /// _stop is cleared first so new threads do not exit at once, and the queues are created
        /// before the write threads that consume them; the cleanup and analyze timers are set after
        /// the cleanup thread has started.
        /// </summary>
        public void RunWorkerThreads()
        {
            _stop = false;
            InitializeDbWriteQueues();
            UpdateWriteLaneWorkRunningStatus();
            RunThreadUpdate();
            RunThreadXmlParse();
            RunThreadEventSend();
            RunThreadEventWrite();
            RunThreadVectorWrite();
            RunThreadSnapshotWrite();
            RunThreadDebugLog();
            RunThreadCleanupDB();
            SetCleanupDBTimer();
            RunThreadWatchDog();
            SetAnalyzeDBTimer();
        }

        /// <summary>
        /// Unlike the write-lane starters, this and the parse, send, debug-log, watchdog and
        /// cleanup starters create a new thread on every call without checking for a running one.
        /// </summary>
        private void RunThreadUpdate()
        {
            _threadUpdate = new Thread(RunUpdate);
            _threadUpdate.Name = "AICameraServiceWorker Thread Update status";
            _threadUpdate.Start();
            m_logger.WriteDebug("Run : RunThreadUpdate");

        }

        private void RunThreadXmlParse()
        {
            _threadXmlParse = new Thread(RunXmlParse);
            _threadXmlParse.Name = "AICameraServiceWorker Thread Xml Parse";
            _threadXmlParse.Start();
            m_logger.WriteDebug("Run : RunXmlParse");

        }

        private void RunThreadEventSend()
        {
            _threadEventSend = new Thread(RunEventSend);
            _threadEventSend.Name = "AICameraServiceWorker Thread Event Send";
            _threadEventSend.Start();
            m_logger.WriteDebug("Run : RunEventSend");

        }

        private void RunThreadEventWrite()
        {
            // If the previous write thread is still alive it is kept, so a restart before the old
            // lane finishes does not add a second consumer on the same queue.
            if (_threadEventWrite != null && _threadEventWrite.IsAlive)
                return;

            _threadEventWrite = new Thread(RunEventWrite);
            _threadEventWrite.Name = "AICameraServiceWorker Thread Event Write";
            _threadEventWrite.Start();
            m_logger.WriteDebug("Run : RunEventWrite");

        }

        private void RunThreadVectorWrite()
        {
            if (_threadVectorWrite != null && _threadVectorWrite.IsAlive)
                return;

            _threadVectorWrite = new Thread(RunVectorWrite);
            _threadVectorWrite.Name = "AICameraServiceWorker Thread Vector Write";
            _threadVectorWrite.Start();
            m_logger.WriteDebug("Run : RunVectorWrite");
        }

        private void RunThreadSnapshotWrite()
        {
            if (_threadSnapshotWrite != null && _threadSnapshotWrite.IsAlive)
                return;

            _threadSnapshotWrite = new Thread(RunSnapshotWrite);
            _threadSnapshotWrite.Name = "AICameraServiceWorker Thread Snapshot Write";
            _threadSnapshotWrite.Start();
            m_logger.WriteDebug("Run : RunSnapshotWrite");
        }

        private void RunThreadDebugLog()
        {
            _threadDebugLog = new Thread(RunDebugLog);
            _threadDebugLog.Name = "Debug Log";
            _threadDebugLog.Start();
            m_logger.WriteDebug("Run : RunDebugLog");

        }

        private void RunThreadWatchDog()
        {
            _threadWatchdog = new Thread(RunWatchdog);
            _threadWatchdog.Name = "AICameraWerviceWorker Thread Watchdog";
            _threadWatchdog.Start();
            m_logger.WriteDebug("Run : RunWatchdog");

        }

        private void RunThreadCleanupDB()
        {
            _threadCleanupDB = new Thread(RunCleanupDB);
            _threadCleanupDB.Name = "Delete DB";
            _threadCleanupDB.Start();
            m_logger.WriteDebug("Run : RunThreadCleanupDB");

        }

        /// <summary>
        /// Calling this again while _stop is set returns at once; the flag is set before the wait,
        /// and the final debug log is written only after WaitForWriteLaneShutdown returns.
        /// </summary>
        public void CloseWorkerThreads()
        {
            if (_stop)
            {
                return;
            }

            _stop = true;

            m_logger.WriteInfo($"Write-lane shutdown requested; stop accepting new lane work before drain. {DescribeWriteLaneState()}");
            UpdateWriteLaneWorkRunningStatus();
            WaitForWriteLaneShutdown();

            m_logger.WriteDebug("CloseWorkerThreads");
        }

        /// <summary>
        /// A queue is rebuilt only when it is missing or already marked complete for adding, so an
        /// open queue keeps its pending batches. Each queue is FIFO over a ConcurrentQueue and
        /// bounded by DbWriteQueueCapacity, so Add blocks while it is full.
        /// </summary>
        private void InitializeDbWriteQueues()
        {
            if (_eventWriteQueue == null || _eventWriteQueue.IsAddingCompleted)
                _eventWriteQueue = new BlockingCollection<List<AICameraEvent>>(new ConcurrentQueue<List<AICameraEvent>>(), DbWriteQueueCapacity);

            if (_vectorWriteQueue == null || _vectorWriteQueue.IsAddingCompleted)
                _vectorWriteQueue = new BlockingCollection<List<AICameraEvent>>(new ConcurrentQueue<List<AICameraEvent>>(), DbWriteQueueCapacity);

            if (_snapshotWriteQueue == null || _snapshotWriteQueue.IsAddingCompleted)
                _snapshotWriteQueue = new BlockingCollection<Tuple<string, List<AICameraEvent>>>(new ConcurrentQueue<Tuple<string, List<AICameraEvent>>>(), DbWriteQueueCapacity);
        }

        /// <summary>
        /// Builds a one-line diagnostic string for logs. With a null or empty batch the batch
        /// fields are empty or 0. First and last times come from batch positions, not min and max,
        /// in round-trip "O" format; three events from two cameras give batchCount=3 and
        /// cameraCount=2.
        /// </summary>
        private string DescribeWriteLaneState(List<AICameraEvent> batch = null)
        {
            int batchCount = batch?.Count ?? 0;
            // The field labelled cameraGuid holds the first event's CameraName.
            string cameraGuid = batchCount > 0 ? batch[0].CameraName.ToString() : string.Empty;
            string firstEventUtc = batchCount > 0 ? batch[0].EventDateTime.ToString("O", CultureInfo.InvariantCulture) : string.Empty;
            string lastEventUtc = batchCount > 0 ? batch[batchCount - 1].EventDateTime.ToString("O", CultureInfo.InvariantCulture) : string.Empty;
            int cameraCount = batchCount > 0 ? batch.Select(evt => evt.CameraName).Distinct().Count() : 0;

            return $"batchCount={batchCount}, " +
                   $"cameraGuid={cameraGuid}, " +
                   $"firstEventUtc={firstEventUtc}, " +
                   $"lastEventUtc={lastEventUtc}, " +
                   $"cameraCount={cameraCount}, " +
                   $"pendingLaneWorkCount={Volatile.Read(ref _pendingDbWriteBatchCount)}, " +
                   $"eventQueueDepth={GetEventWriteQueueDepth()}, " +
                   $"vectorQueueDepth={GetVectorWriteQueueDepth()}, " +
                   $"snapshotQueueDepth={GetSnapshotWriteQueueDepth()}, " +
                   $"eventLaneInFlight={GetEventLaneInFlightCount()}, " +
                   $"vectorLaneInFlight={GetVectorLaneInFlightCount()}, " +
                   $"snapshotLaneInFlight={GetSnapshotLaneInFlightCount()}, " +
                   $"writeLaneWorkInProgress={IsWriteLaneWorkRunning}, " +
                   $"eventLaneAlive={_threadEventWrite?.IsAlive ?? false}, " +
                   $"vectorLaneAlive={_threadVectorWrite?.IsAlive ?? false}, " +
                   $"snapshotLaneAlive={_threadSnapshotWrite?.IsAlive ?? false}, " +
                   $"stopRequested={_stop}";
        }

        private int GetEventWriteQueueDepth()
        {
            // Reports 0 while the queue has not been created yet.
            return _eventWriteQueue?.Count ?? 0;
        }

        private int GetVectorWriteQueueDepth()
        {
            return _vectorWriteQueue?.Count ?? 0;
        }

        private int GetSnapshotWriteQueueDepth()
        {
            return _snapshotWriteQueue?.Count ?? 0;
        }

        private int GetEventLaneInFlightCount()
        {
            // Volatile.Read returns the latest value written by the lane threads without taking a
            // lock.
            return Volatile.Read(ref _eventLaneInFlightCount);
        }

        private int GetVectorLaneInFlightCount()
        {
            return Volatile.Read(ref _vectorLaneInFlightCount);
        }
        #endregion
    }
}
