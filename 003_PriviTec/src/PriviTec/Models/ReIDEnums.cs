using System.Collections.Generic;
using System.ComponentModel;

namespace PriviTec.Models
{
    /// <summary>
    /// Values are fixed explicitly, and Unknown sits apart at 999. Only the numbered modes carry a
    /// Description text.
    /// </summary>
    public enum REIDFaceMode
    {
        [Description("NEX-NA")]
        REIDFaceModeNA = 0,

        [Description("NEX-EX")]
        REIDFaceModeEX = 1,

        [Description("NEX-CC")]
        REIDFaceModeCC = 2,

        Unknown = 999
    }

    /// <summary>
    /// Numbering starts at 1, so default(REIDPersonMode) is 0, which matches no named member.
    /// REIDPersonModePA2 carries no Description.
    /// </summary>
    public enum REIDPersonMode
    {
        [Description("NEX-PA")]
        REIDPersonModePA = 1,

        [Description("XND-PA")]
        REIDPersonModePA1 = 2,

        REIDPersonModePA2 = 3,

        REIDPersonModeNone = 999
    }

    /// <summary>
    /// No explicit values: None is 0 and each later member is one higher. Reordering or inserting
    /// members changes their numbers.
    /// </summary>
    public enum OpenAppIdEnum
    {
        None,

        /// <summary>
        /// REID
        /// </summary>
        NEXEX,

        /// <summary>
        /// PA
        /// </summary>
        PA,

        /// <summary>
        /// PA-0
        /// </summary>
        PA0,

        /// <summary>
        /// PA-1
        /// </summary>
        PA1,

        /// <summary>
        /// FA
        /// </summary>
        FA,
        /// <summary>
        /// 나노사이트
        /// </summary>
        NS,

        /// <summary>
        /// 녹화장비제조사제공
        /// </summary>
        DL,

        /// <summary>
        /// xPLUS 객체 수에 따른 카메라 알람
        /// </summary>
        LC,

        /// <summary>
        /// 테일게이팅 감지
        /// </summary>
        TG,

        /// <summary>
        /// 가변형 메타데이터 필터
        /// </summary>
        VF,

        /// <summary>
        /// 인원 산출 및 인원에 따른 카메라 알람 기능
        /// </summary>
        PC,

        /// <summary>
        /// 자동 촬영 크롭 지원(Auto Extreme Body Shot)
        /// </summary>
        AB,

        /// <summary>
        /// 복도감지
        /// </summary>
        HD,

        /// <summary>
        /// 원거리 감지(Far Away Detection)
        /// </summary>
        FD,

        /// <summary>
        /// 대기 시간(Waiting Time)
        /// </summary>
        WT,
        /// <summary>
        /// 히트맵
        /// </summary>
        HM,
        /// <summary>
        /// 스마트 VMD
        /// </summary>
        SMV, 

        /// <summary>
        /// 이상 운전자
        /// </summary>
        AD, 
        /// <summary>
        /// 물류산업 지원 기능(Enhanced Logistics Solution)
        /// </summary>
        BC
    }

    /// <summary>
    /// Unknown is 0, so an unset AiCameraCheckModel.IsAICamera reads as Unknown.
    /// </summary>
    public enum AiCameraType
    {
        Unknown,
        NotAIChannel,
        LegacyAI,
        OpenAI
    }
}
