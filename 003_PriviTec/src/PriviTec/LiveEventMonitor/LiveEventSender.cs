/*
 * Filters camera metadata into live events and batches them per device before sending. PushEvent
 * hands each event to a closure that enqueues it and, if no send loop is running, starts
 * SendEventsAsync; that loop waits one interval, drains what is queued, sends it and repeats until
 * a wait ends with an empty queue. Each batch goes to the targets the manager picks through the
 * sendToClients delegate, then sound events in it are broadcast through the optional second
 * delegate under their own message Id.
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
    public class LiveEventSender<ClientType> : ILiveEventSender
    {
        private static readonly Logger m_logger = LogManager.GetCurrentClassLogger();

        private readonly Guid m_deviceId;

        private readonly ILiveEventSenderManager<ClientType> m_manager;

        /// <summary>
        /// Receives a client-to-batch map and returns a success flag plus a message that is logged
        /// on failure.
        /// </summary>
        private readonly Func<Dictionary<ClientType, ListLiveEvent>, Task<Tuple<bool, string>>> m_sendToClients;

        /// <summary>
        /// Optional; when null the sound broadcast step in SendEvents is skipped.
        /// </summary>
        private readonly Func<ListLiveEvent, Task<Tuple<bool, string>>> m_sendSoundEventToAllClients;

        private readonly Func<LiveEvent, Task> m_sendEvent;

        public Guid DeviceId => m_deviceId;

        public LiveEventSender(Guid deviceId, ILiveEventSenderManager<ClientType> manager, int capacity, TimeSpan sendIntervalSec, Func<Dictionary<ClientType, ListLiveEvent>, Task<Tuple<bool, string>>> sendToClients, Func<ListLiveEvent, Task<Tuple<bool, string>>> sendSoundEventToAllClients)
        {
            m_deviceId = deviceId;

            m_manager = manager;

            m_sendToClients = sendToClients;

            m_sendSoundEventToAllClients = sendSoundEventToAllClients;

            // The queue and the current send task are shared across calls only through this
            // closure; a new drain loop starts only when the previous one has completed.
            var eventListToSend = new ConcurrentQueue<LiveEvent>();

            var sendingTask = Task.CompletedTask;

            m_sendEvent = async (liveEvent) =>
            {
                eventListToSend.Enqueue(liveEvent);

                if (sendingTask.IsCompleted)
                {
                    sendingTask = SendEventsAsync(eventListToSend, sendIntervalSec);

                    await sendingTask;
                }
            };
        }

        public int GetCountQ()
        {
            return 0;
        }

        public void Clear()
        {
           
        }

        public void PushEvent(LiveEvent liveEvent)
        {
            // The send is not awaited, so PushEvent returns right after the event is queued and
            // any loop is started.
            OnTakeItem(liveEvent);
        }

        public LiveEvent CreateLiveEvent(AICameraMetadata metadata)
        {
            var eventType = LiveEventMonitorHelper.GetLiveEventType(metadata.EventType);

            // Sound events skip the device, type and list filters and carry Snapshot directly
            // rather than going through ResolveBinarySource.
            if (eventType == LiveEventType.SoundClassification)
            {
                return new LiveEvent()
                {
                    Device = metadata.CameraName,
                    LiveEventType = eventType,
                    EventTime = metadata.EventTime,
                    CustomTag = metadata.CustomTag,
                    BinarySource = metadata.Snapshot
                };
            }

            if (!m_manager.IsDeviceConfigured(metadata.CameraName))
            {
                // Null means the event is filtered out, so callers must check for it.
                return null;
            }

            if (!m_manager.IsLiveEventTypeConfigured(eventType))
            {
                return null;
            }

            var liveEvent = new LiveEvent()
            {
                Device = metadata.CameraName,
                LiveEventType = eventType,
                EventTime = metadata.EventTime,
                CustomTag = metadata.CustomTag,
                BinarySource = ResolveBinarySource(metadata)
            };

            // For road events the custom tag is loaded into an ffVehicle_v1 and its whiteBlackList
            // value decides whether the event passes.
            if (eventType == LiveEventType.RoadAI)
            {
                var vehicle = new ffVehicle_v1();
                vehicle.SetCustomTag(metadata.CustomTag);
                var wbListType = LiveEventMonitorHelper.GetWblistType(vehicle.whiteBlackList);
                if (!m_manager.IsWhiteBlackListTypeConfigured(wbListType))
                {
                    return null;
                }
            }
            return liveEvent;
        }

        private static string ResolveBinarySource(AICameraMetadata metadata)
        {
            // Raw bytes win over the Snapshot string: bytes 01 02 03 become "AQID"; with no bytes,
            // Snapshot or else an empty string is used.
            if (metadata?.SnapshotData != null && metadata.SnapshotData.Length > 0)
            {
                return Convert.ToBase64String(metadata.SnapshotData);
            }

            return metadata?.Snapshot ?? string.Empty;
        }

        private void OnTakeItem(LiveEvent liveEvent)
        {
            m_sendEvent(liveEvent);
        }

        private async Task SendEventsAsync(ConcurrentQueue<LiveEvent> eventList, TimeSpan sendIntervalSec)
        {
            while (true)
            {
                await Task.Delay(sendIntervalSec);

                // Count is read once so only events present now are sent; with a 1 s interval and
                // 5 events queued, all 5 go in one batch, and any arriving during the send wait
                // for the next round.
                var count = eventList.Count;
                if (count == 0)
                {
                    break; // no more events
                }

                var eventsToSend = new List<LiveEvent>(eventList.Take(count));
                // Take enumerates oldest first, so dequeuing the same count removes the events
                // copied above while newer ones stay queued; ToList forces the lazy Select to run.
                Enumerable.Range(1, count).Select(_ => eventList.TryDequeue(out var result)).ToList(); // Removing from queue
                await SendEvents(eventsToSend);
            }
        }
        
        
        private async Task SendEvents(List<LiveEvent> liveEvents)
        {
            await Task.Run(async () =>
            {
                // The manager decides which clients get which of the events, and each entry
                // becomes one ListLiveEvent.
                var clientToEventsDictionary = m_manager.GetTargetClients(liveEvents);
                // One Id is shared by every client's message in this batch, and it is the Id
                // logged with the result.
                var messageId = Guid.NewGuid();
                var clientToListDictionary = clientToEventsDictionary.Select(x => new
                {
                    Key = x.Key,
                    Value = new ListLiveEvent()
                    {
                        Id = messageId,
                        List_LiveEvent = x.Value
                    }
                }).ToDictionary(x => x.Key, x => x.Value);
                var (ret, message) = await m_sendToClients(clientToListDictionary);
                if (ret)
                {
                    m_logger.WriteDebug($"Id: {messageId}, Success");
                }
                else
                {
                    m_logger.WriteError($"Id: {messageId}, Failed to send due to {message}");
                }

                // The sound broadcast runs after the per-client send whatever its result, under a
                // separate Id.
                if (m_sendSoundEventToAllClients != null)
                {
                    var soundDetectorEvents = m_manager.FilterSoundEvent(liveEvents);
                    if (!soundDetectorEvents.Any())
                    {
                        return;
                    }

                    var soundEventMessageId = Guid.NewGuid();
                    var soundListLiveEvent = new ListLiveEvent()
                    {
                        Id = soundEventMessageId,
                        List_LiveEvent = soundDetectorEvents
                    };

                    (ret, message) = await m_sendSoundEventToAllClients(soundListLiveEvent);
                    if (ret)
                    {
                        m_logger.WriteDebug($"Id: {soundEventMessageId}, Success to send sound detector event");
                    }
                    else
                    {
                        m_logger.WriteError($"Id: {soundEventMessageId}, Failed to send sound detector event due to {message}");
                    }
                }
            });
        }
    }
}
