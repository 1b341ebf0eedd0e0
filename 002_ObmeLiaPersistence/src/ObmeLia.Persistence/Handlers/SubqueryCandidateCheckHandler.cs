/*
 * Runs a two-branch similarity search over an SQLite database, one branch on person
 * re-identification vectors and one on face vectors. Each branch reads candidate Guids with
 * distances from a vector table, filtered by the caller's conditions. It then fetches event
 * details from the Person table in small parameterized batches and cross-scores each candidate
 * against the other branch's query vector, keeping the higher score. The person branch and the
 * person-keyed face results are merged through TwoREIDResultCombiner, then sorted and capped. The
 * merged list and the face results are handed out lazily in paired 1000-row slices. Every query
 * runs in turn on the connection exposed as SQLiteDbManager.DB.
 */
using ObmeLia.Persistence.Contracts;
using ObmeLia.Persistence.Helpers;
using ObmeLia.Persistence.Models;
using PriviTec.Log;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace ObmeLia.Persistence.Handlers
{
    /// <summary>
    /// 매개변수화된 쿼리를 지원하는 SqlCandidateCheckHandler
    /// </summary>
    public class SubqueryCandidateCheckHandler : SQLiteDbHandler<PersonFaceVectorEventImgModel>
    {
        /// <summary>
        /// Logger shared by every instance of the handler. Query text is written at trace level
        /// only behind IsTraceEnabled checks, so the long SQL strings are not logged when that
        /// level is off.
        /// </summary>
        private static readonly NLog.Logger m_logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="manager"> database object </param>
        /// <param name="tableName"> table name </param>
        public SubqueryCandidateCheckHandler(ISQLiteDbManager manager, string tableName)
            : base(manager, tableName)
        {
        }

        /// <summary>
        /// 배치 처리로 Person+Face 검색 쿼리 실행 (yield enumerator)
        /// 메모리 효율적인 배치 처리로 개별 배치를 순회 가능하게 반환
        /// </summary>
        public IEnumerable<(List<PersonFaceVectorEventImgModel> PersonResults, List<PersonFaceVectorEventImgModel> FaceResults)> GetResultsWhenPersonFace(
            List<string> personConditions, List<string> faceConditions,
            List<(string parameterName, DbType dbType, object value)> personParameters,
            List<(string parameterName, DbType dbType, object value)> faceParameters,
            int maximumResultCount, int frontalScoreThreshold)
        {
            // 매개변수 값 추출
            var reIDFeaturesPersonParam = personParameters.Cast<(string, DbType, object value)?>()
                .FirstOrDefault(x => x?.Item1 == "@ReIDFeaturesPerson");
                
            // Because this method is an iterator, none of these checks or queries run until the
            // caller starts enumerating. The Cast to a nullable tuple above makes FirstOrDefault
            // return null when no entry carries the name, instead of a default tuple that could
            // not be told apart from a real one.
            if (reIDFeaturesPersonParam == null)
            {
                m_logger.WriteError("ReIDFeaturesPerson parameter not found");
                yield break;
            }
            
            // The `as` cast yields null when the value is not a byte array, so a value of the
            // wrong type ends the sequence with no batches, the same as a null value.
            byte[] reIDFeaturesPerson = reIDFeaturesPersonParam.Value.value as byte[];
            if (reIDFeaturesPerson == null)
            {
                m_logger.WriteError("ReIDFeaturesPerson value is null or invalid");
                yield break;
            }

            // The two query vectors are crossed on purpose: the face vector goes to the person
            // branch and the person vector goes to the face branch, each to score candidates
            // against the other kind of vector.
            var reIDFeaturesFaceParam = faceParameters.Cast<(string, DbType, object value)?>()
                .FirstOrDefault(x => x?.Item1 == "@ReIDFeaturesFace");
                
            if (reIDFeaturesFaceParam == null)
            {
                m_logger.WriteError("ReIDFeaturesFace parameter not found");
                yield break;
            }
            
            byte[] reIDFeaturesFace = reIDFeaturesFaceParam.Value.value as byte[];
            if (reIDFeaturesFace == null)
            {
                m_logger.WriteError("ReIDFeaturesFace value is null or invalid");
                yield break;
            }

            // Stage 1: PersonVector와 FaceVector 검색
            var personResults = GetPersonVectorResultsTwoStep(personConditions, personParameters, reIDFeaturesFace, frontalScoreThreshold);
            // The face branch returns two lists built from the same objects. Only its
            // PersonResults list is merged with the person branch below, while its FaceResults
            // list is sorted and sliced on its own.
            var faceResults = GetFaceVectorResultsTwoStep(faceConditions, faceParameters, reIDFeaturesPerson);
            var combinedResults = CombineResults(personResults, faceResults.PersonResults);

            var batchSize = 1000;
            // The merged list is cut to maximumResultCount, but the face list is only sorted, so
            // the longer of the two decides how many batches are produced.
            var sortedResults = SortResultsBySimilarity(combinedResults, maximumResultCount);
            var sortedFaceResults = faceResults.FaceResults.OrderByDescending(x => x.FaceSimilarity).ToList();
            
            // 같은 인덱스 구간의 Person과 Face 결과를 한 배치로 묶음
            // 예: personResults[0] ↔ faceResults[0], personResults[1] ↔ faceResults[1]
            int maxCount = Math.Max(sortedResults.Count, sortedFaceResults.Count);
            
            // Slices share one index window. With 1500 merged results and 400 face results, the
            // first tuple holds 1000 person rows and all 400 face rows, and the second holds the
            // remaining 500 person rows and an empty face list.
            for (int i = 0; i < maxCount; i += batchSize)
            {
                // Once i passes the end of a list, an empty list is used so that the tuple is
                // still yielded for the other side.
                var personBatch = i < sortedResults.Count 
                    ? sortedResults.GetRange(i, Math.Min(batchSize, sortedResults.Count - i))
                    : new List<PersonFaceVectorEventImgModel>();
                    
                var faceBatch = i < sortedFaceResults.Count
                    ? sortedFaceResults.GetRange(i, Math.Min(batchSize, sortedFaceResults.Count - i))
                    : new List<PersonFaceVectorEventImgModel>();
                
                // Each slice is a new list from GetRange, so a caller that keeps or changes a
                // batch does not alter the sorted lists used for later batches.
                yield return (personBatch, faceBatch);
            }
        }
        
        /// <summary>
        /// 2단계 방식으로 PersonVector 데이터 검색
        /// </summary>
        private List<PersonFaceVectorEventImgModel> GetPersonVectorResultsTwoStep(
            List<string> personConditions,
            List<(string parameterName, DbType dbType, object value)> personParameters,
            byte[] reIDFeaturesFace,
            int frontalScoreThreshold)
        {
            // Three steps run in order: Guids, scores and person vectors come from PersonVector_1;
            // event details come from Person; then frontal-enough candidates are cross-checked
            // against FaceVector_1 with the face query vector. The stopwatch times each step for
            // the debug log only.
            var stopwatch = new System.Diagnostics.Stopwatch();
            stopwatch.Restart();
            
            var finalResults = new List<PersonFaceVectorEventImgModel>();

            // Step 1: PersonVector 테이블에서 기본 검색
            string whereClause = personConditions.Any() 
                ? string.Join(" AND ", personConditions) 
                : "1=1";

            // Conditions are joined with AND, and "1=1" keeps the WHERE clause valid when there
            // are none. Distance becomes similarity as 1 - distance/2, so a distance of 0.4 gives
            // 0.8, a distance of 0 gives 1.0 and a distance of 2 gives 0.0.
            var step1Query = $@"
SELECT v.Guid,
 (1.0 - (v.distance / 2.0)) AS Similarity,
 v.Gender,
 v.ReIDFeatures AS ReIDFeaturesPerson
FROM PersonVector_1 v
WHERE {whereClause}";
            
            if (m_logger.IsTraceEnabled)
            {
                m_logger.WriteTrace($"PersonVector Step 1 query: {step1Query}");
            }

            // Holds the step-one rows keyed by Guid. If the query returns the same Guid twice, the
            // later row overwrites the earlier one.
            var vectorResults = new Dictionary<string, (float Similarity, int Gender, float[] ReIDFeaturesPerson)>();
            
            using (var command = new System.Data.SQLite.SQLiteCommand(step1Query, SQLiteDbManager.DB))
            {
                // 매개변수 추가
                if (personParameters != null)
                {
                    foreach (var param in personParameters)
                    {
                        // Every supplied parameter is bound, including @ReIDFeaturesPerson,
                        // whether or not the joined conditions name it.
                        command.Parameters.Add(param.parameterName, param.dbType).Value = param.value;
                    }
                }

                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        string guid = reader["Guid"].ToString();
                        float similarity = Convert.ToSingle(reader["Similarity"]);
                        int gender = Convert.ToInt32(reader["Gender"]);
                        // A NULL vector column gives a null array. The converter also returns null
                        // for an empty blob or one whose length is not a multiple of four.
                        float[] reIDFeatures = reader["ReIDFeaturesPerson"] != DBNull.Value 
                            ? ConvertByteArrayToFloatArray((byte[])reader["ReIDFeaturesPerson"]) 
                            : null;
                        
                        vectorResults[guid] = (similarity, gender, reIDFeatures);
                    }
                }
            }
            
            stopwatch.Stop();
            m_logger.WriteDebug($"[performance_test] Step 1 - PersonVector query: {vectorResults.Count} records, {stopwatch.ElapsedMilliseconds}ms");
            
            // With no vector hits, the method returns the empty list before any Person query is
            // sent.
            if (vectorResults.Count == 0)
                return finalResults;

            // Step 2: Person 테이블에서 상세 정보 조회 (배치 처리)
            stopwatch.Restart();
            
            var guids = vectorResults.Keys.ToList();
            // Twelve Guid placeholders go into each Person query. For example, 30 Guids are
            // fetched in three queries of 12, 12 and 6.
            const int batchSize = 12;
            var allPersonResults = new List<PersonFaceVectorEventImgModel>();
            
            for (int i = 0; i < guids.Count; i += batchSize)
            {
                var batchGuids = guids.GetRange(i, Math.Min(batchSize, guids.Count - i));
                // Placeholder names restart at @guid0 in each batch, which works because each
                // batch builds its own command.
                var guidParameterNames = batchGuids.Select((g, idx) => $"@guid{idx}").ToList();
                var guidPlaceholders = string.Join(", ", guidParameterNames);
                
                var step2Query = $@"
SELECT p.Guid,
 p.ObjectId,
 p.CameraName,
 p.EventDateTime,
 p.EventTime,
 p.CustomTag,
 p.ChildGuid,
 p.HasReID,
 p.ChildFrontalScore
FROM Person p
WHERE p.Guid IN ({guidPlaceholders})";
                
                if (m_logger.IsTraceEnabled)
                {
                    m_logger.WriteTrace($"PersonVector Step 2 query batch {i / batchSize + 1}: {step2Query}");
                }
                
                using (var command = new System.Data.SQLite.SQLiteCommand(step2Query, SQLiteDbManager.DB))
                {
                    // 매개변수 추가
                    for (int j = 0; j < batchGuids.Count; j++)
                    {
                        command.Parameters.AddWithValue(guidParameterNames[j], batchGuids[j]);
                    }
                    
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // Only Person rows whose Guid was found in step one get a model. Any
                            // other row is skipped.
                            string guid = reader["Guid"].ToString();
                            
                            // 이미 얻은 vector 정보를 할당
                            if (!vectorResults.TryGetValue(guid, out var vectorInfo))
                                continue;
                            
                            // EventDateTime 파싱
                            var eventDateTime = Convert.ToDateTime(reader["EventDateTime"]);
                            // A Local-kind timestamp is converted to UTC. Utc and Unspecified
                            // values are kept exactly as read.
                            if (eventDateTime.Kind == DateTimeKind.Local)
                            {
                                eventDateTime = TimeZoneInfo.ConvertTimeToUtc(eventDateTime, TimeZoneInfo.Local);
                            }
                            
                            // Similarity and PersonSimilarity both start as the person-vector
                            // score. Gender comes from the vector row, not from the Person table.
                            var result = new PersonFaceVectorEventImgModel
                            {
                                Guid = guid,
                                ObjectId = Convert.ToInt64(reader["ObjectId"]),
                                CameraName = reader["CameraName"].ToString(),
                                EventDateTime = eventDateTime,
                                EventTime = reader["EventTime"].ToString(),
                                CustomTag = reader["CustomTag"].ToString(),
                                Similarity = vectorInfo.Similarity,
                                ChildGuid = reader["ChildGuid"].ToString(),
                                HasReID = Convert.ToInt32(reader["HasReID"]),
                                ChildFrontalScore = Convert.ToInt32(reader["ChildFrontalScore"]),
                                Gender = vectorInfo.Gender,
                                SourceVector = "PersonVector",
                                ReIDFeaturesPerson = vectorInfo.ReIDFeaturesPerson,
                                PersonGender = vectorInfo.Gender,
                                PersonSimilarity = vectorInfo.Similarity
                            };
                            
                            allPersonResults.Add(result);
                        }
                    }
                }
            }
            
            stopwatch.Stop();
            m_logger.WriteDebug($"[performance_test] Step 2 - Person table query: {allPersonResults.Count} records, {stopwatch.ElapsedMilliseconds}ms");

            // Step 3: Common benefit 적용된 Event Image 처리
            stopwatch.Restart();
            
            // Collects what this method returns. Candidates that pass the frontal threshold but
            // fail the face check are never added.
            var resultsNeedingScoring = new List<PersonFaceVectorEventImgModel>();
            
            // 프론탈 점수가 기준 이상인 경우 FaceVector 교차 계산
            var lowFrontalScoreResults = allPersonResults
                .Where(m => m.ChildFrontalScore >= frontalScoreThreshold)
                .ToList();
            
            if (lowFrontalScoreResults.Any())
            {
                // Each candidate's ChildGuid is used as the Guid to look up in FaceVector_1.
                var childGuids = lowFrontalScoreResults.Select(m => m.ChildGuid).ToList();
                var faceVectorResults = CalculateBatchFaceVectorSimilarity(childGuids, reIDFeaturesFace);
                
                foreach (var result in allPersonResults)
                {
                    // Only candidates at or above frontalScoreThreshold are cross-checked. A
                    // candidate below it is kept with its person score unchanged.
                    if (result.ChildFrontalScore >= frontalScoreThreshold)
                    {
                        // Common benefit++: 원본 PersonVector vs FaceVector를 그대로 비교
                        var highfrontalScore = result.Similarity;
                        // A ChildGuid with no FaceVector_1 row leaves this at 0. That fails the
                        // 0.625 test below, so such a candidate is dropped.
                        double faceSimilarity = 0;
                        
                        if (faceVectorResults.TryGetValue(result.ChildGuid, out var faceVectorInfo))
                        {
                            faceSimilarity = faceVectorInfo.FaceSimilarity;
                        }
                        
                        // FaceSimilarity가 최소 신뢰도 초과인 경우에만 결과에 포함
                        if (faceSimilarity > 0.625)
                        {
                            // 재스코어링 적용
                            var rescoredFaceSimilarity = FaceSimilarityReScorer.ReScoreFaceSimilarity(faceSimilarity);
                            
                            // Common benefit++: 단일 벡터와 교차 벡터 비교하여 높은 점수 사용
                            var finalSimilarityScore = Math.Max(highfrontalScore, rescoredFaceSimilarity);
                            
                            // 교차 계산인 경우 ReIDFeaturesFace는 null
                            result.ReIDFeaturesFace = null; // PersonVector는 ReIDFeaturesFace가 없음
                            // Example: a person score of 0.80 and a rescored face score of 0.85
                            // give Similarity 0.85 and SourceVector "FaceVector". Because the
                            // comparison is strict, a tie also reports "FaceVector".
                            result.FaceGender = faceVectorInfo.Gender;
                            result.FaceSimilarity = (float)rescoredFaceSimilarity;
                            result.Similarity = (float)finalSimilarityScore; // Common benefit++: 재스코어링된 최종 점수 설정
                            result.Gender = faceVectorInfo.Gender; // 얼굴 정보 우선
                            result.SourceVector = highfrontalScore > rescoredFaceSimilarity ? "PersonVector" : "FaceVector";
                            
                            resultsNeedingScoring.Add(result);
                        }
                    }
                    else
                    {
                        // 프론탈 점수 미달이면 교차 계산 없이 그대로 포함
                        resultsNeedingScoring.Add(result);
                    }
                }
            }
            else
            {
                // When no candidate reaches the threshold, no face query runs and the step-two
                // list is returned as the same list instance.
                resultsNeedingScoring = allPersonResults;
            }
            
            stopwatch.Stop();
            // Logs how many candidates remain after the frontal and face filtering, with the time
            // spent on that step.
            m_logger.WriteDebug($"[performance_test] after filtering: {resultsNeedingScoring.Count} records, {stopwatch.ElapsedMilliseconds}ms");

            return resultsNeedingScoring;
        }

        /// <summary>
        /// 2단계 방식으로 FaceVector 데이터 검색
        /// </summary>
        private (List<PersonFaceVectorEventImgModel> PersonResults, List<PersonFaceVectorEventImgModel> FaceResults) GetFaceVectorResultsTwoStep(
            List<string> faceConditions,
            List<(string parameterName, DbType dbType, object value)> faceParameters,
            byte[] reIDFeaturesPerson)
        {
            var stopwatch = new System.Diagnostics.Stopwatch();
            stopwatch.Restart();

            // Step 1: FaceVector 테이블에서 기본 검색
            string whereClause = faceConditions.Any() 
                ? string.Join(" AND ", faceConditions) 
                : "1=1";

            // Mirrors the person method's first step on FaceVector_1. The vector column is read
            // under its own name, ReIDFeatures, and the same 1 - distance/2 scoring applies.
            var step1Query = $@"
SELECT v.Guid,
 (1.0 - (v.distance / 2.0)) AS Similarity,
 v.Gender,
 v.ReIDFeatures
FROM FaceVector_1 v
WHERE {whereClause}";
            
            if (m_logger.IsTraceEnabled)
            {
                m_logger.WriteTrace($"FaceVector Step 1 query: {step1Query}");
            }

            // Keyed by the face vector's Guid, which step two matches against Person.ChildGuid.
            var vectorResults = new Dictionary<string, (float Similarity, int Gender, float[] ReIDFeatures)>();
            
            using (var command = new System.Data.SQLite.SQLiteCommand(step1Query, SQLiteDbManager.DB))
            {
                // 매개변수 추가
                if (faceParameters != null)
                {
                    foreach (var param in faceParameters)
                    {
                        // All face parameters are bound, including @ReIDFeaturesFace, whether or
                        // not the conditions use it.
                        command.Parameters.Add(param.parameterName, param.dbType).Value = param.value;
                    }
                }

                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        string guid = reader["Guid"].ToString();
                        float similarity = Convert.ToSingle(reader["Similarity"]);
                        int gender = Convert.ToInt32(reader["Gender"]);
                        float[] reIDFeatures = reader["ReIDFeatures"] != DBNull.Value 
                            ? ConvertByteArrayToFloatArray((byte[])reader["ReIDFeatures"]) 
                            : null;
                        
                        // 유사도 0.625 초과 결과만 재스코어링하여 포함
                        if (similarity > 0.625f)
                        {
                            // The threshold is tested on the raw score and only passing rows are
                            // rescored. A raw 0.60 is discarded, while a raw 0.70 is stored as its
                            // rescored value. Every later Similarity and FaceSimilarity in this
                            // branch is therefore a rescored score.
                            similarity = (float)FaceSimilarityReScorer.ReScoreFaceSimilarity(similarity);
                            vectorResults[guid] = (similarity, gender, reIDFeatures);
                        }
                    }
                }
            }
            
            stopwatch.Stop();
            m_logger.WriteDebug($"[performance_test] Step 1 - FaceVector query: {vectorResults.Count} records, {stopwatch.ElapsedMilliseconds}ms");
            
            // Returns two empty lists when no face passes, so the caller's merge and slicing still
            // receive valid lists.
            if (vectorResults.Count == 0)
                return (new List<PersonFaceVectorEventImgModel>(), new List<PersonFaceVectorEventImgModel>());

            // Step 2: Person 테이블에서 상세 정보 조회 (배치 처리)
            stopwatch.Restart();
            
            var childGuids = vectorResults.Keys.ToList();
            // Uses the same 12-per-query batching as the person method, with @childGuid0 through
            // @childGuid11 bound fresh for each batch.
            var batchSize = 12;
            var allPersonResults = new List<PersonFaceVectorEventImgModel>();
            
            for (int i = 0; i < childGuids.Count; i += batchSize)
            {
                var batchGuids = childGuids.GetRange(i, Math.Min(batchSize, childGuids.Count - i));
                var batchParameterNames = batchGuids.Select((g, idx) => $"@childGuid{idx}").ToList();
                var batchPlaceholders = string.Join(", ", batchParameterNames);
                
                var step2Query = $@"
SELECT p.Guid,
 p.ObjectId,
 p.CameraName,
 p.EventDateTime,
 p.EventTime,
 p.CustomTag,
 p.ChildGuid,
 p.HasReID,
 p.ChildFrontalScore
FROM Person p
WHERE p.ChildGuid IN ({batchPlaceholders})";
                
                if (m_logger.IsTraceEnabled)
                {
                    m_logger.WriteTrace($"FaceVector Step 2 query batch {i / batchSize + 1}: {step2Query}");
                }
                
                using (var command = new System.Data.SQLite.SQLiteCommand(step2Query, SQLiteDbManager.DB))
                {
                    // 매개변수 추가
                    for (int j = 0; j < batchGuids.Count; j++)
                    {
                        command.Parameters.AddWithValue(batchParameterNames[j], batchGuids[j]);
                    }
                    
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // The row is matched back to its face score through ChildGuid. The
                            // model's Guid below is the Person row's own Guid, which the next
                            // method groups by.
                            string childGuid = reader["ChildGuid"].ToString();
                            
                            // 이미 얻은 vector 정보를 할당
                            if (!vectorResults.TryGetValue(childGuid, out var vectorInfo))
                                continue;
                            
                            // EventDateTime 파싱
                            var eventDateTime = Convert.ToDateTime(reader["EventDateTime"]);
                            if (eventDateTime.Kind == DateTimeKind.Local)
                            {
                                eventDateTime = TimeZoneInfo.ConvertTimeToUtc(eventDateTime, TimeZoneInfo.Local);
                            }
                            
                            // Fills only the face-side fields. The person-side fields stay unset
                            // until the cross-check in ProcessFaceVectorResults.
                            var result = new PersonFaceVectorEventImgModel
                            {
                                Guid = reader["Guid"].ToString(),
                                ObjectId = Convert.ToInt64(reader["ObjectId"]),
                                CameraName = reader["CameraName"].ToString(),
                                EventDateTime = eventDateTime,
                                EventTime = reader["EventTime"].ToString(),
                                CustomTag = reader["CustomTag"].ToString(),
                                Similarity = vectorInfo.Similarity,
                                ChildGuid = childGuid,
                                HasReID = Convert.ToInt32(reader["HasReID"]),
                                ChildFrontalScore = Convert.ToInt32(reader["ChildFrontalScore"]),
                                Gender = vectorInfo.Gender,
                                SourceVector = "FaceVector",
                                ReIDFeaturesFace = vectorInfo.ReIDFeatures,
                                FaceGender = vectorInfo.Gender,
                                FaceSimilarity = vectorInfo.Similarity
                            };
                            
                            allPersonResults.Add(result);
                        }
                    }
                }
            }
            
            stopwatch.Stop();
            // Logs the raw Person row count for the face branch, before duplicates are removed.
            m_logger.WriteDebug($"[performance_test] Step 2 - Person table query: {allPersonResults.Count} records, {stopwatch.ElapsedMilliseconds}ms");

            // FaceVector 결과 처리: 유사도별 상위 결과 선택 및 PersonVector 교차 비교
            return ProcessFaceVectorResults(allPersonResults, reIDFeaturesPerson);
        }

        /// <summary>
        /// FaceVector 결과 처리: 유사도별 상위 결과 선택 및 PersonVector 교차 비교
        /// </summary>
        private (List<PersonFaceVectorEventImgModel> PersonResults, List<PersonFaceVectorEventImgModel> FaceResults) ProcessFaceVectorResults(
            List<PersonFaceVectorEventImgModel> rawResults,
            byte[] reIDFeaturesPerson)
        {
            // Both returned lists receive the same model instances, so a change made through one
            // list shows in the other.
            var personResults = new List<PersonFaceVectorEventImgModel>();
            var faceResults = new List<PersonFaceVectorEventImgModel>();

            // PersonGuid별로 최고 유사도 결과만 선택 (한 Person당 하나의 얼굴만 대표로 선택)
            var personGuidToBestResult = new Dictionary<string, PersonFaceVectorEventImgModel>();
            
            // Keeps one result per person Guid, the one with the highest face score. Scores of
            // 0.82 then 0.90 keep 0.90, while equal scores keep the first one seen, because the
            // comparison is strict.
            foreach (var result in rawResults)
            {
                var personGuid = result.Guid;
                
                // 이미 해당 Person의 결과가 있는지 확인
                if (personGuidToBestResult.ContainsKey(personGuid))
                {
                    m_logger.WriteDebug($"Warning: Multiple face GUIDs found for PersonGuid {personGuid}");
                    
                    // 유사도가 더 높은 결과로 교체
                    var currentBest = personGuidToBestResult[personGuid];
                    var newSimilarity = result.Similarity;
                    
                    if (newSimilarity > currentBest.Similarity)
                    {
                        personGuidToBestResult[personGuid] = result;
                        m_logger.WriteDebug($"Replaced with higher similarity: {currentBest.Similarity:F3} → {newSimilarity:F3}");
                    }
                }
                else
                {
                    personGuidToBestResult[personGuid] = result;
                }
            }

            // PersonVector에서 교차 비교를 위한 배치 처리
            var personGuidList = personGuidToBestResult.Keys.ToList();
            // The kept person Guids are matched against PersonVector_1.Guid and scored against the
            // person query vector in batches of 200.
            var personVectorSimilarities = CalculateBatchPersonVectorSimilarity(personGuidList, reIDFeaturesPerson);

            // 각 Person별로 PersonVector와 FaceVector 유사도 비교 후 높은 것 선택
            foreach (var kvp in personGuidToBestResult)
            {
                var personGuid = kvp.Key;
                var faceResult = kvp.Value;
                var faceSimilarity = faceResult.Similarity;
                
                // PersonVector 교차 계산 결과
                double personSimilarity = 0;
                // A person with no PersonVector_1 row keeps personSimilarity at 0, so the face
                // score wins, and the person-side fields stay as they were.
                if (personVectorSimilarities.TryGetValue(personGuid, out var personVectorInfo))
                {
                    personSimilarity = personVectorInfo.Similarity;
                    // faceResult에 PersonVector 관련 필드 추가
                    faceResult.ReIDFeaturesPerson = personVectorInfo.ReIDFeatures;
                    faceResult.PersonGender = personVectorInfo.Gender;
                    faceResult.PersonSimilarity = (float)personVectorInfo.Similarity;
                }
                
                // 더 높은 유사도를 가진 것을 최종 선택 (원본 Common benefit 방식)
                var finalSimilarity = Math.Max(personSimilarity, faceSimilarity);
                // A person score of 0.88 against a face score of 0.81 gives 0.88 from
                // "PersonVector". On a tie, "FaceVector" is kept. The source is also written back
                // onto the grouped object on the next line.
                var finalSource = personSimilarity > faceSimilarity ? "PersonVector" : "FaceVector";
                
                // 최종 결과 설정
                faceResult.SourceVector = finalSource;
                
                // 최종 점수를 가진 새 객체 생성
                var finalResult = new PersonFaceVectorEventImgModel
                {
                    Guid = faceResult.Guid,
                    ObjectId = faceResult.ObjectId,
                    CameraName = faceResult.CameraName,
                    EventDateTime = faceResult.EventDateTime,
                    EventTime = faceResult.EventTime,
                    CustomTag = faceResult.CustomTag,
                    Similarity = Convert.ToSingle(finalSimilarity), // 최종 점수
                    ChildGuid = faceResult.ChildGuid,
                    HasReID = faceResult.HasReID,
                    ChildFrontalScore = faceResult.ChildFrontalScore,
                    Gender = faceResult.Gender,
                    SourceVector = faceResult.SourceVector,
                        
                    // FaceVector 관련
                    ReIDFeaturesFace = faceResult.ReIDFeaturesFace,
                    FaceGender = faceResult.FaceGender,
                    FaceSimilarity = faceResult.FaceSimilarity,
                        
                    // PersonVector 관련  
                    ReIDFeaturesPerson = faceResult.ReIDFeaturesPerson,
                    PersonGender = faceResult.PersonGender,
                    PersonSimilarity = faceResult.PersonSimilarity
                };
                
                // A fresh model carries the final score in Similarity, while FaceSimilarity and
                // PersonSimilarity keep the separate scores it was chosen from.
                personResults.Add(finalResult);
                faceResults.Add(finalResult);
            }

            m_logger.WriteDebug($"FaceVector processing completed: {personResults.Count} unique persons");
            
            // Both lists hold one entry per unique person Guid, in dictionary enumeration order.
            // The caller sorts them.
            return (personResults, faceResults);
        }

        /// <summary>
        /// 배치로 PersonVector 교차 유사도 계산 (여러 Person의 PersonVector vs 쿼리 Person)
        /// </summary>
        private Dictionary<string, (double Similarity, int Gender, float[] ReIDFeatures)> CalculateBatchPersonVectorSimilarity(
            List<string> guids, byte[] reIDFeaturesPerson)
        {
            // Maps each PersonVector_1 Guid to its score against the query person vector, its
            // gender and its decoded vector.
            var results = new Dictionary<string, (double Similarity, int Gender, float[] ReIDFeatures)>();
            
            // A null or empty Guid list returns an empty map without touching the database.
            if (guids == null || guids.Count == 0)
                return results;

            // 배치 크기 적절히 설정 (200개 단위로 처리)
            const int batchSize = 200;
            
            for (int i = 0; i < guids.Count; i += batchSize)
            {
                var batchGuids = guids.GetRange(i, Math.Min(batchSize, guids.Count - i));
                // Batches hold 200 Guids. For example, 450 Guids run as 200, 200 and 50, bound as
                // @g0 upward in each batch's own command.
                var parameterNames = batchGuids.Select((_, idx) => $"@g{idx}").ToList();
                
                // Builds an OR chain such as "pv.Guid = @g0 OR pv.Guid = @g1", with one equality
                // for each Guid in the batch.
                var whereClause = string.Join(" OR ", parameterNames.Select(p => $"pv.Guid = {p}"));
                
                // Cosine distance runs from 0 to 2, so 1 - distance/2 gives 1.0 for the same
                // direction, 0.5 for orthogonal vectors and 0.0 for opposite ones.
                var query = $@"
                    SELECT pv.Guid,
(1.0 - (vec_distance_cosine(@ReIDFeaturesPerson, pv.ReIDFeatures) / 2.0)) AS Similarity,
pv.Gender,
pv.ReIDFeatures
                    FROM PersonVector_1 pv
                    WHERE {whereClause}
                ";
                
                if (m_logger.IsTraceEnabled)
                    m_logger.WriteTrace($"query: {query}");
                
                using (var command = new System.Data.SQLite.SQLiteCommand(query, SQLiteDbManager.DB))
                {
                    // ReIDFeaturesPerson는 쿼리 벡터
                    command.Parameters.Add("@ReIDFeaturesPerson", System.Data.DbType.Binary).Value = reIDFeaturesPerson;
                    
                    // Guid 매개변수 추가
                    for (int j = 0; j < batchGuids.Count; j++)
                    {
                        command.Parameters.AddWithValue(parameterNames[j], batchGuids[j]);
                    }
                    
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            var guid = reader["Guid"].ToString();
                            // A NULL score is treated as 0.0, which always loses the Math.Max
                            // comparison in the caller.
                            var similarity = reader["Similarity"] != DBNull.Value 
                                ? Convert.ToDouble(reader["Similarity"]) : 0.0;
                            var gender = Convert.ToInt32(reader["Gender"]);
                            var reIDFeatures = reader["ReIDFeatures"] != DBNull.Value 
                                ? ConvertByteArrayToFloatArray((byte[])reader["ReIDFeatures"]) : null;
                                
                            // Keyed by the Guid read back from the vector table. The caller looks
                            // up the same person Guids it passed in.
                            results[guid] = (similarity, gender, reIDFeatures);
                        }
                    }
                }
            }
            
            return results;
        }

        /// <summary>
        /// 배치로 faceVector와 person 교차 유사도 계산 (여러 childGuid의 faceVector vs 쿼리 Face)
        /// </summary>
        private Dictionary<string, (double FaceSimilarity, int Gender)> CalculateBatchFaceVectorSimilarity(
            List<string> childGuids, byte[] reIDFeaturesFace)
        {
            // Same batching and scoring as the person variant, but against FaceVector_1 with the
            // face query vector. It returns no vector, and it does not rescore, because the caller
            // rescores.
            var results = new Dictionary<string, (double FaceSimilarity, int Gender)>();
            
            if (childGuids == null || childGuids.Count == 0)
                return results;

            // 배치 크기 적절히 설정 (200개 단위로 처리)
            const int batchSize = 200;
            
            for (int i = 0; i < childGuids.Count; i += batchSize)
            {
                var batchGuids = childGuids.GetRange(i, Math.Min(batchSize, childGuids.Count - i));
                var parameterNames = batchGuids.Select((_, idx) => $"@g{idx}").ToList();
                
                // Face Guids are matched against fv.Guid. The caller passes Person ChildGuid
                // values here.
                var whereClause = string.Join(" OR ", parameterNames.Select(p => $"fv.Guid = {p}"));
                
                var query = $@"
                    SELECT fv.Guid,
(1.0 - (vec_distance_cosine(@ReIDFeaturesFace, fv.ReIDFeatures) / 2.0)) AS Similarity,
fv.Gender
                    FROM FaceVector_1 fv
                    WHERE {whereClause}
                ";
                
                if (m_logger.IsTraceEnabled)
                    m_logger.WriteTrace($"query: {query}");
                
                using (var command = new System.Data.SQLite.SQLiteCommand(query, SQLiteDbManager.DB))
                {
                    // ReIDFeaturesFace는 쿼리 벡터
                    command.Parameters.Add("@ReIDFeaturesFace", System.Data.DbType.Binary).Value = reIDFeaturesFace;
                    
                    // Guid 매개변수 추가
                    for (int j = 0; j < batchGuids.Count; j++)
                    {
                        command.Parameters.AddWithValue(parameterNames[j], batchGuids[j]);
                    }
                    
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            var guid = reader["Guid"].ToString(); // Vector 테이블의 Guid를 키로 사용
                            // A NULL score becomes 0.0, which the caller's 0.625 test then
                            // rejects.
                            var similarity = reader["Similarity"] != DBNull.Value 
                                ? Convert.ToDouble(reader["Similarity"]) : 0.0;
                            var gender = Convert.ToInt32(reader["Gender"]);
                                
                            results[guid] = (similarity, gender);
                        }
                    }
                }
            }
            
            return results;
        }

        /// <summary>
        /// PersonVector와 face 결과 조합 (TwoREIDResultCombiner 로직 사용)
        /// </summary>
        private List<PersonFaceVectorEventImgModel> CombineResults(
            List<PersonFaceVectorEventImgModel> personResults,
            List<PersonFaceVectorEventImgModel> faceResults)
        {
            // The merge itself happens in TwoREIDResultCombiner. This wrapper only adds a debug
            // line with the counts on each side.
            var combined = TwoREIDResultCombiner.Combine(personResults, faceResults);
            
            if (m_logger.IsDebugEnabled)
            {
                // The null-conditional keeps the log line from failing when no connection is set.
                // The line is built only when debug logging is on.
                m_logger.WriteDebug($"Results combination completed: file({SQLiteDbManager.DB?.FileName}) PersonVector({personResults.Count}) + FaceVector({faceResults.Count}) → Final({combined.Count})");
            }
            
            return combined;
        }

        /// <summary>
        /// 유사도별 정렬 및 필터링
        /// </summary>
        private List<PersonFaceVectorEventImgModel> SortResultsBySimilarity(
            List<PersonFaceVectorEventImgModel> results,
            int maximumResultCount)
        {
            // 최종 Limit 적용
            var sortedResults = results.OrderByDescending(r => r.Similarity)
                .Take(maximumResultCount)
                .ToList();
            
            // OrderByDescending is stable, so tied scores keep the combiner's order. A
            // maximumResultCount of zero or less gives an empty list, and that case falls into the
            // else branch.
            if (sortedResults.Count > 0)
            {
                m_logger.WriteDebug($"Sorting completed: filtered {results.Count} → {sortedResults.Count} results, highest similarity = {sortedResults[0].Similarity:F3}");
            }
            else
            {
                m_logger.WriteDebug($"No results after filtering (original count: {results.Count})");
            }

            return sortedResults;
        }


        /// <summary>
        /// byte[]를 float[]로 변환
        /// </summary>
        private float[] ConvertByteArrayToFloatArray(byte[] byteArray)
        {
            // Null and empty input both return null, which callers store as a missing vector.
            if (byteArray == null || byteArray.Length == 0)
                return null;

            // A length that is not a multiple of four cannot hold whole 4-byte floats, so it also
            // gives null. For example, 512 bytes become 128 floats, while 6 bytes give null.
            if (byteArray.Length % 4 != 0)
            {
                return null;
            }

            float[] floatArray = new float[byteArray.Length / 4];
            // BlockCopy copies the raw bytes, so each float is read in the machine's native byte
            // order.
            Buffer.BlockCopy(byteArray, 0, floatArray, 0, byteArray.Length);
            
            return floatArray;
        }
    }
}
