/*
 * Registers the plugin's custom event and custom entity type with the SDK system configuration,
 * makes sure a custom entity of that type holds the current system ID, and later raises the custom
 * event to broadcast serialized messages. Initialize must run before BroadcastMessage, because it
 * loads the system configuration and caches the custom event that each broadcast is raised
 * through. Until that cache is set, BroadcastMessage only logs and returns. Initialize runs its
 * steps in order: get or create the event, register the entity type descriptor, then create or
 * update the custom entities.
 */
using AICameraCommon;
using PriviTec.Log;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using Genetec.Sdk;
using Genetec.Sdk.Entities;
using Genetec.Sdk.Entities.Utilities;
using Genetec.Sdk.Entities.CustomEvents;
using Genetec.Sdk.Queries;
using SDKExtensions = SDKHelper.SDKExtensions;
using AICameraCommon.Models;
using Genetec.Sdk.Workflows;
using Newtonsoft.Json;

namespace AICameraServer
{
    public class BroadcastManager
    {
        private static readonly NLog.Logger m_logger = NLog.LogManager.GetCurrentClassLogger();
        private readonly IEngine m_engine;
        private readonly Guid m_pluginGuid;
        private SystemConfiguration m_systemConfiguration;
        /// <summary>
        /// Stays null until Initialize runs, and also after Initialize if the system configuration
        /// could not be loaded; BroadcastMessage does nothing while it is null.
        /// </summary>
        private CustomEvent m_pluginCustomEvent;

        public BroadcastManager(IEngine engine, Guid pluginGuid)
        {
            m_engine = engine; m_pluginGuid = pluginGuid;
        }

        public void Initialize()
        {
            // Must come before GetOrCreateCustomEvent, which returns null instead of throwing when
            // this configuration is null.
            m_systemConfiguration = SDKExtensions.GetSystemConfig(m_engine);
            m_pluginCustomEvent = GetOrCreateCustomEvent(AICameraCommon.Globals.PluginCustomEvent);

            m_logger.WriteDebug("ConstructPluginUpdatedDescriptor before called");
            var descriptor = ConstructPluginUpdatedDescriptor();
            m_logger.WriteDebug("ConstructPluginUpdatedDescriptor after called");

            m_logger.WriteDebug("ConstructPluginUpdatedDescriptor enter transaction");

            // The type is registered before CreateIfNonExist so that the engine can create and
            // query entities of this type.
            this.m_systemConfiguration.AddOrUpdateCustomEntityType(descriptor);
            CreateIfNonExist(AICameraCommon.Globals.PluginCustomEntityType);

            m_logger.WriteDebug("ConstructPluginUpdatedDescriptor leave transaction");
        }

        /// <summary>
        /// Get or create a custom event in the system configuration in respect of the provided name.
        /// </summary>
        /// <param name="name">The custom event's name.</param>
        /// <returns></returns>
        private CustomEvent GetOrCreateCustomEvent(String name)
        {
            // An empty or null name is a caller error and throws, whereas a missing configuration
            // only yields null.
            if (String.IsNullOrEmpty(name))
            {
                throw new ArgumentException("The argument \"name\" is invalid.");
            }

            if (m_systemConfiguration == null)
            {
                return null;
            }

            var customEventService = m_systemConfiguration.CustomEventService;
            // Matches on the exact name; if several events share the name, the first one found is
            // reused.
            var customEvent = customEventService.CustomEvents.FirstOrDefault(ce => ce.Name == name);
            if (customEvent == null)
            {
                customEvent = customEventService.CreateCustomEventBuilder()
                    .SetName(name)
                    .SetEntityType(EntityType.CustomEvent)
                    .Build();

                // If Add fails, only a debug line is written and the built event is still returned
                // and cached.
                CustomEventUpdateResult result = customEventService.Add(customEvent);
                if (result.Success == true)
                {
                    m_logger.WriteDebug($"Successfully added the CustomEvent : \"{name}\" with id :\"{result.Id}\"");
                }
                else
                {
                    m_logger.WriteDebug("Unable to add the CustomEvent : \"" + name + "\"");
                }
            }

            return customEvent;
        }

        private CustomEntityTypeDescriptor ConstructPluginUpdatedDescriptor()
        {
            // With SingleInstance false the type allows several entities, which is why
            // CreateIfNonExist has to handle more than one.
            return new CustomEntityTypeDescriptor(AICameraCommon.Globals.PluginCustomEntityType, "Sample Vendor Custom Entity", CustomEntityTypeCapabilities.SupportManualCreation, new Version("1.0"))
            {
                SingleInstance = false
            };
        }

