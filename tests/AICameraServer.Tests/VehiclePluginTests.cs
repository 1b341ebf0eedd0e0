/*
 * Integration tests for the vehicle plug-in running next to an AI camera role. Each test builds a
 * StartedPlugin and registers a camera whose metadata stream folder is filled with JPEG and ONVIF
 * XML files. It then adds a vehicle role from a PluginVehicleConfig and starts it. Events raised
 * through the engine's ActionManager are collected in a locked list, and custom events are looked
 * up by name in the system configuration.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using AICameraCommon;
using AICameraCommon.Models;
using Genetec.Sdk;
using Genetec.Sdk.Entities;
using Genetec.Sdk.Entities.CustomEvents;
using Genetec.Sdk.Entities.Utilities;
using Genetec.Sdk.Events;
using ObmeLia.Persistence.Models;
using Xunit;

namespace AICameraServer.Tests
{
    /// <summary>The vehicle management plug-in started beside an AI camera plug-in role: plate groups' custom events, its configuration.</summary>
    [Collection("persistence")]
    public class VehiclePluginTests
    {
        /// <summary>
        /// Template for one frame holding one vehicle: string.Format puts the object id at {0},
        /// used both as ObjectId and in the image reference, and the plate number at {1}.
        /// </summary>
        private const string PlateXml = @"<tt:MetadataStream xmlns:tt=""http://www.onvif.org/ver10/schema""><tt:VideoAnalytics>
<tt:Frame UtcTime=""2025-12-10T10:00:00.000Z""><tt:Object ObjectId=""{0}""><tt:Appearance>
  <tt:Class><tt:Type>WisenetRoadAI Vehicle</tt:Type></tt:Class>
  <tt:LicensePlateInfo><tt:PlateNumber>{1}</tt:PlateNumber></tt:LicensePlateInfo>
  <tt:ImageRef>/snapshot/View1/obj_{0}_1765360800000.jpg</tt:ImageRef>
</tt:Appearance></tt:Object></tt:Frame></tt:VideoAnalytics></tt:MetadataStream>";

        /// <summary>A licence plate camera's stream: a plate in no group, then the plate of the group "Staff".</summary>
        private static void WritePlateStream(int rtspPort)
        {
            // The stream folder is keyed by the loopback address and the RTSP port the camera was
            // given.
            string folder = Directory.CreateDirectory(Path.Combine(MetadataStreamTests.MetadataRoot, $"127.0.0.1_{rtspPort}")).FullName;
            // Files are numbered so that each object's image, named with its object id after the
            // underscore, comes before its XML: object 7 with plate 99ZZ9999, then object 8 with
            // plate 12AB3456.
            File.WriteAllBytes(Path.Combine(folder, "0001_7.jpg"), MetadataPipelineTests.Jpeg(16, 16));
            File.WriteAllText(Path.Combine(folder, "0002.xml"), string.Format(PlateXml, 7, "99ZZ9999"));
            File.WriteAllBytes(Path.Combine(folder, "0003_8.jpg"), MetadataPipelineTests.Jpeg(16, 16));
            File.WriteAllText(Path.Combine(folder, "0004.xml"), string.Format(PlateXml, 8, "12AB3456"));
        }

        /// <summary>A licence plate camera's stream: one frame with two vehicles, the plate in no group first, then the plate of the group "Staff".</summary>
        private static void WriteTwoVehicleFrame(int rtspPort)
        {
            string folder = Directory.CreateDirectory(Path.Combine(MetadataStreamTests.MetadataRoot, $"127.0.0.1_{rtspPort}")).FullName;
            File.WriteAllBytes(Path.Combine(folder, "0001_7.jpg"), MetadataPipelineTests.Jpeg(16, 16));
            File.WriteAllBytes(Path.Combine(folder, "0002_8.jpg"), MetadataPipelineTests.Jpeg(16, 16));
            string first = string.Format(PlateXml, 7, "99ZZ9999"), second = string.Format(PlateXml, 8, "12AB3456");
            // Both offsets come from first but are also applied to second. This works because the
            // text before "<tt:Object" is the same in both. Also, ids 7 and 8 are one digit each
            // and both plates have eight characters, so the object element spans the same range in
            // each string.
            int objectStart = first.IndexOf("<tt:Object", StringComparison.Ordinal), objectEnd = first.IndexOf("</tt:Frame>", StringComparison.Ordinal);
            // The second object element goes just before first's closing Frame tag, giving one
            // frame with object 7 and then object 8.
            File.WriteAllText(Path.Combine(folder, "0003.xml"), first.Insert(objectEnd, second.Substring(objectStart, objectEnd - objectStart)));
        }

        /// <summary>
        /// A group watching one camera for one plate; the tests find its custom event under the
        /// group name followed by " Detected".
        /// </summary>
        private static GroupItem Group(string name, Guid camera, string plate) => new GroupItem
        {
            GroupName = name, CameraIds = { camera }, LicensePlates = { new LicensePlate { LicensePlateNumber = plate } }
        };

        /// <summary>Starts the vehicle plug-in as its role with the configuration; the events it raises are collected.</summary>
        private static void StartVehicle(StartedPlugin started, PluginVehicleConfig config, List<Event> raised)
        {
            // The handler is attached before the role is added and started, so events raised
            // during start-up are collected too. The tests read the list while events may still
            // arrive, so both sides lock it.
            started.Engine.ActionManager.EventRaised += (sender, e) => { lock (raised) { raised.Add(e); } };
            started.AddVehicleRole(config);
            started.Start();
        }

        /// <summary>
        /// Returns null when no custom event has that name, which tells whether a group's event
        /// exists or was removed.
        /// </summary>
        private static CustomEvent CustomEvent(StartedPlugin started, string name) =>
            started.Engine.GetEntity<SystemConfiguration>(SdkGuids.SystemConfiguration).CustomEventService.CustomEvents.FirstOrDefault(x => x.Name == name);

        [Fact]
        public void PlateOfAGroupsCameraRaisesTheGroupsEventAndDisposeRemovesTheGroupsEvents()
        {
            using var started = new StartedPlugin();
            Guid camera = started.AddCamera(isAICamera: true, WritePlateStream);
            var config = PluginVehicleConfig.GetDefaultConfig();
            // "Visitors" holds the same plate, but not this camera
            config.GroupItems.Add(Group("Staff", camera, "12AB3456"));
            config.GroupItems.Add(Group("Visitors", Guid.NewGuid(), "12AB3456"));
            var raised = new List<Event>();

            StartVehicle(started, config, raised);

            Assert.True(StartedPlugin.WaitFor(() => CustomEvent(started, "Staff Detected") != null));
            var staff = CustomEvent(started, "Staff Detected");
            // The pause lets further plate events arrive before counting, so an unexpected second
            // event makes Assert.Single fail.
            Thread.Sleep(500);
            List<CustomEventInstance> plateEvents;
            lock (raised)
            {
                // Both plates of the stream are matched. 99ZZ9999 is in no group, and Visitors
                // does not watch this camera, so only the Staff instance for 12AB3456 is expected.
                plateEvents = raised.OfType<CustomEventInstance>().Where(x => x.Message.Contains("12AB3456") || x.Message.Contains("99ZZ9999")).ToList();
            }
            var plateEvent = Assert.Single(plateEvents);
            // The instance must carry the Id of the "Staff Detected" custom event (compared as
            // strings) and the camera as its source.
            Assert.Equal(staff.Id.ToString(), plateEvent.Id.ToString());
            Assert.Equal(camera, plateEvent.SourceGuid);
            Assert.Null(CustomEvent(started, "Visitors Detected"));

            // Disposing the plug-in must remove the custom events created for its groups.
            started.DisposePlugin();
            Assert.Null(CustomEvent(started, "Staff Detected"));
        }

        [Fact]
        public void EachVehicleOfAFrameIsReadWithItsOwnPlate()
        {
            using var started = new StartedPlugin();
            Guid camera = started.AddCamera(isAICamera: true, WriteTwoVehicleFrame);
            var config = PluginVehicleConfig.GetDefaultConfig();
            // Only 12AB3456, the second vehicle of the frame, belongs to the group, so the group's
            // event must come from the second object's own plate.
            config.GroupItems.Add(Group("Staff", camera, "12AB3456"));

            StartVehicle(started, config, new List<Event>());

            Assert.True(StartedPlugin.WaitFor(() => CustomEvent(started, "Staff Detected") != null));
        }

        [Fact]
        public void SaveRequestOfTheCurrentVersionIsStoredAndBroadcastAndAStaleOneIsRefused()
        {
            using var started = new StartedPlugin();
            started.AddCamera(isAICamera: true);
            var config = PluginVehicleConfig.GetDefaultConfig();
            var raised = new List<Event>();
            StartVehicle(started, config, raised);
            var role = started.VehicleRole;

            var saved = PluginVehicleConfig.GetDefaultConfig();
            saved.InternalVersion = Guid.NewGuid();
            saved.GroupItems.Add(Group("Staff", Guid.NewGuid(), "12AB3456"));
            // CurrentVersion is the version the role was started with, so the save matches the
            // stored configuration and is accepted.
            var response = (ResponseSavePluginConfiguration)started.Plugin.HandleRequest(
                new RequestSaveVehiclePluginConfiguration { Id = Guid.NewGuid(), PluginConfigNew = saved, CurrentVersion = config.InternalVersion });

            Assert.True(response.Success);
            // The role's SpecificConfiguration holds the serialized configuration, which must now
            // carry the new version and the single Staff group.
            var stored = SerializationHelper.DeserializeFromString<PluginVehicleConfig>(role.SpecificConfiguration);
            Assert.Equal(saved.InternalVersion, stored.InternalVersion);
            Assert.Equal("Staff", Assert.Single(stored.GroupItems).GroupName);
            Assert.True(StartedPlugin.WaitFor(() =>
            {
                lock (raised)
                {
                    // The change is broadcast as a custom event instance whose message is a
                    // serialized CEMessage. Only messages containing "<CEMessage" are
                    // deserialized, and one of type PluginVehicleConfigurationChanged must carry
                    // the saved version.
                    return raised.OfType<CustomEventInstance>().Where(x => x.Message.Contains("<CEMessage"))
                        .Select(x => SerializationHelper.DeserializeFromString<CEMessage>(x.Message))
                        .Any(x => x.Type == CEType.PluginVehicleConfigurationChanged &&
                                  ((PluginVehicleConfigurationChangedMessage)x.Message).PluginConfig.InternalVersion == saved.InternalVersion);
                }
            }));

            // made from the configuration before the save
            var stale = (ResponseSavePluginConfiguration)started.Plugin.HandleRequest(
                new RequestSaveVehiclePluginConfiguration { Id = Guid.NewGuid(), PluginConfigNew = PluginVehicleConfig.GetDefaultConfig(), CurrentVersion = config.InternalVersion });

            // The stale request still names the old version, while storage now holds
            // saved.InternalVersion, so it is refused and the stored version stays unchanged.
            Assert.False(stale.Success);
            Assert.Equal(saved.InternalVersion, SerializationHelper.DeserializeFromString<PluginVehicleConfig>(role.SpecificConfiguration).InternalVersion);
        }

        [Fact]
        public void ChangedConfigurationRaisesTheNewGroupsEventForTheNextPlate()
        {
            using var started = new StartedPlugin();
            int rtspPort = 0;
            // The callback records the camera's RTSP port so the stream folder can be found again
            // below.
            Guid camera = started.AddCamera(isAICamera: true, port => WritePlateStream(rtspPort = port));
            var config = PluginVehicleConfig.GetDefaultConfig();
            config.GroupItems.Add(Group("Staff", camera, "12AB3456"));
            StartVehicle(started, config, new List<Event>());
            Assert.True(StartedPlugin.WaitFor(() => CustomEvent(started, "Staff Detected") != null));

            // Visitors takes the plate 99ZZ9999, which the first stream held without any group;
            // the new configuration is written straight to the role rather than through a save
            // request.
            config.GroupItems[0] = Group("Visitors", camera, "99ZZ9999");
            started.VehicleRole.SpecificConfiguration = SerializationHelper.SerializeToString(config);
            // the camera sees the plate again: its best shot, then the XML
            string folder = Path.Combine(MetadataStreamTests.MetadataRoot, $"127.0.0.1_{rtspPort}");
            // The files are written in started.Folder and then moved in, so each appears in the
            // stream folder already complete. Object 9 and names 0005 and 0006 continue after
            // 0004, image before XML.
            File.WriteAllBytes(Path.Combine(started.Folder, "0005_9.jpg"), MetadataPipelineTests.Jpeg(16, 16));
            File.WriteAllText(Path.Combine(started.Folder, "0006.xml"), string.Format(PlateXml, 9, "99ZZ9999"));
            File.Move(Path.Combine(started.Folder, "0005_9.jpg"), Path.Combine(folder, "0005_9.jpg"));
            File.Move(Path.Combine(started.Folder, "0006.xml"), Path.Combine(folder, "0006.xml"));

            // "Visitors Detected" must appear for the plate seen after the change.
            Assert.True(StartedPlugin.WaitFor(() => CustomEvent(started, "Visitors Detected") != null));
        }
    }
}
