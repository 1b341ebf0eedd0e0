/*
 * Answers a custom report query by gathering AI camera events for the cameras named in the filter
 * and streaming them back as DataSet batches through the supplied callback. The filter's cameras
 * are split into local and synchronised (federated) groups, and the local ones are narrowed to
 * those activated in the plugin's configuration. When a previous database location is configured
 * and differs from the current root, events are first read from it, any rows found for each camera
 * are sent as a batch, and the files read are queued for migration. Events from the current
 * database then arrive in chunks through a cancellable wrapper and are skipped if the earlier pass
 * already sent them, then filtered by hitmap and by a result processor, with rows added until the
 * query's maximum is reached. One result counter and one error value carry across every pass, and
 * federated cameras are handed to another method at the end, only when no error occurred.
 */
using AICameraCommon;
using AICameraCommon.Filters;
using AICameraServer.Migration;
using AICameraServer.Modules;
using static AICameraServer.Modules.QueryManager;
using AICameraServer.Reports.ResultProcessor;
using Genetec.Sdk;
using Genetec.Sdk.Entities;
using Genetec.Sdk.Entities.Utilities;
using Genetec.Sdk.Queries;
using ObmeLia.Persistence.Contracts;
using ObmeLia.Persistence.Models;
using PriviTec;
using PriviTec.Log;
using PriviTec.Models;
using NLog;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace AICameraServer.Reports
{
    public partial class AICameraReportProcessor
    {
        //-------------------------------------------------------------------------
        //  Public Methods
        //-------------------------------------------------------------------------
        #region Public

        public async Task ProcessAICameraReportCustomQuery(
            CustomQuery query,
            Func<bool> isQueryCancelled,
            SendQueryResultBatch sendQueryResultBatch,
            Guid pluginGuid, Guid queryId)
        {

            m_logger.WriteTrace($"id: {queryId} Start", nameof(ProcessAICameraReportCustomQuery));

            // Cancellation is checked before any work, so a query that is already cancelled
            // returns without sending a batch.
            if (isQueryCancelled.Invoke())
            {
                return;
            }

            m_logger.WriteTrace($"id: {queryId} MaximumResultCount : {query.MaximumResultCount}", nameof(ProcessAICameraReportCustomQuery));

            AICameraReportFilter filter = null;

            // A null FilterData gives a default filter, so the query still runs with default
            // settings.
            if (query.FilterData != null)
            {
                filter = SerializationHelper.DeserializeFromString<AICameraReportFilter>(query.FilterData);
            }
            else
            {
                filter = new AICameraReportFilter();
            }

            // A non-empty federation session id marks a query forwarded from another server; for
            // such a query, the camera plan carried in the filter later replaces the locally
            // computed camera list.
            var isFederationQuery = filter.ReportFederationSessionId != Guid.Empty;
            var pluginDirectory = GetDirectoryID();

            // When the sender recorded in the filter equals this plugin's own directory id, the
            // query is treated as coming from this plugin itself and nothing is sent.
            if (filter.PluginSender == pluginDirectory)
            {
                m_logger.WriteTrace($"id: {queryId} plugin sender equal with pluginDirectory",
                    nameof(ProcessAICameraReportCustomQuery));
                return;
            }

            List<Guid> localCameras = new List<Guid>();
            Dictionary<Guid, List<Guid>> federationCameraList = new Dictionary<Guid, List<Guid>>();
            // Each entry maps a federation root id to its camera ids, and a null dictionary counts
            // as empty. Only the first camera of an entry is looked up, and that one camera
            // decides where the whole entry goes.
            foreach (var federateRoot in filter.CameraGuidsByFederateRoot ?? new SerializableDictionary<Guid, List<Guid>>())
            {
                m_logger.WriteTrace(
                    $"id: {queryId} Federation root Item guid : {federateRoot.Key}",
                    nameof(ProcessAICameraReportCustomQuery));

                // If the root is a camera, a camera root will be always find
                // CameraId is explained in Object Relationship Diagrams
                // https://techdocs.genetec.com/r/en-US/Security-Center-SDK-5.10-API/Object-relationship-diagrams-for-conventional-cameras
                var rootCamera = this.m_engine.GetEntity(federateRoot.Value.FirstOrDefault()) as Camera;
                // If the lookup yields no Camera (for example an empty list, which looks up
                // Guid.Empty), the entry is dropped from both the local and the federated lists.
                if (rootCamera != null)
                {
                    m_logger.WriteTrace(
                        $"id: {queryId} Federation camera :{rootCamera.Guid}, ownerRoleType :{rootCamera.OwnerRoleType}",
                        nameof(ProcessAICameraReportCustomQuery));
                    // Synchronised cameras go to the federation list keyed by their root. Other
                    // cameras are flattened into localCameras for this server's own database
                    // queries.
                    if (rootCamera.Synchronised)
                    {
                        m_logger.WriteTrace($"id: {queryId} Federation camera belongs other server",
                            nameof(ProcessAICameraReportCustomQuery));
                        federationCameraList.Add(federateRoot.Key, federateRoot.Value);
                    }
                    else
                    {
                        m_logger.WriteTrace($"id: {queryId} Federation camera belongs this server",
                            nameof(ProcessAICameraReportCustomQuery));
                        localCameras.AddRange(federateRoot.Value);
                    }
                }
            }

            var pluginInstance = this.m_engine.GetEntity(pluginGuid) as Role;
            PluginConfig pluginConfig = null;
            // If the role or its configuration is missing, pluginConfig stays null, which leaves
            // pluginCameras empty and turns off the legacy database read.
            if (pluginInstance?.SpecificConfiguration != null)
            {
                pluginConfig = SerializationHelper.DeserializeFromString<PluginConfig>(pluginInstance.SpecificConfiguration);
            }

            List<Guid> pluginCameras = new List<Guid>();
            if (pluginConfig?.lstActivateCamera != null)
            {
                // Keeps the order of localCameras and drops cameras not activated in the plugin;
                // for example, local [A, B, C] with activated [C, A] gives [A, C].
                pluginCameras = localCameras.Where(localCam => pluginConfig.lstActivateCamera.Any(pluginCam => pluginCam.Guid == localCam)).ToList();
            }

            if (isFederationQuery)
            {
                // For a forwarded query, the local selection is discarded in favour of the
                // filter's plan. A null plan gives an empty list, but the work below still runs
                // because isFederationQuery is true.
                pluginCameras = filter.ReportFederationCameraPlan?.ToList() ?? new List<Guid>();
            }

            // resultCnt counts rows actually added across the legacy and current passes and is
            // compared with MaximumResultCount. resultError is the status attached to every batch
            // sent.
            int resultCnt = 0;
            ErrorType resultError = ErrorType.NoError;

            if (pluginCameras.Any() || isFederationQuery)
            {
                DateTime lowerBound = query.TimeRange.DateTime;

                // Query EventTime Range DateTime upper bound
                DateTime upperBound;
                // The upper bound is the range start plus its span. If the addition throws, for
                // example when it would pass DateTime.MaxValue, both bounds fall back to the last
                // 365 days in UTC.
                try
                {
                    DateTime time = query.TimeRange.DateTime;
                    upperBound = (time.Add(query.TimeRange.TimeSpan));
                }
                catch (Exception)
                {
                    // Genetec send query includes datetime error.
                    lowerBound = DateTime.UtcNow.AddDays(-365);
                    upperBound = DateTime.UtcNow;
                }

                // One DataSet with a single table is reused for every batch; it is emptied after
                // each send so that a batch carries only its own rows.
                var reportDataSetModel = new DataSet();
                var reportDataTable = new DataTable();
                //After table create will be always first tableID = 0;
                reportDataSetModel.Tables.Add(reportDataTable);

                reportDataTable.Columns.Add("Id", typeof(int));
                reportDataTable.Columns.Add("Snapshot", typeof(byte[]));
                // The column named CameraName holds the camera Guid, not a display name.
                reportDataTable.Columns.Add("CameraName", typeof(Guid));
                // The EventTime column is marked UTC, so sent values are treated as UTC.
                reportDataTable.Columns.Add("EventTime", typeof(DateTime)).DateTimeMode = DataSetDateTime.Utc;
                reportDataTable.Columns.Add("CustomTag", typeof(string));
                reportDataTable.Columns.Add("AdditionalInfo", typeof(string));

                this.languageInstance.GetText("IDS_CMS_SELECT_OPTIONS");

                //CheckList for searchResults

                var prcessList = new List<ISearchResultProcessor>
                {
                    new PersonSearchResultProcessor(),
                    new FaceSearchResultProcessor(),
                    new VehicleSearchResultProcessor(),
                    new FFGroupSearchResultProcessor(),
                    new WDEventSearchResultProcessor(),
                    new WisePackSearchResultProcessor(),
                    new BarcodeSearchResultProcessor(),
                    new LicensePlateSearchResultProcessor()
                };
                string previousDbPath = pluginConfig?.dBSettings?.PreviousDBPath;
                string currentDbPath = pluginConfig?.dBSettings?.DBPath;
                // The legacy read runs only when both paths are set, the previous directory exists
                // and StorageRootTreeMover.AreSameRoot reports different roots.
                var enableLegacyDbMigrationRead = !string.IsNullOrWhiteSpace(previousDbPath)
                    && !string.IsNullOrWhiteSpace(currentDbPath)
                    && Directory.Exists(previousDbPath)
                    && !StorageRootTreeMover.AreSameRoot(previousDbPath, currentDbPath);
                // Records which legacy events were actually sent, so the current-database pass
                // below can skip the same events instead of reporting them twice.
                var reportLegacyEventDeduplication = new ReportLegacyEventDeduplication();

                if (enableLegacyDbMigrationRead)
                {
                    // The event type names come from the first checked kind in the filter; see
                    // GetExpectedLegacyEventTypes.
                    var expectedLegacyEventTypes = GetExpectedLegacyEventTypes(filter);
                    // File results from every successful camera read are gathered here; the
                    // finally block hands them to TryQueueMigrationBatch on every exit from the
                    // loop, including the early returns on cancellation.
                    var claimedLegacyFileResults = new List<LegacyPluginDbMigrator.LegacyFileReadResult>();

                    try
                    {
                        foreach (var id in pluginCameras)
                        {
                            if (isQueryCancelled.Invoke())
                            {
                                return;
                            }

                            // Checked before each camera is read. With a MaximumResultCount of 0,
                            // this matches at once, so no legacy rows are read and the error
                            // becomes MaximumQueryResultReached.
                            if (resultCnt == query.MaximumResultCount)
                            {
                                resultError = ErrorType.MaximumQueryResultReached;
                                break;
                            }

                            LegacyPluginDbMigrator.LegacySearchReadResult legacyRead;
                            try
                            {
                                legacyRead = LegacyPluginDbMigrator.ReadLegacyEventsForSearch(
                                    previousDbPath,
                                    id,
                                    lowerBound,
                                    upperBound,
                                    expectedLegacyEventTypes);
                            }
                            catch (Exception ex)
                            {
                                // A failed read for one camera is logged and that camera is
                                // skipped; because nothing is assigned, its files are not added to
                                // the claimed list.
                                m_logger.WriteError(
                                    $"id: {queryId} Legacy migration read failed for camera={id:D}: {ex.Message}",
                                    nameof(ProcessAICameraReportCustomQuery));
                                continue;
                            }

                            // The files are claimed before any row is built, so they are queued
                            // even if the row loop stops early.
                            claimedLegacyFileResults.AddRange(legacyRead.FileResults);

                            // BuildLegacyReportRows turns the legacy events into rows, using the
                            // filter and the same processor list as the current pass.
                            foreach (var legacyRow in BuildLegacyReportRows(queryId, legacyRead.Events, filter, prcessList))
                            {
                                if (resultCnt == query.MaximumResultCount)
                                {
                                    resultError = ErrorType.MaximumQueryResultReached;
                                    break;
                                }

                                if (isQueryCancelled.Invoke())
                                {
                                    return;
                                }

                                try
                                {
                                    var dRow = reportDataTable.NewRow();
                                    dRow["Id"] = legacyRow.Model.Id;
                                    dRow["CameraName"] = legacyRow.Model.CameraName;
                                    dRow["EventTime"] = legacyRow.Model.EventDateTime;
                                    dRow["CustomTag"] = legacyRow.CustomTag;
                                    dRow["AdditionalInfo"] = legacyRow.AdditionalInfo;
                                    dRow["Snapshot"] = BuildLegacySnapshotBytes(legacyRow, filter);

                                    // TryAddRow decides whether the row fits within the query's
                                    // limit, starting from the current count.
                                    var rowAdd = TryAddRow(query, resultCnt, reportDataTable, dRow);
                                    // Passes whether the add succeeded, so only rows that actually
                                    // went into the batch count as sent for the later
                                    // de-duplication.
                                    reportLegacyEventDeduplication.RecordIfSent(legacyRow.Model, rowAdd == AddRowResultType.Success);
                                    // On success the count rises by one. Exceeded stops this
                                    // camera with the maximum-reached error, and any other result
                                    // drops the row and moves on.
                                    if (rowAdd == AddRowResultType.Success)
                                    {
                                        resultCnt++;
                                        continue;
                                    }
                                    if (rowAdd == AddRowResultType.Exceeded)
                                    {
                                        resultError = ErrorType.MaximumQueryResultReached;
                                        break;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // A failing legacy row is only traced; unlike the
                                    // current-database pass, it does not change resultError.
                                    m_logger.WriteTrace(
                                        $"id: {queryId} Legacy result exception - Camera : {legacyRow.Model.CameraName} " +
                                        $"EventTime {legacyRow.Model.EventDateTime} Exception {ex}",
                                        nameof(ProcessAICameraReportCustomQuery));
                                }
                            }

                            // Each camera's legacy rows are sent at once as their own batch,
                            // flagged IsResultFound. A camera that yields no rows sends nothing.
                            if (reportDataTable.Rows.Count > 0)
                            {
                                reportDataTable.ExtendedProperties.Add("IsResultFound", true);
                                sendQueryResultBatch(reportDataSetModel, true, new QueryResultError { ErrorType = resultError });

                                m_logger.WriteTrace(
                                    $"id: {queryId} Legacy Result Count (camera {id:D}, immediate) : {reportDataTable.Rows.Count}",
                                    nameof(ProcessAICameraReportCustomQuery));
                            }

                            // Snapshot references are dropped and the rows cleared before the next
                            // camera. Clearing ExtendedProperties is required because adding
                            // "IsResultFound" again to the same collection would throw on the
                            // duplicate key.
                            foreach (DataRow dr in reportDataTable.Rows)
                            {
                                dr["Snapshot"] = null;
                            }
                            reportDataTable.Rows.Clear();
                            reportDataTable.ExtendedProperties.Clear();
                            // Once the limit is reached, the remaining cameras are not read.
                            if (resultError == ErrorType.MaximumQueryResultReached)
                            {
                                break;
                            }
                        }
                    }
                    finally
                    {
                        if (!LegacyPluginDbMigrator.TryQueueMigrationBatch(currentDbPath, claimedLegacyFileResults, StorageOperationAdmission))
                        {
                            m_logger.WriteDebug(
                                $"id: {queryId} Legacy migration batch was not admitted; locks were released for retry.",
                                nameof(ProcessAICameraReportCustomQuery));
                        }
                    }
                }

                // Current-database events arrive as lists, and each list becomes one batch. The
                // read receives a token that the wrapper cancels when isQueryCancelled turns true,
                // and every camera in pluginCameras is passed in one call.
                foreach (var result in ReadReportEventsWithCancellation(cancellationToken => m_dbManager.GetReportEventsWithFilters(pluginCameras, lowerBound, upperBound, filter, cancellationToken), isQueryCancelled))
                {
                    // Tells whether the current event is a sound classification event; it is set
                    // again for each event below.
                    bool scIdchecked = false;

                    m_logger.WriteTrace($"id: {queryId} Local Result Count (Before filtering) : " +
                        $"{result.Count()}", nameof(ProcessAICameraReportCustomQuery));

                    foreach (var queryItem in result)
                    {
                        // Skips events that the legacy pass already sent successfully.
                        if (reportLegacyEventDeduplication.WasSent(queryItem))
                        {
                            continue;
                        }

                        // This break ends only the current list; the check after sending ends the
                        // whole read.
                        if (resultCnt == query.MaximumResultCount)
                        {
                            resultError = ErrorType.MaximumQueryResultReached;
                            break;
                        }

                        if (isQueryCancelled.Invoke())
                        {
                            return;
                        }

                        // exclude the event without hit
                        if (!filter.IsCheckedFFGroup && queryItem.Hitmap != null && queryItem.Hitmap != "" && filter.lstCamGuidForHitmap.Count > 0 && filter.lstHitmap.Count > 0)
                        {
                            // Hitmap filtering applies only outside FFGroup mode, to events that
                            // have a hitmap, when the filter carries camera hitmaps.
                            // lstCamGuidForHitmap and lstHitmap are parallel lists: entry i is
                            // camera i's hitmap.
                            bool bMiss = false;
                            //hitmap의 target을 다시 참조
                            ObjHitmap hitmap_target = new ObjHitmap();
                            hitmap_target.SetBase64(queryItem.Hitmap);
                            for (int i = 0; i < filter.lstCamGuidForHitmap.Count; i++)
                            {
                                // hitmap camera
                                if (queryItem.CameraName.ToString().Equals(filter.lstCamGuidForHitmap[i]))
                                {
                                    ObjHitmap hitmap_camera = new ObjHitmap();
                                    hitmap_camera.SetBase64(filter.lstHitmap[i]);
                                    if (!hitmap_target.IsHit(hitmap_camera))
                                    {
                                        // miss happend
                                        bMiss = true;
                                    }
                                }
                            }
                            // The event is dropped if any matching camera hitmap fails IsHit
                            // against the event's hitmap.
                            if (bMiss)
                            {
                                // skip result
                                continue;
                            }
                        }

                        // A fresh buffer and tag for each event, so one event's text or sound tag
                        // is not carried over to the next.
                        var AdditionalInfo = new StringBuilder();
                        AdditionalInfo.Clear();
                        string soundBasedDetectionTag = "";
                        scIdchecked = false;

                        // The first processor in list order whose CanHandle accepts the filter
                        // handles every event, so that order decides which processor applies. The
                        // processor appends text to AdditionalInfo; when it returns false, or when
                        // no processor matches, the event adds no row.
                        var resultProcessor = prcessList.FirstOrDefault((ISearchResultProcessor p) => p.CanHandle(filter));
                        if (resultProcessor != null && resultProcessor.ProcessSearchResult(queryId, queryItem, filter, AdditionalInfo))
                        {
                            try
                            {
                                // In WisePack mode, sound classification events put their
                                // CustomTag in the AdditionalInfo column and get the sound image
                                // instead of a snapshot.
                                if (filter.IsCheckedWisePack)
                                {
                                    if ("SoundClassification".Equals(queryItem.EventType, StringComparison.InvariantCultureIgnoreCase))
                                    {
                                        soundBasedDetectionTag = queryItem.CustomTag;
                                        scIdchecked = true;
                                    }
                                }
                                DataRow dRow;
                                var rowAdd = AddRowResultType.Success;
                                // Without playback privilege, the stored snapshot is never
                                // decoded, and a fixed image is chosen by event kind.
                                if (!filter.HasPrivilegePlaybackVideo)
                                {
                                    dRow = reportDataTable.NewRow();
                                    // no privilege streaming playback - special thumbnail state
                                    if (scIdchecked)
                                    {
                                        dRow["Snapshot"] = m_soundClassificationImage;
                                    }
                                    else if (filter.IsCheckedBarcode)
                                    {
                                        dRow["Snapshot"] = m_barcodeImage;
                                    }
                                    else
                                    {
                                        dRow["Snapshot"] = m_defaultImageNoPrivilege;
                                    }
                                    dRow["Id"] = queryItem.Id;
                                    dRow["CameraName"] = queryItem.CameraName;
                                    dRow["EventTime"] = queryItem.EventDateTime;
                                    // The processor's text goes into the CustomTag column, and the
                                    // sound tag goes into the AdditionalInfo column.
                                    dRow["CustomTag"] = AdditionalInfo;
                                    dRow["AdditionalInfo"] = soundBasedDetectionTag;
                                    // Only successful adds raise the count; a result other than
                                    // Exceeded simply leaves this event out.
                                    rowAdd = TryAddRow(query, resultCnt, reportDataTable, dRow);
                                    if (rowAdd == AddRowResultType.Success)
                                    {
                                        resultCnt++;
                                    }
                                }
                                else
                                {
                                    dRow = reportDataTable.NewRow();
                                    dRow["Id"] = queryItem.Id;
                                    dRow["CameraName"] = queryItem.CameraName;
                                    dRow["EventTime"] = queryItem.EventDateTime;
                                    dRow["CustomTag"] = AdditionalInfo;
                                    dRow["AdditionalInfo"] = soundBasedDetectionTag;
                                    // The image is chosen in this order: sound image, then barcode
                                    // image, then the decoded snapshot, then the default image.
                                    if (scIdchecked)
                                    {
                                        dRow["Snapshot"] = m_soundClassificationImage;
                                    }
                                    else if (filter.IsCheckedBarcode)
                                    {
                                        dRow["Snapshot"] = m_barcodeImage;
                                    }
                                    else if (!string.IsNullOrEmpty(queryItem.Snapshot))
                                    {
                                        // try to get resized image and original bestshot
                                        var snapshotData = Convert.FromBase64String(queryItem.Snapshot);
                                        // The snapshot is decoded only to read its dimensions.
                                        // Invalid Base64 or image data throws, which the catch
                                        // below turns into UnknownError, and the event adds no
                                        // row.
                                        var width = 0;
                                        var height = 0;
                                        using (var ms = new MemoryStream(snapshotData))
                                        {
                                            using (var img = Image.FromStream(ms))
                                            {
                                                width = img.Width;
                                                height = img.Height;
                                            }
                                        }

                                        byte[] resizedBestShot = null;
                                        // The snapshot is resized only when both dimensions are
                                        // nonzero; otherwise resizedBestShot stays null.
                                        if (snapshotData != null && width != 0 && height != 0)
                                        {
                                            resizedBestShot = ResizeBestshot(width, height, snapshotData, queryId);
                                        }

                                        dRow["Snapshot"] = resizedBestShot;
                                    }
                                    else
                                    {
                                        // default image state
                                        dRow["Snapshot"] = m_defaultImage;
                                    }

                                    rowAdd = TryAddRow(query, resultCnt, reportDataTable, dRow);
                                    if (rowAdd == AddRowResultType.Success)
                                    {
                                        resultCnt++;
                                    }
                                }
                                AdditionalInfo.Clear();
                                // Exceeded ends this list with the maximum-reached error; the
                                // outer loop stops after sending.
                                if (rowAdd == AddRowResultType.Exceeded)
                                {
                                    resultError = ErrorType.MaximumQueryResultReached;
                                    break;
                                }
                            }
                            catch (Exception ex)
                            {
                                m_logger.WriteTrace(
                                    $"id: {queryId} Result Exception - Camera : {queryItem.CameraName} " +
                                    $"EventTime {queryItem.EventDateTime} " +
                                    "Exception " + ex.ToString(),
                                    nameof(ProcessAICameraReportCustomQuery));
                                // Besides tracing, a failing event marks the query UnknownError.
                                // This status goes with the remaining batches and also blocks the
                                // federated step at the end.
                                resultError = ErrorType.UnknownError;
                            }
                        }
                    }

                    // Every list from the current database is sent, even one that filtering left
                    // empty, and carries the current error status.
                    sendQueryResultBatch(reportDataSetModel, true, new QueryResultError { ErrorType = resultError });

                    m_logger.WriteTrace(
                        $"id: {queryId} Local Result Count - ended" +
                        $" (After filtering) : {reportDataTable.Rows.Count}",
                        nameof(ProcessAICameraReportCustomQuery));

                    m_logger.WriteTrace($"id: {queryId} cntResult : {resultCnt}", nameof(ProcessAICameraReportCustomQuery));

                    // Snapshot references are dropped and rows cleared so the next list starts
                    // with an empty table.
                    foreach (DataRow dr in reportDataTable.Rows)
                    {
                        dr["Snapshot"] = null;
                    }
                    reportDataTable.Rows.Clear();

                    // Leaving the loop disposes the wrapper's enumerator, whose finally cancels
                    // the read and stops its cancellation monitor.
                    if (resultCnt == query.MaximumResultCount)
                    {
                        break;
                    }
                }

                // The table and DataSet are emptied once all batches have been sent.
                reportDataTable.Columns.Clear();
                reportDataTable.Rows.Clear();
                reportDataSetModel.Tables.Clear();
            }
            else
            {
                // With no local cameras and no forwarded plan, no batch is sent from this server's
                // data.
                m_logger.WriteTrace($"id: {queryId} plugin cameras empty", nameof(ProcessAICameraReportCustomQuery));
            }
            // resultSum starts as the local row count and may be raised by the federated step.
            int resultSum = resultCnt;

            // Federated cameras are queried only when nothing failed or hit the limit,
            // synchronised cameras exist, this is the main plugin, and the query names no
            // entities. A cancelled query has already returned before this point.
            if (resultError == ErrorType.NoError && federationCameraList.Any() && IsMainPlugin(pluginGuid) && !query.QueryEntities.Any())
            {
                // The federated step receives the local total, and its return value replaces it
                // for the final log.
                resultSum = await ProcessFederatedReportHourSessions(query, filter, federationCameraList, pluginDirectory, resultSum, sendQueryResultBatch, isQueryCancelled, queryId);
            }

            m_logger.WriteTrace(
                $"id: {queryId} Total Result Count - ended" +
                $" (After filtering) : {resultSum}",
                nameof(ProcessAICameraReportCustomQuery));

            m_logger.WriteTrace($"id: {queryId} End", nameof(ProcessAICameraReportCustomQuery));
        }

        /// <summary>
        /// Maps the filter's checked event kind to the type names passed to the legacy read. The
        /// flags are tested in a fixed order and the first true one wins, so Person wins over Face
        /// when both are set. WisePack is the only kind that yields two names, because it also
        /// covers sound classification.
        /// </summary>
        private static string[] GetExpectedLegacyEventTypes(AICameraReportFilter filter)
        {
            if (filter.IsCheckedPerson)
            {
                return new[] { "Person" };
            }

            if (filter.IsCheckedFace)
            {
                return new[] { "Face" };
            }

            if (filter.IsCheckedVehicle)
            {
                return new[] { "Vehicle" };
            }

            if (filter.IsCheckedLicensePlate)
            {
                return new[] { "LicensePlate" };
            }

            if (filter.IsCheckedFFGroup)
            {
                return new[] { "RoadAI" };
            }

            if (filter.IsCheckedWDEvent)
            {
                return new[] { "WiseDetector" };
            }

            if (filter.IsCheckedBarcode)
            {
                return new[] { "WiseBCR" };
            }

            if (filter.IsCheckedWisePack)
            {
                return new[] { "WisePack", "SoundClassification" };
            }

            // With no kind checked, an empty array is returned.
            return Array.Empty<string>();
        }

        /// <summary>
        /// Wraps a lazy, chunked read so that a polled cancellation predicate can stop it. Because
        /// this is an iterator, nothing here runs, not even the monitor task, until the caller
        /// first asks for a list.
        /// </summary>
        private static IEnumerable<List<AICameraEvent>> ReadReportEventsWithCancellation(
            Func<CancellationToken, IEnumerable<List<AICameraEvent>>> readFactory,
            Func<bool> isQueryCancelled)
        {
            using var cancellation = new CancellationTokenSource();

            // A background task polls isQueryCancelled every 50 ms and cancels the token passed to
            // the read factory when it turns true. The loop also ends once the finally block
            // cancels the token.
            Task cancellationMonitor = Task.Run(() =>
            {
                while (!cancellation.IsCancellationRequested)
                {
                    if (isQueryCancelled.Invoke())
                    {
                        cancellation.Cancel();
                        return;
                    }

                    Thread.Sleep(50);
                }
            });

            try
            {
                using IEnumerator<List<AICameraEvent>> readEnumerator = readFactory(cancellation.Token).GetEnumerator();
                while (true)
                {
                    bool movedNext;
                    try
                    {
                        // MoveNext is wrapped on its own because C# does not allow a yield return
                        // inside a try block that has a catch clause.
                        movedNext = readEnumerator.MoveNext();
                    }
                    catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
                    {
                        // A cancellation exception counts as a normal end only after the token was
                        // actually cancelled; any other exception propagates out of the
                        // enumeration to the caller.
                        yield break;
                    }

                    if (!movedNext)
                    {
                        break;
                    }

                    yield return readEnumerator.Current;
                }
            }
            finally
            {
                // The finally runs when enumeration completes or when the caller breaks or
                // disposes. Cancelling first lets the monitor loop exit, and Wait then blocks for
                // at most about one 50 ms sleep.
                cancellation.Cancel();
                // The token source is disposed only after the monitor has stopped, because the
                // using declaration ends with the method after this block.
                cancellationMonitor.Wait();
            }
        }
        #endregion
    }
}
