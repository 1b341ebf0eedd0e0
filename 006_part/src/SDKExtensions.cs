using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;

namespace SDKHelper
{
    using Genetec.Sdk;
    using Genetec.Sdk.Entities;
    using Genetec.Sdk.Entities.CustomEvents;
    using Genetec.Sdk.Events;
    using Genetec.Sdk.Queries;
    using Genetec.Sdk.Workflows;

    public static class SDKExtensions
    {
        /// <summary>
        /// Extension method to fetch all entities of a given custom entity type.
        /// Executes the query asynchronously and downloads all results in batches of 10,000 records until all results have been downloaded.
        /// </summary>
        /// <param name="reportManager">Current ReportManager instance</param>
        /// <param name="customEntityType">The custom entity type</param>
        /// <param name="entityFilter">Optional entity filter list. If provided, only entities whose GUIDs are in the filter list will be retrieved.</param>
        /// <returns>Returns a list of entity GUIDs</returns>
        public static async Task<List<Guid>> PreFetchCustomEntitiesAsync(this IReportManager reportManager,
            Guid customEntityType,
            List<Guid> entityFilter = null)
        {
            var lstEntities = new List<Guid>();
            var pageSize = 10000;

            var entityQuery = reportManager.CreateReportQuery(ReportType.EntityConfiguration) as EntityConfigurationQuery;
            if (entityQuery == null)
            {
                return null;
            }

            entityQuery.EntityTypeFilter.Add(EntityType.CustomEntity);
            entityQuery.DownloadAllRelatedData = true;
            entityQuery.StrictResults = true;
            entityQuery.Page = 1;
            entityQuery.PageSize = pageSize;
            entityQuery.CustomEntityTypes.Add(customEntityType);

            entityFilter?.ForEach(x => entityQuery.EntityGuids.Add(x));

            var queryDone = false;
            while (!queryDone)
            {
                var queryCompletedEventArgs = await Task<QueryCompletedEventArgs>.Factory.FromAsync(entityQuery.BeginQuery(null, null), result => entityQuery.EndQuery(result));
                if ((queryCompletedEventArgs == null) || (queryCompletedEventArgs.Data == null) ||
                    (queryCompletedEventArgs.Data.Rows == null))
                {
                    break;
                }

                var nbResult = queryCompletedEventArgs.Data.Rows.Count;
                queryDone = nbResult <= pageSize;

                var nb = queryDone ? nbResult : pageSize;
                for (var cptEntity = 0; cptEntity < nb; cptEntity++)
                {
                    var guid = (Guid)queryCompletedEventArgs.Data.Rows[cptEntity]["Guid"];
                    lstEntities.Add(guid);
                }

                entityQuery.Page = entityQuery.Page + 1;
            }

            return lstEntities;
        }

        /// <summary>
        /// Extension method to fetch all entities of a given entity type.
        /// Executes the query asynchronously and downloads all results in batches of 10,000 records until all results have been downloaded.
        /// </summary>
        /// <param name="reportManager">Current ReportManager instance</param>
        /// <param name="et">The type of entity to retrieve.</param>
        /// <param name="entityFilter">Optional entity filter list. If provided, only entities whose GUIDs are in the filter list will be retrieved.</param>
        /// <returns>Returns a list of entity GUIDs</returns>
        public static async Task<List<Guid>> PreFetchEntitiesAsync(this IReportManager reportManager,
            EntityType et,
            List<Guid> entityFilter = null)
        {
            var lstEntities = new List<Guid>();
            var pageSize = 10000;

            var entityQuery = reportManager.CreateReportQuery(ReportType.EntityConfiguration) as EntityConfigurationQuery;
            if (entityQuery == null)
            {
                return null;
            }

            entityQuery.EntityTypeFilter.Add(et);
            entityQuery.DownloadAllRelatedData = true;
            entityQuery.StrictResults = true;
            entityQuery.Page = 1;
            entityQuery.PageSize = pageSize;

            entityFilter?.ForEach(x => entityQuery.EntityGuids.Add(x));

            var queryDone = false;
            while (!queryDone)
            {
                var queryCompletedEventArgs = await Task<QueryCompletedEventArgs>.Factory.FromAsync(entityQuery.BeginQuery(null, null), result => entityQuery.EndQuery(result));
                if ((queryCompletedEventArgs == null) || (queryCompletedEventArgs.Data == null) ||
                    (queryCompletedEventArgs.Data.Rows == null))
                {
                    break;
                }

                var nbResult = queryCompletedEventArgs.Data.Rows.Count;
                queryDone = nbResult <= pageSize;

                var nb = queryDone ? nbResult : pageSize;
                for (var cptEntity = 0; cptEntity < nb; cptEntity++)
                {
                    var guid = (Guid)queryCompletedEventArgs.Data.Rows[cptEntity]["Guid"];
                    lstEntities.Add(guid);
                }

                entityQuery.Page = entityQuery.Page + 1;
            }

            return lstEntities;
        }

