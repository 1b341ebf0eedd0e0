using AICameraCommon;
using AICameraServer.Modules;
using AICameraServer.Services;
using Genetec.Sdk.Entities;
using Genetec.Sdk.Plugin;
using PriviTec.Log;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Serialization;

namespace AICameraServer
{
    public partial class PluginModule : Plugin, LiveEventMonitor.ILiveEventMonitorModule, IDbOperationStatusProvider
    {
        #region Private Members
        private const int CleanupDBRetryMilliseconds = 30 * 1000;

        private readonly StorageMoveRecoveryLatch m_storageMoveRecoveryLatch = new StorageMoveRecoveryLatch();
        private StorageOperationAdmission m_storageOperationAdmission = null!;
        private StorageCleanupCoordinator m_storageCleanupCoordinator = null!;
        #endregion

        #region Configuration
        /// <summary>
        /// A configuration stored by an older version of the plug-in (v1.01.00 on) is brought to the current version and saved.
        /// The versions up to v1.04.00 stored their database settings in the configuration itself (PluginConfigV4).
        /// </summary>
        private void UpdatePluginConfigIfNeeded(Role role)
        {
            PluginConfig pluginConfig;
            lock (m_lockPluginConfig)
            {
                pluginConfig = m_pluginConfig;
            }

            if (role == null || pluginConfig.Version == PluginConfig.CurrentVersion)
            {
                return;
            }

            PluginConfigV4 pluginConfigV4 = null;
            if (PluginConfigUpdater.OlderConfigVersions.Contains(pluginConfig.Version ?? ""))
            {
                using (var reader = new StringReader(role.SpecificConfiguration))
                {
                    pluginConfigV4 = (PluginConfigV4)new XmlSerializer(typeof(PluginConfigV4), new XmlRootAttribute(nameof(PluginConfig))).Deserialize(reader);
                }
            }

            m_logger.WriteInfo($"Plugin configuration of version {pluginConfig.Version}, current version {PluginConfig.CurrentVersion}");
            var pluginConfigV6 = PluginConfigUpdater.V6ConfigVersions.Contains(pluginConfig.Version) ? pluginConfig : null;
            new PluginConfigUpdater(pluginConfig.Version, Engine, role, pluginConfig, pluginConfigV6, pluginConfigV4, SavePluginConfiguration).UpdatePluginConfig();
        }

        /// <summary>
        /// The reloaded configuration against the one the plug-in ran with: a new database path moves the storage root,
        /// new cleanup limits clean up now, a new face ReID mode goes to the REIDFaceModeManager.
        /// </summary>
        private void ApplyPluginConfigurationChange(PluginConfig previousConfig)
        {
            PluginConfig pluginConfig;
            lock (m_lockPluginConfig)
            {
                pluginConfig = m_pluginConfig;
            }

            if (previousConfig?.dBSettings == null)
            {
                return;
            }

            var previousSettings = previousConfig.dBSettings;
            var dbSettings = pluginConfig.dBSettings;
            // an empty root is not compared: the move refuses it as a failed move, and the failure's own save (still empty) starts none
            bool previousEmpty = string.IsNullOrWhiteSpace(previousSettings.DBPath), empty = string.IsNullOrWhiteSpace(dbSettings.DBPath);
            if ((previousEmpty || empty) ? previousEmpty != empty : !StorageRootTreeMover.AreSameRoot(previousSettings.DBPath, dbSettings.DBPath))
            {
                RunThreadMoveDBFiles(dbSettings.DBPath);
            }

            if (dbSettings.IsEnableAutoCleanUp &&
                (dbSettings.DBAutoCleanupAfterDays != previousSettings.DBAutoCleanupAfterDays || dbSettings.MaximumSizeInGB != previousSettings.MaximumSizeInGB))
            {
                m_storageCleanupCoordinator.RequestManualCleanup(DateTime.UtcNow.Date.AddDays(-dbSettings.DBAutoCleanupAfterDays));
            }

            REIDFaceModeManager.Instance?.NotifyFaceModeChange(pluginConfig.REIDFaceModeInfo);
        }
        #endregion

        #region Storage maintenance
        private void CreateStorageMaintenance()
        {
            m_storageOperationAdmission = new StorageOperationAdmission(m_globalDbOperationLock, new StorageMaintenanceGate(() => m_storageMoveRecoveryLatch.IsActive));
            m_storageCleanupCoordinator = new StorageCleanupCoordinator(
                cutoffUtc => RunStorageMaintenance(running => IsCleanupDBTimerCallbackRunning = running, () => CleanupDBOlderThan(cutoffUtc)),
                () => RunStorageMaintenance(running => IsCheckMaxSizeAndCleanupRunning = running, CleanupDBOverMaxSize),
                TimeSpan.FromMilliseconds(CleanupDBRetryMilliseconds));
        }

