/*
 * Contracts and enums for live events. A sender can queue, create, count and clear LiveEvent
 * items. A generic manager groups events by client and filters sound events. The manager also
 * answers configuration checks by device, by event type and by list type.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using PriviTec.Models;
using Newtonsoft.Json;

namespace PriviTec.LiveEventMonitor
{
    public interface ILiveEventMonitorConfiguration
    {
        bool IsDeviceConfigured(Guid device);
        bool IsLiveEventTypeConfigured(LiveEventType liveEventType);
        bool IsWhiteBlackListTypeConfigured(WhiteBlacklistType whiteBlackListType);
    }

    public interface ILiveEventSender
    {
        void Clear();
        void PushEvent(LiveEvent liveEvent);
        LiveEvent CreateLiveEvent(AICameraMetadata metadata);
        int GetCountQ();
    }

    /// <summary>
    /// ClientType is left open, so each implementation chooses the key type of the dictionary that
    /// GetTargetClients returns.
    /// </summary>
    public interface ILiveEventSenderManager<ClientType> : ILiveEventMonitorConfiguration
    {
        Dictionary<ClientType, List<LiveEvent>> GetTargetClients(List<LiveEvent> liveEvents);
        List<LiveEvent> FilterSoundEvent(List<LiveEvent> liveEvents);
    }

    public enum LiveEventType
    {
        Person,
        Vehicle,
        LicensePlate,
        Face,
        RoadAI,
        UserDefined,
        WisePack,
        SoundClassification
    }

    public enum WhiteBlacklistType
    {
        Whitelist,
        Blacklist,
        Undefined
    }
}