        /// <summary>
        /// Extension method to get the SystemConfiguration entity from the engine.
        /// </summary>
        /// <param name="engine">Current Engine instance</param>
        /// <returns>The SystemConfiguration entity, or null if it cannot be retrieved</returns>
        public static SystemConfiguration GetSystemConfig(this IEngine engine)
        {
            return engine.GetEntity(SdkGuids.SystemConfiguration) as SystemConfiguration;
        }

        /// <summary>
        /// Extension method to create custom event if it doesn't exist
        /// </summary>
        /// <param name="sysConfig">Current SystemConfiguration entity instance</param>
        /// <param name="ceName">Display name of the new event</param>
        /// <param name="type">Custom event type for the new event.</param>
        /// <returns>Identifier of created or existing custom event</returns>
        public static async Task<int> CreateUpdateCustomEventAsync(this SystemConfiguration sysConfig, string ceName, EntityType type)
        {
            var customEventService = sysConfig.CustomEventService;
            CustomEvent[] ce;

            foreach (var customEvent in customEventService.CustomEvents)
            {
                if (customEvent.Name == ceName)
                {
                    return customEvent.Id;
                }
            }

            var customEventBuilder = customEventService.CreateCustomEventBuilder();
            customEventBuilder.SetName(ceName);
            customEventBuilder.SetEntityType(type);
            ce = await customEventService.AddAsync(customEventBuilder.Build());

            return ce[0].Id;
        }

        /// <summary>
        /// Extension method TriggerCustomEvent
        /// </summary>
        /// <param name="actionManager">Current ActionManager instance</param>
        /// <param name="entityGuid">Guid of the [emitter] entity (could be a door, a camera, a custom entity...)</param>
        /// <param name="eventID">Tips : Could be CustomEvent.Id</param>
        /// <param name="eventMessage">String message that is send with the event</param>
        public static void TriggerCustomEvent(this ActionManager actionManager, Guid entityGuid, int eventID, string eventMessage)
        {
            var customEvent = actionManager.BuildEvent(EventType.CustomEvent, entityGuid) as CustomEventInstance;
            if (customEvent == null)
            {
                return;
            }

            customEvent.Id = new CustomEventId(eventID);
            customEvent.Message = eventMessage;
            actionManager.RaiseEvent(customEvent);
        }

        /// <summary>
        /// Extract the channel number from a device Guid
        /// </summary>
        /// <param name="deviceId">The Guid of the device</param>
        /// <returns>The channel</returns>
        public static uint GetChannel(this Guid deviceId)
        {
            return uint.Parse(deviceId.ToString().Substring(6, 2), NumberStyles.HexNumber);
        }
        /// <summary>
        /// Extract the channel number from a device Guid
        /// </summary>
        /// <param name="deviceId">The Guid of the device</param>
        /// <param name="channel">The channel</param>
        /// <returns>True if channel is valid</returns>
        public static bool TryGetChannel(this Guid deviceId, out uint channel)
        {
            return uint.TryParse(deviceId.ToString().Substring(6, 2), NumberStyles.HexNumber, null, out channel);
        }

    }
}
