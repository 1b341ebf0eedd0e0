// Stand-in for the Genetec Security Center SDK (Genetec.Sdk.Entities): the entities the Engine holds.
// The host fills their configuration when it adds them; a change the plug-ins make to a role's
// specific configuration or a custom entity's XML is announced through Engine.EntitiesInvalidated.
using System;
using System.Collections.Generic;
using Genetec.Sdk.Entities.CustomEvents;

namespace Genetec.Sdk.Entities
{
    public abstract class Entity
    {
        public Guid Guid { get; init; }

        public string Name { get; init; }

        public bool IsOnline { get; init; } = true;

        /// <summary>Type of the role that owns the entity (e.g. SecurityCenterFederation for a federated one).</summary>
        public RoleType OwnerRoleType { get; init; }

        /// <summary>True for an entity that a federation brings in from another system.</summary>
        public bool Synchronised { get; init; }

        internal Engine Engine { get; set; }

        /// <summary>The entity's type in queries and invalidations; null for kinds the plug-ins never ask for.</summary>
        internal virtual EntityType? Kind => null;

        internal void Invalidate() => Engine?.Invalidate(this);
    }

    public class Camera : Entity
    {
        /// <summary>The video unit the camera streams from.</summary>
        public Guid Unit { get; init; }

        internal override EntityType? Kind => EntityType.Camera;
    }

    public class VideoUnit : Entity
    {
        public string IPAddress { get; init; }

        public int CommandPort { get; init; }
    }

    public class Area : Entity
    {
    }

    public class Role : Entity
    {
        private string m_specificConfiguration;

        public RoleType Type { get; init; }

        /// <summary>For a plug-in role, the PluginGuid of its descriptor.</summary>
        public Guid SubType { get; init; }

        public string SpecificConfiguration
        {
            get => m_specificConfiguration;
            set
            {
                m_specificConfiguration = value;
                Invalidate();
            }
        }

        internal override EntityType? Kind => EntityType.Role;
    }

    public class CustomEntity : Entity
    {
        private string m_xml;

        public Guid CustomEntityType { get; init; }

        public string Xml
        {
            get => m_xml;
            set
            {
                m_xml = value;
                Invalidate();
            }
        }

        internal override EntityType? Kind => EntityType.CustomEntity;
    }

    [Flags]
    public enum CustomEntityTypeCapabilities
    {
        SupportManualCreation = 1
    }

    public class CustomEntityTypeDescriptor
    {
        public CustomEntityTypeDescriptor(Guid customEntityType, string name, CustomEntityTypeCapabilities capabilities, Version version)
        {
            CustomEntityType = customEntityType;
        }

        /// <summary>At most one entity of the type may exist.</summary>
        public bool SingleInstance { get; set; }

        internal Guid CustomEntityType { get; }
    }

    public class License
    {
        public string SystemId { get; init; }
    }

    public class SystemConfiguration : Entity
    {
        private readonly object m_lock = new object();
        private readonly Dictionary<Guid, CustomEntityTypeDescriptor> m_customEntityTypes = new Dictionary<Guid, CustomEntityTypeDescriptor>();

        public static readonly Guid SystemConfigurationGuid = SdkGuids.SystemConfiguration;

        internal SystemConfiguration(string systemId)
        {
            Guid = SystemConfigurationGuid;
            Name = "System";
            License = new License { SystemId = systemId };
        }

        public License License { get; }

        public CustomEventService CustomEventService { get; } = new CustomEventService();

        public void AddOrUpdateCustomEntityType(CustomEntityTypeDescriptor descriptor)
        {
            lock (m_lock)
            {
                m_customEntityTypes[descriptor.CustomEntityType] = descriptor;
            }
        }

        internal CustomEntityTypeDescriptor GetCustomEntityType(Guid customEntityType)
        {
            lock (m_lock)
            {
                return m_customEntityTypes.TryGetValue(customEntityType, out var descriptor) ? descriptor : null;
            }
        }
    }
}
