/*
 * Answers single-event and single-camera custom queries in one common way. Each handler reads its
 * request from FilterData. If the camera is a synchronised (federated) entity, the main plug-in
 * forwards the query through SendFederateResult and relays the remote table. Otherwise the handler
 * reads locally and sends one DataSet batch. Cancellation, or a null FilterData, makes a handler
 * return without sending any batch. In GetREIDCustomQuery, a cancellation during the local reads
 * also discards the rows collected so far.
 */
using AICameraCommon;
using AICameraServer.Services;
using Genetec.Sdk;
using Genetec.Sdk.Entities;
using Genetec.Sdk.Entities.Utilities;
using Genetec.Sdk.Queries;
using ObmeLia.Persistence.Models;
using PriviTec.CommandExecutor;
using PriviTec.Log;
using PriviTec.Network;
using PriviTec.Utils;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using static AICameraServer.Modules.QueryManager;

namespace AICameraServer.Reports
{
    // Queries about single events and cameras: the best shot of a search result, the ReID vectors of events,
    // and a CGI request relayed to a camera of the plug-in.
    public partial class AICameraReportProcessor
    {
        /// <summary>
        /// Returns at most one local row: the first best shot whose Snapshot is not empty, decoded
        /// from base64. The row's identifiers come from the request, not from the stored best shot.
        /// A batch is sent even when the table is empty.
        /// </summary>
        public async Task ProcessAICameraBestshotCustomQuery(CustomQuery query, Func<bool> isQueryCancelled,
            SendQueryResultBatch sendQueryResultBatch, Guid pluginGuid, Guid queryId)
        {
            m_logger.WriteDebug($"id: {queryId} Start");
            if (isQueryCancelled() || query.FilterData == null)
            {
                return;
            }

            var bestshotRequest = SerializationHelper.DeserializeFromString<AICameraBestshotRequest>(query.FilterData);
            // A synchronised camera is never read locally. Its query is either forwarded or
            // dropped.
            if (m_engine.GetEntity(bestshotRequest.CameraName) is Camera camera && camera.Synchronised)
            {
                // Only the main plug-in forwards, and only when the query names no entities. In
                // every other case this branch returns without sending any batch.
                if (IsMainPlugin(pluginGuid) && !query.QueryEntities.Any())
                {
                    await SendFederateResult(queryId, Globals.AICameraSearchBestshotGUID, query, query.FilterData, camera.Guid, sendQueryResultBatch);
                }
                return;
            }

            var dataSet = new DataSet();
            var dataTable = dataSet.Tables.Add();
            dataTable.Columns.Add("CameraName", typeof(Guid));
            dataTable.Columns.Add("ObjectId", typeof(long));
            // The EventTime column is marked as UTC, so its values are serialized as UTC.
            dataTable.Columns.Add("EventTime", typeof(DateTime)).DateTimeMode = DataSetDateTime.Utc;
            dataTable.Columns.Add("Snapshot", typeof(byte[]));

            using (var cts = new CancellationTokenSource())
            {
                // The break after the first row means the rest of the best shots are never
                // enumerated. An invalid base64 snapshot throws FormatException out of the
                // handler.
                foreach (var bestshot in m_dbManager.GetBestshots(bestshotRequest, cts.Token).Where(x => !string.IsNullOrEmpty(x.Snapshot)))
                {
                    dataTable.Rows.Add(bestshotRequest.CameraName, bestshotRequest.ObjectId, bestshotRequest.EventDateTime, Convert.FromBase64String(bestshot.Snapshot));
                    break;
                }
            }

            sendQueryResultBatch(dataSet, true, new QueryResultError { ErrorType = ErrorType.None });
            m_logger.WriteDebug($"id: {queryId} End, bestshot found: {dataTable.Rows.Count > 0}");
        }

