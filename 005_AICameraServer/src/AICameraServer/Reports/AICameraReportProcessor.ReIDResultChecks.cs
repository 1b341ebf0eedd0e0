using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Genetec.Sdk;
using Genetec.Sdk.Queries;
using AICameraCommon;
using AICameraServer.Services;
using ObmeLia.Persistence.Models;
using PriviTec.Log;
using PriviTec.Models;
using ObmeLia.Persistence.Helpers;

namespace AICameraServer.Reports
{
    public partial class AICameraReportProcessor
    {
        private static bool IsFaceReIDBlocked(PluginConfig pluginConfig)
        {
            // A null config or a null REIDFaceModeInfo also counts as blocked, since null never
            // equals Consented_On.
            return REIDFaceModeManager.IsFaceReIDBlocked || pluginConfig?.REIDFaceModeInfo?.REIDFaceMode != REIDFaceMode.Consented_On;
        }

        private (bool Result, float[] FeatureVector, GENDER Gender) GetComparedFaceVectorInfo(PersonFaceVectorSearchDto model)
        {
            // The global block skips the lookup entirely. GENDER.MALE is only the placeholder that
            // accompanies a false result.
            if (REIDFaceModeManager.IsFaceReIDBlocked)
            {
                return (false, null, GENDER.MALE);
            }
            try
            {
                // ComparedFaceGuid is used when it parses to a non-empty Guid; otherwise ChildGuid
                // is used. Guid.Parse throws on null or bad text, and the catch reports that as
                // failure.
                var comparedFaceGuid = Guid.TryParse(model.ComparedFaceGuid, out var parsedComparedFaceGuid) && parsedComparedFaceGuid != Guid.Empty
                    ? parsedComparedFaceGuid
                    : Guid.Parse(model.ChildGuid);
                // This request carries the face Guid with an empty event Guid, the reverse of
                // GetPersonVectorInfo.
                var reIDRequest = new REIDRequest
                {
                    Guid = Guid.Empty,
                    CameraName = Guid.Parse(model.CameraName),
                    EventDateTime = model.EventDateTime,
                    EventType = "Person",
                    FaceGuid = comparedFaceGuid
                };

                // Only the first returned row is used; the loop returns on its first iteration.
                foreach (var vector in m_dbManager.GetREIDs(reIDRequest, CancellationToken.None))
                {
                    return (true, vector.ReIDFeaturesFace, (GENDER)vector.GenderFace);
                }

                m_logger.WriteError("GetREIDs returns empty results");
                return (false, null, GENDER.MALE);
            }
            catch (Exception ex)
            {
                m_logger.WriteError($"Exception: {ex}");
                return (false, null, GENDER.MALE);
            }
        }

        /// <summary>
        /// Unlike the face lookup, this one is not gated by REIDFaceModeManager. A Guid or
        /// CameraName that fails to parse throws, and the catch reports that as failure.
        /// </summary>
        private (bool Result, float[] FeatureVector, GENDER Gender) GetPersonVectorInfo(PersonFaceVectorSearchDto model)
        {
            try
            {
                var reIDRequest = new REIDRequest
                {
                    Guid = Guid.Parse(model.Guid),
                    CameraName = Guid.Parse(model.CameraName),
                    EventDateTime = model.EventDateTime,
                    EventType = "Person",
                    FaceGuid = Guid.Empty
                };

                foreach (var vector in m_dbManager.GetREIDs(reIDRequest, CancellationToken.None))
                {
                    return (true, vector.ReIDFeaturesPerson, (GENDER)vector.GenderPerson);
                }

                m_logger.WriteError("GetREIDs returns empty results");
                return (false, null, GENDER.MALE);
            }
            catch (Exception ex)
            {
                m_logger.WriteError($"Exception: {ex}");
                return (false, null, GENDER.MALE);
            }
        }

        /// <summary>
        /// Timeout is checked first, so a timed-out query reports Timeout even if Error is also
        /// set. TooManyResults maps to Unknown.
        /// </summary>
        private QueryResultError GetQueryResultError(QueryCompletedEventArgs qr)
        {
            if (qr.TimedOut)
            {
                m_logger.WriteDebug($"id: {qr.QueryId} Federation query timeout");
                return new QueryResultError { ErrorType = ErrorType.Timeout };
            }
            else if (qr.Error == ReportError.TooManyResults)
            {
                m_logger.WriteDebug($"id: {qr.QueryId} Federation query too many results");
                return new QueryResultError { ErrorType = ErrorType.Unknown };
            }
            else
            {
                return new QueryResultError { ErrorType = qr.Success ? ErrorType.None : ErrorType.Unknown };
            }
        }

