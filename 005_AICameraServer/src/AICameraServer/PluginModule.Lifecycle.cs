/*
 * Runs the plug-in's lifetime. Loading registers the services and hooks the engine events.
 * Starting loads the configuration, points the database managers at its path, starts the
 * background migration, opens the cameras and only then starts the worker threads; disposing
 * unhooks the events, closes the cameras and waits for each thread in turn. The worker loops poll
 * the _stop flag and read the camera modules through a locked copy; the event-send loop batches
 * module events for the write lanes, whose vector and snapshot loops drain their queues even after
 * stop. Maintenance deletes whole day folders under the global database lock, by age on a daily
 * timer and by size every ten minutes.
 */
using AICameraCommon;
using AICameraServer.AudioClip;
using AICameraServer.LiveEventMonitor;
using AICameraServer.Modules;
using AICameraServer.Services;
using Genetec.Sdk;
using Genetec.Sdk.Actions.CustomAction;
using Genetec.Sdk.Entities;
using Genetec.Sdk.Entities.Utilities;
using Genetec.Sdk.EventsArgs;
using Genetec.Sdk.Plugin;
using NLog;
using ObmeLia.Persistence.Models;
using ObmeLia.Persistence.Modules;
using PriviTec.Log;
using PriviTec.MetadataModule;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Language = PriviTec.Localization.Language;

namespace AICameraServer
{
    public partial class PluginModule : Plugin, ILiveEventMonitorModule, IDbOperationStatusProvider
    {
        #region Private Members
        /// <summary>
        /// Guards every read and replacement of m_pluginConfig; readers copy the reference or a
        /// value under it and then work outside the lock.
        /// </summary>
        private readonly object m_lockPluginConfig = new object();
        /// <summary>
        /// Guards lstAICameraMetadataModule; worker threads iterate only the copy returned by
        /// GetMetadataModules, never the list itself.
        /// </summary>
        private readonly object m_lockLstAICameraMetadataModule = new object();
        private readonly object m_lockRunMoveDBFiles = new object();
        private readonly object m_lockCleanupOperations = new object();
        /// <summary>
        /// Taken around each day-folder deletion and handed to StorageOperationAdmission, so
        /// deletions and the storage admission use the same lock object.
        /// </summary>
        private readonly object m_globalDbOperationLock = new object();

        private List<AICameraMetadataModule> lstAICameraMetadataModule = new List<AICameraMetadataModule>();

        private readonly DbManager m_pluginDbManager = new DbManager(DBLocationManager.Instance, Migration.DatabaseVersion.Instance);
        private readonly DBLocationManagerSound m_dbLocationManagerSound = new DBLocationManagerSound();

        // write lanes: the handle of the latest hour's database, and the one of an older hour's (forward tail)
        private readonly SQLiteDbManager _eventWriteDbManager = new SQLiteDbManager();
        private readonly SQLiteDbManager _eventWriteTempDbManager = new SQLiteDbManager();
        /// <summary>
        /// The vector lane passes _vectorWriteDbManager and _vectorWriteTempDbManager to
        /// AddVectorObjectInfo together with their active paths by ref, and calls
        /// ResetVectorWriteConnection after a failure or at shutdown.
        /// </summary>
        private readonly SQLiteDbManager _vectorWriteDbManager = new SQLiteDbManager();
        private readonly SQLiteDbManager _vectorWriteTempDbManager = new SQLiteDbManager();

        private const int XmlParseSleepMilliseconds = 100;
        private const int UpdateSleepMilliseconds = 500;
        private const int WatchdogSleepMilliseconds = 5000;
        /// <summary>
        /// Loops wait through SleepWhileRunning in 500 ms naps, so a one-minute wait is 120 naps
        /// and a stop is noticed within one nap.
        /// </summary>
        private const int DebugLogSleepMilliseconds = 60 * 1000;
        private const int CleanupDBSleepMilliseconds = 10 * 60 * 1000;
        #endregion

