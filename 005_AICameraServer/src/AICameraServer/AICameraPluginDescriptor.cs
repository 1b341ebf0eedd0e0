/*
 * Describes the plug-in to the host SDK: its display name, an empty description, a fixed
 * identifier from shared globals, and serialized default configuration.
 */
using AICameraCommon;
using Genetec.Sdk.Entities.Utilities;
using Genetec.Sdk.Plugin;

namespace AICameraServer
{
    public class AICameraPluginDescriptor : PluginDescriptor
    {
        public override string Description => "";
        public override string Name => "Contoso Camera Plug-in";

        public override System.Guid PluginGuid => Globals.AICameraPluginGuid;
        /// <summary>
        /// Serializes a fresh default PluginConfig on each read of this property.
        /// </summary>
        public override string SpecificDefaultConfig => SerializationHelper.SerializeToString(PluginConfig.GetDefaultConfig());
    }
}