        /// <summary>
        /// Checks whether a subquery's results indicate it is for the same person as the main query, by comparing it with
        /// candidate results from the subquery's face recognition.
        ///
        /// We consider REID candidates with a face similarity of >= 0.75 (before re-scoring) and let's call this the similarities list.
        /// We then check the first 11 in the similarities list to see how many have a re-scored similarity of >= 0.72 (after re-scoring).
        ///
        /// If >50% of candidates have high similarity, the subquery is for the same person and the result is Valid.
        /// If exactly 50%, then we check the average re-scored similarity of all candidates, and the threshold is 0.72.
        /// If <50%, the subquery is not for the same person and the result is Invalid.
        /// </summary>
        private bool IsSubqueryValid(List<PersonFaceVectorSearchDto> orderedFaceSimilarityList, SubQueryKeyValue subqueryKey, string mainQueryKeyImageGuid)
        {
            // Get the top 11 items (excluding subquery itself and main query key image) with face similarity >= 0.75.
            var candidateSet = orderedFaceSimilarityList
                .Where(x => subqueryKey.Guid != x.Guid && mainQueryKeyImageGuid != x.Guid)
                .TakeWhile(x => x.FaceSimilarity >= 0.75f)
                .Take(11)
                .ToList();

            // An empty set is invalid, and returning here also prevents division by zero in the
            // ratio below.
            if (candidateSet.Count == 0)
            {
                m_logger.WriteDebug($"[subquery] Validation failed: no candidates with face similarity >= 0.75 found (total list: {orderedFaceSimilarityList.Count})");
                return false;
            }

            int highSimilarityCandidatesInSubQuery = 0;
            /// Accumulating the re-scored sub-query candidate similarity scores
            double cumulativeFaceSimilarity = 0;

            // Each candidate is re-scored against the subquery key's face vector. The stored
            // FaceSimilarity only selects candidates and is logged.
            foreach(var candidate in candidateSet)
            {
                /// Same equation as used for the main query
                /// Re-scoring before calculating similarity
                double subqueryTop10FaceScore = FaceSimilarityReScorer.ReScoreFaceSimilarity(CosineSimilarityCalculator.CalculateCosineSimilarity(subqueryKey.ReIDFeaturesFace, candidate.ReIDFeaturesFace));
                /// 0.72 threshold is the same used for the Main Query validation, by choice.
                if (subqueryTop10FaceScore >= 0.72)
                    highSimilarityCandidatesInSubQuery++;

                m_logger.WriteDebug($"[subquery] Re-scored face similarity: {subqueryTop10FaceScore:F3}, original: {candidate.FaceSimilarity:F3}");

                cumulativeFaceSimilarity += subqueryTop10FaceScore; // Accumulating candidate scores for later check, if Sub Query has exactly 50%
            }

            // With 6 of 11 high, the ratio is 0.545 and the subquery is valid. An exact 0.5 needs
            // an even count, for example 5 of 10, and k/2k is exactly 0.5 in float, so the
            // equality test can hit.
            float ratioForSuccess = (float)highSimilarityCandidatesInSubQuery / (float)candidateSet.Count;

            /// If >50% of candidates have high similarity, the subquery is for the same person and considered Valid.
            /// If exactly 50%, it's again a common perception case. Reaching consensus on the same handful of candidates.
            ///                Then we check their average similarity and let that weigh more to decide how valid this subquery is. 
            /// If <50%, the subquery is not for the same person and also considered Invalid.
            if (ratioForSuccess > 0.5)
            {
                m_logger.WriteDebug($"[subquery] Subquery valid: high similarity ratio ({highSimilarityCandidatesInSubQuery}/{candidateSet.Count} = {ratioForSuccess:F2}) exceeds 50%");
                return true;
            }
            else if (ratioForSuccess == 0.5)
            {
                // The average covers all candidates, including the low ones. Re-scored values of
                // 0.80 and 0.60 average 0.70, which is invalid.
                double avgFaceSimilarity = cumulativeFaceSimilarity / candidateSet.Count;

                if (avgFaceSimilarity < 0.72)
                {
                    m_logger.WriteDebug($"[subquery] Subquery invalid: ratio is 50% but average similarity ({avgFaceSimilarity:F3}) < 0.72");
                    return false;
                }
                else
                {
                    m_logger.WriteDebug($"[subquery] Subquery valid: ratio is 50% and average similarity ({avgFaceSimilarity:F3}) >= 0.72");
                    return true;
                }
            }
            else
            {
                m_logger.WriteDebug($"[subquery] Subquery invalid: low similarity ratio ({highSimilarityCandidatesInSubQuery}/{candidateSet.Count} = {ratioForSuccess:F2}) below 50%");
                return false;
            }
        }

