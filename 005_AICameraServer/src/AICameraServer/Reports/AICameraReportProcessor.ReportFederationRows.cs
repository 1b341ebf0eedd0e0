/*
 * Reads federated report events from the database manager in repeated batch calls, passing each
 * raw result to a callback and lazily yielding its non-empty row lists. A background task polls a
 * cancellation callback every 50 ms and cancels the token given to the blocking read. The batch
 * status is then copied onto a DataTable's ExtendedProperties, and a placeholder row is added when
 * there are no rows. Legacy events are kept only if they pass event-type, hitmap-region and
 * result-processor checks. Each kept row then gets snapshot bytes according to a fixed precedence.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Drawing.Drawing2D;
using Genetec.Sdk;
using Genetec.Sdk.Entities;
using ObmeLia;
using ObmeLia.Persistence;
using ObmeLia.Persistence.Contracts;
using ObmeLia.Persistence.Models;
using AICameraCommon.Filters;
using AICameraCommon.Utils;
using AICameraServer.Reports.ResultProcessor;
using PriviTec.Models;

namespace AICameraServer.Reports
{
    public partial class AICameraReportProcessor
    {
        /// <summary>
        /// Being an iterator, nothing here runs until the caller enumerates it. Between batches it
        /// writes the next camera back into filter.ReportFederationCameraGuid, so the caller's
        /// filter object changes as reading proceeds.
        /// </summary>
        private IEnumerable<List<AICameraEvent>> ReadReportFederationEvents(AICameraReportFilter filter,
            DateTime lowerBound, DateTime upperBound,
            Func<bool> isQueryCancelled, Action<ReportFederationReadResult> onReadResult)
        {
            // On an identity mismatch, the callback receives one synthetic result marked rejected
            // and complete for both camera and session, and the sequence ends with no rows
            // yielded.
            if (!ReportFederationFilterIdentity.Matches(filter))
            {
                onReadResult(new ReportFederationReadResult
                {
                    SessionId = filter.ReportFederationSessionId,
                    FederateRoot = filter.ReportFederationRoot,
                    HourBucket = filter.ReportFederationHourBucket,
                    IsRejected = true,
                    IsCameraComplete = true,
                    IsSessionComplete = true,
                    CompletionReason = "InvalidFilter",
                    ErrorMessage = "The Report federation filter changed during continuation."
                });
                yield break;
            }

            using (var cancellation = new CancellationTokenSource())
            {
                // The monitor lets an external cancellation interrupt a read that is already
                // blocking. It exits as soon as the token is cancelled, whether it cancelled the
                // token itself or the finally block did.
                var cancellationMonitor = Task.Run(() =>
                {
                    while (!cancellation.IsCancellationRequested)
                    {
                        if (isQueryCancelled())
                        {
                            cancellation.Cancel();
                            return;
                        }

                        Thread.Sleep(50);
                    }
                });
                try
                {
                    while (true)
                    {
                        // The same check at the top of each pass aborts the session before another
                        // batch is requested once the query has been cancelled.
                        if (isQueryCancelled())
                        {
                            m_dbManager.AbortReportFederationSession(filter.ReportFederationSessionId);
                            break;
                        }

                        // CameraPlan is copied into a new list, with null becoming empty, so the
                        // request does not hold the filter's own list.
                        var request = new ReportFederationReadRequest
                        {
                            SessionId = filter.ReportFederationSessionId,
                            FederateRoot = filter.ReportFederationRoot,
                            HourBucket = filter.ReportFederationHourBucket,
                            StartDateTime = lowerBound,
                            EndDateTime = upperBound,
                            CameraGuid = filter.ReportFederationCameraGuid,
                            CameraPlan = new List<Guid>(filter.ReportFederationCameraPlan ?? new List<Guid>()),
                            FilterFingerprint = filter.ReportFederationFilterFingerprint,
                            Filter = filter,
                            MaximumResultCount = 1
                        };

                        ReportFederationReadResult readResult;
                        try
                        {
                            readResult = m_dbManager.ReadReportFederationBatch(request, cancellation.Token, Guid.Empty);
                        }
                        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
                        {
                            // Only cancellations raised through this token are handled here, by
                            // aborting the session. Any other OperationCanceledException
                            // propagates to the enumerating caller.
                            m_dbManager.AbortReportFederationSession(filter.ReportFederationSessionId);
                            break;
                        }

                        // The callback sees every result, failures included, before the loop
                        // decides whether to stop, so the caller always receives the final status.
                        onReadResult(readResult);

                        if (readResult.IsRejected || readResult.IsConnectionFailure)
                        {
                            break;
                        }

                        if (readResult.IsReadFailure)
                        {
                            break;
                        }

                        // A batch with null or empty Rows is skipped but does not end the loop, so
                        // reading continues while HasMoreRows is true and a next camera is given.
                        if (readResult.Rows != null && readResult.Rows.Count > 0)
                        {
                            yield return readResult.Rows;
                        }

                        if (!readResult.HasMoreRows)
                        {
                            break;
                        }

                        if (readResult.CurrentCameraGuid == Guid.Empty)
                        {
                            break;
                        }

                        // The next request resumes from the camera the server reported, using the
                        // filter field that was just updated.
                        filter.ReportFederationCameraGuid = readResult.CurrentCameraGuid;
                    }
                }
                finally
                {
                    // This runs on normal completion, on break, on exception, and when the
                    // consumer disposes the enumerator early. The cancel stops the monitor, and
                    // Wait joins it before the token source is disposed.
                    cancellation.Cancel();
                    cancellationMonitor.Wait();
                }
            }
        }

        private static void ApplyReportFederationMetadata(DataTable dataTable, ReportFederationReadResult result,
            ErrorType queryErrorType)
        {
            if (dataTable == null || result == null)
            {
                return;
            }

            var hasRows = dataTable.Rows.Count > 0;
            // A camera failure also sets the overall failure flag. For example, the InvalidFilter
            // result above gives hasFailure true, and its ErrorMessage becomes the failure
            // message.
            var hasFailure = result.IsRejected || result.IsConnectionFailure || result.IsReadFailure ||
                             result.IsCameraFailure;

            // IsResultFound is recorded before the placeholder is added, so consumers should read
            // this flag rather than the row count to tell whether there are real results.
            dataTable.ExtendedProperties["IsResultFound"] = hasRows;
            dataTable.ExtendedProperties["ReportFederationSessionId"] = result.SessionId;
            dataTable.ExtendedProperties["ReportFederationRoot"] = result.FederateRoot;
            dataTable.ExtendedProperties["ReportFederationHourBucket"] = result.HourBucket;
            dataTable.ExtendedProperties["ReportFederationHasMoreRows"] = result.HasMoreRows;
            dataTable.ExtendedProperties["ReportFederationCameraComplete"] = result.IsCameraComplete;
            dataTable.ExtendedProperties["ReportFederationSessionComplete"] = result.IsSessionComplete;
            dataTable.ExtendedProperties["ReportFederationCursorSegment"] = result.CursorSegmentNumber;
            dataTable.ExtendedProperties["ReportFederationCursorRowId"] = result.CursorRowId;
            dataTable.ExtendedProperties["ReportFederationCurrentCamera"] = result.CurrentCameraGuid;
            dataTable.ExtendedProperties["ReportFederationCurrentCameraIndex"] = result.CurrentCameraIndex;
            dataTable.ExtendedProperties["ReportFederationCurrentTypeTableIndex"] = result.CurrentTypeTableIndex;
            dataTable.ExtendedProperties["ReportFederationCurrentTableIndex"] = result.CurrentTableIndex;
            dataTable.ExtendedProperties["ReportFederationCompletionReason"] = result.CompletionReason ?? string.Empty;
            dataTable.ExtendedProperties["ReportFederationCameraFailure"] = result.IsCameraFailure;
            dataTable.ExtendedProperties["ReportFederationFailure"] = hasFailure;
            if (hasFailure)
            {
                dataTable.ExtendedProperties["ReportFederationFailureRoot"] = result.FederateRoot;
                // The message falls back from ErrorMessage to CompletionReason and then to an
                // empty string, so the property is never set to null when a failure occurred.
                dataTable.ExtendedProperties["ReportFederationFailureMessage"] = result.ErrorMessage ??
                    result.CompletionReason ?? string.Empty;
            }

            if (!hasRows)
            {
                AddReportFederationPlaceholder(dataTable);
            }
        }

        /// <summary>
        /// The placeholder fills the named columns with zero, null, empty GUID, minimum-date and
        /// empty-string values, so the table must already define those columns.
        /// </summary>
        private static void AddReportFederationPlaceholder(DataTable dataTable)
        {
            var row = dataTable.NewRow();
            row["Id"] = 0;
            row["Snapshot"] = null;
            row["CameraName"] = Guid.Empty;
            row["EventTime"] = DateTime.MinValue;
            row["CustomTag"] = string.Empty;
            row["AdditionalInfo"] = string.Empty;
            dataTable.Rows.Add(row);
        }

        private static List<LegacyReportRow> BuildLegacyReportRows(Guid queryId,
            IEnumerable<AICameraEvent> legacyEvents, AICameraReportFilter filter,
            List<ISearchResultProcessor> processors)
        {
            var legacyRows = new List<LegacyReportRow>();
            // An empty expected-type list rejects every event, because the check below skips the
            // event when Length is 0.
            var expectedEventTypes = GetExpectedLegacyEventTypes(filter);

            foreach (var legacyEvent in legacyEvents)
            {
                if (expectedEventTypes.Length == 0 || !expectedEventTypes.Contains(legacyEvent.EventType, StringComparer.OrdinalIgnoreCase))
                {
                    continue;
                }

                // The region check applies only outside the FF group, for events that carry a
                // hitmap, and only when both topic lists have entries. The two lists are paired by
                // index.
                if (!filter.IsCheckedFFGroup && !string.IsNullOrEmpty(legacyEvent.Hitmap)
                    && filter.lstCamGuidForHitmap.Count > 0 && filter.lstHitmap.Count > 0)
                {
                    var isOutsideTopicRegion = false;
                    var eventHitMap = new ObjHitmap();
                    eventHitMap.SetBase64(legacyEvent.Hitmap);

                    for (var i = 0; i < filter.lstCamGuidForHitmap.Count; i++)
                    {
                        if (!legacyEvent.CameraName.ToString().Equals(filter.lstCamGuidForHitmap[i])) continue;

                        var topicHitMap = new ObjHitmap();
                        topicHitMap.SetBase64(filter.lstHitmap[i]);

                        // Each topic entry for this camera must be hit. One miss among several
                        // entries for the same camera excludes the event.
                        if (!eventHitMap.IsHit(topicHitMap))
                        {
                            isOutsideTopicRegion = true;
                        }
                    }

                    if (isOutsideTopicRegion)
                    {
                        continue;
                    }
                }

                var sbcustomTag = new StringBuilder();
                var additionalInfo = "";

                // The same first processor whose CanHandle accepts the filter is chosen for every
                // event. It writes the custom tag into the builder, and if no processor matches or
                // processing returns false, the event is dropped.
                var processor = processors.FirstOrDefault(p => p.CanHandle(filter));
                if (processor == null || !processor.ProcessSearchResult(queryId, legacyEvent, filter, sbcustomTag))
                {
                    continue;
                }

                var isSoundClassification = false;
                // Under WisePack, a sound-classification event's own CustomTag becomes
                // AdditionalInfo. The row is flagged so that BuildLegacySnapshotBytes substitutes
                // the sound image.
                if (filter.IsCheckedWisePack && "SoundClassification".Equals(legacyEvent.EventType, StringComparison.InvariantCultureIgnoreCase))
                {
                    additionalInfo = legacyEvent.CustomTag;
                    isSoundClassification = true;
                }

                legacyRows.Add(new LegacyReportRow
                {
                    Model = legacyEvent,
                    CustomTag = sbcustomTag.ToString(),
                    AdditionalInfo = additionalInfo,
                    IsSoundClassification = isSoundClassification
                });
            }

            return legacyRows;
        }

        private byte[] BuildLegacySnapshotBytes(LegacyReportRow legacyRow, AICameraReportFilter filter)
        {
            // Precedence runs as follows: a sound-classification row first, then the barcode
            // filter, then a missing playback privilege, and only then the event's own snapshot,
            // falling back to the default image when SnapshotData is null.
            if (legacyRow.IsSoundClassification)
            {
                return m_soundClassificationImage;
            }

            if (filter.IsCheckedBarcode)
            {
                return m_barcodeImage;
            }

            if (!filter.HasPrivilegePlaybackVideo)
            {
                return m_defaultImageNoPrivilege;
            }

            return legacyRow.Model.SnapshotData ?? m_defaultImage;
        }
    }
}
