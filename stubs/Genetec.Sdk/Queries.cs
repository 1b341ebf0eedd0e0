// Stand-in for the Genetec Security Center SDK (Genetec.Sdk.Queries): report queries and their results.
// An entity configuration query lists the Engine's entities (one "Guid" column); a custom query goes
// through the report manager to the loaded plug-ins and returns the rows they sent back.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace Genetec.Sdk.Queries
{
    public abstract class ReportQuery
    {
        internal ReportQuery(ReportManager reportManager)
        {
            ReportManager = reportManager;
        }

        internal ReportManager ReportManager { get; }

        public Guid QueryId { get; } = Guid.NewGuid();

        public QueryCompletedEventArgs Query() => EndQuery(BeginQuery(null, null));

        public IAsyncResult BeginQuery(AsyncCallback callback, object state) => BeginQuery(callback, null, state);

        /// <param name="intermediateCallback">Called each time a result batch arrives.</param>
        public IAsyncResult BeginQuery(AsyncCallback callback, AsyncCallback intermediateCallback, object state)
        {
            var completion = new TaskCompletionSource<QueryCompletedEventArgs>(state);
            Run(() => intermediateCallback?.Invoke(completion.Task)).ContinueWith(task =>
            {
                if (task.IsFaulted)
                {
                    completion.SetException(task.Exception.InnerExceptions);
                }
                else
                {
                    completion.SetResult(task.Result);
                }
                callback?.Invoke(completion.Task);
            }, TaskScheduler.Default);
            return completion.Task;
        }

        public QueryCompletedEventArgs EndQuery(IAsyncResult asyncResult) => ((Task<QueryCompletedEventArgs>)asyncResult).GetAwaiter().GetResult();

        internal abstract Task<QueryCompletedEventArgs> Run(Action onResult);
    }

    public class EntityConfigurationQuery : ReportQuery
    {
        internal EntityConfigurationQuery(ReportManager reportManager) : base(reportManager)
        {
        }

        public EntityTypeFilterCollection EntityTypeFilter { get; } = new EntityTypeFilterCollection();

        public IList<Guid> CustomEntityTypes { get; } = new List<Guid>();

        public IList<Guid> EntityGuids { get; } = new List<Guid>();

        public bool DownloadAllRelatedData { get; set; }

        public bool StrictResults { get; set; }

        /// <summary>1-based page of <see cref="PageSize"/> rows; a page size of 0 returns every row.</summary>
        public int Page { get; set; }

        public int PageSize { get; set; }

        internal override Task<QueryCompletedEventArgs> Run(Action onResult)
        {
            var entities = ReportManager.Engine.GetAllEntities()
                .Where(x => x.Kind.HasValue && (EntityTypeFilter.EntityTypes.Count == 0 || EntityTypeFilter.EntityTypes.Contains(x.Kind.Value)))
                .Where(x => CustomEntityTypes.Count == 0 || !(x is Entities.CustomEntity customEntity) || CustomEntityTypes.Contains(customEntity.CustomEntityType))
                .Where(x => EntityGuids.Count == 0 || EntityGuids.Contains(x.Guid));
            if (PageSize > 0)
            {
                entities = entities.Skip((Math.Max(Page, 1) - 1) * PageSize).Take(PageSize);
            }

            var data = new DataTable();
            data.Columns.Add("Guid", typeof(Guid));
            foreach (var entity in entities)
            {
                data.Rows.Add(entity.Guid);
            }
            return Task.FromResult(new QueryCompletedEventArgs { QueryId = QueryId, Data = data, Success = true });
        }
    }

    public class EntityTypeFilterCollection
    {
        internal readonly List<EntityType> EntityTypes = new List<EntityType>();

        /// <param name="subTypes">Security Center narrows roles and units by sub-type; the stand-in returns every
        /// entity of the type, and the callers check the sub-type of each.</param>
        public void Add(EntityType entityType, params byte[] subTypes)
        {
            EntityTypes.Add(entityType);
        }
    }

    public class CustomQuery : ReportQuery
    {
        internal CustomQuery(ReportManager reportManager) : base(reportManager)
        {
        }

        public Guid CustomReportId { get; set; }

        public string FilterData { get; set; }

        public IList<Guid> QueryEntities { get; } = new List<Guid>();

        public TimeRangeFilter TimeRange { get; } = new TimeRangeFilter();

        public int MaximumResultCount { get; set; }

        /// <summary>Milliseconds; 0 waits until every plug-in completed the query.</summary>
        public int QueryTimeout { get; set; }

        internal override Task<QueryCompletedEventArgs> Run(Action onResult) => ReportManager.Send(this, onResult);
    }

    public class TimeRangeFilter
    {
        public DateTime DateTime { get; set; }

        public TimeSpan TimeSpan { get; set; }
    }

    public class QueryCompletedEventArgs : EventArgs
    {
        public Guid QueryId { get; internal set; }

        public DataTable Data { get; internal set; }

        public bool Success { get; internal set; }

        public ReportError Error { get; internal set; }

        public bool TimedOut { get; internal set; }
    }

    public class QueryResultError
    {
        public ErrorType ErrorType { get; set; }
    }

    /// <summary>A batch of results a plug-in sends back with IReportManager.SendQueryResult.</summary>
    public class ReportQueryResults
    {
        public Guid QuerySource { get; set; }

        public Guid ResultSource { get; set; }

        public ReportQueryType ReportQueryType { get; set; }

        public DataSet Results { get; set; }

        public bool Succeeded { get; set; }

        public QueryResultError Error { get; set; }
    }
}
