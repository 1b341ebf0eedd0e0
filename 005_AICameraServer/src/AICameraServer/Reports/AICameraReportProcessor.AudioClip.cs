/*
 * Answers an audio clip request for one camera, either by looking the clip up here or by
 * forwarding the request to the federated server that owns the camera. The query's FilterData is
 * read as a request filter that names the camera, the event time and the file name, and requests
 * whose sender is this directory are dropped. For a camera owned here, the plugin's configuration
 * must list the camera, and the lookup result goes back as one row. For a synchronised camera,
 * only the main plugin forwards the query, stamping its own directory ID as sender, and relays the
 * data set that comes back. EventInfo is a small disposable holder that pairs an event with a
 * custom tag.
 */
using AICameraCommon;
using ObmeLia.Persistence.Models;
using PriviTec.AudioClip;
using PriviTec.Log;
using PriviTec.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using AICameraCommon.Filters;
using AICameraCommon.Models;
using AICameraServer.AudioClip;
using static AICameraServer.Modules.QueryManager;
using Genetec.Sdk;
using Genetec.Sdk.Entities;
using Genetec.Sdk.Entities.Utilities;
using Genetec.Sdk.Queries;

namespace AICameraServer.Reports
{
    public partial class AICameraReportProcessor
    {
        public enum AddRowResultType
        {
            Success,
            Exceeded,
            Error
        }
        public enum SearchPerformanceLogPhase
        {
            RequestReceived,
            ResponseCompleted
        }
        private enum GenderDeterminationCallSite
        {
            None,
            AtNoValidProxyFace,
            AtNoValidSubquery,
        }

