// Stand-in for the Genetec Security Center SDK (Genetec.Sdk): the report manager.
// It creates report queries, hands each custom query to every loaded plug-in (OnQueryReceived),
// collects the result batches they send back (SendQueryResult) until each of them reports the
// query completed (SendQueryCompleted), and cancels (OnQueryCancelled) what is still running when
// the query's timeout passes. A query that names only federate roots or cameras of federated systems goes, as through
// the federation, to the report managers of those systems, and their answers come back together.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Genetec.Sdk.EventsArgs;
using Genetec.Sdk.Queries;

namespace Genetec.Sdk
{
    public interface IReportManager
    {
        ReportQuery CreateReportQuery(ReportType reportType);

        void SendQueryResult(int messageId, ReportQueryResults results);

        void SendQueryCompleted(int messageId, Guid querySource, Guid resultSource, bool success, ReportError error, string errorMessage = null);
    }

    internal class ReportManager : IReportManager
    {
        #region Private Members
        private readonly object m_lock = new object();
        private readonly Guid m_clientGuid = Guid.NewGuid();
        private readonly List<Plugin.Plugin> m_plugins = new List<Plugin.Plugin>();
        private readonly Dictionary<int, RunningQuery> m_runningQueries = new Dictionary<int, RunningQuery>();
        private int m_lastMessageId;

        private class RunningQuery
        {
            public CustomQuery Query;
            public Action OnResult;
            public readonly DataTable Data = new DataTable();
            public readonly Dictionary<int, Plugin.Plugin> Recipients = new Dictionary<int, Plugin.Plugin>();
            public readonly TaskCompletionSource<QueryCompletedEventArgs> Completion =
                new TaskCompletionSource<QueryCompletedEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
            public bool Success = true;
            public ReportError Error = ReportError.NoError;
        }
        #endregion

        public ReportManager(Engine engine)
        {
            Engine = engine;
        }

        internal Engine Engine { get; }

        public ReportQuery CreateReportQuery(ReportType reportType)
        {
            switch (reportType)
            {
                case ReportType.EntityConfiguration:
                case ReportType.ConfigurationEntityV2:
                    return new EntityConfigurationQuery(this);
                case ReportType.Custom:
                    return new CustomQuery(this);
                default:
                    return null;
            }
        }

        public void SendQueryResult(int messageId, ReportQueryResults results)
        {
            RunningQuery running;
            lock (m_lock)
            {
                if (!m_runningQueries.TryGetValue(messageId, out running))
                {
                    return;
                }

                foreach (DataTable table in results.Results?.Tables.Cast<DataTable>() ?? Enumerable.Empty<DataTable>())
                {
                    running.Data.Merge(table, false, MissingSchemaAction.Add);
                }

                running.Success &= results.Succeeded;
            }
            running.OnResult?.Invoke();
        }

        public void SendQueryCompleted(int messageId, Guid querySource, Guid resultSource, bool success, ReportError error, string errorMessage = null)
        {
            RunningQuery running;
            lock (m_lock)
            {
                if (!m_runningQueries.Remove(messageId, out running))
                {
                    return;
                }

                running.Recipients.Remove(messageId);
                if (!success)
                {
                    running.Success = false;
                }
                if (running.Error == ReportError.NoError)
                {
                    running.Error = error;
                }
                if (running.Recipients.Count > 0)
                {
                    return;
                }
            }
            Complete(running, false);
        }

        #region Host side

        internal void Register(Plugin.Plugin plugin)
        {
            lock (m_lock)
            {
                m_plugins.Add(plugin);
            }
        }

        internal void Unregister(Plugin.Plugin plugin)
        {
            lock (m_lock)
            {
                m_plugins.Remove(plugin);
            }
        }

        internal Task<QueryCompletedEventArgs> Send(CustomQuery query, Action onResult)
        {
            var systems = query.QueryEntities.Select(Engine.GetFederatedSystem).Distinct().ToList();
            if (systems.Count > 0 && !systems.Contains(null))
            {
                return Forward(query, systems.Select(x => ((ReportManager)x.ReportManager).Send(query, onResult)));
            }

            var running = new RunningQuery { Query = query, OnResult = onResult };
            lock (m_lock)
            {
                foreach (var plugin in m_plugins)
                {
                    var messageId = ++m_lastMessageId;
                    running.Recipients[messageId] = plugin;
                    m_runningQueries[messageId] = running;
                }
            }

            if (running.Recipients.Count == 0)
            {
                Complete(running, false);
            }
            foreach (var recipient in running.Recipients.ToList())
            {
                var args = new ReportQueryReceivedEventArgs(recipient.Key, query, m_clientGuid);
                // Each plug-in gets the query on a thread-pool task in this same process, whereas
                // Security Center sends it over the network to the plug-in's role.
                Task.Run(() => recipient.Value.ReceiveQuery(args));
            }
            if (query.QueryTimeout > 0)
            {
                Task.Delay(query.QueryTimeout).ContinueWith(_ => TimeOut(running));
            }
            return running.Completion.Task;
        }

        private static async Task<QueryCompletedEventArgs> Forward(CustomQuery query, IEnumerable<Task<QueryCompletedEventArgs>> sent)
        {
            var results = await Task.WhenAll(sent);
            var data = new DataTable();
            foreach (var result in results)
            {
                data.Merge(result.Data, false, MissingSchemaAction.Add);
            }
            return new QueryCompletedEventArgs
            {
                QueryId = query.QueryId,
                Data = data,
                Success = results.All(x => x.Success),
                Error = results.Select(x => x.Error).FirstOrDefault(x => x != ReportError.NoError),
                TimedOut = results.Any(x => x.TimedOut)
            };
        }

        private void TimeOut(RunningQuery running)
        {
            List<KeyValuePair<int, Plugin.Plugin>> unfinished;
            lock (m_lock)
            {
                unfinished = running.Recipients.ToList();
                foreach (var recipient in unfinished)
                {
                    m_runningQueries.Remove(recipient.Key);
                }
                running.Recipients.Clear();
            }
            if (unfinished.Count == 0)
            {
                return;
            }

            foreach (var recipient in unfinished)
            {
                recipient.Value.CancelQuery(new ReportQueryCancelledEventArgs(recipient.Key, running.Query.QueryId));
            }
            Complete(running, true);
        }

        private void Complete(RunningQuery running, bool timedOut)
        {
            running.Completion.TrySetResult(new QueryCompletedEventArgs
            {
                QueryId = running.Query.QueryId,
                Data = running.Data,
                Success = running.Success && !timedOut,
                Error = running.Error,
                TimedOut = timedOut
            });
        }

        #endregion
    }
}
