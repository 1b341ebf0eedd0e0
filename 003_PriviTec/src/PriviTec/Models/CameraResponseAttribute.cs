/*
 * Holds what was learned about a camera after it first connected, in five probe groups (RTSP port,
 * live feature, AI camera, fisheye location, REID support). Each group has a failure reason, an
 * HTTP status code, a process flag, a success flag and the value read. All setters are private, so
 * state changes only through the With methods. Each With method copies the current instance
 * through the copy constructor, overwrites one group in an object initializer, and returns the new
 * instance, leaving the original as it was. Callers build up a full result by chaining these
 * calls.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace PriviTec.Models
{
    /// <summary>
    /// Basic attributes of the camera that first connected
    /// </summary>
    public class CameraBasicAttribute
    {
        #region Public Properties

        /// <summary>
        /// Every probe group below uses the same four properties: reason, status code, process flag
        /// and success flag. The constructor sets all four together, and after that only the
        /// matching With method changes them.
        /// </summary>
        public FailureReason FailureReasonRtspPort { get; private set; }

        public HttpStatusCode CgiErrorTypeRtspPort { get; private set; }

        public bool ProcessRtspPort { get; private set; }

        public bool SuccessRtspPort { get; private set; }



        public FailureReason FailureReasonLiveFeature { get; private set; }

        public HttpStatusCode CgiErrorTypeLiveFeature { get; private set; }

        public bool ProcessLiveFeature { get; private set; }

        public bool SuccessLiveFeature { get; private set; }



        public FailureReason FailureReasonAICamera { get; private set; }

        public HttpStatusCode CgiErrorTypeAICamera { get; private set; }

        public bool ProcessAICamera { get; private set; }

        public bool SuccessAICamera { get; private set; }



        public FailureReason FailureReasonFisheyeLocation { get; private set; }

        public HttpStatusCode CgiErrorTypeFisheyeLocation { get; private set; }

        public bool ProcessFisheyeLocation { get; private set; }

        public bool SuccessFisheyeLocation { get; private set; }



        public FailureReason FailureReasonREIDSupport { get; private set; }

        public HttpStatusCode CgiErrorTypeREIDSupport { get; private set; }

        public bool ProcessREIDSupport { get; private set; }

        public bool SuccessREIDSupport { get; private set; }





        /// <summary>
        /// Values gathered by the probes; each is replaced together with its status group by the
        /// matching With method.
        /// </summary>
        public int RtspPort { get; private set; }

        /// <summary>
        /// The copy constructor hands this reference on unchanged, so copies share one collection
        /// instance.
        /// </summary>
        public CameraSupportFeatureCollection Features { get; private set; }

        public string OpenAppName { get; private set; }

        public int FisheyeLocation { get; private set; }

        public bool REIDSupport { get; private set; }

        /// <summary>
        /// Set to int.MinValue when the main constructor is called without this argument.
        /// </summary>
        public int RotateInPlace { get; private set; }

        /// <summary>
        /// These four are not constructor parameters; they keep their default values until a With
        /// method sets them or the copy constructor copies them.
        /// </summary>
        public CameraTypeGetResult CameraTypeResult { get; private set; }
        public List<AppImageTransferEntry> AppImageTransferEntries { get; private set; }
        public List<AppSoundClassificationEntry> AppSoundClassificationEntries { get; private set; }
        public List<string> InstalledOpenAppIds { get; private set; }

        #endregion

        #region Constructors

        /// <summary>
        /// Throws NullReferenceException if other is null, because its properties are read before
        /// the body runs. The 26 constructor values are passed through explicitly, so RotateInPlace
        /// keeps the source value rather than falling back to int.MinValue.
        /// </summary>
        public CameraBasicAttribute(CameraBasicAttribute other)
            : this(
                  other.FailureReasonRtspPort,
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
                  other.FailureReasonREIDSupport,
                  other.CgiErrorTypeREIDSupport,
                  other.ProcessREIDSupport,
                  other.SuccessREIDSupport,
                  other.RtspPort,
                  other.Features,
                  other.OpenAppName,
                  other.FisheyeLocation,
                  other.REIDSupport,
                  other.RotateInPlace)
        {
            // Assigned as is, without the per-element copy that the lists below get.
            CameraTypeResult = other.CameraTypeResult;
            // Each entry is rebuilt with its own copy constructor, so changing an entry in the
            // copy leaves the source untouched; a null list stays null rather than becoming empty.
            AppImageTransferEntries = other.AppImageTransferEntries != null ? other.AppImageTransferEntries.Select(e => new AppImageTransferEntry(e)).ToList() : null;
            AppSoundClassificationEntries = other.AppSoundClassificationEntries != null ? other.AppSoundClassificationEntries.Select(e => new AppSoundClassificationEntry(e)).ToList() : null;
            // A shallow list copy is enough here because strings are immutable; adding or removing
            // ids in one instance does not affect the other.
            InstalledOpenAppIds = other.InstalledOpenAppIds != null ? new List<string>(other.InstalledOpenAppIds) : null;
        }

        /// <summary>
        /// Main constructor taking every probe group and value; the four extra properties of the
        /// type are left at their defaults.
        /// </summary>
        public CameraBasicAttribute(
            FailureReason failureReasonRtspPort,
            HttpStatusCode cgiErrorTypeRtspPort,
            bool processRtspPort,
            bool successRtspPort,
            FailureReason failureReasonLiveFeature,
            HttpStatusCode cgiErrorTypeLiveFeature,
            bool processLiveFeature,
            bool successLiveFeature,
            FailureReason failureReasonAICamera,
            HttpStatusCode cgiErrorTypeAICamera,
            bool processAICamera,
            bool successAICamera,
            FailureReason failureReasonFisheyeLocation,
            HttpStatusCode cgiErrorTypeFisheyeLocation,
            bool processFisheyeLocation,
            bool successFisheyeLocation,
            FailureReason failureReasonREIDSupport,
            HttpStatusCode cgiErrorTypeREIDSupport,
            bool processREIDSupport,
            bool successREIDSupport,
            int rtspPort,
            CameraSupportFeatureCollection features,
            string openAppName,
            int fisheyeLocation,
            bool reIDSupport,
            int rotateInPlace = int.MinValue)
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

            FailureReasonREIDSupport = failureReasonREIDSupport;
            CgiErrorTypeREIDSupport = cgiErrorTypeREIDSupport;
            ProcessREIDSupport = processREIDSupport;
            SuccessREIDSupport = successREIDSupport;

            RtspPort = rtspPort;
            Features = features;
            OpenAppName = openAppName;
            FisheyeLocation = fisheyeLocation;
            REIDSupport = reIDSupport;

            RotateInPlace = rotateInPlace;
        }

        #endregion

        /// <summary>
        /// Example: b = a.WithRtspPort(r, s, true, true, 554) gives b.RtspPort 554 and the new RTSP
        /// status, while a keeps its old values. Both hold the same other groups, with the lists in
        /// b copied.
        /// </summary>
        public CameraBasicAttribute WithRtspPort(FailureReason failureReason, HttpStatusCode cgiErrorType, bool processRtspPort, bool successRtspPort, int rtspPort)
        {
            // The initializer runs after the copy constructor, so its assignments overwrite the
            // values just copied from this.
            return new CameraBasicAttribute(this)
            {
                FailureReasonRtspPort = failureReason,
                CgiErrorTypeRtspPort = cgiErrorType,
                ProcessRtspPort = processRtspPort,
                SuccessRtspPort = successRtspPort,
                RtspPort = rtspPort
            };
        }

        /// <summary>
        /// The features collection passed in is stored by reference, not copied.
        /// </summary>
        public CameraBasicAttribute WithLiveFeature(FailureReason failureReason, HttpStatusCode cgiErrorType, bool processLiveFeature, bool successLiveFeature, CameraSupportFeatureCollection features)
        {
            return new CameraBasicAttribute(this)
            {
                FailureReasonLiveFeature = failureReason,
                CgiErrorTypeLiveFeature = cgiErrorType,
                ProcessLiveFeature = processLiveFeature,
                SuccessLiveFeature = successLiveFeature,
                Features = features
            };
        }

        /// <summary>
        /// Replaces the AI camera status group and OpenAppName and copies everything else.
        /// </summary>
        public CameraBasicAttribute WithAICamera(FailureReason failureReason, HttpStatusCode cgiErrorType, bool processAICamera, bool successAICamera, string openAppName)
        {
            return new CameraBasicAttribute(this)
            {
                FailureReasonAICamera = failureReason,
                CgiErrorTypeAICamera = cgiErrorType,
                ProcessAICamera = processAICamera,
                SuccessAICamera = successAICamera,
                OpenAppName = openAppName
            };
        }

        /// <summary>
        /// Replaces the fisheye status group and FisheyeLocation; the integer is stored with no
        /// range check.
        /// </summary>
        public CameraBasicAttribute WithFisheyeLocation(FailureReason failureReason, HttpStatusCode cgiErrorType, bool processFisheyeLocation, bool successFisheyeLocation, int fisheyeLocation)
        {
            return new CameraBasicAttribute(this)
            {
                FailureReasonFisheyeLocation = failureReason,
                CgiErrorTypeFisheyeLocation = cgiErrorType,
                ProcessFisheyeLocation = processFisheyeLocation,
                SuccessFisheyeLocation = successFisheyeLocation,
                FisheyeLocation = fisheyeLocation
            };
        }

        /// <summary>
        /// The parameter reIDSupport is the read value; successREIDSupport is the status flag of
        /// the probe, and the two are stored separately.
        /// </summary>
        public CameraBasicAttribute WithREIDSupport(FailureReason failureReason, HttpStatusCode cgiErrorType, bool processREIDSupport, bool successREIDSupport, bool reIDSupport)
        {
            return new CameraBasicAttribute(this)
            {
                FailureReasonREIDSupport = failureReason,
                CgiErrorTypeREIDSupport = cgiErrorType,
                ProcessREIDSupport = processREIDSupport,
                SuccessREIDSupport = successREIDSupport,
                REIDSupport = reIDSupport
            };
        }

        /// <summary>
        /// Only RotateInPlace changes; every probe group is carried over from this instance.
        /// </summary>
        public CameraBasicAttribute WithRotateInPlace(int rotateInPlace)
        {
            return new CameraBasicAttribute(this)
            {
                RotateInPlace = rotateInPlace
            };
        }

        /// <summary>
        /// Stores the result as given; later copies pass the same value on unchanged.
        /// </summary>
        public CameraBasicAttribute WithCameraTypeResult(CameraTypeGetResult cameraTypeResult)
        {
            return new CameraBasicAttribute(this)
            {
                CameraTypeResult = cameraTypeResult
            };
        }

        /// <summary>
        /// The list passed in is stored directly, so later changes the caller makes to it show up
        /// in the returned instance. Any later With call on that instance copies its entries.
        /// </summary>
        public CameraBasicAttribute WithAppImageTransferEntries(List<AppImageTransferEntry> entries)
        {
            return new CameraBasicAttribute(this)
            {
                AppImageTransferEntries = entries
            };
        }

        /// <summary>
        /// Like WithAppImageTransferEntries: the list is stored as given and copied only by the
        /// next With call.
        /// </summary>
        public CameraBasicAttribute WithAppSoundClassificationEntries(List<AppSoundClassificationEntry> entries)
        {
            return new CameraBasicAttribute(this)
            {
                AppSoundClassificationEntries = entries
            };
        }

        /// <summary>
        /// Stores the caller's list itself; passing null clears the ids, and the copy constructor
        /// keeps that null.
        /// </summary>
        public CameraBasicAttribute WithInstalledOpenAppIds(List<string> installedOpenAppIds)
        {
            return new CameraBasicAttribute(this)
            {
                InstalledOpenAppIds = installedOpenAppIds
            };
        }
    }
}
