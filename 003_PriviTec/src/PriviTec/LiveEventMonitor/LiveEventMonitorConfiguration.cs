/*
 * Holds the devices, event types and white/black list types that live events are filtered against,
 * copied into concurrent queues so lookups can enumerate them from several threads.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace PriviTec.LiveEventMonitor
{
    /// <summary>
    /// Plain list settings in the same shape the LiveEventMonitorConfiguration constructor takes.
    /// </summary>
    public class LiveEventMonitorConfigurationModel
    {
        public bool EventReceptionEnabled { get; set; }
        public List<Guid> Devices { get; set; }
        public List<LiveEventType> Types { get; set; }
        public List<WhiteBlacklistType> WbListTypes { get; set; }
    }

    public class LiveEventMonitorConfiguration : ILiveEventMonitorConfiguration
    {
        private ConcurrentQueue<Guid> m_devices;

        private ConcurrentQueue<LiveEventType> m_types;

        private ConcurrentQueue<WhiteBlacklistType> m_wbListTypes;
        
        public ConcurrentQueue<Guid> Devices => m_devices;

        public ConcurrentQueue<LiveEventType> Types => m_types;

        public ConcurrentQueue<WhiteBlacklistType> WbListTypes => m_wbListTypes;
        public LiveEventMonitorConfiguration(List<Guid> devices, List<LiveEventType> types, List<WhiteBlacklistType> wbListTypes)
        {
            // Each list is copied, so later changes to the caller's list do not reach the filter;
            // a null list makes the ConcurrentQueue constructor throw.
            m_devices = new ConcurrentQueue<Guid>(devices);
            m_types = new ConcurrentQueue<LiveEventType>(types);
            m_wbListTypes = new ConcurrentQueue<WhiteBlacklistType>(wbListTypes);
        }

        public bool IsDeviceConfigured(Guid device)
        {
            // Linear scan; an empty device list rejects every device, and the same holds for
            // types.
            return m_devices.Any(x => x == device);
        }

        public bool IsLiveEventTypeConfigured(LiveEventType liveEventType)
        {
            return m_types.Any(x => x == liveEventType);
        }

        public bool IsWhiteBlackListTypeConfigured(WhiteBlacklistType wbListType)
        {
            // Unlike devices and types, an empty list means no filtering, so every list type
            // passes.
            if (!m_wbListTypes.Any())
            {
                return true;
            }

            return m_wbListTypes.Any(x => x == wbListType);
        }
    }
}
