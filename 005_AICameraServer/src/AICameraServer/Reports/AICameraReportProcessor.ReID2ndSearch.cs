/*
 * Runs a second-stage person re-identification search for one custom query and returns its hits as
 * a single table batch. The serialized filter is read first, and cameras are split into local ones
 * and those grouped under federated roots. When the main query's camera is a local ReID camera, a
 * proxy face may be chosen near the main event; otherwise federated sites may be asked to choose
 * one. A main query and candidate lookups then run locally and through federated custom queries,
 * and a follow-up subquery runs for each accepted candidate. All results are then merged, filtered
 * by gender, time window and threshold, rescored, deduplicated by Guid, capped and labelled before
 * rows are built. The same filter object is changed in place and serialized for each federated
 * call, so the order of steps decides which sender, camera map and face features each remote site
 * receives.
 */
using Genetec.Sdk;
using Genetec.Sdk.Entities;
using Genetec.Sdk.Entities.Utilities;
using Genetec.Sdk.Queries;
using ObmeLia;
using ObmeLia.Persistence;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ObmeLia.Persistence.Helpers;
using ObmeLia.Persistence.Models;
using AICameraCommon;
using AICameraCommon.Reports;
using PriviTec;
using PriviTec.Models;
using PriviTec.Log;
using AICameraCommon.Filters;
using static AICameraServer.Modules.QueryManager;

