using System;

namespace PriviTec.Models
{
    /// <summary>
    /// Information about the camera to be controlled (<see cref="LocalRequestInfo"/>, <see cref="FederateRequestInfo"/>)
    /// </summary>
    public interface ICameraSupportFeatureControlRequestInfo
    {
        Guid DeviceId { get; }

        uint Channel { get; }

        string Address { get; }

        string UserName { get; }

        string Password { get; }

        /// <summary>
        /// One feature per control request. To act on several features, send several requests.
        /// </summary>
        CameraSupportFeature CameraSupportFeature { get; }

        bool IsFederate { get; }
    }
}
