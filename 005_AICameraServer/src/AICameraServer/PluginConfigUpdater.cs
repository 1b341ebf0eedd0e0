/*
 * Migrates a stored plugin configuration from an older version string to the current one and
 * passes the result to a caller-supplied save function. The steps are grouped by record shape:
 * PluginConfigV4 up to v1.04.00, PluginConfigV6 for v1.05.00 and v1.06.00, then PluginConfig.
 * UpdatePluginConfig runs these stages in order. The first stage picks its step list by the
 * starting version, and each later stage picks its list by the Version the record carries on
 * arrival, so a stage's output version must match a key of the next stage. The constructor only
 * builds the tables and stores its inputs; UpdatePluginConfig does all the work, and
 * NeedToSaveConfig can be read once it returns.
 */
using AICameraCommon;
using Genetec.Sdk;
using Genetec.Sdk.Entities;
using PriviTec.Log;
using PriviTec.Models;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace AICameraServer
{
    public class PluginConfigUpdater
    {
        /// <summary>
        /// Set to true only by the v1.08.00 to v1.09.00 step; it stays false on every other path,
        /// including the early returns.
        /// </summary>
        public bool NeedToSaveConfig { get; private set; }
        private delegate PluginConfigV4 UpdateConfigTillV4Func(PluginConfigV4 pluginConfig);
        /// <summary>
        /// The v1.04.00 step already returns the V6 record shape, carrying version v1.05.00, so V5
        /// has no record type of its own.
        /// </summary>
        private delegate PluginConfigV6 UpdateConfigFromV4ToV5Func(PluginConfigV4 pluginConfigV4);
        private delegate PluginConfigV6 UpdateConfigFromV5ToV6Funcs(PluginConfigV6 pluginConfig);
        private delegate PluginConfig UpdateConfigFromV6ToCurrentFuncs(PluginConfigV6 pluginConfig);

        private delegate PluginConfig UpdateConfigFunc(PluginConfig pluginConfig);

        /// <summary>
        /// Maps a starting version to the ordered chain of V4-shape steps that ends at v1.04.00; a
        /// null starting version is looked up under the empty key.
        /// </summary>
        private readonly Dictionary<string, List<UpdateConfigTillV4Func>> m_updateConfigTillV4Funcs;

        private readonly Dictionary<string, List<UpdateConfigFromV4ToV5Func>> m_updateConfigFromV4ToV5Funcs;

        private readonly Dictionary<string, List<UpdateConfigFromV5ToV6Funcs>> m_updateConfigFromV5ToV6Funcs;

        private readonly Dictionary<string, List<UpdateConfigFromV6ToCurrentFuncs>> m_updateConfigFromV6ToCurrentFuncs;

        /// <summary>
        /// Steps on the current PluginConfig shape; UpdatePluginConfig runs only the list stored
        /// under the config's version, and each list here holds one step.
        /// </summary>
        private readonly Dictionary<string, List<UpdateConfigFunc>> m_updateConfigFuncs;

        /// <summary>
        /// These strings equal the keys of the two V4-shape stages; V6ConfigVersions lists the keys
        /// of the V5 and V6 stages.
        /// </summary>
        public static List<string> OlderConfigVersions = new List<string> { "", "1.01.00", "v1.01.00", "v1.02.00", "v1.03.00", "v1.04.00" };
        public static List<string> V6ConfigVersions = new List<string> { "v1.05.00", "v1.06.00" };

        private string m_fromVersion;

        private readonly IEngine m_engine;
        private readonly Role m_role;
        private readonly PluginConfigV4 m_pluginConfigV4;
        private readonly PluginConfigV6 m_pluginConfigV6;
        private readonly PluginConfig m_pluginConfig;
        /// <summary>
        /// Called once at the end with the role, the migrated config and the internal version the
        /// config had before migration; when null, nothing is saved.
        /// </summary>
        private readonly Func<Role, PluginConfig, Guid, bool> m_funcSavePluginConfiguration;

        /// <summary>
        /// pluginConfigV4 and pluginConfigV6 may be null; their stages are skipped when the record
        /// is null.
        /// </summary>
        public PluginConfigUpdater(string fromVersion, IEngine engine, Role role, PluginConfig pluginConfig, PluginConfigV6 pluginConfigV6, PluginConfigV4 pluginConfigV4, Func<Role, PluginConfig,Guid, bool> funcSavePluginConfiguration)
        {
            // Example: starting at v1.02.00 runs the 1.02-to-1.03 step and then the 1.03-to-1.04
            // step; both spellings of 1.01.00 share the same chain.
            m_updateConfigTillV4Funcs = new Dictionary<string, List<UpdateConfigTillV4Func>>
            {
                { "",        new List<UpdateConfigTillV4Func>{FromZeroToV10100, FromV10100ToV10200, FromV10200ToV10300, FromV10300ToV10400} },
                { "1.01.00", new List<UpdateConfigTillV4Func>{FromV10100ToV10200, FromV10200ToV10300, FromV10300ToV10400} },
                { "v1.01.00", new List<UpdateConfigTillV4Func>{FromV10100ToV10200, FromV10200ToV10300, FromV10300ToV10400} },
                { "v1.02.00", new List<UpdateConfigTillV4Func>{FromV10200ToV10300, FromV10300ToV10400} },
                { "v1.03.00", new List<UpdateConfigTillV4Func>{FromV10300ToV10400} },
            };

            m_updateConfigFromV4ToV5Funcs = new Dictionary<string, List<UpdateConfigFromV4ToV5Func>>
            {
                { "v1.04.00", new List<UpdateConfigFromV4ToV5Func>{FromV10400ToV10500} },
            };

            m_updateConfigFromV5ToV6Funcs = new Dictionary<string, List<UpdateConfigFromV5ToV6Funcs>>
            {
                { "v1.05.00", new List<UpdateConfigFromV5ToV6Funcs>{FromV10500ToV10600} },
            };

            m_updateConfigFromV6ToCurrentFuncs = new Dictionary<string, List<UpdateConfigFromV6ToCurrentFuncs>>
            {
                { "v1.06.00", new List<UpdateConfigFromV6ToCurrentFuncs>{FromV10600ToV10700} },
            };

            m_updateConfigFuncs = new Dictionary<string, List<UpdateConfigFunc>>
            {
                { "v1.07.00", new List<UpdateConfigFunc>{FromV10700ToV10800} },
                { "v1.08.00", new List<UpdateConfigFunc>{ FromV10800ToV10900 } },
            };

            m_fromVersion = fromVersion;
            m_engine = engine;
            m_role = role;
            m_pluginConfig = pluginConfig;
            m_pluginConfigV4 = pluginConfigV4;
            m_pluginConfigV6 = pluginConfigV6;
            m_funcSavePluginConfiguration = funcSavePluginConfiguration;
        }


        public void UpdatePluginConfig()
        {
            try
            {
                // An already current config is not migrated, and the save function is not called.
                if (m_fromVersion == PluginConfig.CurrentVersion)
                {
                    return;
                }

                if (m_fromVersion == null)
                {
                    m_fromVersion = "";
                }

                // An unrecognised version leaves the stored config untouched and unsaved.
                if (!m_updateConfigTillV4Funcs.ContainsKey(m_fromVersion) &&
                    !m_updateConfigFromV4ToV5Funcs.ContainsKey(m_fromVersion) &&
                    !m_updateConfigFromV5ToV6Funcs.ContainsKey(m_fromVersion) &&
                    !m_updateConfigFromV6ToCurrentFuncs.ContainsKey(m_fromVersion) &&
                    !m_updateConfigFuncs.ContainsKey(m_fromVersion))

                {
                    return;
                }

                PluginConfig pluginConfig = m_pluginConfig;
                PluginConfigV6 pluginConfigV6 = m_pluginConfigV6;
                PluginConfigV4 pluginConfigV4 = m_pluginConfigV4;


                // The key here is m_fromVersion. The steps keep the incoming Version until
                // FromV10300ToV10400 sets v1.04.00, which is the key the next stage looks up.
                if (m_updateConfigTillV4Funcs.ContainsKey(m_fromVersion) && pluginConfigV4 != null)
                {
                    foreach (var updateConfigFunc in m_updateConfigTillV4Funcs[m_fromVersion])
                    {
                        pluginConfigV4 = updateConfigFunc(pluginConfigV4);
                    }
                }

                // A config that started at v1.04.00 skips the stage above and enters here directly
                // with its own Version.
                if (pluginConfigV4 != null && m_updateConfigFromV4ToV5Funcs.ContainsKey(pluginConfigV4.Version))
                {
                    foreach (var updateConfigFunc in m_updateConfigFromV4ToV5Funcs[pluginConfigV4.Version])
                    {
                        pluginConfigV6 = updateConfigFunc(pluginConfigV4);
                    }
                }

                if (pluginConfigV6 != null && m_updateConfigFromV5ToV6Funcs.ContainsKey(pluginConfigV6.Version))
                {
                    foreach (var updateConfigFunc in m_updateConfigFromV5ToV6Funcs[pluginConfigV6.Version])
                    {
                        pluginConfigV6 = updateConfigFunc(pluginConfigV6);
                    }
                }

                // Converts the V6 record into the PluginConfig shape, replacing the pluginConfig
                // that was passed in.
                if (pluginConfigV6 != null && m_updateConfigFromV6ToCurrentFuncs.ContainsKey(pluginConfigV6.Version))
                {
                    foreach (var updateConfigFunc in m_updateConfigFromV6ToCurrentFuncs[pluginConfigV6.Version])
                    {
                        pluginConfig = updateConfigFunc(pluginConfigV6);
                    }
                }

                // Looked up once, by the version the config has on reaching this point: a config
                // arriving at v1.07.00 runs only its own list and ends at v1.08.00, while one
                // arriving at v1.08.00 runs the step to v1.09.00.
                if (m_updateConfigFuncs.ContainsKey(pluginConfig.Version))
                {
                    foreach (var updateConfigFunc in m_updateConfigFuncs[pluginConfig.Version])
                    {
                        pluginConfig = updateConfigFunc(pluginConfig);
                    }
                }

                // Settings read from file take priority; when none are returned, the migrated
                // config's own DB settings are copied field by field into a new DBSettings.
                var defaultDbSettings = DBSettings.GetDefaultSettingsFromFile();
                if (defaultDbSettings == null)
                {
                    defaultDbSettings = new DBSettings(pluginConfig.dBSettings.PreviousDBPath, pluginConfig.dBSettings.DBPath,
                        pluginConfig.dBSettings.IsEnableAutoCleanUp, pluginConfig.dBSettings.DBAutoCleanupAfterDays, pluginConfig.dBSettings.IsDBMoving, pluginConfig.dBSettings.DBMovingProgress,
                        pluginConfig.dBSettings.IsDBError, pluginConfig.dBSettings.DBErrorMessage, pluginConfig.dBSettings.CleanupTime, pluginConfig.dBSettings.ScheduledDays,
                        pluginConfig.dBSettings.MaximumSizeInGB);
                }

                // The saved record is always stamped with CurrentVersion and a fresh
                // internal-version Guid, wherever the step chain ended, while the save call
                // receives the pre-migration internal version.
                var newConfig = new PluginConfig(PluginConfig.CurrentVersion, pluginConfig.lstActivateCamera, pluginConfig.lstExternalDevice, pluginConfig.CustomEventId, 
                    defaultDbSettings, pluginConfig.REIDFaceModeInfo, Guid.NewGuid());
                m_funcSavePluginConfiguration?.Invoke(m_role, newConfig, m_pluginConfig.InternalVersion); 
            }
            catch (Exception ex)
            {
                // Any failure in a step, lookup or save is logged and swallowed, so no exception
                // reaches the caller; a failure before the save call means nothing is saved.
                m_logger.WriteError("Config update fail : " + ex.ToString());
            }

        }

         private static readonly NLog.Logger m_logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Rebuilds every camera with the IsAIChannel and UseAISearch positions forced to true, 0
        /// in the REIDFaceMode position, Int32.MinValue in the fourteenth argument and null for the
        /// last three. The Version is kept, so the chain can continue.
        /// </summary>
        private PluginConfigV4 FromZeroToV10100(PluginConfigV4 pluginConfig)
        {
            var cameraInfos = pluginConfig.lstActivateCamera.Select(cameraInfo => new CameraInfo(
                cameraInfo.Guid, cameraInfo.Address, cameraInfo.Port, cameraInfo.UserId, cameraInfo.Password,
                cameraInfo.RtspPort, cameraInfo.Channel, cameraInfo.CameraName, cameraInfo.AuxCommands,
                cameraInfo.CameraSupportFeatureCollection,
                true, true, cameraInfo.UseFisheyeRotation, Int32.MinValue, cameraInfo.IsREIDSupported, 0, cameraInfo.REIDPersonMode, null, null, null)).ToList();

            return new PluginConfigV4(pluginConfig.Version, cameraInfos, pluginConfig.lstExternalDevice, pluginConfig.CustomEventId, 
                pluginConfig.DBPath, pluginConfig.IsEnableAutoCleanUp, pluginConfig.DBAutoCleanupAfterDays, pluginConfig.InternalVersion);
        }

        private PluginConfigV4 FromV10100ToV10200(PluginConfigV4 pluginConfig)
        {
            // Replaces the DB path with a fixed subfolder of the machine-wide application data
            // folder, turns auto-cleanup on and sets it to 30 days; the old path is dropped.
            var commonFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

            return new PluginConfigV4(pluginConfig.Version, pluginConfig.lstActivateCamera, pluginConfig.lstExternalDevice, pluginConfig.CustomEventId, 
                Path.Combine(commonFolderPath, "ElmebexVisionPlugin"), true, 30, pluginConfig.InternalVersion);
        }

        private PluginConfigV4 FromV10200ToV10300(PluginConfigV4 pluginConfig)
        {
            // A null or empty camera list is returned unchanged.
            if (pluginConfig.lstActivateCamera == null || pluginConfig.lstActivateCamera.Count == 0)
            {
                return pluginConfig;
            }

            var activeCameraInfos = new List<CameraInfo>(pluginConfig.lstActivateCamera.Count);
            foreach (var cameraInfo in pluginConfig.lstActivateCamera)
            {
                // A camera without aux commands is copied as it is.
                if (cameraInfo.AuxCommands == null)
                {
                    activeCameraInfos.Add(new CameraInfo(cameraInfo));
                    continue;
                }

                // Empty entries are dropped: "FISHEYE,,WiperOn" gives two tokens.
                var auxCommandArray = cameraInfo.AuxCommands.Split(new []{','}, StringSplitOptions.RemoveEmptyEntries);
                if (auxCommandArray == null)
                {
                    activeCameraInfos.Add(new CameraInfo(cameraInfo));
                    continue;
                    
                }
                // The existing feature collection is replaced by one built only from the aux
                // tokens.
                var cameraSupportFeatureCollection =
                    MigrateToCameraSupportFeatureCollection(auxCommandArray);

                // AuxCommands is passed as null because its recognised tokens now live in the
                // feature collection; the other camera flags and modes are carried over.
                var migratedCameraInfo = new CameraInfo(
                    cameraInfo.Guid, cameraInfo.Address, cameraInfo.Port, cameraInfo.UserId, cameraInfo.Password,
                    cameraInfo.RtspPort, cameraInfo.Channel, cameraInfo.CameraName, null,
                    cameraSupportFeatureCollection,
                    cameraInfo.IsAIChannel, cameraInfo.UseAISearch, cameraInfo.UseFisheyeRotation, Int32.MinValue, cameraInfo.IsREIDSupported, cameraInfo.REIDFaceMode, cameraInfo.REIDPersonMode, null, null, null);

                activeCameraInfos.Add(migratedCameraInfo);
                
            }

            return new PluginConfigV4(pluginConfig.Version, activeCameraInfos, pluginConfig.lstExternalDevice, pluginConfig.CustomEventId,
                pluginConfig.DBPath, pluginConfig.IsEnableAutoCleanUp, pluginConfig.DBAutoCleanupAfterDays, pluginConfig.InternalVersion);
        }

        /// <summary>
        /// Turns aux-command tokens into feature entries with the same code and a null second
        /// argument.
        /// </summary>
        private CameraSupportFeatureCollection MigrateToCameraSupportFeatureCollection(string[] auxCommandArray)
        {
            var cameraSupportFeature = new List<CameraSupportFeature>(auxCommandArray.Length);

            foreach (var auxCommand in auxCommandArray)
            {
                string ffeatureCode = null;
                // Matching is exact and case-sensitive, so "fisheye" or "Zoom" falls to the
                // default branch.
                switch (auxCommand)
                {
                    case "FISHEYE": ffeatureCode = "FISHEYE"; break;
                    case "ObjectDetectionSupport": ffeatureCode = "ObjectDetectionSupport"; break;
                    case "HeaterOn": ffeatureCode = "HeaterOn"; break;
                    case "HeaterOff": ffeatureCode = "HeaterOff"; break;
                    case "WiperOn": ffeatureCode = "WiperOn"; break;
                    case "SpinningDryOn": ffeatureCode = "SpinningDryOn"; break;
                    case "AutoTrackingOn": ffeatureCode = "AutoTrackingOn"; break;
                    case "AutoTrackingOff": ffeatureCode = "AutoTrackingOff"; break;
                    case "SimpleFocus": ffeatureCode = "SimpleFocus"; break;
                    case "MetadataShareOn": ffeatureCode = "MetadataShareOn"; break;
                    case "MetadataShareOff": ffeatureCode = "MetadataShareOff"; break;
                    // Unrecognised tokens are logged at debug level and left out of the
                    // collection.
                    default:
                        m_logger.WriteDebug("Unexpected value : " + auxCommand);
                        break;
                }

                if (ffeatureCode != null)
                {
                    cameraSupportFeature.Add(new CameraSupportFeature(ffeatureCode, null));
                }
            }

            // The result may be empty when no token was recognised.
            return new CameraSupportFeatureCollection(cameraSupportFeature, false);
        }

        // V10300 -> V10400
        private PluginConfigV4 FromV10300ToV10400(PluginConfigV4 pluginConfig)
        {
            // Changes the existing device objects in place rather than copies, and throws if the
            // device list is null.
            pluginConfig.lstExternalDevice.ForEach(x => x.SpeakerType = "MASTER");

            // This is the only V4-shape step that changes Version; v1.04.00 is the key of the next
            // stage.
            return new PluginConfigV4("v1.04.00", pluginConfig.lstActivateCamera, pluginConfig.lstExternalDevice, pluginConfig.CustomEventId, 
                pluginConfig.DBPath, pluginConfig.IsEnableAutoCleanUp, pluginConfig.DBAutoCleanupAfterDays, pluginConfig.InternalVersion);
        }


        // v1.04.00 -> v1.05.00
        private PluginConfigV6 FromV10400ToV10500(PluginConfigV4 pluginConfig)
        {
            // Both the previous and the current DB path take the old DBPath. Moving and error
            // state are cleared, the cleanup time is today's local midnight, no days are
            // scheduled, and 500 goes in the MaximumSizeInGB position.
            return new PluginConfigV6("v1.05.00", pluginConfig.lstActivateCamera, pluginConfig.lstExternalDevice, pluginConfig.CustomEventId, 
                new DBSettings(pluginConfig.DBPath, pluginConfig.DBPath, pluginConfig.IsEnableAutoCleanUp, pluginConfig.DBAutoCleanupAfterDays, false, 0, false, "",  DateTime.Now.Date + new TimeSpan(0,0,0), new List<DayOfWeek>(), 500), pluginConfig.InternalVersion);
        }

        // v1.05.00 -> v1.06.00
        private PluginConfigV6 FromV10500ToV10600(PluginConfigV6 pluginConfig)
        {
            // Only cameras with a null Address are filled from the engine; the camera objects are
            // changed in place.
            foreach (var activeCamera in pluginConfig.lstActivateCamera)
            {
                if (activeCamera.Address == null)
                {
                    // If the camera or its video unit can't be found, the loop skips that camera
                    // and its Address stays null.
                    Camera camera = m_engine.GetEntity<Camera>(activeCamera.Guid);
                    if (camera == null)
                        continue;

                    VideoUnit unit = m_engine.GetEntity<VideoUnit>(camera.Unit);
                    if (unit == null)
                        continue;

                    // The address, name and port come from the unit's IPAddress, the camera
                    // entity's Name and the unit's CommandPort.
                    activeCamera.Address = unit.IPAddress;
                    activeCamera.CameraName = camera.Name;
                    activeCamera.Port = unit.CommandPort;
                }
            }
            return new PluginConfigV6("v1.06.00", pluginConfig.lstActivateCamera, pluginConfig.lstExternalDevice, pluginConfig.CustomEventId, 
                pluginConfig.dBSettings, pluginConfig.InternalVersion);
        }

        // v1.06.00 -> 1.07.00
        private PluginConfig FromV10600ToV10700(PluginConfigV6 pluginConfig)
        {
            // Every camera has person re-identification turned on, whatever its previous setting.
            foreach (var cameraInfo in pluginConfig.lstActivateCamera)
            {
                cameraInfo.REIDPersonMode = REIDPersonMode.On;
            }

            // Face re-identification starts in the not-consented, off state, stamped with the
            // current UTC time.
            return new PluginConfig("v1.07.00", pluginConfig.lstActivateCamera, pluginConfig.lstExternalDevice, pluginConfig.CustomEventId,
                pluginConfig.dBSettings,
                new REIDFaceModeInfo()
                {
                    REIDFaceMode = REIDFaceMode.NotConsented_Off,
                    LastModifiedDate = DateTime.UtcNow
                },
                pluginConfig.InternalVersion);
        }

        // v1.07.00 -> 1.08.00
        private PluginConfig FromV10700ToV10800(PluginConfig pluginConfig)
        {
            // Keeps the face mode and its timestamp, and adds an empty user name.
            return new PluginConfig("v1.08.00", pluginConfig.lstActivateCamera, pluginConfig.lstExternalDevice, pluginConfig.CustomEventId,
                pluginConfig.dBSettings,
                new REIDFaceModeInfo()
                {
                    REIDFaceMode = pluginConfig.REIDFaceModeInfo.REIDFaceMode,
                    LastModifiedDate = pluginConfig.REIDFaceModeInfo.LastModifiedDate,
                    LastModifiedUserName = ""
                },
                pluginConfig.InternalVersion);
        }

        private PluginConfig FromV10800ToV10900(PluginConfig pluginConfig)
        {
            // Marks the result as needing a save before rebuilding the cameras.
            NeedToSaveConfig = true;

            // Each camera gets Int32.MinValue in the fourteenth argument and new empty lists for
            // the last three arguments, replacing whatever the cameras held there.
            var cameraInfos = pluginConfig.lstActivateCamera.Select(cameraInfo => new CameraInfo(
                cameraInfo.Guid, cameraInfo.Address, cameraInfo.Port, cameraInfo.UserId, cameraInfo.Password,
                cameraInfo.RtspPort, cameraInfo.Channel, cameraInfo.CameraName, cameraInfo.AuxCommands,
                cameraInfo.CameraSupportFeatureCollection,
                cameraInfo.IsAIChannel, cameraInfo.UseAISearch, cameraInfo.UseFisheyeRotation, int.MinValue, cameraInfo.IsREIDSupported, cameraInfo.REIDFaceMode, 
                cameraInfo.REIDPersonMode, new List<string>(), new List<AppImageTransferEntry>(), new List<AppSoundClassificationEntry>())).ToList();

            return new PluginConfig("v1.09.00", cameraInfos, pluginConfig.lstExternalDevice, pluginConfig.CustomEventId,
                pluginConfig.dBSettings,
                pluginConfig.REIDFaceModeInfo,
                pluginConfig.InternalVersion);
        }
    }
}
