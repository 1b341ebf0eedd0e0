/*
 * The current plug-in configuration: PluginConfigV6 plus the face ReID mode. The copy constructor
 * and GetDefaultConfig both go through the full constructor, which passes six values to the base
 * and keeps REIDFaceModeInfo here.
 */
using PriviTec.Models;
using System;
using System.Collections.Generic;

namespace AICameraCommon
{
    /// <summary>
    /// The current configuration of the AI camera plug-in (v1.07.00 on: v1.06.00 plus the face ReID mode).
    /// </summary>
    public class PluginConfig : PluginConfigV6
    {
        public REIDFaceModeInfo REIDFaceModeInfo { get; set; }

        /// <summary>
        /// new hides the base's static field, and it is not readonly; code that reads
        /// PluginConfigV6.CurrentVersion still gets the base value.
        /// </summary>
        public static new string CurrentVersion = "v1.09.00";

        public PluginConfig()
        {
        }

        /// <summary>
        /// Passes other's list, settings and mode references on as they are.
        /// </summary>
        public PluginConfig(PluginConfig other)
            : this(other.Version, other.lstActivateCamera, other.lstExternalDevice, other.CustomEventId, other.dBSettings, other.REIDFaceModeInfo, other.InternalVersion)
        {
        }

        public PluginConfig(string version,
            List<CameraInfo> activateCameraLst, List<ExternalDeviceInfo> externalDeviceLst, int customEventId, DBSettings dBSettings,
            REIDFaceModeInfo reidFaceModeInfo, Guid internalVersion)
            : base(version, activateCameraLst, externalDeviceLst, customEventId, dBSettings, internalVersion)
        {
            REIDFaceModeInfo = reidFaceModeInfo;
        }

        /// <summary>
        /// Defaults: no cameras or external devices, custom event id -1, face ReID NotConsented_Off
        /// with an empty user name, and InternalVersion set to new Guid().
        /// </summary>
        public static new PluginConfig GetDefaultConfig()
        {
            return new PluginConfig(CurrentVersion, new List<CameraInfo>(), new List<ExternalDeviceInfo>(), -1, DBSettings.GetDefaultConfig(),
                new REIDFaceModeInfo() { REIDFaceMode = REIDFaceMode.NotConsented_Off, LastModifiedUserName = "" }, new Guid());
        }
    }
}
