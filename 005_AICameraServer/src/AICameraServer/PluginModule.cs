/*
 * Part of a Security Center plugin that serves AI camera metadata: it holds the worker threads,
 * timers and bounded database write queues, lock-guarded flags, and the core services the other
 * partial files use. Status flags and queue counters are exposed to other services through
 * explicit IDbOperationStatusProvider members. Cameras with no metadata module get their features
 * re-checked and any changes are merged into a new configuration that is saved against the
 * InternalVersion read under the config lock. It also builds the RTSP connection info for a camera
 * from its video unit's IP address, RTSP port and channel number.
 */
using AICameraCommon;
using AICameraServer.LiveEventMonitor;
using AICameraServer.Modules;
using AICameraServer.Services;
using Genetec.Sdk;
using Genetec.Sdk.Entities;
using ObmeLia.Persistence;
using ObmeLia.Persistence.Models;
using PriviTec.LiveEventMonitor;
using PriviTec.Log;
using PriviTec.MetadataModule;
using PriviTec.Models;
using PriviTec.Utils;
using NLog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ILoggerExtensions = PriviTec.Log.PluginLoggerExtension;
using SysPath = System.IO.Path;

namespace AICameraServer
{
    [Genetec.Sdk.Plugin.PluginProperty(typeof(AICameraPluginDescriptor))]
    public partial class PluginModule : Genetec.Sdk.Plugin.Plugin, ILiveEventMonitorModule, IDbOperationStatusProvider
    {
        /// <summary>
        /// Created in CreateLiveEventSenderManager; RequestLiveEventMonitor relies on that call
        /// having happened first.
        /// </summary>
        private HelperModule m_liveEventMonitorHelperModule = null!;

        /// <summary>
        /// Shared stop flag with no lock or volatile marker.
        /// </summary>
        private bool _stop = false;

        /// <summary>
        /// Handles for the plugin's long-running worker threads; each stays null until its thread
        /// is created.
        /// </summary>
        private Thread? _threadUpdate;
        private Thread? _threadXmlParse;
        private Thread? _threadEventSend;
        private Thread? _threadEventWrite;
        private Thread? _threadVectorWrite;
        private Thread? _threadSnapshotWrite;
        private Thread? _threadWatchdog;
        private Thread? _threadDebugLog;
        private Thread? _threadCleanupDB;
        private Thread? _threadMoveDBFiles;

        private System.Threading.Timer? _cleanUpDBTimer;
        private System.Threading.Timer? _DBAnalyzerTimer;

        private bool m_isThreadMoveDBFilesRunning = false;
        /// <summary>
        /// Idle wait of 2000 ms, i.e. two seconds.
        /// </summary>
        private const int EventSendIdleSleepMilliseconds = 2000;
        /// <summary>
        /// Capacity for the BlockingCollection write queues; when a bounded queue is full, Add
        /// blocks the producer until a consumer takes an item.
        /// </summary>
        private const int DbWriteQueueCapacity = 1024;
        /// <summary>
        /// Each item is a whole batch of events, so queue depth counts batches rather than single
        /// events.
        /// </summary>
        private BlockingCollection<List<AICameraEvent>> _eventWriteQueue;
        private BlockingCollection<List<AICameraEvent>> _vectorWriteQueue;
        /// <summary>
        /// The Tuple pairs a string key with the event batch it belongs to.
        /// </summary>
        private BlockingCollection<Tuple<string, List<AICameraEvent>>> _snapshotWriteQueue;
        private string? _activeEventWriteDbPath;
        private string? _activeVectorWriteDbPath;
        private string? _activeEventWriteTempDbPath;
        private string? _activeVectorWriteTempDbPath;
        private string? _latestEventHourBucket;
        private string? _latestVectorHourBucket;
        private string? _eventWritePendingOpenReason;
        private string? _vectorWritePendingOpenReason;
        private int _pendingDbWriteBatchCount;
        private int _eventLaneInFlightCount;
        private int _vectorLaneInFlightCount;
        private int _snapshotLaneInFlightCount;
        /// <summary>
        /// 50 * 1024 * 1024 = 52,428,800 bytes.
        /// </summary>
        private const long RollingSnapshotMaxBytes = 50L * 1024L * 1024L;
        /// <summary>
        /// Reads and writes go through m_lockRunMoveDBFiles so every thread sees the latest value
        /// of the backing flag.
        /// </summary>
        private bool IsThreadMoveDBFilesRunning
        {
            get
            {
                bool _b = false;

                lock (m_lockRunMoveDBFiles)
                {
                    _b = m_isThreadMoveDBFilesRunning;
                }

                return _b;
            }
            set
            {
                lock (m_lockRunMoveDBFiles)
                {
                    m_isThreadMoveDBFilesRunning = value;
                }
            }
        }

