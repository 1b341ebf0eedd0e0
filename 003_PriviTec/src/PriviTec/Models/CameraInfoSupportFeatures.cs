/*
 * Pairs a camera's DeviceBehaviorInfo with a sequence of supported features and builds copies of
 * both on construction. The copy constructor chains into the main one, which passes the info to
 * DeviceBehaviorInfo's constructor and rebuilds each feature into a new list.
 */
using System.Collections.Generic;
using System.Linq;

namespace PriviTec.Models
{

    public class CameraInfoSupportFeatures
    {
        public DeviceBehaviorInfo CameraInfo { get; set; }
        public IEnumerable<CameraSupportFeature> CameraSupportFeatureList { get; set; }

        public CameraInfoSupportFeatures()
        {

        }

        public CameraInfoSupportFeatures(CameraInfoSupportFeatures other)
            : this(other.CameraInfo, other.CameraSupportFeatureList)
        {
        }

        public CameraInfoSupportFeatures(DeviceBehaviorInfo cameraInfo, IEnumerable<CameraSupportFeature> cameraSupportFeatureList)
        {
            List<CameraSupportFeature> cameraSupportFeature = null;
            if (cameraSupportFeatureList != null)
            {
                // Count() walks the sequence once to size the list, and foreach walks it again. A
                // null sequence leaves the property null.
                cameraSupportFeature = new List<CameraSupportFeature>(cameraSupportFeatureList.Count());
                foreach (var item in cameraSupportFeatureList)
                {
                    cameraSupportFeature.Add(new CameraSupportFeature(item));
                }
            }
            this.CameraInfo = new DeviceBehaviorInfo(cameraInfo);
            this.CameraSupportFeatureList = cameraSupportFeature;
        }
    }
}
