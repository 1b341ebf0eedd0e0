/*
 * Holds an immutable record of what was learned about one camera from four queries: RTSP port,
 * live features, AI camera type and fisheye location. Each query has its own group of properties:
 * a failure reason, a CGI error type, a flag saying the step was processed, a flag saying it
 * succeeded, and the value it produced. All setters are private. Each With method copies the whole
 * instance through the copy constructor and then overwrites one group in an object initializer,
 * returning a new object and leaving the receiver unchanged. Callers reassign the result to build
 * the record up one query at a time.
 */
using PriviTec.Models;
using PriviTec.Network;

namespace AICameraCommon.Models
{
    public class CameraBasicAttribute
    {
        #region RtspPort
        /// <summary>
        /// The failure reason and CGI error type of a group only describe a failure when that
        /// group's Success flag is false. On success the provider carries over the seeded Cgi and
        /// None values.
        /// </summary>
        public FailureReason FailureReasonRtspPort
        {
            get; private set;
        }
        public CgiErrorType CgiErrorTypeRtspPort
        {
            get; private set;
        }
        /// <summary>
        /// Process marks that the step was handled, whether or not it worked. Success tells whether
        /// it produced a usable value. The provider sets Process to true in every With call it
        /// makes.
        /// </summary>
        public bool ProcessRtspPort
        {
            get; private set;
        }
        public bool SuccessRtspPort
        {
            get; private set;
        }
        #endregion
        #region LiveFeature
        public FailureReason FailureReasonLiveFeature
        {
            get; private set;
        }
        public CgiErrorType CgiErrorTypeLiveFeature
        {
            get; private set;
        }
        public bool ProcessLiveFeature
        {
            get; private set;
        }
        public bool SuccessLiveFeature
        {
            get; private set;
        }
        #endregion
        #region AICamera
        public FailureReason FailureReasonAICamera
        {
            get; private set;
        }
        public CgiErrorType CgiErrorTypeAICamera
        {
            get; private set;
        }
        public bool ProcessAICamera
        {
            get; private set;
        }
        public bool SuccessAICamera
        {
            get; private set;
        }
        #endregion
        #region FisheyeLocation
        public FailureReason FailureReasonFisheyeLocation
        {
            get; private set;
        }
        public CgiErrorType CgiErrorTypeFisheyeLocation
        {
            get; private set;
        }
        public bool ProcessFisheyeLocation
        {
            get; private set;
        }
        public bool SuccessFisheyeLocation
        {
            get; private set;
        }
        #endregion
        /// <summary>
        /// Set to -1 as the "not obtained" value when the provider seeds the record. A failed RTSP
        /// step keeps that value.
        /// </summary>
        public int RtspPort
        {
            get; private set;
        }
        /// <summary>
        /// Null until the live feature step succeeds. The copy constructor and the With methods
        /// pass the same reference along, so all derived instances share one collection.
        /// </summary>
        public CameraSupportFeatureCollection Features
        {
            get; private set;
        }
        /// <summary>
        /// Only WithAICamera sets this. The provider passes null for AI cameras and for failed
        /// checks, and passes the open app id as a string for other cameras.
        /// </summary>
        public string OpenAppName
        {
            get; private set;
        }
        /// <summary>
        /// Seeded with -1. A successful fisheye step replaces it with whatever the parser returns.
        /// </summary>
        public int FisheyeLocation
        {
            get; private set;
        }
        /// <summary>
        /// Forwards every property, in the main constructor's parameter order. Any new property
        /// must be added here, to the parameter list and to the assignments below, or copies will
        /// silently drop it.
        /// </summary>
        public CameraBasicAttribute(CameraBasicAttribute other) : this(other.FailureReasonRtspPort,
                                other.CgiErrorTypeRtspPort,
                                other.ProcessRtspPort,
                                other.SuccessRtspPort,
                                other.FailureReasonLiveFeature,
                                other.CgiErrorTypeLiveFeature,
                                other.ProcessLiveFeature,
                                other.SuccessLiveFeature,
                                other.FailureReasonAICamera,
                                other.CgiErrorTypeAICamera,
                                other.ProcessAICamera,
                                other.SuccessAICamera,
                                other.FailureReasonFisheyeLocation,
                                other.CgiErrorTypeFisheyeLocation,
                                other.ProcessFisheyeLocation,
                                other.SuccessFisheyeLocation,
                                other.RtspPort,
                                other.Features,
                                other.OpenAppName,
                                other.FisheyeLocation)
        { }
        /// <summary>
        /// The parameters are positional and come in four groups of four, followed by the four
        /// result values. Swapping two bools or two groups still compiles, so argument order has to
        /// be checked by hand.
        /// </summary>
        public CameraBasicAttribute(
            FailureReason failureReasonRtspPort,
            CgiErrorType cgiErrorTypeRtspPort,
            bool processRtspPort,
            bool successRtspPort,
            FailureReason failureReasonLiveFeature,
            CgiErrorType cgiErrorTypeLiveFeature,
            bool processLiveFeature,
            bool successLiveFeature,
            FailureReason failureReasonAICamera,
            CgiErrorType cgiErrorTypeAICamera,
            bool processAICamera,
            bool successAICamera,
            FailureReason failureReasonFisheyeLocation,
            CgiErrorType cgiErrorTypeFisheyeLocation,
            bool processFisheyeLocation,
            bool successFisheyeLocation,
            int rtspPort,
            CameraSupportFeatureCollection features,
            string openAppName,
            int fisheyeLocation)
        {
            FailureReasonRtspPort = failureReasonRtspPort;
            CgiErrorTypeRtspPort = cgiErrorTypeRtspPort;
            ProcessRtspPort = processRtspPort;
            SuccessRtspPort = successRtspPort;
            FailureReasonLiveFeature = failureReasonLiveFeature;
            CgiErrorTypeLiveFeature = cgiErrorTypeLiveFeature;
            ProcessLiveFeature = processLiveFeature;
            SuccessLiveFeature = successLiveFeature;
            FailureReasonAICamera = failureReasonAICamera;
            CgiErrorTypeAICamera = cgiErrorTypeAICamera;
            ProcessAICamera = processAICamera;
            SuccessAICamera = successAICamera;
            FailureReasonFisheyeLocation = failureReasonFisheyeLocation;
            CgiErrorTypeFisheyeLocation = cgiErrorTypeFisheyeLocation;
            ProcessFisheyeLocation = processFisheyeLocation;
            SuccessFisheyeLocation = successFisheyeLocation;
            RtspPort = rtspPort;
            Features = features;
            OpenAppName = openAppName;
            FisheyeLocation = fisheyeLocation;
        }