        /// <summary>
        /// A cleanup runs while no storage root move, no other cleanup and no FaceVector purge runs; else it is not done (false).
        /// </summary>
        private bool RunStorageMaintenance(Action<bool> markRunning, Func<bool> cleanup)
        {
            if (!m_storageOperationAdmission.TryEnterMaintenance(() => !REIDFaceModeManager.IsREIDFaceVectorCleanupRunning, () => markRunning(true)))
            {
                return false;
            }

            try
            {
                return cleanup();
            }
            finally
            {
                m_storageOperationAdmission.ExitMaintenance(() => markRunning(false));
            }
        }

        private void RunThreadMoveDBFiles(string destinationPath)
        {
            // one move after the other: the next one starts from the root the plug-in writes under once the previous one is done
            _threadMoveDBFiles?.Join();
            string sourcePath = m_dbLocationManagerSound.GetBasePathWithLock();

            _threadMoveDBFiles = new Thread(() => RunMoveDBFiles(sourcePath, destinationPath));
            _threadMoveDBFiles.Name = "Move DB files";
            _threadMoveDBFiles.Start();
            m_logger.WriteDebug("Run : RunMoveDBFiles");
        }

        /// <summary>
        /// Moves the database tree to the configured root once no cleanup and no FaceVector purge runs, records the outcome
        /// in the configuration (DBSettings.IsDBError) and then writes and reads under the new root.
        /// </summary>
        private void RunMoveDBFiles(string sourcePath, string destinationPath)
        {
            IsThreadMoveDBFilesRunning = true;
            try
            {
                while (REIDFaceModeManager.IsREIDFaceVectorCleanupRunning || !m_storageOperationAdmission.TryEnterMove())
                {
                    if (_stop)
                    {
                        return;
                    }
                    Thread.Sleep(UpdateSleepMilliseconds);
                }

                try
                {
                    m_logger.WriteInfo($"Move DB files: {sourcePath} -> {destinationPath}");
                    if (StorageRootMoveCoordinator.TryMove(sourcePath, destinationPath, SaveDBMoveState, SwitchDBPath, out bool completionStateSaved))
                    {
                        m_storageMoveRecoveryLatch.Clear();
                        // the emptied folders of the previous root: a folder that still holds a file stays
                        StorageRootMoveCoordinator.RunSettledMoveCleanup(
                            () => Directory.GetDirectories(sourcePath, "*", SearchOption.AllDirectories).OrderByDescending(x => x.Length).Append(sourcePath).ToList().ForEach(Directory.Delete),
                            ex => m_logger.WriteError($"Previous DB folder not removed: {ex.Message}"));
                    }
                    else if (StorageRootMoveCoordinator.ShouldPersistMoveFailure(completionStateSaved))
                    {
                        m_logger.WriteError($"Move DB files failed: {sourcePath} -> {destinationPath}");
                        m_storageMoveRecoveryLatch.Require();
                    }
                }
                finally
                {
                    m_storageOperationAdmission.ExitMove(() => IsThreadMoveDBFilesRunning = false);
                }
            }
            catch (Exception ex)
            {
                m_logger.WriteError($"Exception {ex}");
            }
            finally
            {
                IsThreadMoveDBFilesRunning = false;
            }
        }

        private bool SaveDBMoveState(bool completed)
        {
            PluginConfig pluginConfig;
            lock (m_lockPluginConfig)
            {
                pluginConfig = m_pluginConfig;
            }

            var dbSettings = new DBSettings(pluginConfig.dBSettings)
            {
                IsDBMoving = false,
                DBMovingProgress = completed ? 100 : 0,
                IsDBError = !completed,
                DBErrorMessage = completed ? "" : "Moving the database files failed"
            };
            var newConfig = new PluginConfig(pluginConfig.Version, pluginConfig.lstActivateCamera, pluginConfig.lstExternalDevice, pluginConfig.CustomEventId,
                dbSettings, pluginConfig.REIDFaceModeInfo, Guid.NewGuid());
            return SavePluginConfiguration(Engine.GetEntity(PluginGuid) as Role, newConfig, pluginConfig.InternalVersion);
        }

        private void SwitchDBPath(string dbPath)
        {
            m_pluginDbManager.SetDBPath(dbPath);
            m_dbLocationManagerSound.SetBasePath(dbPath);
            m_logger.WriteInfo($"Database path: {dbPath}");
        }
        #endregion
    }
}
