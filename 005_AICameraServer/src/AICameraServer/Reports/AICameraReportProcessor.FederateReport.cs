/*
 * Implements both ends of paged report federation. The child answers each query with one page: the
 * first batch that ReadReportFederationEvents yields for the session, with page metadata attached
 * through ReportFederationPageProtocol. The parent walks each federation root hour by hour,
 * opening a new session per hour. Within an hour it re-queries, passing back the camera the child
 * reported, until the page says no more rows, a failure occurs, or the result limit is hit. The
 * session's cursor lives on the child's database manager between queries, so an abandoned session
 * is ended with an abort query.
 */
using AICameraCommon;
using AICameraCommon.Filters;
using Genetec.Sdk;
using Genetec.Sdk.Entities.Utilities;
using Genetec.Sdk.Queries;
using ObmeLia.Persistence.Models;
using ObmeLia.Persistence.Modules;
using PriviTec.Log;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using static AICameraServer.Modules.QueryManager;

namespace AICameraServer.Reports
{
    // Report federation: the parent site reads the event report of a federated site hour bucket by hour bucket,
    // one page per child query (ReportFederationPageProtocol), until the child reports no more rows.
    public partial class AICameraReportProcessor
    {
        #region Child side

        public async Task ProcessAICameraFederateReportCustomQuery(CustomQuery query, Func<bool> isQueryCancelled,
            SendQueryResultBatch sendQueryResultBatch, Guid pluginGuid, Guid queryId)
        {
            m_logger.WriteDebug($"id: {queryId} Start");
            if (isQueryCancelled() || query.FilterData == null)
            {
                return;
            }

            var filter = SerializationHelper.DeserializeFromString<AICameraReportFilter>(query.FilterData);
            // A filter sent by this same directory gets no reply, so the plug-in never answers its
            // own forwarded query.
            if (filter.PluginSender == GetDirectoryID())
            {
                m_logger.WriteDebug($"id: {queryId} plugin sender equal with pluginDirectory");
                return;
            }

            // An abort only ends the session and sends no batch. The parent's abort call does not
            // read a page.
            if (filter.ReportFederationAbort)
            {
                m_dbManager.AbortReportFederationSession(filter.ReportFederationSessionId);
                m_logger.WriteInfo($"[ReportFederationSession] Action=AbortRequest SessionId={filter.ReportFederationSessionId}");
                return;
            }

            // The window comes from the query's time range, which the parent sets to the clipped
            // hour of the request.
            DateTime lowerBound = query.TimeRange.DateTime;
            DateTime upperBound = lowerBound.Add(query.TimeRange.TimeSpan);

            // one page: the first batch the session reads (the session keeps its cursor for the next query)
            ReportFederationReadResult readResult = null;
            // Only the first yielded batch is used. The callback sets readResult during that
            // enumeration, and an empty enumeration falls back to an empty event list.
            var outputBatch = new ReportOutputBatchBuilder(BuildReportSnapshotBytes).Build(queryId,
                ReadReportFederationEvents(filter, lowerBound, upperBound, isQueryCancelled, result => readResult = result).FirstOrDefault() ?? new List<AICameraEvent>(),
                filter, 0, query.MaximumResultCount, isQueryCancelled);
            // Returning without a batch leaves the parent with no page metadata, which it treats
            // as a failed response.
            if (outputBatch.IsCancelled || readResult == null)
            {
                return;
            }

            // Any of the four read failures marks the page as failed. A camera failure is also
            // passed on in its own field.
            var isFailure = readResult.IsRejected || readResult.IsConnectionFailure || readResult.IsReadFailure || readResult.IsCameraFailure;
            ReportFederationPageProtocol.Attach(outputBatch.Data, new ReportFederationPageMetadata(
                readResult.SessionId, readResult.FederateRoot, readResult.HourBucket ?? filter.ReportFederationHourBucket,
                readResult.HasMoreRows, readResult.CurrentCameraGuid, isFailure, readResult.IsCameraFailure,
                readResult.CompletionReason, readResult.ErrorMessage));

            var dataSet = new DataSet();
            dataSet.Tables.Add(outputBatch.Data);
            sendQueryResultBatch(dataSet, true, new QueryResultError
            {
                ErrorType = outputBatch.ExceededLimit ? ErrorType.MaximumQueryResultReached : outputBatch.HasFailure ? ErrorType.UnknownError : ErrorType.NoError
            });
            m_logger.WriteDebug($"id: {queryId} End, rows {outputBatch.AddedRowCount}, more {readResult.HasMoreRows}");
        }

