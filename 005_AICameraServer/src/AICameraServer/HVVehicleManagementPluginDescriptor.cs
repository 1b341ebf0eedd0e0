/*
 * Registers this plugin's metadata with the plugin SDK: a single-instance plugin whose GUID comes
 * from a shared constant and whose default configuration is the default vehicle config serialized
 * to a string.
 */
using System;
using AICameraCommon;
using Genetec.Sdk.Entities.Utilities;
using Genetec.Sdk.Plugin;

namespace AICameraServer
{
    public class HVVehicleManagementPluginDescriptor : PluginDescriptor
    {
        public override string Description => "";
        public override string Name => "Elmebex Vision Vehicle Management";
        public override Guid PluginGuid => Globals.HVVehicleManagementPluginGuid;
        public override string SpecificDefaultConfig => SerializationHelper.SerializeToString<PluginVehicleConfig>(PluginVehicleConfig.GetDefaultConfig());
        public override bool IsSingleInstance => true;
    }
}
