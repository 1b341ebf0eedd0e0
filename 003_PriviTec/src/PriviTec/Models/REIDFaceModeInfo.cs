/*
 * Records a REID face mode, when and by whom it was last changed, and its cleanup state.
 */
using System;

namespace PriviTec.Models
{
    public class REIDFaceModeInfo
    {
        public REIDFaceMode REIDFaceMode { get; set; }
        public DateTime LastModifiedDate { get; set; }
        public string LastModifiedUserName { get; set; }
        public REIDFaceCleanupState CleanupCompleted { get; set; }
    }
}