        /// <summary>
        /// Checks run in a fixed order: sound classification, then barcode filter, then missing
        /// playback privilege, then empty snapshot, and only then the real image. For example, a
        /// barcode-filtered event always gets the barcode thumbnail, even with a snapshot. An
        /// invalid image throws from Image.FromStream here, before ResizeBestshot's own catch.
        /// </summary>
        private byte[] BuildReportSnapshotBytes(Guid queryId, AICameraEvent aiEvent, AICameraReportFilter filter, bool isSoundClassification)
        {
            if (isSoundClassification)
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
            if (string.IsNullOrEmpty(aiEvent.Snapshot))
            {
                return m_defaultImage;
            }

            var snapshotData = Convert.FromBase64String(aiEvent.Snapshot);
            using (var ms = new MemoryStream(snapshotData))
            using (var img = Image.FromStream(ms))
            {
                return ResizeBestshot(img.Width, img.Height, snapshotData, queryId);
            }
        }

        #endregion

        #region Parent side

        private async Task<int> ProcessFederatedReportHourSessions(CustomQuery query, AICameraReportFilter filter,
            Dictionary<Guid, List<Guid>> federationCameraList, string pluginDirectory, int resultSum,
            SendQueryResultBatch sendQueryResultBatch, Func<bool> isQueryCancelled, Guid queryId)
        {
            // The read delegate wraps the result for the failure policy, and the abort delegate
            // sends the same filter with the abort flag set. Both address the request's root as
            // the query entity and use the request's clipped start and end.
            var transport = new ReportFederationParentTransport(
                async request => ToChildResponse(await CustomQueryAsync(queryId, Globals.AICameraFederateReportGUID, query,
                    BuildReportFederationFilter(filter, request, pluginDirectory, false), new List<Guid> { request.FederateRoot }, request.StartDateTime, request.EndDateTime)),
                request => CustomQueryAsync(queryId, Globals.AICameraFederateReportGUID, query,
                    BuildReportFederationFilter(filter, request, pluginDirectory, true), new List<Guid> { request.FederateRoot }, request.StartDateTime, request.EndDateTime));

            DateTime lowerBound = query.TimeRange.DateTime;
            DateTime upperBound = lowerBound.Add(query.TimeRange.TimeSpan);

            foreach (var federationRoot in federationCameraList)
            {
                // hour buckets newest first, as the local report reads them; each session reads its hour clipped to the query's range
                for (var hour = new DateTime(upperBound.Year, upperBound.Month, upperBound.Day, upperBound.Hour, 0, 0, upperBound.Kind);
                     hour.AddHours(1) > lowerBound; hour = hour.AddHours(-1))
                {
                    // Worked example for a range of 09:30 to 11:15. The buckets are 11:00 (11:00
                    // to 11:15), 10:00 (10:00 to 10:59:59) and 09:00 (09:30 to 09:59:59). The loop
                    // stops at 08:00, because 09:00 is not later than 09:30. Each hour gets a new
                    // session id and starts at the first camera of the plan, or Guid.Empty for an
                    // empty plan.
                    var request = new ReportFederationParentChildRequest
                    {
                        SessionId = Guid.NewGuid(),
                        FederateRoot = federationRoot.Key,
                        HourBucket = DbManager.GetHourlyBucketLabel(hour),
                        StartDateTime = hour > lowerBound ? hour : lowerBound,
                        EndDateTime = hour.AddHours(1).AddSeconds(-1) < upperBound ? hour.AddHours(1).AddSeconds(-1) : upperBound,
                        CurrentCameraGuid = federationRoot.Value.FirstOrDefault(),
                        CameraPlan = federationRoot.Value,
                        Filter = filter
                    };

                    while (true)
                    {
                        // Cancellation aborts the child's open session before returning.
                        if (isQueryCancelled())
                        {
                            await transport.AbortAsync(request);
                            return resultSum;
                        }

                        // Only the remaining allowance is requested: with a maximum of 500 and 420
                        // already sent, the child may return at most 80 rows.
                        request.MaximumResultCount = query.MaximumResultCount - resultSum;
                        var response = await transport.ReadAsync(request);
                        // A failed read aborts the session and leaves only this hour. The
                        // remaining hours and roots are still read.
                        if (ReportFederationChildResponsePolicy.IsFailure(response.HasResponse, response.TimedOut, response.Error))
                        {
                            m_logger.WriteError($"id: {queryId} Federation root {federationRoot.Key} hour {request.HourBucket} failed");
                            await transport.AbortAsync(request);
                            break;
                        }

                        // The page metadata is parsed and removed before the table is passed on,
                        // so the client only sees event rows.
                        var page = ReportFederationPageProtocol.ParseAndRemove(response.Data);
                        if (response.Data.Rows.Count > 0)
                        {
                            resultSum += response.Data.Rows.Count;
                            var dataSet = new DataSet();
                            dataSet.Tables.Add(response.Data);
                            sendQueryResultBatch(dataSet, true, new QueryResultError
                            {
                                ErrorType = resultSum >= query.MaximumResultCount ? ErrorType.MaximumQueryResultReached : ErrorType.NoError
                            });
                        }

                        // Reaching the limit aborts the child session and returns at once, leaving
                        // later hours and roots unread.
                        if (resultSum >= query.MaximumResultCount)
                        {
                            await transport.AbortAsync(request);
                            return resultSum;
                        }
                        // A failure reported inside the page ends the hour without an abort call.
                        if (page.IsFailure || !page.HasMoreRows)
                        {
                            break;
                        }
                        // The child's reported camera tells its next read where to continue.
                        request.CurrentCameraGuid = page.CurrentCameraGuid;
                    }
                }
            }
            return resultSum;
        }

