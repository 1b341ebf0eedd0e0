/*
 * Handles report queries from the Genetec SDK engine and sends results and completion back through
 * the engine's ReportManager. A custom query is routed by its report ID to one method of the owned
 * AICameraReportProcessor. Each method gets a cancel check and a result sender. Cancellation is
 * cooperative: OnQueryCancelled puts a key in a memory cache, and the cancel check reads that
 * cache each time it is called. After the routed call ends, one completion message is sent, either
 * success or SDKError if an exception escaped.
 */
using AICameraCommon;
using AICameraCommon.Report;
using Genetec.Sdk;
using Genetec.Sdk.EventsArgs;
using Genetec.Sdk.Queries;
using ObmeLia.Persistence.Contracts;
using PriviTec.Log;
using NLog;
using System;
using System.Data;
using System.Runtime.Caching;
using System.Threading.Tasks;
using static AICameraServer.Reports.AICameraReportProcessor;

namespace AICameraServer.Modules
{
    /// <summary>
    /// Routes custom report queries to the report processor and tracks canceled queries.
    /// </summary>
    public class QueryManager
    {
        /// <summary>
        /// Callback given to the processor methods. Each invocation sends one result batch for the
        /// query's message ID.
        /// </summary>
        public delegate void SendQueryResultBatch(DataSet resultDataSet, bool succeeded, QueryResultError queryResultError);

        private readonly IEngine m_engine;
        private readonly Guid m_pluginGuid;
        /// <summary>
        /// Holds one entry per canceled query, keyed by GetMemoryCacheKeyFor. Only the key's
        /// presence matters; the stored value is an empty string.
        /// </summary>
        private readonly MemoryCache m_canceledQueryCache;
        private readonly Reports.AICameraReportProcessor m_aiCameraReportProcessor;
        private readonly BroadcastManager m_broadcastManager;

        private static readonly NLog.Logger m_logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The report processor is created and owned here. The database managers and live event
        /// monitor are handed only to it.
        /// </summary>
        public QueryManager(IEngine engine, Guid pluginGuid, IDbManager dbManager, ILicensePlateDbManager licensePlateDbManager, BroadcastManager broadcastManager, LiveEventMonitor.ILiveEventMonitorModule liveEventMonitorModule)
        {
            this.m_engine = engine;
            this.m_pluginGuid = pluginGuid;
            this.m_canceledQueryCache = new MemoryCache("CanceledQueryCache");
            this.m_broadcastManager = broadcastManager;
            this.m_aiCameraReportProcessor = new Reports.AICameraReportProcessor(engine, dbManager, licensePlateDbManager, liveEventMonitorModule);
        }

        /// <summary>
        /// Write-only property. The value is passed straight to the report processor and not kept
        /// here.
        /// </summary>
        internal StorageOperationAdmission StorageOperationAdmission { set => m_aiCameraReportProcessor.StorageOperationAdmission = value; }

