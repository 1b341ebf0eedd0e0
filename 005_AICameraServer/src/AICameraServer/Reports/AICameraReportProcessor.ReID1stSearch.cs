/*
 * Answers a person re-identification similarity search. It reads the search filter, then splits
 * the requested cameras into local ones and ones synchronised from other servers. It matches
 * stored vectors on this server's active cameras, keeps the best match per event Guid and applies
 * the similarity threshold. It can also forward the search to federation roots and merge their
 * rows. It then settles the gender to filter on, sorts and truncates the results, formats each one
 * into a row and sends everything as one result batch. The filter object is read first and later
 * rewritten before forwarding, so values of the main query are copied into locals early.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using AICameraCommon;
using AICameraCommon.Filters;
using static AICameraServer.Modules.QueryManager;
using Genetec.Sdk;
using Genetec.Sdk.Entities;
using Genetec.Sdk.Queries;
using ObmeLia.Persistence.Models;
using PriviTec.Log;
using PriviTec.Models;
using PriviTec.Localization;
using Genetec.Sdk.Entities.Utilities;
using System.Threading;
using ObmeLia.Persistence.Helpers;
using ObmeLia.Persistence;

namespace AICameraServer.Reports
{
    public partial class AICameraReportProcessor
    {
        /// <summary>
        /// The cancellation callback is polled between steps and inside loops. Every early return
        /// exits without calling sendQueryResultBatch. When the method runs to the end, it sends
        /// exactly one batch marked as complete.
        /// </summary>
        public async Task ProcessReIDVector1stSearchCustomQuery(CustomQuery query, Func<bool> isQueryCancelled, SendQueryResultBatch sendQueryResultBatch, Guid pluginGuid, Guid queryId)
        {
            m_logger.WriteDebug($"id: {queryId} Start");

            // A query cancelled before any work returns at once, with no result batch.
            if (isQueryCancelled())
            {
                return;
            }

            m_logger.WriteDebug($"id: {queryId} MaximumResultCount : {query.MaximumResultCount}");

            GenetecSimilaritySearchFilter aicameraReportFilter;

            if (query.FilterData != null)
            {
                aicameraReportFilter = Genetec.Sdk.Entities.Utilities.SerializationHelper.DeserializeFromString<GenetecSimilaritySearchFilter>(query.FilterData);
            }
            else
            {
                aicameraReportFilter = new GenetecSimilaritySearchFilter();
            }

            // Without the person check the search is rejected and nothing is sent back.
            if (!aicameraReportFilter.IsCheckedPerson)
            {
                m_logger.WriteError($"id: {queryId} Person filter check is mandatory");
                return;
            }

            // These locals hold the main query's values as they were received. Later steps null
            // ReIDFeaturesFace and overwrite PluginSender and CameraGuidsByFederateRoot on the
            // filter, but DetermineGender still receives the face features captured here.
            GENDER selectedGenderUsingInThisSearch = (GENDER)aicameraReportFilter.SelectedGender;
            int frontalScoreThresholdForMainQuery = aicameraReportFilter.FrontalScoreThresholdForMainQuery;

            float[] personREIDFeaturesOfMainQuery = aicameraReportFilter.ReIDFeaturesPerson;
            float[] faceREIDFeaturesOfMainQuery = aicameraReportFilter.ReIDFeaturesFace;
            string mainQueryKeyImageGuid = aicameraReportFilter.MainQueryKeyImageGuid;

            // EventDateTimeOfMainQuery is taken as a tick count and marked UTC.
            DateTime eventTimeOfMainQuery = new DateTime (aicameraReportFilter.EventDateTimeOfMainQuery, System.DateTimeKind.Utc);
            Guid cameraOfMainQuery = aicameraReportFilter.CameraOfMainQuery;
            int topValueCountForGender = aicameraReportFilter.TopValueCountForGender;
            string pluginDirectory = GetDirectoryID();

            // A query whose PluginSender is this directory's own ID is one this server sent out
            // itself, so it is dropped here.
            if (aicameraReportFilter.PluginSender == pluginDirectory)
            {
                m_logger.WriteDebug($"id: {queryId} plugin sender equal with pluginDirectory");
                return;
            }

            List<Guid> localCameras = new List<Guid>();
            Dictionary<Guid, List<Guid>> federatedCameras = new Dictionary<Guid, List<Guid>>();

            // Each federation root group is classified by its first camera only. If that camera is
            // Synchronised, the whole group goes to federatedCameras under its root key. Otherwise
            // all of its cameras join localCameras. A group whose first Guid does not resolve to a
            // Camera is left out of both.
            foreach (var item in aicameraReportFilter.CameraGuidsByFederateRoot)
            {
                m_logger.WriteTrace($"id: {queryId} Federation root Item guid : {item.Key}");
                Camera federationCamera = m_engine.GetEntity(item.Value.FirstOrDefault()) as Camera;

                if (federationCamera != null)
                {
                    m_logger.WriteTrace($"id: {queryId} Federation camera :{federationCamera.Guid}, ownerRoleType :{ federationCamera.OwnerRoleType}");

                    if (federationCamera.Synchronised)
                    {
                        m_logger.WriteTrace($"id: {queryId} Federation camera belongs other server");

                        federatedCameras.Add(item.Key, item.Value);
                    }
                    else
                    {
                        m_logger.WriteTrace($"id: {queryId} Federation camera belongs this server");

                        localCameras.AddRange(item.Value);
                    }
                }
            }

            // pluginConfig stays null when the role entity or its SpecificConfiguration is
            // missing. In that case pluginCameras below stays empty, and the local database search
            // is skipped.
            Role roleEntity = m_engine.GetEntity(pluginGuid) as Role;
            PluginConfig pluginConfig = null;
            if (roleEntity?.SpecificConfiguration != null)
            {
                pluginConfig = Genetec.Sdk.Entities.Utilities.SerializationHelper.DeserializeFromString<PluginConfig>(roleEntity.SpecificConfiguration);
            }

            bool disableFaceEvents = false;

            // When face ReID is blocked, the face vector is removed from the filter. That change
            // reaches both the database query and any forwarded filter, and disableFaceEvents
            // later masks the face columns in the output.
            if (IsFaceReIDBlocked(pluginConfig))
            {
                aicameraReportFilter.ReIDFeaturesFace = null;
                disableFaceEvents = true;
            }

            List<Guid> pluginCameras = new List<Guid>();

            // pluginCameras keeps only the local cameras whose activation entry has REIDPersonMode
            // On, in localCameras order. Example: local {A, B, C} and On-mode {B, D} give [B].
            if (pluginConfig?.lstActivateCamera != null)
            {
                // Build a HashSet of GUIDs to check against
                var searchCameraPool = new HashSet<Guid>(pluginConfig.lstActivateCamera.Where(x => x.REIDPersonMode == REIDPersonMode.On).Select(x => x.Guid));
                pluginCameras = localCameras.Where(localCam => searchCameraPool.Contains(localCam)).ToList();
            }

            float threshold = aicameraReportFilter.SimilarityThreshold;

            // This check runs after the face vector may have been nulled. A face-only search with
            // face ReID blocked therefore ends here.
            if ((aicameraReportFilter.ReIDFeaturesPerson == null || aicameraReportFilter.ReIDFeaturesPerson.Length == 0) &&
                (aicameraReportFilter.ReIDFeaturesFace == null || aicameraReportFilter.ReIDFeaturesFace.Length == 0))
            {
                m_logger.WriteDebug($"id: {queryId} NO ReIDFeatures from filter");
                return;
            }

            int toClientCnt = 0;
            List<PersonFaceVectorSearchDto> filteredList = new List<PersonFaceVectorSearchDto>();
            ErrorType queryErrorType = ErrorType.Success;

            if (pluginCameras.Any())
            {
                // If adding the TimeSpan throws, for example by passing DateTime.MaxValue, the
                // window falls back to the last 365 days in UTC.
                DateTime startTime = query.TimeRange.DateTime;
                DateTime endTime;
                try
                {
                    endTime = query.TimeRange.DateTime.Add(query.TimeRange.TimeSpan);
                }
                catch (Exception)
                {
                    startTime = DateTime.UtcNow.AddDays(-365);
                    endTime = DateTime.UtcNow;
                }

                string selectOptionText = languageInstance.GetText("IDS_CMS_SELECT_OPTIONS");

                using (var cancellationTokenSource = new CancellationTokenSource())
                {
                    List<PersonFaceVectorSearchDto> uniqueResults = new List<PersonFaceVectorSearchDto>();

                    // The generator yields tuples, and only the summary part is collected here.
                    // topValueCountForGender is passed for both count arguments.
                    var resultsGenerator = m_dbManager.GetReIDEventsVectorWithFiltersWithoutBestshot(pluginCameras, startTime, endTime,
                        aicameraReportFilter, topValueCountForGender, topValueCountForGender, cancellationTokenSource.Token);

                    foreach (var (summaryResults, results) in resultsGenerator)
                    {
                        foreach (var result in summaryResults)
                        {
                            // On cancellation the token given to the generator is cancelled and
                            // the current summary batch is abandoned.
                            if (isQueryCancelled())
                            {
                                cancellationTokenSource.Cancel();
                                break;
                            }

                            uniqueResults.Add(result.ToSearchDto());
                        }
                    }

                    if (m_logger.IsDebugEnabled)
                    {
                        m_logger.WriteDebug($"id: {queryId} Total Result Count (without gender filtering) : {uniqueResults.Count}");
                    }

                    // Results are deduplicated by Guid, keeping the highest Similarity. Example:
                    // entries for one Guid with 0.7 then 0.9 leave 0.9. With equal values the
                    // first one seen is kept.
                    var latestByGuid = new Dictionary<string, PersonFaceVectorSearchDto>(uniqueResults.Count);

                    foreach (var personResultFace in uniqueResults)
                    {
                        if(latestByGuid.TryGetValue(personResultFace.Guid, out var existing))
                        {
                            if (personResultFace.Similarity > existing.Similarity)
                                latestByGuid[personResultFace.Guid] = personResultFace;
                        }
                        else
                        {
                            latestByGuid[personResultFace.Guid] = personResultFace;
                        }
                    }

                    m_logger.WriteDebug($"Query result count before deduplication: {uniqueResults.Count}, after: {latestByGuid.Count}");

                    uniqueResults = latestByGuid.Values.ToList();

                    // The threshold is tested only against the surviving best entry for each Guid.
                    Func<PersonFaceVectorSearchDto, bool> filterPredicate = FilterByThreshold(threshold);

                    filteredList = uniqueResults.Where(filterPredicate).ToList();
                }
            }
            else
            {
                m_logger.WriteDebug($"id: {queryId} plugin cameras empty");
            }

            // Forwarding happens only from the main plugin, when synchronised groups exist and the
            // query names no QueryEntities. It can run even when no local cameras were searched.
            if (!isQueryCancelled() &&
                queryErrorType == ErrorType.Success &&
                federatedCameras.Any() &&
                IsMainPlugin(pluginGuid) &&
                !query.QueryEntities.Any())
            {
                // The forwarded filter carries this directory as sender and lists only the
                // synchronised groups. Receivers can therefore see the sender, and the filter no
                // longer contains local cameras.
                aicameraReportFilter.PluginSender = pluginDirectory;
                aicameraReportFilter.CameraGuidsByFederateRoot = new SerializableDictionary<Guid, List<Guid>>(federatedCameras);

                QueryCompletedEventArgs federateCompletedQuery = await CustomQueryAsync(queryId, Globals.ReID1stSearchFederateQuery, query, Genetec.Sdk.Entities.Utilities.SerializationHelper.SerializeToString<GenetecSimilaritySearchFilter>(aicameraReportFilter), new List<Guid>(federatedCameras.Keys));

                // A missing federation result is logged, but local results are still returned.
                if (federateCompletedQuery?.Data == null || federateCompletedQuery.Data.Rows == null)
                {
                    m_logger.WriteError($"id: {queryId} Federation result or its properties is null");
                }
                else
                {
                    int cntFederateResult = federateCompletedQuery.Data.Rows.Count;
                    m_logger.WriteDebug($"id: {queryId} cntFederateResult : {cntFederateResult}");

                    foreach (DataRow dataRow in federateCompletedQuery.Data.Rows)
                    {
                        if (isQueryCancelled())
                        {
                            break;
                        }

                        // Federated rows are appended as they arrive. They do not pass through the
                        // Guid deduplication or the threshold predicate applied to local results
                        // above.
                        PersonFaceVectorSearchDto result = new PersonFaceVectorSearchDto
                        {
                            Guid = dataRow["Guid"].ToString(),
                            ObjectId = (long)dataRow["ObjectId"],
                            CameraName = dataRow["CameraName"].ToString(),
                            EventDateTime = ((DateTime)dataRow["EventTime"]).ToLocalTime(), // Convert UTC to local time,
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
                            FaceGender = (int)dataRow["GenderFace"]
                        };

                        filteredList.Add(result);
                    }
                }
            }

            // Step 2: Determine Gender
            if (selectedGenderUsingInThisSearch != GENDER.NONE)
            {
                // If the main query's camera is searched locally, gender is determined again on
                // this server. If it belongs to a synchronised group, the main plugin asks the
                // federation instead.
                if (pluginCameras.Contains(cameraOfMainQuery))
                {
                    // The source camera is local, determine the gender again
                    using (var cancellationTokenSource = new CancellationTokenSource())
                    {
                        selectedGenderUsingInThisSearch = DetermineGender(cameraOfMainQuery, eventTimeOfMainQuery, selectedGenderUsingInThisSearch, personREIDFeaturesOfMainQuery, faceREIDFeaturesOfMainQuery, frontalScoreThresholdForMainQuery, topValueCountForGender, mainQueryKeyImageGuid, cancellationTokenSource.Token);
                    }
                }
                else if (federatedCameras.Values.SelectMany(x => x).Contains(cameraOfMainQuery)
                    && IsMainPlugin(pluginGuid)
                    && !query.QueryEntities.Any())
                {
                    aicameraReportFilter.PluginSender = pluginDirectory;
                    aicameraReportFilter.CameraGuidsByFederateRoot = new SerializableDictionary<Guid, List<Guid>>(federatedCameras);

                    QueryCompletedEventArgs determineCompletedQuery = await CustomQueryAsync(queryId, Globals.ReIDSearchDetermineGenderFederateQuery,
                        query, Genetec.Sdk.Entities.Utilities.SerializationHelper.SerializeToString<GenetecSimilaritySearchFilter>(aicameraReportFilter), new List<Guid>(federatedCameras.Keys));

                    if (determineCompletedQuery?.Data == null || determineCompletedQuery.Data.Rows == null)
                    {
                        m_logger.WriteError($"id: {queryId} Federation result or its properties is null");
                    }
                    else
                    {
                        foreach (DataRow dataRow in determineCompletedQuery.Data.Rows)
                        {
                            // Only the first returned row is read. A non-int SelectedGender value
                            // is cast from 0.
                            selectedGenderUsingInThisSearch = (GENDER)(dataRow["SelectedGender"] is int ? (int)dataRow["SelectedGender"] : 0);
                            break;
                        }
                    }
                }
            }

            // Step 3: Refine Results by Gender
            if (selectedGenderUsingInThisSearch != GENDER.NONE)
            {
                // The gender filter applies to local and federated rows alike, and only when
                // gender is not NONE.
                filteredList = filteredList.Where(FilterByGender(selectedGenderUsingInThisSearch)).ToList();
            }

            // Step 4: Sort Results
            filteredList = filteredList.OrderByDescending(x => x.Similarity).ToList();

            // Step 5: Take Top Results
            filteredList = filteredList.Take(query.MaximumResultCount).ToList();

            var dataSet = new DataSet();
            var dataTable = new DataTable();
            dataSet.Tables.Add(dataTable);

            // The column set differs from the DTO: only GenderFace is sent, not Gender or
            // GenderPerson, and EventTime is stored in UTC mode.
            dataTable.Columns.Add("Guid", typeof(Guid));
            dataTable.Columns.Add("ObjectId", typeof(long));
            dataTable.Columns.Add("CameraName", typeof(Guid));
            dataTable.Columns.Add("EventTime", typeof(DateTime)).DateTimeMode = System.Data.DataSetDateTime.Utc;
            dataTable.Columns.Add("CustomTagStr", typeof(string));
            dataTable.Columns.Add("Similarity", typeof(float));
            dataTable.Columns.Add("ChildGuid", typeof(Guid));
            dataTable.Columns.Add("HasReID", typeof(bool));
            dataTable.Columns.Add("ChildFrontalScore", typeof(int));
            dataTable.Columns.Add("CustomTag", typeof(string));
            dataTable.Columns.Add("PersonSimilarity", typeof(float));
            dataTable.Columns.Add("FaceSimilarity", typeof(float));
            dataTable.Columns.Add("QueryType", typeof(int));
            dataTable.Columns.Add("GenderFace", typeof(int));

            // Rows skipped here come after the Take above, so fewer than MaximumResultCount rows
            // can be sent.
            foreach (var result in filteredList)  // Now, using the consolidated list
            {

                var row = dataTable.NewRow();

                // The descriptive text has up to three lines: gender, top colours and bottom
                // colours, followed by the bag text. Line breaks after the top and bottom parts
                // are always appended. Example: only Gender and UpColor1 set gives "gender label :
                // value\ntop label : colour\n\n".
                StringBuilder sb = new StringBuilder();
                person_v1 person = new person_v1();
                string customTagInfoString;
                try
                {
                    // CustomTag is parsed as a hexadecimal unsigned 64-bit value, so "FF" becomes
                    // 255. Input that is null, non-hex or longer than 16 significant digits
                    // throws, and the record is logged and skipped without being counted.
                    person.SetUInt64(ulong.Parse(result.CustomTag, System.Globalization.NumberStyles.HexNumber));
                }
                catch (Exception ex)
                {
                    m_logger.WriteError($"id: {queryId} Failed to parse Person CustomTag. Id - {result.Guid}, ObjectId - {result.ObjectId}: {ex.Message}. Skipping this record.");
                    continue;
                }
                if (person.Gender != 0)
                {
                    sb.Append(languageInstance.GetText("IDS_CMS_GENDER"));
                    sb.Append(" : ");
                    sb.Append(person.GetGenderString(person.Gender));
                    sb.Append("\n");
                }
                if (person.UpColor1 != 0)
                {
                    sb.Append(languageInstance.GetText("IDS_CMS_CLOTH_TOP"));
                    sb.Append(" : ");
                    sb.Append(person.GetColorTypeString(person.UpColor1));
                }
                if (person.UpColor2 != 0)
                {
                    sb.Append(", ");
                    sb.Append(person.GetColorTypeString(person.UpColor2));
                }
                sb.Append("\n");
                if (person.LowColor1 != 0)
                {
                    sb.Append(languageInstance.GetText("IDS_CMS_CLOTH_BOTTOM"));
                    sb.Append(" : ");
                    sb.Append(person.GetColorTypeString(person.LowColor1));
                }
                if (person.LowColor2 != 0)
                {
                    sb.Append(", ");
                    sb.Append(person.GetColorTypeString(person.LowColor2));
                }
                sb.Append("\n");
                if (person.Bag != 0)
                {
                    sb.Append(person.GetBagTypeString(person.Bag));
                }

                customTagInfoString = sb.ToString();
                sb.Clear();

                row["Guid"] = result.Guid;
                row["ObjectId"] = result.ObjectId;
                row["CameraName"] = result.CameraName;
                row["EventTime"] = result.EventDateTime;
                row["CustomTagStr"] = customTagInfoString;
                row["Similarity"] = result.Similarity;
                // With face events disabled, every face-related column is masked: ChildGuid
                // becomes the empty Guid string, the frontal score becomes -1, and face similarity
                // and face gender become 0.
                row["ChildGuid"] = !disableFaceEvents ? result.ChildGuid : Guid.Empty.ToString();
                row["HasReID"] = result.HasReID == 1;
                row["ChildFrontalScore"] = !disableFaceEvents ? result.ChildFrontalScore : -1;
                row["CustomTag"] = result.CustomTag;
                row["PersonSimilarity"] = result.PersonSimilarity; // Best Similarity for Person
                row["FaceSimilarity"] = disableFaceEvents ? 0f : result.FaceSimilarity; // Best Similarity for Face
                row["QueryType"] = result.QueryType;
                row["GenderFace"] = disableFaceEvents ? 0 : result.FaceGender;
                dataTable.Rows.Add(row);
                toClientCnt++;
            }

            // The single batch is sent with the completion flag set. queryErrorType is never
            // changed from Success in this method. The table is emptied only after sending.
            sendQueryResultBatch(dataSet, true, new QueryResultError { ErrorType = queryErrorType });
            dataTable.Columns.Clear();
            dataTable.Rows.Clear();
            dataSet.Tables.Clear();

            // toClientCnt counts only rows actually added, so records skipped on a CustomTag parse
            // failure are excluded.
            int cntResult = toClientCnt;
            m_logger.WriteDebug($"id: {queryId} Total Result Count - ended (After filtering, after count limit) : {cntResult}");
            m_logger.WriteDebug($"id: {queryId} End");
        }
    }
}
