using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.Generic;
using System.Xml;

namespace AICameraServer
{
    /// <summary>
    /// 메타 이미지 리스트의 키
    /// </summary>
    public class MetaImageKey
    {
        /// <summary>
        /// 오브젝트 아이디
        /// </summary>
        public uint ObjectId { get; set; }

        /// <summary>
        /// 해시코드 구현
        /// </summary>
        /// <returns></returns>
        public override int GetHashCode()
        {
            // Equal ObjectIds give equal hashes, which keeps this consistent with Equals for
            // hash-based collections. Outside a checked context the uint-to-int cast wraps rather
            // than throwing, so ObjectId 4294967295 hashes to -1. ObjectId has a public setter, so
            // changing it after the key is stored in a hash set or dictionary leaves the entry
            // under its old hash, and lookups by the new id will miss it.
            return (int)ObjectId;
        }

        /// <summary>
        /// Equals 구현
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public override bool Equals(object obj)
        {
            // The as cast yields null both for a null argument and for any object that is not a
            // MetaImageKey or a subclass of it. Such arguments therefore compare unequal instead
            // of throwing.
            var other = obj as MetaImageKey;
            // Two keys are equal exactly when their ObjectIds match, whether or not they are the
            // same instance. If fields are added to this key, they must be compared here and
            // folded into GetHashCode together, or equal keys could hash differently.
            return other != null && other.ObjectId == ObjectId;
        }
    }
    /// <summary>
    /// 이미지 정보
    /// </summary>
    public class MetaImageInfo
    {
        /// <summary>
        /// 메타 이미지 리스트의 키 
        /// </summary>
        public MetaImageKey Key { get; set; }
        /// <summary>
        ///  가로 사이즈
        /// </summary>
        public int Width { get; set; }
        /// <summary>
        /// 세로 사이즈
        /// </summary>
        public int Height { get; set; }


        /// <summary>
        /// 메타 이미지
        /// </summary>
        public byte[] MetaImage { get; set; }
    }
    /// <summary>
    /// 이미지 타일링의 마지막 
    /// </summary>
    public class MetaInfo
    {
        /// <summary>
        /// 마지막 타일에서 만들어진 메타
        /// </summary>
        public string Meta { get; set; }
        /// <summary>
        /// 해당 카메라의 타입
        /// </summary>
        public CameraType CameraType { get; set; }
    }
    /// <summary>
    /// 메타 이미지 검색에 필요한 키
    /// </summary>
    public class XmlObjectEnv
    {
        /// <summary>
        /// objectId를 포함한 key
        /// </summary>
        public MetaImageKey Key { get; set; }
        /// <summary>
        /// Object 별 HasMetaImage
        /// </summary>
        public bool HasMetaImage { get; set; }
        /// <summary>
        ///  MetaImageType
        /// </summary>
        public MetaImageType MetaImageType { get; set; }

        /// <summary>
        /// 샷타입별 정보
        /// </summary>
        public DetectionShotInfo DetectionShotInfo { get; set; }
        /// <summary>
        /// nsmgr
        /// </summary>
        public XmlNamespaceManager Nsmgr { get; set; }
        /// <summary>
        /// 프레임 노드
        /// </summary>
        public XmlNode FrameNode { get; set; }
        /// <summary>
        /// 오브젝트 노드
        /// </summary>
        public XmlNode ObjectNode { get; set; }
        /// <summary>
        /// BIG인지 SUB인지 구분
        /// </summary>
        public string Source { get; set; }
    }
    /// <summary>
    /// XmlObjectEnv 리스트 모음
    /// </summary>
    public class XmlObjectEnvLists
    {

        /// <summary>
        /// HasMetaImage가 false인 XmlObjectEnv를 저장한 리스트
        /// </summary>
        public List<XmlObjectEnv> NoHasMetaImageList { get; set; }
        /// <summary>
        /// HasMetaImage가 true인 XmlObjectEnv를 저장한 리스트
        /// </summary>
        public List<XmlObjectEnv> HasMetaImageList { get; set; }
    }

    /// <summary>
    /// AiCamera 여부
    /// </summary>
    public enum AiCameraType
    {
        /// <summary>
        /// 미정의
        /// </summary>
        Undefined,
        /// <summary>
        /// AI 카메라 아님
        /// </summary>
        No,
        /// <summary>
        /// AI 카메라 맞음
        /// </summary>
        Yes,
    }
    /// <summary>
    /// AiCamera 체크 결과
    /// </summary>
    public class AiCameraCheckModel
    {
        /// <summary>
        /// AI 카메라 여부
        /// </summary>
        public AiCameraType IsAICamera { get; set; }
        /// <summary>
        /// 오픈 SDK 체크 결과
        /// </summary>
        public OpenAppIdEnum OpenAppId { get; set; }
    }
    /// <summary>
    /// 메타 이미지 타입
    /// </summary>
    public enum MetaImageType
    {
        /// <summary>
        /// 없음
        /// </summary>
        None,
        /// <summary>
        /// 베스트 샷
        /// </summary>
        BestShot,
        /// <summary>
        /// 디텍션 샷
        /// </summary>
        DetectionShot
    }

