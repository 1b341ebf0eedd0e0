/*
 * Re-reads one camera's capabilities through the feature checker and writes any detected attribute
 * change back into the plugin's Role configuration. Change detection compares scalars, app-id
 * lists, feature ids and values, and per-app object and sound types, ignoring list order and
 * treating a null list as empty. The refresh copies the camera list while holding
 * m_lockPluginConfig, builds a replacement config with a fresh Guid, and saves it after leaving
 * the lock. The save is given the InternalVersion captured under the lock, so a concurrent save
 * can make it decline. A second helper decides whether connection-related fields differ enough to
 * need an RTSP reconnect.
 */
using Genetec.Sdk.Entities;
using Genetec.Sdk.Plugin;
using PriviTec.Log;
using PriviTec.Models;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace AICameraServer
{
    public partial class PluginModule : Plugin, LiveEventMonitor.ILiveEventMonitorModule, Services.IDbOperationStatusProvider
    {
        #region [Refresh Camera Attributes]

        /// <summary>
        /// Refresh single camera attributes and persist to PluginConfig.
        /// </summary>
        private async Task<CameraTypeGetResult> RefreshSingleCameraAttributesAsync(CameraInfo currentCamInfo)
        {
            // The face mode falls back to the enum default when the config or its REIDFaceModeInfo
            // is null, so the check still runs before settings are loaded.
            var (refreshedCamInfo, cgiStatusCode, cameraTypeGetResult) = await m_featureChecker.CheckSingleCamera(
                currentCamInfo, Engine, m_pluginConfig?.REIDFaceModeInfo?.REIDFaceMode ?? default(REIDFaceMode));

            // A null camera info is the checker's failure signal; the method then returns its own
            // failed result carrying the checker's status code and persists nothing.
            if (refreshedCamInfo == null)
            {
                m_logger.WriteDebug($"[RefreshAttr] CGI failed ({cgiStatusCode}), skipping RTSP - Camera: {currentCamInfo?.CameraName}");
                return new CameraTypeGetResult { Success = false, StatusCode = cgiStatusCode };
            }

            m_logger.WriteDebug($"[RefreshAttr] Camera: {refreshedCamInfo.CameraName}, IsAIChannel: {refreshedCamInfo.IsAIChannel}, IsREIDSupported: {refreshedCamInfo.IsREIDSupported}, RtspPort: {refreshedCamInfo.RtspPort}");

            // AI 채널이 아닌데 UseAISearch가 true인 경우 보정
            if (!refreshedCamInfo.IsAIChannel && refreshedCamInfo.UseAISearch)
            {
                m_logger.WriteDebug($"[RefreshAttr] Correcting UseAISearch: true → false (IsAIChannel=false) - Camera: {refreshedCamInfo.CameraName}");
                // This is corrected before the comparison below, so a flag forced to false counts
                // as a change and gets saved.
                refreshedCamInfo.UseAISearch = false;
            }

            // 감지된 속성을 PluginConfig에 영속화
            var configRole = Engine.GetEntity(PluginGuid) as Role;
            // Without the plugin's Role entity nothing can be persisted, but the checker's result
            // is still returned to the caller.
            if (configRole != null)
            {
                AICameraCommon.PluginConfig updatedConfig = null;
                Guid capturedInternalVersion = Guid.Empty;

                // Only the in-memory lookup and copy run under the lock; the save itself happens
                // after the lock is released.
                lock (m_lockPluginConfig)
                {
                    if (m_pluginConfig?.lstActivateCamera != null)
                    {
                        // The match is by camera Guid; a camera missing from lstActivateCamera is
                        // only logged and never added.
                        var existingConfigCam = m_pluginConfig.lstActivateCamera.FindIndex(
                            c => c.Guid == refreshedCamInfo.Guid);

                        if (existingConfigCam >= 0)
                        {
                            var existingCamInfo = m_pluginConfig.lstActivateCamera[existingConfigCam];

                            m_logger.WriteDebug($"[RefreshAttr] Compare existing/new camera attributes - Camera: {refreshedCamInfo.CameraName}");

                            // An unchanged camera skips the save entirely, so repeated refreshes
                            // of a stable camera leave the config untouched.
                            if (IsCameraAttributeChanged(existingCamInfo, refreshedCamInfo))
                            {
                                // The shared list is copied and the copy is edited, so
                                // m_pluginConfig.lstActivateCamera itself is not modified here.
                                var updatedCameras = new List<CameraInfo>(m_pluginConfig.lstActivateCamera);
                                updatedCameras[existingConfigCam] = refreshedCamInfo;

                                // Every field except the camera list is carried over from the
                                // current config, and the last argument is a new Guid for the
                                // replacement.
                                updatedConfig = new AICameraCommon.PluginConfig(
                                    m_pluginConfig.Version,
                                    updatedCameras,
                                    m_pluginConfig.lstExternalDevice,
                                    m_pluginConfig.CustomEventId,
                                    m_pluginConfig.dBSettings,
                                    m_pluginConfig.REIDFaceModeInfo,
                                    Guid.NewGuid());
                                // The version read under the lock is what the save compares
                                // against, which lets the save detect that the config was replaced
                                // in the meantime.
                                capturedInternalVersion = m_pluginConfig.InternalVersion;
                            }
                            else
                            {
                                m_logger.WriteDebug($"[RefreshAttr] No attribute change, skipping save - Camera: {refreshedCamInfo.CameraName}");
                            }
                        }
                        else
                        {
                            m_logger.WriteDebug($"[RefreshAttr] Camera not found in config - Guid: {refreshedCamInfo.Guid}");
                        }
                    }
                }

                if (updatedConfig != null)
                {
                    m_logger.WriteDebug($"[RefreshAttr] Attribute changed, saving config - Camera: {refreshedCamInfo.CameraName}");
                    // The code logs a false return as a version mismatch, and the refresh is not
                    // retried.
                    if (!SavePluginConfiguration(configRole, updatedConfig, capturedInternalVersion))
                    {
                        m_logger.WriteDebug($"[RefreshAttr] Save skipped (version mismatch - another save occurred concurrently) - Camera: {refreshedCamInfo.CameraName}");
                    }
                }
            }
            else
            {
                m_logger.WriteDebug($"[RefreshAttr] Role is null, cannot persist config - Camera: {refreshedCamInfo.CameraName}");
            }

            // Returned even when the save was skipped or declined, so the caller's result shows
            // the camera check rather than the persistence outcome.
            return cameraTypeGetResult;
        }
        #endregion
        #region [Comparison Helper]

        /// <summary>
        /// Configuration comparison - true if any attribute changed
        /// </summary>
        private bool IsCameraAttributeChanged(CameraInfo existing, CameraInfo updated)
        {
            // Basic attributes
            if (existing.IsAIChannel != updated.IsAIChannel)
            {
                return true;
            }

            if (existing.UseAISearch != updated.UseAISearch)
            {
                return true;
            }

            if (existing.IsREIDSupported != updated.IsREIDSupported)
            {
                return true;
            }

            if (existing.RtspPort != updated.RtspPort)
            {
                return true;
            }

            if (existing.UseFisheyeRotation != updated.UseFisheyeRotation)
            {
                return true;
            }

            if (existing.FisheyeRotateDegree != updated.FisheyeRotateDegree)
            {
                return true;
            }

            // InstalledOpenAppIds (order-agnostic comparison)
            var existingAppIds = existing.InstalledOpenAppIds ?? new List<string>();
            var updatedAppIds = updated.InstalledOpenAppIds ?? new List<string>();
            // Sorting both sides makes order irrelevant: ["b","a"] and ["a","b"] compare equal,
            // while ["a"] against ["a","a"] differs because duplicates are kept.
            if (!existingAppIds.OrderBy(x => x).SequenceEqual(updatedAppIds.OrderBy(x => x)))
            {
                return true;
            }

            // CameraSupportFeature comparison (order-agnostic)
            var existingFeatures = existing.CameraSupportFeatureCollection?.CameraSupportFeatureList ?? new List<CameraSupportFeature>();
            var updatedFeatures = updated.CameraSupportFeatureCollection?.CameraSupportFeatureList ?? new List<CameraSupportFeature>();

            // Ids are compared as a sorted multiset first; value lists are compared only after the
            // two sides hold the same ids.
            var existingFeatureIds = existingFeatures.Select(f => f.Id).OrderBy(id => id).ToList();
            var updatedFeatureIds = updatedFeatures.Select(f => f.Id).OrderBy(id => id).ToList();
            if (!existingFeatureIds.SequenceEqual(updatedFeatureIds))
            {
                return true;
            }

            // Compare Values of each Id
            foreach (var updFeature in updatedFeatures)
            {
                // With duplicate ids only the first existing feature is used as the counterpart.
                var exsFeature = existingFeatures.FirstOrDefault(f => f.Id == updFeature.Id);
                // A null Values list equals an empty one, so null against [] counts as unchanged.
                var exsValues = exsFeature?.Values?.OrderBy(x => x) ?? Enumerable.Empty<string>();
                var updValues = updFeature.Values?.OrderBy(x => x) ?? Enumerable.Empty<string>();

                if (!exsValues.SequenceEqual(updValues))
                {
                    return true;
                }
            }

            // AppImageTransferEntries comparison (order-agnostic, case-insensitive on AppName)
            var existingAppEntries = existing.AppImageTransferEntries ?? new List<AppImageTransferEntry>();
            var updatedAppEntries = updated.AppImageTransferEntries ?? new List<AppImageTransferEntry>();

            // AppName sets are compared with the default string ordering and exact equality, and
            // the per-entry lookup below ignores case.
            var existingAppNames = existingAppEntries.Select(e => e.AppName).OrderBy(x => x).ToList();
            var updatedAppNames = updatedAppEntries.Select(e => e.AppName).OrderBy(x => x).ToList();
            if (!existingAppNames.SequenceEqual(updatedAppNames))
            {
                return true;
            }

            foreach (var updEntry in updatedAppEntries)
            {
                var exsEntry = existingAppEntries.FirstOrDefault(
                    e => string.Equals(e.AppName, updEntry.AppName, StringComparison.OrdinalIgnoreCase));

                // Each app's supported object types are compared as sorted lists, e.g.
                // ["car","person"] and ["person","car"] match.
                var exsTypes = exsEntry?.SupportedObjectTypes?.OrderBy(x => x) ?? Enumerable.Empty<string>();
                var updTypes = updEntry.SupportedObjectTypes?.OrderBy(x => x) ?? Enumerable.Empty<string>();

                if (!exsTypes.SequenceEqual(updTypes))
                {
                    return true;
                }
            }

            // AppSoundClassificationEntries comparison (order-agnostic, case-insensitive on AppName)
            var existingSoundEntries = existing.AppSoundClassificationEntries ?? new List<AppSoundClassificationEntry>();
            var updatedSoundEntries = updated.AppSoundClassificationEntries ?? new List<AppSoundClassificationEntry>();

            var existingSoundAppNames = existingSoundEntries.Select(e => e.AppName).OrderBy(x => x).ToList();
            var updatedSoundAppNames = updatedSoundEntries.Select(e => e.AppName).OrderBy(x => x).ToList();
            if (!existingSoundAppNames.SequenceEqual(updatedSoundAppNames))
            {
                return true;
            }

            foreach (var updEntry in updatedSoundEntries)
            {
                // Same two-step check as the image-transfer entries: sorted AppName lists, then
                // the sound types of each entry.
                var exsEntry = existingSoundEntries.FirstOrDefault(
                    e => string.Equals(e.AppName, updEntry.AppName, StringComparison.OrdinalIgnoreCase));

                var exsTypes = exsEntry?.SupportedSoundTypes?.OrderBy(x => x) ?? Enumerable.Empty<string>();
                var updTypes = updEntry.SupportedSoundTypes?.OrderBy(x => x) ?? Enumerable.Empty<string>();

                if (!exsTypes.SequenceEqual(updTypes))
                {
                    return true;
                }
            }

            // Reached only when every check above found the two cameras identical.
            return false;
        }
        /// <summary>
        /// Decides whether RTSP reconnect is required (true if connection-related settings changed).
        /// </summary>
        private bool IsRtspReconnectNeeded(CameraInfo existing, CameraInfo updated)
        {
            // Unlike the attribute comparison, this includes credentials and both REID modes and
            // leaves out fisheye and app lists.
            if (existing.RtspPort != updated.RtspPort)
            {
                return true;
            }

            if (existing.UserId != updated.UserId)
            {
                return true;
            }

            if (existing.Password != updated.Password)
            {
                return true;
            }

            if (existing.IsAIChannel != updated.IsAIChannel)
            {
                return true;
            }

            if (existing.UseAISearch != updated.UseAISearch)
            {
                return true;
            }

            if (existing.IsREIDSupported != updated.IsREIDSupported)
            {
                return true;
            }

            if (existing.REIDFaceMode != updated.REIDFaceMode)
            {
                return true;
            }

            if (existing.REIDPersonMode != updated.REIDPersonMode)
            {
                return true;
            }

            return false;
        }
        #endregion
    }
}
