/*
 * Answers a federated person re-identification sub-query. It reads the similarity filter, stops
 * when the person check is off or this server sent the query, and splits each federation root's
 * cameras into local and remote groups. Local cameras with REID Person mode on are searched in the
 * database over a window of at least about 12 hours. The main plugin forwards the remote groups as
 * a further custom query. All rows are merged into one DataTable and sent in a single batch, with
 * face data masked when face REID is blocked. Private helpers choose face-based sub-query
 * candidates, grade face similarity, count genders and compare clothing colours packed in hex
 * custom tags.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Text;
using Genetec.Sdk;
using Genetec.Sdk.Entities;
using Genetec.Sdk.Entities.Utilities;
using Genetec.Sdk.Queries;
using ObmeLia.Persistence.Contracts;
using ObmeLia.Persistence.Models;
using PriviTec.Log;
using PriviTec.Models;
using static AICameraServer.Modules.QueryManager;
using System.Diagnostics;
using NLog;

using LogManager = NLog.LogManager;
using ObmeLia.Persistence.Helpers;
using AICameraCommon.Filters;
using AICameraCommon;

namespace AICameraServer.Reports
{
    public partial class AICameraReportProcessor
    {
        /// <summary>
        /// 연합(Federation) 서브 쿼리 처리 메서드
        ///
        /// 처리 순서:
        /// 0. isQueryCancelled 콜백을 호출하여 쿼리 취소 여부 확인
        /// 1. 필터 역직렬화 (person 체크는 필수)
        /// 2. 요청 서버(PluginSender)가 현재 디렉터리이면 종료
        /// 3. 연합 루트별 카메라를 로컬/원격 서버 카메라로 분류
        /// 4. 플러그인 설정에 따라 얼굴 REID 차단, REID Person 모드가 활성화된 로컬 카메라만 검색 대상
        /// 5. 검색 특징점이 없으면 종료
        /// 6. 시간 범위가 12h 미만이면 확장 후 DB 검색
        /// 7. 메인 플러그인이면 원격 서버 카메라에 대해 연합 쿼리 실행
        /// 8. 결과를 DataTable로 변환하여 전송
        ///
        /// NOTE: isQueryCancelled 콜백으로 취소가 확인되면 해당 단계의 처리를 중단한다.
        /// </summary>
        /// <param name="query">엔진이 생성하고 플러그인이 처리하는 쿼리</param>
        /// <param name="isQueryCancelled">쿼리 취소 여부를 확인하는 콜백</param>
        /// <param name="sendQueryResultBatch">결과를 전송하는 콜백</param>
        /// <param name="pluginGuid">쿼리를 처리하는 플러그인 GUID</param>
        /// <param name="queryId">쿼리 ID</param>
        /// <returns></returns>
        public async Task GetSubQueryFederateCustomQuery(CustomQuery query, Func<bool> isQueryCancelled, SendQueryResultBatch sendQueryResultBatch, Guid pluginGuid, Guid queryId)
        {
            m_logger.WriteDebug($"id: {queryId} Started");

            // Every early return in this method leaves before sendQueryResultBatch, so a cancelled
            // or rejected query sends no result batch at all.
            if (isQueryCancelled())
                return;

            //1. 필터 역직렬화
            GenetecSimilaritySearchFilter? filter = null;

            // Missing filter data yields a default-constructed filter, which then has to pass the
            // same person check as a deserialized one.
            if (query.FilterData != null)
            {
                filter = SerializationHelper.DeserializeFromString<GenetecSimilaritySearchFilter>(query.FilterData);

            }
            else
            {
                filter = new GenetecSimilaritySearchFilter();
            }

            //2. background sub query는 person이 활성화된 필터에서만 진행함
            if (!filter.IsCheckedPerson)
            {
                // Only person-enabled filters are served; the query ends here without a result
                // batch.
                m_logger.WriteError($"id: {queryId} Person filter check is mandatory - query aborted");
                return;
            }

            // Used as the initial capacity of the result list and passed twice as a limit to the
            // database search; it does not cap the rows added later from the federated query.
            var topValueCount = filter.TopValueCount;

            //3. 로컬/원격 서버 카메라 분류
            var localCameraList = new List<Guid>();
            Dictionary<Guid, List<Guid>> remoteCameraList = new Dictionary<Guid, List<Guid>>();

            // Paired with the forwarding step below, which stamps this directory ID into
            // PluginSender, so a query this server sent out is not processed again when it comes
            // back here.
            string localServerDirID = GetDirectoryID();


            if (filter.PluginSender == localServerDirID)
            {
                m_logger.WriteDebug($"id: {queryId} Query skipped - sender directory matches current directory (not federated)");
                return;
            }

            // Each root's cameras are classified together, judged only by the first camera in its
            // list; if that GUID does not resolve to a Camera, the root's cameras are left out of
            // both groups.
            foreach (var byFederateRootCameras in filter.CameraGuidsByFederateRoot)
            {
                m_logger.WriteTrace($"id: {queryId} Federation root GUID: {byFederateRootCameras.Key}");


                if (m_engine.GetEntity(byFederateRootCameras.Value.FirstOrDefault()) is Camera federateCamera)
                {
                    m_logger.WriteTrace($"id: {queryId} Federation camera: {federateCamera.Guid}, ownerRoleType: {federateCamera.OwnerRoleType}");

                    // A synchronised camera is a mirror of another server's camera, so the whole
                    // list stays keyed by its root for forwarding; local cameras are flattened
                    // into one list because they are all searched in one database call.
                    if (federateCamera.Synchronised)
                    {
                        m_logger.WriteTrace($"id: {queryId} Federation camera belongs to other server");
                        remoteCameraList.Add(byFederateRootCameras.Key, byFederateRootCameras.Value);
                    }
                    else
                    {
                        m_logger.WriteTrace($"id: {queryId} Federation camera belongs to this server");
                        localCameraList.AddRange(byFederateRootCameras.Value);
                    }
                }
            }

            //4. 플러그인 설정 불러오기
            Role? pluginRole = m_engine.GetEntity(pluginGuid) as Role;
            // Stays null when the role is not found or has no specific configuration; the later
            // accesses use null-conditional checks for this case.
            PluginConfig pluginConfig = null;
            if (pluginRole?.SpecificConfiguration != null)
            {
                pluginConfig = SerializationHelper.DeserializeFromString<PluginConfig>(pluginRole.SpecificConfiguration);

            }
            var disableFaceEvents = false;

            // 얼굴 REID 차단
            if (IsFaceReIDBlocked(pluginConfig))
            {
                filter.ReIDFeaturesFace = null;
                disableFaceEvents = true;
            }

            var mustSearchCameraGuids = new List<Guid>();

            // Without a config or its camera list, mustSearchCameraGuids stays empty and no local
            // search runs. Example: local cameras [A, B, C] with Person mode on for {B, C, D}
            // gives [B, C].
            if (pluginConfig?.lstActivateCamera != null)
            {
                // SearchCameraPool: REID Person 모드가 활성화된 카메라 GUID 집합
                  var searchCameraPool = new HashSet<Guid>(pluginConfig.lstActivateCamera
                      .Where(x => x.REIDPersonMode == REIDPersonMode.On)
                      .Select(x => x.Guid));

                  // Keeps the order of localCameraList; a GUID listed under two roots would appear
                  // twice here.
                  mustSearchCameraGuids = localCameraList.Where(localCam => searchCameraPool.Contains(localCam)).ToList();
            }
            

            //5. 검색 특징점이 없으면 처리 중지
            if ((filter.ReIDFeaturesPerson == null || filter.ReIDFeaturesPerson.Length == 0)
                && (filter.ReIDFeaturesFace == null || filter.ReIDFeaturesFace.Length == 0))
            {
                m_logger.WriteDebug($"id: {queryId} NO ReIDFeatures from filter");
                return;
            }

            //6. 검색 대상 시간 범위
            DateTime fromDate = (DateTime)query.TimeRange.DateTime;
            DateTime toDate;
            try
            {
                // A null TimeSpan fails its cast and an overflowing sum throws; either way the
                // window becomes the last 365 days in UTC instead.
                toDate = query.TimeRange.DateTime.Add((TimeSpan)query.TimeRange.TimeSpan);
            } catch(Exception)
            {
                fromDate = DateTime.UtcNow.AddDays(-365);
                toDate = DateTime.UtcNow;
            }
            

            // originalFromDate/originalToDate 보존 — 아래 확장 후에도 원본 유지
            var originalFromDate = fromDate;
            var originalToDate = toDate;

            // 시간 범위 확장: 최소 12h 보장
            var actualTimeSpan = toDate - fromDate;
            // The missing hours are floored, then half is added on each side, with an odd hour
            // split as 30 minutes per side. Example: 5h gives missing 7, so 3h30m per side and 12h
            // in total. 7.4h gives missing floor(4.6) = 4, so 2h per side and 11.4h in total,
            // slightly under 12h.
            if (actualTimeSpan.TotalHours < 12)
            {
                int missingHours = (int)Math.Floor(12 - actualTimeSpan.TotalHours);
                int expandHours = missingHours / 2;
                int expandMinutes = (missingHours % 2 == 1) ? 30 : 0;

                fromDate = fromDate.AddHours(-expandHours).AddMinutes(-expandMinutes);
                toDate = toDate.AddHours(expandHours).AddMinutes(expandMinutes);

                m_logger.WriteDebug($"id: {queryId} Query time span ({actualTimeSpan.TotalHours:F1}h) is less than {12}h. " +
                    $"Expanding search range by {expandHours}h + {expandMinutes}m before and after: " +
                    $"[{originalFromDate:yyyy-MM-dd HH:mm:ss} to {originalToDate:yyyy-MM-dd HH:mm:ss}] -> " +
                    $"[{fromDate:yyyy-MM-dd HH:mm:ss} to {toDate:yyyy-MM-dd HH:mm:ss}]");
            }

            // Its token goes to the database enumeration and is cancelled when isQueryCancelled
            // reports true during result processing.
            using var cts = new CancellationTokenSource();
            var subqueryIntermediate = new List<PersonFaceVectorSearchDto>(topValueCount);
            if (mustSearchCameraGuids.Any())
            {
                var stopWatch = new System.Diagnostics.Stopwatch();
                stopWatch.Start();
                if (m_logger.IsDebugEnabled)
                {
                    m_logger.WriteDebug($"Sub query search time range: {fromDate} to {toDate}");
                }
                // Only the first element of each returned pair is used. The break below leaves
                // just the inner loop; the outer enumeration sees the cancellation only through
                // the token.
                foreach (var (personVec, _) in m_dbManager.GetReIDEventsVectorWithFiltersWithoutBestshot(
                            mustSearchCameraGuids,
                            fromDate,
                            toDate,
                            filter,
                            topValueCount,
                            topValueCount,
                            cts.Token))
                {
                    foreach(var personVecItem in personVec)
                    {
                        if (isQueryCancelled())
                        {
                            cts.Cancel();
                            break;
                        }

                        var itemDto = personVecItem.ToSearchDto();
                        subqueryIntermediate.Add(itemDto);
                    }

                    
                    if (m_logger.IsDebugEnabled)
                    {
                        m_logger.WriteDebug($"id: {queryId} Sub query - processed {personVec.Count()} events");
                    }
                }
                stopWatch.Stop();
                if (m_logger.IsDebugEnabled)
                {
                    m_logger.WriteDebug($"id: {queryId} Sub query completed: {subqueryIntermediate.Count} results, " +
                        $"Time elapsed: {stopWatch.ElapsedMilliseconds}ms");
                }
            }

            //7. 원격(연합) 서버 카메라 쿼리 - FederateCustomQuery
            // The query has to be the main one (not a sub query from a federated one)
            if (remoteCameraList.Any() && IsMainPlugin(pluginGuid) && !query.QueryEntities.Any())
            {
                // The filter is changed in place before being re-serialized. The camera map now
                // holds only remote roots, so the receiving servers search just their own cameras.
                filter.PluginSender = localServerDirID;
                filter.CameraGuidsByFederateRoot = new SerializableDictionary<Guid, List<Guid>>(remoteCameraList);


                // The remote root GUIDs are the query targets. The await completes before the
                // local and remote rows are combined.
                var qr = await CustomQueryAsync(queryId ,Globals.ReID2ndSearchSubQueryFederateQuery, query,
                    SerializationHelper.SerializeToString(filter), remoteCameraList.Keys.ToList());

                // A null result is only logged; the local rows are still sent.
                if (qr == null || qr.Data == null || qr.Data.Rows == null)
                    m_logger.WriteError($"id: {queryId} Federation result or its properties is null");
                else
                {
                    var cntFederateResult = qr.Data.Rows.Count;

                    m_logger.WriteDebug($"id: {queryId} cntFederateResult : {cntFederateResult}");



                    // Each column is cast directly to its expected type, so a missing column or a
                    // DBNull in any of them throws. Only the two feature arrays are null-checked,
                    // and they fall back to empty arrays. EventTime is converted to local time.
                    foreach (DataRow federateResultImage in qr.Data.Rows)
                    {
                        if (isQueryCancelled())
                        {
                            cts.Cancel();
                            break;
                        }
                            
                        // Remote rows join subqueryIntermediate after the local ones, with no
                        // merge or de-duplication by Guid.
                        var subqueryFaceImage = new PersonFaceVectorSearchDto
                        {
                            Guid = federateResultImage["Guid"].ToString(),
                            ObjectId = (long)federateResultImage["ObjectId"],
                            CameraName = federateResultImage["CameraName"].ToString(),
                            EventDateTime = ((DateTime)federateResultImage["EventTime"]).ToLocalTime(),
                            Similarity = (float)federateResultImage["Similarity"],

                            // 자식 이벤트 Guid는 원본 값을 유지
                            ChildGuid = federateResultImage["ChildGuid"].ToString(),
                            
                            HasReID = (bool)federateResultImage["HasReID"] ? 1 : 0,
                            ChildFrontalScore = (int)federateResultImage["ChildFrontalScore"],
                            DisableFaceEvents = (bool)federateResultImage["DisableFaceEvents"],

                            //subQuery 결과에 대한 커스텀 문자
                            CustomTag = federateResultImage["CustomTag"].ToString(),
                            PersonSimilarity = (float)federateResultImage["PersonSimilarity"],
                            FaceSimilarity = (float)federateResultImage["FaceSimilarity"],
                            QueryType = (int)federateResultImage["QueryType"],
                            Gender = (int)federateResultImage["Gender"],

                            PersonGender = (int)federateResultImage["GenderPerson"],
                            FaceGender = (int)federateResultImage["GenderFace"],
                            ReIDFeaturesPerson = !federateResultImage.IsNull("ReIDFeaturesPerson")
                                ? (float[])federateResultImage["ReIDFeaturesPerson"]
                                : new float[0],
                            ReIDFeaturesFace = !federateResultImage.IsNull("ReIDFeaturesFace")
                                ? (float[])federateResultImage["ReIDFeaturesFace"]
                                : new float[0],
                        };

                        subqueryIntermediate.Add(subqueryFaceImage);
                    }
                }
            }

            //8. DataTable 변환 및 전송
            var ds = new DataSet();
            var resultTable = new DataTable();
            ds.Tables.Add(resultTable);
            resultTable.Columns.Add("Guid", typeof(Guid));
            resultTable.Columns.Add("ObjectId", typeof(long));
            resultTable.Columns.Add("CameraName", typeof(Guid));
            resultTable.Columns.Add("EventTime", typeof(DateTime)).DateTimeMode = DataSetDateTime.Utc;
            resultTable.Columns.Add("Similarity", typeof(float));

            resultTable.Columns.Add("ChildGuid", typeof(Guid));
            resultTable.Columns.Add("HasReID", typeof(bool));
            resultTable.Columns.Add("ChildFrontalScore", typeof(int));
            resultTable.Columns.Add("DisableFaceEvents", typeof(bool));
            resultTable.Columns.Add("CustomTag", typeof(string));

            resultTable.Columns.Add("PersonSimilarity", typeof(float));
            resultTable.Columns.Add("FaceSimilarity", typeof(float));

            resultTable.Columns.Add("QueryType", typeof(int));
            resultTable.Columns.Add("Gender", typeof(int));
            resultTable.Columns.Add("GenderPerson", typeof(int));
            resultTable.Columns.Add("GenderFace", typeof(int));


            resultTable.Columns.Add("ReIDFeaturesPerson", typeof(float[]));
            resultTable.Columns.Add("ReIDFeaturesFace", typeof(float[]));


            // Each collected DTO becomes one row, local results first and then remote ones, in
            // arrival order.
            foreach (var personFaceVector in subqueryIntermediate)
            {
                var dataRow = resultTable.NewRow();

                dataRow["Guid"] = personFaceVector.Guid;
                dataRow["ObjectId"] = personFaceVector.ObjectId;
                dataRow["CameraName"] = personFaceVector.CameraName;
                dataRow["EventTime"] = personFaceVector.EventDateTime;
                dataRow["Similarity"] = personFaceVector.Similarity;

                // When face events are disabled, every face-derived value is neutralised.
                // ChildGuid becomes an empty GUID, FaceSimilarity becomes 0, Gender falls back to
                // the person gender, GenderFace becomes 0 and the face features become null.
                dataRow["ChildGuid"] = !disableFaceEvents ? personFaceVector.ChildGuid : Guid.Empty.ToString();
                dataRow["HasReID"] = personFaceVector.HasReID == 1;
                // 얼굴 차단 시 정면 점수 노출 차단, -1 전송
                dataRow["ChildFrontalScore"] = disableFaceEvents ? -1 : personFaceVector.ChildFrontalScore;
                dataRow["DisableFaceEvents"] = disableFaceEvents;
                dataRow["CustomTag"] = personFaceVector.CustomTag;

                dataRow["PersonSimilarity"] = personFaceVector.PersonSimilarity;
                dataRow["FaceSimilarity"] = !disableFaceEvents ? personFaceVector.FaceSimilarity : 0f;

                dataRow["QueryType"] = personFaceVector.QueryType;
                dataRow["Gender"] = !disableFaceEvents ? personFaceVector.Gender : personFaceVector.PersonGender;
                dataRow["GenderPerson"] = personFaceVector.PersonGender;
                dataRow["GenderFace"] = !disableFaceEvents ? personFaceVector.FaceGender : 0;

                
                dataRow["ReIDFeaturesPerson"] = personFaceVector.ReIDFeaturesPerson;
                dataRow["ReIDFeaturesFace"] = !disableFaceEvents ? personFaceVector.ReIDFeaturesFace : null;

                resultTable.Rows.Add(dataRow);
            }

            // The whole result goes out as one batch, flagged with true and a Success error type,
            // even when no rows were collected.
            sendQueryResultBatch(ds, true, new QueryResultError { ErrorType = ErrorType.Success });

            // === SubQuery DataTable 정리 ===
            resultTable.Columns.Clear();
            resultTable.Rows.Clear();
            ds.Tables.Clear();

            m_logger.WriteDebug($"id: {queryId} GetSubQueryFederateCustomQuery completed");
        }

        /// <summary>
        /// subquery 유사도 검증 필요 유무 판단
        /// (0.88 이상 - (true, false), 0.75 이상 0.88 미만 - (true, true), 0.75 미만 - (false, false))
        /// </summary>
        /// <param name="subqueryFaceSimilarity">subquery key image의 face 유사도</param>
        /// <returns>유사도 판단 결과</returns>
        private (bool, bool) NeedSubqueryValidation(float subqueryFaceSimilarity)
        {
            // The double literals promote the float for the comparison. Examples: 0.9 gives (true,
            // false), 0.8 gives (true, true), and 0.7 gives (false, false) and logs an error. NaN
            // fails both tests and also lands in the last case.
            if (subqueryFaceSimilarity >= 0.88)
            {
                return (true, false);
            }
            
            if (subqueryFaceSimilarity >= 0.75 && subqueryFaceSimilarity < 0.88)
            {
                return (true, true);
            }

            // face similarity는 0.75 이상이 의무 사항임
            m_logger.WriteError("Face similarity of subquery key image should be bigger than subquery face threshold");
            return (false, false);
        }

        /// <summary>
        /// subquery 후보 목록 추가 조건 판단
        /// </summary>
        /// <param name="reidFeaturesPersonOfMainQuery">[subquery param] reidFeaturesPersonOfMainQuery</param>
        /// <param name="reidFeaturesFaceOfMainQuery">[subquery param] reidFeaturesFaceOfMainQuery</param>
        /// <returns>두 이미지 중 한 이미지라도 없는 경우(false), 두 이미지가 모두 있는 경우(true) 반환</returns>
        private bool NeedCheckSubqueryCandidates(float[]? reidFeaturesPersonOfMainQuery, float[]? reidFeaturesFaceOfMainQuery)
        {
            // Returns true only when both main-query vectors are non-null and non-empty. For
            // example, a person vector with a null or zero-length face vector returns false.
            if ((reidFeaturesPersonOfMainQuery != null && reidFeaturesPersonOfMainQuery.Length != 0) &&
                (reidFeaturesFaceOfMainQuery != null && reidFeaturesFaceOfMainQuery.Length != 0))
            {
                // 두 이미지 모두 있는 경우
                // 유사도 검증 필요
                return true;
            }
            else
            {
                // 두 이미지 중 한 쪽이 없는 경우
                // 유사도 검증 불필요
                return false;
            }

        }

        /// <summary>
        /// subquery 후보 이미지 선정 (최대 subquery count개 선정, 이 과정에서 시점을 분별하지 않음)
        /// proxyFaceCandidate와 같은 ChildGuid를 가진 후보는 제외
        /// </summary>
        /// <param name="subqueryCandidatesFaceQueue">[subquery param] subqueryCandidatesFaceQueue</param>
        /// <param name="subqueryCount">[subquery param] subqueryCount</param>
        /// <param name="selectedGender">[subquery param] selectedGender</param>
        /// <param name="customTagOfMainQuery">[subquery param] customTagOfMainQuery</param>
        /// <param name="frontalScoreThreshold">[subquery param] frontalScoreThreshold</param>
        /// <param name="subqueryFaceThreshold">[subquery param] subqueryFaceThreshold</param>
        /// <param name="subqueryPersonThreshold">[subquery param] subqueryPersonThreshold</param>
        /// <param name="proxyFaceCandidate">[subquery param] proxyFaceCandidate</param>
        /// <returns>[subquery candidates - output] 선정된 후보 목록과 정렬된 전체 후보 목록</returns>
        private (List<PersonFaceVectorSearchDto>, List<PersonFaceVectorSearchDto>) SelectSubqueryCandidates(
            List<PersonFaceVectorSearchDto> subqueryCandidatesFaceQueue,
            int subqueryCount, GENDER selectedGender, string customTagOfMainQuery,
            int frontalScoreThreshold, int subqueryFaceThreshold, int subqueryPersonThreshold, PersonFaceVectorSearchDto proxyFaceCandidate)
        {
            // 원하는 subquery 후보가 선정될 때까지 List item 반복
            List<PersonFaceVectorSearchDto> subqueryCandidatesFaceResult = new List<PersonFaceVectorSearchDto>(subqueryCount);
            // A sorted copy is made, so the caller's queue is not reordered. Candidates sharing
            // the proxy's ChildGuid are removed, and this filtered, sorted list is also the second
            // return value.
            var oldSubqueryCandidateList = subqueryCandidatesFaceQueue
                .OrderByDescending(x => x.FaceSimilarity).ToList();
            if(proxyFaceCandidate != null)
            {
                oldSubqueryCandidateList = oldSubqueryCandidateList.Where(x => x.ChildGuid != proxyFaceCandidate.ChildGuid).ToList();
            }
            var subqueryCandidateList = oldSubqueryCandidateList;

           

            // Counts the remaining slots and is decremented per accepted candidate. With
            // subqueryCount 0 the loop breaks before any candidate is examined, and a positive
            // count caps the result at that many.
            var subqueryCandidatesToatalQueued = subqueryCount;

            foreach (var candidate in subqueryCandidateList)
            {
                if (subqueryCandidatesToatalQueued == 0)
                {
                    // break from the list iteration
                    break;
                }

                if (m_logger.IsDebugEnabled)
                {
                    var sb = new System.Text.StringBuilder();
                    sb.Append("[subquery] subquery candidates detail:\n");
                    {
                        var image = candidate;
                        sb.Append($"guid {image.Guid}, reidfeatures(person) {image.ReIDFeaturesPerson?.Length > 0}");
                        sb.Append($", reidfeatures(face) {image.ReIDFeaturesFace?.Length > 0}");
                        sb.Append($", gender(person) {image.PersonGender}");
                        sb.Append($", gender(face) {image.FaceGender}");
                        sb.Append($", similarity(person) {image.PersonSimilarity}");
                        sb.Append($", similarity(face) {image.FaceSimilarity}");
                        sb.Append($", similarity(fin) {image.Similarity}");
                        sb.Append($", childfrontalscore {image.ChildFrontalScore}");
                        sb.Append($", customtag " + image.CustomTag);
                        sb.Append("\n");
                    }

                    m_logger.WriteDebug($"{sb}");
                }


                // This test does not depend on the candidate, so a NONE gender rejects every
                // candidate and the result list stays empty.
                if (selectedGender == GENDER.NONE)
                {
                    m_logger.WriteDebug("[subquery] candidate out mainQueryFaceGender NONE");
                    continue;
                }

                // Clothing colours can override the person-similarity limit when the lower garment
                // colours match but the upper ones differ.
                var (equalBackColor, equalTopColor) =
                    EqualPersonClothColors(candidate.CustomTag, customTagOfMainQuery);

                var bypassByClothColor =
                    equalBackColor && !equalTopColor;

                // Accepts strong face matches whose person similarity is positive but low. Example
                // with face threshold 75 and person threshold 60: a candidate with face 0.8 and
                // person 0.5 passes, since 80 ≥ 75 and 50 < 60. One with person 0.7 fails unless
                // bypassByClothColor is true.
                if (candidate.FaceGender == (int)selectedGender
                   && candidate.FaceSimilarity * 100 >= subqueryFaceThreshold
                   && candidate.PersonSimilarity > 0
                   && (candidate.PersonSimilarity * 100 < subqueryPersonThreshold || bypassByClothColor))
                {
                    // subquery에 추가함
                    subqueryCandidatesFaceResult.Add(candidate);
                    subqueryCandidatesToatalQueued--;
                }
            }


            if (m_logger.IsDebugEnabled)
            {
                var sb = new System.Text.StringBuilder();
                sb.Append($"[subquery] Subquery candidate {subqueryCandidatesFaceResult.Count} records - ");
                sb.Append(string.Join(", ", subqueryCandidatesFaceResult.Select(x => $"Person similarity: {x.PersonSimilarity} Face similarity: {x.FaceSimilarity}")));
                m_logger.WriteDebug($"{sb}");
                sb.Clear();
            }

            return (subqueryCandidatesFaceResult, oldSubqueryCandidateList);
        }

        /// <summary>
        /// 성별 인구 집계(전체 인구/대상 성별 인구)
        /// </summary>
        /// <param name="srcList">[subquery results param] srcList</param>
        /// <param name="selectedGender">[subquery param] selectedGender</param>
        /// <returns>[subquery gender population count - output] (전체 개수, 선택된 성별 개수)</returns>
        private (int, int) CountGenderPopulation<T>(IEnumerable<T> srcList, GENDER selectedGender) where T : PersonFaceVectorSearchDto
        {
            // Counts the combined Gender field, not FaceGender or PersonGender. Example: genders
            // [1, 2, 1] with selectedGender 1 give (3, 2), and an empty sequence gives (0, 0).
            var totalCount = 0;
            var genderCount = 0;

            foreach (var generImage in srcList)
            {
                // 성별 인구 총합을 구하기 위해 개수 집계
                totalCount++;

                // 선택된 성별의 경우(예: Man, Woman) 성별 인구 집계  
                if (generImage.Gender == (int)selectedGender)
                {
                    genderCount++;
                }
            }

            return (totalCount, genderCount);
        }

        private bool CheckIfSimilaritySearchEnabled(HashSet<Guid> similaritySearchEnabledCameras, string cameraName)
        {
            // The camera name is expected to hold a GUID string; anything that does not parse
            // returns false without a set lookup.
            return Guid.TryParse(cameraName, out Guid cameraGuid) && similaritySearchEnabledCameras.Contains(cameraGuid);
        }

        /// <summary>
        /// Compares the clothing colors of two person custom tags (person_v1): (lower clothing equal, upper clothing equal).
        /// </summary>
        private static (bool, bool) EqualPersonClothColors(string customTag, string otherCustomTag)
        {
            // Both tags are parsed as hexadecimal 64-bit values. If either fails, (false, false)
            // is returned, which never enables the clothing-colour bypass in
            // SelectSubqueryCandidates.
            var person = new person_v1();
            var otherPerson = new person_v1();
            if (!ulong.TryParse(customTag, System.Globalization.NumberStyles.HexNumber, null, out var tag)
                || !ulong.TryParse(otherCustomTag, System.Globalization.NumberStyles.HexNumber, null, out var otherTag))
            {
                return (false, false);
            }
            // Each person_v1 is loaded from its parsed value, and both colour fields of a garment
            // must match for that garment to count as equal.
            person.SetUInt64(tag);
            otherPerson.SetUInt64(otherTag);

            return (person.LowColor1 == otherPerson.LowColor1 && person.LowColor2 == otherPerson.LowColor2,
                person.UpColor1 == otherPerson.UpColor1 && person.UpColor2 == otherPerson.UpColor2);
        }
    }
}