        /// <summary>
        /// Splits the requests by camera. Local ones are read first and sent as one batch, and then
        /// federated ones are forwarded, one query per camera. For example, requests for camera A
        /// (local) and two for camera B (synchronised) give one batch of A's vectors, then one
        /// forwarded query carrying both B requests.
        /// </summary>
        public async Task GetREIDCustomQuery(CustomQuery query, Func<bool> isQueryCancelled,
            SendQueryResultBatch sendQueryResultBatch, Guid pluginGuid, Guid queryId)
        {
            m_logger.WriteDebug($"id: {queryId} Start");
            if (isQueryCancelled() || query.FilterData == null)
            {
                return;
            }

            var reIDRequests = SerializationHelper.DeserializeFromString<List<REIDRequest>>(query.FilterData);
            // A request counts as local when its camera is not found, is not a Camera, or is not
            // synchronised.
            var federatedRequests = reIDRequests.Where(x => (m_engine.GetEntity(x.CameraName) as Camera)?.Synchronised == true).ToList();

            var dataSet = new DataSet();
            var dataTable = dataSet.Tables.Add();
            dataTable.Columns.Add("Guid", typeof(Guid));
            dataTable.Columns.Add("FaceGuid", typeof(Guid));
            dataTable.Columns.Add("CameraName", typeof(Guid));
            dataTable.Columns.Add("ReIDFeaturesPerson", typeof(float[]));
            dataTable.Columns.Add("ReIDFeaturesFace", typeof(float[]));
            dataTable.Columns.Add("GenderPerson", typeof(int));
            dataTable.Columns.Add("GenderFace", typeof(int));

            using (var cts = new CancellationTokenSource())
            {
                // Except yields each distinct remaining request once, by REIDRequest's equality.
                foreach (var reIDRequest in reIDRequests.Except(federatedRequests))
                {
                    if (isQueryCancelled())
                    {
                        return;
                    }
                    foreach (var vector in m_dbManager.GetREIDs(reIDRequest, cts.Token))
                    {
                        // When face ReID is blocked, only the face vector is blanked. The person
                        // vector and both genders are still sent.
                        dataTable.Rows.Add(reIDRequest.Guid, reIDRequest.FaceGuid, reIDRequest.CameraName, vector.ReIDFeaturesPerson,
                            REIDFaceModeManager.IsFaceReIDBlocked ? null : vector.ReIDFeaturesFace, vector.GenderPerson, vector.GenderFace);
                    }
                }
            }
            // The local batch goes out, even if empty, before any forwarded batches.
            sendQueryResultBatch(dataSet, true, new QueryResultError { ErrorType = ErrorType.None });

            if (federatedRequests.Any() && IsMainPlugin(pluginGuid) && !query.QueryEntities.Any())
            {
                foreach (var camera in federatedRequests.GroupBy(x => x.CameraName))
                {
                    // Each camera's own requests are serialized as the new FilterData, so a remote
                    // site only receives the requests for its camera.
                    await SendFederateResult(queryId, Globals.GetREIDsQuery, query, SerializationHelper.SerializeToString(camera.ToList()), camera.Key, sendQueryResultBatch);
                }
            }
            m_logger.WriteDebug($"id: {queryId} End, vectors: {dataTable.Rows.Count}");
        }