        /// <summary>
        /// Awaits the routed processor call, then reports completion. Queries that are not
        /// CustomQuery return at once, with no results, no completion message and no End log.
        /// </summary>
        public async Task OnQueryReceived(ReportQueryReceivedEventArgs args)
        {
            m_logger.WriteDebug($"id: {args.Query.QueryId} Start");

            // Declared outside the try so the catch block can still see them.
            Guid customReportId = Guid.Empty;
            bool isTopLevelSearchPerformanceQuery = false;
            try
            {
                if (!(args.Query is CustomQuery customQuery))
                {
                    return;
                }

                customReportId = customQuery.CustomReportId;

                // Reads the cache on every call, so a cancel that arrives while the query runs is
                // seen the next time the processor calls this.
                var cancelateCheckCallback = new Func<bool>(() =>
                {
                    return m_canceledQueryCache.Contains(GetMemoryCacheKeyFor(args.MessageId, args.Query.QueryId));
                });

                // Every batch is tagged with the SearchClipFLessSearch query type and this
                // plugin's GUID, whatever the report ID. All batches of one query share
                // args.MessageId.
                var sendQueryResultCallback = new SendQueryResultBatch((resultDataSet, succeeded, queryResultError) =>
                {
                    var reportManager = m_engine.ReportManager;
                    var result = new ReportQueryResults()
                    {
                        QuerySource = args.QuerySource,
                        Results = resultDataSet,
                        ReportQueryType = (ReportQueryType)AICameraCustomReportQueryType.SearchClipFLessSearch,
                        Succeeded = succeeded,
                        ResultSource = m_pluginGuid,
                        Error = queryResultError
                    };
                    reportManager.SendQueryResult(args.MessageId, result);
                });

                // Only a search query with no query entities counts as top level. Only such
                // queries get the SearchPerformance log lines for request received and for
                // canceled or failed completion.
                isTopLevelSearchPerformanceQuery = customReportId == AICameraCommon.Globals.AICameraSearchGUID && customQuery.QueryEntities.Count == 0;
                if (isTopLevelSearchPerformanceQuery)
                {
                    m_logger.WriteDebug($"[SearchPerformance] Phase={SearchPerformanceLogPhase.RequestReceived} " +
                        $"CurrentTime={DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} " +
                        $"QueryId={args.Query.QueryId} MessageId={args.MessageId} " +
                        $"From={customQuery.TimeRange.DateTime:o} " +
                        $"TimeSpan={customQuery.TimeRange.TimeSpan} " +
                        $"MaximumResultCount={customQuery.MaximumResultCount}");
                }

                // An else-if chain on the report ID. A report ID that matches no branch falls
                // through and still gets a successful completion with no results.
                if (customReportId == AICameraCommon.Globals.AICameraReportGUID)
                {
                    m_logger.WriteDebug($"id: {args.Query.QueryId}, Globals.AICameraReport");
                    await m_aiCameraReportProcessor.ProcessAICameraReportCustomQuery(customQuery, cancelateCheckCallback, sendQueryResultCallback, m_pluginGuid, args.Query.QueryId);
                }
                else if (customReportId == AICameraCommon.Globals.AICameraFederateReportGUID)
                {
                    m_logger.WriteDebug($"id: {args.Query.QueryId}, Globals.AICameraFederateReportGUID");
                    await m_aiCameraReportProcessor.ProcessAICameraFederateReportCustomQuery(customQuery, cancelateCheckCallback, sendQueryResultCallback, m_pluginGuid, args.Query.QueryId);
                }
                else if (customReportId == AICameraCommon.Globals.AICameraSearchGUID)
                {
                    m_logger.WriteDebug("Globals.AICameraSearchGUID " + AICameraCommon.Globals.AICameraSearchGUID.ToString());
                    // Task.Run starts the processor method on a thread pool thread, including any
                    // part that runs before its first await. The outer await still waits for it to
                    // finish before completion is sent.
                    await Task.Run(async () => { await m_aiCameraReportProcessor.ProcessAICameraSearchCustomQuery(customQuery, cancelateCheckCallback, sendQueryResultCallback, m_pluginGuid, args.Query.QueryId); });
                }
                else if (customReportId == AICameraCommon.Globals.AICameraSearchBestshotGUID)
                {
                    m_logger.WriteDebug("Globals.AICameraSearchBestshotGUID " + AICameraCommon.Globals.AICameraSearchBestshotGUID.ToString());
                    await Task.Run(async () => { await m_aiCameraReportProcessor.ProcessAICameraBestshotCustomQuery(customQuery, cancelateCheckCallback, sendQueryResultCallback, m_pluginGuid, args.Query.QueryId); });
                }
                else if (customReportId == AICameraCommon.Globals.ReID1stSearchQuery)
                {
                    m_logger.WriteDebug("Globals.ReID1stSearchQuery " + AICameraCommon.Globals.ReID1stSearchQuery.ToString());
                    await Task.Run(async () => { await m_aiCameraReportProcessor.ProcessReIDVector1stSearchCustomQuery(customQuery, cancelateCheckCallback, sendQueryResultCallback, m_pluginGuid, args.Query.QueryId); });
                }
                else if (customReportId == AICameraCommon.Globals.ReID1stSearchFederateQuery)
                {
                    m_logger.WriteDebug("Globals.ReID1stSearchFederateQuery " + AICameraCommon.Globals.ReID1stSearchFederateQuery.ToString());
                    await Task.Run(async () => { await m_aiCameraReportProcessor.ProcessReIDVector1stSearchFederateCustomQuery(customQuery, cancelateCheckCallback, sendQueryResultCallback, m_pluginGuid, args.Query.QueryId); });
                }
                else if (customReportId == AICameraCommon.Globals.ReIDSearchDetermineGenderFederateQuery)
                {
                    m_logger.WriteDebug("Globals.ReIDSearchDetermineGenderFederateQuery " + AICameraCommon.Globals.ReIDSearchDetermineGenderFederateQuery.ToString());
                    await Task.Run(async () => { await m_aiCameraReportProcessor.ProcessDetermineGenderFederateCustomQuery(customQuery, cancelateCheckCallback, sendQueryResultCallback, m_pluginGuid, args.Query.QueryId); });
                }
                else if (customReportId == AICameraCommon.Globals.ReID2ndSearchQuery)
                {
                    m_logger.WriteDebug("Globals.ReID2ndSearchQuery " + AICameraCommon.Globals.ReID2ndSearchQuery.ToString());
                    await Task.Run(async () => { await m_aiCameraReportProcessor.ProcessReIDVector2ndSearchCustomQuery(customQuery, cancelateCheckCallback, sendQueryResultCallback, m_pluginGuid, args.Query.QueryId); });
                }
                else if (customReportId == AICameraCommon.Globals.ReID2ndSearchProxyFaceFederateQuery)
                {
                    m_logger.WriteDebug("Globals.ReID2ndSearchProxyFaceFederateQuery " + AICameraCommon.Globals.ReID2ndSearchProxyFaceFederateQuery.ToString());
                    await Task.Run(async () => { await m_aiCameraReportProcessor.GetProxyFaceFederateCustomQuery(customQuery, cancelateCheckCallback, sendQueryResultCallback, m_pluginGuid, args.Query.QueryId); });
                }
                else if (customReportId == AICameraCommon.Globals.ReID2ndSearchMainQueryFederateQuery)
                {
                    m_logger.WriteDebug("Globals.ReID2ndSearchMainQueryFederateQuery " + AICameraCommon.Globals.ReID2ndSearchMainQueryFederateQuery.ToString());
                    await Task.Run(async () => { await m_aiCameraReportProcessor.GetMainQueryFederateCustomQuery(customQuery, cancelateCheckCallback, sendQueryResultCallback, m_pluginGuid, args.Query.QueryId); });
                }
                else if (customReportId == AICameraCommon.Globals.ReID2ndSearchSubQueryFederateQuery)
                {
                    m_logger.WriteDebug("Globals.ReID2ndSearchSubQueryFederateQuery " + AICameraCommon.Globals.ReID2ndSearchSubQueryFederateQuery.ToString());
                    await Task.Run(async () => { await m_aiCameraReportProcessor.GetSubQueryFederateCustomQuery(customQuery, cancelateCheckCallback, sendQueryResultCallback, m_pluginGuid, args.Query.QueryId); });
                }
                else if (customReportId == AICameraCommon.Globals.GetFederateConfigurationQuery)
                {
                    m_logger.WriteDebug($"id: {args.Query.QueryId} Globals.GetFederateConfigurationQuery");
                    m_aiCameraReportProcessor.GetFederatePluginConfigurationCustomQuery(customQuery, cancelateCheckCallback, sendQueryResultCallback, m_pluginGuid, args.Query.QueryId);
                }
                else if (customReportId == AICameraCommon.Globals.GetCgiResponseOfCameraQuery)
                {
                    m_logger.WriteDebug($"id: {args.Query.QueryId} Globals.GetCgiResponseOfCameraQuery");
                    await m_aiCameraReportProcessor.GetCgiResponseOfCameraQuery(customQuery, cancelateCheckCallback, sendQueryResultCallback, m_pluginGuid, args.Query.QueryId);
                }
                else if (customReportId == AICameraCommon.Globals.GetAudioClipOfFederateQuery)
                {
                    m_logger.WriteDebug($"id: {args.Query.QueryId} Globals.GetAudioClipOfFederateQuery");
                    await m_aiCameraReportProcessor.GetAudioClipOfFederateQuery(customQuery, cancelateCheckCallback, sendQueryResultCallback, m_pluginGuid, args.Query.QueryId);
                }
                else if (customReportId == AICameraCommon.Globals.RequestLiveEventMonitorOfFederateQuery)
                {
                    m_logger.WriteDebug($"id: {args.Query.QueryId} Globals.RequestLiveEventMonitorOfFederateQuery");
                    await m_aiCameraReportProcessor.RequestLiveEventMonitorOfFederateQuery(customQuery, cancelateCheckCallback, sendQueryResultCallback, m_pluginGuid, args.Query.QueryId);
                }
                else if (customReportId == AICameraCommon.Globals.GetREIDsQuery)
                {
                    m_logger.WriteDebug($"id: {args.Query.QueryId} Globals.GetREIDsQuery");
                    await m_aiCameraReportProcessor.GetREIDCustomQuery(customQuery, cancelateCheckCallback, sendQueryResultCallback, m_pluginGuid, args.Query.QueryId);
                }

                // The cancel check is used once more here only to label the performance log. A
                // canceled query is still completed below as succeeded with NoError.
                if (isTopLevelSearchPerformanceQuery && cancelateCheckCallback())
                {
                    m_logger.WriteDebug($"[SearchPerformance] Phase={SearchPerformanceLogPhase.ResponseCompleted} " +
                        $"CurrentTime={DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} " +
                        $"QueryId={args.Query.QueryId} MessageId={args.MessageId} Result=Canceled");
                }
                // Sent once after the routed call returns without throwing.
                m_engine.ReportManager.SendQueryCompleted(args.MessageId, args.QuerySource, m_pluginGuid, true, ReportError.NoError);
            }
            catch (Exception e)
            {
                // An exception from any processor method, or from the result callback while
                // sending, lands here.
                if (isTopLevelSearchPerformanceQuery)
                {
                    m_logger.WriteDebug($"[SearchPerformance] Phase={SearchPerformanceLogPhase.ResponseCompleted} " +
                        $"CurrentTime={DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} " +
                        $"QueryId={args.Query.QueryId} MessageId={args.MessageId} Result=Error " +
                        $"Exception={e}");
                }
                // Reports failure with the exception message. The error is logged after the
                // completion is sent.
                m_engine.ReportManager.SendQueryCompleted(args.MessageId, args.QuerySource, m_pluginGuid, false, ReportError.SDKError, e.Message);
                m_logger.WriteError($"Exception id: {args.Query.QueryId} {e.ToString()}");
            }
            // Reached on both the success and the exception paths, but not after the early return
            // for non-custom queries.
            m_logger.WriteDebug($"id: {args.Query.QueryId} End");
        }

        /// <summary>
        /// Marks a query as canceled for two minutes. A query still running after that no longer
        /// sees the cancel. A cancel that arrives before its query does is seen as soon as the
        /// query starts.
        /// </summary>
        public void OnQueryCancelled(ReportQueryCancelledEventArgs args)
        {
            var policy = new CacheItemPolicy
            {
                AbsoluteExpiration = DateTimeOffset.Now.AddMinutes(2)
            };
            // MemoryCache.Add does not replace an existing key, so a repeated cancel keeps the
            // first expiry time.
            m_canceledQueryCache.Add(GetMemoryCacheKeyFor(args.MessageId, args.QueryId), string.Empty, policy);
            m_logger.WriteDebug($"id: {args.MessageId} Leave");
        }

        /// <summary>
        /// Combines the query ID and message ID into one key. For message 42 with query ID G the
        /// key is "G 42". The cancel check and OnQueryCancelled must build keys the same way so
        /// they match.
        /// </summary>
        private string GetMemoryCacheKeyFor(int messageId, Guid queryId)
        {
            return string.Format("{0} {1}", queryId, messageId);
        }
    }
}