        /// <summary>
        /// Computes final similarity score (re-scoring) for each candidate.
        ///
        /// Maps the raw similarities between the main query image and the candidate
        /// images for the person REID and the face to a final similarity score.
        ///
        /// Also depends on existence of face vector for the main query image and the
        /// candidates. E.g: If the user didn't save the face in the child profile
        /// the main query image would be dependent on person REID only.
        /// </summary>
        private List<PersonFaceVectorSearchDto> ApplyFinalRescore(float[] faceREIDFeaturesOfMainQuery, List<PersonFaceVectorSearchDto> galleryList, string excludeGuid, bool faceReIDBlocked)
        {
            var personAnalyticsDatas = new List<PersonFaceVectorSearchDto>(galleryList.Count);
            // When face ReID is blocked, the face data is wiped in place and no rescoring is done,
            // so Similarity keeps its incoming value.
            if (faceReIDBlocked)
            {
                foreach (var galleryItem in galleryList)
                {
                    galleryItem.ChildGuid = Guid.Empty.ToString();
                    galleryItem.ChildFrontalScore = -1;
                    galleryItem.ReIDFeaturesFace = null;
                    galleryItem.FaceSimilarity = 0;
                    galleryItem.FaceGender = (int)GENDER.MALE;
                    galleryItem.ComparedFaceGuid = null;
                    // Person-only 검색에서는 PersonGender 자체가 외모 기반 성별 정보이므로 결과 Gender를 그대로 유지한다.
                    galleryItem.Gender = galleryItem.PersonGender;
                }
                // The caller's own list and objects are returned, not copies.
                return galleryList;
            }

            var flag = FloatArrayHasValue(faceREIDFeaturesOfMainQuery);
            foreach (PersonFaceVectorSearchDto analyticsData in galleryList)
            {
                // The excluded item passes through with its original scores. A null or empty
                // excludeGuid excludes nothing.
                if (!string.IsNullOrEmpty(excludeGuid) && analyticsData.Guid == excludeGuid)
                {
                    personAnalyticsDatas.Add(analyticsData);
                    continue;
                }

                // A negative ChildFrontalScore marks a candidate without a usable face; the
                // blocked branch writes -1.
                bool anatomyCheck = analyticsData.ChildFrontalScore >= 0;

                ///Calculate Re-scored similarity score - to specify similarity criteria
                var adjustedScore = FinalRescorer.CalculateFinalRescore(flag, anatomyCheck, analyticsData.PersonSimilarity, analyticsData.FaceSimilarity);

                ///Store Overall similarity and then Person or Face similarity, if one of them is N/A
                analyticsData.Similarity = adjustedScore;
                // The rescored value overwrites FaceSimilarity only when both sides have face
                // data; otherwise it overwrites PersonSimilarity. Either way, the raw value in
                // that field is lost.
                if (flag && anatomyCheck)
                {
                    analyticsData.FaceSimilarity = adjustedScore;
                }
                else
                {
                    analyticsData.PersonSimilarity = adjustedScore;
                }

                personAnalyticsDatas.Add(analyticsData);
            }
            return personAnalyticsDatas;
        }

        /// <summary>
        /// Returns a filter predicate that selects results whose <see cref="PersonFaceVectorSearchDto.Similarity"/> meets the given threshold.
        /// </summary>
        private Func<PersonFaceVectorSearchDto, bool> FilterByThreshold(float threshold)
        {
            return source => source.Similarity >= threshold;
        }

        /// <summary>
        /// Returns a filter predicate that selects results whose <see cref="PersonFaceVectorSearchDto.Gender"/> matches the specified gender.
        /// </summary>
        private Func<PersonFaceVectorSearchDto, bool> FilterByGender(GENDER gender)
        {
            return source => source.Gender == (int)gender;
        }

        private bool FloatArrayHasValue(float[] floatArray)
        {
            return floatArray != null && floatArray.Length > 0;
        }