        private bool m_isCleanupDBTimerCallbackRunning = false;
        private bool m_isCheckMaxSizeAndCleanupRunning = false;
        private bool m_isWriteLaneWorkRunning = false;

        /// <summary>
        /// This flag and the two that follow share m_lockCleanupOperations, so each read or write
        /// of them is serialized on that single lock.
        /// </summary>
        private bool IsCleanupDBTimerCallbackRunning
        {
            get
            {
                bool val = false;
                lock (m_lockCleanupOperations)
                {
                    val = m_isCleanupDBTimerCallbackRunning;
                }
                return val;
            }
            set
            {
                lock (m_lockCleanupOperations)
                {
                    m_isCleanupDBTimerCallbackRunning = value;
                }
            }
        }

        private bool IsCheckMaxSizeAndCleanupRunning
        {
            get
            {
                bool val = false;
                lock (m_lockCleanupOperations)
                {
                    val = m_isCheckMaxSizeAndCleanupRunning;
                }
                return val;
            }
            set
            {
                lock (m_lockCleanupOperations)
                {
                    m_isCheckMaxSizeAndCleanupRunning = value;
                }
            }
        }

        private bool IsWriteLaneWorkRunning
        {
            get
            {
                bool val = false;
                lock (m_lockCleanupOperations)
                {
                    val = m_isWriteLaneWorkRunning;
                }
                return val;
            }
            set
            {
                lock (m_lockCleanupOperations)
                {
                    m_isWriteLaneWorkRunning = value;
                }
            }
        }
        /***********************************************
		 * Plugin module
		 ***********************************************/
        private OscarSdkService m_oscarService = null!;
        private PluginConfig m_pluginConfig = null!;
        private BroadcastManager m_broadcastManager = null!;
        private QueryManager m_queryManager = null!;

        /// <summary>
        /// Public and unsynchronized; set after a successful configuration save in
        /// RefreshNonAICameraFeatures.
        /// </summary>
        public bool bModifiedPluginSetting = false;

        private Task? m_postMigrationTask;

        // Feature check services
        private FeatureChecker m_featureChecker = null!;
        private FeaturesCheckTimer m_featuresCheckTimer = null!;

        /// <summary>
        /// Static, so every instance in the process shares this logger.
        /// </summary>
        private static Logger m_logger = null!;

        /// <summary>
        /// Win32 API that reads a key from an INI file section into the StringBuilder, returning
        /// def when the key is missing.
        /// </summary>
        [DllImport("kernel32", EntryPoint = "GetPrivateProfileString")]
        private static extern int GetPrivateProfileString(string section, string key, string def,
            StringBuilder retVal, int size, string filePath);

        /// <summary>
        /// Explicit interface members let status services read these flags and queue counts without
        /// making them public on PluginModule.
        /// </summary>
        bool IDbOperationStatusProvider.IsThreadMoveDbFilesRunning => IsThreadMoveDBFilesRunning;
        bool IDbOperationStatusProvider.IsCleanupDBTimerCallbackRunning => IsCleanupDBTimerCallbackRunning;
        bool IDbOperationStatusProvider.IsCheckMaxSizeAndCleanupRunning => IsCheckMaxSizeAndCleanupRunning;
        bool IDbOperationStatusProvider.IsREIDFaceVectorCleanupRunning => REIDFaceModeManager.IsREIDFaceVectorCleanupRunning;
        bool IDbOperationStatusProvider.IsWriteLaneWorkRunning => IsWriteLaneWorkRunning;
        int IDbOperationStatusProvider.EventWriteQueueDepth => GetEventWriteQueueDepth();
        int IDbOperationStatusProvider.VectorWriteQueueDepth => GetVectorWriteQueueDepth();
        int IDbOperationStatusProvider.EventWriteInFlightCount => GetEventLaneInFlightCount();
        int IDbOperationStatusProvider.VectorWriteInFlightCount => GetVectorLaneInFlightCount();
        /// <summary>
        /// Hands out the actual lock object, so callers that lock it serialize with this plugin's
        /// own database work.
        /// </summary>
        object IDbOperationStatusProvider.GetGlobalDbOperationLock()
        {
            return m_globalDbOperationLock;
        }
        private void CreateLiveEventSenderManager()
        {
            m_liveEventMonitorHelperModule = new HelperModule(this.Engine, m_broadcastManager);
        }