        #region Lifetime Management

        /// <inheritdoc />
        protected override void OnPluginLoaded()
        {
            // Inform the Config Tool the entity is loading
            ModifyPluginState(new PluginStateEntry("RoleLoaded", "Plugin is starting") { IsWarning = true });

            LogConfiguration.Load("AICameraServer");
            m_logger = LogManager.GetCurrentClassLogger();

            m_logger.WriteInfo("Logger started on Server");

            // Services are created before the engine handlers are hooked, since the invalidation
            // handler reaches m_storageCleanupCoordinator.
            RegisterDependencies();

            //Init Language, Apply language is done by SDK
            Language.GetInstance().InitLanguage();
            // Applies the SDK's current culture to the plug-in's own localisation.
            Language.GetInstance().SetLanguage(Genetec.Sdk.Language.CurrentCulture);

            Engine.EntitiesInvalidated += EngineOnEntitiesInvalidated;
            Engine.ActionReceived += EngineOnActionReceived;
        }

        private void RegisterDependencies()
        {
            m_broadcastManager = new BroadcastManager(Engine, PluginGuid);
            m_queryManager = new QueryManager(Engine, PluginGuid, m_pluginDbManager, null, m_broadcastManager, this);
            m_featureChecker = new FeatureChecker();
            m_oscarService = new OscarSdkService();
            // The timer receives SavePluginConfiguration as a callback, so it can store
            // configuration changes itself.
            m_featuresCheckTimer = new FeaturesCheckTimer(Engine, PluginGuid, SavePluginConfiguration);
            CreateStorageMaintenance();
            // Must follow CreateStorageMaintenance, which creates the admission; before that call
            // the field is still unset.
            m_queryManager.StorageOperationAdmission = m_storageOperationAdmission;
            CreateLiveEventSenderManager();
        }

        /// <summary>
        /// Called when the plugin is started.
        /// </summary>
        protected override async void OnPluginStart()
        {
            // Inform the Config Tool the entity initialized properly
            ModifyPluginState(new PluginStateEntry("RoleLoaded", "Plugin is up and running"));

            // The configuration must be loaded before the feature timer and the path read below
            // use it; without a stored one, the defaults are used.
            LoadPluginConfiguration();
            m_featuresCheckTimer.Load();

            string dbPath;
            lock (m_lockPluginConfig)
            {
                dbPath = m_pluginConfig.dBSettings.DBPath;
            }
            // The path is copied under the lock, and the managers are pointed at it outside the
            // lock, keeping the lock short.
            m_pluginDbManager.SetDBPath(dbPath);
            m_dbLocationManagerSound.SetBasePath(dbPath);
            m_logger.WriteInfo($"Database path: {dbPath}");
            // the other days are migrated in the background: no cleanup or move runs meanwhile (they are retried)
            while (!m_storageOperationAdmission.TryEnterOnDemandMigration())
            {
                // Polls every 500 ms until the admission grants on-demand migration.
                Thread.Sleep(UpdateSleepMilliseconds);
            }
            // ContinueWith runs whether the migration succeeds, faults or is cancelled, so the
            // admission is released in each case; Dispose waits up to ten seconds for this task.
            m_postMigrationTask = new Migration.DatabaseMigrationManager().MigrateAllDataBases(new List<string> { dbPath }, DBLocationManager.Instance)
                .ContinueWith(_ => m_storageOperationAdmission.ExitOnDemandMigration());
            lock (m_lockPluginConfig)
            {
                // The face ReID manager starts with the loaded mode; later changes reach it
                // through ApplyPluginConfigurationChange.
                REIDFaceModeManager.Initialize(m_pluginDbManager, this, m_pluginConfig.REIDFaceModeInfo);
            }

            // Broadcasting Initialization: before the cameras open, so that their live events and the configuration changes reach the clients
            m_broadcastManager.Initialize();

            // OnPluginStart is async void, so the SDK call returns here and the rest runs as a
            // continuation once the cameras are open.
            await InitCameraList();

            // disposed while its cameras were being opened: no worker threads for it
            if (_stop)
            {
                return;
            }

            // Cleanup requests are accepted only once the cameras are open; the worker threads,
            // including the ten-minute size cleanup, start after it.
            m_storageCleanupCoordinator.Start();
            RunWorkerThreads();
        }

