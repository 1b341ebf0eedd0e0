/*
 * Runs one camera event search query and sends its results back as DataSet batches. It first reads
 * the filter from the query and handles a session abort, which is applied locally and passed on to
 * federation roots. Otherwise it splits the requested cameras into local and federated groups by
 * the Synchronised flag of each group's first camera. Local events come either from a paged
 * search-session read or from a bulk filtered read, and are capped at MaximumResultCount in one
 * DataTable. When the local pass ends with no error, the main plugin forwards the remaining quota
 * to federation roots and relays their table as a second batch.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ObmeLia.Persistence.Models;
using PriviTec.Log;
using PriviTec.Models;
using Genetec.Sdk;
using Genetec.Sdk.Entities;
using Genetec.Sdk.Entities.Utilities;
using Genetec.Sdk.Queries;
using Newtonsoft.Json;
using AICameraCommon;
using AICameraCommon.Filters;
using AICameraCommon.Search;
using AICameraServer.Reports;
using AICameraServer.Reports.ResultProcessor;
using ObmeLia.Persistence;
using static AICameraServer.Modules.QueryManager;

namespace AICameraServer.Reports
{
    public partial class AICameraReportProcessor
    {
        /// <summary>
        /// Calls sendQueryResultBatch at most twice, once for the local table and once for the
        /// federated one. The abort path, the self-sender check and cancellation all return without
        /// sending anything. isQueryCancelled is polled at several points rather than once.
        /// </summary>
        public async Task ProcessAICameraSearchCustomQuery(CustomQuery query, Func<bool> isQueryCancelled,
            SendQueryResultBatch sendQueryResultBatch, Guid pluginGuid, Guid queryId)
        {
            m_logger.WriteDebug($"id: {queryId} Start");
            // Checks for cancellation before any deserialization or database work is done.
            if (isQueryCancelled()) return;

            m_logger.WriteDebug($"id: {queryId} MaximumResultCount : {query.MaximumResultCount}");

            // A query with no entities is treated as the top-level request. Only then is queryId
            // passed to the database reads instead of Guid.Empty, the performance lines logged and
            // federated forwarding allowed.
            var defaultResult = query.QueryEntities.Count == 0;
            var aicameraReportFilter = default(AICameraReportFilter);
            // A null FilterData gives a default filter, so the property reads below always have a
            // filter object to work on.
            if (query.FilterData != null)
            {
                aicameraReportFilter = SerializationHelper
                    .DeserializeFromString<AICameraReportFilter>(query.FilterData);
            }
            else
            {
                aicameraReportFilter = new AICameraReportFilter();
            }

            // This directory id is stamped into PluginSender before a query is forwarded, and is
            // compared with it again further down.
            var pluginDirectory = GetDirectoryID();
            // Abort requests end the local session first. Then, if this is the main plugin and the
            // query has no entities, the abort is forwarded to the federation roots. The method
            // returns without sending any result batch.
            if (aicameraReportFilter.SearchSessionAbort)
            {
                m_dbManager.AbortSearchSession(aicameraReportFilter.SearchSessionId);

                if (false == query.QueryEntities.Any() && IsMainPlugin(pluginGuid))
                {
                    // A missing root dictionary counts as empty, so no forward happens.
                    var federationCameras = aicameraReportFilter.CameraGuidsByFederateRoot ?? new SerializableDictionary<Guid, List<Guid>>();
                    // Skips roots whose camera list is null or empty. For example, {A:[c1], B:[]}
                    // forwards only to A.
                    var federationRoots = federationCameras
                        .Where(item => item.Value != null && item.Value.Any())
                        .Select((KeyValuePair<Guid, List<Guid>> item) =>
                        {
                            return item.Key;
                        }).ToList();

                    if (federationRoots.Any())
                    {
                        // Stamped before serialization, so the forwarded filter names this
                        // directory as its sender.
                        aicameraReportFilter.PluginSender = pluginDirectory;
                        // A failed forward is only logged and not rethrown, because the local
                        // abort has already been applied.
                        try
                        {
                            await CustomQueryAsync(
                                queryId,
                                Globals.AICameraSearchGUID,
                                query,
                                SerializationHelper.SerializeToString(aicameraReportFilter),
                                federationRoots);

                            m_logger.WriteInfo(
                                $"[SearchSession] Action=AbortForward SessionId={aicameraReportFilter.SearchSessionId} " +
                                "FederateRoots=" + string.Join(",", federationRoots));
                        }
                        catch (Exception ex)
                        {
                            m_logger.WriteError(
                                "[SearchSession] Federated abort forward failed. " +
                                $"SessionId={aicameraReportFilter.SearchSessionId} Exception={ex}");
                        }
                    }
                }

                m_logger.WriteInfo($"[SearchSession] Action=AbortRequest SessionId={aicameraReportFilter.SearchSessionId}");
                return;
            }

            // A query whose PluginSender equals this directory was sent out from here, so it
            // returns with no results instead of being searched again by its own sender.
            if (aicameraReportFilter.PluginSender == pluginDirectory)
            {
                m_logger.WriteDebug($"id: {queryId} plugin sender equal with pluginDirectory");
                return;
            }

            // cameras collects local camera guids. federationCams maps each root to its camera
            // list when the group belongs to another server.
            List<Guid> cameras = new List<Guid>();
            var federationCams = new Dictionary<Guid, List<Guid>>();
            foreach (var item in aicameraReportFilter.CameraGuidsByFederateRoot)
            {
                m_logger.WriteTrace($"id: {queryId} Federation root Item guid : {item.Key}");
                // Only the first camera of each root's list is looked up, and the whole list goes
                // wherever that camera is placed. If it does not resolve to a Camera, the group is
                // dropped from both collections.
                var firstEntityFederateCamera = m_engine.GetEntity(item.Value.FirstOrDefault()) as Camera;
                if (firstEntityFederateCamera != null)
                {
                    m_logger.WriteTrace($"id: {queryId} Federation camera :{firstEntityFederateCamera.Guid}, ownerRoleType :{firstEntityFederateCamera.OwnerRoleType}");
                    // A group whose first camera is Synchronised is routed to federation, and any
                    // other group is searched locally.
                    if (firstEntityFederateCamera.Synchronised)
                    {
                        m_logger.WriteTrace($"id: {queryId} Federation camera belongs other server");
                        federationCams.Add(item.Key, item.Value);
                    }
                    else
                    {
                        m_logger.WriteTrace($"id: {queryId} Federation camera belongs this server");
                        cameras.AddRange(item.Value);
                    }
                }
            }

            // The plugin configuration comes from the role's SpecificConfiguration. If the role or
            // the config is missing, plugConfig stays null, no activated cameras are found and the
            // local search is skipped.
            var roleEntity = m_engine.GetEntity(pluginGuid) as Role;
            PluginConfig plugConfig = null;
            if (roleEntity?.SpecificConfiguration != null)
            {
                plugConfig = SerializationHelper.DeserializeFromString<PluginConfig>(roleEntity.SpecificConfiguration);
            }

            // When face re-identification is blocked, every row later gets a ChildFrontalScore of
            // -1.
            bool isFaceReIDBlocked = false;
            if (IsFaceReIDBlocked(plugConfig))
            {
                isFaceReIDBlocked = true;
            }

            var configuredPluginCameras = plugConfig?.lstActivateCamera;

            var pluginCameraGuids = new List<Guid>();
            if (configuredPluginCameras != null)
            {
                // Keeps only the local cameras that this plugin has activated, in the order of
                // cameras. For example, cameras [c1,c2] with activated [c2,c3] gives [c2].
                pluginCameraGuids = cameras
                    .Where(c => configuredPluginCameras.Exists(p => p.Guid == c))
                    .ToList();
            }

            int cntResult = 0;
            ErrorType resultType = ErrorType.None;

            // The local search runs only when at least one activated local camera remains.
            // Otherwise, only federation can produce results.
            if (pluginCameraGuids.Any())
            {
                // Collects the configured cameras whose REIDPersonMode is On and skips null
                // entries. CheckIfSimilaritySearchEnabled checks each row's camera against this
                // set.
                var reidRightsChangeAppliedCameras = new HashSet<Guid>(
                    configuredPluginCameras?.Count ?? 0);
                if (configuredPluginCameras != null)
                {
                    foreach (var configuredCamera in configuredPluginCameras)
                    {
                        if (configuredCamera is not null
                            && configuredCamera.REIDPersonMode == REIDPersonMode.On)
                        {
                            reidRightsChangeAppliedCameras.Add(configuredCamera.Guid);
                        }
                    }
                }
                // The window runs from TimeRange.DateTime to that start plus TimeSpan. For
                // example, a start of 10:00 with a 2h span gives an end of 12:00.
                DateTime cameraCutStartTime = query.TimeRange.DateTime;
                DateTime cameraCutEndTime;
                try
                {
                    DateTime analysisStartTime = query.TimeRange.DateTime;
                    cameraCutEndTime = analysisStartTime.Add(query.TimeRange.TimeSpan);
                }
                catch (Exception)
                {
                    // If Add throws, for instance when the sum falls outside the DateTime range,
                    // both ends are replaced by the 365 days ending at the current UTC time.
                    DateTime analysisStartTime = DateTime.UtcNow;
                    cameraCutStartTime = analysisStartTime.AddDays(-365);
                    cameraCutEndTime = DateTime.UtcNow;
                }

                // Builds the result schema that every row and the client share. CameraName holds a
                // camera Guid, and EventTime is marked Utc.
                var resultDataSet = new System.Data.DataSet();
                DataTable dataTable = new DataTable();
                resultDataSet.Tables.Add(dataTable);
                dataTable.Columns.Add("Guid", typeof(Guid));
                dataTable.Columns.Add("Id", typeof(int));
                dataTable.Columns.Add("ObjectId", typeof(long));
                dataTable.Columns.Add("CameraName", typeof(Guid));
                dataTable.Columns.Add("EventTime", typeof(DateTime)).DateTimeMode = DataSetDateTime.Utc;
                dataTable.Columns.Add("CustomTagStr", typeof(string));
                dataTable.Columns.Add("AdditionalInfo", typeof(string));
                dataTable.Columns.Add(nameof(EventImgChildModel.ChildGuid), typeof(Guid));
                dataTable.Columns.Add("HasReID", typeof(bool));
                dataTable.Columns.Add("ChildFrontalScore", typeof(int));
                dataTable.Columns.Add("CustomTag", typeof(string));
                languageInstance.GetText("IDS_CMS_SELECT_OPTIONS");
                SearchPageReadResult searchPageResult = null;
                IEnumerable<List<PersonFaceVectorEventImgModel>> resultGroups = null;
                // The first processor whose IsSupported accepts the event type handles the row.
                // Events that no processor supports are skipped.
                var resultEventProcessors = new List<AICameraServer.Reports.ResultProcessor.ISearchResultProcessor> {
                    new AICameraServer.Reports.ResultProcessor.PersonSearchResultProcessor(),
                };

                // This token is cancelled whenever the isQueryCancelled callback reports true,
                // which carries the callback's state into the token-based database reads. It is
                // disposed when the block ends.
                using (var queryCancellationSource = new CancellationTokenSource())
                {
                    if (isQueryCancelled())
                    {
                        queryCancellationSource.Cancel();
                        return;
                    }

                    // A non-empty SearchSessionId selects paged session mode, which reads one
                    // camera per call.
                    if (aicameraReportFilter.SearchSessionId != Guid.Empty)
                    {
                        // Without an explicit camera plan, the plan defaults to the activated
                        // local cameras.
                        var activeSessionCameras = aicameraReportFilter.SearchSessionCameraPlan == null
                            ? pluginCameraGuids.ToList()
                            : aicameraReportFilter.SearchSessionCameraPlan.ToList();
                        // Uses the explicit session camera first, then the only entry of a
                        // one-camera plan, and otherwise Guid.Empty. For example, a plan of
                        // [c1,c2] with no explicit camera gives Empty.
                        var selectedCamera = aicameraReportFilter.SearchSessionCameraGuid != Guid.Empty
                            ? aicameraReportFilter.SearchSessionCameraGuid
                            : activeSessionCameras.Count == 1
                                ? activeSessionCameras[0]
                                : Guid.Empty;
                        // A page is read only when there is exactly one activated local camera and
                        // it equals the selected camera. Any other case builds a rejected result
                        // that marks both the camera and the session complete with reason
                        // InvalidCameraPlan, and sets Error, which also blocks federation.
                        if (pluginCameraGuids.Count != 1 || selectedCamera != pluginCameraGuids[0])
                        {
                            searchPageResult = new SearchPageReadResult
                            {
                                IsRejected = true,
                                IsCameraComplete = true,
                                IsSessionComplete = true,
                                CompletionReason = "InvalidCameraPlan",
                                ErrorMessage = "Search session camera was not a single configured local camera."
                            };
                            resultType = (ErrorType)AddRowResultType.Error;
                        }
                        else
                        {
                        // The page size is the smaller of 1000 and MaximumResultCount, so a
                        // maximum of 5000 reads 1000 rows and a maximum of 200 reads 200. The `as`
                        // cast yields null when the filter is not an AIEventsGeneralSearchFilter.
                        searchPageResult = m_dbManager.ReadSearchPage(
                            new SearchPageReadRequest
                            {
                                SessionId = aicameraReportFilter.SearchSessionId,
                                HourBucket = aicameraReportFilter.SearchSessionHourBucket,
                                StartDateTime = cameraCutStartTime,
                                EndDateTime = cameraCutEndTime,
                                CameraGuid = selectedCamera,
                                CameraPlan = activeSessionCameras,
                                FilterFingerprint = BuildSearchSessionFilterFingerprint(aicameraReportFilter),
                                Filter = aicameraReportFilter as AIEventsGeneralSearchFilter,
                                MaximumResultCount = Math.Min(1000, query.MaximumResultCount)
                            },
                            queryCancellationSource.Token,
                            defaultResult ? queryId : Guid.Empty);
                        }

                        // A rejected page, a connection failure or a read failure all set Error
                        // and are logged. Any rows returned alongside them are still processed
                        // below.
                        if (searchPageResult.IsRejected || searchPageResult.IsConnectionFailure
                            || searchPageResult.IsReadFailure)
                        {
                            resultType = (ErrorType)AddRowResultType.Error;
                            m_logger.WriteError(
                                $"id: {queryId} Search session page failed. SessionId={aicameraReportFilter.SearchSessionId} " +
                                $"Reason={searchPageResult.CompletionReason} Error={searchPageResult.ErrorMessage}");
                        }

                        // Wraps the single page in a one-element sequence so that both modes share
                        // the row loop below. Null rows become an empty list.
                        resultGroups = new[]
                        {
                            searchPageResult.Rows ?? new List<PersonFaceVectorEventImgModel>()
                        };
                    }
                    else
                    {
                        // Bulk mode reads all activated local cameras together, starting from
                        // ToRowId. It may return several groups.
                        resultGroups = m_dbManager.GetReIDEventsWithFiltersWithoutBestshot(
                            pluginCameraGuids, cameraCutStartTime, cameraCutEndTime,
                            aicameraReportFilter as AIEventsGeneralSearchFilter,
                            aicameraReportFilter.ToRowId,
                            queryCancellationSource.Token,
                            query.MaximumResultCount,
                            defaultResult ? queryId : Guid.Empty
                        );
                    }

                    // Each row passes through its processor and ToSearchEvent before a row is
                    // built. The loop stops once MaximumResultCount rows have been added, or
                    // returns on cancellation.
                    foreach (var item in resultGroups)
                    {
                        m_logger.WriteDebug($"id: {queryId} Local Result Count (Before filtering) : " + item.Count());
                        foreach (var subItem in item)
                        {
                            // Checked before each row, so reaching the cap marks the result
                            // Exceeded. Exceeded is not None, so the later federation step does
                            // not run.
                            if (cntResult == query.MaximumResultCount)
                            {
                                resultType = (ErrorType)AddRowResultType.Exceeded;
                                break;
                            }

                            // Cancellation in the middle of the loop returns before the local
                            // batch is sent.
                            if (isQueryCancelled())
                            {
                                queryCancellationSource.Cancel();
                                return;
                            }

                            // Each row gets its own builder, and the processor appends the row's
                            // tag text to it.
                            StringBuilder customTagStr = new StringBuilder();
                            customTagStr.Clear();
                            string AdditionalInfo = "";

                            var matchedProcessor = resultEventProcessors.FirstOrDefault(h => h.IsSupported(subItem.EventType));
                            var resultEvent = ToSearchEvent(subItem);
                            if (matchedProcessor != null
                                && resultEvent != null
                                && matchedProcessor.ProcessSearchResult(queryId, resultEvent, aicameraReportFilter, customTagStr))
                            {
                                //Custom Tag
                                if (aicameraReportFilter.IsCheckedWisePack && "SoundClassification".Equals(subItem.EventType, StringComparison.InvariantCultureIgnoreCase))
                                {
                                    AdditionalInfo = subItem.CustomTag;
                                }

                                try
                                {
                                    var rowResult = AddRowResultType.Success;

                                    // HasReID is true only when similarity is enabled for the
                                    // row's camera and the stored flag equals 1. A
                                    // ChildFrontalScore of -1 stands for no score, which applies
                                    // when similarity is off or face re-identification is blocked.
                                    bool similarityEnabled = CheckIfSimilaritySearchEnabled(
                                        reidRightsChangeAppliedCameras, subItem.CameraName);
                                    bool isReIDExists = similarityEnabled && subItem.HasReID == 1;
                                    int childFrontalScore = -1;
                                    if (similarityEnabled && !isFaceReIDBlocked)
                                    {
                                        childFrontalScore = subItem.ChildFrontalScore;
                                    }

                                    if (!aicameraReportFilter.HasPrivilegePlaybackVideo)
                                    {
                                        var row = dataTable.NewRow();
                                        row["Guid"] = subItem.Guid;
                                        row["Id"] = subItem.Id;
                                        row["ObjectId"] = subItem.ObjectId;
                                        row["CameraName"] = subItem.CameraName;
                                        row["EventTime"] = subItem.EventDateTime;
                                        row["CustomTagStr"] = customTagStr;
                                        row["AdditionalInfo"] = AdditionalInfo;
                                        row[nameof(EventImgChildModel.ChildGuid)] = subItem.ChildGuid;
                                        row["HasReID"] = isReIDExists;
                                        row["ChildFrontalScore"] = childFrontalScore;
                                        row["CustomTag"] = subItem.CustomTag;

                                        // TryAddRow judges the row against the current count, and
                                        // only a Success result increments cntResult.
                                        rowResult = TryAddRow(query, cntResult, dataTable, row);
                                        if (rowResult == AddRowResultType.Success)
                                        {
                                            cntResult++;
                                        }
                                    }
                                    else
                                    {
                                        var row = dataTable.NewRow();
                                        row["Guid"] = subItem.Guid;
                                        row["Id"] = subItem.Id;
                                        row["ObjectId"] = subItem.ObjectId;
                                        row["CameraName"] = subItem.CameraName;
                                        row["EventTime"] = subItem.EventDateTime;
                                        row["CustomTagStr"] = customTagStr;
                                        row["AdditionalInfo"] = AdditionalInfo;
                                        row[nameof(EventImgChildModel.ChildGuid)] = subItem.ChildGuid;
                                        row["HasReID"] = isReIDExists;
                                        row["ChildFrontalScore"] = childFrontalScore;
                                        row["CustomTag"] = subItem.CustomTag;

                                        rowResult = TryAddRow(query, cntResult, dataTable, row);
                                        if (rowResult == AddRowResultType.Success)
                                        {
                                            cntResult++;
                                        }
                                    }

                                    customTagStr.Clear();
                                    // An Exceeded result from TryAddRow ends the inner loop and
                                    // records Exceeded, so federation is skipped.
                                    if (AddRowResultType.Exceeded == rowResult)
                                    {
                                        resultType = (ErrorType)AddRowResultType.Exceeded;
                                        break;
                                    }
                                }
                                catch (Exception exs)
                                {
                                    m_logger.WriteDebug($"id: {queryId} Result Exception - Camera : {subItem.CameraName} "
                                        + $"EventTime {subItem.EventDateTime} "
                                        + $"Exception {exs}");
                                }
                            }
                        }

                        if (cntResult == query.MaximumResultCount)
                            break;
                    }
                }

                // IsResultFound is recorded before any placeholder row is added, so it reflects
                // only real results.
                dataTable.ExtendedProperties.Add("IsResultFound", dataTable.Rows.Count > 0);

                if (dataTable.Rows.Count > 0)
                {
                    // The final row's Id and EventTime, in round-trip "o" format, are exposed as
                    // the position where this batch stopped.
                    var lastRow = dataTable.Rows[dataTable.Rows.Count - 1];
                    dataTable.ExtendedProperties.Add("LastResultRowId", (int)lastRow["Id"]);
                    dataTable.ExtendedProperties.Add("LastResultEventTime", ((DateTime)lastRow["EventTime"]).ToString("o"));
                }
                else if (searchPageResult == null)
                {
                    dataTable.Rows.Add(dataTable.NewRow());
                }

                // Copies the page's completion and cursor state into ExtendedProperties.
                // SearchSessionFailure combines the rejected, connection and read failures, and
                // that stored value is reused for the protocol metadata so the two agree.
                if (searchPageResult != null)
                {
                    dataTable.ExtendedProperties.Add("SearchSessionCameraComplete", searchPageResult.IsCameraComplete);
                    dataTable.ExtendedProperties.Add("SearchSessionComplete", searchPageResult.IsSessionComplete);
                    dataTable.ExtendedProperties.Add("SearchSessionCursorSegment", searchPageResult.CursorSegmentNumber);
                    dataTable.ExtendedProperties.Add("SearchSessionCursorRowId", searchPageResult.CursorRowId);
                    dataTable.ExtendedProperties.Add("SearchSessionCompletionReason", searchPageResult.CompletionReason ?? string.Empty);
                    dataTable.ExtendedProperties.Add("SearchSessionCameraFailure", searchPageResult.IsCameraFailure);
                    dataTable.ExtendedProperties.Add(
                        "SearchSessionFailure",
                        searchPageResult.IsRejected || searchPageResult.IsConnectionFailure || searchPageResult.IsReadFailure);
                    // the page's completion also travels in its protocol column, which the client reads with SearchPageProtocol.ParseAndRemove
                    SearchPageProtocol.Attach(dataTable, new SearchPageMetadata(searchPageResult.IsCameraComplete, searchPageResult.IsSessionComplete,
                        searchPageResult.IsCameraFailure, (bool)dataTable.ExtendedProperties["SearchSessionFailure"], searchPageResult.CompletionReason));
                }

                // The performance line is logged only for the top-level request.
                if (defaultResult)
                {
                    m_logger.WriteDebug(
                        "[SearchPerformance] Phase=ResponseSend " +
                        $"CurrentTime={DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} " +
                        $"QueryId={queryId} Result={(resultType == ErrorType.None ? "Success" : "QueryError")} " +
                        $"Error={resultType} Rows={dataTable.Rows.Count}");
                }

                // The local batch is sent even when resultType is Error or Exceeded, with the
                // error carried in QueryResultError.
                sendQueryResultBatch(resultDataSet, true, new QueryResultError() { ErrorType = resultType });
                m_logger.WriteDebug($"id: {queryId} Local Result Count - ended (After filtering) : " + dataTable.Rows.Count);
                m_logger.WriteDebug($"id: {queryId} cntResult : {cntResult}");

                //Clear all the data table
                dataTable.Columns.Clear();
                dataTable.Rows.Clear();
                resultDataSet.Tables.Clear();
            }
            else
            {
                m_logger.WriteDebug($"id: {queryId} plugin cameras empty");
            }

            // Starts from the local row count, and federated rows are added to it below.
            var totalResultCount = cntResult;

            // Federation runs only when the query is not cancelled and the local pass ended with
            // None. That includes the case with no local cameras, where resultType stays None.
            if (!isQueryCancelled() && ErrorType.None == resultType)
            {
                //start: Federation
                if (federationCams.Any() && IsMainPlugin(pluginGuid) && false == query.QueryEntities.Any())
                {
                    // Forwards only the unused quota by changing the shared query object. For
                    // example, a maximum of 500 with 320 local rows forwards 180, and a result of
                    // 0 or less returns here.
                    var maximumResultCount = query.MaximumResultCount;
                    aicameraReportFilter.PluginSender = pluginDirectory;
                    // The forwarded filter carries only the federated groups and names this
                    // directory as its sender.
                    aicameraReportFilter.CameraGuidsByFederateRoot = new SerializableDictionary<Guid, List<Guid>>(federationCams);
                    query.MaximumResultCount = maximumResultCount - totalResultCount;
                    if (query.MaximumResultCount <= 0)
                    {
                        m_logger.WriteDebug($"id: {queryId} Total Result Count - ended (After filtering) : {totalResultCount}");
                        m_logger.WriteDebug($"id: {queryId} End");
                        return;
                    }
                    var quereyResult = await CustomQueryAsync(
                        queryId,
                        Globals.AICameraSearchGUID,
                        query,
                        SerializationHelper.SerializeToString(aicameraReportFilter),
                        federationCams.Keys.ToList());

                    if (isQueryCancelled())
                        return;

                    // A null result, table or row collection is logged as an error, and no
                    // federated batch is sent.
                    if (quereyResult == null || quereyResult.Data == null || quereyResult.Data.Rows == null)
                    {
                        m_logger.WriteError("query results or one of its property is null");
                    }
                    else
                    {
                        //Cheking for Erros in Federation
                        var result = GetQueryResultError(quereyResult);
                        //Added dataset to dataSet to get the result
                        var federatedResultLength = quereyResult.Data.Rows.Count;
                        m_logger.WriteDebug($"id: {queryId} cntFederateResult : {federatedResultLength}");
                        totalResultCount += federatedResultLength;
                        // The federated table is wrapped in its own DataSet and sent as a separate
                        // final batch.
                        var dt = new System.Data.DataSet();
                        dt.Tables.Add(quereyResult.Data);
                        // The performance line is logged here only when no local search ran, since
                        // a local search already logged one for the local send.
                        if (defaultResult && !pluginCameraGuids.Any())
                        {
                            m_logger.WriteDebug(
                                "[SearchPerformance] Phase=ResponseSend " +
                                $"CurrentTime={DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} " +
                                $"QueryId={queryId} Result={(result.ErrorType == ErrorType.None ? "Success" : "QueryError")} " +
                                $"Error={result.ErrorType} Rows={quereyResult.Data.Rows.Count}");
                        }
                        sendQueryResultBatch(dt, true, result);
                    }
                }
                //End -Fedartion
            }
            // Also reached when there were no local cameras and no federation, in which case the
            // total stays 0.
            m_logger.WriteDebug($"id: {queryId} Total Result Count - ended (After filtering) : {totalResultCount}");
            m_logger.WriteDebug($"id: {queryId} End");
        }
    }
}
