using ObmeLia.Persistence.Models;
using System;
using System.Collections.Generic;

namespace AICameraServer.Reports
{
    /// <summary>
    /// One report row read from the previous DB root (legacy read-through of a moved database).
    /// </summary>
    internal class LegacyReportRow
    {
        public AICameraEvent Model { get; set; }
        public string CustomTag { get; set; }
        public string AdditionalInfo { get; set; }
        public bool IsSoundClassification { get; set; }
    }

    /// <summary>
    /// The events a report already sent from the previous DB root, so that the same events read again
    /// from the current root (once migrated there) are not sent twice.
    /// </summary>
    internal class ReportLegacyEventDeduplication
    {
        private readonly HashSet<(Guid, string, long, DateTime)> m_sentEvents = new HashSet<(Guid, string, long, DateTime)>();

        public void RecordIfSent(AICameraEvent aiCameraEvent, bool isSent)
        {
            if (isSent)
            {
                m_sentEvents.Add(GetKey(aiCameraEvent));
            }
        }

        public bool WasSent(AICameraEvent aiCameraEvent)
        {
            return m_sentEvents.Count > 0 && m_sentEvents.Contains(GetKey(aiCameraEvent));
        }

        private static (Guid, string, long, DateTime) GetKey(AICameraEvent aiCameraEvent)
        {
            return (aiCameraEvent.CameraName, aiCameraEvent.EventType, aiCameraEvent.ObjectId, aiCameraEvent.EventDateTime);
        }
    }
}