        /// <inheritdoc />
        protected override void Dispose(bool disposing)
        {
            // Engine handlers are unhooked first, so no configuration reload or speaker action
            // starts during teardown.
            Engine.EntitiesInvalidated -= EngineOnEntitiesInvalidated;
            m_featuresCheckTimer?.UnLoad();
            Engine.ActionReceived -= EngineOnActionReceived;

            // Stops the daily age-cleanup and hourly ANALYZE schedules before the threads are
            // waited on.
            _cleanUpDBTimer?.Dispose();
            _DBAnalyzerTimer?.Dispose();

            // no more metadata: the cameras' streams close first, then the lanes drain what was accepted
            lock (m_lockLstAICameraMetadataModule)
            {
                foreach (var module in lstAICameraMetadataModule)
                {
                    module.Dispose();
                }
                lstAICameraMetadataModule.Clear();
            }
            // Closes the RTSP sessions still held by the Oscar service after the camera modules
            // are gone.
            m_oscarService?.CloseAllRtsp();

            CloseWorkerThreads();
            // the watchdog first: it restarts the write lanes
            WaitForLaneThreadToStop(_threadWatchdog, TimeSpan.FromSeconds(10));
            // Each remaining thread gets its own ten-second wait, in this order; the write lanes
            // come after the event sender, so batches it queued can still drain.
            foreach (var thread in new[] { _threadUpdate, _threadXmlParse, _threadEventSend, _threadEventWrite, _threadVectorWrite, _threadSnapshotWrite, _threadDebugLog, _threadCleanupDB, _threadMoveDBFiles })
            {
                WaitForLaneThreadToStop(thread, TimeSpan.FromSeconds(10));
            }
            // The coordinator, the migration task and the face ReID manager stop only after the
            // threads, and the database manager is disposed after the threads that write through
            // it have been waited on.
            m_storageCleanupCoordinator?.Stop();
            m_postMigrationTask?.Wait(TimeSpan.FromSeconds(10));
            REIDFaceModeManager.Shutdown();

            //Plugin DB Dispose
            m_pluginDbManager?.Dispose();

            // Ensure any buffered log messages are written
            LogManager.Flush();
        }

        protected override async void OnQueryReceived(ReportQueryReceivedEventArgs args)
        {
            // Forwards each report query to the query manager; being async void, the SDK callback
            // returns at its first await.
            await m_queryManager.OnQueryReceived(args);
        }

        protected override void OnQueryCancelled(ReportQueryCancelledEventArgs args)
        {
            m_queryManager.OnQueryCancelled(args);
        }

        private void LoadPluginConfiguration()
        {
            // A missing role, or one without stored configuration, gives the default configuration
            // and skips the version upgrade.
            var entity = Engine.GetEntity(PluginGuid) as Role;
            lock (m_lockPluginConfig)
            {
                if (entity?.SpecificConfiguration == null)
                {
                    m_pluginConfig = PluginConfig.GetDefaultConfig();
                    return;
                }

                m_logger.WriteTrace("Config :  " + entity.SpecificConfiguration);
                m_pluginConfig = SerializationHelper.DeserializeFromString<PluginConfig>(entity.SpecificConfiguration);
            }
            // Runs after the lock is released; it rereads m_pluginConfig under the same lock, then
            // upgrades and saves older versions.
            UpdatePluginConfigIfNeeded(entity);
        }

