using PriviTec.Models;

namespace PriviTec.MetadataModule {
/// <summary>
/// 비지니스 로직에서 시스템 의존적인 코드가 아닌, 직접적인 도메인 개념을 표현하는 엔티티
/// </summary>
public class RtspInfo
{
        /// <summary>
        /// 카메라 통신에 사용되는 정보
        /// </summary>
        public string RtspUrl  { get; set; }
        public string Id       { get; set; }
        public string Password { get; set; }
        //LiveVideo 타이틀바에 출력되는 이름
        public string Title    { get; set; }
		/// <summary>
		/// OpenRtsp reads these two. The face mode only matters when person mode is On.
		/// </summary>
		public REIDPersonMode ReIDPersonMode { get; set; }
		public REIDFaceMode ReIDFaceMode { get; set; }
	}
}