    /// <summary>
    /// 디텍션 샷 정보
    /// </summary>
    public class DetectionShotInfo
    {
        /// <summary>
        /// Xml에 있는 스케일 값
        /// </summary>
        public Float2 Scale { get; set; }
        /// <summary>
        /// Xml에 있는 트랜잭션 값
        /// </summary>
        public Float2 Translation { get; set; }
        /// <summary>
        /// Xml에 있는 오브젝트 박스 크기 LEFT
        /// </summary>
        public int ObjectRectLeft { get; set; }
        /// <summary>
        /// Xml에 있는 오브젝트 박스 크기 TOP
        /// </summary>
        public int ObjectRectTop { get; set; }
        /// <summary>
        /// Xml에 있는 오브젝트 박스 크기 RIGHT
        /// </summary>
        public int ObjectRectRight { get; set; }
        /// <summary>
        /// Xml에 있는 오브젝트 박스 크기 BOTTOM
        /// </summary>
        public int ObjectRectBottom { get; set; }

        /// <summary>
        /// Xml에서 사용할 DetectionShot 오리진 신뢰여부 체크
        /// </summary>
        public bool UseCroppedOrigin { get; set; }

        /// <summary>
        /// 크롭된 값 Left
        /// </summary>
        public int CroppedLeft { get; set; }
        /// <summary>
        /// 크롭된 값 Top
        /// </summary>
        public int CroppedTop { get; set; }
        /// <summary>
        /// 크롭된 값 Right
        /// </summary>
        public int CroppedRight { get; set; }
        /// <summary>
        /// 크롭된 값 Bottom
        /// </summary>
        public int CroppedBottom { get; set; }
    }
    /// <summary>
    /// Float2 
    /// </summary>
    public class Float2
    {
        /// <summary>
        /// x float
        /// </summary>
        public float X { get; set; }
        /// <summary>
        /// y float
        /// </summary>
        public float Y { get; set; }
    }

    /// <summary>
    /// 오픈 SDK에 등록된 앱 리스트 API
    /// </summary>
    public class OpenSdkApps
    {

        /// <summary>
        /// InstalledApps
        /// </summary>
        [JsonProperty("InstalledApps")]
        public int InstalledApps { get; set; }

        /// <summary>
        /// App 리스트
        /// </summary>
        [JsonProperty("Apps")]
        public List<App> Apps { get; set; }

        /// <summary>
        /// 앱 반환값
        /// </summary>
        public class App
        {
            /// <summary>
            /// 앱 아이디
            /// </summary>
            [JsonProperty("AppID")]
            public string AppId { get; set; }
            /// <summary>
            /// 앱 상태
            /// </summary>
            [JsonProperty("Status")]
            [JsonConverter(typeof(StringEnumConverter))]
            public Status Status { get; set; }
        }
        /// <summary>
        /// 앱 상태
        /// </summary>
        public enum Status
        {
            /// <summary>
            /// 제거 중
            /// </summary>
            UnInstalling,
            /// <summary>
            /// 설치됨
            /// </summary>
            Installed,
            /// <summary>
            /// 설치 중
            /// </summary>
            Installing,
            /// <summary>
            /// 시작 중
            /// </summary>
            StartedNotRunning,
            /// <summary>
            /// 작동 중
            /// </summary>
            Running,
            /// <summary>
            /// 정지
            /// </summary>
            Stopped
        }
    }
    /// <summary>
    /// 오픈 SDK WISE-AI 확인용 API
    /// </summary>
    public class OpenSdkWiseAi
    {
        /// <summary>
        /// Capability 리스트
        /// </summary>
        [JsonProperty("capabilities")]
        public List<Capability> Capabilities { get; set; }

        /// <summary>
        /// Capability 구조체
        /// </summary>
        public class Capability
        {
            /// <summary>
            /// 이미지 전송 가능 여부
            /// </summary>
            [JsonProperty("imagetransfer")]
            public bool ImageTransfer { get; set; }
        }
    }
    /// <summary>
    /// 오픈 앱 상태
    /// </summary>
    public enum OpenAppStatus
    {
        /// <summary>
        /// 미설치
        /// </summary>
        NotInstalled,
        /// <summary>
        /// 설치됨
        /// </summary>
        Installed,
    }

    /// <summary>
    /// 오픈앱 Id들
    /// </summary>
    public enum OpenAppIdEnum
    {
        /// <summary>
        /// 미확인
        /// </summary>
        None,
        /// <summary>
        /// WiseAI
        /// </summary>
        WiseAI,
        /// <summary>
        /// WisenetRoadAI
        /// </summary>
        WisenetRoadAI,
    }

    /// <summary>
    /// 카메라 타입
    /// </summary>
    public class CameraType
    {
        /// <summary>
        /// AI 카메라 여부
        /// </summary>
        public AiCameraType IsAICamera { get; set; }

        /// <summary>
        /// Image의 타입
        /// </summary>
        public MetaImageType MetaImageType { get; set; }
    }

    /// <summary>
    /// 카메라 타입 가져오기 결과
    /// </summary>
    public class CameraTypeGetResult
    {
        /// <summary>
        /// 성공여부
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// success가 true 일 때 값을 가지고 있는 CameraType
        /// </summary>
        public CameraType CameraType { get; set; }
    }
}
