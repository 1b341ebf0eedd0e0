/*
 * Runs one step of a federated person re-identification search from a serialized similarity-search
 * filter, either answering on this server or relaying the query to the federation roots that own
 * the main query camera. The local answer searches the main query camera's recent events for a
 * proxy face. A proxy face is a high-similarity person sighting whose face vector can stand in for
 * the query's. If none qualifies, gender determination is used instead, and the outcome goes back
 * as a single-row table. The relay path rewrites the filter, awaits the federated query and
 * forwards its table. Cancellation is polled through the caller's delegate and turned into a token
 * shared by the database search and gender determination.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Text;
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
using PriviTec;
using PriviTec.Log;
using PriviTec.Models;
using NLog;

namespace AICameraServer.Reports
{
    public partial class AICameraReportProcessor
    {
        /// <summary>
        /// Results leave only through sendQueryResultBatch, at most once per call and always
        /// flagged as the final batch. Early returns, a null federation result, and the case where
        /// neither branch applies send nothing.
        /// </summary>
        public async Task GetProxyFaceFederateCustomQuery(CustomQuery query, Func<bool> isQueryCancelled,
            SendQueryResultBatch sendQueryResultBatch, Guid pluginGuid, Guid queryId)
        {
            m_logger.WriteDebug($"id: {queryId} Started");

            // Cancellation is polled here once before any work; after this it is only polled
            // inside the proxy-face candidate loop.
            if (isQueryCancelled.Invoke())
            {
                return;
            }

            // Deserialize the filter data from the query
            GenetecSimilaritySearchFilter m_filter = null;
            // With no filter data a default filter is used, and it must still pass the mandatory
            // person check below.
            if (query.FilterData != null)
            {
                m_filter =
                    SerializationHelper.DeserializeFromString<GenetecSimilaritySearchFilter>(query
                        .FilterData);
            }
            else
            {
                m_filter = new GenetecSimilaritySearchFilter();
            }

            if (!m_filter.IsCheckedPerson)
            {
                m_logger.WriteError(
                    $"id: {queryId} Person filter check is mandatory - query aborted");
                // Person filter check is mandatory. Abort the query immediately
                return;
            }
            
            GENDER selectedGender = (GENDER)m_filter.SelectedGender;
            int frontalScoreThresholdForMainQuery = m_filter.FrontalScoreThresholdForMainQuery;
            float[] ReIDFeaturesPerson = m_filter.ReIDFeaturesPerson;
            float[] ReIDFeaturesFace = m_filter.ReIDFeaturesFace;
            String mainQueryKeyImageGuid = m_filter.MainQueryKeyImageGuid;
            // EventDateTimeOfMainQuery is read as a tick count and pinned to UTC, so the
            // proxy-face search window derived from it is in UTC.
            DateTime eventDateTimeOfMainQuery = new DateTime(m_filter.EventDateTimeOfMainQuery, DateTimeKind.Utc);
            Guid cameraOfMainQuery = m_filter.CameraOfMainQuery;
            int genderCnt = m_filter.TopValueCountForGender;

            string myDirectoryID = GetDirectoryID();
            // This method stamps PluginSender with this directory's ID before relaying. A query
            // carrying that ID is therefore this server's own relay and is dropped without a
            // result.
            if (m_filter.PluginSender == myDirectoryID)
            {
                m_logger.WriteDebug($"id: {queryId} Query skipped - sender directory matches current directory (not federated)");
                //이건 내가 보낸 페더레이트 query. 
                return;
            }

            List<Guid> listLocalFederationCamera = new List<Guid>();
            Dictionary<Guid, List<Guid>> dicRootCameras = new Dictionary<Guid, List<Guid>>();

            // Each root is classified by its first camera only. If that camera cannot be resolved
            // as a Camera, the whole root is ignored. Otherwise all of the root's cameras go to
            // one side. Synchronised cameras mark a root as remote, and the others are treated as
            // local.
            foreach (var keyValuePair in m_filter.CameraGuidsByFederateRoot)
            {
                m_logger.WriteTrace(
                    $"id: {queryId} Federation root GUID: {keyValuePair.Key}");
                var cam = m_engine.GetEntity(keyValuePair.Value.FirstOrDefault()) as Camera;
                if (cam != null)
                {
                    m_logger.WriteTrace(
                        $"id: {queryId} Federation camera: {cam.Guid}, ownerRoleType: {cam.OwnerRoleType}");

                    if (cam.Synchronised)
                    {
                        m_logger.WriteTrace(
                            $"id: {queryId} Federation camera belongs to other server");
                        dicRootCameras.Add(keyValuePair.Key, keyValuePair.Value);
                    }
                    else
                    {
                        m_logger.WriteTrace(
                            $"id: {queryId} Federation camera belongs to this server");
                        listLocalFederationCamera.AddRange(keyValuePair.Value);
                    }
                }
            }

            // The plugin role's configuration supplies the activated camera list. With no role or
            // no configuration, config stays null, validCameraGuid stays empty and the local
            // branch cannot run.
            var role = m_engine.GetEntity(pluginGuid) as Role;
            PluginConfig config = null;
            if (role?.SpecificConfiguration != null)
            {
                config =
                    SerializationHelper.DeserializeFromString<PluginConfig>(
                        role.SpecificConfiguration);
            }

            // Returning here ends the query without sending any batch.
            if (IsFaceReIDBlocked(config))
            {
                return;
            }

            List<Guid> validCameraGuid = new List<Guid>();

            bool validCamera = false;

            // Only cameras with REIDPersonMode On enter the pool. validCamera needs the main query
            // camera itself in it. validCameraGuid keeps the requested local cameras that are also
            // pooled; for example, local cameras A and B with only B on gives [B].
            if (config?.lstActivateCamera != null)
            {
                // 필터링된 Pool (Identify 대상 카메라 목록)
                var searchCameraPool = new HashSet<Guid>(
                    config.lstActivateCamera
                        .Where(x => x.REIDPersonMode == REIDPersonMode.On)
                        .Select(x => x.Guid)
                );
                validCamera = searchCameraPool.Any(x => x == cameraOfMainQuery);
                if (!validCamera)
                {
                    m_logger.WriteDebug($"id: {queryId} NO main query camera out of plugin cameras in this site");
                }
                validCameraGuid = listLocalFederationCamera
                    .Where(localCam => searchCameraPool.Contains(localCam))
                    .ToList();
            }

            // The query continues when either the person vector or the face vector is non-empty;
            // it ends only when both are null or empty.
            if (m_filter.ReIDFeaturesPerson == null || m_filter.ReIDFeaturesPerson.Length == 0)
            {
                if (m_filter.ReIDFeaturesFace == null || m_filter.ReIDFeaturesFace.Length == 0)
                {
                    m_logger.WriteDebug($"id: {queryId} NO ReIDFeatures from filter");
                    return;
                }
            }


            bool haveMainQueryDateCamera = false;
            // True when the main query camera belongs to a remote root, which the relay branch
            // requires.
            if (dicRootCameras.Values.SelectMany(x => x).Contains(cameraOfMainQuery))
            {
                haveMainQueryDateCamera = true;
            }

            // The token is passed to the candidate search and to DetermineGender; it is cancelled
            // only from inside the candidate loop.
            using var cts = new CancellationTokenSource();

            int TopValueCount = m_filter.TopValueCount;

            // proxy face 관련 변수
            bool isProxyFaceValid = false;
            float[] modifyReIDFeaturesFace = null;
            AICameraReportProcessor.GenderDeterminationCallSite genderDeterminationCallSite = GenderDeterminationCallSite.None;

            // 로컬 카메라 중 REIDident 옵션이 True인 카메라가 하나라도 존재하는지 확인.
            if (validCameraGuid.Any() && validCamera)
            {
                // Returns whether a proxy face should be searched for, plus the start and end of
                // the search window.
                var (needCheckProxyFace, startDate, endDate) = NeedCheckProxyFace(ReIDFeaturesPerson, ReIDFeaturesFace, eventDateTimeOfMainQuery);
                // valid proxy face는 person 30개만 가지고 제공됨.
                PersonFaceVectorSearchDto validProxyFace = null;

                m_logger.WriteDebug($"[proxy_face] Need to check proxy face candidates: {needCheckProxyFace}");
                if (needCheckProxyFace)
                {
                    // Candidates come only from the main query camera inside that window, with
                    // TopValueCount passed for both limits.
                    List<Guid> cameras = new List<Guid> { cameraOfMainQuery };
                    List<PersonFaceVectorSearchDto> proxyFaceCandidateList = new List<PersonFaceVectorSearchDto>();
                    var stopwatchInitTime = new Stopwatch();
                    stopwatchInitTime.Start();

                    foreach (var (localDate, federationDate) in m_dbManager.GetReIDEventsVectorWithFiltersWithoutBestshot(cameras, startDate, endDate, m_filter, TopValueCount, TopValueCount, cts.Token, false, needCheckProxyFace))
                    {
                        foreach (var eventVectorVal in localDate)
                        {
                            if (isQueryCancelled.Invoke())
                            {
                                // Cancelling signals the enumeration that received cts.Token; the
                                // break leaves only the inner loop.
                                cts.Cancel();
                                break;
                            }

                            proxyFaceCandidateList.Add(eventVectorVal.ToSearchDto());
                        }
                        if (m_logger.IsDebugEnabled)
                        {
                            var logMessage = new StringBuilder();
                            logMessage.Append($"id: {queryId} Proxy face query - compared and sorted {localDate.Count} events");
                            m_logger.WriteDebug(logMessage.ToString());
                        }
                    }

                    // Sorting first lets the TakeWhile below stop at the first similarity under
                    // 0.8. For example, 0.95, 0.79, 0.9 and 0.82 become 0.95, 0.9, 0.82, and the
                    // cut happens before 0.79.
                    proxyFaceCandidateList = proxyFaceCandidateList
                        .OrderByDescending(x => x.Similarity)
                        .ToList();

                    stopwatchInitTime.Stop();

                    if (m_logger.IsDebugEnabled)
                    {
                        var logMessage = new StringBuilder();
                        logMessage.Append($"id: {queryId} Proxy face query completed: {proxyFaceCandidateList.Count} results, Time elapsed: {stopwatchInitTime.ElapsedMilliseconds}ms");
                        m_logger.WriteDebug(logMessage.ToString());
                    }

                    // similarity가 0.8 이상인 데이터만 추출
                    proxyFaceCandidateList = proxyFaceCandidateList
                        .TakeWhile(x => x.Similarity >= 0.8)
                        .ToList();

                    // Candidates whose frontal score is below the main query's threshold are
                    // dropped before ranking.
                    List<PersonFaceVectorSearchDto> genderList = proxyFaceCandidateList
                        .Where(x => x.ChildFrontalScore >= frontalScoreThresholdForMainQuery)
                        .ToList();

                    // This only logs and changes nothing. It fires when the candidate list reached
                    // TopValueCount but fewer than thirty candidates passed the frontal threshold.
                    if (proxyFaceCandidateList.Count >= TopValueCount && genderList.Count < 30)
                    {
                        m_logger.WriteDebug($"[proxy_face] the number of proxy face list({proxyFaceCandidateList.Count}) >= {TopValueCount}" +
                            $"and candidate list({genderList.Count}) < {30}");
                    }
                    // Score example: similarity 0.9 with frontal 70 scores 160, while 0.85 with
                    // frontal 80 scores 165 and ranks higher. Ties fall to the higher frontal
                    // score, then the newer event.
                    genderList = genderList
                        .Select(x => (
                            Item: x,
                            ImportanceScore: (x.Similarity * 100d) + x.ChildFrontalScore
                        ))
                        .OrderByDescending(tuple => tuple.ImportanceScore)                              // 1. Similarity*100 + FrontalScore (높은 순 정렬)
                        .ThenByDescending(tuple => tuple.Item.ChildFrontalScore)             // 2. FrontalScore (높은 순 정렬)
                        .ThenByDescending(tuple => tuple.Item.EventDateTime)                 // 3. EventDateTime (최신 순 정렬)
                        .Select(tuple => tuple.Item)                                        // 데이터 추출
                        .Take(30)                                        // 상위 30개 추출
                        .ToList();

                    isProxyFaceValid = false;
                    // 30개 데이터 모두 vector_face가 없거나, vector_person의 similarity가 0.8 이하이거나. 
                    if (genderList.Any())
                    {
                        // The top-ranked candidate is the one tested. IsProxyFaceApplicable also
                        // returns the face vector to use. Its gender value is discarded here, and
                        // the gender is later read from the candidate itself.
                        validProxyFace = genderList.First();

                        var (isValid, newFaceFeature, gender) = IsProxyFaceApplicable(genderList, validProxyFace, mainQueryKeyImageGuid);
                        isProxyFaceValid = isValid;
                        modifyReIDFeaturesFace = newFaceFeature;
                        validProxyFace = isProxyFaceValid ? validProxyFace : null;
                    }

                    // This list collects the 0.8+ candidates whose ComparedFaceGuid is null,
                    // equals the string of new Guid(), or equals their own ChildGuid. It is built
                    // from all of those candidates, not just the ranked thirty.
                    var noSimilarityList = proxyFaceCandidateList
                        .Where(x => x.ComparedFaceGuid == null
                        || x.ComparedFaceGuid == new Guid().ToString()
                        || x.ChildGuid == x.ComparedFaceGuid)
                        .ToList();

                    if (isProxyFaceValid)
                    {
                        // A proxy face must pass both IsProxyFaceApplicable and IsProxyFaceValid.
                        // Failing either clears validProxyFace, so no candidate is reported.
                        isProxyFaceValid = IsProxyFaceValid(noSimilarityList, validProxyFace, mainQueryKeyImageGuid);
                        validProxyFace = isProxyFaceValid ? validProxyFace : null;
                    }
                    else
                    {
                        isProxyFaceValid = false;
                        // This branch only writes debug messages; the result is already invalid.
                        if (m_logger.IsDebugEnabled)
                        {
                            if (!noSimilarityList.Any())
                            {
                                m_logger.WriteDebug($"[proxy_face] No person with similarity over 0.8 in gender queue");
                            }
                            else if (!genderList.Any())
                            {
                                m_logger.WriteDebug($"[proxy_face] No person has face among the 0.8+ similarity candidates");
                            }
                        }
                    }
                }

                if (isProxyFaceValid)
                {
                    // The proxy face's vector replaces the query's face vector, and the gender is
                    // taken from the proxy candidate instead of the filter.
                    m_filter.ReIDFeaturesFace = modifyReIDFeaturesFace;
                    ReIDFeaturesFace = m_filter.ReIDFeaturesFace;
                    selectedGender = (GENDER)validProxyFace.Gender;
                }
                else if (needCheckProxyFace && !isProxyFaceValid)
                {

                    // DetermineGender runs only when a proxy face was searched for and none
                    // qualified. When no search was needed, the filter's gender and call site None
                    // are reported unchanged.
                    selectedGender = DetermineGender(cameraOfMainQuery, eventDateTimeOfMainQuery, selectedGender, 
                        ReIDFeaturesPerson, ReIDFeaturesFace, frontalScoreThresholdForMainQuery, genderCnt, mainQueryKeyImageGuid, cts.Token);
                    genderDeterminationCallSite = GenderDeterminationCallSite.AtNoValidProxyFace;

                    m_logger.WriteDebug($"Gender filter set by gender determination (no valid proxy face): {selectedGender}");
                }

                // 테이블 출력
                var dataSet = new DataSet();
                // A single row carries the outcome. validProxyFace is null whenever no valid proxy
                // face was found, and that null is what gets serialized into ProxyFaceCandidate.
                var dataTable = new DataTable();
                dataSet.Tables.Add(dataTable);
                dataTable.Columns.Add("IsProxyFaceValid", typeof(bool));
                dataTable.Columns.Add("ReIDFeaturesFace", typeof(float[]));
                dataTable.Columns.Add("ProxyFaceCandidate", typeof(string));
                dataTable.Columns.Add("SelectedGender", typeof(int));
                dataTable.Columns.Add("GenderDeterminationCallSite", typeof(int));

                var row = dataTable.NewRow();
                row["IsProxyFaceValid"] = isProxyFaceValid;

                row["ReIDFeaturesFace"] = ReIDFeaturesFace;
                row["SelectedGender"] = selectedGender;
                row["GenderDeterminationCallSite"] = genderDeterminationCallSite;

                row["ProxyFaceCandidate"] = SerializationHelper.SerializeToString(validProxyFace);

                dataTable.Rows.Add(row);
                // The row is sent as the final batch with a Success error type; the table and set
                // are cleared only after the callback returns.
                sendQueryResultBatch(dataSet, true, new QueryResultError { ErrorType = ErrorType.Success });
                dataTable.Columns.Clear();
                dataTable.Rows.Clear();
                dataSet.Tables.Clear();
            }
            else if (dicRootCameras.Any() && haveMainQueryDateCamera && IsMainPlugin(pluginGuid) && !query.QueryEntities.Any())
            {
                // Relaying requires that remote roots exist, that the main camera is among them,
                // that this is the main plugin and that the query names no entities. The stamped
                // sender makes a receiving server that is this directory skip it, and the camera
                // map is cut down to the remote roots only.
                m_filter.PluginSender = myDirectoryID;
                m_filter.CameraGuidsByFederateRoot = new SerializableDictionary<Guid, List<Guid>>(dicRootCameras);

                // The call is awaited with this same proxy-face federate query type, addressed to
                // every remote root key and carrying the rewritten filter serialized as text.
                QueryCompletedEventArgs federationResult = await CustomQueryAsync(queryId, Globals.ReID2ndSearchProxyFaceFederateQuery, query,
                    SerializationHelper.SerializeToString(m_filter), dicRootCameras.Keys.ToList());

                // A missing result or table is only logged, and the caller receives no batch.
                if (federationResult?.Data?.Rows == null)
                {
                    m_logger.WriteError($"id: {queryId} Federation result or its properties is null");
                }
                else
                {
                    // The remote table is wrapped in a new DataSet and forwarded as the final
                    // batch, with the error state taken from the federation result.
                    QueryResultError queryResultError = GetQueryResultError(federationResult);
                    var federationDataSet = new DataSet();
                    federationDataSet.Tables.Add(federationResult.Data);
                    sendQueryResultBatch(federationDataSet, true, queryResultError);
                }
            }

            // This is reached after the local answer, the relay, or neither; the early returns
            // above skip it.
            m_logger.WriteDebug($"id: {queryId} GetProxyFaceFederateCustomQuery completed");
        }
    }
}