        /// <summary>
        /// The plug-in's role changed (its configuration was saved): reload it and update the camera list.
        /// </summary>
        private void EngineOnEntitiesInvalidated(object sender, EntitiesInvalidatedEventArgs e)
        {
            // Invalidations of other entities are ignored.
            if (!e.Entities.Any(x => x.EntityGuid == PluginGuid))
            {
                return;
            }

            m_logger.WriteDebug("EntitiesInvalidated - plugin config changed");

            // Read before the reload, so ApplyPluginConfigurationChange can compare the old
            // database settings with the new ones.
            var previousConfig = m_pluginConfig;
            LoadPluginConfiguration();
            ApplyPluginConfigurationChange(previousConfig);

            // RunUpdate notices the flag within about 500 ms and rebuilds the camera list on its
            // own thread.
            bModifiedPluginSetting = true;
        }

        /// <summary>
        /// A client's custom action: the IP speaker actions play their sound (the module ignores the other types).
        /// </summary>
        private void EngineOnActionReceived(object sender, ActionReceivedEventArgs e)
        {
            // Actions of other kinds are ignored.
            if (e.Action is CustomAction action)
            {
                DispatchIpSpeakerActionModule.TryHandleAction(action, Engine, PluginGuid);
            }
        }

        /// <summary>
        /// Preloads the power-saving state of the cameras. No table of the plug-in's databases holds one
        /// and nothing reads it, so there is nothing to load.
        /// </summary>
        private void PreloadPowerSavingStateFromDb(IEnumerable<Guid> cameraGuids)
        {
            m_logger.WriteDebug($"[PowerSaving] No stored state to preload - Cameras: {string.Join(", ", cameraGuids)}");
        }
        #endregion

        #region AICameraServiceWorker - thread bodies
        private List<AICameraMetadataModule> GetMetadataModules()
        {
            lock (m_lockLstAICameraMetadataModule)
            {
                // Returns a copy, so callers iterate without holding the lock while modules are
                // added or removed.
                return lstAICameraMetadataModule.ToList();
            }
        }

        private void SleepWhileRunning(int milliseconds)
        {
            // Checks _stop before each 500 ms nap and rounds up: a 700 ms wait naps at 0 and at
            // 500 ms, 1000 ms in all, and zero or less sleeps not at all.
            for (int slept = 0; !_stop && slept < milliseconds; slept += UpdateSleepMilliseconds)
            {
                Thread.Sleep(UpdateSleepMilliseconds);
            }
        }

        private void RunUpdate()
        {
            try
            {
                while (!_stop)
                {
                    if (bModifiedPluginSetting)
                    {
                        // Cleared before the update, so a change arriving during it triggers
                        // another pass; an exception ends this thread, and the watchdog does not
                        // restart it.
                        bModifiedPluginSetting = false;

                        UpdateCameraList().GetAwaiter().GetResult();
                    }

                    Thread.Sleep(UpdateSleepMilliseconds);
                }
            }
            catch (Exception ex)
            {
                m_logger.WriteError($"Exception {ex}");
            }
        }

        private void RunXmlParse()
        {
            try
            {
                while (!_stop)
                {
                    foreach (var module in GetMetadataModules())
                    {
                        // Every 100 ms, each module parses its pending XML for hitmaps.
                        module.ParseXmlObjForHitmap();
                    }

                    Thread.Sleep(XmlParseSleepMilliseconds);
                }
                m_logger.WriteDebug("AICameraServiceWorker thread Xml Parse stop...");
            }
            catch (Exception ex)
            {
                m_logger.WriteError($"Exception {ex}");
            }
        }

