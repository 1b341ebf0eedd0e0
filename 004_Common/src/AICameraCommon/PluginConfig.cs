/*
 * Version 1.04 plugin configuration: active cameras, external devices, a custom event id, and flat
 * database folder and cleanup fields that PluginConfigV6 keeps in a DBSettings object instead. The
 * full constructor deep-copies both lists through each element's copy constructor. The copy
 * constructor goes through it, so a copy shares no CameraInfo or ExternalDeviceInfo with its
 * source.
 */
using PriviTec.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AICameraCommon
{
    public class PluginConfigV4
    {
        public string Version { get; set; } = "";
        public List<CameraInfo> lstActivateCamera { get; set; }
        public List<ExternalDeviceInfo> lstExternalDevice { get; set; }
        public int CustomEventId { get; set; } = -1;
        public string DBPath { get; set; } = "";
        public bool IsEnableAutoCleanUp { get; set; } = true;
        public int DBAutoCleanupAfterDays { get; set; } = 30;
        public Guid InternalVersion { get; set; }

        /// <summary>
        /// Static and writable; GetDefaultConfig stamps each new config with whatever value it
        /// holds at call time.
        /// </summary>
        public static string CurrentVersion = "v1.04.00";

        public PluginConfigV4()
        {
        }

        public PluginConfigV4(PluginConfigV4 other)
            : this(other.Version, other.lstActivateCamera, other.lstExternalDevice, other.CustomEventId,
                  other.DBPath, other.IsEnableAutoCleanUp, other.DBAutoCleanupAfterDays, other.InternalVersion)
        {

        }

        /// <summary>
        /// A null list argument stays null rather than becoming an empty list. Each copy is created
        /// with the source count as its capacity.
        /// </summary>
        public PluginConfigV4(string version,
            List<CameraInfo> activateCameraLst, List<ExternalDeviceInfo> externalDeviceLst, int customEventId,
            string dbPath, bool isEnableAutoCleanUp, int dbAutoCleanupAfterDays, Guid internalVersion)
        {
            Version = version;

            List<CameraInfo> actCameraLst = null;
            if (activateCameraLst != null)
            {
                actCameraLst = new List<CameraInfo>(activateCameraLst.Count);
                foreach (var camera in activateCameraLst)
                {
                    actCameraLst.Add(new CameraInfo(camera));
                }
            }
            lstActivateCamera = actCameraLst;

            List<ExternalDeviceInfo> extDeviceLst = null;
            if(externalDeviceLst != null)
            {
                extDeviceLst = new List<ExternalDeviceInfo>(externalDeviceLst.Count);
                foreach (var externalDevice in externalDeviceLst)
                {
                    extDeviceLst.Add(new ExternalDeviceInfo(externalDevice));
                }
            }
            lstExternalDevice = extDeviceLst;

            CustomEventId = customEventId;

            DBPath = dbPath;
            IsEnableAutoCleanUp = isEnableAutoCleanUp;
            DBAutoCleanupAfterDays = dbAutoCleanupAfterDays;

            InternalVersion = internalVersion;
        }

        /// <summary>
        /// Defaults are null camera and device lists, event id -1, and the plugin folder under
        /// CommonApplicationData joined with a literal backslash. Cleanup is on after 30 days, and
        /// InternalVersion is set to new Guid().
        /// </summary>
        public static PluginConfigV4 GetDefaultConfig()
        {
            return new PluginConfigV4(CurrentVersion, null, null, -1,
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\ElmebexVisionPlugin",
                    true,
                    30,
                    new Guid());
        }
    }
}
