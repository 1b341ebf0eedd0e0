/*
 * Holds the inputs for camera feature control requests. DeviceBehaviorInfo describes a managed
 * camera, and three request types each pair a control target with extra data: target lock-on
 * coordinates, a spot temperature point and screen size, or a GOV/FPS profile and encoding. Each
 * full constructor copies the feature collection or control target it receives instead of sharing
 * it, and each copy constructor forwards to that constructor. The request types pick the concrete
 * copy by reading IsFederate, so the target passed in must be a LocalRequestInfo when IsFederate
 * is false and a FederateRequestInfo when it is true.
 */
using System;
using System.Drawing;

namespace PriviTec.Models
{
    #region Class DeviceBehaviorInfo

    /// <summary>
    /// Information about the camera being managed for control and event information
    /// </summary>
    public class DeviceBehaviorInfo
    {
        #region Public Properties

        // Serial Number of camera
        public Guid DeviceId { get; set; }

        // A channel of the camera
        public uint Channel { get; set; }

        // The profile index of the camera
        public int LiveProfile { get; set; }

        // IP address of camera
        public string Address { get; set; }

        // Admin username of camera
        public string UserName { get; set; }

        // Admin password of camera
        public string Password { get; set; }

        // Supporting control
        public CameraSupportFeatureCollection CameraSupportFeatureCollection { get; set; }

        // Flag indicating successful Analytic Capability and VideoAnalytics settings lookup
        public bool SuccessGetBehaviorList { get; set; }

        #endregion

        #region Constructors

        public DeviceBehaviorInfo()
        {
        }

        /// <summary>
        /// Forwards every field of other to the full constructor, so the copy gets its own
        /// CameraSupportFeatureCollection. Immutable strings and value-type fields are carried over
        /// as they are. other must not be null.
        /// </summary>
        public DeviceBehaviorInfo(DeviceBehaviorInfo other)
            : this(
                  other.DeviceId,
                  other.Channel,
                  other.LiveProfile,
                  other.Address,
                  other.UserName,
                  other.Password,
                  other.CameraSupportFeatureCollection,
                  other.SuccessGetBehaviorList)
        {
        }

        public DeviceBehaviorInfo(Guid deviceId, uint channel, int liveProfile, string address, string userName, string password, CameraSupportFeatureCollection cameraSupportFeatureCollection, bool successGetBehaviorList)
        {
            // A null collection stays null in the copy instead of throwing. A non-null one is
            // cloned through its own copy constructor, so later changes to the caller's collection
            // do not reach this instance.
            CameraSupportFeatureCollection cameraSupportFeatureCollectionCopied = null;

            if (cameraSupportFeatureCollection != null)
            {
                cameraSupportFeatureCollectionCopied = new CameraSupportFeatureCollection(cameraSupportFeatureCollection);
            }

            DeviceId = deviceId;
            Channel = channel;
            LiveProfile = liveProfile;
            Address = address;
            UserName = userName;
            Password = password;
            CameraSupportFeatureCollection = cameraSupportFeatureCollectionCopied;
            SuccessGetBehaviorList = successGetBehaviorList;
        }

        #endregion
    }

    #endregion

    #region Class TargetLockOnRequestInfo

    /// <summary>
    /// Control request information of Target Lock On
    /// </summary>
    public class TargetLockOnRequestInfo
    {
        #region Public Properties

        /// <summary>
        /// Owned copy of the camera to be controlled, made by the full constructor so the caller's
        /// request object is not shared.
        /// </summary>
        public ICameraSupportFeatureControlRequestInfo ControlRequestInfo { get; set; }

        public Point Coordinates { get; set; }

        #endregion

        #region Constructors

        public TargetLockOnRequestInfo()
        {
        }

        /// <summary>
        /// Requires other.ControlRequestInfo to be set, because the full constructor reads
        /// IsFederate from it.
        /// </summary>
        public TargetLockOnRequestInfo(TargetLockOnRequestInfo other)
            : this(other.ControlRequestInfo, other.Coordinates)
        {
        }

