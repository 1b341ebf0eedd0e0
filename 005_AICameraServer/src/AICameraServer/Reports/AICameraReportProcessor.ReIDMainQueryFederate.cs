/*
 * Answers the federated stage of a person re-identification similarity search. It decodes the
 * search filter and sorts the filter's camera groups into local cameras and synchronised cameras
 * owned by other directories. Local cameras are kept only if the plugin configuration has person
 * ReID switched on for them, and the database is searched over a time window of at least twelve
 * hours. Remote groups are forwarded to their directories as a follow-up query. All results,
 * tagged as main query results or sub query candidates, are merged into one table and returned
 * through the batch callback. When the plugin configuration blocks face ReID, face data is removed
 * from both the search and every output row.
 */
using AICameraCommon;
using AICameraCommon.Filters;
using AICameraCommon.Reports;
using static AICameraServer.Modules.QueryManager;
using Genetec.Sdk;
using Genetec.Sdk.Entities;
using Genetec.Sdk.Entities.Utilities;
using Genetec.Sdk.Queries;
using ObmeLia.Persistence.Contracts;
using ObmeLia.Persistence.Helpers;
using ObmeLia.Persistence.Models;
using PriviTec.Log;
using PriviTec.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace AICameraServer.Reports
{
    public partial class AICameraReportProcessor
    {
        /// <summary>
        /// Returns early, and sends no batch, in several cases: the query is already cancelled,
        /// person matching is off, the query came from this directory, or the filter carries no
        /// person or face features. Otherwise it always sends exactly one table, which may be
        /// empty.
        /// </summary>
        public async Task GetMainQueryFederateCustomQuery(CustomQuery query, Func<bool> isQueryCancelled, SendQueryResultBatch sendQueryResultBatch, Guid pluginGuid, Guid queryId)
        {
            m_logger.WriteDebug($"id: {queryId} Started");

            if (isQueryCancelled.Invoke())
            {
                return;
            }

            // 커스텀 필터를 추출한다.
            GenetecSimilaritySearchFilter filter = null;
            // A query without filter data gets a default filter. That filter then still has to
            // pass the person check below.
            if (query.FilterData != null)
            {
                filter = SerializationHelper.DeserializeFromString<GenetecSimilaritySearchFilter>(query.FilterData);
            }
            else
            {
                filter = new GenetecSimilaritySearchFilter();
            }
            if (!filter.IsCheckedPerson)
            {
                m_logger.WriteError($"id: {queryId} Person filter check is mandatory - query aborted");
                return;
            }

            // 파라미터 가져오기
            var customTag = filter.CustomTag;
            var reIDFeaturesPerson = filter.ReIDFeaturesPerson;
            var reIDFeaturesFace = filter.ReIDFeaturesFace;
            var eventDateTimeOfMainQuery = new DateTime(filter.EventDateTimeOfMainQuery, DateTimeKind.Utc);
            var cameraOfMainQuery = filter.CameraOfMainQuery;
            var topValueCount = filter.TopValueCount;
            var myDirectoryId = GetDirectoryID();

            // PluginSender is set to this directory just before the query is forwarded, so a
            // forwarded query that comes back here is dropped instead of being searched and
            // forwarded again.
            if (filter.PluginSender == myDirectoryId)
            {
                m_logger.WriteDebug($"id: {queryId} Query skipped - sender directory matches current directory (not federated)");
                return;
            }

            // 아이디별로 카메라 리스트 추려서 가져오기
            var localCameraList = new List<Guid>();
            var remoteCameraListByFederateId = new Dictionary<Guid, List<Guid>>();

            // Each group is judged by its first camera GUID only. If that GUID is missing or is
            // not a camera entity, the whole group is ignored, so none of its cameras are searched
            // locally or remotely.
            foreach (var cameraGuidsByRoot in filter.CameraGuidsByFederateRoot)
            {
                m_logger.WriteTrace($"id: {queryId} Federation root GUID: {cameraGuidsByRoot.Key}");

                var camera = m_engine.GetEntity(cameraGuidsByRoot.Value.FirstOrDefault()) as Genetec.Sdk.Entities.Camera;
                if (camera != null)
                {
                    m_logger.WriteTrace($"id: {queryId} Federation camera: {camera.Guid}, ownerRoleType: {camera.OwnerRoleType}");

                    // A synchronised camera is one mirrored from another directory. Its whole
                    // group is kept under the federation root key so it can be forwarded to that
                    // root in one request.
                    if (camera.Synchronised)
                    {
                        m_logger.WriteTrace($"id: {queryId} Federation camera belongs to other server");

                        remoteCameraListByFederateId.Add(cameraGuidsByRoot.Key, cameraGuidsByRoot.Value);
                    }
                    else
                    {
                        m_logger.WriteTrace($"id: {queryId} Federation camera belongs to this server");

                        localCameraList.AddRange(cameraGuidsByRoot.Value);
                    }
                }
            }


            var rolePlugin = m_engine.GetEntity(pluginGuid) as Role;

            PluginConfig pluginConfig = null;
            // With no role or no specific configuration, pluginConfig stays null. It is still
            // passed to the face-blocking check, and the camera pool below stays empty.
            if (rolePlugin?.SpecificConfiguration != null)
            {
                pluginConfig = SerializationHelper.DeserializeFromString<PluginConfig>(rolePlugin.SpecificConfiguration);
            }

            bool disableFaceEvents = false;

            // Clearing both the filter field and the local copy matters. The filter is what the
            // database search and the forwarded query see, and the later features check reads the
            // filter field.
            if( IsFaceReIDBlocked( pluginConfig ) )
            {
                filter.ReIDFeaturesFace = null;
                reIDFeaturesFace = null;
                disableFaceEvents = true;
            }

            List<Guid> searchCameraPool = new List<Guid>();
            // Only cameras with person ReID mode On are candidates, and the HashSet removes
            // duplicate GUIDs. An empty pool, such as when there is no configuration, filters out
            // every local camera. Remote forwarding can still happen in that case.
            if (pluginConfig?.lstActivateCamera != null)
            {
                searchCameraPool = new HashSet<Guid>(
                    pluginConfig.lstActivateCamera
                    .Where(x => x.REIDPersonMode == REIDPersonMode.On)
                    .Select(x => x.Guid)
                ).ToList();
            }

            // 필터링된 로컬 카메라 리스트를 생성한다.
            localCameraList = localCameraList
                .Where(localCam =>
                    searchCameraPool.Contains(localCam)
                )
                .ToList();

            // This check comes after face blocking. When face ReID is blocked, a filter that
            // carried only face features ends the query here.
            if (( filter.ReIDFeaturesPerson == null || filter.ReIDFeaturesPerson.Length == 0)
                && (filter.ReIDFeaturesFace == null || filter.ReIDFeaturesFace.Length == 0))
            {
                m_logger.WriteDebug($"id: {queryId} NO ReIDFeatures from filter");
                return;
            }

            var startDate = query.TimeRange.DateTime;
            DateTime endDate;
            // If adding the time span to the start time throws, for example on overflow past
            // DateTime.MaxValue, the range falls back to the last 365 days in UTC.
            try
            {
                endDate = query.TimeRange.DateTime.Add(query.TimeRange.TimeSpan);
            }
            catch (Exception)
            {
                // 기간 데이터가 잘못된 경우 최근 1년을 기간으로 강제지정
                startDate = DateTime.UtcNow.AddDays(-(365 * 1));    //최근 1년
                endDate = DateTime.UtcNow;
            }

            DateTime relatedSearchMinimumStart = startDate;
            DateTime relatedSearchMinimumEnd = endDate;
            TimeSpan queryTimeSpan = endDate - startDate;
            // Windows shorter than twelve hours are widened equally on both sides in whole hours
            // plus an optional 30 minutes. For a 5 h span: floor(12 − 5) = 7, so 3 h and 30 min
            // are added at each end, giving 12 h. For a 5.5 h span: floor(6.5) = 6, so 3 h and 0
            // min are added at each end, giving 11.5 h. Only the local database search uses the
            // widened range.
            if (queryTimeSpan.TotalHours < 12)
            {
                int extraHalfHoursNeeded = (int)Math.Floor(12 - queryTimeSpan.TotalHours);
                int extraHours = extraHalfHoursNeeded / 2;
                int extraMinutes = extraHalfHoursNeeded % 2 == 1 ? 30 : 0;

                relatedSearchMinimumStart = startDate.AddHours(-extraHours).AddMinutes(-extraMinutes);
                relatedSearchMinimumEnd = endDate.AddHours(extraHours).AddMinutes(extraMinutes);

                m_logger.WriteDebug($"id: {queryId} Query time span ({queryTimeSpan.TotalHours:F1}h) is less than {12}h. " +
                    $"Expanding search range by {extraHours}h + {extraMinutes}m before and after: " +
                    $"[{startDate:yyyy-MM-dd HH:mm:ss} to {endDate:yyyy-MM-dd HH:mm:ss}] -> " +
                    $"[{relatedSearchMinimumStart:yyyy-MM-dd HH:mm:ss} to {relatedSearchMinimumEnd:yyyy-MM-dd HH:mm:ss}]");
            }

            // Execute local query
            using (CancellationTokenSource cts = new CancellationTokenSource())
            {
                // topValueCount is only the starting capacity. Local batches and remote rows are
                // appended without trimming, so the lists can grow past it.
                List<PersonFaceVectorSearchDto> mainQueryResultList = new List<PersonFaceVectorSearchDto>(topValueCount);
                List<PersonFaceVectorSearchDto> subqueryCandidateListFromFaceTable = new List<PersonFaceVectorSearchDto>(topValueCount);

                if (localCameraList.Any())
                {
                    // The answer decides whether the database also returns sub query candidates
                    // along with the main results.
                    var needToCheckSubqueryCandidates = NeedCheckSubqueryCandidates(reIDFeaturesPerson, reIDFeaturesFace);
                    m_logger.WriteDebug($"Need to check sub query candidates: {needToCheckSubqueryCandidates}");

                    Stopwatch stopWatch = new Stopwatch();
                    stopWatch.Start();

                    // The database manager yields results as a sequence of (main, sub) pairs, and
                    // each pair is appended in order. The cancellation token passed here is the
                    // one cancelled when the caller's cancel check fires.
                    foreach (var (mainQueryResult, subQueryResult) in m_dbManager.GetReIDEventsVectorWithFiltersWithoutBestshot
                    (
                        localCameraList,
                        relatedSearchMinimumStart,
                        relatedSearchMinimumEnd,
                        filter,
                        topValueCount,
                        topValueCount,
                        cts.Token,
                        needToCheckSubqueryCandidates
                    ))
                    {
                        foreach (var eventImgModel in mainQueryResult)
                        {
                            // On cancellation the token is signalled and the current inner loop
                            // stops. The other inner loop and the outer enumeration are not broken
                            // out of here.
                            if (isQueryCancelled.Invoke())
                            {
                                cts.Cancel();
                                break;
                            }

                            mainQueryResultList.Add(eventImgModel.ToSearchDto());
                        }

                        foreach (var eventImgModel in subQueryResult)
                        {
                            if (isQueryCancelled.Invoke())
                            {
                                cts.Cancel();
                                break;
                            }

                            subqueryCandidateListFromFaceTable.Add(eventImgModel.ToSearchDto());
                        }


                        // The message is built only when debug logging is on, so that it costs
                        // nothing otherwise.
                        if (m_logger.IsDebugEnabled)
                        {
                            var builder = new StringBuilder();
                            builder.Append($"id: {queryId} Main query - compared and sorted {mainQueryResult.Count} events");
                            builder.Append($"\n Sub query candidates - compared and sorted {subQueryResult.Count} events");

                            m_logger.WriteDebug(builder.ToString());
                        }
                    }
                    stopWatch.Stop();

                    if (m_logger.IsDebugEnabled)
                    {
                        var builder = new StringBuilder();
                        builder.Append($"id: {queryId} Main query completed: {mainQueryResultList.Count} results");
                        builder.Append($"\n Sub query candidates: {subqueryCandidateListFromFaceTable.Count} results, Time elapsed: {stopWatch.ElapsedMilliseconds}ms");

                        m_logger.WriteDebug(builder.ToString());
                    }
                }

                // Forwarding happens only when remote camera groups were found, this plugin is the
                // main plugin, and the query names no entities of its own.
                if (remoteCameraListByFederateId.Any() && IsMainPlugin(pluginGuid) && !query.QueryEntities.Any())
                {
                    // 타 FES에 쿼리하는 경우에만 수행
                    filter.PluginSender = myDirectoryId;  //connection directory
                    filter.CameraGuidsByFederateRoot = new SerializableDictionary<Guid, List<Guid>>(remoteCameraListByFederateId);
                    var remoteResult = await CustomQueryAsync(
                        queryId,
                        Globals.ReID2ndSearchMainQueryFederateQuery,
                        query,
                        SerializationHelper.SerializeToString(filter),
                        remoteCameraListByFederateId.Keys.ToList());

                    // A missing remote result is only logged, and the local results are still
                    // sent.
                    if (remoteResult == null || remoteResult.Data == null || remoteResult.Data.Rows == null)
                    {
                        m_logger.WriteError($"id: {queryId} Federation result or its properties is null");
                    }
                    else
                    {
                        // Remote rows arrive with the same column layout this method writes below.
                        // Each value is cast straight back to its DTO field, and the event time is
                        // converted to local time.
                        foreach (DataRow fesRow in remoteResult.Data.Rows)
                        {
                            if (isQueryCancelled.Invoke())
                            {
                                cts.Cancel();
                                break;      //checking all data is time consuming. To stop, need to check every row. Break instead checking rows.
                            }

                            var searchDto = new PersonFaceVectorSearchDto();
                            searchDto.Guid = fesRow["Guid"].ToString();
                            searchDto.ObjectId = (Int64)fesRow["ObjectId"];
                            searchDto.CameraName = fesRow["CameraName"].ToString();
                            searchDto.EventDateTime = ((DateTime)fesRow["EventTime"]).ToLocalTime();
                            searchDto.Similarity = (float)fesRow["Similarity"];
                            searchDto.ChildGuid = fesRow["ChildGuid"].ToString();
                            searchDto.HasReID = (bool)fesRow["HasReID"] ? 1 : 0;
                            searchDto.ChildFrontalScore = (int)fesRow["ChildFrontalScore"];
                            searchDto.DisableFaceEvents = (bool)fesRow["DisableFaceEvents"];
                            searchDto.CustomTag = fesRow["CustomTag"].ToString();
                            searchDto.PersonSimilarity = (float)fesRow["PersonSimilarity"];
                            searchDto.FaceSimilarity = (float)fesRow["FaceSimilarity"];
                            searchDto.QueryType = (int)fesRow["QueryType"];
                            searchDto.Gender = (int)fesRow["Gender"];
                            searchDto.PersonGender = (int)fesRow["GenderPerson"];
                            searchDto.FaceGender = (int)fesRow["GenderFace"];
                            // A null feature column becomes an empty array, so later code never
                            // sees a null person or face vector from a remote row.
                            searchDto.ReIDFeaturesPerson = !fesRow.IsNull("ReIDFeaturesPerson") ? (float[])fesRow["ReIDFeaturesPerson"] : new float[0];
                            searchDto.ReIDFeaturesFace = !fesRow.IsNull("ReIDFeaturesFace") ? (float[])fesRow["ReIDFeaturesFace"] : new float[0];

                            //split these two
                            var resultCandidateType = (ReportResultCandidateType)Convert.ToInt32(fesRow["ReportResultCandidateType"]);
                            if (resultCandidateType == ReportResultCandidateType.MainQueryResult)
                            {
                                mainQueryResultList.Add(searchDto);
                            }
                            else if (resultCandidateType == ReportResultCandidateType.SubQueryCandidates)
                            {
                                subqueryCandidateListFromFaceTable.Add(searchDto);
                            }
                        }

                        if (m_logger.IsDebugEnabled)
                        {
                            var builder = new StringBuilder();
                            builder.Append($"id: {queryId} Main query - compared and sorted after frderation {mainQueryResultList.Count} events");
                            builder.Append($"\n Sub query candidates - compared and sorted after frderation {subqueryCandidateListFromFaceTable.Count} events");

                            m_logger.WriteDebug(builder.ToString());
                        }
                    }
                }

                // The columns match the names read from remote rows above. A table built by one
                // directory can therefore be read by another through the forwarding path.
                DataSet newDs = new DataSet();
                DataTable newTable = new DataTable();
                newDs.Tables.Add(newTable);
                newTable.Columns.Add("Guid", typeof(Guid));
                newTable.Columns.Add("ObjectId", typeof(Int64));
                newTable.Columns.Add("CameraName", typeof(Guid));
                // Event times are stored with UTC mode in the returned table.
                newTable.Columns.Add("EventTime", typeof(DateTime)).DateTimeMode = DataSetDateTime.Utc;
                newTable.Columns.Add("Similarity", typeof(float));
                newTable.Columns.Add("ChildGuid", typeof(Guid));
                newTable.Columns.Add("HasReID", typeof(bool));
                newTable.Columns.Add("ChildFrontalScore", typeof(Int32));
                newTable.Columns.Add("DisableFaceEvents", typeof(bool));
                newTable.Columns.Add("CustomTag", typeof(string));
                newTable.Columns.Add("PersonSimilarity", typeof(float));
                newTable.Columns.Add("FaceSimilarity", typeof(float));
                newTable.Columns.Add("QueryType", typeof(int));
                newTable.Columns.Add("Gender", typeof(int));
                newTable.Columns.Add("GenderPerson", typeof(int));
                newTable.Columns.Add("GenderFace", typeof(int));
                newTable.Columns.Add("ReIDFeaturesPerson", typeof(float[]));
                newTable.Columns.Add("ReIDFeaturesFace", typeof(float[]));
                newTable.Columns.Add("ReportResultCandidateType", typeof(int));

                // Main results and sub query candidates are written by identical loops. The only
                // difference is the ReportResultCandidateType each row is stamped with, so any
                // column change must be made in both loops.
                foreach (var eventImgState in mainQueryResultList)
                {
                    DataRow newRow = newTable.NewRow();
                    newRow["Guid"] = eventImgState.Guid;
                    newRow["ObjectId"] = eventImgState.ObjectId;
                    newRow["CameraName"] = eventImgState.CameraName;
                    newRow["EventTime"] = eventImgState.EventDateTime;
                    newRow["Similarity"] = eventImgState.Similarity;
                    // With face events disabled, the child GUID becomes the empty GUID, the
                    // frontal score −1, face similarity and face gender 0, and the face vector
                    // null. The overall gender then comes from the person gender.
                    newRow["ChildGuid"] = !disableFaceEvents ? eventImgState.ChildGuid : Guid.Empty.ToString();
                    newRow["HasReID"] = eventImgState.HasReID == 1;
                    newRow["ChildFrontalScore"] = disableFaceEvents ? -1 : eventImgState.ChildFrontalScore;
                    // This column always reflects this directory's setting, even for rows copied
                    // from a remote result that carried its own value.
                    newRow["DisableFaceEvents"] = disableFaceEvents;
                    newRow["CustomTag"] = eventImgState.CustomTag;
                    newRow["PersonSimilarity"] = eventImgState.PersonSimilarity;
                    newRow["FaceSimilarity"] = disableFaceEvents ? 0f : eventImgState.FaceSimilarity;
                    newRow["QueryType"] = eventImgState.QueryType;
                    newRow["Gender"] = disableFaceEvents ? eventImgState.PersonGender : eventImgState.Gender;
                    newRow["GenderPerson"] = eventImgState.PersonGender;
                    newRow["GenderFace"] = disableFaceEvents ? 0 : eventImgState.FaceGender;
                    newRow["ReIDFeaturesPerson"] = eventImgState.ReIDFeaturesPerson;
                    newRow["ReIDFeaturesFace"] = disableFaceEvents ? null : eventImgState.ReIDFeaturesFace;
                    newRow["ReportResultCandidateType"] = ReportResultCandidateType.MainQueryResult;

                    newTable.Rows.Add(newRow);
                }

                foreach (var eventImgState in subqueryCandidateListFromFaceTable)
                {
                    DataRow newRow = newTable.NewRow();
                    newRow["Guid"] = eventImgState.Guid;
                    newRow["ObjectId"] = eventImgState.ObjectId;
                    newRow["CameraName"] = eventImgState.CameraName;
                    newRow["EventTime"] = eventImgState.EventDateTime;
                    newRow["Similarity"] = eventImgState.Similarity;
                    newRow["ChildGuid"] = !disableFaceEvents ? eventImgState.ChildGuid : Guid.Empty.ToString();
                    newRow["HasReID"] = eventImgState.HasReID == 1;
                    newRow["ChildFrontalScore"] = disableFaceEvents ? -1 : eventImgState.ChildFrontalScore;
                    newRow["DisableFaceEvents"] = disableFaceEvents;
                    newRow["CustomTag"] = eventImgState.CustomTag;
                    newRow["PersonSimilarity"] = eventImgState.PersonSimilarity;
                    newRow["FaceSimilarity"] = disableFaceEvents ? 0f : eventImgState.FaceSimilarity;
                    newRow["QueryType"] = eventImgState.QueryType;
                    newRow["Gender"] = disableFaceEvents ? eventImgState.PersonGender : eventImgState.Gender;
                    newRow["GenderPerson"] = eventImgState.PersonGender;
                    newRow["GenderFace"] = disableFaceEvents ? 0 : eventImgState.FaceGender;
                    newRow["ReIDFeaturesPerson"] = eventImgState.ReIDFeaturesPerson;
                    newRow["ReIDFeaturesFace"] = disableFaceEvents ? null : eventImgState.ReIDFeaturesFace;
                    newRow["ReportResultCandidateType"] = ReportResultCandidateType.SubQueryCandidates;

                    newTable.Rows.Add(newRow);
                }

                // Local and remote results are sent together in one call with no error type.
                // Nothing is sent incrementally before this point.
                sendQueryResultBatch.Invoke(newDs, true, new QueryResultError { ErrorType = ErrorType.None });

                // The table is emptied only after the callback returns.
                newTable.Columns.Clear();
                newTable.Rows.Clear();
                newDs.Tables.Clear();
            }

            // This line is also reached after a cancellation, because a cancelled loop still falls
            // through to building and sending the table.
            m_logger.WriteDebug($"id: {queryId} GetMainQueryFederateCustomQuery completed");
        }
    }
}
