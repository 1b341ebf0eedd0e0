/*
 * Result of checking a camera: the HTTP status starts as OK, the installed app id list starts
 * empty, and the model also holds the camera type and app id.
 */
using System.Collections.Generic;

namespace PriviTec.Models
{
    public class AiCameraCheckModel
    {
        public System.Net.HttpStatusCode StatusCode { get; set; } = System.Net.HttpStatusCode.OK;
        public AiCameraType IsAICamera { get; set; }
        public List<string> InstalledAppIds { get; set; } = new List<string>();
        public OpenAppIdEnum OpenAppId { get; set; }
    }
}