        private void RunEventSend()
        {
            try
            {
                while (!_stop)
                {
                    // With nothing pending, the loop idles instead of building empty batches.
                    if (!HasPendingEventSendWork())
                    {
                        Thread.Sleep(EventSendIdleSleepMilliseconds);
                        continue;
                    }

                    var modules = GetMetadataModules();
                    foreach (var module in modules)
                    {
                        // Modules are flagged while their events are gathered, and the finally
                        // clears the flags even if building or queuing throws; such an exception
                        // then ends this loop through the outer catch.
                        module.IsEventSaveProcessing = true;
                    }

                    try
                    {
                        QueueAcceptedWriteBatch(BuildEventWriteBatch(modules));
                    }
                    finally
                    {
                        foreach (var module in modules)
                        {
                            module.IsEventSaveProcessing = false;
                        }
                        UpdateWriteLaneWorkRunningStatus();
                    }
                }
                m_logger.WriteDebug("AICameraServiceWorker thread Event Send stop...");
            }
            catch (Exception ex)
            {
                m_logger.WriteError($"Exception {ex}");
            }
        }

        private void RunVectorWrite()
        {
            try
            {
                // Keeps running after stop until the queue is empty, so accepted batches are still
                // written; the 500 ms take timeout lets the loop recheck _stop.
                while (!_stop || (_vectorWriteQueue?.Count ?? 0) > 0)
                {
                    if (_vectorWriteQueue != null && _vectorWriteQueue.TryTake(out var batch, 500))
                    {
                        var laneInFlight = TrackVectorLaneInFlight();
                        try
                        {
                            m_logger.WriteInfo($"Vector-write lane started batch. {DescribeWriteLaneState(batch)}");
                            // Selects the current hour's bucket before writing, so the batch goes
                            // to that hour's database through AddVectorObjectInfo.
                            EnsureLatestVectorHourBucket();
                            // The connection state and path are captured before the write, so the
                            // log can show whether the handle was opened or switched.
                            var wasConnected = _vectorWriteDbManager.IsConnected;
                            var previousActivePath = _activeVectorWriteDbPath;
                            var result = m_pluginDbManager.AddVectorObjectInfo(batch, _latestVectorHourBucket, _vectorWriteDbManager, ref _activeVectorWriteDbPath, _vectorWriteTempDbManager, ref _activeVectorWriteTempDbPath);
                            LogVectorWriteConnectionTransition(batch, wasConnected, previousActivePath);

                            // A negative result is a failed write: the handle is reset and
                            // reopened with the next batch, and the batch itself is not queued
                            // again.
                            if (result < 0)
                            {
                                m_logger.WriteError($"Vector-write lane failed for batch and will reopen SQLite handle on next batch. activeVectorDb={Path.GetFileName(_activeVectorWriteDbPath)}, {DescribeWriteLaneState(batch)}");
                                ResetVectorWriteConnection("write-failure");
                            }
                            else
                            {
                                m_logger.WriteInfo($"Vector-write lane completed batch. {DescribeWriteLaneState(batch)}");
                            }
                        }
                        catch (Exception ex)
                        {
                            m_logger.WriteError($"Vector-write lane threw for batch and will reopen SQLite handle on next batch. activeVectorDb={Path.GetFileName(_activeVectorWriteDbPath)}, {DescribeWriteLaneState(batch)}. {ex}");
                            ResetVectorWriteConnection("write-exception");
                        }
                        finally
                        {
                            ReleaseVectorLaneInFlight(laneInFlight);
                            // Runs for every batch taken, whether it was written or not.
                            CompleteDbWriteBatch();
                        }
                    }
                }

                // The handle is closed on a normal exit and on an unexpected exception alike.
                ResetVectorWriteConnection("shutdown");
                m_logger.WriteDebug("AICameraServiceWorker thread Vector Write stop...");
            }
            catch (Exception ex)
            {
                ResetVectorWriteConnection("thread-exception");
                m_logger.WriteError($"Exception {ex}");
            }
            finally
            {
                // Clearing the field marks the lane as ended, so the watchdog can start it again.
                _threadVectorWrite = null;
            }
        }

