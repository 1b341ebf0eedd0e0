/*
 * Builds a fingerprint of a report filter by serializing it with its row position, sender, camera
 * plans, session, hour-bucket, abort and stored-fingerprint fields blanked, and checks a filter
 * against the fingerprint it carries. BuildImmutableFingerprint temporarily changes the filter it
 * is given and puts back each cleared field in a finally block. Another thread must not read or
 * change that filter during the call.
 */
using AICameraCommon.Filters;
using Genetec.Sdk.Entities.Utilities;
using System;

namespace AICameraServer.Reports
{
    public static class ReportFederationFilterIdentity
    {
        /// <summary>
        /// Returns false for null, and false whenever the stored fingerprint differs from one
        /// rebuilt now, including when none was stored; the comparison is ordinal, so any single
        /// character difference fails.
        /// </summary>
        public static bool Matches(AICameraReportFilter filter)
        {
            return filter != null
                && string.Equals(
                    filter.ReportFederationFilterFingerprint,
                    BuildImmutableFingerprint(filter),
                    StringComparison.Ordinal);
        }

        public static string BuildImmutableFingerprint(AICameraReportFilter filter)
        {
            if (filter == null)
            {
                // A null filter gives an empty fingerprint instead of an exception.
                return string.Empty;
            }

            // Snapshot every field that is cleared below, so the finally block can return the
            // caller's filter to exactly its prior state.
            int originalRowId = filter.ToRowId;
            bool originalAbort = filter.SearchSessionAbort;
            string originalPluginSender = filter.PluginSender;
            var originalCameraGuidsByFederateRoot = filter.CameraGuidsByFederateRoot;
            Guid originalSearchSessionId = filter.SearchSessionId;
            string originalSearchSessionHourBucket = filter.SearchSessionHourBucket;
            var originalSearchSessionCameraPlan = filter.SearchSessionCameraPlan;
            Guid originalSearchSessionCameraGuid = filter.SearchSessionCameraGuid;
            Guid originalSessionId = filter.ReportFederationSessionId;
            Guid originalFederateRoot = filter.ReportFederationRoot;
            string originalHourBucket = filter.ReportFederationHourBucket;
            var originalCameraPlan = filter.ReportFederationCameraPlan;
            Guid originalCameraGuid = filter.ReportFederationCameraGuid;
            string originalFingerprint = filter.ReportFederationFilterFingerprint;
            bool originalProtocolAbort = filter.ReportFederationAbort;

            try
            {
                // Clearing these per-request values makes the serialized text depend only on the
                // remaining fields, so the same search gives the same fingerprint whatever row,
                // session, hour bucket or camera it is on; clearing the stored fingerprint also
                // keeps it from feeding into its own value.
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
                // The fingerprint is the serializer's full string output, not a hash, so its
                // length grows with the filter's remaining content.
                return SerializationHelper.SerializeToString(filter);
            }
            finally
            {
                // Restoration runs even if serialization throws, so a failed call never leaves the
                // filter with these fields blanked.
                filter.ToRowId = originalRowId;
                filter.SearchSessionAbort = originalAbort;
                filter.PluginSender = originalPluginSender;
                filter.CameraGuidsByFederateRoot = originalCameraGuidsByFederateRoot;
                filter.SearchSessionId = originalSearchSessionId;
                filter.SearchSessionHourBucket = originalSearchSessionHourBucket;
                filter.SearchSessionCameraPlan = originalSearchSessionCameraPlan;
                filter.SearchSessionCameraGuid = originalSearchSessionCameraGuid;
                filter.ReportFederationSessionId = originalSessionId;
                filter.ReportFederationRoot = originalFederateRoot;
                filter.ReportFederationHourBucket = originalHourBucket;
                filter.ReportFederationCameraPlan = originalCameraPlan;
                filter.ReportFederationCameraGuid = originalCameraGuid;
                filter.ReportFederationFilterFingerprint = originalFingerprint;
                filter.ReportFederationAbort = originalProtocolAbort;
            }
        }
    }
}