        /// <summary>
        /// Cancellation is checked only once, before any work. Every early return sends no result
        /// batch, so a missing filter, an unknown camera or an unconfigured camera reaches the
        /// caller as no answer rather than as an error.
        /// </summary>
        public async Task GetAudioClipOfFederateQuery(CustomQuery query, Func<bool> isQueryCancelled, SendQueryResultBatch sendQueryResultBatch, Guid pluginGuid, Guid queryId)
        {
            m_logger.WriteDebug($"id: {queryId} Start");

            if (isQueryCancelled())
            {
                return;
            }

            if (query.FilterData == null)
            {
                m_logger.WriteDebug($"id: {queryId} FilterData null");
                return;
            }

            AudioClipRequestFilter filter = SerializationHelper.DeserializeFromString<AudioClipRequestFilter>(query.FilterData);

            string directoryId = GetDirectoryID();
            // The forwarding branch below overwrites PluginSender with this directory's ID. A
            // request arriving with that ID was therefore sent out by this server, and it is
            // dropped here instead of being handled or forwarded again.
            if (filter.PluginSender == directoryId)
            {
                m_logger.WriteDebug($"id: {queryId} plugin sender equals with pluginDirectory");
                return;
            }

            Camera recipientSourceAsCamera = m_engine.GetEntity(filter.RecipientsSource) as Camera;
            if (recipientSourceAsCamera == null)
            {
                m_logger.Error($"id: {queryId} Failed to find a (recipient source)camera: {filter.RecipientsSource}");
                return;
            }

            bool isFederated;
            // The Synchronised flag alone decides whether the camera counts as belonging to
            // another server, and so chooses between the local lookup and forwarding.
            if (recipientSourceAsCamera.Synchronised)
            {
                m_logger.WriteDebug($"id: {queryId} Federation entity belongs other server");
                isFederated = true;
            }
            else
            {
                m_logger.WriteDebug($"id: {queryId} Federation entity belongs this server");
                isFederated = false;
            }

            int totalResultCount = 0;

            if (!isFederated)
            {
                // These column names and types are the result layout the receiver reads. The
                // federated branch relays the remote server's table unchanged, so both sides
                // depend on this layout.
                DataSet dataSet = new DataSet();
                DataTable dataTable = new DataTable();
                dataSet.Tables.Add(dataTable);
                dataTable.Columns.Add("CameraGuid", typeof(Guid));
                dataTable.Columns.Add("IsSuccess", typeof(bool));
                dataTable.Columns.Add("Contents", typeof(byte[]));
                dataTable.Columns.Add("FailReason", typeof(string));

                Role pluginRole = m_engine.GetEntity(pluginGuid) as Role;
                PluginConfig pluginConfig = null;
                if (pluginRole?.SpecificConfiguration != null)
                {
                    pluginConfig = SerializationHelper.DeserializeFromString<PluginConfig>(pluginRole.SpecificConfiguration);
                }

                // If the role or its configuration is missing, pluginConfig stays null and the
                // request is dropped the same way as for a camera absent from lstActivateCamera.
                if (!(pluginConfig != null && pluginConfig.lstActivateCamera.Any(cameraInfo => cameraInfo.Guid == recipientSourceAsCamera.Guid)))
                {
                    m_logger.WriteDebug($"id: {queryId} Camera not configured {recipientSourceAsCamera.Name} | {recipientSourceAsCamera.Guid}");
                    return;
                }

                AudioClipFinder audioClipFinder = new AudioClipFinder(new AudioSavedLocationProvider(pluginConfig));
                // The tuple is stored as it comes back. A failed lookup still produces a row, with
                // IsSuccess false and FailReason filled, and it is reported with ErrorType.None.
                var (isSuccess, contents, failReason) = await audioClipFinder.GetAudioClip(filter.RecipientsSource, filter.EventTime, filter.AudioFileName);

                DataRow row = dataTable.NewRow();
                row["CameraGuid"] = filter.RecipientsSource;
                row["IsSuccess"] = isSuccess;
                row["Contents"] = contents;
                row["FailReason"] = failReason;
                dataTable.Rows.Add(row);

                // Exactly one row is sent, so totalResultCount ends at 1 on this path.
                sendQueryResultBatch(dataSet, true, new QueryResultError { ErrorType = ErrorType.None });
                m_logger.WriteDebug($"id: {queryId} Result Count - ended : {dataTable.Rows.Count}");
                totalResultCount += dataTable.Rows.Count;

                // The columns, rows and table are cleared once the batch has been handed to
                // sendQueryResultBatch, which drops the row's byte array along with them.
                dataTable.Columns.Clear();
                dataTable.Rows.Clear();
                dataSet.Tables.Clear();
                dataSet = null;
                dataTable = null;
            }
            else if (IsMainPlugin(pluginGuid) && !query.QueryEntities.Any())
            {
                // Only the main plugin forwards, and only when the incoming query names no
                // entities. In any other federated case the method ends without sending a batch.
                m_logger.WriteDebug($"id: {queryId} Camera entity belongs to another server: "
                    + $"Entity: {recipientSourceAsCamera.Name}, Guid: {recipientSourceAsCamera.Guid}"
                    + $"OwnerRoleType: {recipientSourceAsCamera.OwnerRoleType}");

                // The sender is stamped before the filter is serialized, so the remote side can
                // recognise a copy that comes back here and drop it.
                filter.PluginSender = directoryId;

                // The forwarded query targets only the recipient camera.
                QueryCompletedEventArgs federateResult = await CustomQueryAsync(queryId, Globals.GetAudioClipOfFederateQuery, query,
                    SerializationHelper.SerializeToString(filter), new List<Guid> { filter.RecipientsSource });

                DataSet federateDataSet = new DataSet();
                // A missing result is still answered: an empty data set goes out with
                // ErrorType.Error, so the caller gets a final batch.
                if (federateResult == null || federateResult.Data == null || federateResult.Data.Rows == null)
                {
                    m_logger.WriteError($"id: {queryId} Federation result or its properties is null");
                    QueryResultError error = new QueryResultError { ErrorType = ErrorType.Error };
                    sendQueryResultBatch(federateDataSet, true, error);
                }
                else
                {
                    federateDataSet.Tables.Add(federateResult.Data);
                    QueryResultError error = new QueryResultError { ErrorType = ErrorType.None };
                    if (federateResult.TimedOut)
                    {
                        error.ErrorType = ErrorType.Error;
                        m_logger.WriteDebug($"id: {queryId} Federation query timeout");
                    }
                    // This check runs after the timeout check, so when both conditions hold the
                    // error type ends as TooManyResults. The rows received are relayed in either
                    // case.
                    if (federateResult.Error == ReportError.DataSetToBeTooBig)
                    {
                        error.ErrorType = ErrorType.TooManyResults;
                        m_logger.WriteDebug($"id: {queryId} Federation query too many results");
                    }

                    int cntFederateResult = federateResult.Data.Rows.Count;
                    totalResultCount += cntFederateResult;
                    m_logger.WriteDebug($"id: {queryId} cntFederateResult : {cntFederateResult}");
                    sendQueryResultBatch(federateDataSet, true, error);
                }
            }

            m_logger.WriteDebug($"id: {queryId} Total Result Count : {totalResultCount}");
            m_logger.WriteDebug($"id: {queryId} End");
        }
    }

     public class EventInfo : IDisposable
    {
        /// <summary>
        /// Set by Dispose so that the finalizer does not run it a second time.
        /// </summary>
        private bool isDispose;
        public AICameraEvent _AICameraEvent;
        public string strCustomTag;

        public EventInfo()
        {

        }

        /// <summary>
        /// Runs only if Dispose was never called, because Dispose suppresses finalization.
        /// </summary>
        ~EventInfo()
        {
            if (isDispose == false)
            {
                Dispose();
            }
        }

        public void Dispose()
        {
            // Dispose only drops the event reference. strCustomTag is kept, and nothing else is
            // released.
            _AICameraEvent = null;

            isDispose = true;
            GC.SuppressFinalize(this);
        }

        public EventInfo(AICameraEvent evt, string customTag)
        {
            _AICameraEvent = evt;
            strCustomTag = customTag;
        }

    }
}