        private void RunSnapshotWrite()
        {
            try
            {
                // Drains like the vector lane; each item pairs the batch label used in the log
                // with its events.
                while (!_stop || (_snapshotWriteQueue?.Count ?? 0) > 0)
                {
                    if (_snapshotWriteQueue != null && _snapshotWriteQueue.TryTake(out var item, 500))
                    {
                        var laneInFlight = TrackSnapshotLaneInFlight();
                        try
                        {
                            m_logger.WriteInfo($"Snapshot-write lane started batch {item.Item1}. {DescribeWriteLaneState(item.Item2)}");
                            WriteSnapshotFilesInline(item.Item2);
                        }
                        catch (Exception ex)
                        {
                            // A failed batch is logged and dropped, and the lane goes on with the
                            // next one.
                            m_logger.WriteError($"Snapshot-write lane threw for batch {item.Item1}. {DescribeWriteLaneState(item.Item2)}. {ex}");
                        }
                        finally
                        {
                            ReleaseSnapshotLaneInFlight(laneInFlight);
                        }
                    }
                }
                m_logger.WriteDebug("AICameraServiceWorker thread Snapshot Write stop...");
            }
            catch (Exception ex)
            {
                m_logger.WriteError($"Exception {ex}");
            }
            finally
            {
                _threadSnapshotWrite = null;
            }
        }

        /// <summary>
        /// Appends the best shots of the batch to the rolling snapshot file beside each event's hourly database
        /// and points each event's Snapshot at its bytes there ("snapshot/&lt;file&gt;.bin:offset:length").
        /// </summary>
        private void WriteSnapshotFilesInline(List<AICameraEvent> batch)
        {
            foreach (var evt in batch)
            {
                if (evt.SnapshotData == null || evt.SnapshotData.Length == 0)
                {
                    continue;
                }

                var snapshotDirectory = m_pluginDbManager.GetSnapshotDirectoryForEvent(evt);
                Directory.CreateDirectory(snapshotDirectory);

                // File names are fixed-width UTC timestamps, so the last one in ordinal order is
                // the newest file.
                var binPath = Directory.EnumerateFiles(snapshotDirectory, "*.bin").OrderBy(x => x, StringComparer.Ordinal).LastOrDefault();
                // A new file starts when none exists or the shot would push the newest past
                // RollingSnapshotMaxBytes; a shot larger than the limit on its own still goes
                // whole into a fresh file.
                if (binPath == null || new FileInfo(binPath).Length + evt.SnapshotData.Length > RollingSnapshotMaxBytes)
                {
                    binPath = Path.Combine(snapshotDirectory, DateTime.UtcNow.ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture) + ".bin");
                }

                long offset;
                using (var stream = new FileStream(binPath, FileMode.Append, FileAccess.Write, FileShare.Read))
                {
                    // In append mode the position starts at the file's end, so it is the shot's
                    // offset; FileShare.Read lets readers open the file while it grows.
                    offset = stream.Position;
                    stream.Write(evt.SnapshotData, 0, evt.SnapshotData.Length);
                }

                // Stores the snapshot directory's own name and the file name, plus offset and
                // length: a shot of 2048 bytes written at offset 4096 ends in ":4096:2048".
                evt.Snapshot = $"{Path.Combine(Path.GetFileName(snapshotDirectory), Path.GetFileName(binPath))}:{offset}:{evt.SnapshotData.Length}";
            }
        }