        /// <summary>
        /// Forwards to the helper module.
        /// </summary>
        public Task<LiveEventMonitorResponse> RequestLiveEventMonitor(LiveEventMonitorConfigurationModel configuration, Guid requestClientId)
        {
            return m_liveEventMonitorHelperModule.RequestLiveEventMonitor(configuration, requestClientId);
        }

        /// <summary>
        /// Rechecks the features of activated cameras that have no metadata module
        /// and saves the plugin configuration when any camera changed.
        /// </summary>
        private async Task RefreshNonAICameraFeatures(PluginConfig pluginConfig)
        {
            try
            {
                // A null config and an empty camera list are both treated as nothing to refresh.
                if (pluginConfig?.lstActivateCamera == null || pluginConfig.lstActivateCamera.Count == 0)
                {
                    ILoggerExtensions.WriteDebug(m_logger, "[RefreshNonAI] No activated cameras");
                    return;
                }

                HashSet<Guid> moduleCameraGuids;
                // The module Guids are copied into a set under the lock so the await-heavy loop
                // below never holds m_lockLstAICameraMetadataModule.
                lock (m_lockLstAICameraMetadataModule)
                {
                    moduleCameraGuids = new HashSet<Guid>(
                        lstAICameraMetadataModule.Select(m => m.CameraConfigInfo.Guid));
                }

                // A camera counts as non-AI here only because no metadata module exists for its
                // Guid.
                var nonAICameras = pluginConfig.lstActivateCamera
                    .Where(c => !moduleCameraGuids.Contains(c.Guid))
                    .ToList();

                if (nonAICameras.Count == 0)
                {
                    ILoggerExtensions.WriteDebug(m_logger, "[RefreshNonAI] All cameras have modules - skip");
                    return;
                }

                ILoggerExtensions.WriteDebug(m_logger, $"[RefreshNonAI] Refreshing {nonAICameras.Count} non-module cameras");

                var updatedCameras = new Dictionary<Guid, CameraInfo>();
                bool anyChanged = false;

                foreach (var camInfo in nonAICameras)
                {
                    try
                    {
                        // Cameras are checked one after another; a missing face mode defaults to
                        // NotConsented_Off.
                        var (checkResult, status, _) = await m_featureChecker.CheckSingleCamera(
                            camInfo, this.Engine, pluginConfig.REIDFaceModeInfo?.REIDFaceMode ?? PriviTec.Models.REIDFaceMode.NotConsented_Off);

                        // A null check result means the camera could not be queried, and its old
                        // info is kept.
                        if (checkResult != null)
                        {
                            if (IsCameraAttributeChanged(camInfo, checkResult))
                            {
                                updatedCameras[camInfo.Guid] = checkResult;
                                anyChanged = true;
                                ILoggerExtensions.WriteDebug(m_logger, $"[RefreshNonAI] Camera changed - Camera={camInfo.CameraName}");
                            }
                            else
                            {
                                ILoggerExtensions.WriteDebug(m_logger, $"[RefreshNonAI] No changes detected - Camera={camInfo.CameraName}");
                            }
                        }
                        else
                        {
                            ILoggerExtensions.WriteDebug(m_logger, $"[RefreshNonAI] Refresh failed (status={status}) - Camera={camInfo.CameraName}");
                        }
                    }
                    catch (Exception ex)
                    {
                        // Per-camera catch, so one failing camera does not stop the remaining
                        // checks.
                        ILoggerExtensions.WriteError(m_logger, $"[RefreshNonAI] Exception - Camera={camInfo.CameraName}: {ex}");
                    }
                }

                if (anyChanged)
                {
                    var role = this.Engine.GetEntity(this.PluginGuid) as Role;
                    if (role != null)
                    {
                        // Merging walks the original list, so camera order is preserved and only
                        // changed cameras are swapped, e.g. A, B, C with B changed gives A, B', C.
                        var mergedCameras = new List<CameraInfo>(pluginConfig.lstActivateCamera.Count);
                        foreach (var cam in pluginConfig.lstActivateCamera)
                        {
                            if (updatedCameras.TryGetValue(cam.Guid, out var updatedCam))
                                mergedCameras.Add(updatedCam);
                            else
                                mergedCameras.Add(cam);
                        }

                        Guid internalGuid;
                        // Only the version read happens under the lock; the merged camera list
                        // comes from the pluginConfig argument.
                        lock (m_lockPluginConfig)
                        {
                            internalGuid = m_pluginConfig.InternalVersion;
                        }
                        // All settings apart from the cameras are copied from the argument, with a
                        // new Guid as the last constructor argument.
                        var saveConfig = new PluginConfig(
                            pluginConfig.Version,
                            mergedCameras,
                            pluginConfig.lstExternalDevice,
                            pluginConfig.CustomEventId,
                            pluginConfig.dBSettings,
                            pluginConfig.REIDFaceModeInfo,
                            Guid.NewGuid());

                        // The code logs a false return as a version mismatch;
                        // bModifiedPluginSetting is set only on success.
                        if (SavePluginConfiguration(role, saveConfig, internalGuid))
                        {
                            bModifiedPluginSetting = true;
                            ILoggerExtensions.WriteDebug(m_logger, "[RefreshNonAI] Config saved, bModifiedPluginSetting=true");
                        }
                        else
                        {
                            ILoggerExtensions.WriteDebug(m_logger, "[RefreshNonAI] Config save failed (version mismatch)");
                        }
                    }
                }
                else
                {
                    ILoggerExtensions.WriteDebug(m_logger, "[RefreshNonAI] No changes detected - skip save");
                }
            }
            catch (Exception ex)
            {
                ILoggerExtensions.WriteError(m_logger, $"[RefreshNonAI] Exception: {ex}");
            }
        }

