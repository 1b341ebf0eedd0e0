using System;
using System.Collections.Generic;

namespace PriviTec.Models
{
    /// <summary>
    /// Camera setting information for getting the current status
    /// (<see cref="LocalCameraCurrentStatusRequestInfo"/>, <see cref="FederateCameraCurrentStatusRequestInfo"/>)
    /// </summary>
    public interface ICameraCurrentStatusRequestInfo
    {
        Guid DeviceId { get; }

        /// <summary>
        /// Unsigned here, while CameraInfo.Channel is an int, so a value taken from there needs a
        /// cast.
        /// </summary>
        uint Channel { get; }

        string Address { get; }

        string UserName { get; }

        string Password { get; }

        /// <summary>
        /// A list of features per request. The control request carries a single feature instead.
        /// </summary>
        List<CameraSupportFeature> CameraSupportFeatureList { get; }

        bool IsFederate { get; }
    }
}