        private void RunDebugLog()
        {
            try
            {
                while (!_stop)
                {
                    foreach (var module in GetMetadataModules())
                    {
                        var statusInfo = module.GetRtspStatusInfo();
                        // Once a minute, logs each camera's RTSP connection, received metadata
                        // counts and queue depths, then the write lanes' state.
                        m_logger.WriteDebug($"[DebugLog] Camera={module.CameraConfigInfo.CameraName}, Connected={module.IsRtspSessionConnected()}, " +
                            $"MetaReceived={statusInfo?.MetaReceiveCount}, MetaImageReceived={statusInfo?.MetaImageReceiveCount}, " +
                            $"VideoAnalyticsMetaBuffer={module.GetCountVideoAnalyticsMetaBuffer()}, HitmapBoundingBox={module.GetCountHitmapBoundingBox()}, " +
                            $"EventToSendQ={module.GetEventToSendQ()}, EventEnvQ={module.EventMetaGetCountEventEnvQ()}, EventQ={module.QueueEvent.Count}");
                    }
                    m_logger.WriteDebug($"[DebugLog] {DescribeWriteLaneState()}");

                    SleepWhileRunning(DebugLogSleepMilliseconds);
                }
            }
            catch (Exception ex)
            {
                m_logger.WriteError($"Exception {ex}");
            }
        }

        /// <summary>
        /// Starts again a write lane whose thread ended (its body clears its thread field when it leaves).
        /// </summary>
        private void RunWatchdog()
        {
            try
            {
                while (!_stop)
                {
                    // Waits first, so a lane is restarted at the earliest five seconds after the
                    // loop starts; the recheck keeps lanes from starting during shutdown.
                    SleepWhileRunning(WatchdogSleepMilliseconds);

                    if (!_stop)
                    {
                        RunThreadEventWrite();
                        RunThreadVectorWrite();
                        RunThreadSnapshotWrite();
                    }
                }
                m_logger.WriteDebug("AICameraServiceWorker thread Watchdog stop...");
            }
            catch (Exception ex)
            {
                m_logger.WriteError($"Exception {ex}");
            }
        }
        #endregion

        #region Database maintenance
        /// <summary>
        /// Keeps the databases under the configured maximum size (DBSettings.MaximumSizeInGB): the cleanup coordinator runs the size cleanup.
        /// </summary>
        private void RunCleanupDB()
        {
            try
            {
                while (!_stop)
                {
                    // Requests a size cleanup at once and then every ten minutes; the coordinator
                    // decides when it actually runs.
                    m_storageCleanupCoordinator.RequestSizeCleanup();

                    SleepWhileRunning(CleanupDBSleepMilliseconds);
                }
            }
            catch (Exception ex)
            {
                m_logger.WriteError($"Exception {ex}");
            }
        }

        /// <summary>
        /// Every day at the configured cleanup time, the cleanup coordinator removes the databases older than DBSettings.DBAutoCleanupAfterDays.
        /// </summary>
        private void SetCleanupDBTimer()
        {
            DateTime cleanupTime;
            lock (m_lockPluginConfig)
            {
                cleanupTime = m_pluginConfig.dBSettings.CleanupTime;
            }

            var now = DateTime.Now;
            // Only the time of day of CleanupTime counts, in local time: at 14:00 with 03:00
            // configured, today's 03:00 has passed, so the first run is tomorrow at 03:00, 13
            // hours away, and then every 24 hours.
            var next = now.Date + cleanupTime.TimeOfDay;
            if (next <= now)
            {
                next = next.AddDays(1);
            }

            _cleanUpDBTimer = new System.Threading.Timer(OnCleanupDBTimer, null, next - now, TimeSpan.FromDays(1));
        }

        private void OnCleanupDBTimer(object state)
        {
            try
            {
                DBSettings dbSettings;
                lock (m_lockPluginConfig)
                {
                    dbSettings = m_pluginConfig.dBSettings;
                }

                // No ScheduledDays means every day; the weekday is local while the cutoff is the
                // UTC date, so 30 days keeps the folders from UTC today minus 30 onward.
                if (dbSettings.IsEnableAutoCleanUp && (dbSettings.ScheduledDays?.Contains(DateTime.Now.DayOfWeek) ?? true))
                {
                    m_storageCleanupCoordinator.RequestAgeCleanup(DateTime.UtcNow.Date.AddDays(-dbSettings.DBAutoCleanupAfterDays));
                }
            }
            catch (Exception ex)
            {
                m_logger.WriteError($"Exception {ex}");
            }
        }