        /// <summary>
        /// Determines whether proxy face detection is needed, and if so, computes the search window.
        ///
        /// When the main query image has no face vector (e.g. back-facing subject) but has a person vector,
        /// proxy face detection is triggered to find alternative frontal shots of the same person.
        ///
        /// Proxy window: eventDateTime ± 12 hours, used as a soft search boundary to scope the proxy face search.
        /// </summary>
        private (bool Needed, DateTime StartTime, DateTime EndTime) NeedCheckProxyFace(float[] personREIDFeaturesOfMainQuery, float[] faceREIDFeaturesOfMainQuery, DateTime eventDateTimeOfMainQuery)
        {
            if (FloatArrayHasValue(faceREIDFeaturesOfMainQuery))
            {
                return (false, DateTime.MinValue, DateTime.MinValue);
            }

            if (FloatArrayHasValue(personREIDFeaturesOfMainQuery))
            {
                // An event at 10:00 gives a window from 22:00 the day before to 22:00 the day
                // after.
                var (validStart, validEnd) = (eventDateTimeOfMainQuery.AddHours(-12.0), eventDateTimeOfMainQuery.AddHours(12.0));
                return (true, validStart, validEnd);
            }

            // With neither vector, no proxy search is done, and MinValue marks the unused window.
            return (false, DateTime.MinValue, DateTime.MinValue);
        }

        /// <summary>
        /// Validates a proxy face candidate by cross-checking that its face vector is consistent with a pool of other candidates.
        ///
        /// 1. Picks the selected proxy face candidate and retrieves its face vector
        /// 2. Collects candidates excluding the main query and the proxy candidate itself (the pool, used for consistency check)
        /// 3. For each pool member, computes face similarity between the proxy candidate and the pool member
        /// 4. If any pool member has face similarity ≤ 0.62, the proxy candidate is NOT the same person → reject
        /// 5. Otherwise approve and return the validated face vector + gender
        ///
        /// Put simply, if the proxy face candidate is not consistent with every other candidate in the pool it should not be approved.
        /// The candidate itself and the main query image are excluded from this check.
        /// </summary>
        private (bool Result, float[] FeatureVector, GENDER Gender) IsProxyFaceApplicable(List<PersonFaceVectorSearchDto> proxyFaceCandidates, PersonFaceVectorSearchDto pickedProxyFaceCandidate, string mainQueryKeyImageGuid)
        {
            var proxyFaceValidationList = proxyFaceCandidates.Where(x => x.Guid != mainQueryKeyImageGuid && x.Guid != pickedProxyFaceCandidate.Guid).ToList();

            // The picked candidate's face vector is fetched before the pool check, so a failed
            // fetch, including one caused by the global block, rejects it.
            var (getFaceVectorProxyFaceResult, proxyFaceVector, proxyFaceGender) = GetComparedFaceVectorInfo(pickedProxyFaceCandidate);
            if (getFaceVectorProxyFaceResult == false)
            {
                m_logger.WriteError("[proxy_face] Failed to retrieve face vector info for picked proxy face candidate");
                return (false, null, GENDER.MALE);
            }

            // With an empty pool there is nothing to contradict the candidate, so it is approved.
            if (proxyFaceValidationList.Any() == false)
            {
                m_logger.WriteDebug("[proxy_face] Proxy face candidate pool is empty (excluding main query and picked candidate)");
                return (true, proxyFaceVector, proxyFaceGender);
            }

            var validationStopwatch = new Stopwatch();
            validationStopwatch.Start();
            foreach (var infoItem in proxyFaceValidationList)
            {
                var (getFaceVectorInfoResult, poolMemberFaceVector, poolMemberFaceGender) = GetComparedFaceVectorInfo(infoItem);
                // A single pool member whose vector cannot be fetched rejects the whole candidate.
                if (getFaceVectorInfoResult == false)
                {
                    m_logger.WriteError("[proxy_face] Failed to retrieve face vector info for candidate pool member");
                    return (false, null, GENDER.MALE);
                }

                var proxyFaceSimilarity = FaceSimilarityReScorer.ReScoreFaceSimilarity(CosineSimilarityCalculator.CalculateCosineSimilarity(proxyFaceVector, poolMemberFaceVector));
                // The threshold is inclusive: exactly 0.62 rejects. The first low member returns
                // at once, so the timing is logged only after a full pass.
                if (proxyFaceSimilarity <= 0.62)
                {
                    m_logger.WriteDebug($"[proxy_face] Proxy face candidate rejected: similarity with pool member too low (<= 0.62): {proxyFaceSimilarity:F3}");
                    return (false, null, GENDER.MALE);
                }
            }
            validationStopwatch.Stop();
            m_logger.WriteDebug($"[proxy_face] Proxy face validation loop completed ({proxyFaceValidationList.Count} candidates): {validationStopwatch.ElapsedMilliseconds}ms");

            m_logger.WriteDebug("[proxy_face] Proxy face candidate approved: all pool similarities > 0.62");
            return (true, proxyFaceVector, proxyFaceGender);
        }

