using ObmeLia.Persistence.Models;
using System;
using System.Collections.Generic;

namespace AICameraCommon
{
    public class PluginVehicleConfig
    {
        // 설정 파일 버전 (초기버전 v1.09.00)
        public static string CurrentVersion = "v1.09.00";

        public string Version { get; set; } = "";

        public int CustomEventId { get; set; } = -1;

        // GroupItems의 CameraIds가 변경될 경우 InternalVersion 값도 변경해 줘야 함
        public List<GroupItem> GroupItems { get; set; }

        public Guid InternalVersion { get; set; }  // 설정 값 변경시 정보 전달 용도(현재 플러그인자체에서는 사용하지 않음, 다른 플러그인에 전달하기 위한 용도)

        public PluginVehicleConfig()
        {
        }

        /// <summary>
        /// A new GroupItems list, so adding or removing items doesn't change other's list. A null
        /// list stays null.
        /// </summary>
        public PluginVehicleConfig(PluginVehicleConfig other)
            : this(other.Version, other.GroupItems == null ? null : new List<GroupItem>(other.GroupItems), other.CustomEventId, other.InternalVersion)
        {
        }

        public PluginVehicleConfig(string version,
            List<GroupItem> groupItems, int customEventId, Guid internalVersion)
        {
            Version = version;
            GroupItems = groupItems;
            CustomEventId = customEventId;
            InternalVersion = internalVersion;
        }

        public static PluginVehicleConfig GetDefaultConfig()
        {
            // new Guid() is Guid.Empty.
            return new PluginVehicleConfig(CurrentVersion, new List<GroupItem>(), -1, new Guid());
        }
    }
}
