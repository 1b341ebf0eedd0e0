using System;

namespace AICameraCommon.Models
{
    /// <summary>
    /// A client's request to save a new vehicle management configuration made from the current one (CurrentVersion is its InternalVersion).
    /// </summary>
    public class RequestSaveVehiclePluginConfiguration
    {
        public Guid Id { get; set; }
        public PluginVehicleConfig PluginConfigNew { get; set; }
        /// <summary>
        /// The InternalVersion of the configuration PluginConfigNew was made from, not a version
        /// string.
        /// </summary>
        public Guid CurrentVersion { get; set; }
    }

    public class ResponseSavePluginConfiguration
    {
        public Guid Id { get; set; }
        public bool Success { get; set; }
        public bool Error { get; set; }
    }
}