        /// <summary>
        /// Sends the CGI request of the filter (its Guid names the camera, its Url is the CGI path) to that camera
        /// with the plug-in's account of it, and returns the camera's answer.
        /// </summary>
        public async Task GetCgiResponseOfCameraQuery(CustomQuery query, Func<bool> isQueryCancelled,
            SendQueryResultBatch sendQueryResultBatch, Guid pluginGuid, Guid queryId)
        {
            m_logger.WriteDebug($"id: {queryId} Start");
            if (isQueryCancelled() || query.FilterData == null)
            {
                return;
            }

            var cgiRequest = SerializationHelper.DeserializeFromString<CgiRequest>(query.FilterData);
            // This is the same federation rule as the best-shot query, keyed by the request's
            // Guid.
            if (m_engine.GetEntity(cgiRequest.Guid) is Camera camera && camera.Synchronised)
            {
                if (IsMainPlugin(pluginGuid) && !query.QueryEntities.Any())
                {
                    await SendFederateResult(queryId, Globals.GetCgiResponseOfCameraQuery, query, query.FilterData, camera.Guid, sendQueryResultBatch);
                }
                return;
            }

            var dataSet = new DataSet();
            var dataTable = dataSet.Tables.Add();
            dataTable.Columns.Add("CameraGuid", typeof(Guid));
            dataTable.Columns.Add("IsSuccess", typeof(bool));
            dataTable.Columns.Add("Contents", typeof(string));
            dataTable.Columns.Add("FailReason", typeof(string));

            // A missing role, configuration or camera entry all end in the "Camera not configured"
            // reply below.
            var pluginConfig = (m_engine.GetEntity(pluginGuid) as Role)?.SpecificConfiguration?.DeserializeFromString<PluginConfig>();
            var cameraInfo = pluginConfig?.lstActivateCamera?.FirstOrDefault(x => x.Guid == cgiRequest.Guid);
            if (cameraInfo == null)
            {
                m_logger.WriteError($"id: {queryId} Camera not configured {cgiRequest.Guid}");
                // The error reply is still a single row, with IsSuccess false and the reason text,
                // sent with ErrorType.Error.
                dataTable.Rows.Add(cgiRequest.Guid, false, null, "Camera not configured");
                sendQueryResultBatch(dataSet, true, new QueryResultError { ErrorType = ErrorType.Error });
                return;
            }

            cgiRequest.Ip = cameraInfo.Address;
            // The stored address and port replace whatever the caller sent. The path is joined
            // with exactly one slash: "//cgi/info" becomes the base URL + "/cgi/info".
            cgiRequest.Url = CameraCGIRequestHelper.GetHttpUrl(cameraInfo.Address, cameraInfo.Port) + "/" + cgiRequest.Url.TrimStart('/');
            // Any caller-supplied account list is replaced with the one decrypted account from the
            // configuration.
            cgiRequest.AccountInfoList = new List<AccountInfo> { new AccountInfo { Id = StrongPW.DecryptPassword(cameraInfo.UserId), Password = StrongPW.DecryptPassword(cameraInfo.Password) } };
            var cgiResponse = await m_cameraCgiService.GetCgiString(cgiRequest);

            // A null response counts as a failure. Its FailReason is then an empty string, because
            // an interpolated null prints nothing.
            var isSuccess = cgiResponse?.Success == true;
            dataTable.Rows.Add(cgiRequest.Guid, isSuccess, cgiResponse?.Contents, isSuccess ? null : $"{cgiResponse?.ErrorStatus}");
            sendQueryResultBatch(dataSet, true, new QueryResultError { ErrorType = isSuccess ? ErrorType.None : ErrorType.Error });
            m_logger.WriteDebug($"id: {queryId} End, success: {isSuccess}");
        }

        /// <summary>
        /// Runs the query on the one given camera through CustomQueryAsync and relays the returned
        /// table as one batch. A null result or table sends an empty DataSet flagged Error. A
        /// timed-out result still sends its table, but flagged Error.
        /// </summary>
        private async Task SendFederateResult(Guid queryId, Guid customReportId, CustomQuery query, string filterData, Guid camera,
            SendQueryResultBatch sendQueryResultBatch)
        {
            var federateResult = await CustomQueryAsync(queryId, customReportId, query, filterData, new List<Guid> { camera });
            var federateDataSet = new DataSet();
            if (federateResult?.Data == null)
            {
                m_logger.WriteError($"id: {queryId} Federation result or its properties is null");
                sendQueryResultBatch(federateDataSet, true, new QueryResultError { ErrorType = ErrorType.Error });
                return;
            }
            federateDataSet.Tables.Add(federateResult.Data);
            sendQueryResultBatch(federateDataSet, true, new QueryResultError { ErrorType = federateResult.TimedOut ? ErrorType.Error : ErrorType.None });
        }
    }
}