        /// <summary>
        /// Round-trips the filter through serialization to get a separate copy, so setting the
        /// routing fields never changes the parent's filter.
        /// </summary>
        private static string BuildReportFederationFilter(AICameraReportFilter filter, ReportFederationParentChildRequest request,
            string pluginDirectory, bool abort)
        {
            var childFilter = SerializationHelper.DeserializeFromString<AICameraReportFilter>(SerializationHelper.SerializeToString(filter));
            childFilter.PluginSender = pluginDirectory;
            // The child is given only this root's camera plan.
            childFilter.CameraGuidsByFederateRoot = new SerializableDictionary<Guid, List<Guid>> { { request.FederateRoot, request.CameraPlan } };
            childFilter.ReportFederationSessionId = request.SessionId;
            childFilter.ReportFederationRoot = request.FederateRoot;
            childFilter.ReportFederationHourBucket = request.HourBucket;
            childFilter.ReportFederationCameraPlan = request.CameraPlan;
            childFilter.ReportFederationCameraGuid = request.CurrentCameraGuid;
            childFilter.ReportFederationAbort = abort;
            // The fingerprint is computed last, from the finished copy.
            childFilter.ReportFederationFilterFingerprint = ReportFederationFilterIdentity.BuildImmutableFingerprint(childFilter);
            return SerializationHelper.SerializeToString(childFilter);
        }

        /// <summary>
        /// HasResponse is true only when the table carries the page metadata column, so an empty
        /// reply counts as no response. A null result gives no response, with TimedOut false and
        /// NoError.
        /// </summary>
        private static ReportFederationParentChildResponse ToChildResponse(QueryCompletedEventArgs result)
        {
            return new ReportFederationParentChildResponse
            {
                HasResponse = result?.Data != null && result.Data.Columns.Contains(ReportFederationPageProtocol.ColumnName),
                TimedOut = result?.TimedOut ?? false,
                Error = result?.Error ?? ReportError.NoError,
                Data = result?.Data
            };
        }

        #endregion
    }
}
