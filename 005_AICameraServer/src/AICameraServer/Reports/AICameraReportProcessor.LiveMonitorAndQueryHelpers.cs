/*
 * Starts live event monitoring for the recipient cameras named in a custom query's filter, after
 * splitting them into cameras owned by this server and synchronised (federated) ones. Local
 * cameras go straight to the live event monitor module, and one result row per camera is sent
 * back. Federated cameras are forwarded in a new custom query that carries a rewritten filter, and
 * the table it returns is sent on as a second batch. Forwarding is done only by the main plugin
 * role: the online role of this plugin's subtype with the lowest GUID. The helpers build custom
 * report queries that copy the timeout, time range and result limit from the originating query.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using AICameraCommon;
using AICameraCommon.Filters;
using AICameraServer.Modules;
using static AICameraServer.Modules.QueryManager;
using Genetec.Sdk;
using Genetec.Sdk.Entities;
using Genetec.Sdk.Entities.Utilities;
using Genetec.Sdk.Queries;
using PriviTec;
using PriviTec.LiveEventMonitor;
using PriviTec.Log;
using AICameraServer.LiveEventMonitor;
using SDKHelper;


namespace AICameraServer.Reports
{
    public partial class AICameraReportProcessor
    {
        /// <summary>
        /// Handles a request in two independent branches, local and federated, and each branch
        /// sends its own batch through sendQueryResultBatch. If there are no local cameras and
        /// forwarding does not apply, nothing is sent and the method only logs.
        /// </summary>
        public async Task RequestLiveEventMonitorOfFederateQuery(
            CustomQuery query,
            Func<bool> isQueryCancelled,
            SendQueryResultBatch sendQueryResultBatch,
            Guid pluginGuid,
            Guid queryId)
        {
            m_logger.WriteDebug($"id: {queryId} Start");

            // Cancellation is checked only here, before any work starts; neither awaited call
            // below is interrupted by it.
            if (isQueryCancelled()) return;

            if (query.FilterData == null)
            {
                m_logger.WriteDebug($"id: {queryId} FilterData null");
                return;
            }

            var requestFilter = query.FilterData.DeserializeFromString<LiveMonitorRequestFilter>();
            var pluginDirectory = GetDirectoryID();

            // Forwarded filters are stamped with this system's ID, so a request that this system
            // sent itself is dropped here instead of being handled again.
            if (requestFilter.PluginSender == pluginDirectory)
            {
                m_logger.WriteDebug($"id: {queryId} plugin sender equals with pluginDirectory");
                return;  
            }  
                
            // This query is deferred, so every enumeration of it or of failedToFindCameras
            // resolves the entities again through m_engine.GetEntity. Those enumerations are the
            // Any, the foreach, the Aggregate and the final failure-row pass.
            var recipients = requestFilter.RecipientsSource.Select(x => new
            {
                CameraGuid = x,
                CameraEntity = m_engine.GetEntity(x) as Camera
            });

            var failedToFindCameras = recipients.Where(x => x.CameraEntity == null);

            if (failedToFindCameras.Any())
            {
                var sb = new StringBuilder($"id: {queryId} Faild to find (recipients source)cameras : ");

                foreach (var oneRecipient in failedToFindCameras)
                {
                    sb.Append($"{oneRecipient.CameraGuid} | ");
                }

                m_logger.Error(sb.ToString());
            }

            // Partitions the resolved cameras by their Synchronised flag. For example, recipients
            // {A local, B synchronised, C unknown} give LocalCameras [A] and FederateCameras [B],
            // while C stays only in failedToFindCameras.
            var localFederalListOfRecipientSource = recipients.Where(x => x.CameraEntity != null)
                .Select(x => x.CameraEntity)
                .Aggregate(new
                    {
                        LocalCameras = new List<Camera>(),
                        FederateCameras = new List<Camera>()
                    },
                    (acc, camera) =>
                    {
                        if (camera.Synchronised)
                            acc.FederateCameras.Add(camera);
                        else
                            acc.LocalCameras.Add(camera);

                        return acc;
                    }
                );

            var localDataSet = new DataSet();
            var localDataTable = new DataTable();

            localDataSet.Tables.Add(localDataTable);
                    
            var federatedDataSet = new DataSet();

            // The running total of rows from both branches; it is used only in the final debug
            // log.
            var currentTotalResultCount = 0;

            // 로컬 카메라 처리
            if (localFederalListOfRecipientSource.LocalCameras.Any())
            {
                if (m_logger.IsDebugEnabled)
                {
                    var notFederateSb = new StringBuilder($"id: {queryId} (recipients source)Camera entities belong to this server: ");

                    foreach (var oneCamera in localFederalListOfRecipientSource.LocalCameras)
                    {
                        notFederateSb.Append("Entity :" + oneCamera.Name + ", " + $"guid :{oneCamera.Guid}, ownerRoleType :{oneCamera.OwnerRoleType}" + " | ");
                    }
  
                    m_logger.WriteDebug(notFederateSb.ToString());
                }

                    // Columns are added only when local cameras exist, so the local table has a
                    // schema only in this branch.
                    localDataTable.Columns.Add("PluginRoleGuid", typeof(Guid));
                    localDataTable.Columns.Add("CameraGuid", typeof(Guid));
                    localDataTable.Columns.Add("IsSuccess", typeof(bool));
                    localDataTable.Columns.Add("FailReason", typeof(string));    
                    
                    var localCamerasOfRecipientSource = localFederalListOfRecipientSource.LocalCameras.Select(camera => camera.Guid).ToList();
                    
                    // Only configuration devices that resolve to non-synchronised cameras are
                    // passed to the local module; GUIDs that do not resolve are dropped without a
                    // log entry.
                    var configurationDevices = requestFilter.Configuration.Devices.Select(x => m_engine.GetEntity(x) as Camera).Where(x => x != null).Where(x => !x.Synchronised).Select(x => x.Guid).ToList();

                    var localConfiguration = new LiveEventMonitorConfigurationModel
                    {
                        EventReceptionEnabled = requestFilter.Configuration.EventReceptionEnabled,
                        Devices = configurationDevices,
                        Types = requestFilter.Configuration.Types,
                        WbListTypes = requestFilter.Configuration.WbListTypes
                    };

                    if (m_logger.IsDebugEnabled)
                    {
                        var notFederateSb2 = new StringBuilder($"id: {queryId} (Configuration)Camera entities belong to this server: ");

                        foreach (var oneCamera in configurationDevices)
                        {
                            notFederateSb2.Append($"{oneCamera} | ");
                        }

                        m_logger.WriteDebug(notFederateSb2.ToString());
                    }
                    
                    // A single call covers every local camera, so the one Success/FailReason pair
                    // in the response is copied into each camera's row below.
                    var response = await m_liveEventMonitorModule.RequestLiveEventMonitor(
                        localConfiguration, requestFilter.RequestClientId
                    );

                    // Aggregate is used here only to add rows one per local recipient; the
                    // returned table is the same localDataTable instance.
                    localCamerasOfRecipientSource.Aggregate(localDataTable, (acc, camera) =>
                    {
                        var row = acc.NewRow();
                        row["PluginRoleGuid"] = pluginGuid;
                        row["CameraGuid"] = camera;
                        row["IsSuccess"] = response.Success; 
                        row["FailReason"] = response.FailReason; 
                        acc.Rows.Add(row);

                        return acc;
                    });

                    // Unresolved recipient GUIDs are written as failure rows only inside this
                    // branch. When no recipient resolves to a local camera, they appear only in
                    // the error log above.
                    failedToFindCameras.Select(x => x.CameraGuid).Aggregate(localDataTable, (acc, camera) =>
                    {
                        var row = acc.NewRow();
                        row["PluginRoleGuid"] = pluginGuid;
                        row["CameraGuid"] = camera;
                        row["IsSuccess"] = false; 
                        row["FailReason"] = "Faild to find camera"; 
                        acc.Rows.Add(row);

                        return acc;
                    });

                    // The local batch is always reported as SUCCESS, even when the module's
                    // response marked the cameras as failed; the failure is carried in the rows
                    // instead.
                    sendQueryResultBatch(localDataSet, true, new QueryResultError{ErrorType = ErrorType.SUCCESS});

                    m_logger.WriteDebug($"id: {queryId} Result Count - ended : {localDataTable.Rows.Count}");
                    currentTotalResultCount += localDataTable.Rows.Count;
            }
            else
            {
                m_logger.WriteDebug($"id: {queryId} No local cameras to process");
            }

            // 원격 카메라 처리
            if (localFederalListOfRecipientSource.FederateCameras.Any() && IsMainPlugin(pluginGuid) && !query.QueryEntities.Any())
            {
                // Forwarding needs three things: federated recipients, this role being the main
                // plugin role, and an incoming query with no QueryEntities. A forwarded query
                // carries its recipients as QueryEntities, so the server that receives it does not
                // forward it again.
                if (m_logger.IsDebugEnabled)
                {
                   var federateSb = new StringBuilder($"id: {queryId} Camera entities belong to an other server: ");

                    foreach (var oneCamera in localFederalListOfRecipientSource.FederateCameras)
                    {
                        federateSb.Append("Entity :" + oneCamera.Name + ", " + $"guid :{oneCamera.Guid}, ownerRoleType :{oneCamera.OwnerRoleType}" + " | ");
                    }
                        
                    m_logger.WriteDebug(federateSb.ToString());    
                }
                    
                var recipientsGuids = localFederalListOfRecipientSource.FederateCameras.Select(camera => camera.Guid).ToList();
                // This mirrors the local filtering, but keeps only synchronised devices for the
                // remote side.
                var configurationDevices = requestFilter.Configuration.Devices.Select(x => m_engine.GetEntity(x) as Camera).Where(x => x != null).Where(x => x.Synchronised).Select(x => x.Guid).ToList();

                // PluginSender is set to this system's ID so that the check near the top of this
                // method can recognise the request if it comes back here.
                var remoteFilter = new LiveMonitorRequestFilter
                {
                    PluginSender = pluginDirectory,
                    RequestClientId = requestFilter.RequestClientId,
                    Configuration = new LiveEventMonitorConfigurationModel
                    {
                        EventReceptionEnabled = requestFilter.Configuration.EventReceptionEnabled,
                        Devices = configurationDevices,
                        Types = requestFilter.Configuration.Types,
                        WbListTypes = requestFilter.Configuration.WbListTypes
                    },
                    RecipientsSource = recipientsGuids
                };

                if (m_logger.IsDebugEnabled)
                {
                    var federateSb2 = new StringBuilder($"id: {queryId} (Configuration)Camera entities belong to other server: ");

                    foreach (var oneCamera in configurationDevices)
                    {
                        federateSb2.Append($"{oneCamera} | ");
                    }
                        
                    m_logger.WriteDebug(federateSb2.ToString());    
                }

                    // The recipient GUIDs are passed both inside the filter and as query entities;
                    // the entity list is a fresh copy of recipientsGuids.
                    var customQueryResult = await CustomQueryAsync(
                        queryId,
                        Globals.RequestLiveEventMonitorOfFederateQuery,
                        query,
                        remoteFilter.SerializeToString(),
                        new List<Guid>(recipientsGuids)
                    );

   
                    // When any part of the result is missing, an empty data set is still sent with
                    // error type OTHER, so the caller gets a completed batch.
                    if (customQueryResult == null || customQueryResult.Data == null || customQueryResult.Data.Rows == null)
                    {
                        m_logger.WriteError($"id: {queryId} Federation result or its properties is null");

                        var errorResult = new QueryResultError { ErrorType = ErrorType.OTHER }; 
                        sendQueryResultBatch(federatedDataSet, true, errorResult);
                    }
                    else
                    {
                        federatedDataSet.Tables.Add(customQueryResult.Data);

                        var queryResults = new QueryResultError {ErrorType = ErrorType.SUCCESS};
                        
                        // The timeout check runs before the result-limit check, so when both
                        // apply, TOO_MANY_RESULTS overwrites OTHER.
                        if (customQueryResult.TimedOut)
                        {
                            queryResults.ErrorType = ErrorType.OTHER;
                            m_logger.WriteDebug($"id: {queryId} Federation query timeout");
                        }

                        if (customQueryResult.Error == ReportError.MaxResultsExceeded)
                        {
                            queryResults.ErrorType = ErrorType.TOO_MANY_RESULTS;
                            m_logger.WriteDebug($"id: {queryId} Federation query too many results");
                        }

                        // The count covers whatever the remote query returned, including partial
                        // results after a timeout.
                        var cntFederateResult = customQueryResult.Data.Rows.Count;
                        currentTotalResultCount += cntFederateResult;

                        m_logger.WriteDebug($"id: {queryId} cntFederateResult : {cntFederateResult}");

                        sendQueryResultBatch(federatedDataSet, true, queryResults);
                    }
            }
            else
            {
                m_logger.WriteDebug($"id: {queryId} No federate cameras to process");
            }
            
            // Runs after every batch has been handed to sendQueryResultBatch, and empties the
            // tables and data sets that were passed to it. Clearing federatedDataSet also detaches
            // the remote table that was added to it.
            localDataTable.Columns.Clear();
            localDataTable.Rows.Clear();
            localDataSet.Tables.Clear();
            
            federatedDataSet.Tables.Clear();

            m_logger.WriteDebug($"id: {queryId} Total Result Count : {currentTotalResultCount}");
            
            m_logger.WriteDebug($"id: {queryId} End");
        }

        /// <summary>
        /// The license system ID serves as this system's directory identifier in the PluginSender
        /// comparison.
        /// </summary>
        private string GetDirectoryID() => m_engine.GetSystemConfig().License.SystemId;

        /// <summary>
        /// Runs a synchronous entity-configuration report each time it is called. It keeps the
        /// online roles whose subtype is this plugin's GUID, sorts their GUIDs, and compares the
        /// lowest with pluginGuid. With online roles {A, B} where A &lt; B, only A returns true.
        /// With no matching roles, FirstOrDefault yields Guid.Empty, so every non-empty pluginGuid
        /// gets false.
        /// </summary>
        private bool IsMainPlugin(Guid pluginGuid)
        {
            var query = (EntityConfigurationQuery)m_engine.ReportManager.CreateReportQuery(ReportType.EntityConfiguration);
            query.EntityTypeFilter.Add(EntityType.Role, new byte[] { 7 });
            var result = query.Query();

            var roleGuids = new List<Guid>();

            foreach (DataRow row in result?.Data?.Rows.Cast<DataRow>() ?? Enumerable.Empty<DataRow>())
            {
                // Each row's GUID is resolved again through the engine, because the online state
                // and subtype are checked on the Role entity and not on the report row.
                if (m_engine.GetEntity((Guid)row["Guid"]) is Role role &&
                    role.SubType == Globals.AICameraPluginGuid &&
                    role.IsOnline)
                {
                    roleGuids.Add((Guid)row["Guid"]);
                }
            }

            return roleGuids
                .OrderBy(x => x)
                .FirstOrDefault() == pluginGuid;
        }
        
        /// <summary>
        /// Only exact equality with MaximumResultCount is checked. With a maximum of 100, a count
        /// of 100 returns Exceeded without adding the row, while 99 adds it and returns Success.
        /// The caller is expected to increment the count itself.
        /// </summary>
        private AddRowResultType TryAddRow(
            CustomQuery query,
            int cntResultCnt,
            DataTable dataTable,
            DataRow row)
        {
            if (cntResultCnt == query.MaximumResultCount)
            {
                return AddRowResultType.Exceeded;
            }
            else
            {
                dataTable.Rows.Add(row);
                return AddRowResultType.Success;
            }
        }

        /// <summary>
        /// Starts a custom query without waiting. onComplete and interProcess are wrapped as the
        /// two AsyncCallbacks, and the query itself is passed as the async state so the callbacks
        /// can reach it to end the query.
        /// </summary>
        private IAsyncResult CustomQueryWithInterProcessAsync(
            Guid id, 
            CustomQuery queryOrigin, 
            Action<IAsyncResult> onComplete,
            Action<IAsyncResult> interProcess,  
            string filterData = "",
            IList<Guid> queryEntities = null)
        {
            var query = (CustomQuery)m_engine.ReportManager.CreateReportQuery(ReportType.Custom);

            query.CustomReportId = id;
            query.FilterData = filterData;
            
            if (queryEntities != null)
            {
                m_logger.WriteDebug($"queryEntities count : {queryEntities.Count}");
                foreach (var queryEntity in queryEntities)
                {
                    query.QueryEntities.Add(queryEntity);
                }


                m_logger.WriteDebug($"query.QueryEntities count : {query.QueryEntities.Count}");
               
            }

            // The origin's QueryTimeout is scaled by 1000 before being set, e.g. 30 becomes 30000;
            // the time range and the result limit are copied unchanged.
            query.QueryTimeout = queryOrigin.QueryTimeout * 1000;
            query.TimeRange.DateTime = queryOrigin.TimeRange.DateTime;
            query.TimeRange.TimeSpan = queryOrigin.TimeRange.TimeSpan; 
            query.MaximumResultCount = queryOrigin.MaximumResultCount;

            return query.BeginQuery(new AsyncCallback(onComplete.Invoke), new AsyncCallback(interProcess.Invoke), query);
        }

        /// <summary>
        /// Same setup as CustomQueryWithInterProcessAsync, but it awaits completion and returns the
        /// completion arguments. Optional from/to values replace the origin's time range.
        /// </summary>
        private async Task<QueryCompletedEventArgs> CustomQueryAsync(
            Guid queryId,
            Guid id, 
            CustomQuery queryOrigin, 
            string filterData = "",
            IList<Guid> queryEntities = null,
            DateTime? from = null, DateTime? to = null)
        {
            var query = (CustomQuery)m_engine.ReportManager.CreateReportQuery(ReportType.Custom);

            query.CustomReportId = id;
            query.FilterData = filterData;

            if (queryEntities != null)
            {
                m_logger.WriteDebug($"id: {queryId} queryEntities count : {queryEntities.Count}");
                foreach (var queryEntity in queryEntities)
                {
                    query.QueryEntities.Add(queryEntity);
                }


                m_logger.WriteDebug($"id: {queryId} query.QueryEntities count : {query.QueryEntities.Count}");
               
            }

            query.QueryTimeout = queryOrigin.QueryTimeout * 1000;
            query.TimeRange.DateTime = from ?? queryOrigin.TimeRange.DateTime;
            // When from is given, to must also be given, since to.Value throws on null. For
            // example, from 10:00 and to 12:00 give a two-hour TimeSpan starting at 10:00.
            query.TimeRange.TimeSpan = from.HasValue ? to.Value - from.Value : queryOrigin.TimeRange.TimeSpan; 
            query.MaximumResultCount = queryOrigin.MaximumResultCount;

            // FromAsync wraps the Begin/End pair into a Task; EndQuery runs once the query
            // completes and supplies the QueryCompletedEventArgs.
            return await Task.Factory.FromAsync(
                query.BeginQuery((AsyncCallback)null, (object)null),
                result => query.EndQuery(result));
        }
 
    }
}
