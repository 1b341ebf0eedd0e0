/*
 * Version 1.06 plugin configuration, in which the database folder and cleanup options are grouped
 * into a DBSettings object. Camera and external device lists are deep-copied element by element on
 * construction, and the copy constructor goes through the same path. DBSettings, however, is
 * stored as passed.
 */
using PriviTec.Models;
using System;
using System.Collections.Generic;

namespace AICameraCommon
{
    public class PluginConfigV6
    {
        public string Version { get; set; } = "";
        public List<CameraInfo> lstActivateCamera { get; set; }
        public List<ExternalDeviceInfo> lstExternalDevice { get; set; }
        public int CustomEventId { get; set; } = -1;
        /// <summary>
        /// Held by reference: both constructors assign the given DBSettings as is, so a copy made
        /// with the copy constructor shares this object with its source.
        /// </summary>
        public DBSettings dBSettings { get; set; }
        public Guid InternalVersion { get; set; }

        public static string CurrentVersion = "v1.06.00";

        public PluginConfigV6()
        {
        }

        public PluginConfigV6(PluginConfigV6 other)
            : this(other.Version, other.lstActivateCamera, other.lstExternalDevice, other.CustomEventId, other.dBSettings, other.InternalVersion)
        {

        }

        public PluginConfigV6(string version,
            List<CameraInfo> activateCameraLst, List<ExternalDeviceInfo> externalDeviceLst, int customEventId, DBSettings dBSettings,
            Guid internalVersion)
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

            this.dBSettings = dBSettings;
            InternalVersion = internalVersion;
        }

        public static PluginConfigV6 GetDefaultConfig()
        {
            // Unlike PluginConfigV4, the default lists are empty rather than null.
            // DBSettings.GetDefaultConfig may read the default settings file from disk before
            // falling back to built-in values.
            return new PluginConfigV6(CurrentVersion, new List<CameraInfo>(), new List<ExternalDeviceInfo>(), -1, DBSettings.GetDefaultConfig(), new Guid());
        }
    }
}
