/*
 * Turns a road-vehicle AI event from one camera into custom events. It reads the plate from the
 * event's custom tag and loads the vehicle plug-in role's configuration. For every group that
 * lists both this camera and exactly that plate, it creates or updates the custom event
 * "{GroupName} Detected" and triggers it on the camera. Other event types, a missing role or an
 * empty plate do nothing, and any exception is logged and swallowed.
 */
using System;
using System.Linq;
using AICameraCommon;
using Genetec.Sdk;
using Genetec.Sdk.Entities;
using Genetec.Sdk.Entities.Utilities;
using NLog;
using PriviTec.Contracts;
using PriviTec.Log;
using PriviTec.Models;
using SDKHelper;

namespace AICameraServer
{
    /// <summary>
    /// The vehicle plug-in's analytics event sender of one camera: a licence plate that a group of the vehicle
    /// configuration holds, seen by a camera of that group, raises the group's custom event "{GroupName} Detected".
    /// </summary>
    public class LicensePlateAnalyticsEventSender : IAnalyticsEventSender
    {
        private static readonly Logger m_logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Display name used in the custom event's message and in the log; the event itself is
        /// raised on metadata.CameraName.
        /// </summary>
        private readonly string m_cameraName;
        private readonly IEngine m_engine;

        public LicensePlateAnalyticsEventSender(string cameraName, IEngine engine, BroadcastManager broadcastManager)
        {
            m_cameraName = cameraName;
            m_engine = engine;
        }

        public void TriggerAnalyticsEvent(AICameraMetadata metadata)
        {
            if (metadata.EventType != AIMetaEventType.WisenetRoadAIVehicle.GetAIMetaEventName())
            {
                return;
            }

            try
            {
                var vehicle = new ffVehicle_v1();
                vehicle.SetCustomTag(metadata.CustomTag);

                // Takes the first role of the vehicle plug-in's subtype that has a stored
                // configuration; the lookup runs on every event, so each event reads the role's
                // current configuration.
                var role = m_engine.GetEntities(EntityType.Role).OfType<Role>()
                    .FirstOrDefault(x => x.SubType == Globals.HVVehicleManagementPluginGuid && x.SpecificConfiguration != null);
                if (role == null || string.IsNullOrEmpty(vehicle.plateNumber))
                {
                    return;
                }

                var pluginVehicleConfig = SerializationHelper.DeserializeFromString<PluginVehicleConfig>(role.SpecificConfiguration);
                // Both matches are exact, case-sensitive string comparisons; a plate listed in two
                // groups for this camera raises both groups' events.
                var groupItems = pluginVehicleConfig.GroupItems.Where(x => x.CameraIds.Contains(metadata.CameraName) &&
                    x.LicensePlates.Any(plate => plate.LicensePlateNumber == vehicle.plateNumber));

                foreach (var groupItem in groupItems)
                {
                    // Blocks on the asynchronous create-or-update until it returns the event's id;
                    // a fault surfaces as an AggregateException caught below.
                    var customEventId = m_engine.GetSystemConfig().CreateUpdateCustomEventAsync(groupItem.GroupName + " Detected", EntityType.Camera).Result;
                    m_engine.ActionManager.TriggerCustomEvent(metadata.CameraName, customEventId, $"{vehicle.plateNumber} - {m_cameraName}");
                    m_logger.WriteDebug($"{groupItem.GroupName} Detected: {vehicle.plateNumber}, Camera: {m_cameraName}");
                }
            }
            catch (Exception ex)
            {
                m_logger.WriteError($"Exception {ex}");
            }
        }
    }
}