        /// <summary>
        /// Every hour, runs ANALYZE on the previous hour's database.
        /// </summary>
        private void SetAnalyzeDBTimer()
        {
            var now = DateTime.UtcNow;
            // Truncates to the current UTC hour and adds one: at 10:25 the first call comes at
            // 11:01, then hourly.
            var nextHour = new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0, DateTimeKind.Utc).AddHours(1);
            _DBAnalyzerTimer = new System.Threading.Timer(OnAnalyzeDBTimer, null, nextHour.AddMinutes(1) - now, TimeSpan.FromHours(1));
        }

        private void OnAnalyzeDBTimer(object state)
        {
            try
            {
                // At 11:01 this is 10:01, so each camera's 10:00 database is analysed.
                var previousHour = DateTime.UtcNow.AddHours(-1);
                foreach (var module in GetMetadataModules())
                {
                    m_pluginDbManager.ExcuteAnalyzeCommand(module.CameraConfigInfo.Guid, previousHour);
                }
            }
            catch (Exception ex)
            {
                m_logger.WriteError($"Exception {ex}");
            }
        }

        /// <summary>
        /// The day folders (yyyy/MM/dd: hourly databases and their snapshots) under the database path, oldest first.
        /// </summary>
        private List<(string Path, DateTime Date)> GetDBDayDirectories(string dbPath)
        {
            // Distinct collapses the many hourly files of one folder into a single entry per
            // folder and date.
            return DBLocationManager.Instance.GetDBFilesAndDateFromDBFilePath(dbPath)
                .Select(x => (Path: Path.GetDirectoryName(x.Item1), Date: x.Item2))
                .Distinct()
                .OrderBy(x => x.Date)
                .ToList();
        }

        private void DeleteDBDayDirectory(string dayDirectory)
        {
            lock (m_globalDbOperationLock)
            {
                m_logger.WriteInfo($"Delete DB folder: {dayDirectory}");
                // Deletes recursively under the global lock; a failure propagates to the calling
                // cleanup.
                Directory.Delete(dayDirectory, true);
            }
        }

        private bool CleanupDBOlderThan(DateTime cutoffUtc)
        {
            string dbPath;
            lock (m_lockPluginConfig)
            {
                dbPath = m_pluginConfig.dBSettings.DBPath;
            }

            // Strictly older only: a folder dated on the cutoff day is kept.
            foreach (var day in GetDBDayDirectories(dbPath).Where(x => x.Date < cutoffUtc.Date))
            {
                DeleteDBDayDirectory(day.Path);
            }
            return true;
        }

        private bool CleanupDBOverMaxSize()
        {
            string dbPath;
            long maximumBytes;
            lock (m_lockPluginConfig)
            {
                dbPath = m_pluginConfig.dBSettings.DBPath;
                // Converts gigabytes to bytes in long arithmetic: 50 GB gives 53,687,091,200
                // bytes.
                maximumBytes = m_pluginConfig.dBSettings.MaximumSizeInGB * 1024L * 1024L * 1024L;
            }

            if (!Directory.Exists(dbPath))
            {
                return true;
            }

            // the oldest days go first; today's databases are being written
            long DirectorySize(string path) => new DirectoryInfo(path).EnumerateFiles("*", SearchOption.AllDirectories).Sum(x => x.Length);
            // The tree is scanned once, and each deleted day's size is subtracted instead of
            // rescanning. Deletion stops once the total fits, so today's folder alone can still
            // leave the total above the limit.
            long totalBytes = DirectorySize(dbPath);
            foreach (var day in GetDBDayDirectories(dbPath).Where(x => x.Date < DateTime.UtcNow.Date))
            {
                if (totalBytes <= maximumBytes)
                {
                    break;
                }

                totalBytes -= DirectorySize(day.Path);
                DeleteDBDayDirectory(day.Path);
            }
            return true;
        }
        #endregion
    }
}
