/*
 * Runs one hop of a federated person re-identification search for a custom query. It reads a
 * similarity filter from the query and splits the filter's cameras into local and remote groups.
 * It searches the local event database for cameras that have person ReID switched on, keeps the
 * best hit per event guid, and drops hits below the similarity threshold. When this is the main
 * plugin, it forwards a rewritten filter to the remote federation roots and appends their rows.
 * The merged list is sorted and sent as one result batch, with face columns masked when face ReID
 * is blocked.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AICameraCommon;
using AICameraCommon.Filters;
using static AICameraServer.Modules.QueryManager;
using Genetec.Sdk;
using Genetec.Sdk.Entities;
using Genetec.Sdk.Entities.Utilities;
using Genetec.Sdk.Queries;
using ObmeLia.Persistence.Contracts;
using ObmeLia.Persistence.Helpers;
using ObmeLia.Persistence.Models;
using PriviTec.Log;
using PriviTec.Localization;
using PriviTec.Models;
using NLog;
using Logger = NLog.Logger;

namespace AICameraServer.Reports
{
    public partial class AICameraReportProcessor 
    {
        /// <summary>
        /// Returns that happen before the local search send no batch at all. Only a run that
        /// reaches the end calls sendQueryResultBatch, and it does so once.
        /// </summary>
        public async Task ProcessReIDVector1stSearchFederateCustomQuery(CustomQuery query, Func<bool> isQueryCancelled, SendQueryResultBatch sendQueryResultBatch, Guid pluginGuid,
            Guid queryId)
        {
            m_logger.WriteDebug($@"id: {queryId} Start");

            if (isQueryCancelled.Invoke())
            {
                return;
            }

            GenetecSimilaritySearchFilter filter = null;
            // A null FilterData gives a fresh filter, which must still pass the person check
            // below.
            if (query.FilterData != null)
                filter = SerializationHelper.DeserializeFromString<GenetecSimilaritySearchFilter>(query.FilterData);
            else
                filter = new GenetecSimilaritySearchFilter();

            if (!filter.IsCheckedPerson)
            {
                m_logger.WriteError($@"id: {queryId} Person filter check is mandatory");
                return;
            }

            var gender = filter.SelectedGender;
            var reIDFeaturesPerson = filter.ReIDFeaturesPerson;
            var reIDFeaturesFace = filter.ReIDFeaturesFace;
            var mainKeyGuid = filter.MainQueryKeyImageGuid;
            // EventDateTimeOfMainQuery holds ticks, so it is rebuilt here as a UTC DateTime.
            var mainEventDateTime = new DateTime(filter.EventDateTimeOfMainQuery, DateTimeKind.Utc);
            var mainCamera = filter.CameraOfMainQuery;
            var topValueCountForGender = filter.TopValueCountForGender;


            var pluginDirectory = GetDirectoryID();

            // A forwarded query carries the forwarding server's directory id in PluginSender. A
            // match means the request started here, so it returns without sending anything.
            if (filter.PluginSender == pluginDirectory)
            {
                m_logger.WriteDebug($@"id: {queryId} plugin sender equal with pluginDirectory");
                return;
            }

            var federationLocalCameras = new List<Guid>();
            var federationRemoteCameras = new Dictionary<Guid, List<Guid>>();
            // Only the first camera of each root's list is resolved, and it decides where the
            // whole list goes. A synchronised camera puts the list in the remote map under its
            // root key. Otherwise the list is merged into the flat local list. A root whose first
            // entry does not resolve to a Camera is dropped from both.
            foreach (var item in filter.CameraGuidsByFederateRoot)
            {
                m_logger.WriteTrace($@"id: {queryId} Federation root Item guid : {item.Key}");
                var camera = m_engine.GetEntity(item.Value.FirstOrDefault()) as Camera;
                if (camera != null)
                {
                    m_logger.WriteTrace($@"id: {queryId} Federation camera :{camera.Guid}, ownerRoleType :{camera.OwnerRoleType}");

                    if (camera.Synchronised)
                    {
                        m_logger.WriteTrace($@"id: {queryId} Federation camera belongs other server");
                        federationRemoteCameras.Add(item.Key, item.Value);
                    }
                    else
                    {
                        m_logger.WriteTrace($@"id: {queryId} Federation camera belongs this server");
                        federationLocalCameras.AddRange(item.Value);
                    }
                }
            }

            var pluginRole = m_engine.GetEntity(pluginGuid) as Role;
            PluginConfig pluginConfigDao = null;
            if (pluginRole?.SpecificConfiguration != null)
            {
                pluginConfigDao = SerializationHelper.DeserializeFromString<PluginConfig>(pluginRole.SpecificConfiguration);
            }
            var disableFaceEvents = false;
            // When face ReID is blocked, the face vector is removed from the filter before the
            // local search and before forwarding. disableFaceEvents then masks the face columns in
            // the output.
            if (IsFaceReIDBlocked(pluginConfigDao))
            {
                filter.ReIDFeaturesFace = null;
                disableFaceEvents = true;
            }

            var pluginGuids = new List<Guid>();
            var slaveCameraList = new List<Guid>();
            // pluginGuids is the set of local cameras that the plugin config lists with
            // REIDPersonMode On. For example, local {A, B, C} with On for {B, D} gives [B].
            // Without a config it stays empty and the local search is skipped.
            if (pluginConfigDao?.lstActivateCamera != null)
            {
                HashSet<Guid> searchCameraPool = new HashSet<Guid>(
                    pluginConfigDao.lstActivateCamera
                        .Where(x => x.REIDPersonMode == REIDPersonMode.On)
                        .Select(x => x.Guid));
                
                // search cameras in plugin (Authentication.lstActivateCamera == plugin Camera)
                pluginGuids = federationLocalCameras.Where(localCam => searchCameraPool.Contains(localCam)).ToList();;
            }

            var threshold = filter.SimilarityThreshold;

            // This runs after face blocking. A query that carries only face features while face
            // ReID is blocked therefore ends here with no batch.
            if ((filter.ReIDFeaturesPerson == null || filter.ReIDFeaturesPerson.Length == 0) && 
                (filter.ReIDFeaturesFace == null || filter.ReIDFeaturesFace.Length == 0))
            {
                m_logger.WriteDebug(
                    $@"id: {queryId} NO ReIDFeatures from filter");
                return;
            }

            var filteredList = new List<PersonFaceVectorSearchDto>();
            // Nothing in this method changes this value, so it is reported as Success in the final
            // batch.
            var queryErrorType = ErrorType.Success;

            if (pluginGuids.Any())
            {
                var startTime = query.TimeRange.DateTime;
                DateTime endTime;

                // Adding the TimeSpan can move past the DateTime range and throw. In that case the
                // window falls back to the last 365 days ending now.
                try
                {
                    endTime = query.TimeRange.DateTime + query.TimeRange.TimeSpan;
                }
                catch (System.Exception)
                {
                    endTime = DateTime.UtcNow;
                    startTime = endTime.AddDays(-365);
                }
                
                var options = languageInstance.GetText("IDS_CMS_SELECT_OPTIONS");

                using (var cts = new CancellationTokenSource())
                {
                    List<PersonFaceVectorSearchDto> faceVectorSearchDtoBuffer =
                        new List<PersonFaceVectorSearchDto>();

                    // Results arrive as a sequence of batches. On cancellation the token handed to
                    // the database call is cancelled. The break only leaves the inner loop, and
                    // each later batch breaks again on its first item.
                    foreach (var result in m_dbManager.GetReIDEventsVectorWithFiltersWithoutBestshot( 
                                 pluginGuids, startTime,
                                 endTime, filter, topValueCountForGender, topValueCountForGender, cts.Token, false, false))
                    {
                        foreach (var item in result.mainResult)
                        {
                            if (isQueryCancelled.Invoke())
                            {
                                cts.Cancel();
                                break;
                            }
                            faceVectorSearchDtoBuffer.Add(item.ToSearchDto());
                        }
                    }

                    if (m_logger.IsDebugEnabled)
                    {
                        m_logger.WriteDebug($@"id: {queryId} Total Result Count (without gender filtering) : {faceVectorSearchDtoBuffer.Count}");
                    }

                    // 여기서부터 필터, 소팅 처리
                    // 동일 객체/동일 카메라의 다수 인식 이벤트에 대해서 가장 높은 유사도만 하나 표출

                    var uniqueDict = new Dictionary<string, PersonFaceVectorSearchDto>(faceVectorSearchDtoBuffer.Count);

                    // Keys are the event Guid only. For example, A 0.7, A 0.9, B 0.6 becomes A
                    // 0.9, B 0.6. On equal similarity the earlier entry stays.
                    foreach (var item in faceVectorSearchDtoBuffer)
                    {
                        if (uniqueDict.TryGetValue(item.Guid, out var existing))
                        {
                            if (item.Similarity > existing.Similarity)
                                uniqueDict[item.Guid] = item;
                        }
                        else
                        {
                            uniqueDict[item.Guid] = item;
                        }
                    }

                    m_logger.WriteDebug($@"Query result count before deduplication: {faceVectorSearchDtoBuffer.Count}, after: {uniqueDict.Count}");
                    faceVectorSearchDtoBuffer = uniqueDict.Values.ToList();

                    // Thresholds
                    Func<PersonFaceVectorSearchDto, bool> FilterByThreshold(float threshold) => x => x.Similarity >= threshold;
                    // The threshold is inclusive: at 0.8, a hit of 0.8 is kept and 0.79 is
                    // dropped. Only local hits pass through deduplication and this filter, because
                    // remote rows are appended later as they arrive.
                    filteredList = faceVectorSearchDtoBuffer
                        .Where(FilterByThreshold(threshold))
                        .ToList();

                    m_logger.WriteDebug($@"Query result count after filter: {filteredList.Count}");
                }
            }
            else
            {
                m_logger.WriteDebug($@"id: {queryId} plugin cameras empty");
            }

            // The request is forwarded only when the query is not cancelled, remote cameras exist,
            // this plugin is the main one, and the query names no entities. The receiving server
            // sees this directory as PluginSender, so it does not send the request back here.
            if (!isQueryCancelled.Invoke() &&
                queryErrorType == ErrorType.Success &&
                federationRemoteCameras.Any() &&
                IsMainPlugin(pluginGuid) == true &&
                !query.QueryEntities.Any()) // do not federate voted queries
            {
                // forward request
                filter.PluginSender = pluginDirectory;
                // The forwarded filter carries only the remote roots. A receiving server treats
                // its own cameras as local and searches them.
                filter.CameraGuidsByFederateRoot = new SerializableDictionary<Guid, List<Guid>>(federationRemoteCameras);
                // The final batch waits for this call, so local results are sent only after the
                // remote servers answer or the call returns null.
                var resultArgs = await this.CustomQueryAsync(
                    queryId,
                    AICameraCommon.Globals.ReID1stSearchFederateQuery,
                    query,
                    SerializationHelper.SerializeToString(filter),
                    federationRemoteCameras.Keys.ToList());

                var ds = new DataSet();
                // A missing remote result is only logged, and the local hits are still sent.
                if (resultArgs == null || resultArgs.Data == null || resultArgs.Data.Rows == null)
                {
                    m_logger.WriteError($@"id: {queryId} Federation result or its properties is null");
                }
                else
                {
                    var cntFederateResult = resultArgs.Data.Rows.Count;
                    m_logger.WriteDebug($@"id: {queryId} cntFederateResult : {cntFederateResult}");
                    foreach (DataRow item in resultArgs.Data.Rows)
                    {
                        if (isQueryCancelled.Invoke())
                        {
                            break;
                        }

                        // Each field is read with a direct cast that matches the column types of
                        // the result table built below. This lets rows produced by this same
                        // method on a remote server be read back here. EventTime is turned into
                        // local time before it goes into the DTO.
                        var filteredItem = new PersonFaceVectorSearchDto
                        {
                            Guid = item["Guid"].ToString(),
                            ObjectId = (long)item["ObjectId"],
                            CameraName = item["CameraName"].ToString(),
                            EventDateTime = ((DateTime)item["EventTime"]).ToLocalTime(),
                            Similarity = (float)item["Similarity"],
                            ChildGuid = item["ChildGuid"].ToString(),
                            HasReID = (bool)item["HasReID"] ? 1 : 0,
                            ChildFrontalScore = (int)item["ChildFrontalScore"],
                            CustomTag = item["CustomTag"].ToString(),
                            PersonSimilarity = (float)item["PersonSimilarity"],
                            FaceSimilarity = (float)item["FaceSimilarity"],
                            QueryType = (int)item["QueryType"],
                            Gender = (int)item["Gender"],
                            PersonGender = (int)item["GenderPerson"],
                            FaceGender = (int)item["GenderFace"],
                        };
                        filteredList.Add(filteredItem);
                    }
                }
            }

            // 유사도 내림차순으로 정렬
            filteredList = filteredList.OrderByDescending(x=>x.Similarity).ToList();

            // Changing a column name or type here also changes what the remote-row reading loop
            // above must expect.
            var resultDataSet = new DataSet();
            var countTotalResultTable = 0;
            var resultTable = new DataTable();
            resultDataSet.Tables.Add(resultTable);
            resultTable.Columns.Add("Guid", typeof(Guid));
            resultTable.Columns.Add("ObjectId", typeof(long));
            resultTable.Columns.Add("CameraName", typeof(Guid));
            // In Utc DateTimeMode the column treats stored values as UTC, so local-kind times from
            // remote rows are held as UTC.
            resultTable.Columns.Add("EventTime", typeof(DateTime))
                .DateTimeMode = DataSetDateTime.Utc;
            resultTable.Columns.Add("Similarity", typeof(float));
            resultTable.Columns.Add("ChildGuid", typeof(Guid));
            resultTable.Columns.Add("HasReID", typeof(bool));
            resultTable.Columns.Add("ChildFrontalScore", typeof(int));
            resultTable.Columns.Add("CustomTag", typeof(string));
            resultTable.Columns.Add("PersonSimilarity", typeof(float));
            resultTable.Columns.Add("FaceSimilarity", typeof(float));
            resultTable.Columns.Add("QueryType", typeof(int));
            resultTable.Columns.Add("Gender", typeof(int));
            resultTable.Columns.Add("GenderPerson", typeof(int));
            resultTable.Columns.Add("GenderFace", typeof(int));
            foreach (var filteredItem in filteredList)
            {
                var row = resultTable.NewRow();
                row["Guid"] = filteredItem.Guid;
                row["ObjectId"] = filteredItem.ObjectId;
                row["CameraName"] = filteredItem.CameraName;
                row["EventTime"] = filteredItem.EventDateTime;
                row["Similarity"] = filteredItem.Similarity;
                // When face events are disabled, face fields get neutral values: an empty child
                // Guid, a frontal score of -1, and 0 for face similarity and face gender. Gender
                // falls back to the person gender.
                row["ChildGuid"] = (disableFaceEvents ? Guid.Empty.ToString() : filteredItem.ChildGuid);
                row["HasReID"] = filteredItem.HasReID == 1;
                row["ChildFrontalScore"] = disableFaceEvents ? -1 : filteredItem.ChildFrontalScore;
                row["CustomTag"] = filteredItem.CustomTag;
                row["PersonSimilarity"] = filteredItem.PersonSimilarity;
                row["FaceSimilarity"] = (disableFaceEvents ? 0 : filteredItem.FaceSimilarity);
                row["QueryType"] = filteredItem.QueryType;
                row["Gender"] = (disableFaceEvents ? filteredItem.PersonGender : filteredItem.Gender);
                row["GenderPerson"] = filteredItem.PersonGender;
                row["GenderFace"] = (disableFaceEvents ? 0 : filteredItem.FaceGender);

                resultTable.Rows.Add(row);
            }

            countTotalResultTable = filteredList.Count;

            // Local and federated rows go out together in this single call, marked with true and
            // the collected error type.
            sendQueryResultBatch(resultDataSet, true, new QueryResultError{ErrorType = queryErrorType});

            // The table contents are cleared once the batch has been handed off.
            resultTable.Columns.Clear();
            resultTable.Rows.Clear();
            resultDataSet.Tables.Clear();

            m_logger.WriteDebug($@"id: {queryId} Total Result Count - ended  : {countTotalResultTable}");

            m_logger.WriteDebug($@"id: {queryId} End");
        }
        
    }
}
