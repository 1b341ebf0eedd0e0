/*
 * Tracks per-client live event filter configurations, merges them into one combined configuration,
 * and keeps one live event sender per device. AddClient and RemoveClient update the per-client map
 * and then rebuild the merged configuration through Configure. Senders receive this manager as
 * their configuration source, along with the capacity, send interval and send delegates.
 * GetTargetClients splits a batch of events into per-client lists using each client's own
 * configuration. RoadAI events must also pass a white/black list check.
 */
using PriviTec.Log;
using PriviTec.Models;
using NLog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace PriviTec.LiveEventMonitor
{
    public class LiveEventSenderManager<ClientType> : ILiveEventSenderManager<ClientType>, ILiveEventMonitorConfiguration
    {
        #region Variables

        private static readonly Logger m_logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Created lazily by CreateLiveEventSender. RemoveLiveEventSender replaces it with a
        /// rebuilt queue.
        /// </summary>
        ConcurrentQueue<LiveEventSender<ClientType>> m_liveEventSenderList;
        private readonly ConcurrentDictionary<ClientType, LiveEventMonitorConfiguration> m_configurationByClient;
        /// <summary>
        /// This is the union of all client configurations. Configure reassigns it on construction
        /// and after each client change.
        /// </summary>
        private LiveEventMonitorConfiguration m_configurationTotal;
        /// <summary>
        /// These delegates and the two values below are not used here directly; they are handed to
        /// every sender that CreateLiveEventSender builds.
        /// </summary>
        private readonly Func<Dictionary<ClientType, ListLiveEvent>, Task<Tuple<bool, string>>> m_sendToClients;
        private readonly Func<ListLiveEvent, Task<Tuple<bool, string>>> m_sendSoundEventToAllClients;
        private int m_capacity;
        private TimeSpan m_sendIntervalSec;
        #endregion

        #region Property

        public LiveEventMonitorConfiguration Configuration =>
            m_configurationTotal ?? new LiveEventMonitorConfiguration(new List<Guid>(), 
                new List<LiveEventType>(), new List<WhiteBlacklistType>());

        #endregion

        #region Constructor

        public LiveEventSenderManager(Func<Dictionary<ClientType, ListLiveEvent>, Task<Tuple<bool, string>>> sendToClients,
            Func<ListLiveEvent, Task<Tuple<bool, string>>> sendSoundEventToAllClients,
            int capacity, TimeSpan sendIntervalSec)
        {
            m_configurationByClient = new ConcurrentDictionary<ClientType, LiveEventMonitorConfiguration>();

            m_sendToClients = sendToClients;
            m_capacity = capacity;
            m_sendIntervalSec = sendIntervalSec;
            m_sendSoundEventToAllClients = sendSoundEventToAllClients;

            // The map is still empty at this point, so the merged configuration starts with no
            // devices, types or list types.
            Configure(m_configurationByClient.Values.ToList());
        }

        #endregion

        #region Method

        public void AddClient(ClientType clientId, LiveEventMonitorConfiguration configuration)
        {
            // The indexer replaces any earlier configuration for the same client id instead of
            // throwing.
            m_configurationByClient[clientId] = configuration;

            Configure(m_configurationByClient.Values.ToList());
        }

        public void RemoveClient(ClientType clientId)
        {
            if (m_configurationByClient.TryRemove(clientId, out LiveEventMonitorConfiguration cc))
            {
                m_logger.WriteDebug($"Successfully removed client: {clientId}");
            }
            else
            {
                m_logger.WriteDebug($"Failed to remove client: {clientId}");
            }

            // The merged configuration is rebuilt even when the client was not present.
            Configure(m_configurationByClient.Values.ToList());
        }

        public void Configure(List<LiveEventMonitorConfiguration> configurations)
        {
            // Folds every configuration into three hash sets, so values shared by several clients
            // appear once. For example, device sets {a, b} and {b, c} merge to {a, b, c}. An empty
            // list leaves the seed sets empty.
            var accumulator = configurations.Aggregate(
            (
                    Devices: new HashSet<Guid>(),
                    Types: new HashSet<LiveEventType>(),
                    WbListTypes: new HashSet<WhiteBlacklistType>()
            ),
            (acc, config) =>
            {
                acc.Devices.UnionWith(config.Devices);
                acc.Types.UnionWith(config.Types);
                acc.WbListTypes.UnionWith(config.WbListTypes);
                return acc;
            });

            m_configurationTotal = new LiveEventMonitorConfiguration(
                accumulator.Devices.ToList(),
                accumulator.Types.ToList(),
                accumulator.WbListTypes.ToList()
            );

            // The log string is built only when debug logging is on, which avoids the
            // concatenation cost otherwise.
            if (m_logger.IsDebugEnabled)
            {
                var setLog = "Configuration set up:\n";

                setLog += "Devices: ";
                foreach (var d in accumulator.Devices)
                    setLog += $"{d} | ";

                setLog += "\nTypes: ";
                foreach (var t in accumulator.Types)
                    setLog += $"{t} | ";

                setLog += "\nWbListTypes: ";
                foreach (var t in accumulator.WbListTypes)
                    setLog += $"{t} | ";

                m_logger.WriteDebug(setLog);
            }
        }

        public bool IsDeviceConfigured(Guid device)
        {
            LiveEventMonitorConfiguration configuration = Configuration;

            // These checks use the merged configuration, so a device counts as configured if any
            // client asked for it.
            return (configuration?.Devices.Any(x => x == device)) ?? false;
        }

        public bool IsLiveEventTypeConfigured(LiveEventType liveEventType)
        {
            LiveEventMonitorConfiguration configuration = Configuration;

            return (configuration?.Types.Any(x => x == liveEventType)) ?? false;
        }

        public bool IsWhiteBlackListTypeConfigured(WhiteBlacklistType wbListType)
        {
            if (m_configurationTotal == null) return false;
            // An empty list-type set matches every type, unlike devices and event types, where an
            // empty set matches nothing.
            if (!m_configurationTotal.WbListTypes.Any()) return true;

            return m_configurationTotal.WbListTypes.Any(x => x == wbListType);
        }

        public LiveEventSender<ClientType> CreateLiveEventSender(Guid deviceId)
        {
            if (m_liveEventSenderList == null)
            {
                m_liveEventSenderList = new ConcurrentQueue<LiveEventSender<ClientType>>();
            }

            // A sender for a device that already has one is returned as is, so each device is
            // meant to have at most one sender.
            LiveEventSender<ClientType> createdLiveEventSender = m_liveEventSenderList.FirstOrDefault(x => x.DeviceId == deviceId);

            if (createdLiveEventSender != null)
            {
                m_logger.WriteDebug("Already created");
                return createdLiveEventSender;
            }

            LiveEventSender<ClientType> liveEventSender = new LiveEventSender<ClientType>(
                deviceId, this, m_capacity, m_sendIntervalSec, m_sendToClients, m_sendSoundEventToAllClients);
            m_liveEventSenderList.Enqueue(liveEventSender);


            return liveEventSender;
        }

        public void RemoveLiveEventSender(Guid deviceId)
        {
            if (m_liveEventSenderList == null) return;

            // This query is deferred; Any and First enumerate the queue again each time.
            var removedSenders = m_liveEventSenderList.Where(x => x.DeviceId == deviceId);

            if (!removedSenders.Any()) return;

            // Only the first matching sender is cleared before every match is dropped from the
            // rebuilt queue.
            removedSenders.First().Clear();
            
            var remainingSenders = m_liveEventSenderList.Where(x => x.DeviceId != deviceId);
            m_liveEventSenderList = new ConcurrentQueue<LiveEventSender<ClientType>>(remainingSenders);
        }

        public Dictionary<ClientType, List<LiveEvent>> GetTargetClients(List<LiveEvent> liveEvents)
        {
            // Pairs every client with every event, keeps the pairs where that client's own
            // configuration accepts the event's device and type, and indexes the pairs by event
            // type.
            var roadAILiveEventsByLiveEventType = m_configurationByClient
                .SelectMany(configByClient =>
                    liveEvents
                        .Select(liveEvent => new Tuple<ClientType, LiveEventMonitorConfiguration, LiveEvent>(
                            configByClient.Key,
                            configByClient.Value,
                            liveEvent)))
                .Where(liveEventByClient => liveEventByClient.Item2.IsDeviceConfigured(liveEventByClient.Item3.Device))
                .Where(liveEventByClient => liveEventByClient.Item2.IsLiveEventTypeConfigured(liveEventByClient.Item3.LiveEventType))
                .ToLookup(liveEventByClient => liveEventByClient.Item3.LiveEventType);

            // Indexing a lookup with a missing key yields an empty sequence, so a batch with no
            // RoadAI events gives an empty dictionary here.
            var roadAILiveEventByClient = roadAILiveEventsByLiveEventType[LiveEventType.RoadAI]
                .Where(liveEventByClient => CheckWblistTypeOfAClient(liveEventByClient))
                .GroupBy(
                    liveEventByClient => liveEventByClient.Item1, 
                    liveEventByClient => liveEventByClient.Item3)
                .ToDictionary(group => group.Key, group => group.ToList());

            // Non-RoadAI events need only the device and type checks above; they are grouped by
            // client without the list-type check.
            var otherAiLiveEventsByClient = roadAILiveEventsByLiveEventType
                .Where(group => group.Key != LiveEventType.RoadAI)
                .SelectMany(group => group)
                .GroupBy(
                    liveEventByClient => liveEventByClient.Item1, 
                    liveEventByClient => liveEventByClient.Item3)
                .ToDictionary(group => group.Key, group => group.ToList());

            // Merges the two per-client maps, putting non-RoadAI events first in each list. For
            // example, client A with accepted events e1 (RoadAI) and e2 (other type) gets [e2,
            // e1]. Clients with no accepted events are absent from the result.
            return otherAiLiveEventsByClient.Concat(roadAILiveEventByClient)
                .GroupBy(kvp => kvp.Key)
                .ToDictionary(group => group.Key, group => group.SelectMany(kvp => kvp.Value).ToList());
        }

        public List<LiveEvent> FilterSoundEvent(List<LiveEvent> liveEvents)
        {
            // Unlike GetTargetClients, this ignores client configurations and keeps every sound
            // classification event.
            return liveEvents.Where(liveEvent => liveEvent.LiveEventType == LiveEventType.SoundClassification).ToList();
        }

        private bool CheckWblistTypeOfAClient(Tuple<ClientType, LiveEventMonitorConfiguration, LiveEvent> roadAILiveEventByClient)
        {
            LiveEventMonitorConfiguration configuration = roadAILiveEventByClient.Item2;
            LiveEvent liveEvent = roadAILiveEventByClient.Item3;
            // Reads the event's custom tag into an ffVehicle_v1 to get its whiteBlackList value,
            // maps that to a list type, and asks that client's own configuration, not the merged
            // one.
            ffVehicle_v1 ffVehicle = new ffVehicle_v1();
            ffVehicle.SetCustomTag(liveEvent.CustomTag);
            WhiteBlacklistType wbListType = LiveEventMonitorHelper.GetWblistType(ffVehicle.whiteBlackList);

            return configuration.IsWhiteBlackListTypeConfigured(wbListType);
        }

        #endregion
    }
}
