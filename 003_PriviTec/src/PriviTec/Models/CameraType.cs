/*
 * Describes a camera's AI and open-app support, including the IDs of installed apps. A second type
 * wraps that description with a success flag and an HTTP status.
 */
using System.Collections.Generic;
using System.Net;

namespace PriviTec.Models
{
    public class CameraType
    {
        public AiCameraType IsAICamera { get; set; }

        public OpenAppIdEnum OpenAppId { get; set; }

        public MetaImageType MetaImageType { get; set; }

        public REIDSupport REIDSupport { get; set; }

        public REIDFaceMode REIDFaceMode { get; set; }

        public REIDPersonMode REIDPersonMode { get; set; }

        public List<string> InstalledAppIds { get; set; } = new List<string>();
    }

    public class CameraTypeGetResult
    {
        public bool Success { get; set; }

        public CameraType CameraType { get; set; }

        /// <summary>
        /// Defaults to OK, so a result built without setting it reports OK even when Success is
        /// still false.
        /// </summary>
        public HttpStatusCode StatusCode { get; set; } = HttpStatusCode.OK;
    }
}
