// Stand-in for the Genetec Security Center SDK (Genetec.Sdk), which no package registry serves.
// The Engine does Security Center's plain work in memory: it holds the entities, hands out the
// report and action managers, tells the plug-ins when an entity changed or an action came, loads plug-ins
// through their descriptors as the host does, and federates another Engine (another system) into this one as
// Security Center's federation does. No logic of the product lives here.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Genetec.Sdk.Entities;
using Genetec.Sdk.EventsArgs;
using Genetec.Sdk.Plugin;
using Genetec.Sdk.WeakEventManagers;
using Genetec.Sdk.Workflows;

namespace Genetec.Sdk
{
    public interface IEngine : INotifyEntityInvalidated
    {
        IReportManager ReportManager { get; }

        ActionManager ActionManager { get; }

        event EventHandler<ActionReceivedEventArgs> ActionReceived;

        Entity GetEntity(Guid entityGuid);

        T GetEntity<T>(Guid entityGuid) where T : Entity;

        List<Entity> GetEntities(EntityType entityType);

        CustomEntity CreateCustomEntity(string name, Guid customEntityType);
    }

    public class Engine : IEngine
    {
        #region Private Members
        private readonly object m_lock = new object();
        private readonly Dictionary<Guid, Entity> m_entities = new Dictionary<Guid, Entity>();
        private readonly ReportManager m_reportManager;
        private readonly Dictionary<Guid, Engine> m_federatedSystems = new Dictionary<Guid, Engine>();
        #endregion

        /// <param name="systemId">The licence's system id (the directory's identity in a federation).</param>
        public Engine(string systemId = null)
        {
            m_reportManager = new ReportManager(this);
            ActionManager = new ActionManager(this);
            AddEntity(new SystemConfiguration(systemId ?? Environment.MachineName));
        }

        public event EventHandler<EntitiesInvalidatedEventArgs> EntitiesInvalidated;

        public IReportManager ReportManager => m_reportManager;

        public ActionManager ActionManager { get; }

        public event EventHandler<ActionReceivedEventArgs> ActionReceived;

        /// <summary>Security Center hands a client's action to the plug-ins.</summary>
        internal void ReceiveAction(ActionReceivedEventArgs args) => ActionReceived?.Invoke(this, args);

        #region Entities

        /// <summary>Adds an entity to the directory (the host's configuration).</summary>
        public void AddEntity(Entity entity)
        {
            lock (m_lock)
            {
                m_entities[entity.Guid] = entity;
            }
            entity.Engine = this;
        }

        public Entity GetEntity(Guid entityGuid)
        {
            lock (m_lock)
            {
                return m_entities.TryGetValue(entityGuid, out var entity) ? entity : null;
            }
        }

        public T GetEntity<T>(Guid entityGuid) where T : Entity => GetEntity(entityGuid) as T;

        public List<Entity> GetEntities(EntityType entityType) => GetAllEntities().Where(x => x.Kind == entityType).ToList();

        public CustomEntity CreateCustomEntity(string name, Guid customEntityType)
        {
            var descriptor = GetEntity<SystemConfiguration>(SdkGuids.SystemConfiguration).GetCustomEntityType(customEntityType);
            if (descriptor == null ||
                (descriptor.SingleInstance && GetEntities(EntityType.CustomEntity).Cast<CustomEntity>().Any(x => x.CustomEntityType == customEntityType)))
            {
                return null;
            }

            var entity = new CustomEntity { Guid = Guid.NewGuid(), Name = name, CustomEntityType = customEntityType };
            AddEntity(entity);
            return entity;
        }

        internal List<Entity> GetAllEntities()
        {
            lock (m_lock)
            {
                return m_entities.Values.ToList();
            }
        }

        /// <summary>Security Center tells every client, on its own thread, that an entity's configuration changed.</summary>
        internal void Invalidate(Entity entity)
        {
            var args = new EntitiesInvalidatedEventArgs(new[] { new EntityUpdateInfo(entity.Guid, entity.Kind.Value) });
            Task.Run(() => EntitiesInvalidated?.Invoke(this, args));
        }

