using PriviTec.LiveEventMonitor;
using System;
using System.Collections.Generic;

namespace AICameraCommon.Filters
{
    /// <summary>
    /// Filter of a live event monitor request: the client's configuration and the cameras it asks for.
    /// </summary>
    public class LiveMonitorRequestFilter
    {
        public string PluginSender { get; set; }
        public Guid RequestClientId { get; set; }
        public LiveEventMonitorConfigurationModel Configuration { get; set; }
        public List<Guid> RecipientsSource { get; set; }
    }

    /// <summary>
    /// Filter of an audio clip request: the sound classification event's camera, time and clip file.
    /// </summary>
    public class AudioClipRequestFilter
    {
        public string PluginSender { get; set; }
        public Guid RecipientsSource { get; set; }
        public DateTime EventTime { get; set; }
        public string AudioFileName { get; set; }
    }
}
