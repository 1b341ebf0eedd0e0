/*
 * Tracks when each client was last seen and, on a background loop, reports clients whose time is
 * older than a threshold. AddClient records or refreshes a client's time, and the loop started by
 * the constructor wakes once per threshold, collects stale clients and raises
 * ClientsRemovalRequired with their keys. The manager does not remove them itself, so a subscriber
 * must call RemoveClient or the same clients are reported again on every cycle.
 */
using PriviTec.Log;
using NLog;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace PriviTec.LiveEventMonitor
{
    public class ClientsManager<ClientType>
    {
        #region members
        private static readonly Logger m_logger = LogManager.GetCurrentClassLogger();

        private readonly TimeSpan m_removeThreshold;

        /// <summary>
        /// Maps each client to its last refresh time; AddClient and RemoveClient write it while the
        /// check loop reads it concurrently.
        /// </summary>
        private ConcurrentDictionary<ClientType, DateTime> m_lastCheckedTimeByClient;

        private readonly Task m_timerTask;

        private readonly CancellationToken m_ct;

        #endregion

        #region event

        public event EventHandler<System.Collections.Generic.List<ClientType>> ClientsRemovalRequired;

        #endregion

        #region constructor

        public ClientsManager(TimeSpan removeThreshold)
        {
            m_removeThreshold = removeThreshold;

            m_lastCheckedTimeByClient = new ConcurrentDictionary<ClientType, DateTime>();

            m_timerTask = Task.Factory.StartNew(CheckIfAlive, TaskCreationOptions.LongRunning);
        }

        #endregion

        #region method

        public void AddClient(ClientType client)
        {
            // Indexer assignment adds a new client or overwrites a known one's time, so repeated
            // calls act as a heartbeat.
            m_lastCheckedTimeByClient[client] = DateTime.Now;
        }

        public void RemoveClient(ClientType client)
        {
            if (m_lastCheckedTimeByClient.TryRemove(client, out DateTime _))
            {
                m_logger.WriteDebug($"Suceessfully removed client: {client}");
            }
            else
            {
                m_logger.WriteDebug($"Failed to remove client: {client}");
            }
        }

        private bool IsOverThreshold(DateTime lastTime)
            => DateTime.Now - lastTime > m_removeThreshold;

        private async Task CheckIfAlive()
        {
            while (true)
            {
                try
                {
                    // Checks run once per threshold, so with 10 s a client refreshed 2 s before a
                    // check is only 2 s old then and is reported at the next check, 12 s after its
                    // refresh.
                    await Task.Delay(m_removeThreshold, m_ct);

                    // The query is lazy and runs again against the live dictionary for each Any,
                    // foreach and Select below.
                    var clientsToRemove = m_lastCheckedTimeByClient.Where(x => IsOverThreshold(x.Value));

                    if (m_logger.IsDebugEnabled && clientsToRemove.Any())
                    {
                        var strBuilder = new StringBuilder("Clients to remove: ");
                        foreach (var itrClient in clientsToRemove)
                        {
                            strBuilder.Append($"{itrClient} | ");
                        }
                        m_logger.WriteDebug(strBuilder.ToString());
                    }

                    if (clientsToRemove.Any())
                    {
                        ClientsRemovalRequired?.Invoke(null, clientsToRemove.Select(x => x.Key).ToList());
                    }
                }
                catch (TaskCanceledException e)
                {
                    // Only a cancellation from m_ct ends the loop; other cancelled delays are
                    // caught and checking continues.
                    if (e.CancellationToken == m_ct)
                    {
                        break;
                    }
                }
            }
        }
        #endregion
    }
}
