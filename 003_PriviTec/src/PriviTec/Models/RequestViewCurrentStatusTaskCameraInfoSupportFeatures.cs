/*
 * Pairs a pending task that yields CGI responses keyed by string with camera info and features.
 * Construction copies the info and features but shares the task object.
 */
using PriviTec.Network;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace PriviTec.Models
{
    public class RequestViewCurrentStatusTaskCameraInfoSupportFeatures
    {
        public Task<Dictionary<string, CgiResponse>> RequestViewCurrentStatusTask { get; set; }
        public CameraInfoSupportFeatures CameraInfoSupportFeatures { get; set; }
        public RequestViewCurrentStatusTaskCameraInfoSupportFeatures()
        {
        }

        public RequestViewCurrentStatusTaskCameraInfoSupportFeatures(RequestViewCurrentStatusTaskCameraInfoSupportFeatures other)
            :this(other.RequestViewCurrentStatusTask, other.CameraInfoSupportFeatures)
        {
        }

        public RequestViewCurrentStatusTaskCameraInfoSupportFeatures(Task<Dictionary<string, CgiResponse>> requestViewCurrentStatusTask, CameraInfoSupportFeatures cameraInfoSupportFeatures)
        {
            this.RequestViewCurrentStatusTask = requestViewCurrentStatusTask;
            // Wraps the argument in a new CameraInfoSupportFeatures, so this object does not hold
            // the caller's instance. The task is kept as the same instance so it can be awaited.
            this.CameraInfoSupportFeatures = new CameraInfoSupportFeatures(cameraInfoSupportFeatures);
        }
    }
}
