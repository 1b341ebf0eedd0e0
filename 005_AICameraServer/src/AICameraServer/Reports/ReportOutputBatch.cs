/*
 * Turns a sequence of raw camera events into one page of report rows while keeping to a row limit
 * that spans the whole query. ReportOutputBatchBuilder.Build filters each event by hitmap, hands
 * it to the first processor that accepts the filter so that processor can build a custom tag, and
 * adds an output row with an optional snapshot. It stops at the limit or on cancellation.
 * ReportOutputBatch returns the table together with flags that say why it stopped and whether any
 * row failed.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using AICameraCommon.Filters;
using AICameraServer.Reports.ResultProcessor;
using ObmeLia.Persistence.Models;
using PriviTec.Log;
using PriviTec.Models;

namespace AICameraServer.Reports
{
    /// <summary>
    /// Immutable result of one Build call. ExceededLimit implies ReachedLimit, and AddedRowCount
    /// equals the number of rows in Data.
    /// </summary>
    public sealed class ReportOutputBatch
    {
        internal ReportOutputBatch(DataTable data, int addedRowCount, bool reachedLimit, bool exceededLimit, bool hasFailure, bool isCancelled)
        {
            Data = data;
            AddedRowCount = addedRowCount;
            ReachedLimit = reachedLimit;
            ExceededLimit = exceededLimit;
            HasFailure = hasFailure;
            IsCancelled = isCancelled;
        }

        public DataTable Data { get; }
        public int AddedRowCount { get; }
        public bool ReachedLimit { get; }
        public bool ExceededLimit { get; }
        public bool HasFailure { get; }
        public bool IsCancelled { get; }
    }

    public sealed class ReportOutputBatchBuilder
    {
        /// <summary>
        /// Optional; when null, no snapshot factory is called for any row. It receives the query
        /// id, the event, the filter and the WisePack flag.
        /// </summary>
        private readonly global::System.Func<global::System.Guid, AICameraEvent, AICameraCommon.Filters.AICameraReportFilter, bool, byte[]> m_snapshotFactory;
        /// <summary>
        /// Order matters: Build uses the first processor whose CanHandle accepts the filter.
        /// </summary>
        private readonly List<ISearchResultProcessor> m_processors;

        public ReportOutputBatchBuilder()
            : this(null)
        {
        }

        public ReportOutputBatchBuilder(
            global::System.Func<global::System.Guid, AICameraEvent, AICameraCommon.Filters.AICameraReportFilter, bool, byte[]> snapshotFactory)
        {
            m_snapshotFactory = snapshotFactory;
            m_processors = CreateProcessors();
        }

        internal List<ISearchResultProcessor> Processors => m_processors;

        /// <summary>
        /// The limit applies to currentOutputRowCount plus the rows this call adds.
        /// </summary>
        public ReportOutputBatch Build(
            global::System.Guid queryId,
            IEnumerable<AICameraEvent> rawEvents,
            AICameraCommon.Filters.AICameraReportFilter filter,
            int currentOutputRowCount,
            int maximumResultCount,
            global::System.Func<bool> isQueryCancelled = null)
        {
            if (rawEvents == null) throw new global::System.ArgumentNullException(nameof(rawEvents));
            if (filter == null) throw new global::System.ArgumentNullException(nameof(filter));

            var outputTable = CreateOutputTable();
            var addedRowCount = 0;
            // Example: with current 100 and maximum 100, reachedLimit is true before any event is
            // read. If rawEvents is empty, exceededLimit stays false because no extra event was
            // seen.
            var reachedLimit = currentOutputRowCount >= maximumResultCount;
            var exceededLimit = false;
            var hasFailure = false;
            var isCancelled = false;

            foreach (var aiEvent in rawEvents)
            {
                // This check runs before each event, including events that filters would later
                // skip. Example: with current 98 and maximum 100, after two rows are added the
                // next raw event sets exceededLimit and stops the loop, even if that event would
                // have been filtered out.
                if (currentOutputRowCount + addedRowCount >= maximumResultCount)
                {
                    // A raw row beyond the query limit proves the query-level Report result is truncated.
                    reachedLimit = true;
                    exceededLimit = true;
                    break;
                }
                // Cancellation is polled once per event, after the limit check, so a batch already
                // at the limit reports the limit rather than the cancellation.
                if (isQueryCancelled != null && isQueryCancelled())
                {
                    isCancelled = true;
                    break;
                }
                if (!PassesHitmapFilter(aiEvent, filter))
                {
                    continue;
                }

                var customTag = new StringBuilder();
                // The processor is chosen again for every event even though the filter is
                // unchanged. If no processor accepts the filter, every event is skipped without
                // setting any flag.
                var processor = m_processors.FirstOrDefault(candidate => candidate.CanHandle(filter));
                // A processor returning false excludes the event without marking a failure.
                if (processor == null || !processor.ProcessSearchResult(queryId, aiEvent, filter, customTag))
                {
                    continue;
                }

                try
                {
                    var additionalInfo = string.Empty;
                    var isWisePack = false;
                    // A sound-classification event copies its own tag into AdditionalInfo only
                    // when the WisePack option is on; the event-type comparison ignores case.
                    if (filter.IsCheckedWisePack &&
                        "SoundClassification".Equals(aiEvent.EventType, global::System.StringComparison.InvariantCultureIgnoreCase))
                    {
                        additionalInfo = aiEvent.CustomTag;
                        isWisePack = true;
                    }

                    var row = outputTable.NewRow();
                    row["Id"] = aiEvent.Id;
                    row["CameraName"] = aiEvent.CameraName;
                    row["EventTime"] = aiEvent.EventDateTime;
                    row["CustomTag"] = customTag.ToString();
                    row["AdditionalInfo"] = additionalInfo;
                    row["Snapshot"] = m_snapshotFactory == null
                        ? null
                        : m_snapshotFactory(queryId, aiEvent, filter, isWisePack);
                    outputTable.Rows.Add(row);
                    addedRowCount++;
                    // Recomputed after each added row, so the batch reports reaching the limit
                    // even when no further event arrives.
                    reachedLimit = currentOutputRowCount + addedRowCount >= maximumResultCount;
                }
                catch (global::System.Exception ex)
                {
                    // A row that fails is logged and left out of the table; hasFailure is set and
                    // the loop moves on to the next event.
                    m_logger.WriteTrace(
                        $"id: {queryId} Result Exception - Camera : {aiEvent.CameraName} " +
                        $"EventTime {aiEvent.EventDateTime} Exception {ex}");
                    hasFailure = true;
                }
            }

            return new ReportOutputBatch(
                outputTable,
                addedRowCount,
                reachedLimit,
                exceededLimit,
                hasFailure,
                isCancelled);
        }

        private static List<ISearchResultProcessor> CreateProcessors()
        {
            return new List<ISearchResultProcessor>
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
        }

        private static DataTable CreateOutputTable()
        {
            var outputTable = new DataTable
            {
                Columns =
                {
                    { "Id", typeof(int) },
                    { "Snapshot", typeof(byte[]) },
                    { "CameraName", typeof(global::System.Guid) }
                }
            };

            outputTable.Columns
                .Add("EventTime", typeof(global::System.DateTime))
                .DateTimeMode = DataSetDateTime.Utc;
            outputTable.Columns.Add("CustomTag", typeof(string));
            outputTable.Columns.Add("AdditionalInfo", typeof(string));
            return outputTable;
        }

        private static bool PassesHitmapFilter(AICameraEvent model, AICameraCommon.Filters.AICameraReportFilter filter)
        {
            // An event passes unchecked when FFGroup is selected, when the event has no hitmap, or
            // when the filter lists no cameras or no hitmaps. Otherwise the event's hitmap is
            // compared with each filter hitmap whose camera entry at the same index matches the
            // event's camera text.
            if (filter.IsCheckedFFGroup ||
                string.IsNullOrEmpty(model.Hitmap) ||
                filter.lstCamGuidForHitmap.Count == 0 ||
                filter.lstHitmap.Count == 0)
            {
                return true;
            }

            var hitmap = new ObjHitmap();
            hitmap.SetBase64(model.Hitmap);

            var matched = false;
            for (var i = 0; i < filter.lstCamGuidForHitmap.Count; i++)
            {
                if (!model.CameraName.ToString().Equals(filter.lstCamGuidForHitmap[i]))
                {
                    continue;
                }

                var cameraHitmap = new ObjHitmap();
                cameraHitmap.SetBase64(filter.lstHitmap[i]);
                if (!hitmap.IsHit(cameraHitmap))
                {
                    matched = true;
                }
            }
            return !matched;
        }

        private static readonly global::NLog.Logger m_logger = global::NLog.LogManager.GetCurrentClassLogger();
    }
}