        private void CreateIfNonExist(Guid customEntityType)
        {
            m_logger.WriteDebug("Enter");
            // Result blocks the calling thread until the prefetch finishes.
            var customEntities = SDKExtensions.PreFetchCustomEntitiesAsync(m_engine.ReportManager, customEntityType, null).Result;
            m_logger.WriteDebug("PreFetchCustomEntitiesAsync called");
            // With no existing entities, one is created and its Xml is set to the system ID; the
            // GetEntity check makes sure the engine can resolve the new entity before it is
            // written.
            if (customEntities == null || !customEntities.Any())
            {
                var entity = m_engine.CreateCustomEntity("Sample Vendor Plugin Custom Entity", customEntityType);
                if (entity == null || m_engine.GetEntity<CustomEntity>(entity.Guid) == null)
                {
                    m_logger.WriteDebug("Couldn't add a custom entity.");
                    return;
                }

                entity.Xml = SDKExtensions.GetSystemConfig(m_engine).License.SystemId;
                m_logger.WriteDebug($"custom entity : {entity.Guid}, Xml : {entity.Xml}");

                return;
            }

            // Duplicates are only logged; the loop below still processes each of them.
            if (customEntities.Count > 1)
            {
                m_logger.WriteDebug("Several sample vendor custom entities exist");
            }

            foreach (var guid in customEntities)
            {
                var entity = m_engine.GetEntity(guid) as CustomEntity;
                if (entity == null)
                {
                    continue;
                }

                // Entities with this owner role get their Xml rewritten to the current system ID,
                // but only when it differs. Entities with any other owner are left unchanged and
                // are logged as federated.
                if (entity.OwnerRoleType == RoleType.SynergisCompatibility)
                {
                    //check sys id
                    string sysId = SDKExtensions.GetSystemConfig(m_engine).License.SystemId;
                    if (entity.Xml == sysId)
                    {
                        m_logger.WriteDebug($"{entity.Guid}, Xml : {entity.Xml} already exists.");
                        continue;
                    }

                    entity.Xml = sysId;
                    m_logger.WriteDebug($"{entity.Guid}, Xml : {entity.Xml} update.");
                }
                else
                {
                    m_logger.WriteDebug($"current federate custom entity : {guid}");
                }
            }
        }

        /// <summary>
        /// The message is serialized to a string and sent as the payload of the plugin custom
        /// event, raised on entityGuid. Any exception is logged rather than rethrown, so a failed
        /// broadcast never reaches the caller.
        /// </summary>
        public void BroadcastMessage(CEMessage message, Guid entityGuid)
        {
            try
            {
                if (m_pluginCustomEvent == null)
                {
                    m_logger.WriteDebug($"Id: {message.Id}, m_pluginCustomEvent null");
                    return;
                }

                SDKExtensions.TriggerCustomEvent(m_engine.ActionManager, entityGuid, m_pluginCustomEvent.Id, SerializationHelper.SerializeToString(message));
            }
            catch (Exception ex)
            {
                m_logger.WriteDebug($"Id: {message.Id}, Exception {ex.ToString()}");
            }
        }

        /// <summary>
        /// Returns the GUIDs of entities of searchType, optionally narrowed to one custom entity
        /// type. A missing query, a null result, a timeout, missing data or a failed query each
        /// yield an empty list.
        /// </summary>
        private List<Guid> FetchEntities(EntityType searchType, Guid? customEntityType)
        {
            var results = new List<Guid>();
            var query = m_engine.ReportManager.CreateReportQuery(ReportType.EntityConfiguration) as EntityConfigurationQuery;
            if (query == null)
                return results;

            // The filter entry carries an empty byte array as its data.
            query.EntityTypeFilter.Add(searchType, Array.Empty<byte>());
            if (customEntityType.HasValue) 
                query.CustomEntityTypes.Add(customEntityType.Value);            

            var queryResult = query.Query();

            if (queryResult == null)
            {
                m_logger.WriteDebug("results is null");
                return results;
            }

            if (queryResult.TimedOut == true)
            {
                m_logger.WriteDebug("query timeout");
                return results;
            }

            if (queryResult.Data == null || queryResult.Data.Rows == null)
            {
                m_logger.WriteDebug("Query results data is null");
                return results;
            }

            if (queryResult.Success)
            {
                m_logger.WriteDebug($"Found {queryResult.Data.Rows.Count} entities");

                foreach (System.Data.DataRow row in queryResult.Data.Rows)
                {
                    // Column 0 holds the entity GUID; Guid.Parse throws on text that is not a
                    // GUID, and that exception leaves this method.
                    results.Add(Guid.Parse(row[0].ToString()));
                }
            }
            else
            {
                m_logger.WriteDebug("The query failed");
            }

            return results;
        }
    }
}
