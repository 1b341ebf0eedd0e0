/*
 * CEMessage carries its payload as object, so XmlSerializer can only handle the three payload
 * classes named in XmlInclude; a new payload class needs its own XmlInclude, or serialising it
 * fails with InvalidOperationException.
 */
using PriviTec.LiveEventMonitor;
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace AICameraCommon.Models
{
    /// <summary>
    /// A message the plug-in broadcasts to its clients as the payload of its custom event.
    /// </summary>
    [XmlInclude(typeof(LiveEventCreatedMessage))]
    [XmlInclude(typeof(PluginConfigurationChangedMessage))]
    [XmlInclude(typeof(PluginVehicleConfigurationChangedMessage))]
    public class CEMessage
    {
        public Guid Id { get; set; }
        public CEType Type { get; set; }
        /// <summary>
        /// Holds one of the three included classes; the receiver must cast it.
        /// </summary>
        public object Message { get; set; }
    }

    public class LiveEventCreatedMessage
    {
        public Guid RecipientId { get; set; }
        public List<LiveEvent> LiveEvents { get; set; }
    }

    public class PluginConfigurationChangedMessage
    {
        public string SystemId { get; set; }
        public PluginConfig PluginConfig { get; set; }
    }

    public class PluginVehicleConfigurationChangedMessage
    {
        public string SystemId { get; set; }
        /// <summary>
        /// A PluginVehicleConfig, although it has the same property name as the general
        /// configuration message.
        /// </summary>
        public PluginVehicleConfig PluginConfig { get; set; }
    }
}