        public TargetLockOnRequestInfo(ICameraSupportFeatureControlRequestInfo cameraSupportFeatureControlRequestInfo, Point coordinates)
        {
            ICameraSupportFeatureControlRequestInfo controlRequestInfoCopy;

            // IsFederate decides which concrete copy constructor runs. The cast that follows
            // throws InvalidCastException if the object's actual type does not match, for example
            // a different implementation that reports false. A null argument throws here before
            // any field is set.
            if (cameraSupportFeatureControlRequestInfo.IsFederate == false)
            {
                controlRequestInfoCopy = new LocalRequestInfo((LocalRequestInfo)cameraSupportFeatureControlRequestInfo);
            }
            else
            {
                controlRequestInfoCopy = new FederateRequestInfo((FederateRequestInfo)cameraSupportFeatureControlRequestInfo);
            }

            ControlRequestInfo = controlRequestInfoCopy;
            // Point is a struct, so the coordinates are copied by value and need no explicit
            // clone.
            Coordinates = coordinates;
        }

        #endregion
    }

    #endregion

    #region Class SpotTemperatureReadingRequestInfo

    /// <summary>
    /// Control request information of Spot Temperature Reading
    /// </summary>
    public class SpotTemperatureReadingRequestInfo
    {
        #region Public Properties

        public ICameraSupportFeatureControlRequestInfo ControlRequestInfo { get; set; }

        // Analysis of fires and areas
        public Point Coordinates { get; set; }

        // RGB screen size
        public Size Resolution { get; set; }

        #endregion

        #region Constructors

        public SpotTemperatureReadingRequestInfo()
        {
        }

        public SpotTemperatureReadingRequestInfo(SpotTemperatureReadingRequestInfo other)
            : this(other.ControlRequestInfo, other.Coordinates, other.Resolution)
        {
        }

        /// <summary>
        /// Uses the same local/federate dispatch as TargetLockOnRequestInfo. Point and Size are
        /// structs, so the coordinates and resolution are stored as independent values.
        /// </summary>
        public SpotTemperatureReadingRequestInfo(ICameraSupportFeatureControlRequestInfo cameraSupportFeatureControlRequestInfo, Point coordinates, Size resolution)
        {
            ICameraSupportFeatureControlRequestInfo controlRequestInfoCopy;

            if (cameraSupportFeatureControlRequestInfo.IsFederate == false)
            {
                controlRequestInfoCopy = new LocalRequestInfo((LocalRequestInfo)cameraSupportFeatureControlRequestInfo);
            }
            else
            {
                controlRequestInfoCopy = new FederateRequestInfo((FederateRequestInfo)cameraSupportFeatureControlRequestInfo);
            }

            ControlRequestInfo = controlRequestInfoCopy;
            Coordinates = coordinates;
            Resolution = resolution;
        }

        #endregion
    }

    #endregion

    #region Class DynamicGOVFPSFeatureControlRequestInfo

    /// <summary>
    /// Control request information of Dynamic GOV/FPS
    /// </summary>
    public class DynamicGOVFPSFeatureControlRequestInfo
    {
        #region Public Properties

        public ICameraSupportFeatureControlRequestInfo ControlRequestInfo { get; set; }

        /// <summary>
        /// Profile 0-3
        /// </summary>
        public string ProfileValue { get; set; }

        /// <summary>
        /// Encoding Type H264 and H265
        /// </summary>
        public string EncodingType { get; set; }

        #endregion

        #region Constructors

        public DynamicGOVFPSFeatureControlRequestInfo()
        {
        }

        public DynamicGOVFPSFeatureControlRequestInfo(DynamicGOVFPSFeatureControlRequestInfo other)
            : this(other.ControlRequestInfo, other.ProfileValue, other.EncodingType)
        {
        }

        /// <summary>
        /// Uses the same local/federate dispatch as the other request types. profileValue and
        /// encodingType are stored as given, with no check against a profile range or an encoding
        /// list.
        /// </summary>
        public DynamicGOVFPSFeatureControlRequestInfo(ICameraSupportFeatureControlRequestInfo cameraSupportFeatureControlRequestInfo, string profileValue, string encodingType)
        {
            ICameraSupportFeatureControlRequestInfo controlRequestInfoCopy;

            if (cameraSupportFeatureControlRequestInfo.IsFederate == false)
            {
                controlRequestInfoCopy = new LocalRequestInfo((LocalRequestInfo)cameraSupportFeatureControlRequestInfo);
            }
            else
            {
                controlRequestInfoCopy = new FederateRequestInfo((FederateRequestInfo)cameraSupportFeatureControlRequestInfo);
            }

            ControlRequestInfo = controlRequestInfoCopy;
            ProfileValue = profileValue;
            EncodingType = encodingType;
        }

        #endregion
    }

    #endregion
}
