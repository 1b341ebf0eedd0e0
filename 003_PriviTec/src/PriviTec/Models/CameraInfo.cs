/*
 * Describes one camera channel: its connection settings and credentials, channel number and name,
 * supported-feature collection, AI, fisheye and REID settings, and three lists of installed app
 * ids, image transfer entries and sound classification entries. The copy constructor chains into
 * the full constructor for the scalar values and the feature collection. It then replaces the
 * three lists with fresh copies. The full constructor copies the feature collection but stores any
 * lists it is given as they are. It turns null lists into empty ones, so no list property is null
 * right after construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PriviTec.Models
{
    public class CameraInfo
    {
        public Guid Guid { get; set; }
        public string Address { get; set; }
        public int Port { get; set; }
        public string UserId { get; set; }
        public string Password { get; set; }
        public UInt32 RtspPort { get; set; }
        public int Channel { get; set; }
        public string CameraName { get; set; }
        public string AuxCommands { get; set; }
        public CameraSupportFeatureCollection CameraSupportFeatureCollection { get; set; }
        public bool IsAIChannel { get; set; }
        public bool UseAISearch { get; set; }
        public int UseFisheyeRotation { get; set; }
        public int FisheyeRotateDegree { get; set; }
        public bool IsREIDSupported { get; set; }
        public REIDFaceMode REIDFaceMode { get; set; }
        public REIDPersonMode REIDPersonMode { get; set; }
        
        /// <summary>
        /// 설치된 App의 OpenAppId 리스트
        /// </summary>
        public List<string> InstalledOpenAppIds { get; set; } = new List<string>();
        /// <summary>
        /// 카메라 전송 가능한 타입 오브젝트 정보
        /// </summary>
        public List<AppImageTransferEntry> AppImageTransferEntries { get; set; } = new List<AppImageTransferEntry>();
        /// <summary>
        /// 카메라에 등록된 분류 클래스 목록
        /// </summary>
        public List<AppSoundClassificationEntry> AppSoundClassificationEntries { get; set; } = new List<AppSoundClassificationEntry>();

        public CameraInfo()
        {

        }

        /// <summary>
        /// The three lists are not passed to the full constructor, so that constructor first sets
        /// them to empty lists and the lines below overwrite them. other must not be null.
        /// </summary>
        public CameraInfo(CameraInfo other)
            : this(other.Guid, other.Address, other.Port, other.UserId, other.Password, other.RtspPort, other.Channel,
                   other.CameraName, other.AuxCommands, other.CameraSupportFeatureCollection, other.IsAIChannel, other.UseAISearch, other.UseFisheyeRotation,
                   other.FisheyeRotateDegree, other.IsREIDSupported, other.REIDFaceMode, other.REIDPersonMode)
        {
            // A new list holding the same ids, so adding or removing ids on the copy leaves the
            // source untouched. A null source list becomes an empty list.
            this.InstalledOpenAppIds = other.InstalledOpenAppIds != null
                ? new List<string>(other.InstalledOpenAppIds)
                : new List<string>();
            // Each entry is rebuilt through its own copy constructor instead of being shared with
            // the source object.
            this.AppImageTransferEntries = other.AppImageTransferEntries != null
                ? other.AppImageTransferEntries.Select(e => new AppImageTransferEntry(e)).ToList()
                : new List<AppImageTransferEntry>();
            this.AppSoundClassificationEntries = other.AppSoundClassificationEntries != null
                ? other.AppSoundClassificationEntries.Select(e => new AppSoundClassificationEntry(e)).ToList()
                : new List<AppSoundClassificationEntry>();
        }


        /// <summary>
        /// Unlike the copy constructor, this keeps the optional list arguments by reference, so the
        /// caller's lists and this object see each other's changes.
        /// </summary>
        public CameraInfo(Guid guid, string address, int port,  string userId, string password, uint rtspPort, int channel,
            string cameraName, string auxCommands, CameraSupportFeatureCollection cameraSupportFeatureCollection, bool isAIChannel, bool useAISearch, int useFisheyeRotation,
            int fisheyeRotateDegree, bool isREIDSupported, REIDFaceMode reIDFaceMode, REIDPersonMode reIDPersonMode,
            List<string> installedOpenAppIds = null, List<AppImageTransferEntry> appImageTransferEntries = null, List<AppSoundClassificationEntry> appSoundClassificationEntries = null)
        {
            // The feature collection is copied through its copy constructor, so edits to its
            // feature list here do not reach the caller's collection. A null argument stays null.
            CameraSupportFeatureCollection cameraSupportFeatures = null;
            if (cameraSupportFeatureCollection != null)
            {
                cameraSupportFeatures = new CameraSupportFeatureCollection(cameraSupportFeatureCollection);
            }
            Guid = guid;
            Address = address;
            Port = port;
            UserId = userId;
            Password = password;
            RtspPort = rtspPort;
            Channel = channel;
            CameraName = cameraName;
            AuxCommands = auxCommands;
            CameraSupportFeatureCollection = cameraSupportFeatures;
            IsAIChannel = isAIChannel;
            UseAISearch = useAISearch;
            UseFisheyeRotation = useFisheyeRotation;
            FisheyeRotateDegree = fisheyeRotateDegree;
            IsREIDSupported = isREIDSupported;
            REIDFaceMode = reIDFaceMode;
            REIDPersonMode = reIDPersonMode;
            InstalledOpenAppIds = installedOpenAppIds ?? new List<string>();
            AppImageTransferEntries = appImageTransferEntries ?? new List<AppImageTransferEntry>();
            AppSoundClassificationEntries = appSoundClassificationEntries ?? new List<AppSoundClassificationEntry>();
        }
    }
}
