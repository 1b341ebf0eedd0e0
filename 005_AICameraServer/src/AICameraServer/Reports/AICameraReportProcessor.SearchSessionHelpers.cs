/*
 * Holds the report processor's shared dependencies and its cached fallback thumbnails, plus two
 * helpers for person search sessions. One helper builds a filter fingerprint that ignores the
 * per-request routing fields, so pages of one search compare equal. The other maps a stored
 * person/face vector event model onto the AICameraEvent used by reports.
 */
using System;
using AICameraCommon.Filters;
using Genetec.Sdk;
using Genetec.Sdk.Entities.Utilities;
using Genetec.Sdk.Queries;
using ObmeLia.Persistence.Models;
using PriviTec.Network;
using AICameraServer.LiveEventMonitor;
using static AICameraServer.Modules.QueryManager;
using ObmeLia.Persistence.Contracts;
using Newtonsoft.Json.Linq;

namespace AICameraServer.Reports
{
    public partial class AICameraReportProcessor
    {
        private readonly IEngine m_engine;
        private readonly IDbManager m_dbManager;
        private readonly ILicensePlateDbManager m_licensePlateDbManager;
        private readonly CameraCgiService m_cameraCgiService;
        private readonly ILiveEventMonitorModule m_liveEventMonitorModule;
        private PriviTec.Localization.Language languageInstance;
        /// <summary>
        /// Fallback thumbnail bytes that BuildReportSnapshotBytes returns for a missing snapshot,
        /// no playback privilege, barcode filters and sound classification.
        /// </summary>
        private byte[] m_defaultImage;
        private byte[] m_defaultImageNoPrivilege;
        private byte[] m_barcodeImage;
        private byte[] m_soundClassificationImage;
        /// <summary>
        /// The logger is static, so all processor instances share it.
        /// </summary>
        private static readonly NLog.Logger m_logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>The plug-in's storage admission, which the read-through's move of the previous root's hour databases enters.</summary>
        internal Modules.StorageOperationAdmission StorageOperationAdmission { get; set; }

        /// <summary>Stable signature of person search filters (excludes mutable routing fields).</summary>
        private static string BuildSearchSessionFilterFingerprint(AICameraReportFilter filter)
        {
            // A null filter gets an empty fingerprint.
            if (filter == null)
                return string.Empty;

            // The routing fields are saved, cleared, serialized and then restored. Because the
            // filter itself is changed in the meantime, it must not be used concurrently. Two
            // filters that differ only in ToRowId or session ids give the same string.
            var toRowId = filter.ToRowId;
            var abort = filter.SearchSessionAbort;
            var pluginSender = filter.PluginSender;
            var guidsByRoot = filter.CameraGuidsByFederateRoot;
            var sid = filter.SearchSessionId;
            var bucket = filter.SearchSessionHourBucket;
            var plan = filter.SearchSessionCameraPlan;
            var cam = filter.SearchSessionCameraGuid;
            var fedSid = filter.ReportFederationSessionId;
            var fedRoot = filter.ReportFederationRoot;
            var fedBucket = filter.ReportFederationHourBucket;
            var fedPlan = filter.ReportFederationCameraPlan;
            var fedCam = filter.ReportFederationCameraGuid;
            var fedFp = filter.ReportFederationFilterFingerprint;
            var fedAbort = filter.ReportFederationAbort;
            try
            {
                filter.ToRowId = 0;
                filter.SearchSessionAbort = false;
                filter.PluginSender = null;
                filter.CameraGuidsByFederateRoot = null;
                filter.SearchSessionId = Guid.Empty;
                filter.SearchSessionHourBucket = null;
                filter.SearchSessionCameraPlan = null;
                filter.SearchSessionCameraGuid = Guid.Empty;
                filter.ReportFederationSessionId = Guid.Empty;
                filter.ReportFederationRoot = Guid.Empty;
                filter.ReportFederationHourBucket = null;
                filter.ReportFederationCameraPlan = null;
                filter.ReportFederationCameraGuid = Guid.Empty;
                filter.ReportFederationFilterFingerprint = null;
                filter.ReportFederationAbort = false;
                // Serializing inside the try means the finally block restores the fields even if
                // serialization throws.
                return SerializationHelper.SerializeToString(filter);
            }
            finally
            {
                filter.ToRowId = toRowId;
                filter.SearchSessionAbort = abort;
                filter.PluginSender = pluginSender;
                filter.CameraGuidsByFederateRoot = guidsByRoot;
                filter.SearchSessionId = sid;
                filter.SearchSessionHourBucket = bucket;
                filter.SearchSessionCameraPlan = plan;
                filter.SearchSessionCameraGuid = cam;
                filter.ReportFederationSessionId = fedSid;
                filter.ReportFederationRoot = fedRoot;
                filter.ReportFederationHourBucket = fedBucket;
                filter.ReportFederationCameraPlan = fedPlan;
                filter.ReportFederationCameraGuid = fedCam;
                filter.ReportFederationFilterFingerprint = fedFp;
                filter.ReportFederationAbort = fedAbort;
            }
        }

        private static AICameraEvent ToSearchEvent(PersonFaceVectorEventImgModel model)
        {
            // A null model maps to a null event.
            if (model == null)
                return null;

            // An unparsable or null Guid string silently becomes Guid.Empty, with no error raised.
            Guid.TryParse(model.Guid, out var eventGuid);
            Guid.TryParse(model.CameraName, out var cameraGuid);
            Guid.TryParse(model.ChildGuid, out var childGuid);

            return new AICameraEvent
            {
                Guid = eventGuid,
                Id = model.Id,
                ObjectId = model.ObjectId,
                CameraName = cameraGuid,
                EventDateTime = model.EventDateTime,
                EventTime = model.EventTime,
                EventType = model.EventType,
                CustomTag = model.CustomTag,
                Snapshot = model.Snapshot,
                Hitmap = model.Hitmap,
                ChildGuid = childGuid,
                HasReID = model.HasReID,
                ChildFrontalScore = model.ChildFrontalScore,
                VectorVersion = model.VectorVersion,
                IsBestshot = model.IsBestshot
            };
        }
    }
}
