/*
 * Decides which gender to report for the person in a main query's key image, across a federation.
 * The serialized filter supplies re-identification features, the main query's camera and UTC
 * timestamp, and camera lists grouped by federation root. Each root group is marked local or
 * remote by whether its first camera is synchronised. If the main camera is local and has person
 * re-identification turned on in the plugin configuration, DetermineGender runs here and a one-row
 * SelectedGender table is sent. Otherwise, if the camera is remote, the main plugin forwards the
 * query to the remote roots and relays the table it gets back.
 */
using AICameraCommon;
using AICameraCommon.Filters;
using Genetec.Sdk;
using Genetec.Sdk.Entities;
using Genetec.Sdk.Entities.Utilities;
using Genetec.Sdk.Queries;
using ObmeLia.Persistence.Models;
using PriviTec.Log;
using PriviTec.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using static AICameraServer.Modules.QueryManager;

namespace AICameraServer.Reports
{
    public partial class AICameraReportProcessor
    {
        public async Task ProcessDetermineGenderFederateCustomQuery(CustomQuery query, Func<bool> isQueryCancelled, SendQueryResultBatch sendQueryResultBatch, Guid pluginGuid, Guid queryId)
        {
            m_logger.WriteDebug($"id: {queryId} Start");
            // Cancellation is checked only here, before any work starts.
            if (isQueryCancelled.Invoke())
            {
                return;
            }

            GenetecSimilaritySearchFilter searchFilter = null;

            if (query.FilterData != null)
            {
                searchFilter = query.FilterData.DeserializeFromString<GenetecSimilaritySearchFilter>();
            }
            else
            {
                searchFilter = new GenetecSimilaritySearchFilter();
            }

            if (!searchFilter.IsCheckedPerson)
            {
                m_logger.WriteError($"id: {queryId} Person filter check is mandatory");
                return;
            }

            GENDER filterGender = searchFilter.SelectedGender;
            int frontalScoreThresholdForMainQuery = searchFilter.FrontalScoreThresholdForMainQuery;
            var reIDFeaturesPerson = searchFilter.ReIDFeaturesPerson;
            var reIDFeatusrFace = searchFilter.ReIDFeaturesFace;
            string mainQueryKeyImageGuid = searchFilter.MainQueryKeyImageGuid;
            // EventDateTimeOfMainQuery is taken as ticks and tagged as UTC, not converted.
            DateTime eventTimeStamp = new DateTime(searchFilter.EventDateTimeOfMainQuery, DateTimeKind.Utc);
            Guid cameraId = searchFilter.CameraOfMainQuery;
            int topValueCnt = searchFilter.TopValueCountForGender;
            var thisPluginSenderGuid = GetDirectoryID();
            if (searchFilter.PluginSender == thisPluginSenderGuid)
            {
                m_logger.WriteDebug($"id: {queryId} plugin sender equal with pluginDirectory");
                return;
            }

            var thisDirectoryLocalCamera = new List<Guid>();
            var federationOtherRootServer = new Dictionary<Guid, List<Guid>>();
            foreach (var federationRootServer in searchFilter.CameraGuidsByFederateRoot)
            {
                m_logger.WriteTrace($"id: {queryId} Federation root Item guid : {federationRootServer.Key}");
                // Only the first camera of each root's list is looked up, and the whole list is
                // classed by it. If that lookup gives no Camera, for example when the list is
                // empty, the root is ignored entirely.
                var federationCamera = m_engine.GetEntity(federationRootServer.Value.FirstOrDefault()) as Camera;
                if (federationCamera != null)
                {
                    m_logger.WriteTrace($"id: {queryId} Federation camera :{federationCamera.Guid}, ownerRoleType :{federationCamera.OwnerRoleType}");
                    if (federationCamera.Synchronised)
                    {
                        m_logger.WriteTrace($"id: {queryId} Federation camera belongs other server");
                        federationOtherRootServer.Add(federationRootServer.Key, federationRootServer.Value);
                    }
                    else
                    {
                        m_logger.WriteTrace($"id: {queryId} Federation camera belongs this server");
                        thisDirectoryLocalCamera.AddRange(federationRootServer.Value);
                    }
                }
            }

            var pluginRole = m_engine.GetEntity(pluginGuid) as Role;
            PluginConfig pluginConfig = null;
            if (pluginRole?.SpecificConfiguration != null)
            {
                pluginConfig = pluginRole.SpecificConfiguration.DeserializeFromString<PluginConfig>();
            }

            var localCamera = new List<Guid>();
            if (pluginConfig?.lstActivateCamera != null)
            {
                // Only cameras with REIDPersonMode On count as local. With no role, configuration
                // or camera list, localCamera stays empty and the local branch cannot run.
                var searchCameraPool = new HashSet<Guid>(pluginConfig.lstActivateCamera.Where(x => x.REIDPersonMode == REIDPersonMode.On).Select(x => x.Guid));
                localCamera = thisDirectoryLocalCamera.Where(localCam => searchCameraPool.Contains(localCam)).ToList();
            }

            // The query ends only when both person and face features are missing or empty; either
            // one alone is enough to go on.
            if (searchFilter.ReIDFeaturesPerson == null || searchFilter.ReIDFeaturesPerson.Length == 0)
            {
                if (searchFilter.ReIDFeaturesFace == null || searchFilter.ReIDFeaturesFace.Length == 0)
                {
                    m_logger.WriteDebug($"id: {queryId} NO ReIDFeatures from filter");
                    return;
                }
            }

            ErrorType queryErrorType = ErrorType.Success;
            // With GENDER.NONE nothing is computed or sent; only the End message is logged.
            if(filterGender != GENDER.NONE)
            {
                if (localCamera.Contains(cameraId))
                {
                    // Complete a local query using this directory plugin
                    using (CancellationTokenSource cancellationTokenSource = new CancellationTokenSource())
                    {
                        // The token source is never cancelled in this method, so DetermineGender
                        // is not cut short from here. Its returned gender replaces the filter's
                        // gender in the result row.
                        filterGender = DetermineGender(cameraId, eventTimeStamp, filterGender, reIDFeaturesPerson, reIDFeatusrFace, frontalScoreThresholdForMainQuery, topValueCnt, mainQueryKeyImageGuid, cancellationTokenSource.Token);

                        var ds = new DataSet();
                        var dt = new DataTable();
                        ds.Tables.Add(dt);
                        dt.Columns.Add("SelectedGender", typeof(int));
                        var dr = dt.NewRow();
                        dr["SelectedGender"] = (int)filterGender;
                        dt.Rows.Add(dr);

                        // The error type is always Success here.
                        sendQueryResultBatch(ds, true, new QueryResultError() { ErrorType = queryErrorType });
                    }
                }
                else if (federationOtherRootServer.Values.SelectMany(x => x).Contains(cameraId) && IsMainPlugin(pluginGuid))
                {
                    // Forwarding happens only when the query carries no entities; otherwise no
                    // batch is sent.
                    if (!query.QueryEntities.Any())
                    {
                        searchFilter.PluginSender = thisPluginSenderGuid;
                        // Only the remote roots are passed on, so receivers do not see this
                        // directory's own cameras.
                        searchFilter.CameraGuidsByFederateRoot = new AICameraCommon.Filters.SerializableDictionary<Guid, List<Guid>>(federationOtherRootServer);

                        var res = await CustomQueryAsync(queryId, AICameraCommon.Globals.ReIDSearchDetermineGenderFederateQuery, query, searchFilter.SerializeToString(), federationOtherRootServer.Keys.ToList());
                        // On a null result, only an error is logged and no batch is sent to the
                        // caller.
                        if (res == null || res.Data == null || res.Data.Rows == null)
                        {
                            m_logger.WriteError($"id: {queryId} Federation result or its properties is null");
                        }
                        else
                        {
                            DataSet ds = new DataSet();
                            ds.Tables.Add(res.Data);

                            sendQueryResultBatch(ds, true, new QueryResultError() { ErrorType = queryErrorType });
                        }
                    }
                }
            }

            // This log line is reached on every path that does not return early, including when no
            // branch sends a result.
            m_logger.WriteDebug($"id: {queryId} End");
        }
    }
}