        private RtspInfo? GetRtspInfo(VideoUnit? videoUnit, CameraInfo camInfo)
        {

            // Without an IP address no URL can be formed, so the caller gets null.
            if (videoUnit == null || string.IsNullOrWhiteSpace(videoUnit.IPAddress))
            {
                ILoggerExtensions.WriteDebug(m_logger, $"Failed to make rtsp info");
                return null;
            }
            if (camInfo.Guid.ToString().Length < 8)
            {
                ILoggerExtensions.WriteDebug(m_logger, $"Abnormal camera Guid");
                return null;
            }

            // The channel number comes from the camera Guid; if it cannot be extracted the method
            // returns null.
            if (!SDKHelper.SDKExtensions.TryGetChannel(camInfo.Guid, out uint channel))
            {
                ILoggerExtensions.WriteDebug(m_logger, $"Failed to parse channel");
                return null;
            }
            string rtsp_url = $"rtsp://{videoUnit.IPAddress}:{camInfo.RtspPort}/{channel}/profile2/media.smp";

            string faceRecognition;
            // Both Off variants map to "Off"; every other face mode maps to "On".
            if (camInfo.REIDFaceMode == PriviTec.Models.REIDFaceMode.Consented_Off || camInfo.REIDFaceMode == PriviTec.Models.REIDFaceMode.NotConsented_Off)
            {
                faceRecognition = "Off";
            }
            else
            {
                faceRecognition = "On";
            }

            ILoggerExtensions.WriteDebug(m_logger, $"FaceRecognition: {faceRecognition}, Url: rtsp://{videoUnit.IPAddress}:{camInfo.RtspPort}/{channel}/profile2/media.smp");

            // The stored UserId and Password are decrypted before use, and both REID modes are
            // passed through unchanged.
            return new RtspInfo()
            {
                RtspUrl = rtsp_url,
                Id = StrongPW.DecryptPassword(camInfo.UserId, null),
                Password = StrongPW.DecryptPassword(camInfo.Password, null),
                Title = videoUnit.Name,
                ReIDPersonMode = camInfo.REIDPersonMode,
                ReIDFaceMode = camInfo.REIDFaceMode
            };
        }
    }
}