        /// <summary>
        /// The initializer runs after the copy constructor, so the five given values replace the
        /// copied ones while the other three groups keep this instance's values. For example,
        /// passing (Parse, CgiErrorTypeRtspPort, true, false, RtspPort) changes only the reason and
        /// the two flags.
        /// </summary>
        public CameraBasicAttribute WithRtspPort(
            FailureReason failureReason,
            CgiErrorType cgiErrorType,
            bool processRtspPort,
            bool successRtspPort,
            int rtspPort) =>
            new CameraBasicAttribute(this)
            {
                FailureReasonRtspPort = failureReason,
                CgiErrorTypeRtspPort = cgiErrorType,
                ProcessRtspPort = processRtspPort,
                SuccessRtspPort = successRtspPort,
                RtspPort = rtspPort,
            };

        /// <summary>
        /// Same copy-then-overwrite pattern. The features argument replaces the collection
        /// reference; it is not merged with the old one.
        /// </summary>
        public CameraBasicAttribute WithLiveFeature(
            FailureReason failureReason,
            CgiErrorType cgiErrorType,
            bool processLiveFeature,
            bool successLiveFeature,
            CameraSupportFeatureCollection features) =>
            new CameraBasicAttribute(this)
            {
                FailureReasonLiveFeature = failureReason,
                CgiErrorTypeLiveFeature = cgiErrorType,
                ProcessLiveFeature = processLiveFeature,
                SuccessLiveFeature = successLiveFeature,
                Features = features,
            };
        /// <summary>
        /// Same pattern, and it is the only place OpenAppName is written after construction.
        /// </summary>
        public CameraBasicAttribute WithAICamera(
            FailureReason failureReason,
            CgiErrorType cgiErrorType,
            bool processAICamera,
            bool successAICamera,
            string openAppName) =>
            new CameraBasicAttribute(this)
            {
                FailureReasonAICamera = failureReason,
                CgiErrorTypeAICamera = cgiErrorType,
                ProcessAICamera = processAICamera,
                SuccessAICamera = successAICamera,
                OpenAppName = openAppName,
            };
        /// <summary>
        /// Same pattern for the fisheye group; every other group is copied unchanged.
        /// </summary>
        public CameraBasicAttribute WithFisheyeLocation(
            FailureReason failureReason,
            CgiErrorType cgiErrorType,
            bool processFisheyeLocation,
            bool successFisheyeLocation,
            int fisheyeLocation) =>
            new CameraBasicAttribute(this)
            {
                FailureReasonFisheyeLocation = failureReason,
                CgiErrorTypeFisheyeLocation = cgiErrorType,
                ProcessFisheyeLocation = processFisheyeLocation,
                SuccessFisheyeLocation = successFisheyeLocation,
                FisheyeLocation = fisheyeLocation,
            };
    }
}
