/*
 * Holds the settings for an AI camera event report on top of the general AI event search filter.
 * It adds a sender name, camera lists keyed by federation root, a row bound, and two groups of
 * session state for paged and federated searches. It has no logic of its own.
 */
using ObmeLia.Persistence.Models;
using System;
using System.Collections.Generic;

namespace AICameraCommon.Filters
{
    public class AICameraReportFilter : AIEventsGeneralSearchFilter
    {
        public string PluginSender { get; set; }
        public SerializableDictionary<Guid, List<Guid>> CameraGuidsByFederateRoot { get; set; }
        public int ToRowId { get; set; }

        #region Search session (paged search of one camera plan, hour bucket by hour bucket)
        public Guid SearchSessionId { get; set; }
        public bool SearchSessionAbort { get; set; }
        public string SearchSessionHourBucket { get; set; }
        public List<Guid> SearchSessionCameraPlan { get; set; }
        public Guid SearchSessionCameraGuid { get; set; }
        #endregion

        #region Report federation session
        public Guid ReportFederationSessionId { get; set; }
        public Guid ReportFederationRoot { get; set; }
        public string ReportFederationHourBucket { get; set; }
        public List<Guid> ReportFederationCameraPlan { get; set; }
        public Guid ReportFederationCameraGuid { get; set; }
        public string ReportFederationFilterFingerprint { get; set; }
        public bool ReportFederationAbort { get; set; }
        #endregion

        /// <summary>
        /// Only chains to the base constructor, so the lists and the dictionary stay null and the
        /// Guids stay Guid.Empty until a caller sets them.
        /// </summary>
        public AICameraReportFilter() : base() { }
    }
}