namespace AICameraServer.Reports
{
    public partial class AICameraReportProcessor
    {
        /// <summary>
        /// isQueryCancelled is polled before any work and again for each row read.
        /// sendQueryResultBatch is called exactly once, near the end, with one table and true. Each
        /// early return before that point ends the query without sending any batch.
        /// </summary>
        public async Task ProcessReIDVector2ndSearchCustomQuery(CustomQuery query, Func<bool> isQueryCancelled, SendQueryResultBatch sendQueryResultBatch, Guid pluginGuid, Guid queryId)
        {
            m_logger.WriteDebug($"id: {queryId} Started");
            if (isQueryCancelled()) return;
            m_logger.WriteDebug($"id: {queryId} Maximum result count: {query.MaximumResultCount}");
            // When FilterData is null, a fresh filter with its default values is used, and those
            // defaults decide whether the next check aborts.
            GenetecSimilaritySearchFilter aicameraReportFilter = query.FilterData != null ? SerializationHelper.DeserializeFromString<GenetecSimilaritySearchFilter>(query.FilterData) : new GenetecSimilaritySearchFilter();

            // Person filter check is mandatory
            if (!aicameraReportFilter.IsCheckedPerson)
            {
                m_logger.WriteError($"id: {queryId} Person filter check is mandatory - query aborted");
                return;
            }

            // The gender filter can later be replaced by the proxy face's gender, a local or
            // federated gender determination, or the first subquery candidate's gender. Whatever
            // value it holds at the end is used to filter the merged results.
            var selectedGenderUsingInThisSearch = (GENDER)aicameraReportFilter.SelectedGender;
            var subqueryPersonThreshold = aicameraReportFilter.SubqueryPersonThreshold;
            var subqueryFaceThreshold = aicameraReportFilter.SubqueryFaceThreshold;
            var subqueryCount = aicameraReportFilter.SubqueryCount;
            var subqueryKeyOnTop = aicameraReportFilter.SubQueryKeyOnTop;
            var customTagOfMainQuery = aicameraReportFilter.CustomTag;
            var frontalScoreThresholdForMainQuery = aicameraReportFilter.FrontalScoreThresholdForMainQuery;
            var personREIDFeaturesOfMainQuery = aicameraReportFilter.ReIDFeaturesPerson;
            var faceREIDFeaturesOfMainQuery = aicameraReportFilter.ReIDFeaturesFace;
            var mainQueryKeyImageGuid = aicameraReportFilter.MainQueryKeyImageGuid;
            // The main event time arrives as a tick count and is read as a UTC time. It is passed
            // to the proxy-face window check and to gender determination.
            var eventTimeOfMainQuery = new DateTime(aicameraReportFilter.EventDateTimeOfMainQuery, DateTimeKind.Utc);
            var cameraOfMainQuery = aicameraReportFilter.CameraOfMainQuery;
            var topValueCountForGender = aicameraReportFilter.TopValueCountForGender;
            var pluginDirectory = GetDirectoryID();

            // Before forwarding the query to federated sites, this code sets PluginSender to the
            // local directory. A request that arrives carrying this site's own directory is
            // therefore dropped here and is not processed a second time.
            if (aicameraReportFilter.PluginSender == pluginDirectory)
            {
                m_logger.WriteDebug($"id: {queryId} Query skipped - sender directory matches current directory (not federated)");
                return;
            }

            var localCameras = new List<Guid>();
            var federatedCameras = new Dictionary<Guid, List<Guid>>();

            // Only the first camera of each root group is resolved and checked. The whole list of
            // that group then goes to the local list or the federated map. If the entity is
            // missing, or the list is empty so the lookup uses Guid.Empty, the group is dropped
            // entirely.
            foreach (var federateCameraGuids in aicameraReportFilter.CameraGuidsByFederateRoot)
            {
                m_logger.WriteTrace($"id: {queryId} Federation root GUID: {federateCameraGuids.Key}");
                var federatedCamera = m_engine.GetEntity(federateCameraGuids.Value.FirstOrDefault()) as Camera;
                if (federatedCamera != null)
                {
                    m_logger.WriteTrace($"id: {queryId} Federation camera: {federatedCamera.Guid}, ownerRoleType: {federatedCamera.OwnerRoleType}");
                    // A synchronised camera is kept under its federation root key so that root can
                    // be queried remotely. Any other camera counts as local.
                    if (federatedCamera.Synchronised)
                    {
                        m_logger.WriteTrace($"id: {queryId} Federation camera belongs to other server");
                        federatedCameras.Add(federateCameraGuids.Key, federateCameraGuids.Value);
                    }
                    else
                    {
                        m_logger.WriteTrace($"id: {queryId} Federation camera belongs to this server");
                        localCameras.AddRange(federateCameraGuids.Value);
                    }
                }
            }

            // The role's configuration stays null when the role cannot be found or has no specific
            // configuration. In that case pluginCameras stays empty, and no local database query
            // runs.
            var role = m_engine.GetEntity(pluginGuid) as Role;
            PluginConfig roleSpecificConfiguration = null;
            if (role?.SpecificConfiguration != null)
            {
                roleSpecificConfiguration = SerializationHelper.DeserializeFromString<PluginConfig>(role.SpecificConfiguration);
            }
            bool disableFaceEvents = false;
            // Blocking clears the face features both in the filter and in the local copy, so every
            // later federated request is serialized without them. disableFaceEvents also blanks
            // the face columns of each output row.
            bool isFaceReIDBlocked = IsFaceReIDBlocked(roleSpecificConfiguration);
            if (isFaceReIDBlocked)
            {
                aicameraReportFilter.ReIDFeaturesFace = null;
                faceREIDFeaturesOfMainQuery = null;
                disableFaceEvents = true;
            }
            var pluginCameras = new List<Guid>();
            var checkProxyFace = false;
            if (roleSpecificConfiguration?.lstActivateCamera != null)
            {
                // The search pool holds the activated cameras whose person ReID mode is On.
                // checkProxyFace is true only when the main query's camera is in this pool. Local
                // searches cover only local cameras that are also in the pool.
                var searchCameraPool = new HashSet<Guid>(
                    roleSpecificConfiguration.lstActivateCamera
                        .Where(x => x.REIDPersonMode == REIDPersonMode.On)
                        .Select(x => x.Guid)
                );
                checkProxyFace = searchCameraPool.Any(x => x == cameraOfMainQuery);

                if (!checkProxyFace)
                {
                    m_logger.WriteDebug($"id: {queryId} NO main query camera out of plugin cameras in this site");
                }
                pluginCameras = localCameras.Where(localCam =>
                    searchCameraPool.Contains(localCam)
                ).ToList();
            }

            // The similarity threshold is applied only at the very end, after rescoring and
            // deduplication.
            var thresholdToInsert = aicameraReportFilter.SimilarityThreshold;

            // Early exit if no ReID features
            if ((aicameraReportFilter.ReIDFeaturesPerson == null || aicameraReportFilter.ReIDFeaturesPerson.Length == 0) &&
                (aicameraReportFilter.ReIDFeaturesFace == null || aicameraReportFilter.ReIDFeaturesFace.Length == 0))
            {
                m_logger.WriteDebug($"id: {queryId} NO ReIDFeatures from filter");
                return;
            }
            var haveFederation = false;
            // haveFederation marks that the main query's camera belongs to a federated group.
            // Together with a non-empty federated map, it allows the proxy-face step to be
            // delegated to federated sites.
            if (federatedCameras.Values.SelectMany(x => x).Contains(cameraOfMainQuery))
            {
                haveFederation = true;
            }

            // Get query time range with fallback values
            var lowerBound = query.TimeRange.DateTime;
            DateTime upperBound;
            // Adding the time span throws ArgumentOutOfRangeException when the result is out of
            // range. The catch then replaces both bounds with the last 365 days up to now.
            try
            {
                upperBound = query.TimeRange.DateTime.Add(query.TimeRange.TimeSpan);
            }
            catch (Exception)
            {
                lowerBound = DateTime.UtcNow.AddDays(-365);
                upperBound = DateTime.UtcNow;
            }

            // Expand the search range to at least 12 hours
            var expandedLowerBound = lowerBound;
            var expandedUpperBound = upperBound;
            var timeSpan = upperBound - lowerBound;
            // The shortfall is split evenly, with a half hour per side for an odd hour. For a 9h
            // span, floor(3)=3 gives 1h30m per side, for exactly 12h. For a 9.5h span,
            // floor(2.5)=2 gives 1h per side, for 11.5h. So a fractional span can stay just under
            // 12h.
            if (timeSpan.TotalHours < 12)
            {
                var additionalHoursTotal = (int)Math.Floor(12.0 - timeSpan.TotalHours);
                var additionalHoursPerSide = additionalHoursTotal / 2;
                var additionalMinutesPerSide = additionalHoursTotal % 2 == 1 ? 30 : 0;
                expandedLowerBound = lowerBound.AddHours(-additionalHoursPerSide).AddMinutes(-additionalMinutesPerSide);
                expandedUpperBound = upperBound.AddHours(additionalHoursPerSide).AddMinutes(additionalMinutesPerSide);
                m_logger.WriteDebug($"id: {queryId} Query time span ({timeSpan.TotalHours:F1}h) is less than {12}h. " +
                    $"Expanding search range by {additionalHoursPerSide}h + {additionalMinutesPerSide}m before and after: " +
                    $"[{lowerBound:yyyy-MM-dd HH:mm:ss} to {upperBound:yyyy-MM-dd HH:mm:ss}] -> " +
                    $"[{expandedLowerBound:yyyy-MM-dd HH:mm:ss} to {expandedUpperBound:yyyy-MM-dd HH:mm:ss}]");
            }

            // This single token source is passed to every local database enumeration. It is
            // cancelled whenever isQueryCancelled reports true during a read loop, and it is
            // disposed once the result batch has been sent.
            using (var cts = new CancellationTokenSource())
            {
                // TopValueCount serves both as the two per-call result limits passed to the
                // database manager and as the starting capacity of the result lists.
                int MaxCountPerFile = aicameraReportFilter.TopValueCount;
                bool isProxyFaceValid = false;
                float[] proxyFaceReIDFeatures = null;
                GenderDeterminationCallSite genderDeterminationCallSite = GenderDeterminationCallSite.None;
                PersonFaceVectorSearchDto proxyFaceCandidate = null;

                // The proxy-face step runs here only when the main camera is local and has ReID
                // on. Otherwise, the federated branch below may ask remote sites to run the same
                // step.
                if (pluginCameras.Any() && checkProxyFace)
                {
                    // NeedCheckProxyFace decides from the main query's features and event time
                    // whether a proxy face is sought. It also returns the time window to search
                    // around the main event.
                    var (needProxyFaceCheck, proxyFaceLowerBound, proxyFaceUpperBound) = NeedCheckProxyFace(personREIDFeaturesOfMainQuery, faceREIDFeaturesOfMainQuery, eventTimeOfMainQuery);

                    m_logger.WriteDebug($"[proxy_face] Need to check proxy face candidates: {needProxyFaceCheck}");

                    if (needProxyFaceCheck)
                    {
                        var fromCameraList = new List<Guid>() { cameraOfMainQuery };
                        var proxyFaceMainQueryResultList = new List<PersonFaceVectorSearchDto>();

                        var swProxyFaceQuery = new Stopwatch();
                        swProxyFaceQuery.Start();

                        // Only the main query's camera is searched, within the proxy window, with
                        // the last flag set. A break on cancellation leaves only the current
                        // batch. The cancelled token is then what stops the database enumeration.
                        foreach (var proxyFaceQueryResult in m_dbManager.GetReIDEventsVectorWithFiltersWithoutBestshot(
                            fromCameraList, proxyFaceLowerBound, proxyFaceUpperBound,
                            aicameraReportFilter, MaxCountPerFile, MaxCountPerFile,
                            cts.Token, false, needProxyFaceCheck))
                        {
                            var mainResult = proxyFaceQueryResult.mainResult;

                            foreach (var resultDto in mainResult)
                            {
                                if (isQueryCancelled())
                                {
                                    cts.Cancel();
                                    break;
                                }
                                proxyFaceMainQueryResultList.Add(resultDto.ToSearchDto());
                            }

                            if (m_logger.IsDebugEnabled)
                            {
                                var debugLog = new StringBuilder();
                                debugLog.Append($"id: {queryId} Proxy face query - compared and sorted {mainResult.Count} events");
                                m_logger.WriteDebug(debugLog.ToString());
                            }
                        }

                        proxyFaceMainQueryResultList = proxyFaceMainQueryResultList.OrderByDescending(x => x.Similarity).ToList();
                        swProxyFaceQuery.Stop();

                        if (m_logger.IsDebugEnabled)
                        {
                            var debugLog = new StringBuilder();
                            debugLog.Append($"id: {queryId} Proxy face query completed: {proxyFaceMainQueryResultList.Count} results, Time elapsed: {swProxyFaceQuery.ElapsedMilliseconds}ms");
                            m_logger.WriteDebug(debugLog.ToString());
                        }

                        // TakeWhile on a list in descending order keeps exactly the entries with
                        // similarity of at least 0.8. For 0.93, 0.85, 0.79, 0.90 it keeps 0.93,
                        // 0.90 and 0.85.
                        proxyFaceMainQueryResultList = proxyFaceMainQueryResultList.OrderByDescending(x => x.Similarity)
                                                                                    .TakeWhile(x => x.Similarity >= 0.8)
                                                                                    .ToList();

                        // Only entries whose face frontal score reaches the main query's frontal
                        // threshold can be a proxy face.
                        var proxyFaceCandidateList = proxyFaceMainQueryResultList.Where(x => x.ChildFrontalScore >= frontalScoreThresholdForMainQuery).ToList();

                        if (proxyFaceMainQueryResultList.Count >= MaxCountPerFile && proxyFaceCandidateList.Count < 30)
                        {
                            m_logger.WriteDebug($"[proxy_face] the number of proxy face list({proxyFaceMainQueryResultList.Count}) >= {MaxCountPerFile}" +
                                $"and candidate list({proxyFaceCandidateList.Count}) < {30}");
                        }

                        // The combined score is similarity×100 plus frontal score. For example,
                        // 0.85 with frontal 70 scores 155, and 0.90 with frontal 60 scores 150, so
                        // frontality can outrank similarity. Ties fall to the higher frontal score
                        // and then the newer event, and at most 30 candidates are kept.
                        proxyFaceCandidateList = proxyFaceCandidateList
                            .Select(x =>
                            {
                                var similarityScore = (x.Similarity * 100d) + x.ChildFrontalScore;
                                return (item: x, SimilarityScore: similarityScore);
                            })
                            .OrderByDescending(x => x.SimilarityScore)
                            .ThenByDescending(x => x.item.ChildFrontalScore)
                            .ThenByDescending(x => x.item.EventDateTime)
                            .Select(x => x.item)
                            .Take(30)
                            .ToList();

                        var neededProxyFaceCheck = false;
                        // The top-scored candidate is tested with IsProxyFaceApplicable. When it
                        // is applicable, its returned face features become the proxy features.
                        // When it is not, the candidate is cleared.
                        if (proxyFaceCandidateList.Any())
                        {
                            proxyFaceCandidate = proxyFaceCandidateList.First();

                            var (getFace, faceFeaturesCheckProxy, personGenderCheckProxy) = IsProxyFaceApplicable(proxyFaceCandidateList, proxyFaceCandidate, mainQueryKeyImageGuid);
                            neededProxyFaceCheck = getFace;
                            proxyFaceReIDFeatures = faceFeaturesCheckProxy;

                            proxyFaceCandidate = neededProxyFaceCheck ? proxyFaceCandidate : null;
                        }

                        var emptyGuidString = Guid.Empty.ToString();
                        // This list is taken from every entry of 0.8 or more, regardless of
                        // frontal score. It keeps entries with no compared face, or whose compared
                        // face is their own child. It is the reference list for IsProxyFaceValid.
                        var proxyFaceCandidateListWithoutGender = proxyFaceMainQueryResultList
                            .Where(x => x.ComparedFaceGuid == null || x.ComparedFaceGuid == emptyGuidString || x.ChildGuid == x.ComparedFaceGuid)
                            .ToList();

                        // A candidate that was found applicable must still pass IsProxyFaceValid.
                        // If it fails, isProxyFaceValid stays false and the candidate is cleared.
                        if (neededProxyFaceCheck)
                        {
                            isProxyFaceValid = IsProxyFaceValid(proxyFaceCandidateListWithoutGender, proxyFaceCandidate, mainQueryKeyImageGuid);
                            proxyFaceCandidate = isProxyFaceValid ? proxyFaceCandidate : null;
                        }
                        else
                        {
                            isProxyFaceValid = false;

                            if (m_logger.IsDebugEnabled)
                            {
                                if (!proxyFaceCandidateListWithoutGender.Any())
                                {
                                    m_logger.WriteDebug($"[proxy_face] No person with similarity over 0.8 in gender queue");
                                }
                                else if (!proxyFaceCandidateList.Any())
                                {
                                    m_logger.WriteDebug($"[proxy_face] No person has face among the 0.8+ similarity candidates");
                                }
                            }
                        }
                    }

                    // A valid proxy face replaces the face features in both the filter and the
                    // local copy. The main query, the subqueries and any later federated request
                    // therefore use the proxy features, and the gender is taken from the proxy
                    // candidate.
                    if (isProxyFaceValid)
                    {
                        aicameraReportFilter.ReIDFeaturesFace = proxyFaceReIDFeatures;
                        faceREIDFeaturesOfMainQuery = aicameraReportFilter.ReIDFeaturesFace;
                        selectedGenderUsingInThisSearch = (GENDER)proxyFaceCandidate.Gender;
                    }
                    else if (needProxyFaceCheck && !isProxyFaceValid)
                    {
                        // now we will determine gender at face vector table
                        selectedGenderUsingInThisSearch = DetermineGender(cameraOfMainQuery, eventTimeOfMainQuery, selectedGenderUsingInThisSearch,
                                                                personREIDFeaturesOfMainQuery, faceREIDFeaturesOfMainQuery,
                                                                frontalScoreThresholdForMainQuery, topValueCountForGender, mainQueryKeyImageGuid, cts.Token);
                        // Recording the call site stops the later fallback gender determination
                        // from running a second time when no subquery is valid.
                        genderDeterminationCallSite = GenderDeterminationCallSite.AtNoValidProxyFace;
                        m_logger.WriteDebug($"Gender filter set by gender determination (no valid proxy face): {selectedGenderUsingInThisSearch}");
                    }
                }
                else if (federatedCameras.Any() & haveFederation)
                {
                    // Delegation happens only on the main plugin and only when the query names no
                    // entities. The sender and camera map written into the filter stay set for
                    // every later federated request in this method.
                    if (IsMainPlugin(pluginGuid) && !query.QueryEntities.Any())
                    {
                        aicameraReportFilter.PluginSender = pluginDirectory;
                        aicameraReportFilter.CameraGuidsByFederateRoot = new SerializableDictionary<Guid, List<Guid>>(federatedCameras);

                        QueryCompletedEventArgs response = await CustomQueryAsync(
                            queryId,
                            Globals.ReID2ndSearchProxyFaceFederateQuery,
                            query,
                            SerializationHelper.SerializeToString(aicameraReportFilter),
                            federatedCameras.Keys.ToList());

                        // A null response is only logged, and a response that reports an error is
                        // skipped. In both cases the search goes on with the original face
                        // features and gender.
                        if (response == null || response.Data == null || response.Data.Rows == null)
                        {
                            m_logger.WriteError($"id: {queryId} Federation result or its properties is null");
                        }
                        else if (GetQueryResultError(response).ErrorType == ErrorType.None)
                        {
                            // Only the first row is read, and both branches break. A valid row
                            // supplies the candidate and face features but leaves the gender
                            // unchanged. An invalid row supplies the gender and call site. Face
                            // features stored as DBNull become an empty array.
                            foreach (DataRow dr in response.Data.Rows)
                            {
                                bool isProxyFaceValidCheck = (bool)dr["IsProxyFaceValid"];
                                float[] reidFeaturesFaceCheck = dr["ReIDFeaturesFace"] != DBNull.Value ? (float[])dr["ReIDFeaturesFace"] : new float[0];
                                GENDER selectedGenderUsingInThisSearchCheck = (GENDER)(int)dr["SelectedGender"];
                                GenderDeterminationCallSite genderDeterminationCallSiteCheck = (GenderDeterminationCallSite)(int)dr["GenderDeterminationCallSite"];
                                string proxyFaceCandidateCheck = dr["ProxyFaceCandidate"].ToString();

                                isProxyFaceValid = isProxyFaceValidCheck;

                                if (isProxyFaceValidCheck)
                                {
                                    proxyFaceCandidate = SerializationHelper.DeserializeFromString<PersonFaceVectorSearchDto>(proxyFaceCandidateCheck);
                                    aicameraReportFilter.ReIDFeaturesFace = reidFeaturesFaceCheck;
                                    faceREIDFeaturesOfMainQuery = aicameraReportFilter.ReIDFeaturesFace;
                                    break;
                                }
                                selectedGenderUsingInThisSearch = selectedGenderUsingInThisSearchCheck;
                                genderDeterminationCallSite = genderDeterminationCallSiteCheck;
                                break;
                            }
                        }
                    }
                }

                // Main hits and subquery candidates are gathered here from the local database and
                // later from federated sites.
                var mainQueryResultList = new List<PersonFaceVectorSearchDto>(MaxCountPerFile);
                var subqueryCandidateListFromFaceTable = new List<PersonFaceVectorSearchDto>(MaxCountPerFile);
                // NeedCheckSubqueryCandidates decides whether each database call also returns
                // subquery candidates. This flag is also what allows candidate selection further
                // down.
                var needCheckSubqueryCandidate = NeedCheckSubqueryCandidates(personREIDFeaturesOfMainQuery, faceREIDFeaturesOfMainQuery);
                m_logger.WriteDebug($"Need to check sub query candidates: {needCheckSubqueryCandidate}");

                if (pluginCameras.Any())
                {
                    var swMainquery = new Stopwatch();
                    swMainquery.Start();

                    // The main query runs on the local ReID cameras over the expanded range. It
                    // uses the current filter, which at this point may carry proxy face features.
                    // Each yielded batch holds main hits and possible subquery candidates.
                    foreach (var queryResult in m_dbManager.GetReIDEventsVectorWithFiltersWithoutBestshot(pluginCameras,
                                                                                                expandedLowerBound, expandedUpperBound,
                                                                                                aicameraReportFilter, MaxCountPerFile, MaxCountPerFile, cts.Token, needCheckSubqueryCandidate, false))
                    {
                        var mainResult = queryResult.mainResult;
                        var subResult = queryResult.subResult;

                        foreach (var resultDto in mainResult)
                        {
                            // A break on cancellation leaves only the current batch list. The next
                            // list and the enumeration still run, now under the cancelled token.
                            if (isQueryCancelled())
                            {
                                cts.Cancel();
                                break;
                            }

                            mainQueryResultList.Add(resultDto.ToSearchDto());
                        }

                        foreach (var resultDto in subResult)
                        {
                            if (isQueryCancelled())
                            {
                                cts.Cancel();
                                break;
                            }

                            subqueryCandidateListFromFaceTable.Add(resultDto.ToSearchDto());
                        }

                        if (m_logger.IsDebugEnabled)
                        {
                            var debugLog = new StringBuilder();
                            debugLog.Append($"id: {queryId} Main query - compared and sorted {mainResult.Count} events");
                            debugLog.Append($"\n Sub query candidates - compared and sorted {subResult.Count} events");
                            m_logger.WriteDebug(debugLog.ToString());
                        }
                    }

                    swMainquery.Stop();
                    if (m_logger.IsDebugEnabled)
                    {
                        var debugLog = new StringBuilder();
                        debugLog.Append($"id: {queryId} Main query completed: {mainQueryResultList.Count} results");
                        debugLog.Append($"\n Sub query candidates: {subqueryCandidateListFromFaceTable.Count} results, Time elapsed: {swMainquery.ElapsedMilliseconds}ms");
                        m_logger.WriteDebug(debugLog.ToString());
                    }
                }

                // The main query is repeated at the federated roots under the same main-plugin and
                // no-entity conditions. The filter sent now carries any proxy face features set
                // above.
                if (federatedCameras.Any() && IsMainPlugin(pluginGuid) && !query.QueryEntities.Any())
                {
                    aicameraReportFilter.PluginSender = pluginDirectory;
                    aicameraReportFilter.CameraGuidsByFederateRoot = new SerializableDictionary<Guid, List<Guid>>(federatedCameras);

                    QueryCompletedEventArgs response = await CustomQueryAsync(
                        queryId,
                        Globals.ReID2ndSearchMainQueryFederateQuery,
                        query,
                        SerializationHelper.SerializeToString(aicameraReportFilter),
                        federatedCameras.Keys.ToList());

                    if (response == null || response.Data == null || response.Data.Rows == null)
                    {
                        m_logger.WriteError($"id: {queryId} Federation result or its properties is null");
                    }
                    else
                    {
                        foreach (DataRow dataRow in response.Data.Rows)
                        {
                            if (isQueryCancelled())
                            {
                                cts.Cancel();
                                break;
                            }

                            // The casts need each column to hold a non-null value of exactly that
                            // type, or an InvalidCastException is thrown. EventTime is converted
                            // to local time here.
                            var dto = new PersonFaceVectorSearchDto
                            {
                                Guid = dataRow["Guid"].ToString(),
                                ObjectId = (Int64)dataRow["ObjectId"],
                                CameraName = dataRow["CameraName"].ToString(),
                                EventDateTime = ((DateTime)dataRow["EventTime"]).ToLocalTime(),
                                Similarity = (float)dataRow["Similarity"],
                                ChildGuid = dataRow["ChildGuid"].ToString(),
                                HasReID = (bool)dataRow["HasReID"] ? 1 : 0,
                                ChildFrontalScore = (int)dataRow["ChildFrontalScore"],
                                CustomTag = dataRow["CustomTag"].ToString(),
                                PersonSimilarity = (float)dataRow["PersonSimilarity"],
                                FaceSimilarity = (float)dataRow["FaceSimilarity"],
                                QueryType = (int)dataRow["QueryType"],
                                Gender = (int)dataRow["Gender"],
                                PersonGender = (int)dataRow["GenderPerson"],
                                FaceGender = (int)dataRow["GenderFace"],
                            };
                            // Rows are routed by candidate type. A row of any other type is read
                            // but then discarded.
                            var candidateType = (ReportResultCandidateType)Convert.ToInt32(dataRow["ReportResultCandidateType"]);
                            if (candidateType == ReportResultCandidateType.MainResult)
                            {
                                mainQueryResultList.Add(dto);
                                continue;
                            }
                            else if (candidateType == ReportResultCandidateType.SubQueryCandidate)
                            {
                                subqueryCandidateListFromFaceTable.Add(dto);
                                continue;
                            }
                        }

                        if (m_logger.IsDebugEnabled)
                        {
                            var debugLog = new StringBuilder();
                            debugLog.Append($"id: {queryId} Main query - compared and sorted after frderation {mainQueryResultList.Count} events");
                            debugLog.Append($"\n Sub query candidates - compared and sorted after frderation {subqueryCandidateListFromFaceTable.Count} events");
                            m_logger.WriteDebug(debugLog.ToString());
                        }
                    }
                }

                // The main hits are sorted by overall similarity. The candidates are sorted by
                // face similarity before selection, so selection receives the strongest face
                // matches first.
                mainQueryResultList = mainQueryResultList.OrderByDescending(x => x.Similarity).ToList();
                subqueryCandidateListFromFaceTable = subqueryCandidateListFromFaceTable.OrderByDescending(x => x.FaceSimilarity).ToList();

                var subqueryCandidates = new List<PersonFaceVectorSearchDto>();
                var orderedFaceSimilarityList = new List<PersonFaceVectorSearchDto>();
                var isSubqueryConsolidateValid = false;
                if (needCheckSubqueryCandidate)
                {
                    (subqueryCandidates, orderedFaceSimilarityList) = SelectSubqueryCandidates(subqueryCandidateListFromFaceTable, subqueryCount, selectedGenderUsingInThisSearch, customTagOfMainQuery,
                                                                   aicameraReportFilter.FrontalScoreThresholdForSubQuery, subqueryFaceThreshold,
                                                                   subqueryPersonThreshold, isProxyFaceValid ? proxyFaceCandidate : null);
                }

                var subqueryResultList = new List<PersonFaceVectorSearchDto>();
                // This counter is 1-based and is incremented for every candidate, valid or not.
                // Each subquery's number therefore equals its candidate's position, which the
                // relabelling at the end relies on.
                var subQueryNumber = 1;
                var swSubquery = new Stopwatch();
                swSubquery.Start();
                foreach (var subqueryCandidate in subqueryCandidates)
                {
                    var subQueryKeyValue = new SubQueryKeyValue(subqueryCandidate.Guid, subqueryCandidate.ReIDFeaturesPerson, subqueryCandidate.ReIDFeaturesFace, subqueryCandidate.FaceSimilarity);
                    // Face similarity decides the path. If no check is needed, the subquery is
                    // rejected. If face features are involved, the candidate is validated against
                    // the main key image. Otherwise the candidate is accepted without a check.
                    var (isNeedToCheckValidation, withFaceReidFeatures) = NeedSubqueryValidation(subQueryKeyValue.FaceSimilarity);

                    var isSubqueryValid = false;
                    if (!isNeedToCheckValidation)
                    {
                        isSubqueryValid = false;
                    }
                    else if (withFaceReidFeatures)
                    {
                        m_logger.WriteDebug($"[subquery] Sub query validation needed");
                        // Validate subquery with main key image
                        isSubqueryValid = IsSubqueryValid(orderedFaceSimilarityList, subQueryKeyValue, mainQueryKeyImageGuid);
                    }
                    else
                    {
                        isSubqueryValid = true;
                        m_logger.WriteDebug($"[subquery] Sub query validation not needed");
                    }
                    m_logger.WriteDebug($"[subquery] Is sub query valid: {isSubqueryValid}");

                    if (isSubqueryValid)
                    {
                        // A single valid subquery is enough for the gender to be taken from the
                        // candidate list afterwards, rather than from gender determination.
                        isSubqueryConsolidateValid = true;
                        if (m_logger.IsDebugEnabled)
                        {
                            m_logger.WriteDebug($"Sub query search time range: {expandedLowerBound} to {expandedUpperBound}");
                        }

                        // A subquery searches with the candidate's person features and the main
                        // query's face features, which may be the proxy features, or null when
                        // face is blocked. All other filter fields keep their default values.
                        var filter = new GenetecSimilaritySearchFilter
                        {
                            IsCheckedPerson = true,
                            ReIDFeaturesPerson = subqueryCandidate.ReIDFeaturesPerson,
                            ReIDFeaturesFace = faceREIDFeaturesOfMainQuery,
                        };
                        var subqueryIntermediate = new List<PersonFaceVectorSearchDto>(MaxCountPerFile);

                        foreach (var queryResult in m_dbManager.GetReIDEventsVectorWithFiltersWithoutBestshot(pluginCameras,
                                                                                                    expandedLowerBound, expandedUpperBound,
                                                                                                    filter, MaxCountPerFile, MaxCountPerFile, cts.Token, false, false))
                        {
                            var mainResult = queryResult.mainResult;

                            foreach (var resultDto in mainResult)
                            {
                                if (isQueryCancelled())
                                {
                                    cts.Cancel();
                                    break;
                                }
                                var subqueryIntermediateItem = resultDto.ToSearchDto();
                                // Each local hit is tagged with its subquery's 1-based number, so
                                // the results show which candidate found them.
                                subqueryIntermediateItem.QueryType = subQueryNumber;
                                subqueryIntermediate.Add(subqueryIntermediateItem);
                            }

                            if (m_logger.IsDebugEnabled)
                            {
                                m_logger.WriteDebug($"id: {queryId} Sub query - processed {mainResult.Count()} events");
                            }
                        }

                        // The federated subquery gets the sender, camera map, result limit,
                        // frontal threshold and main camera copied onto the new filter. Federated
                        // rows keep the QueryType value sent by the remote site instead of
                        // subQueryNumber.
                        if (federatedCameras.Any() && IsMainPlugin(pluginGuid) && !query.QueryEntities.Any())
                        {
                            filter.PluginSender = pluginDirectory;
                            filter.CameraGuidsByFederateRoot = new SerializableDictionary<Guid, List<Guid>>(federatedCameras);
                            filter.TopValueCount = MaxCountPerFile;
                            filter.FrontalScoreThresholdForSubQuery = aicameraReportFilter.FrontalScoreThresholdForSubQuery;
                            filter.CameraOfMainQuery = aicameraReportFilter.CameraOfMainQuery;

                            QueryCompletedEventArgs response = await CustomQueryAsync(
                                queryId,
                                Globals.ReID2ndSearchSubQueryFederateQuery,
                                query,
                                SerializationHelper.SerializeToString(filter),
                                federatedCameras.Keys.ToList());

                            if (response == null || response.Data == null || response.Data.Rows == null)
                            {
                                m_logger.WriteError($"id: {queryId} Federation result or its properties is null");
                            }
                            else
                            {
                                var cntFederateResult = response.Data.Rows.Count;
                                m_logger.WriteDebug($"id: {queryId} cntFederateResult : {cntFederateResult}");
                                foreach (DataRow dataRow in response.Data.Rows)
                                {
                                    if (isQueryCancelled())
                                    {
                                        cts.Cancel();
                                        break;
                                    }

                                    var dto = new PersonFaceVectorSearchDto
                                    {
                                        Guid = dataRow["Guid"].ToString(),
                                        ObjectId = (Int64)dataRow["ObjectId"],
                                        CameraName = dataRow["CameraName"].ToString(),
                                        EventDateTime = ((DateTime)dataRow["EventTime"]).ToLocalTime(),
                                        Similarity = (float)dataRow["Similarity"],
                                        ChildGuid = dataRow["ChildGuid"].ToString(),
                                        HasReID = (bool)dataRow["HasReID"] ? 1 : 0,
                                        ChildFrontalScore = (int)dataRow["ChildFrontalScore"],
                                        CustomTag = dataRow["CustomTag"].ToString(),
                                        PersonSimilarity = (float)dataRow["PersonSimilarity"],
                                        FaceSimilarity = (float)dataRow["FaceSimilarity"],
                                        QueryType = (int)dataRow["QueryType"],
                                        Gender = (int)dataRow["Gender"],
                                        PersonGender = (int)dataRow["GenderPerson"],
                                        FaceGender = (int)dataRow["GenderFace"],
                                    };

                                    subqueryIntermediate.Add(dto);
                                }
                            }
                        }

                        // Each subquery's hits are sorted on their own and then appended in
                        // candidate order. The final order is set only after thresholding.
                        subqueryIntermediate = subqueryIntermediate.OrderByDescending(x => x.Similarity).ToList();
                        subqueryResultList.AddRange(subqueryIntermediate);
                    }

                    subQueryNumber++;
                }

                if (isSubqueryConsolidateValid && subqueryCandidates.Count > 0)
                {
                    // The gender always comes from the first candidate in the list, whichever
                    // subquery was valid.
                    selectedGenderUsingInThisSearch = GetSelectedGenderHelper.GetSelectedGender(subqueryCandidates[0].PersonGender, subqueryCandidates[0].FaceGender);
                    m_logger.WriteDebug($"Gender filter set by sub query: {selectedGenderUsingInThisSearch}");
                }
                else if (!isSubqueryConsolidateValid && genderDeterminationCallSite == GenderDeterminationCallSite.None)
                {
                    // now we will determine gender at face vector table
                    if (pluginCameras.Contains(cameraOfMainQuery))
                    {
                        selectedGenderUsingInThisSearch = DetermineGender(cameraOfMainQuery, eventTimeOfMainQuery, selectedGenderUsingInThisSearch,
                                                                personREIDFeaturesOfMainQuery, faceREIDFeaturesOfMainQuery,
                                                                frontalScoreThresholdForMainQuery, topValueCountForGender, mainQueryKeyImageGuid, cts.Token);
                        genderDeterminationCallSite = GenderDeterminationCallSite.AtNoValidSubquery;
                        m_logger.WriteDebug($"Gender filter set by gender determination (no valid sub query): {selectedGenderUsingInThisSearch}");
                    }
                    else if (federatedCameras.Values.SelectMany(x => x).Contains(cameraOfMainQuery) && IsMainPlugin(pluginGuid) && !query.QueryEntities.Any())
                    {
                        aicameraReportFilter.PluginSender = pluginDirectory;
                        aicameraReportFilter.CameraGuidsByFederateRoot = new SerializableDictionary<Guid, List<Guid>>(federatedCameras);
                        // The current face features, which may be proxy features or null, are
                        // written back into the filter before it is serialized for the remote
                        // gender request.
                        aicameraReportFilter.ReIDFeaturesFace = faceREIDFeaturesOfMainQuery;

                        QueryCompletedEventArgs response = await CustomQueryAsync(
                            queryId,
                            Globals.ReIDSearchDetermineGenderFederateQuery,
                            query,
                            SerializationHelper.SerializeToString(aicameraReportFilter),
                            federatedCameras.Keys.ToList());

                        if (response == null || response.Data == null || response.Data.Rows == null)
                        {
                            m_logger.WriteError($"id: {queryId} Federation result or its properties is null");
                        }
                        else
                        {
                            foreach (var item in response.Data.Rows)
                            {
                                // Only the first row counts. A value that is not an int becomes 0
                                // before it is cast to GENDER.
                                var rawValue = ((DataRow)item)["SelectedGender"];
                                int intValue = rawValue is int ? (int)rawValue : 0;
                                selectedGenderUsingInThisSearch = (GENDER)intValue;
                                break;
                            }
                        }
                    }
                }
                swSubquery.Stop();

                if (m_logger.IsDebugEnabled)
                {
                    m_logger.WriteDebug($"id: {queryId} Sub query completed: {subqueryResultList.Count} results, Time elapsed: {swSubquery.ElapsedMilliseconds}ms");
                }


                // The counter is reset so the relabelling loop numbers candidates from 1 again, in
                // the same order as the subquery loop.
                subQueryNumber = 1;
                var totalResultCount = 0;
                var errorType = ErrorType.None;
                var subqueryResultCountTemp = subqueryResultList.Count;

                var result = new List<PersonFaceVectorSearchDto>(mainQueryResultList.Count + subqueryResultCountTemp);
                foreach (var r in mainQueryResultList)
                {
                    // After a valid proxy face, every main hit is relabelled with QueryType 2,
                    // including hits from federated sites.
                    if (isProxyFaceValid)
                    {
                        r.QueryType = 2;
                    }
                    result.Add(r);
                }

                result = result.Concat(subqueryResultList).ToList();

                if (selectedGenderUsingInThisSearch != GENDER.NONE)
                {
                    // No gender filter is applied when the gender is GENDER.NONE. Otherwise
                    // FilterByGender removes main hits and subquery hits alike.
                    result = result.Where(FilterByGender(selectedGenderUsingInThisSearch)).ToList();
                    m_logger.WriteDebug($"Gender filtering applied: {selectedGenderUsingInThisSearch}");
                }

                if (lowerBound != expandedLowerBound || upperBound != expandedUpperBound)
                {
                    // Hits found only because of the 12-hour expansion are dropped here. Both ends
                    // of the original window are inclusive.
                    result = result.Where(x => x.EventDateTime >= lowerBound && x.EventDateTime <= upperBound).ToList();
                }

                // Rescoring runs before deduplication and before the threshold, so both of those
                // steps see the rescored similarity.
                result = ApplyFinalRescore(faceREIDFeaturesOfMainQuery, result.ToList(), mainQueryKeyImageGuid, disableFaceEvents);

                // Hits are deduplicated by Guid, keeping the higher similarity. For example, with
                // a main hit at 0.71 and a subquery hit at 0.76 for the same Guid, the 0.76 hit
                // stays. On a tie the first one seen stays, and main hits come first.
                var deduplicated = new Dictionary<string, PersonFaceVectorSearchDto>(result.Count);
                foreach (var r in result)
                {
                    if (deduplicated.TryGetValue(r.Guid, out var existing))
                    {
                        if (r.Similarity > existing.Similarity)
                        {
                            deduplicated[r.Guid] = r;
                        }
                    }
                    else
                    {
                        deduplicated[r.Guid] = r;
                    }
                }

                m_logger.WriteDebug($"Main+Sub query result count before deduplication: {result.Count}, after: {deduplicated.Count}");
                result = deduplicated.Values.ToList();

                if (m_logger.IsDebugEnabled)
                {
                    var debugLog = new StringBuilder();
                    debugLog.Append($"Sub query candidates details: count - {subqueryCandidates.Count}\n");
                    foreach (var candidate in subqueryCandidates)
                    {
                        debugLog.Append($"  GUID: {candidate.Guid}, ");
                        debugLog.Append($"Camera: {candidate.CameraName}, ");
                        debugLog.Append($"Event time: {candidate.EventDateTime}, ");
                        debugLog.Append($"Child GUID: {candidate.ChildGuid}, ");
                        debugLog.Append($"Child frontal score: {candidate.ChildFrontalScore}");
                        debugLog.Append("\n");
                    }
                    m_logger.WriteDebug(debugLog.ToString());
                }

                var filterByThreshold = FilterByThreshold(thresholdToInsert);
                // The threshold filter runs first, then the sort by similarity, then the cap at
                // MaximumResultCount. A count of 0 yields an empty table.
                result = result.Where(filterByThreshold)
                    .OrderByDescending(x => x.Similarity)
                    .Take(query.MaximumResultCount)
                    .ToList();

                if (subqueryKeyOnTop)
                {
                    // ToDictionary cannot meet a duplicate key here because the Guids were
                    // deduplicated above. The DTOs are changed in place through this map.
                    var uidToResultMap = result.ToDictionary(x => x.Guid, x => x);
                    // Each candidate that still appears in the results gets its 1-based position
                    // as its QueryType.
                    foreach (var candidate in subqueryCandidates)
                    {
                        if (uidToResultMap.TryGetValue(candidate.Guid, out var resultItem))
                        {
                            resultItem.QueryType = subQueryNumber;
                        }

                        subQueryNumber++;
                    }

                    // The proxy candidate's entry is set to 4 after the candidate loop, so this
                    // overrides any candidate number it received.
                    if (isProxyFaceValid && proxyFaceCandidate != null && uidToResultMap.TryGetValue(proxyFaceCandidate.Guid, out var proxyFaceCandidateItem))
                    {
                        proxyFaceCandidateItem.QueryType = 4;
                    }
                }

                // Create DataTable
                var dataSet = new DataSet();
                var table = new DataTable();
                dataSet.Tables.Add(table);

                // add column
                table.Columns.Add("Guid", typeof(Guid));
                table.Columns.Add("ObjectId", typeof(long));
                table.Columns.Add("CameraName", typeof(Guid));
                // EventTime values are stored in UTC mode, so the DataTable converts each DateTime
                // it is given to UTC.
                table.Columns.Add("EventTime", typeof(DateTime)).DateTimeMode = DataSetDateTime.Utc;
                table.Columns.Add("CustomTagStr", typeof(string));
                table.Columns.Add("Similarity", typeof(float));
                table.Columns.Add("ChildGuid", typeof(Guid));
                table.Columns.Add("HasReID", typeof(bool));
                table.Columns.Add("ChildFrontalScore", typeof(int));
                table.Columns.Add("CustomTag", typeof(string));
                table.Columns.Add("PersonSimilarity", typeof(float));
                table.Columns.Add("FaceSimilarity", typeof(float));
                table.Columns.Add("QueryType", typeof(int));
                table.Columns.Add("GenderFace", typeof(int));

                foreach (var resultData in result)
                {
                    var row = table.NewRow();
                    var tagBuilder = new StringBuilder();

                    var reIDAttribute = new person_v1();
                    try
                    {
                        // CustomTag is parsed as a 64-bit hex number into the attribute decoder. A
                        // missing or malformed tag throws, and the record is skipped without being
                        // counted.
                        reIDAttribute.SetUInt64(ulong.Parse(resultData.CustomTag, System.Globalization.NumberStyles.HexNumber));
                    }
                    catch (Exception ex)
                    {
                        m_logger.WriteError($"id: {queryId} Failed to parse Person CustomTag. Id - {resultData.Guid}, ObjectId - {resultData.ObjectId}: {ex.Message}. Skipping this record.");
                        continue;
                    }

                    // Each attribute is written only when it is nonzero. The line breaks after the
                    // top-colour and bottom-colour lines are always added, so a tag with no
                    // attributes yields two empty lines.
                    if (reIDAttribute.Gender != 0)
                    {
                        tagBuilder.Append(languageInstance.GetText("IDS_CMS_GENDER"));
                        tagBuilder.Append(" : ");
                        tagBuilder.Append(reIDAttribute.GetGenderString(reIDAttribute.Gender));
                        tagBuilder.Append("\n");
                    }

                    if (reIDAttribute.UpColor1 != 0)
                    {
                        tagBuilder.Append(languageInstance.GetText("IDS_CMS_CLOTH_TOP"));
                        tagBuilder.Append(" : ");
                        tagBuilder.Append(reIDAttribute.GetColorTypeString(reIDAttribute.UpColor1));
                    }
                    if (reIDAttribute.UpColor2 != 0)
                    {
                        tagBuilder.Append(", ");
                        tagBuilder.Append(reIDAttribute.GetColorTypeString(reIDAttribute.UpColor2));
                    }
                    tagBuilder.Append("\n");

                    if (reIDAttribute.LowColor1 != 0)
                    {
                        tagBuilder.Append(languageInstance.GetText("IDS_CMS_CLOTH_BOTTOM"));
                        tagBuilder.Append(" : ");
                        tagBuilder.Append(reIDAttribute.GetColorTypeString(reIDAttribute.LowColor1));
                    }
                    if (reIDAttribute.LowColor2 != 0)
                    {
                        tagBuilder.Append(", ");
                        tagBuilder.Append(reIDAttribute.GetColorTypeString(reIDAttribute.LowColor2));
                    }
                    tagBuilder.Append("\n");

                    if (reIDAttribute.Bag != 0)
                    {
                        tagBuilder.Append(reIDAttribute.GetBagTypeString(reIDAttribute.Bag));
                    }

                    var customTagStr = tagBuilder.ToString();
                    tagBuilder.Clear();

                    row["Guid"] = resultData.Guid;
                    row["ObjectId"] = resultData.ObjectId;
                    row["CameraName"] = resultData.CameraName;
                    row["EventTime"] = resultData.EventDateTime;
                    row["CustomTagStr"] = customTagStr;
                    row["Similarity"] = resultData.Similarity;
                    // When face ReID is blocked, the child Guid, frontal score, face similarity
                    // and face gender are written as neutral values. Person data is still written.
                    row["ChildGuid"] = disableFaceEvents ? Guid.Empty.ToString() : resultData.ChildGuid;
                    row["HasReID"] = resultData.HasReID == 1;
                    row["ChildFrontalScore"] = disableFaceEvents ? -1 : resultData.ChildFrontalScore;
                    row["CustomTag"] = resultData.CustomTag;
                    row["PersonSimilarity"] = resultData.PersonSimilarity;
                    row["FaceSimilarity"] = disableFaceEvents ? 0 : resultData.FaceSimilarity;
                    row["QueryType"] = resultData.QueryType;
                    row["GenderFace"] = disableFaceEvents ? 0 : resultData.FaceGender;

                    table.Rows.Add(row);
                    totalResultCount++;
                }

                // All rows go in one batch marked as final, with error type None. The table, rows
                // and data set are cleared only after the callback returns.
                sendQueryResultBatch(dataSet, true, new QueryResultError { ErrorType = errorType });
                table.Columns.Clear();
                table.Rows.Clear();
                dataSet.Tables.Clear();

                // The count covers only rows actually added, so records skipped for a bad
                // CustomTag make it smaller than the filtered result count.
                var finalResultCount = totalResultCount;
                m_logger.WriteDebug($"id: {queryId} Results sent to client (after filtering and count limit): {finalResultCount}");

                m_logger.WriteDebug($"id: {queryId} ProcessReIDVector2ndSearchCustomQuery completed");
            }
        }
    }
}