        /// <summary>
        /// Validates whether a proxy face candidate is consistent with the main query by comparing it against other proxy face candidates using person vectors.
        ///
        /// We look in the nearest 5 candidates to proxyFaceCandidate from proxyFaceValidationList, excluding the main query image.
        /// We then fetch their person vectors and calculate cosine similarities with the proxy face candidate's person vector.
        /// If more than half of them have a high person similarity (>= 0.8), the proxy face is valid.
        /// If exactly half, the average similarity must be >= 0.8; otherwise the proxy face is invalid.
        /// </summary>
        private bool IsProxyFaceValid(List<PersonFaceVectorSearchDto> proxyFaceValidationList, PersonFaceVectorSearchDto proxyFaceCandidate, string mainQueryKeyImageGuid)
        {
            // Take(5) keeps the first five in list order after exclusion, so "nearest" depends on
            // how the caller ordered the list. An empty result is invalid and also avoids dividing
            // by zero.
            var infoList = proxyFaceValidationList.Where(x => x.Guid != proxyFaceCandidate.Guid && x.Guid != mainQueryKeyImageGuid).Take(5).ToList();
            if (infoList.Any() == false)
            {
                m_logger.WriteDebug($"[proxy_face] Validation failed: no candidates found in top 5 (total validation list: {proxyFaceValidationList.Count})");
                return false;
            }

            bool result = false;
            float[] vector = null;
            (result, vector, _) = GetPersonVectorInfo(proxyFaceCandidate);
            if (result == false)
            {
                m_logger.WriteError("[proxy_face] Failed to retrieve person vector info for proxy face candidate");
                return false;
            }
            
            // The candidate's vector is kept aside because vector is reused inside the loop.
            var queryRef = vector;
            var compareGallery = new List<float[]>(5);
            foreach (var infoItem in infoList)
            {
                (result, vector, _) = GetPersonVectorInfo(infoItem);
                if (result == false)
                {
                    m_logger.WriteError("[proxy_face] Failed to retrieve person vector info for validation candidate");
                    return false;
                }
                compareGallery.Add(vector);
            }

            int countHigh = 0;
            double totalProxyScore = 0;
            foreach (var featureVector in compareGallery)
            {
                // Raw cosine similarity is used here, without the face re-scoring.
                double rawProxyResult = CosineSimilarityCalculator.CalculateCosineSimilarity(queryRef, featureVector);
                if (rawProxyResult >= 0.8) countHigh++;
                totalProxyScore += rawProxyResult;
            }

            // With 3 of 5 high, the ratio is 0.6 and the proxy is valid. A tie needs an even
            // count, for example 2 of 4, which then falls to the average check against 0.8.
            float ratioForSuccess = (float)countHigh / (float)infoList.Count;
            if (ratioForSuccess > 0.5)
            {
                m_logger.WriteDebug($"[proxy_face] Proxy face valid: high similarity ratio ({countHigh}/{infoList.Count} = {ratioForSuccess:F2}) exceeds 50%");
                return true;
            }
            else if (ratioForSuccess == 0.5)
            {
                double avgProxyResult = totalProxyScore / infoList.Count;
                if (avgProxyResult < 0.8)
                {
                    m_logger.WriteDebug($"[proxy_face] Proxy face invalid: ratio is 50% but average similarity ({avgProxyResult:F3}) < 0.8");
                    return false;
                }
                else
                {
                    m_logger.WriteDebug($"[proxy_face] Proxy face valid: ratio is 50% and average similarity ({avgProxyResult:F3}) >= 0.8");
                    return true;
                }
            }
            else
            {
                m_logger.WriteDebug($"[proxy_face] Proxy face invalid: low similarity ratio ({countHigh}/{infoList.Count} = {ratioForSuccess:F2}) below 50%");
                return false;
            }
        }
    }
}
