/*
 * Works out which per-camera app settings differ between a stored and an updated camera record,
 * and saves the plugin configuration. IsCameraPushNeeded returns tags that tell the caller whether
 * the whole camera info or only the enabled image or sound types changed. Both save methods
 * replace the shared m_pluginConfig while holding m_lockPluginConfig. They then write its
 * serialized form into the role's SpecificConfiguration and call PostConfigurationChangedQuery.
 * That call broadcasts the configuration in the background to the plugin's custom entity. A
 * successful save also sets bModifiedPluginSetting.
 */
using AICameraCommon;
using PriviTec.Log;
using PriviTec.Models;
using AICameraServer.Services;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AICameraCommon.Models;
using AICameraServer.LiveEventMonitor;
using Genetec.Sdk.Entities;
using Genetec.Sdk.Entities.Utilities;
using Genetec.Sdk.Events;
using Genetec.Sdk.Queries;
using Genetec.Sdk.Plugin;
using Genetec.Sdk;
using SDKHelper;
using Newtonsoft.Json;
namespace AICameraServer
{
    public partial class PluginModule : Plugin, ILiveEventMonitorModule, IDbOperationStatusProvider
    {
        /**********************new Camera app setting compare between existing and new settings******************************/
        private List<string> IsCameraPushNeeded(CameraInfo existing, CameraInfo updated)
        {
            // Returns change tags, and an empty list means no difference was found.
            // "UpdateModuleCamInfo" is added when the set of app names or the supported type lists
            // differ. "EnabledObjectTypes" or "EnabledSoundTypes" is added when only the enabled
            // types differ. Null entry lists on either side count as empty.
            var missingAppInNew = new List<string>();
            var existingImgEntries = existing.AppImageTransferEntries ?? new List<AppImageTransferEntry>();
            var updatedImgEntries = updated.AppImageTransferEntries ?? new List<AppImageTransferEntry>();

            // Entries with blank names are dropped, and names that differ only by case collapse to
            // their first entry, so ToDictionary never meets a duplicate key. For example, "Fire"
            // and "fire" become one key.
            var dictExImg = existingImgEntries
                .Where(e => !String.IsNullOrWhiteSpace(e.AppName))
                .GroupBy(e => e.AppName, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .ToDictionary(e => e.AppName, StringComparer.OrdinalIgnoreCase);

            var dictNewImg = updatedImgEntries
                .Where(e => !String.IsNullOrWhiteSpace(e.AppName))
                .GroupBy(e => e.AppName, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .ToDictionary(e => e.AppName, StringComparer.OrdinalIgnoreCase);
            var commonImageEntryNames =
                dictExImg.Keys.Intersect(dictNewImg.Keys, StringComparer.OrdinalIgnoreCase);
            // Both key sets are sorted with the same case-insensitive comparer, so the order of
            // entries does not matter: {"A","b"} and {"B","a"} compare equal. Adding, removing or
            // renaming any app flags a full camera info update.
            if (!dictExImg.Keys.OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                    .SequenceEqual(dictNewImg.Keys.OrderBy(x => x, StringComparer.OrdinalIgnoreCase),
                                   StringComparer.OrdinalIgnoreCase))
            {
                if (!missingAppInNew.Contains("UpdateModuleCamInfo")) missingAppInNew.Add("UpdateModuleCamInfo");
            }

            // Only one app name present on both sides is examined, the first the intersection
            // yields. Further shared apps are not compared here.
            var sampleImageAppEntry = commonImageEntryNames.FirstOrDefault();
            if (sampleImageAppEntry != null)
            {
                var exImgAppEntry = dictExImg[sampleImageAppEntry];
                var newImgAppEntry = dictNewImg[sampleImageAppEntry];

                // Null type lists become empty sequences, and sorting lets lists in different
                // order compare equal, e.g. ["person","Car"] and ["car","Person"].
                var exImgObjTypes = (exImgAppEntry?.SupportedObjectTypes)?.OrderBy(x => x, StringComparer.OrdinalIgnoreCase) ?? Enumerable.Empty<string>();
                var newImgObjTypes = (newImgAppEntry?.SupportedObjectTypes)?.OrderBy(x => x, StringComparer.OrdinalIgnoreCase) ?? Enumerable.Empty<string>();

                // When the supported types differ, the enabled types are not checked. So
                // "EnabledObjectTypes" can only appear while the supported lists match.
                if (exImgObjTypes.Count() == 0 &&  newImgObjTypes.Count() > 0 || !exImgObjTypes.SequenceEqual(newImgObjTypes, StringComparer.OrdinalIgnoreCase))
                { 
                    if (!missingAppInNew.Contains("UpdateModuleCamInfo")) missingAppInNew.Add("UpdateModuleCamInfo");
                }
                else
                {

                    var exImgEnabledTypes = (exImgAppEntry?.EnabledObjectTypes)?.OrderBy(x => x, StringComparer.OrdinalIgnoreCase) ?? Enumerable.Empty<string>();
                    var newImgEnabledTypes = (newImgAppEntry?.EnabledObjectTypes)?.OrderBy(x => x, StringComparer.OrdinalIgnoreCase) ?? Enumerable.Empty<string>();
                    if (!exImgEnabledTypes.SequenceEqual(newImgEnabledTypes, StringComparer.OrdinalIgnoreCase))
                    {
                        // This has no Contains guard, but the branch runs at most once per call,
                        // so the tag cannot repeat.
                        missingAppInNew.Add("EnabledObjectTypes");
                    }
                }
            }


            // Sound entries go through the same steps and add to the same list. One call can
            // therefore return image and sound tags together, with "UpdateModuleCamInfo" at most
            // once.
            var existingSoundEntries = existing.AppSoundClassificationEntries ?? new List<AppSoundClassificationEntry>();
            var updatedSoundEntries = updated.AppSoundClassificationEntries ?? new List<AppSoundClassificationEntry>();

            var dictExSound = existingSoundEntries
                .Where(e => !String.IsNullOrWhiteSpace(e.AppName))
                .GroupBy(e => e.AppName, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .ToDictionary(e => e.AppName, StringComparer.OrdinalIgnoreCase);

            var dictNewSound = updatedSoundEntries
                .Where(e => !String.IsNullOrWhiteSpace(e.AppName))
                .GroupBy(e => e.AppName, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .ToDictionary(e => e.AppName, StringComparer.OrdinalIgnoreCase);

            var commonSoundEntryNames =
                dictExSound.Keys.Intersect(dictNewSound.Keys, StringComparer.OrdinalIgnoreCase);


            if (!dictExSound.Keys.OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                    .SequenceEqual(dictNewSound.Keys.OrderBy(x => x, StringComparer.OrdinalIgnoreCase),
                                   StringComparer.OrdinalIgnoreCase))
            {
                if (!missingAppInNew.Contains("UpdateModuleCamInfo")) missingAppInNew.Add("UpdateModuleCamInfo");
            }


            // As with images, only one shared sound app name is compared.
            var sampleSoundAppEntry = commonSoundEntryNames.FirstOrDefault();
            if (sampleSoundAppEntry != null)
            {
                var exSoundAppEntry = dictExSound[sampleSoundAppEntry];
                var newSoundAppEntry = dictNewSound[sampleSoundAppEntry];

                var exSoundTypes = (exSoundAppEntry?.SupportedSoundTypes)?.OrderBy(x => x, StringComparer.OrdinalIgnoreCase) ?? Enumerable.Empty<string>();
                var newSoundTypes = (newSoundAppEntry?.SupportedSoundTypes)?.OrderBy(x => x, StringComparer.OrdinalIgnoreCase) ?? Enumerable.Empty<string>();

                if (!exSoundTypes.SequenceEqual(newSoundTypes, StringComparer.OrdinalIgnoreCase))
                {
                    if (!missingAppInNew.Contains("UpdateModuleCamInfo")) missingAppInNew.Add("UpdateModuleCamInfo");// 인식 종류에 변화가 생겨서 체크했습니다.
                }
                else
                {
                    // Enabled sound types are compared only when the supported sound types of that
                    // app match.
                    var exSoundEnabledTypes = (exSoundAppEntry?.EnabledSoundTypes)?.OrderBy(x => x, StringComparer.OrdinalIgnoreCase) ?? Enumerable.Empty<string>();
                    var newSoundTypesEnabledTypes = (newSoundAppEntry?.EnabledSoundTypes)?.OrderBy(x => x, StringComparer.OrdinalIgnoreCase) ?? Enumerable.Empty<string>();
                    if (!exSoundEnabledTypes.SequenceEqual(newSoundTypesEnabledTypes, StringComparer.OrdinalIgnoreCase))
                    {
                        missingAppInNew.Add("EnabledSoundTypes");
                    }

                }
            }


            // Tags appear in check order, with image results before sound results.
            return missingAppInNew;
        }
        /**********************new Camera app setting compare between existing and new settings******************************/
        #region plugin setting
        /**
         * @brief	Save plugin config
         *
         * @param [in,out]	role	The role.
         * @param	pluginConfigNew	The new plugin config.
         * @param	currentVersion	The current version.
         *
         * @return	True if it succeeds, false if it fails.
         */
        private bool SavePluginConfiguration(Role? role, PluginConfig? pluginConfigNew, Guid currentVersion)
        {
            m_logger.WriteDebug("Enter");
            // Version check, replacement and role write all happen under this lock, so no other
            // save in this file can interleave between them.
            lock (m_lockPluginConfig)
            {
                m_logger.WriteDebug("lock Enter");
                if (this.m_pluginConfig is null)
                {
                    m_logger.WriteDebug("pluginConfig null");
                    return false;
                }
                // Example: if the stored InternalVersion is G1 and the caller passes G1, the save
                // goes on; if the caller passes an older G0, it returns false and nothing is
                // written or broadcast.
                if(m_pluginConfig.InternalVersion != currentVersion)
                {
                    m_logger.WriteDebug("InternalVersion miss matched");
                    return false;
                }
                // update plugin object
                this.m_pluginConfig = pluginConfigNew;
                m_logger.WriteDebug("Before serialize");
                // This string, built from the newly assigned config, is what the role stores.
                string strPluginConfig = SerializationHelper.SerializeToString(m_pluginConfig);
                m_logger.WriteDebug("Before set to spec");
                try
                {
                    // A failure here, including a null role, is only logged. m_pluginConfig has
                    // already been replaced, so the broadcast still happens and the method returns
                    // true.
                    role.SpecificConfiguration = strPluginConfig;
                }
                catch (Exception ex)
                {
                    m_logger.WriteError("Exception " + ex.ToString());
                }
                m_logger.WriteDebug("before post");
                // The broadcast is queued on a background task, so it may run after the lock is
                // released. It sends whatever m_pluginConfig holds at that moment.
                PostConfigurationChangedQuery();
                m_logger.WriteDebug("lock Leave");
            }

            m_logger.WriteDebug("Leave");
            // Only this save path removes the default DB settings file; the feature-update save
            // below leaves it.
            AICameraCommon.DBSettings.RemoveDefaultDBSettingFile();
            bModifiedPluginSetting = true;
            return true;

        }


        /**
       * @brief	Save plugin config with new values keep camera saved settings
       *
       * @param [in,out]	role	The role.
       * @param	pluginConfigNew	The new plugin config.
       * @return	True if it succeeds, false if it fails.
       */
        private bool SavePluginConfigurationWithNewCameraFeatures(Role? role, PluginConfig? pluginConfigNew)
        {
            m_logger.WriteDebug("Enter");
            m_logger.WriteDebug("This method is only called when the plugin has been updated and the feature list needs to be updated");
            // Unlike SavePluginConfiguration, there is no InternalVersion check, so the new
            // features are accepted whatever version is stored.
            lock (m_lockPluginConfig)
            {
                m_logger.WriteDebug("lock Enter");
                // After this check the stored config is rebuilt. Only the active camera list and
                // InternalVersion come from pluginConfigNew. Version, external devices, custom
                // event id, DB settings and REID face mode info are kept from the stored config.
                if (this.m_pluginConfig is null)
                {
                    m_logger.WriteDebug("pluginConfig null");
                    return false;
                }
                // update plugin object
                m_pluginConfig = new PluginConfig(m_pluginConfig.Version,
                                                  pluginConfigNew.lstActivateCamera,
                                                  m_pluginConfig.lstExternalDevice,
                                                  m_pluginConfig.CustomEventId,
                                                  m_pluginConfig.dBSettings,
                                                  m_pluginConfig.REIDFaceModeInfo,
                                                  pluginConfigNew.InternalVersion);
                m_logger.WriteDebug("Before serialize");
                string strPluginConfig = SerializationHelper.SerializeToString(m_pluginConfig);
                m_logger.WriteDebug("Before set to spec");
                try
                {
                    // A failure here is logged at debug level only, and the method still
                    // broadcasts and returns true.
                    role.SpecificConfiguration = strPluginConfig;
                }
                catch (Exception ex)
                {
                    m_logger.WriteDebug("Exception " + ex.ToString());
                }
                m_logger.WriteDebug("before post");
                PostConfigurationChangedQuery();
                m_logger.WriteDebug("lock Leave");
            }

            m_logger.WriteDebug("Leave");
            bModifiedPluginSetting = true;
            return true;

        }
        #endregion

        /**
        * @brief	Instructs post configuration changed query
        */
        private void PostConfigurationChangedQuery()
        {
            // Fire-and-forget: the caller does not wait, and an exception inside the task does not
            // reach it.
            _ = Task.Run(() =>
            {
                // One id both tags this request's log lines and becomes the broadcast message's
                // Id, so the two can be matched.
                Guid reqGuid = Guid.NewGuid();
                m_logger.WriteDebug($"Id: {reqGuid}, Start");
                Entity? pluginCustomEntity = null;
                var customEntities = Engine.GetEntities(EntityType.CustomEntity);
                if (customEntities is null)
                {

                    m_logger.WriteDebug($"Id: {reqGuid}, customEntities is null");
                    return;
                }
                // The first custom entity whose type equals the plugin's custom entity type
                // becomes the target; the remaining entities are not checked.
                foreach (var entity in customEntities)
                {
                    var customEntity = entity as CustomEntity;
                    if (customEntity is not null)
                    {
                        if (customEntity.CustomEntityType.Equals(Globals.PluginCustomEntityType))
                        {
                            pluginCustomEntity = entity;
                            break;
                        }
                    }

                }

                // Without such an entity nothing is broadcast; the change is only logged at debug
                // level.
                if (pluginCustomEntity is null)
                {

                    m_logger.WriteDebug($"Id: {reqGuid}, pluginCustomEntity is null");
                    return;
                }
                // The message carries the license's system id and the config that m_pluginConfig
                // holds when the task reaches this line.
                var newConfigMsg = new CEMessage
                {
                    Id = reqGuid, //Internal notification Message
                    Type = CEType.PluginConfigurationChanged,
                    Message = new PluginConfigurationChangedMessage()
                    {
                        SystemId = Engine.GetSystemConfig().License.SystemId,
                        PluginConfig = m_pluginConfig
                    },
                };


                // The message is addressed to the plugin entity's Guid.
                m_broadcastManager.BroadcastMessage(newConfigMsg, pluginCustomEntity.Guid);
                m_logger.WriteDebug($"Id: {reqGuid}, End");
            });
        }

    }
}