        #endregion

        #region Federation

        /// <summary>
        /// Federates another system into this one: its cameras appear here as synchronised entities (keeping their Guids)
        /// under the federate root, an area the federation owns; a custom query that names the root or those cameras reaches
        /// that system's plug-ins, whose answers come back to the sender, and the events raised on that system reach this
        /// system's EventRaised subscribers.
        /// </summary>
        public void Federate(Engine system, Guid federateRoot, string name)
        {
            AddEntity(new Area { Guid = federateRoot, Name = name, OwnerRoleType = RoleType.SecurityCenterFederation });
            foreach (Camera camera in system.GetEntities(EntityType.Camera))
            {
                AddEntity(new Camera { Guid = camera.Guid, Name = camera.Name, OwnerRoleType = RoleType.SecurityCenterFederation, Synchronised = true });
                lock (m_lock)
                {
                    m_federatedSystems[camera.Guid] = system;
                }
            }
            lock (m_lock)
            {
                m_federatedSystems[federateRoot] = system;
            }
            system.ActionManager.EventRaised += (sender, e) => ActionManager.RaiseEvent(e);
        }

        /// <summary>The system federated under the root, or owning the synchronised camera; null for any other entity.</summary>
        internal Engine GetFederatedSystem(Guid entityGuid)
        {
            lock (m_lock)
            {
                return m_federatedSystems.TryGetValue(entityGuid, out var system) ? system : null;
            }
        }

        #endregion

        #region Plug-ins

        /// <summary>
        /// Loads the plug-in that the descriptor describes (the class marked with <see cref="PluginPropertyAttribute"/>)
        /// as the role <paramref name="roleGuid"/>, creating that role with the descriptor's default configuration
        /// when the directory does not hold it yet, and calls its OnPluginLoaded. Dispose the plug-in to unload it.
        /// </summary>
        public Plugin.Plugin LoadPlugin(PluginDescriptor descriptor, Guid roleGuid)
        {
            var pluginType = descriptor.GetType().Assembly.GetTypes()
                .First(x => x.GetCustomAttribute<PluginPropertyAttribute>()?.DescriptorType == descriptor.GetType());

            var roles = GetEntities(EntityType.Role).Cast<Role>();
            if (descriptor.IsSingleInstance && roles.Any(x => x.SubType == descriptor.PluginGuid && x.Guid != roleGuid))
            {
                throw new InvalidOperationException($"{descriptor.Name} allows a single instance");
            }

            if (GetEntity(roleGuid) == null)
            {
                AddEntity(new Role
                {
                    Guid = roleGuid,
                    Name = descriptor.Name,
                    Type = RoleType.Plugin,
                    SubType = descriptor.PluginGuid,
                    SpecificConfiguration = descriptor.SpecificDefaultConfig
                });
            }

            var plugin = (Plugin.Plugin)Activator.CreateInstance(pluginType);
            plugin.Load(this, roleGuid);
            return plugin;
        }

        #endregion
    }

    public class EntitiesInvalidatedEventArgs : EventArgs
    {
        internal EntitiesInvalidatedEventArgs(IEnumerable<EntityUpdateInfo> entities)
        {
            Entities = entities;
        }

        public IEnumerable<EntityUpdateInfo> Entities { get; }
    }

    public class EntityUpdateInfo
    {
        internal EntityUpdateInfo(Guid entityGuid, EntityType entityType)
        {
            EntityGuid = entityGuid;
            EntityType = entityType;
        }

        public Guid EntityGuid { get; }

        public EntityType EntityType { get; }
    }

    public static class SdkGuids
    {
        public static readonly Guid SystemConfiguration = new Guid("00000000-0000-0000-0000-00000000000c");
    }

    /// <summary>The language of the Security Center client.</summary>
    public static class Language
    {
        public static CultureInfo CurrentCulture => CultureInfo.CurrentUICulture;
    }
}
